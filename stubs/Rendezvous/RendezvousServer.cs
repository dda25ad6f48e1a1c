// Stand-in for the maker's P2P rendezvous server, which can't be had: it answers the
// "KNFT1 s|r <room> <cookie|-> [candidates]" registrations that FileTransferP2p sends, first with
// "KNFT1 challenge <cookie>", and pairs the sender and receiver of a room with
// "KNFT1 peer <room> <ip> <port> [candidates]". Start it and point VELLETIX_P2P_SERVER at it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LiteNetLib;

namespace VelleTix.Stubs;

public sealed class RendezvousServer : IDisposable
{
    private static readonly TimeSpan RoomLifetime = TimeSpan.FromMinutes(5);
    private readonly NetManager manager;
    private readonly byte[] cookieKey = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, Room> rooms = new();

    private sealed class Room
    {
        internal readonly Dictionary<string, (IPEndPoint Endpoint, string Candidates)> Roles = new();
        internal DateTime LastSeen;
    }

    /// <summary>
    /// Listens on address (default 127.0.0.1) and the IPv6 loopback.
    /// </summary>
    public RendezvousServer(int port, IPAddress address = null)
    {
        var listener = new EventBasedNetListener();
        listener.NetworkReceiveUnconnectedEvent += (remote, reader, type) => Receive(remote, reader.GetRemainingBytes());
        listener.ConnectionRequestEvent += request => request.Reject();
        manager = new NetManager(listener) { UnconnectedMessagesEnabled = true, UnsyncedEvents = true };
        if (!manager.Start(address ?? IPAddress.Loopback, IPAddress.IPv6Loopback, port)) throw new InvalidOperationException("port " + port + " is in use");
    }

    public int Port => manager.LocalPort;

    private void Receive(IPEndPoint remote, byte[] data)
    {
        string[] parts = Encoding.ASCII.GetString(data).Split(' ');
        if (parts.Length < 4 || parts.Length > 5 || parts[0] != "KNFT1" || (parts[1] != "s" && parts[1] != "r") || parts[2].Length != 64) return;
        string cookie = Cookie(remote);
        if (parts[3] != cookie) { Send("KNFT1 challenge " + cookie, remote); return; }
        lock (rooms)
        {
            foreach (var stale in new List<string>(rooms.Keys))
                if (DateTime.UtcNow - rooms[stale].LastSeen > RoomLifetime) rooms.Remove(stale);
            if (!rooms.TryGetValue(parts[2], out Room room)) rooms[parts[2]] = room = new Room();
            room.LastSeen = DateTime.UtcNow;
            // A registration without candidates keeps the ones an earlier one carried.
            string candidates = parts.Length == 5 ? parts[4] : room.Roles.TryGetValue(parts[1], out var known) ? known.Candidates : null;
            room.Roles[parts[1]] = (remote, candidates);
            if (room.Roles.Count < 2) return;
            foreach (var (role, entry) in room.Roles)
            {
                var other = room.Roles[role == "s" ? "r" : "s"];
                string message = "KNFT1 peer " + parts[2] + " " + other.Endpoint.Address.MapToIPv4() + " " + other.Endpoint.Port;
                Send(other.Candidates == null ? message : message + " " + other.Candidates, entry.Endpoint);
            }
        }
    }

    /// <summary>
    /// A keyed hash of the source endpoint, so only a sender that receives at that address can
    /// register for it.
    /// </summary>
    private string Cookie(IPEndPoint remote) =>
        Convert.ToBase64String(HMACSHA256.HashData(cookieKey, Encoding.ASCII.GetBytes(remote.ToString()))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private void Send(string message, IPEndPoint target) => manager.SendUnconnectedMessage(Encoding.ASCII.GetBytes(message), target);

    public void Dispose() => manager.Stop();
}
