/*
 * Finds nearby receivers over IPv4 UDP broadcast and opens a TLS connection to one of them that is
 * pinned to its certificate. DiscoverAsync broadcasts a request made of a fixed marker and a
 * random nonce on every up, non-loopback subnet. A receiver answers through CreateResponse,
 * echoing the request and adding its TCP port, the SHA-256 fingerprint of its certificate and its
 * machine name. ParseDevice accepts only replies that echo this exact request. ConnectAsync then
 * accepts the server certificate only if its hash matches that fingerprint, and sends ReadyMessage
 * as the first framed message, which the receiver requires before it hands the connection out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix
{
    internal static class FileTransferLan
    {
        /// <summary>
        /// Fixed UDP port that the receiver binds and that discovery sends to; the TCP port is
        /// chosen by the system and travels inside the response.
        /// </summary>
        internal const int DiscoveryPort = 45932;
        /// <summary>
        /// The client sends this as its first framed message after the TLS handshake, and the
        /// receiver drops any connection whose first message differs from it byte for byte.
        /// </summary>
        internal static readonly byte[] ReadyMessage = Encoding.ASCII.GetBytes("KNLAN/1 ready");
        private const int NonceBytes = 16;
        private const int FingerprintBytes = 32;
        private const int MaxNameBytes = 120;
        private static readonly byte[] Marker = Encoding.ASCII.GetBytes("KNLAN/1");
        /// <summary>
        /// This encoding throws on invalid bytes instead of substituting them, so ParseDevice can
        /// reject malformed names by catching DecoderFallbackException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Request layout is the marker followed by 16 random nonce bytes, 23 bytes in all.
        /// </summary>
        private static int RequestBytes => Marker.Length + NonceBytes;
        /// <summary>
        /// Response header is the echoed request, a two-byte big-endian port and the 32-byte
        /// fingerprint, 57 bytes in all; the UTF-8 name follows it.
        /// </summary>
        private static int ResponseHeaderBytes => RequestBytes + 2 + FingerprintBytes;

        internal sealed class LanNetwork
        {
            private readonly uint network;
            private readonly uint mask;
            internal IPAddress Address { get; }
            internal IPAddress Broadcast { get; }

            internal LanNetwork(IPAddress address, IPAddress mask)
            {
                Address = address;
                this.mask = ToNumber(mask);
                network = ToNumber(address) & this.mask;
                Broadcast = new IPAddress(BitConverter.GetBytes(network | ~this.mask));
            }

            internal bool Contains(IPAddress address)
            {
                return (ToNumber(address) & mask) == network;
            }

            private static uint ToNumber(IPAddress address)
            {
                // Only the first four bytes are read, so callers pass IPv4 addresses; IsLocal
                // checks the address family before Contains runs.
                return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            }
        }

        /// <summary>
        /// Returns the devices that answered within a 1.5 second window, keyed by fingerprint so
        /// that a receiver reached through several targets appears once. excludeThisComputer skips
        /// the loopback target and drops replies from loopback or from this machine's own
        /// addresses.
        /// </summary>
        internal static async Task<IReadOnlyList<LanTransferDevice>> DiscoverAsync(CancellationToken token, bool excludeThisComputer = false)
        {
            token.ThrowIfCancellationRequested();
            byte[] request = new byte[RequestBytes];
            using (var random = RandomNumberGenerator.Create())
            {
                // The whole buffer is filled with random bytes first, and then its start is
                // overwritten with the marker, which leaves the trailing 16 bytes as the nonce
                // that replies must echo.
                random.GetBytes(request);
            }
            Buffer.BlockCopy(Marker, 0, request, 0, Marker.Length);
            LanNetwork[] networks = LocalNetworks();
            var devices = new Dictionary<string, LanTransferDevice>();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (deadline.Token.Register(() => udp.Close()))
            {
                udp.EnableBroadcast = true;
                // When the window ends or the caller's token fires, the registration closes the
                // socket, and that is what unblocks a pending ReceiveAsync; the resulting
                // ObjectDisposedException or SocketException is caught below.
                deadline.CancelAfter(TimeSpan.FromMilliseconds(1500));
                try
                {
                    // Targets are each subnet's directed broadcast plus the limited broadcast, and
                    // loopback so that a receiver on this computer can answer; Distinct removes
                    // repeats when adapters share a subnet.
                    IEnumerable<IPAddress> targets = networks.Select(network => network.Broadcast).Concat(new[] { IPAddress.Broadcast });
                    if (!excludeThisComputer) targets = targets.Concat(new[] { IPAddress.Loopback });
                    foreach (IPAddress target in targets.Distinct())
                    {
                        try
                        {
                            await udp.SendAsync(request, request.Length, new IPEndPoint(target, DiscoveryPort)).ConfigureAwait(false);
                        }
                        catch (SocketException) when (!deadline.IsCancellationRequested)
                        {
                            // Another interface may still be usable.
                        }
                    }
                    // Caps the number of distinct devices; below the cap, the loop ends only when
                    // the deadline closes the socket.
                    while (devices.Count < 64)
                    {
                        UdpReceiveResult result;
                        try
                        {
                            result = await udp.ReceiveAsync().ConfigureAwait(false);
                        }
                        catch (SocketException exception) when (!deadline.IsCancellationRequested && exception.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // A ConnectionReset on a UDP receive does not end discovery; the loop
                            // simply receives again.
                            continue;
                        }
                        IPAddress address = result.RemoteEndPoint.Address;
                        // Replies from outside the local subnets and loopback are ignored.
                        if (!IsLocal(address, networks)) continue;
                        if (excludeThisComputer && (IPAddress.IsLoopback(address) || networks.Any(network => network.Address.Equals(address)))) continue;
                        // The reply is parsed against this call's own request, so replies to
                        // another probe, or replies with a bad layout, come back as null.
                        LanTransferDevice device = ParseDevice(result.Buffer, request, result.RemoteEndPoint.Address);
                        if (device == null) continue;
                        string key = Convert.ToBase64String(device.Fingerprint);
                        // The first reply for a fingerprint is kept and later ones are ignored.
                        if (!devices.ContainsKey(key)) devices.Add(key, device);
                    }
                }
                catch (ObjectDisposedException) when (deadline.IsCancellationRequested)
                {
                    // The discovery window expired.
                }
                catch (SocketException) when (deadline.IsCancellationRequested)
                {
                    // Cancelling a receive may close its socket instead.
                }
            }
            // The window closing is the normal end of discovery; only the caller's own token
            // becomes an OperationCanceledException here.
            token.ThrowIfCancellationRequested();
            return devices.Values.OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Connects over TCP to the advertised endpoint, completes a TLS 1.2 handshake pinned to
        /// the discovered fingerprint, and sends ReadyMessage, all within 8 seconds. The returned
        /// connection owns the socket and the stream.
        /// </summary>
        internal static async Task<IFileTransferConnection> ConnectAsync(LanTransferDevice device, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            SslStream tls = null;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (deadline.Token.Register(() => tcp.Close()))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    // The deadline registration closes tcp, which makes a pending connect or
                    // handshake fail and routes it to the filtered catch below.
                    await tcp.ConnectAsync(device.Endpoint.Address, device.Endpoint.Port).ConfigureAwait(false);
                    // Chain and name errors are ignored: the certificate is accepted only when the
                    // SHA-256 of its raw bytes equals the fingerprint from the discovery reply,
                    // which is the same hash the receiver computes over its own certificate.
                    tls = new SslStream(tcp.GetStream(), false,
                        (sender, certificate, chain, errors) => certificate != null && Hash(certificate.GetRawCertData()).SequenceEqual(device.Fingerprint));
                    // No client certificate is sent, and TLS 1.2 is the only allowed protocol.
                    await tls.AuthenticateAsClientAsync("VelleTix File Transfer", null, SslProtocols.Tls12, false).ConfigureAwait(false);
                    var connection = new LanTransferConnection(tcp, tls);
                    await connection.WriteAsync(ReadyMessage, deadline.Token).ConfigureAwait(false);
                    return connection;
                }
                catch (Exception) when (deadline.IsCancellationRequested)
                {
                    tcp.Close();
                    tls?.Dispose();
                    // Cancellation by the caller surfaces as OperationCanceledException, while the
                    // 8 second expiry surfaces as TimeoutException.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("连接附近设备超时，请确认对方仍在等待接收。");
                }
                catch
                {
                    tcp.Close();
                    tls?.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks the exact length and the marker; the nonce bytes may hold any value.
        /// </summary>
        internal static bool IsDiscoveryRequest(byte[] data)
        {
            return data.Length == RequestBytes && StartsWith(data, Marker);
        }

        internal static byte[] CreateResponse(byte[] request, int port, byte[] fingerprint)
        {
            // Control characters are dropped and at most 30 UTF-16 chars are kept, which keeps the
            // UTF-8 name within the 120 bytes that ParseDevice allows; an empty name makes
            // ParseDevice reject the reply.
            byte[] name = Utf8.GetBytes(new string(Environment.MachineName.Where(c => !char.IsControl(c)).Take(30).ToArray()));
            var response = new byte[ResponseHeaderBytes + name.Length];
            // The full request, nonce included, is echoed so the sender can match this reply to
            // its own probe.
            Buffer.BlockCopy(request, 0, response, 0, request.Length);
            // The port is stored big-endian: 50123 (0xC3CB) becomes 0xC3 followed by 0xCB.
            response[RequestBytes] = (byte)(port >> 8);
            response[RequestBytes + 1] = (byte)port;
            Buffer.BlockCopy(fingerprint, 0, response, RequestBytes + 2, FingerprintBytes);
            Buffer.BlockCopy(name, 0, response, ResponseHeaderBytes, name.Length);
            return response;
        }

        private static LanTransferDevice ParseDevice(byte[] data, byte[] request, IPAddress address)
        {
            // Everything after the 57-byte header is the name, which must be 1 to 120 bytes.
            // Checking the length first also guarantees that data is long enough for StartsWith to
            // read all 23 request bytes.
            int nameBytes = data.Length - ResponseHeaderBytes;
            if (nameBytes < 1 || nameBytes > MaxNameBytes || !StartsWith(data, request)) return null;
            // Reverses the encoding in CreateResponse, so 0xC3 followed by 0xCB gives 50123.
            int port = (data[RequestBytes] << 8) | data[RequestBytes + 1];
            if (port == 0) return null;
            string name;
            try { name = Utf8.GetString(data, ResponseHeaderBytes, nameBytes).Trim(); }
            catch (DecoderFallbackException) { return null; }
            // The name is trimmed before this check, so a name made only of whitespace is
            // rejected.
            if (name.Length == 0 || name.Any(char.IsControl)) return null;
            var fingerprint = new byte[FingerprintBytes];
            Buffer.BlockCopy(data, RequestBytes + 2, fingerprint, 0, fingerprint.Length);
            return new LanTransferDevice(name, new IPEndPoint(address, port), fingerprint);
        }

        /// <summary>
        /// The caller must make sure that value is at least as long as prefix; both callers check
        /// the length before calling.
        /// </summary>
        private static bool StartsWith(byte[] value, byte[] prefix)
        {
            for (int i = 0; i < prefix.Length; i++) if (value[i] != prefix[i]) return false;
            return true;
        }

        /// <summary>
        /// SHA-256 of the raw certificate bytes; both sides use it to produce and to check the
        /// 32-byte fingerprint.
        /// </summary>
        internal static byte[] Hash(byte[] value)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(value);
        }

        /// <summary>
        /// Collects each IPv4 unicast address with a non-zero mask on every adapter that is up and
        /// not loopback; adapters whose IP properties cannot be read are skipped.
        /// </summary>
        internal static LanNetwork[] LocalNetworks()
        {
            var result = new List<LanNetwork>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties properties;
                try { properties = adapter.GetIPProperties(); }
                catch (NetworkInformationException) { continue; }
                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask == null || address.IPv4Mask.Equals(IPAddress.Any)) continue;
                    result.Add(new LanNetwork(address.Address, address.IPv4Mask));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Accepts IPv4 only; a loopback address always counts as local, and any other address must
        /// fall inside one of the given subnets.
        /// </summary>
        internal static bool IsLocal(IPAddress address, LanNetwork[] networks)
        {
            return address.AddressFamily == AddressFamily.InterNetwork &&
                (IPAddress.IsLoopback(address) || networks.Any(network => network.Contains(address)));
        }
    }
}
