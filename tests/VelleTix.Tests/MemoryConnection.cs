/*
 * Joins two in-memory ends over a pair of unbounded channels, so transfer code runs without a
 * network; each end reads, in order, what the other end writes.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace VelleTix.Tests;

/// <summary>
/// One end of an in-memory message pipe; Tamper may rewrite outgoing frames.
/// </summary>
internal sealed class MemoryConnection : IFileTransferConnection
{
    private readonly Channel<byte[]> incoming, outgoing;
    internal Func<byte[], byte[]> Tamper { get; set; }

    private MemoryConnection(Channel<byte[]> incoming, Channel<byte[]> outgoing)
    {
        this.incoming = incoming;
        this.outgoing = outgoing;
    }

    internal static (MemoryConnection, MemoryConnection) Pair()
    {
        Channel<byte[]> a = Channel.CreateUnbounded<byte[]>(), b = Channel.CreateUnbounded<byte[]>();
        // The channels are crossed: channel a is the first end's input and the second end's
        // output.
        return (new MemoryConnection(a, b), new MemoryConnection(b, a));
    }

    public async Task<byte[]> ReadAsync(CancellationToken token) => await incoming.Reader.ReadAsync(token);

    public Task WriteAsync(byte[] data, CancellationToken token)
    {
        // The frame is cloned first, so neither Tamper nor later reuse of the caller's buffer
        // changes the other side. After Dispose, TryWrite returns false and the frame is dropped.
        outgoing.Writer.TryWrite(Tamper == null ? (byte[])data.Clone() : Tamper((byte[])data.Clone()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completing the output lets the other end drain what is queued; after that its ReadAsync
    /// throws ChannelClosedException.
    /// </summary>
    public void Dispose() => outgoing.Writer.TryComplete();
}
