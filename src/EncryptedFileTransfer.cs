/*
 * Wraps an existing connection so that every message is sealed with AES-GCM under a separate key
 * for each direction. HandshakeAsync swaps plain hellos over the wire and derives both keys from
 * the decoded code, salted with the two hellos in sender-then-receiver order. It then exchanges
 * the encrypted confirmation through the new Connection before returning it. Connection numbers
 * its written and read frames separately and uses each number as the nonce, so both ends must send
 * and read frames in the same order. Its semaphores keep concurrent callers from interleaving
 * frames.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix
{
    /// <summary>
    /// Wraps a connection in AES-GCM keyed from the 43-character transfer code. Each side sends a
    /// plain hello (version, role, reusable flag, 32 random bytes); a key per direction is then
    /// derived with HKDF over both hellos, and every frame's nonce is its counter, so a replayed,
    /// reordered or altered frame fails. An encrypted confirmation from each side proves that both
    /// hold the same code before the connection is handed out.
    /// </summary>
    internal static class EncryptedFileTransfer
    {
        private const byte Version = 1;
        /// <summary>
        /// Three header bytes plus the random part make 35 bytes; the HKDF salt below is two
        /// hellos, 70 bytes.
        /// </summary>
        private const int HelloBytes = 3 + 32;
        private const int TagBytes = 16;
        /// <summary>
        /// 65536 - 16 = 65520, so a sealed frame, plaintext plus tag, is never more than 65536
        /// bytes.
        /// </summary>
        private const int MaxPlainBytes = 65536 - TagBytes;
        /// <summary>
        /// Both sides encrypt this same text as their first frame. The peer's copy decrypts only
        /// under the matching key, and it is then compared byte for byte.
        /// </summary>
        private static readonly byte[] Confirmation = Encoding.ASCII.GetBytes("KNFT1 ready");

        internal static async Task<IFileTransferConnection> OpenAsync(IFileTransferConnection wire, string key, bool sender, CancellationToken token)
        {
            // Plain transfers offer no reuse, and the returned flag is dropped.
            return (await HandshakeAsync(wire, key, sender, false, token).ConfigureAwait(false)).connection;
        }

        internal static Task<(IFileTransferConnection connection, bool reusable)> OpenPickupAsync(IFileTransferConnection wire, string code, bool sender, CancellationToken token)
        {
            // A pickup link stays open for further items, so the sender offers reuse.
            return HandshakeAsync(wire, code, sender, true, token);
        }

        private static async Task<(IFileTransferConnection connection, bool reusable)> HandshakeAsync(IFileTransferConnection wire, string code,
            bool sender, bool reusable, CancellationToken token)
        {
            // Cleared in the finally block on every path, including a failed handshake.
            byte[] secret = FileTransferP2p.DecodeCode(code);
            var hello = new byte[HelloBytes];
            hello[0] = Version;
            hello[1] = sender ? (byte)'s' : (byte)'r';
            hello[2] = reusable ? (byte)1 : (byte)0;
            // The 32 random bytes give each handshake a fresh salt, so the same code yields new
            // keys every time.
            RandomNumberGenerator.Fill(hello.AsSpan(3));
            Connection connection = null;
            try
            {
                await wire.WriteAsync(hello, token).ConfigureAwait(false);
                // The peer's hello travels on the unencrypted wire and must arrive within 30
                // seconds.
                byte[] other = await FileTransferProtocol.ReadAsync(wire, token, 30).ConfigureAwait(false);
                // Rejects a hello of the wrong length, an unknown version, or a flag other than 0
                // or 1. It also rejects a peer with the same role as this side, so two senders or
                // two receivers fail here.
                if (other.Length != HelloBytes || other[0] != Version || other[1] != (sender ? (byte)'r' : (byte)'s') || other[2] > 1)
                    throw new InvalidDataException("对方的文件传输版本不兼容。");
                // Ordering by role rather than by local/remote gives both sides byte-identical
                // salts.
                byte[] senderHello = sender ? hello : other, receiverHello = sender ? other : hello;
                var salt = new byte[HelloBytes * 2];
                Buffer.BlockCopy(senderHello, 0, salt, 0, HelloBytes);
                Buffer.BlockCopy(receiverHello, 0, salt, HelloBytes, HelloBytes);
                byte[] toReceiver = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Encoding.ASCII.GetBytes("VelleTix transfer s>r"));
                byte[] toSender = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Encoding.ASCII.GetBytes("VelleTix transfer r>s"));
                // The sender seals with the s>r key and opens with the r>s key, and the receiver
                // does the reverse. Each direction therefore has exactly one key shared by both
                // ends.
                connection = new Connection(wire, sender ? toReceiver : toSender, sender ? toSender : toReceiver);
                // Both sides write before reading, so neither waits on the other. The confirmation
                // is frame 0 in each direction.
                await connection.WriteAsync(Confirmation, token).ConfigureAwait(false);
                byte[] confirmed = await FileTransferProtocol.ReadAsync(connection, token, 30).ConfigureAwait(false);
                if (!FileTransferProtocol.FixedEquals(confirmed, Confirmation)) throw new InvalidDataException("取件码不匹配。");
                // Always reads the flag from the sender's hello, so the receiver learns what the
                // sender offered.
                return (connection, (sender ? hello : other)[2] == 1);
            }
            catch
            {
                // Only reached with a Connection once the keys exist. Disposing it also disposes
                // the wire.
                connection?.Dispose();
                throw;
            }
            finally { Array.Clear(secret, 0, secret.Length); }
        }

        private sealed class Connection : IFileTransferConnection
        {
            private readonly IFileTransferConnection wire;
            private readonly AesGcm outgoing;
            private readonly AesGcm incoming;
            private readonly SemaphoreSlim writeOrder = new SemaphoreSlim(1);
            private readonly SemaphoreSlim readOrder = new SemaphoreSlim(1);
            private long written;
            private long read;
            private int disposed;

            internal Connection(IFileTransferConnection wire, byte[] outgoingKey, byte[] incomingKey)
            {
                this.wire = wire;
                outgoing = new AesGcm(outgoingKey, TagBytes);
                incoming = new AesGcm(incomingKey, TagBytes);
            }

            /// <summary>
            /// Twelve bytes: four zeros, then the 64-bit counter in the machine's byte order. For
            /// counter 1 on a little-endian machine, byte 4 is 1 and the rest are 0.
            /// </summary>
            private static byte[] Nonce(long counter)
            {
                var nonce = new byte[12];
                BitConverter.TryWriteBytes(nonce.AsSpan(4), counter);
                return nonce;
            }

            public async Task<byte[]> ReadAsync(CancellationToken token)
            {
                // Serialising reads keeps the read counter in step with the order frames arrive.
                await readOrder.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    byte[] frame = await wire.ReadAsync(token).ConfigureAwait(false);
                    // WriteAsync refuses empty data, so a genuine frame always has at least one
                    // byte before its 16-byte tag.
                    if (frame.Length <= TagBytes) throw new InvalidDataException("传输数据格式无效。");
                    var plain = new byte[frame.Length - TagBytes];
                    // Frame layout is ciphertext then tag. A frame sealed under another key,
                    // altered, or out of order fails here.
                    try { incoming.Decrypt(Nonce(read), frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length), plain); }
                    catch (CryptographicException exception) { throw new InvalidDataException("传输数据校验失败，取件码可能不正确。", exception); }
                    // The counter advances only after a successful decrypt.
                    read++;
                    return plain;
                }
                finally { readOrder.Release(); }
            }

            public async Task WriteAsync(byte[] data, CancellationToken token)
            {
                if (data == null) throw new ArgumentNullException("data");
                if (data.Length == 0 || data.Length > MaxPlainBytes) throw new ArgumentOutOfRangeException("data");
                await writeOrder.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    var frame = new byte[data.Length + TagBytes];
                    // The counter moves before the wire write, so a failed write still uses up
                    // that nonce.
                    outgoing.Encrypt(Nonce(written), data, frame.AsSpan(0, data.Length), frame.AsSpan(data.Length));
                    written++;
                    await wire.WriteAsync(frame, token).ConfigureAwait(false);
                }
                finally { writeOrder.Release(); }
            }

            public void Dispose()
            {
                // The exchange makes Dispose run its body once, even when called from several
                // threads.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                try { wire.Dispose(); }
                finally
                {
                    // Runs even if disposing the wire throws, so the AES-GCM objects are always
                    // released.
                    outgoing.Dispose();
                    incoming.Dispose();
                }
            }
        }
    }
}
