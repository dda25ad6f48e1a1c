using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace VelleTix.Stubs;

internal static class Program
{
    /// <summary>
    /// dotnet run --project stubs/CloudServer [port] [--host name-or-address] [--site folder]:
    /// serves https://{host}:{port} (default localhost:5443, on 127.0.0.1 only) with the
    /// certificate in certs/cloud-stub.pfx, made on first start or when it doesn't name the host;
    /// certs/cloud-stub.cer is the certificate to trust on each computer running the program. The
    /// website's files come from the site folder; without one there is no release and no
    /// announcement.
    /// </summary>
    private static async Task Main(string[] args)
    {
        int port = 5443;
        string host = null, site = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--host") host = args[++i];
            else if (args[i] == "--site") site = args[++i];
            else port = int.Parse(args[i]);
        }
        string folder = Path.Combine(AppContext.BaseDirectory, "certs");
        string pfx = Path.Combine(folder, "cloud-stub.pfx");
        X509Certificate2 certificate = File.Exists(pfx) ? X509CertificateLoader.LoadPkcs12FromFile(pfx, null) : null;
        if (certificate == null || !certificate.MatchesHostname(host ?? "localhost"))
        {
            certificate = CloudServer.CreateCertificate(host);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
            File.WriteAllBytes(Path.Combine(folder, "cloud-stub.cer"), certificate.Export(X509ContentType.Cert));
        }
        await using var server = await CloudServer.StartAsync(port, certificate, host, site);
        Console.WriteLine("cloud stand-in on https://" + (host ?? "localhost") + ":" + server.Port + "/ (certificate: " +
            Path.Combine(folder, "cloud-stub.cer") + "; site: " + (site ?? "none") + ")");
        await server.WaitForShutdownAsync();
    }
}
