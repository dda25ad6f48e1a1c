/*
 * Drives the receiving side of the transfer protocol over MemoryConnection pairs, with the
 * sender's half written by hand in OfferAsync. The tests cover saving a single file, refusing to
 * overwrite, a declined offer, the encrypted channel rejecting a wrong code or an altered frame,
 * bundle offers with bad entry names, and the exact form of a transfer code. Each test starts the
 * sender's task first and then runs the receiver; the unbounded channels let writes finish without
 * a reader.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelleTix.Tests;

public class TransferProtocolTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The sender's half of a single-item transfer, written out frame by frame.
    /// </summary>
    private static async Task<bool> OfferAsync(IFileTransferConnection connection, string name, byte[] data)
    {
        // The body holds the sender name, the file name and the length, each string with
        // BinaryWriter's length prefix; leaveOpen keeps the stream usable after the writer is
        // disposed.
        var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true)) { writer.Write("PC-1"); writer.Write(name); writer.Write((long)data.Length); }
        // The header is the ASCII tag KNF, version byte 1, then the body length as an int in
        // BitConverter's byte order at bytes 4 to 7.
        var header = new byte[8];
        Encoding.ASCII.GetBytes("KNF").CopyTo(header, 0);
        header[3] = 1;
        BitConverter.GetBytes((int)body.Length).CopyTo(header, 4);
        await connection.WriteAsync(header, None);
        await connection.WriteAsync(body.ToArray(), None);
        // The first reply byte is the receiver's decision; 0 means declined, and nothing more is
        // sent.
        if ((await connection.ReadAsync(None))[0] == 0) return false;
        // Data goes in 32 KiB frames: 100000 bytes make three full frames of 32768 and a last
        // frame of 1696.
        for (int offset = 0; offset < data.Length; offset += 32 * 1024)
            await connection.WriteAsync(data.AsSpan(offset, Math.Min(32 * 1024, data.Length - offset)).ToArray(), None);
        // The receiver confirms the data before the SHA-256 hash is sent, and the final reply must
        // be the single byte 1.
        Assert.Equal(1, (await connection.ReadAsync(None))[0]);
        await connection.WriteAsync(SHA256.HashData(data), None);
        return (await connection.ReadAsync(None)).AsSpan().SequenceEqual(new byte[] { 1 });
    }

    [Fact]
    public async Task ASingleFileIsSavedAndAnExistingOneIsNeverOverwritten()
    {
        var (sender, receiver) = MemoryConnection.Pair();
        var data = RandomNumberGenerator.GetBytes(100_000);
        string folder = TestData.NewFolder();
        Task<bool> sent = OfferAsync(sender, "photo.png", data);
        IncomingTransfer offer = await FileTransferProtocol.ReadOfferAsync(receiver, None);
        Assert.Equal(("PC-1", "photo.png", 100_000L), (offer.Sender, offer.Name, offer.Length));
        // The callback chooses the save path for the offered item.
        Assert.True(await FileTransferProtocol.ReceiveAsync(receiver, offer, item => Path.Combine(folder, item.Name)));
        Assert.True(await sent);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "photo.png")));

        (sender, receiver) = MemoryConnection.Pair();
        // The sender's task is discarded because the receiver fails before the exchange ends.
        _ = OfferAsync(sender, "photo.png", new byte[] { 1, 2, 3 });
        offer = await FileTransferProtocol.ReadOfferAsync(receiver, None);
        // photo.png already exists, so receiving throws IOException and the first file keeps its
        // content.
        await Assert.ThrowsAsync<IOException>(() => FileTransferProtocol.ReceiveAsync(receiver, offer, item => Path.Combine(folder, item.Name)));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "photo.png")));
        // No partial or renamed copy is left beside the original.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task ADeclinedOfferTellsTheSenderAndWritesNothing()
    {
        var (sender, receiver) = MemoryConnection.Pair();
        Task<bool> sent = OfferAsync(sender, "a.txt", new byte[] { 1 });
        IncomingTransfer offer = await FileTransferProtocol.ReadOfferAsync(receiver, None);
        // A null path declines the offer: ReceiveAsync returns false and the sender reads the 0
        // reply.
        Assert.False(await FileTransferProtocol.ReceiveAsync(receiver, offer, _ => null));
        Assert.False(await sent);
    }

    [Fact]
    public async Task EncryptionRefusesTheWrongCodeAndAnAlteredFrame()
    {
        var (left, right) = MemoryConnection.Pair();
        // Not awaited here: the right end waits for the left end's handshake.
        Task<IFileTransferConnection> other = EncryptedFileTransfer.OpenAsync(right, FileTransferP2p.CreateCode(), false, None);
        // The two ends use different random codes, so both fail with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => EncryptedFileTransfer.OpenAsync(left, FileTransferP2p.CreateCode(), true, None));
        await Assert.ThrowsAsync<InvalidDataException>(() => other);

        string code = FileTransferP2p.CreateCode();
        (left, right) = MemoryConnection.Pair();
        // Both ends use the same code, and the pickup handshake also reports whether the
        // connection is reusable.
        Task<(IFileTransferConnection connection, bool reusable)> opening = EncryptedFileTransfer.OpenPickupAsync(right, code, false, None);
        using IFileTransferConnection sending = (await EncryptedFileTransfer.OpenPickupAsync(left, code, true, None)).connection;
        var (receiving, reusable) = await opening;
        Assert.True(reusable);
        await sending.WriteAsync(new byte[] { 1, 2, 3 }, None);
        Assert.Equal(new byte[] { 1, 2, 3 }, await receiving.ReadAsync(None));
        // Tamper flips the lowest bit of the first byte of every later frame that leaves the left
        // end, after encryption.
        left.Tamper = frame => { frame[0] ^= 1; return frame; };
        await sending.WriteAsync(new byte[] { 4, 5, 6 }, None);
        // The altered frame is rejected on read with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => receiving.ReadAsync(None));
        receiving.Dispose();
        // A second Dispose must not throw.
        receiving.Dispose();
    }

    [Theory]
    [InlineData("..")]
    [InlineData("CON.txt")]
    [InlineData("a/b")]
    public async Task ABundleOfferWithABadEntryIsRefused(string name)
    {
        var (sender, receiver) = MemoryConnection.Pair();
        var body = new MemoryStream();
        // One entry follows: the sender, a count of 1, the name, a byte 0 and a length of 1.
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true)) { writer.Write("PC-1"); writer.Write(1); writer.Write(name); writer.Write((byte)0); writer.Write(1L); }
        // The header has the same layout as a single-file offer, with the tag KNB.
        var header = new byte[] { (byte)'K', (byte)'N', (byte)'B', 1, 0, 0, 0, 0 };
        BitConverter.GetBytes((int)body.Length).CopyTo(header, 4);
        await sender.WriteAsync(header, None);
        await sender.WriteAsync(body.ToArray(), None);
        // A parent-directory name, a Windows device name and a path separator are each refused
        // when the offer is read, before any data is sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => FileTransferBundle.ReadOfferAsync(receiver, None));
    }

    [Fact]
    public void ATransferCodeMustBeCanonical()
    {
        string code = FileTransferP2p.CreateCode();
        // A code decodes to 32 bytes.
        Assert.Equal(32, FileTransferP2p.DecodeCode(code).Length);
        // The last character carries two unused bits; setting one names the same key differently.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        // 43 characters of 6 bits give 258 bits for 256. XOR 1 swaps the last character for its
        // neighbour in the alphabet, which flips the lowest of the spare bits.
        char other = alphabet[alphabet.IndexOf(code[42]) ^ 1];
        Assert.Throws<ArgumentException>(() => FileTransferP2p.DecodeCode(code.Substring(0, 42) + other));
        // Dropping one character leaves 42, which is refused as well.
        Assert.Throws<ArgumentException>(() => FileTransferP2p.DecodeCode(code.Substring(1)));
    }
}
