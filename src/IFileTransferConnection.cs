using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix
{
    /// <summary>
    /// A message channel: each WriteAsync arrives as one ReadAsync of the same 1 to 65536 bytes,
    /// in order.
    /// </summary>
    internal interface IFileTransferConnection : IDisposable
    {
        Task<byte[]> ReadAsync(CancellationToken token);
        Task WriteAsync(byte[] data, CancellationToken token);
    }

    /// <summary>
    /// A single-item offer read by FileTransferProtocol.ReadOfferAsync.
    /// </summary>
    internal sealed class IncomingTransfer
    {
        internal string Sender { get; }
        internal string Name { get; }
        internal long Length { get; }

        internal IncomingTransfer(string sender, string name, long length)
        {
            Sender = sender;
            Name = name;
            Length = length;
        }
    }

    /// <summary>
    /// A receiver found by FileTransferLan.DiscoverAsync; Fingerprint is the SHA-256 of its TLS
    /// certificate.
    /// </summary>
    internal sealed class LanTransferDevice
    {
        internal string Name { get; }
        internal IPEndPoint Endpoint { get; }
        internal byte[] Fingerprint { get; }

        internal LanTransferDevice(string name, IPEndPoint endpoint, byte[] fingerprint)
        {
            Name = name;
            Endpoint = endpoint;
            Fingerprint = fingerprint;
        }
    }
}
