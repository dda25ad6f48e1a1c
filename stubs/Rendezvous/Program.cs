/*
 * Runs a RendezvousServer on the given port and address until Ctrl+C, printing its endpoint.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VelleTix.Stubs;

internal static class Program
{
    /// <summary>
    /// dotnet run --project stubs/Rendezvous [port] [name-or-address]: listens on that address
    /// (default 127.0.0.1) until Ctrl+C.
    /// </summary>
    private static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 43763;
        IPAddress address = args.Length > 1
            ? IPAddress.TryParse(args[1], out IPAddress parsed) ? parsed : Dns.GetHostAddresses(args[1]).First(candidate => candidate.AddressFamily == AddressFamily.InterNetwork)
            : IPAddress.Loopback;
        using var server = new RendezvousServer(port, address);
        Console.WriteLine("rendezvous on " + address + ":" + server.Port + " (set VELLETIX_P2P_SERVER=" + address + ":" + server.Port + ")");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
