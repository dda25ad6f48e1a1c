/*
 * Carries the offer for one item over an IFileTransferConnection, where each call reads or writes
 * one whole message. ReadOfferAsync reads the header and body as two timed messages and parses
 * sender, name and size. ReceiveAsync asks the caller for a destination and answers with refuse or
 * accept. It then lets FileTransferBundle.ReceiveFileAsync fill a temporary file in the same
 * folder, renames that file into place and sends the saved acknowledgement. ReadAsync is the
 * shared timed read; EncryptedFileTransfer also uses it for its handshake.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix
{
    /// <summary>
    /// The single-item counterpart of FileTransferBundle, with the same framing: an 8-byte header
    /// (magic and body length), the offer body, a decision byte from the receiver, then the file
    /// as FileTransferBundle sends one (32 KiB chunks confirmed after each 1 MiB and at the end,
    /// then the SHA-256 digest), and a final {1} once the file is saved.
    /// </summary>
    internal static class FileTransferProtocol
    {
        private const int MaxOfferBytes = 4096;
        private const int ChunkBytes = 32 * 1024;
        /// <summary>
        /// The first four header bytes: "KNF" and format version 1.
        /// </summary>
        private static readonly byte[] HeaderMagic = { (byte)'K', (byte)'N', (byte)'F', 1 };
        private static readonly byte[] Accept = { 1 };
        private static readonly byte[] Refuse = { 0 };
        /// <summary>
        /// The second argument makes decoding throw on invalid UTF-8, and ReadOfferAsync turns that
        /// into InvalidDataException.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        internal static async Task<byte[]> ReadAsync(IFileTransferConnection connection, CancellationToken token, int seconds)
        {
            // The linked source is cancelled either by the caller's token or by the timer set just
            // below.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(seconds));
                try { return await connection.ReadAsync(deadline.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // The filter tells the two apart: the caller's own cancellation propagates
                    // unchanged, and only the deadline becomes a TimeoutException.
                    throw new TimeoutException("等待对方响应超时。");
                }
            }
        }

        /// <summary>
        /// Compares in time that depends only on the lengths.
        /// </summary>
        internal static bool FixedEquals(byte[] left, byte[] right)
        {
            // A null on either side gives false instead of an exception. FixedTimeEquals itself
            // gives false for different lengths.
            if (left == null || right == null) return false;
            return CryptographicOperations.FixedTimeEquals(left, right);
        }

        internal static Task AcknowledgeSavedAsync(IFileTransferConnection connection, CancellationToken token)
        {
            // The same single byte as Accept. A receiver that takes the file sends {1} twice: once
            // to start and once after saving.
            return connection.WriteAsync(Accept, token);
        }

        internal static async Task<IncomingTransfer> ReadOfferAsync(IFileTransferConnection connection, CancellationToken token, int timeoutSeconds = 30)
        {
            byte[] header = await ReadAsync(connection, token, timeoutSeconds).ConfigureAwait(false);
            if (header.Length != 8 || !HeaderMagic.SequenceEqual(header.Take(4)))
                throw new InvalidDataException("对方的文件传输版本不兼容。");
            // The body length is read in the machine's byte order and must be 1..4096.
            int length = BitConverter.ToInt32(header, 4);
            if (length <= 0 || length > MaxOfferBytes) throw new InvalidDataException("文件信息无效。");
            byte[] body = await ReadAsync(connection, token, timeoutSeconds).ConfigureAwait(false);
            // The body must come as the very next message, with exactly the announced length.
            if (body.Length != length) throw new InvalidDataException("文件信息不完整。");
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(body, false), Utf8))
                {
                    // BinaryReader strings are a 7-bit-encoded length prefix followed by that many
                    // UTF-8 bytes.
                    string sender = reader.ReadString();
                    string name = reader.ReadString();
                    long size = reader.ReadInt64();
                    // Requiring the position to equal the body length rejects trailing bytes after
                    // the size field.
                    if (reader.BaseStream.Position != body.Length || sender.Length > 100 || sender.Any(char.IsControl) ||
                        string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.Any(char.IsControl) || size < 0)
                        throw new InvalidDataException("文件信息无效。");
                    return new IncomingTransfer(sender, name, size);
                }
            }
            catch (Exception exception) when (exception is EndOfStreamException || exception is DecoderFallbackException)
            {
                throw new InvalidDataException("文件信息无效。", exception);
            }
        }

        /// <summary>
        /// A null target declines the offer. The file is written beside the target and moved into
        /// place only after its digest matched; an existing file is never overwritten.
        /// </summary>
        internal static async Task<bool> ReceiveAsync(IFileTransferConnection connection, IncomingTransfer offer,
            Func<IncomingTransfer, string> target, IProgress<long> progress = null, CancellationToken token = default(CancellationToken))
        {
            // Checked before target runs, so a cancelled call never asks the user for a
            // destination.
            token.ThrowIfCancellationRequested();
            string path = target(offer);
            // A null or empty path sends {0} and returns false without creating anything.
            if (string.IsNullOrEmpty(path)) { await connection.WriteAsync(Refuse, token).ConfigureAwait(false); return false; }
            path = Path.GetFullPath(path);
            // An early check for a clear message. The Move below, with overwrite off, still
            // catches a file that appears later.
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("已有同名文件或文件夹，请选择其他位置。");
            // The temporary file sits in the destination's own folder, so the final move is a
            // rename within one volume.
            string partial = Path.Combine(Path.GetDirectoryName(path), ".velletix-" + Guid.NewGuid().ToString("N") + ".part");
            bool saved = false;
            try
            {
                // CreateNew throws if the name exists. An unwritable folder therefore fails before
                // Accept is sent.
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkBytes, true))
                {
                    await connection.WriteAsync(Accept, token).ConfigureAwait(false);
                    progress?.Report(0);
                    await FileTransferBundle.ReceiveFileAsync(connection, output, offer.Length, 0, progress, token).ConfigureAwait(false);
                }
                // A cancellation after the content arrived still keeps the file from being moved
                // into place.
                token.ThrowIfCancellationRequested();
                try { File.Move(partial, path, false); }
                catch (IOException exception) when (File.Exists(path) || Directory.Exists(path))
                {
                    // Reported as a name clash only if the destination now exists; other IO errors
                    // propagate unchanged.
                    throw new IOException("已有同名文件或文件夹，请选择其他位置。", exception);
                }
                // Set before the acknowledgement, so a failure to send it leaves the saved file in
                // place.
                saved = true;
                await AcknowledgeSavedAsync(connection, token).ConfigureAwait(false);
                return true;
            }
            finally
            {
                // Best-effort cleanup of the temporary file. A delete that fails with an IO or
                // access error is ignored.
                if (!saved) { try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }
    }
}
