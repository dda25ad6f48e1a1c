using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace VelleTix.Stubs;

internal static class Program
{
    /// <summary>
    /// dotnet run --project stubs/CloudServer [port]: serves https://localhost:{port} (default 5443)
    /// with the certificate in certs/cloud-stub.pfx, made on first start; certs/cloud-stub.cer is
    /// the certificate to trust on the machine running the program.
    /// </summary>
    private static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5443;
        string folder = Path.Combine(AppContext.BaseDirectory, "certs");
        string pfx = Path.Combine(folder, "cloud-stub.pfx");
        X509Certificate2 certificate;
        if (File.Exists(pfx)) certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        else
        {
            certificate = CloudServer.CreateCertificate();
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
            File.WriteAllBytes(Path.Combine(folder, "cloud-stub.cer"), certificate.Export(X509ContentType.Cert));
        }
        await using var server = await CloudServer.StartAsync(port, certificate);
        Console.WriteLine("cloud stand-in on https://localhost:" + server.Port + "/ (certificate: " + Path.Combine(folder, "cloud-stub.cer") + ")");
        await server.WaitForShutdownAsync();
    }
}
