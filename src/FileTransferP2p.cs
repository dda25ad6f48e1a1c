/*
 * Opens a direct UDP connection between two computers that share a pickup code, using LiteNetLib
 * for the reliable channel and a rendezvous server only to introduce the two sides. Both sides
 * decode the same 32-byte secret into three things: a room hash for the server, a connection key
 * for LiteNetLib, and probe messages that differ by role. A UdpConnection pump then registers in
 * the room, collects the peer's public and local candidate endpoints and probes them; only the
 * sending side opens connections, and the receiving side accepts only requests that carry the key.
 * LiteNetLib events are raised from PollEvents inside the single pump loop, so most connection
 * state is touched only there. The gate lock guards the receive queue, the one-frame write slot
 * and the final failure, which ReadAsync and WriteAsync callers share. OpenAsync completes once a
 * peer connects, and Dispose asks the pump to drain and stop, which completes Closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace VelleTix
{
    internal static class FileTransferP2p
    {
        /// <summary>
        /// 32 bytes encode to 44 base64 characters with one '=' of padding; EncodeCode trims that,
        /// so every pickup code is 43 characters, the length DecodeCode requires.
        /// </summary>
        private const int CodeBytes = 32;
        /// <summary>
        /// The receiver (AcceptAsync) may wait up to 120 s for the rendezvous server to report a
        /// peer.
        /// </summary>
        private const int PeerWaitTimeoutMs = 120 * 1000;
        private const int AccountMatchTimeoutMs = 25 * 1000;
        internal const int PickupCodeWindowMinutes = 5;
        internal static bool HasFixedLocalPort
        {
            get
            {
                // A non-blank VELLETIX_P2P_PORT means ReadBindPort binds that port instead of an
                // ephemeral one.
                return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELLETIX_P2P_PORT"));
            }
        }

        /// <summary>
        /// Draws the secret from the cryptographic RNG, so DecodeCode on the result returns these
        /// same bytes.
        /// </summary>
        internal static string CreateCode()
        {
            var bytes = new byte[CodeBytes];
            using (var entropy = RandomNumberGenerator.Create()) entropy.GetBytes(bytes);
            return EncodeCode(bytes);
        }

        /// <summary>
        /// Receiver role: it never starts connections and only accepts a request carrying the
        /// derived key.
        /// </summary>
        internal static Task<IFileTransferConnection> AcceptAsync(string code, CancellationToken token)
        {
            return OpenAsync(code, false, PeerWaitTimeoutMs, token);
        }

        internal static Task<IFileTransferConnection> ConnectAsync(string code, CancellationToken token)
        {
            return OpenAsync(code, true, AccountMatchTimeoutMs, token);
        }

        /// <summary>
        /// TryConnect compares the timeout with exactly 300000 and, on that value, reports an
        /// expired code instead of a generic pairing timeout.
        /// </summary>
        internal static Task<IFileTransferConnection> ConnectInvitationAsync(string code, CancellationToken token)
        {
            return OpenAsync(code, true, 300000, token);
        }

        /// <summary>
        /// Closed completes only after the pump has stopped and Finish has published its reason,
        /// whatever that reason is.
        /// </summary>
        internal static Task WaitForClosure(IFileTransferConnection wire)
        {
            var connection = wire as UdpConnection;
            if (connection != null) return connection.Closed;
            throw new ArgumentException("Expected a direct transfer connection.", "wire");
        }

        /// <summary>
        /// Null for any other connection type, and null until a peer has connected.
        /// </summary>
        internal static string TransferRoute(IFileTransferConnection wire)
        {
            return (wire as UdpConnection)?.Route;
        }

        /// <summary>
        /// Because both sides derive the same values from the same secret, their rooms and
        /// connection keys match. The probe labels differ only by role, so each side's outgoing
        /// probe is exactly the other side's expectedProbe. DecodeCode throws before the try, so an
        /// invalid code never reaches the network.
        /// </summary>
        private static async Task<IFileTransferConnection> OpenAsync(string code, bool sender, int matchTimeoutMs, CancellationToken token)
        {
            var secret = DecodeCode(code);
            string room;
            string connectionKey;
            byte[] probe, expectedProbe;
            try
            {
                // The room is the 64-character lowercase hex SHA-256 of the secret; registration
                // sends this hash, never the code itself.
                using (var digest = SHA256.Create()) room = BitConverter.ToString(digest.ComputeHash(secret)).Replace("-", "").ToLowerInvariant();
                using (var auth = new HMACSHA256(secret))
                {
                    connectionKey = EncodeCode(auth.ComputeHash(Encoding.ASCII.GetBytes("VelleTix file transfer UDP connect v1")));
                    // A sender signs the "s" label and expects "r"; a receiver computes the
                    // reverse, so the two pairs line up crosswise.
                    probe = AuthenticatedProbe(auth, sender);
                    expectedProbe = AuthenticatedProbe(auth, !sender);
                }
            }
            finally
            {
                // Cleared in finally so the secret bytes are wiped even when hashing throws.
                Array.Clear(secret, 0, secret.Length);
            }
            // 0 lets LiteNetLib pick an ephemeral port.
            int localPort = ReadBindPort();
            var server = await ResolveServerAsync(token).ConfigureAwait(false);
            var connection = new UdpConnection(server, room, connectionKey, probe, expectedProbe, sender, matchTimeoutMs, localPort);
            // StartAsync returns the connected signal, so this await finishes only when a peer
            // connects, or rethrows the pump's failure or cancellation.
            await connection.StartAsync(token).ConfigureAwait(false);
            return connection;
        }

        private static string EncodeCode(byte[] code)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
            // dropped.
            return Convert.ToBase64String(code).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Null or blank input gives a null length, which is not 43, so it fails the first check.
        /// The single appended '=' restores the padding a 32-byte value needs.
        /// </summary>
        internal static byte[] DecodeCode(string code)
        {
            code = code?.Trim();
            if (code?.Length != 43)
                throw new ArgumentException("请输入另一台电脑生成的完整取件码。", "code");
            byte[] decoded;
            try { decoded = Convert.FromBase64String(code.Replace('-', '+').Replace('_', '/') + "="); }
            catch (FormatException ex) { throw new ArgumentException("取件码格式不正确。", "code", ex); }
            // The round trip rejects anything that is not the canonical encoding, such as a code
            // that uses '+' or '/', or one whose unused low bits in the last character differ.
            // Without it, several spellings would map to one secret.
            if (EncodeCode(decoded) != code)
            {
                // Wipes the rejected bytes before throwing, as the success path's caller does
                // after use.
                Array.Clear(decoded, 0, decoded.Length);
                throw new ArgumentException("取件码格式不正确。", "code");
            }
            return decoded;
        }

        /// <summary>
        /// The environment variable overrides the built-in endpoint. The value is split at the last
        /// ':' into host and port, so "example.net:9000" gives host "example.net" and port 9000; a
        /// missing port or a leading colon is rejected.
        /// </summary>
        private static async Task<IPEndPoint> ResolveServerAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var configured = Environment.GetEnvironmentVariable("VELLETIX_P2P_SERVER");
            string address = string.IsNullOrWhiteSpace(configured) ? DesktopEndpoints.RendezvousEndpoint : configured.Trim();
            if (address == null) throw new IOException("本构建未配置跨网配对服务器。");
            int split = address.LastIndexOf(':');
            int port;
            if (split <= 0 || !TryPort(address.Substring(split + 1), out port))
                throw new IOException("跨网配对服务器地址格式不正确。");
            string host = address.Substring(0, split);
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked source ends the Delay below either on caller cancellation or
                    // after 5 s. The DNS lookup itself takes no token, so it is raced rather than
                    // cancelled.
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    var lookup = Dns.GetHostAddressesAsync(host);
                    if (await Task.WhenAny(lookup, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false) != lookup)
                    {
                        // Observes the exception of the abandoned lookup so that a later failure
                        // is not left as an unobserved task exception.
                        lookup.ContinueWith(task => { var ignored = task.Exception; }, CancellationToken.None,
                            TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                        // Caller cancellation is reported as cancellation; only the 5 s limit
                        // becomes a TimeoutException.
                        token.ThrowIfCancellationRequested();
                        throw new TimeoutException("连接跨网配对服务器超时。");
                    }
                    var addresses = await lookup.ConfigureAwait(false);
                    // Cancels the still-pending infinite Delay so it does not stay attached to the
                    // linked token once it is disposed.
                    timeout.Cancel();
                    token.ThrowIfCancellationRequested();
                    // Only the first IPv4 address is used; OnRendezvousMessage also accepts only
                    // IPv4 peer addresses.
                    var v4 = addresses.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                    if (v4 == null) throw new IOException("跨网配对服务器需要 IPv4 地址。");
                    return new IPEndPoint(v4, port);
                }
            }
            catch (SocketException ex) { throw new IOException("无法找到跨网配对服务器。", ex); }
        }

        private static bool TryPort(string value, out int port)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "+80", " 80" and "0" all
            // fail, while "080" parses as 80.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535;
        }

        /// <summary>
        /// Unset gives 0, meaning an ephemeral port. A set but invalid value throws instead of
        /// silently falling back.
        /// </summary>
        private static int ReadBindPort()
        {
            string configured = Environment.GetEnvironmentVariable("VELLETIX_P2P_PORT");
            if (string.IsNullOrWhiteSpace(configured)) return 0;
            int port;
            if (!TryPort(configured.Trim(), out port)) throw new IOException("VELLETIX_P2P_PORT 需填写 1 到 65535 之间的端口号。");
            return port;
        }

        /// <summary>
        /// The result is the 12 ASCII bytes of "KNFT1 punch " followed by the 43-character tag, 55
        /// bytes in all, well under the 320-byte cap in OnUnconnectedMessage.
        /// </summary>
        private static byte[] AuthenticatedProbe(HMACSHA256 auth, bool sender)
        {
            string role = "VelleTix file transfer UDP probe v1 " + (sender ? "s" : "r");
            string message = EncodeCode(auth.ComputeHash(Encoding.ASCII.GetBytes(role)));
            return Encoding.ASCII.GetBytes("KNFT1 punch " + message);
        }

        private static bool IsPrivateV4(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork) return false;
            var bytes = address.GetAddressBytes();
            // Covers 10/8, 172.16/12 and 192.168/16. For the middle range, 172.20 gives 0x14 &
            // 0xF0 = 0x10 and matches, while 172.32 gives 0x20 and does not.
            return bytes[0] == 10 || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) || (bytes[0] == 192 && bytes[1] == 168);
        }

        private static bool IsGlobalV6(IPAddress address)
        {
            // The top three bits 001 select the 2000::/3 global unicast range; a non-zero ScopeId
            // marks a scoped address, which is excluded.
            return address.AddressFamily == AddressFamily.InterNetworkV6 &&
                address.ScopeId == 0 && (address.GetAddressBytes()[0] & 0xE0) == 0x20;
        }

        private static bool SameSubnet(UnicastIPAddressInformation local, IPAddress remote)
        {
            if (!IsPrivateV4(local.Address) || local.IPv4Mask == null) return false;
            uint mask = IPv4Number(local.IPv4Mask);
            uint remoteNumber = IPv4Number(remote);
            // A zero mask would make every address look local, so it is rejected.
            if (mask == 0 || (IPv4Number(local.Address) & mask) != (remoteNumber & mask)) return false;
            uint hostMask = ~mask;
            uint hostNumber = remoteNumber & hostMask;
            return hostMask <= 1 || (hostNumber != 0 && hostNumber != hostMask);
        }

        private static uint IPv4Number(IPAddress address)
        {
            return unchecked((uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(address.GetAddressBytes(), 0)));
        }

        /// <summary>
        /// Keeps only interfaces that are up and not loopback, listing those with a gateway first.
        /// If enumeration fails, the empty result means no candidates are advertised and
        /// TryParseCandidate accepts none from the peer.
        /// </summary>
        private static UnicastIPAddressInformation[] LocalInterfaceAddresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                        adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(adapter => adapter.GetIPProperties())
                    .OrderByDescending(network => network.GatewayAddresses.Count > 0)
                    .SelectMany(network => network.UnicastAddresses)
                    .Where(item => IsPrivateV4(item.Address) || IsGlobalV6(item.Address))
                    .ToArray();
            }
            catch (NetworkInformationException) { return Array.Empty<UnicastIPAddressInformation>(); }
        }

        private sealed class UdpConnection : IFileTransferConnection, IDisposable
        {
            /// <summary>
            /// When 64 received frames are still unread, OnReceive stops the transfer with an error
            /// instead of queueing more.
            /// </summary>
            private const int ReceiveQueueLimit = 64;
            /// <summary>
            /// SendPendingFrame hands over no new frame while 8 sent frames still await their
            /// delivery event.
            /// </summary>
            private const int FramesInFlightLimit = 8;
            /// <summary>
            /// Measured from pairStart, the first valid peer message; past it TryConnect throws the
            /// diagnostic timeout.
            /// </summary>
            private const int DirectConnectTimeoutMs = 18000;
            /// <summary>
            /// Caps both this side's advertised list and how many entries of the peer's list are
            /// read.
            /// </summary>
            private const int AdvertisedCandidateLimit = 4;
            /// <summary>
            /// At most 3 extra targets may be added from source ports seen on authenticated probes
            /// or connection requests.
            /// </summary>
            private const int LearnedPortLimit = 3;
            private const int EndpointAttemptLimit = 3;
            /// <summary>
            /// After the first LAN connection attempt, non-LAN targets wait 350 ms so a local route
            /// can connect first.
            /// </summary>
            private const int LanHeadStartMs = 350;
            /// <summary>
            /// One WriteAsync payload in the single write slot. Ready completes when LiteNetLib
            /// accepts the frame, not when it is delivered; it is cancelled by the writer's token
            /// or faulted by a send error or Finish. The frame object is also the delivery-event
            /// user data that OnDelivered counts.
            /// </summary>
            private sealed class PendingFrame
            {
                internal readonly byte[] Bytes;
                internal readonly TaskCompletionSource<bool> Ready = NewSignal();
                internal PendingFrame(byte[] bytes) { Bytes = bytes; }
            }
            /// <summary>
            /// Sender-side retry state for one target endpoint. CanRetry needs no live NetPeer,
            /// fewer tries than the limit (6 once an authenticated probe came from the endpoint,
            /// otherwise 3) and RetryAt reached; a RetryAt of long.MaxValue blocks the endpoint for
            /// good.
            /// </summary>
            private sealed class ConnectionAttempt
            {
                internal int Count;
                internal NetPeer Peer;
                internal long RetryAt;
                internal bool AuthenticatedProbe;
                internal bool CanRetry(long now)
                {
                    return Peer == null && Count < (AuthenticatedProbe ? 6 : EndpointAttemptLimit) && now >= RetryAt;
                }
            }
            private readonly IPEndPoint server;
            private readonly string room;
            private readonly string connectionKey;
            private readonly byte[] expectedConnectionData;
            private readonly byte[] probe;
            private readonly byte[] expectedProbe;
            private readonly bool sender;
            private readonly int matchTimeoutMs;
            private readonly int localPort;
            private readonly NetManager manager;
            /// <summary>
            /// Null until the pump starts; handlers that read it run only from PollEvents, which
            /// comes after the assignment.
            /// </summary>
            private UnicastIPAddressInformation[] localAddresses;
            private string advertisedCandidates;
            /// <summary>
            /// Only the first peer message with a candidate list is used, and receiving one also
            /// ends the extra early registrations in TryConnect.
            /// </summary>
            private bool receivedExtendedPeer;
            private bool receivedAuthenticatedProbe;
            private bool receivedAuthenticatedRequest;
            private int lanCandidates;
            private int ipv6Candidates;
            /// <summary>
            /// A copy of the endpoint the receiver accepted; OnPeerConnected connects only a peer
            /// at exactly this endpoint.
            /// </summary>
            private IPEndPoint acceptedIncomingEndpoint;
            private NetPeer peer;
            /// <summary>
            /// Holds at most one frame, because writeOrder lets only one WriteAsync run at a time.
            /// </summary>
            private PendingFrame pendingWrite;
            /// <summary>
            /// Set once by Finish. Reads and writes that come afterwards throw it, after any frames
            /// already queued have been read.
            /// </summary>
            private Exception failure;
            /// <summary>
            /// Set by event handlers, which cannot end the pump themselves; the loop throws it
            /// right after the next PollEvents.
            /// </summary>
            private Exception transportFailure;
            /// <summary>
            /// Changed only on the pump thread: incremented on send, decremented in OnDelivered.
            /// </summary>
            private int inFlight;
            /// <summary>
            /// 0 while open, 1 after Dispose; the swap in Dispose makes only the first call wake
            /// the pump.
            /// </summary>
            private int closeRequested;
            private int learnedPorts;
            private long nextRegistration;
            private long nextProbe;
            private long nextConnectionAttempt;
            /// <summary>
            /// "-" until the server sends a challenge cookie, which later registrations then echo.
            /// </summary>
            private string registrationCookie = "-";
            private bool sendExtendedRegistration = true;
            /// <summary>
            /// Clock milliseconds of the first valid peer message; -1 means the pair is not yet
            /// formed, and TryConnect keeps registering.
            /// </summary>
            private long pairStart = -1;
            private long firstLanAttempt = -1;
            private readonly object gate = new object();
            private readonly Queue<byte[]> incoming = new Queue<byte[]>();
            /// <summary>
            /// Released once per queued frame and once more by Finish, so a reader waiting on an
            /// empty queue wakes up and sees the failure.
            /// </summary>
            private readonly SemaphoreSlim receiveReady = new SemaphoreSlim(0);
            private readonly SemaphoreSlim writeOrder = new SemaphoreSlim(1);
            /// <summary>
            /// Maximum count 1, so repeated wakeups collapse into one and the pump's 8 ms wait ends
            /// early at most once.
            /// </summary>
            private readonly SemaphoreSlim pumpReady = new SemaphoreSlim(0, 1);
            private readonly TaskCompletionSource<bool> connected = NewSignal();
            private readonly TaskCompletionSource<bool> closed = NewSignal();
            private readonly Stopwatch clock = new Stopwatch();
            /// <summary>
            /// Endpoints to probe and connect to, capped at 8 by Introduce; the peer's candidates
            /// come before its public endpoint.
            /// </summary>
            private readonly List<IPEndPoint> targets = new List<IPEndPoint>();
            /// <summary>
            /// Probes and unknown connection requests are considered only from these addresses.
            /// </summary>
            private readonly HashSet<IPAddress> introducedAddresses = new HashSet<IPAddress>();
            /// <summary>
            /// IPv4 addresses from the peer's candidate list that passed TryParseCandidate; they
            /// steer candidate order and the Route label.
            /// </summary>
            private readonly HashSet<IPAddress> lanAddresses = new HashSet<IPAddress>();
            private readonly HashSet<IPEndPoint> authenticatedProbeEndpoints = new HashSet<IPEndPoint>();
            private readonly Dictionary<IPEndPoint, ConnectionAttempt> attempts = new Dictionary<IPEndPoint, ConnectionAttempt>();

            internal UdpConnection(IPEndPoint server, string room, string connectionKey, byte[] probe,
                byte[] expectedProbe, bool sender, int matchTimeoutMs, int localPort)
            {
                this.server = server;
                this.room = room;
                this.connectionKey = connectionKey;
                // The same serialization of the key string that a connecting side sends as request
                // data, so the receiver can compare the raw bytes directly.
                expectedConnectionData = NetDataWriter.FromString(connectionKey).CopyData();
                this.probe = probe;
                this.expectedProbe = expectedProbe;
                this.sender = sender;
                this.matchTimeoutMs = matchTimeoutMs;
                this.localPort = localPort;
                var listener = new EventBasedNetListener();
                // Unconnected messages carry rendezvous traffic and probes. With a 300 ms
                // reconnect delay and 48 attempts, one Connect call keeps retrying for about 14.4
                // s, within the 18 s direct timeout.
                manager = new NetManager(listener) { IPv6Enabled = Socket.OSSupportsIPv6, UnconnectedMessagesEnabled = true,
                    AutoRecycle = true, DisconnectTimeout = 15000, ReconnectDelay = 300, MaxConnectAttempts = 48 };
                listener.NetworkReceiveUnconnectedEvent += OnUnconnectedMessage;
                listener.ConnectionRequestEvent += OnConnectionRequest;
                listener.PeerConnectedEvent += OnPeerConnected;
                listener.PeerDisconnectedEvent += OnPeerDisconnected;
                listener.NetworkReceiveEvent += OnReceive;
                listener.DeliveryEvent += OnDelivered;
            }

            /// <summary>
            /// Call once; the pump runs on the thread pool. The returned task succeeds in
            /// OnPeerConnected, or is faulted or cancelled by Finish.
            /// </summary>
            internal Task StartAsync(CancellationToken token)
            {
                Task.Run(() => PumpAsync(token));
                return connected.Task;
            }

            internal Task Closed { get { return closed.Task; } }
            internal string Route { get; private set; }

            private async Task PumpAsync(CancellationToken token)
            {
                // Stays the reason when a Dispose request ends the loop, so later reads and writes
                // see ObjectDisposedException.
                Exception reason = new ObjectDisposedException("UdpConnection");
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Manual mode means LiteNetLib does work only when this loop calls PollEvents
                    // and ManualUpdate.
                    if (!manager.StartInManualMode(localPort))
                        throw new IOException(localPort == 0 ? "无法打开无线传输端口。" : string.Format("无法绑定无线传输端口 {0}，请检查端口占用或权限。", localPort));
                    localAddresses = LocalInterfaceAddresses();
                    // Distinct local addresses in LocalInterfaceAddresses order, both IPv4 and
                    // IPv6.
                    IPAddress[] privateV4 = localAddresses.Select(item => item.Address)
                        .Distinct().ToArray();
                    // Takes up to two private IPv4 addresses, then up to two global IPv6
                    // addresses, then any others, capped at 4, each with the bound port. Three
                    // IPv4 addresses a, b, c and one IPv6 address v give a, b, v, c.
                    var candidates = privateV4.Where(IsPrivateV4).Take(2)
                        .Concat(privateV4.Where(IsGlobalV6).Take(2))
                        .Concat(privateV4).Distinct().Take(AdvertisedCandidateLimit)
                        .Select(address => new IPEndPoint(address, manager.LocalPort).ToString());
                    advertisedCandidates = string.Join(",", candidates);
                    clock.Start();
                    long last = 0, closeAt = 0;
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        manager.PollEvents();
                        if (transportFailure != null) throw transportFailure;
                        long now = clock.ElapsedMilliseconds;
                        // At least 1 ms is passed each time so the library always advances its
                        // timers.
                        manager.ManualUpdate((float)Math.Max(1, now - last));
                        last = now;
                        if (Volatile.Read(ref closeRequested) != 0)
                        {
                            // After Dispose, frames already handed over get up to 1.8 s to be
                            // acknowledged before the socket stops.
                            if (closeAt == 0) closeAt = now + 1800;
                            // Stops at once if nothing is connected or every frame has been
                            // delivered.
                            if (peer == null || inFlight == 0) break;
                            if (now >= closeAt) return;
                        }
                        else if (peer == null) TryConnect(now);
                        else SendPendingFrame();
                        // Wakes every 8 ms, or sooner when WriteAsync or Dispose releases
                        // pumpReady; cancelling the token ends the loop through the catch.
                        await pumpReady.WaitAsync(8, token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) { reason = ex; }
                finally
                {
                    // Clearing peer first makes late handlers ignore the old peer; Finish runs
                    // even if Stop throws.
                    peer = null;
                    try { manager.Stop(); } finally { Finish(reason); }
                }
            }

            private void TryConnect(long now)
            {
                if (pairStart < 0)
                {
                    // Before pairing, the whole match timeout counts from pump start, and 300000
                    // means an invitation code has expired.
                    if (now >= matchTimeoutMs)
                        throw new TimeoutException(matchTimeoutMs == 300000 ? "取件码已过期，请重新生成。" : "无线传输配对超时。请确认另一台电脑已打开文件互传，使用取件码时请确认取件码有效。");
                    Register(now);
                    return;
                }
                if (now - pairStart >= DirectConnectTimeoutMs)
                    throw DirectTimeout();
                // Keeps registering for the first 2.4 s after pairing until a message with
                // candidates arrives, since Register alternates between its two forms.
                if (!receivedExtendedPeer && now - pairStart < 2400) Register(now);
                if (now >= nextProbe)
                {
                    // Both roles probe every target every 260 ms; only the peer, holding the
                    // matching key, can produce an accepted probe.
                    foreach (var target in targets) manager.SendUnconnectedMessage(probe, target);
                    nextProbe = now + 260;
                }
                // Only the sender connects, at most one new attempt every 110 ms.
                if (!sender || now < nextConnectionAttempt) return;
                var candidate = NextCandidate(now);
                if (candidate != null) StartConnection(candidate, now);
            }

            /// <summary>
            /// Untried LAN targets come first, even within the head start. Otherwise targets are
            /// ranked LAN, IPv6, then the rest, and the first untried one is taken, then the first
            /// retryable one. The indexer in the second search is safe because the first found none
            /// untried. Example: pairing at 0 gives a LAN try at 250, a second LAN target at 360,
            /// and public targets only from 600.
            /// </summary>
            private IPEndPoint NextCandidate(long now)
            {
                var localCandidate = targets.FirstOrDefault(target =>
                    lanAddresses.Contains(target.Address) && !attempts.ContainsKey(target));
                if (localCandidate != null) return localCandidate;
                if (firstLanAttempt >= 0 && now - firstLanAttempt < LanHeadStartMs) return null;
                var ordered = targets.OrderBy(target => lanAddresses.Contains(target.Address) ? 0 :
                    target.AddressFamily == AddressFamily.InterNetworkV6 ? 1 : 2);
                return ordered.FirstOrDefault(target => !attempts.ContainsKey(target)) ??
                    ordered.FirstOrDefault(target => attempts[target].CanRetry(now));
            }

            private void StartConnection(IPEndPoint candidate, long now)
            {
                if (firstLanAttempt < 0 && lanAddresses.Contains(candidate.Address)) firstLanAttempt = now;
                ConnectionAttempt attempt;
                if (!attempts.TryGetValue(candidate, out attempt))
                {
                    // Records whether an authenticated probe already came from this endpoint;
                    // OnUnconnectedMessage sets it later if one arrives afterwards.
                    attempt = new ConnectionAttempt { AuthenticatedProbe = authenticatedProbeEndpoints.Contains(candidate) };
                    attempts.Add(candidate, attempt);
                }
                attempt.Count++;
                // No retry of this endpoint for 650 ms, and only once its NetPeer is gone.
                attempt.RetryAt = now + 650;
                attempt.Peer = manager.Connect(candidate, connectionKey);
                nextConnectionAttempt = now + 110;
            }

            /// <summary>
            /// Lists, for the user, whether candidates, probes and requests arrived and how many
            /// connection attempts were made, so a failed direct link can be narrowed down.
            /// </summary>
            private FileTransferDirectTimeoutException DirectTimeout()
            {
                string[] lines = {
                    "文件互传 UDP 直连诊断",
                    "角色：" + (sender ? "发送" : "接收"),
                    "收到带候选地址的配对响应：" + (receivedExtendedPeer ? "是" : "否"),
                    "可用局域网候选数：" + lanCandidates.ToString(CultureInfo.InvariantCulture),
                    "可用 IPv6 候选数：" + ipv6Candidates.ToString(CultureInfo.InvariantCulture),
                    "收到对方认证探测：" + (receivedAuthenticatedProbe ? "是" : "否"),
                    "收到对方认证连接请求：" + (receivedAuthenticatedRequest ? "是" : "否"),
                    "主动连接尝试次数：" + attempts.Values.Sum(attempt => attempt.Count).ToString(CultureInfo.InvariantCulture)
                };
                return new FileTransferDirectTimeoutException(string.Join(Environment.NewLine, lines));
            }

            /// <summary>
            /// Sent at most every 650 ms as "KNFT1 s|r room cookie", with the candidate list added
            /// on every other send. A challenge resets the alternation so the next send includes
            /// candidates.
            /// </summary>
            private void Register(long now)
            {
                if (now < nextRegistration) return;
                var message = "KNFT1 " + (sender ? "s" : "r") + " " + room + " " + registrationCookie;
                if (sendExtendedRegistration && !string.IsNullOrEmpty(advertisedCandidates))
                    message += " " + advertisedCandidates;
                sendExtendedRegistration = !sendExtendedRegistration;
                manager.SendUnconnectedMessage(Encoding.ASCII.GetBytes(message), server);
                nextRegistration = now + 650;
            }

            private void OnUnconnectedMessage(IPEndPoint remote, NetPacketReader reader, UnconnectedMessageType type)
            {
                // After connecting, all unconnected traffic is ignored, as is any message over 320
                // bytes.
                if (peer != null || type != UnconnectedMessageType.BasicMessage || reader.AvailableBytes > 320) return;
                if (server.Equals(remote))
                {
                    OnRendezvousMessage(Encoding.ASCII.GetString(reader.GetRemainingBytes()));
                    return;
                }
                // A probe counts only after pairing, from an introduced address, with the exact
                // length and bytes of the peer's role probe.
                if (pairStart < 0 || !introducedAddresses.Contains(remote.Address) ||
                    reader.AvailableBytes != expectedProbe.Length ||
                    !FileTransferProtocol.FixedEquals(expectedProbe, reader.GetRemainingBytes())) return;
                receivedAuthenticatedProbe = true;
                // A probe from a known address but a new port is added as a target, which covers a
                // peer whose mapped port differs from the one the server reported.
                if (CanLearnPort(remote)) LearnPort(remote);
                // Only the sender tracks probe endpoints, since only it retries connections; an
                // endpoint already recorded is skipped.
                if (!sender || !targets.Contains(remote) ||
                    !authenticatedProbeEndpoints.Add(new IPEndPoint(remote.Address, remote.Port))) return;
                ConnectionAttempt attempt;
                if (attempts.TryGetValue(remote, out attempt)) attempt.AuthenticatedProbe = true;
            }

            /// <summary>
            /// Accepts "KNFT1 challenge cookie" and "KNFT1 peer room ipv4 port [candidates]"; a
            /// peer message for another room, or with a non-IPv4 address, is ignored.
            /// </summary>
            private void OnRendezvousMessage(string message)
            {
                var parts = message.Split(' ');
                if (parts.Length < 3 || parts[0] != "KNFT1") return;
                if (parts.Length == 3 && parts[1] == "challenge" && ValidCookie(parts[2]))
                {
                    registrationCookie = parts[2];
                    sendExtendedRegistration = true;
                    nextRegistration = 0;
                    return;
                }
                IPAddress peerAddress;
                int peerPort;
                if ((parts.Length != 5 && parts.Length != 6) || parts[1] != "peer" || parts[2] != room ||
                    !IPAddress.TryParse(parts[3], out peerAddress) ||
                    peerAddress.AddressFamily != AddressFamily.InterNetwork ||
                    !TryPort(parts[4], out peerPort)) return;
                if (pairStart < 0)
                {
                    pairStart = clock.ElapsedMilliseconds;
                    // The first connection attempt waits 250 ms after pairing so probes can go out
                    // first.
                    nextConnectionAttempt = pairStart + 250;
                }
                if (parts.Length == 6 && !receivedExtendedPeer)
                {
                    receivedExtendedPeer = true;
                    foreach (var encoded in parts[5].Split(',').Take(AdvertisedCandidateLimit))
                    {
                        IPEndPoint candidate;
                        if (!TryParseCandidate(encoded, out candidate)) continue;
                        // Added before Introduce, so an address counts as LAN for ordering and
                        // Route even if the target list is already full.
                        if (candidate.AddressFamily == AddressFamily.InterNetwork)
                            lanAddresses.Add(candidate.Address);
                        if (!Introduce(candidate)) continue;
                        if (candidate.AddressFamily == AddressFamily.InterNetworkV6) ipv6Candidates++;
                        else lanCandidates++;
                    }
                }
                // Repeated peer messages call this again; Introduce ignores the duplicate.
                Introduce(new IPEndPoint(peerAddress, peerPort));
            }

            private bool TryParseCandidate(string value, out IPEndPoint endpoint)
            {
                endpoint = null;
                int split = value.LastIndexOf(':');
                int port;
                IPAddress address;
                if (split <= 0 || !TryPort(value.Substring(split + 1), out port) ||
                    !IPAddress.TryParse(value.Substring(0, split).Trim('[', ']'), out address)) return false;
                if (!IsPrivateV4(address) || !localAddresses.Any(local => SameSubnet(local, address)))
                {
                    if (!manager.IPv6Enabled || !IsGlobalV6(address) ||
                        !localAddresses.Any(local => IsGlobalV6(local.Address))) return false;
                }
                endpoint = new IPEndPoint(address, port);
                return endpoint.ToString() == value;
            }

            private bool Introduce(IPEndPoint endpoint)
            {
                // Skips this machine's own bound endpoint, which a peer on the same host could
                // list back.
                if (endpoint.Port == manager.LocalPort &&
                    localAddresses.Any(local => local.Address.Equals(endpoint.Address))) return false;
                // Also fails once 8 targets exist; callers rely on this result to count candidates
                // and learned ports.
                if (server.Equals(endpoint) || targets.Contains(endpoint) || targets.Count >= 8) return false;
                targets.Add(endpoint);
                introducedAddresses.Add(endpoint.Address);
                return true;
            }

            private bool CanLearnPort(IPEndPoint endpoint)
            {
                return learnedPorts < LearnedPortLimit && introducedAddresses.Contains(endpoint.Address) &&
                    !server.Equals(endpoint) && !targets.Contains(endpoint);
            }

            private void LearnPort(IPEndPoint endpoint)
            {
                // Counts toward the learned-port limit only when Introduce actually added the
                // endpoint.
                if (Introduce(new IPEndPoint(endpoint.Address, endpoint.Port))) learnedPorts++;
            }

            private static bool ValidCookie(string value)
            {
                // 16–96 characters from the base64url alphabet, so the cookie can never add spaces
                // or extra fields to the registration message.
                return value.Length >= 16 && value.Length <= 96 && value.All(c =>
                    (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_');
            }

            /// <summary>
            /// The receiver accepts only while no peer is connected, from a target or a learnable
            /// endpoint, and only when the request data equals the key bytes.
            /// </summary>
            private void OnConnectionRequest(ConnectionRequest request)
            {
                var endpoint = request.RemoteEndPoint;
                bool known = targets.Contains(endpoint);
                if (sender || peer != null || (!known && !CanLearnPort(endpoint)) ||
                    request.Data.AvailableBytes != expectedConnectionData.Length ||
                    !FileTransferProtocol.FixedEquals(expectedConnectionData, request.Data.GetRemainingBytes()))
                {
                    request.Reject();
                    return;
                }
                if (!known) LearnPort(endpoint);
                // LearnPort can fail on the 8-target cap, so the endpoint is checked again before
                // accepting.
                if (!targets.Contains(endpoint)) { request.Reject(); return; }
                receivedAuthenticatedRequest = true;
                acceptedIncomingEndpoint = new IPEndPoint(endpoint.Address, endpoint.Port);
                request.Accept();
            }

            private void OnPeerConnected(NetPeer remote)
            {
                ConnectionAttempt attempt;
                // The sender takes only the NetPeer its own attempt created for that endpoint; the
                // receiver takes only the endpoint it accepted. Anything else, or a second peer,
                // is disconnected.
                bool isExpected = sender
                    ? attempts.TryGetValue(new IPEndPoint(remote.Address, remote.Port), out attempt) && attempt.Peer == remote
                    : acceptedIncomingEndpoint != null && acceptedIncomingEndpoint.Equals(remote);
                if (peer != null || !isExpected)
                {
                    manager.DisconnectPeer(remote);
                    return;
                }
                peer = remote;
                // LAN when the address came from the peer's candidate list, otherwise the general
                // label.
                Route = lanAddresses.Contains(remote.Address) ? "局域网传输" : "无线传输";
                connected.TrySetResult(true);
            }

            private void OnPeerDisconnected(NetPeer remote, DisconnectInfo info)
            {
                if (remote == peer)
                {
                    // The first failure wins; the pump throws it after the current PollEvents.
                    if (transportFailure == null)
                        transportFailure = new EndOfStreamException("另一台电脑已断开连接。");
                    return;
                }
                ConnectionAttempt attempt;
                // Before connecting, a sender's failed attempt frees the endpoint for a retry 650
                // ms later. Any reason other than rejected or failed blocks that endpoint for
                // good.
                if (!sender || peer != null || remote == null || !attempts.TryGetValue(new IPEndPoint(remote.Address, remote.Port), out attempt) ||
                    attempt.Peer != remote) return;
                attempt.Peer = null;
                attempt.RetryAt = clock.ElapsedMilliseconds + 650;
                if (info.Reason != DisconnectReason.ConnectionRejected &&
                    info.Reason != DisconnectReason.ConnectionFailed) attempt.RetryAt = long.MaxValue;
            }

            private void OnReceive(NetPeer remote, NetPacketReader reader, byte channel, DeliveryMethod method)
            {
                if (remote != peer || transportFailure != null) return;
                // Only channel 0, ReliableOrdered and 1–65536 bytes are accepted, matching what
                // WriteAsync sends; anything else ends the transfer.
                if (channel != 0 || method != DeliveryMethod.ReliableOrdered || reader.AvailableBytes <= 0 || reader.AvailableBytes > 65536)
                {
                    transportFailure = new IOException("收到无法识别的传输数据。");
                    return;
                }
                lock (gate)
                {
                    if (incoming.Count >= ReceiveQueueLimit)
                    {
                        transportFailure = new IOException("接收速度跟不上发送速度，传输已停止。");
                        return;
                    }
                    incoming.Enqueue(reader.GetRemainingBytes());
                    receiveReady.Release();
                }
            }

            /// <summary>
            /// Only frames sent by SendPendingFrame carry PendingFrame user data, so only they
            /// lower the in-flight count.
            /// </summary>
            private void OnDelivered(NetPeer remote, object userData)
            {
                if (remote != peer || !(userData is PendingFrame)) return;
                inFlight--;
            }

            /// <summary>
            /// Runs on the pump thread. Ready completes once LiteNetLib takes the frame, so
            /// WriteAsync returns before delivery. A frame whose writer already cancelled is
            /// dropped. A send error faults that writer and is rethrown to end the pump.
            /// </summary>
            private void SendPendingFrame()
            {
                if (inFlight >= FramesInFlightLimit) return;
                lock (gate)
                {
                    var frame = pendingWrite;
                    pendingWrite = null;
                    if (frame == null || frame.Ready.Task.IsCompleted) return;
                    try { peer.SendWithDeliveryEvent(frame.Bytes, 0, DeliveryMethod.ReliableOrdered, frame); inFlight++; frame.Ready.TrySetResult(true); }
                    catch (Exception ex) { frame.Ready.TrySetException(ex); throw; }
                }
            }

            public async Task<byte[]> ReadAsync(CancellationToken token)
            {
                // Skips the wait when the connection has failed and nothing is queued, because
                // Finish released the semaphore only once.
                lock (gate) if (incoming.Count == 0 && failure != null) throw failure;
                await receiveReady.WaitAsync(token).ConfigureAwait(false);
                lock (gate)
                {
                    // A wake with an empty queue comes from Finish. Queued frames are still
                    // returned first: with two frames queued and a disconnect, two reads succeed
                    // and the third throws.
                    if (incoming.Count == 0) throw failure ?? new EndOfStreamException();
                    return incoming.Dequeue();
                }
            }

            /// <summary>
            /// Limits match OnReceive's checks. writeOrder keeps one frame in the slot at a time.
            /// The call returns once the pump hands the frame over, or throws on cancellation or
            /// failure.
            /// </summary>
            public async Task WriteAsync(byte[] data, CancellationToken token)
            {
                if (data == null) throw new ArgumentNullException("data");
                if (data.Length == 0 || data.Length > 65536) throw new ArgumentOutOfRangeException("data");
                await writeOrder.WaitAsync(token).ConfigureAwait(false);
                var request = new PendingFrame(data);
                try
                {
                    lock (gate)
                    {
                        if (failure != null) throw failure;
                        if (Volatile.Read(ref closeRequested) != 0) throw new ObjectDisposedException("UdpConnection");
                        pendingWrite = request;
                    }
                    WakePump();
                    // Cancellation marks Ready cancelled, which makes SendPendingFrame skip the
                    // frame if the pump has not taken it yet.
                    using (token.Register(() => request.Ready.TrySetCanceled()))
                        await request.Ready.Task.ConfigureAwait(false);
                }
                finally
                {
                    // Clears the slot only if it still holds this request, so a cancelled frame is
                    // not sent later.
                    lock (gate) if (ReferenceEquals(pendingWrite, request)) pendingWrite = null;
                    writeOrder.Release();
                }
            }

            private void Finish(Exception reason)
            {
                // Has no effect if the peer already connected; otherwise OpenAsync sees
                // cancellation or this reason.
                if (reason is OperationCanceledException) connected.TrySetCanceled(); else connected.TrySetException(reason);
                // Publishes the reason, fails any waiting writer and wakes one blocked reader, all
                // under the lock that ReadAsync and WriteAsync check.
                lock (gate) { failure = reason; pendingWrite?.Ready.TrySetException(reason); pendingWrite = null; receiveReady.Release(); }
                closed.TrySetResult(true);
            }

            private void WakePump()
            {
                try { pumpReady.Release(); }
                catch (SemaphoreFullException) { }
            }

            /// <summary>
            /// Does not wait for shutdown; await Closed to know when the pump has stopped.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref closeRequested, 1) == 0) WakePump();
            }

            private static TaskCompletionSource<bool> NewSignal()
            {
                // Continuations run asynchronously, so completing a signal from the pump or a
                // handler does not run the caller's code inline on the pump thread.
                return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }
}
