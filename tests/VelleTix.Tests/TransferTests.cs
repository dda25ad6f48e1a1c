/*
 * Checks that a folder with a subfolder and two files arrives with identical bytes when it is sent
 * as a bundle, either over the LAN or peer to peer through a local rendezvous server with
 * encryption on top. Both tests build the same sample folder and start the send without awaiting
 * it, so it can run while the receiver reads the offer and saves the files. Then each file is
 * compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.Stubs;
using Xunit;

namespace VelleTix.Tests;

/// <summary>
/// Tests in this collection run one at a time, because the P2P test sets a process-wide environment
/// variable.
/// </summary>
[CollectionDefinition("network", DisableParallelization = true)]
public class NetworkCollection { }

[Collection("network")]
public class TransferTests
{
    /// <summary>
    /// Each test cancels its token after 60 seconds, so a stalled handshake or transfer fails the
    /// test instead of hanging the run.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A folder holding a subfolder with two files of 1.5 MiB and 10 bytes.
    /// </summary>
    private static string SampleFolder()
    {
        string root = Path.Combine(TestData.NewFolder(), "相册");
        Directory.CreateDirectory(Path.Combine(root, "inner"));
        // 1536 × 1024 = 1,572,864 bytes, filled from the fixed seed 7 so every run sends the same
        // content.
        var data = new byte[1536 * 1024];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(root, "inner", "big.bin"), data);
        File.WriteAllText(Path.Combine(root, "note.txt"), "hello lamb");
        return root;
    }

    private static async Task SendAndCompare(IFileTransferConnection sender, IFileTransferConnection receiver, CancellationToken token)
    {
        string source = SampleFolder(), destination = TestData.NewFolder();
        var bundle = FileTransferBundle.Create(new[] { source }, token);
        // The send is started but not awaited here; it is awaited only after ReceiveAsync returns.
        Task<bool> send = FileTransferBundle.SendAsync(sender, bundle, null, token);
        FileTransferBundle offer = await FileTransferBundle.ReadOfferAsync(receiver, token);
        // Four entries are expected, matching the two folders and the two files.
        Assert.Equal(4, offer.Entries.Count);
        string saved = await FileTransferBundle.ReceiveAsync(receiver, offer, destination, null, token);
        Assert.True(await send);
        Assert.Equal(Path.Combine(destination, "相册"), saved);
        foreach (string file in new[] { Path.Combine("inner", "big.bin"), "note.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, file)), File.ReadAllBytes(Path.Combine(saved, file)));
    }

    [Fact]
    public async Task AFolderSentOverTheLanArrivesByteForByte()
    {
        using var limit = new CancellationTokenSource(Limit);
        using var receiver = LanTransferReceiver.Start();
        // Accepting starts before discovery and connect, so the receiver is already waiting when
        // the sender connects.
        Task<IFileTransferConnection> accepted = receiver.AcceptAsync(limit.Token);
        // Single throws unless discovery finds exactly one device.
        var device = (await FileTransferLan.DiscoverAsync(limit.Token)).Single();
        using IFileTransferConnection sending = await FileTransferLan.ConnectAsync(device, limit.Token);
        using IFileTransferConnection receiving = await accepted;
        await SendAndCompare(sending, receiving, limit.Token);
    }

    [Fact]
    public async Task AFolderSentOverP2pThroughTheRendezvousArrivesEncrypted()
    {
        using var limit = new CancellationTokenSource(Limit);
        // Port 0 lets the server take a free port, which is then read back through Port.
        using var server = new RendezvousServer(0);
        Environment.SetEnvironmentVariable("VELLETIX_P2P_SERVER", "127.0.0.1:" + server.Port);
        string code = FileTransferP2p.CreateCode();
        Task<IFileTransferConnection> accept = FileTransferP2p.AcceptAsync(code, limit.Token);
        using IFileTransferConnection sendWire = await FileTransferP2p.ConnectAsync(code, limit.Token);
        using IFileTransferConnection receiveWire = await accept;
        // The receiving side opens with false and the sending side with true; the receiver's open
        // is started first so both handshakes run at the same time.
        Task<IFileTransferConnection> opening = EncryptedFileTransfer.OpenAsync(receiveWire, code, false, limit.Token);
        using IFileTransferConnection sending = await EncryptedFileTransfer.OpenAsync(sendWire, code, true, limit.Token);
        using IFileTransferConnection receiving = await opening;
        await SendAndCompare(sending, receiving, limit.Token);
    }
}
