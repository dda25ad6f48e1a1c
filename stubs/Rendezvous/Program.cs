using System;
using System.Threading;

namespace VelleTix.Stubs;

internal static class Program
{
    /// <summary>
    /// dotnet run --project stubs/Rendezvous [port]: listens on 127.0.0.1 until Ctrl+C.
    /// </summary>
    private static void Main(string[] args)
    {
        using var server = new RendezvousServer(args.Length > 0 ? int.Parse(args[0]) : 43763);
        Console.WriteLine("rendezvous on 127.0.0.1:" + server.Port + " (set VELLETIX_P2P_SERVER=127.0.0.1:" + server.Port + ")");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
