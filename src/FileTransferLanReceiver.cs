/*
 * Runs the receiving side. Start creates a self-signed certificate, a TCP listener on a
 * system-chosen port and a UDP socket on the discovery port, and the constructor launches
 * RespondAsync to answer discovery probes with that port and the certificate fingerprint.
 * AcceptAsync waits for a local peer that completes TLS and sends the ready message, then stops
 * listening, so each receiver yields at most one connection. The 5-minute lifetime, the caller's
 * token and Dispose all end listening through StopListening, which closes both sockets.
 * LanTransferConnection frames each message with a 4-byte big-endian length that both sides share.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix
{
    internal sealed class LanTransferReceiver : IDisposable
    {
        private readonly TcpListener tcp;
        private readonly UdpClient udp;
        private readonly X509Certificate2 certificate;
        /// <summary>
        /// The whole receiver expires after 5 minutes; expiry stops listening and makes AcceptAsync
        /// report a timeout.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        private readonly CancellationTokenRegistration stopOnExpiry;
        private readonly FileTransferLan.LanNetwork[] networks;
        /// <summary>
        /// Serialises the certificate copy in AuthenticateAsync against the certificate's disposal
        /// in Dispose.
        /// </summary>
        private readonly object certificateLock = new object();
        private readonly byte[] fingerprint;
        /// <summary>
        /// Each flag goes from 0 to 1 once through Interlocked, so Dispose and StopListening run
        /// their bodies only once; stopped also tells the responder's catch blocks that a socket
        /// error is the expected shutdown.
        /// </summary>
        private int disposed;
        private int stopped;

        private LanTransferReceiver(TcpListener tcp, UdpClient udp, X509Certificate2 certificate)
        {
            this.tcp = tcp;
            this.udp = udp;
            this.certificate = certificate;
            fingerprint = FileTransferLan.Hash(certificate.RawData);
            networks = FileTransferLan.LocalNetworks();
            // Expiry closes both sockets even if AcceptAsync is never called.
            stopOnExpiry = lifetime.Token.Register(StopListening);
            // The responder runs without being awaited and advertises the port the system assigned
            // to the listener; it ends when StopListening closes udp.
            _ = RespondAsync(((IPEndPoint)tcp.LocalEndpoint).Port, lifetime.Token);
        }

        internal static LanTransferReceiver Start()
        {
            var tcp = new TcpListener(IPAddress.Any, 0) { ExclusiveAddressUse = true };
            X509Certificate2 certificate = null;
            UdpClient udp = null;
            try
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    // The certificate is valid from 5 minutes back for one hour. The client
                    // ignores chain errors and checks only the hash, so a fresh certificate for
                    // each Start is enough.
                    var request = new CertificateRequest("CN=VelleTix File Transfer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    // A self-signed certificate is not interoperable on .NET
                    // Framework when stored in a transient representation, so
                    // round-trip it once as a PKCS#12 object with a usable key.
                    using (X509Certificate2 generated = request.CreateSelfSigned(now.AddMinutes(-5), now.AddHours(1)))
                    {
                        certificate = new X509Certificate2(generated.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.UserKeySet);
                    }
                }
                // LAN discovery is IPv4-only. Bind the discovery socket to the
                // same address family instead of letting dual-stack IPv6 paths
                // intercept small UDP probes and reset the receive loop.
                udp = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
                // Binding fails if another socket already holds the discovery port; the catch
                // below then releases everything created so far.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, FileTransferLan.DiscoveryPort));
                // Allows a pending-connection backlog of 4.
                tcp.Start(4);
                return new LanTransferReceiver(tcp, udp, certificate);
            }
            catch
            {
                udp?.Close();
                tcp.Stop();
                certificate?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Answers each valid probe from a local sender by echoing it together with this receiver's
        /// port and fingerprint.
        /// </summary>
        private async Task RespondAsync(int port, CancellationToken token)
        {
            try
            {
                // Cancellation alone does not wake the pending receive, but closing the socket
                // does, so the loop normally ends through the catch blocks below.
                while (!token.IsCancellationRequested)
                {
                    UdpReceiveResult request;
                    try
                    {
                        request = await udp.ReceiveAsync().ConfigureAwait(false);
                    }
                    catch (SocketException exception) when (!token.IsCancellationRequested && exception.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // A ConnectionReset on a UDP receive does not stop the responder; it
                        // simply receives again.
                        continue;
                    }
                    // Probes from non-local senders, and packets that are not discovery requests,
                    // get no reply.
                    if (!FileTransferLan.IsLocal(request.RemoteEndPoint.Address, networks) || !FileTransferLan.IsDiscoveryRequest(request.Buffer)) continue;
                    byte[] response = FileTransferLan.CreateResponse(request.Buffer, port, fingerprint);
                    try
                    {
                        await udp.SendAsync(response, response.Length, request.RemoteEndPoint).ConfigureAwait(false);
                    }
                    catch (SocketException) when (!token.IsCancellationRequested)
                    {
                        // Intermittent responder failures should not disable the responder.
                    }
                }
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref stopped) != 0)
            {
                // Stopping the listener ends the responder.
            }
            catch (SocketException) when (Volatile.Read(ref stopped) != 0)
            {
                // Stopping the listener ends the responder.
            }
        }

        /// <summary>
        /// Accepts until a peer passes AuthenticateAsync, or until the caller's token, lifetime
        /// expiry or Dispose cancels the wait. Any cancellation stops listening permanently, so a
        /// later call cannot accept.
        /// </summary>
        internal async Task<IFileTransferConnection> AcceptAsync(CancellationToken token)
        {
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
            using (wait.Token.Register(StopListening))
            {
                try
                {
                    while (!wait.IsCancellationRequested)
                    {
                        // Stopping the listener makes this call throw, and the filtered catch
                        // swallows that exception once wait is cancelled.
                        TcpClient client = await tcp.AcceptTcpClientAsync().ConfigureAwait(false);
                        if (!FileTransferLan.IsLocal(((IPEndPoint)client.Client.RemoteEndPoint).Address, networks))
                        {
                            client.Close();
                            continue;
                        }
                        // Null means the peer failed TLS, sent the wrong first message or ran out
                        // of time; the loop then accepts the next client.
                        LanTransferConnection connection = await AuthenticateAsync(client, wait.Token).ConfigureAwait(false);
                        if (connection != null)
                        {
                            // Closes both sockets, so no further probes are answered and no
                            // further clients are accepted.
                            StopListening();
                            return connection;
                        }
                    }
                }
                catch (Exception) when (wait.IsCancellationRequested)
                {
                }
            }
            // Cancellation by the caller surfaces as OperationCanceledException; lifetime expiry
            // or Dispose surfaces as TimeoutException.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("等待接收超时，可以重新开启接收。");
        }

        /// <summary>
        /// Gives each client 5 seconds to finish a TLS 1.2 handshake and send ReadyMessage.
        /// Handshake, data, I/O and socket failures and the 5-second expiry return null instead of
        /// throwing, so one bad peer does not end AcceptAsync. On success the connection owns the
        /// client, the stream and the certificate copy; otherwise the finally block releases them.
        /// </summary>
        private async Task<LanTransferConnection> AuthenticateAsync(TcpClient client, CancellationToken token)
        {
            SslStream tls = null;
            X509Certificate2 copy = null;
            bool handedOff = false;
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (handshake.Token.Register(() => client.Close()))
            {
                handshake.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    lock (certificateLock)
                    {
                        // This check sits inside the lock because Dispose cancels lifetime, which
                        // this token is linked to, before it disposes the certificate under the
                        // same lock; so no copy is taken from a disposed certificate.
                        token.ThrowIfCancellationRequested();
                        copy = new X509Certificate2(certificate);
                    }
                    client.NoDelay = true;
                    tls = new SslStream(client.GetStream());
                    // No client certificate is requested.
                    await tls.AuthenticateAsServerAsync(copy, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                    var connection = new LanTransferConnection(client, tls, copy);
                    // The read is bounded by the 5 second handshake deadline as well as the outer
                    // token; an empty or oversized frame throws InvalidDataException.
                    byte[] message = await connection.ReadAsync(handshake.Token).ConfigureAwait(false);
                    if (!message.SequenceEqual(FileTransferLan.ReadyMessage)) return null;
                    // From here the connection owns the resources, so the finally block leaves
                    // them open.
                    handedOff = true;
                    return connection;
                }
                catch (Exception) when (handshake.IsCancellationRequested)
                {
                    return null;
                }
                catch (AuthenticationException)
                {
                    return null;
                }
                catch (InvalidDataException)
                {
                    return null;
                }
                catch (IOException)
                {
                    return null;
                }
                catch (SocketException)
                {
                    return null;
                }
                finally
                {
                    if (!handedOff)
                    {
                        client.Close();
                        tls?.Dispose();
                        copy?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Closing the sockets is what unblocks pending ReceiveAsync and AcceptTcpClientAsync
        /// calls; repeat calls return at once.
        /// </summary>
        private void StopListening()
        {
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            udp.Close();
            tcp.Stop();
        }

        /// <summary>
        /// Cancelling lifetime runs the StopListening registration and cancels any AcceptAsync in
        /// progress. The certificate is disposed under the lock, so a copy already being made
        /// finishes first, and connections already handed out dispose their own certificate
        /// instance.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lifetime.Cancel();
            stopOnExpiry.Dispose();
            lock (certificateLock) certificate.Dispose();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Sends and receives length-prefixed messages over the TLS stream. Each frame is a 4-byte
    /// big-endian size from 1 to 65536 followed by that many bytes, and cancellation closes the TCP
    /// client to abort pending I/O.
    /// </summary>
    internal sealed class LanTransferConnection : IFileTransferConnection, IDisposable
    {
        private readonly TcpClient client;
        private readonly SslStream stream;
        private readonly X509Certificate2 certificate;

        internal LanTransferConnection(TcpClient client, SslStream stream, X509Certificate2 certificate = null)
        {
            this.client = client;
            this.stream = stream;
            // Only the receiving side passes a certificate, which this connection then disposes.
            this.certificate = certificate;
        }

        public async Task<byte[]> ReadAsync(CancellationToken token)
        {
            var prefix = new byte[4];
            // Closing the client aborts a blocked read when the token fires.
            using (token.Register(() => client.Close()))
            {
                await ReadExactlyAsync(prefix, token).ConfigureAwait(false);
                // A 300-byte message arrives as 00 00 01 2C and decodes back to 300; a set top bit
                // gives a negative size, which ValidateSize rejects.
                int size = (prefix[0] << 24) | (prefix[1] << 16) | (prefix[2] << 8) | prefix[3];
                ValidateSize(size);
                var data = new byte[size];
                await ReadExactlyAsync(data, token).ConfigureAwait(false);
                return data;
            }
        }

        public async Task WriteAsync(byte[] data, CancellationToken token)
        {
            int size = data.Length;
            ValidateSize(size);
            // The prefix and the payload go out in a single write.
            var packet = new byte[4 + size];
            packet[0] = (byte)(size >> 24);
            packet[1] = (byte)(size >> 16);
            packet[2] = (byte)(size >> 8);
            packet[3] = (byte)size;
            Buffer.BlockCopy(data, 0, packet, 4, size);
            using (token.Register(() => client.Close()))
            {
                try { await stream.WriteAsync(packet, 0, packet.Length, token).ConfigureAwait(false); }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // Turns the failure caused by closing the client into an
                    // OperationCanceledException.
                    token.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// A stream read may return fewer bytes than requested, so this loops until the buffer is
        /// full; a zero-byte read means the peer closed, and it throws EndOfStreamException.
        /// </summary>
        private async Task ReadExactlyAsync(byte[] data, CancellationToken token)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                int read = 0;
                try { read = await stream.ReadAsync(data, offset, data.Length - offset, token).ConfigureAwait(false); }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }
                if (read == 0) throw new EndOfStreamException("对方已断开连接。");
                offset += read;
            }
        }

        /// <summary>
        /// Both reading and writing check the size, so no frame outside 1 to 65536 bytes is sent or
        /// allocated.
        /// </summary>
        private static void ValidateSize(int size)
        {
            if (size < 1 || size > 65536) throw new InvalidDataException("传输数据格式无效。");
        }

        /// <summary>
        /// The client and the certificate are released even if disposing the stream throws.
        /// </summary>
        public void Dispose()
        {
            try { stream.Dispose(); }
            finally
            {
                client.Close();
                certificate?.Dispose();
            }
        }
    }
}
