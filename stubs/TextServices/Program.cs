// Stand-in for the two text services CaptureOcr and Translator call, which can't be had here:
// the OCR service of aip.baidubce.com (oauth/2.0/token, then rest/2.0/ocr/v1/general_basic or
// general) and the translation service of fanyi-api.baidu.com (api/trans/vip/translate), checked
// against the keys of a baidu-credentials.json. Recognition is real (RapidOcrNet with its bundled
// PP-OCRv5 latin models: Latin letters and digits, no Chinese characters). Translation is not:
// each line of the text comes back marked with the target language.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RapidOcrNet;
using SkiaSharp;

namespace VelleTix.Stubs;

internal static class Program
{
    private static readonly string[] Hosts = { "aip.baidubce.com", "fanyi-api.baidu.com" };

    /// <summary>
    /// dotnet run --project stubs/TextServices -- [port] --keys baidu-credentials.json: serves
    /// https on 127.0.0.1 (default port 443) with certs/text-stub.pfx, made on first start; its
    /// certs/text-stub.cer names both hosts and is the certificate to trust.
    /// </summary>
    private static async Task Main(string[] args)
    {
        int port = 443;
        string keysFile = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--keys") keysFile = args[++i];
            else port = int.Parse(args[i]);
        }
        if (keysFile == null)
        {
            Console.Error.WriteLine("usage: TextServices [port] --keys baidu-credentials.json");
            return;
        }
        var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(keysFile));
        string folder = Path.Combine(AppContext.BaseDirectory, "certs"), pfx = Path.Combine(folder, "text-stub.pfx");
        X509Certificate2 certificate;
        if (File.Exists(pfx)) certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        else
        {
            certificate = CreateCertificate();
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
            File.WriteAllBytes(Path.Combine(folder, "text-stub.cer"), certificate.Export(X509ContentType.Cert));
        }
        string models = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        using var ocr = new RapidOcr();
        ocr.InitModels(Path.Combine(models, "ch_PP-OCRv5_mobile_det.onnx"), Path.Combine(models, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            Path.Combine(models, "latin_PP-OCRv5_rec_mobile_infer.onnx"), Path.Combine(models, "ppocrv5_latin_dict.txt"), 0);
        var tokens = new HashSet<string>();

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // The OCR service takes images of up to 10 MB once base64 encoded.
        builder.Services.Configure<FormOptions>(options => options.ValueLengthLimit = 10 << 20);
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        WebApplication app = builder.Build();

        app.MapPost("/oauth/2.0/token", async context =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials")
                await Answer(context, 400, new { error = "unsupported_grant_type", error_description = "The authorization grant type is not supported" });
            else if (form["client_id"] != keys.GetValueOrDefault("ocrApiKey"))
                await Answer(context, 401, new { error = "invalid_client", error_description = "unknown client id" });
            else if (form["client_secret"] != keys.GetValueOrDefault("ocrSecretKey"))
                await Answer(context, 401, new { error = "invalid_client", error_description = "Client authentication failed" });
            else
            {
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                // Tokens are kept only in this set, so they never expire here whatever expires_in
                // says, unlike the real service's, and a restart forgets them all.
                lock (tokens) tokens.Add(token);
                await Answer(context, 200, new { access_token = token, expires_in = 2592000 });
            }
        });
        app.MapPost("/rest/2.0/ocr/v1/{api}", async (HttpContext context, string api) =>
        {
            // Only these two OCR endpoints exist here, and any other name gets a bare 404, where
            // the real service offers many more.
            if (api != "general_basic" && api != "general")
            {
                context.Response.StatusCode = 404;
                return;
            }
            bool known;
            lock (tokens) known = tokens.Contains(context.Request.Query["access_token"].ToString());
            if (!known)
            {
                await Answer(context, 200, new { error_code = 110, error_msg = "Access token invalid or no longer valid" });
                return;
            }
            // Only the image field is read, so options the real service takes, such as url,
            // language_type or detect_direction, are ignored.
            IFormCollection form = await context.Request.ReadFormAsync();
            SKBitmap image = null;
            try { image = SKBitmap.Decode(Convert.FromBase64String(form["image"].ToString())); }
            catch (FormatException) { }
            if (image == null)
            {
                await Answer(context, 200, new { error_code = 216201, error_msg = "image format error" });
                return;
            }
            OcrResult result;
            int width = image.Width, height = image.Height;
            using (image)
            {
                lock (ocr) result = ocr.Detect(image, RapidOcrOptions.Default);
            }
            var words = result.TextBlocks.Select(block =>
            {
                // The box's corners, bounded by the image.
                int left = Math.Max(0, block.BoxPoints.Min(p => p.X)), top = Math.Max(0, block.BoxPoints.Min(p => p.Y));
                int right = Math.Min(width, block.BoxPoints.Max(p => p.X)), bottom = Math.Min(height, block.BoxPoints.Max(p => p.Y));
                // Each entry carries only words and, for general, location; the real service can
                // add more fields, such as probability when asked for it.
                return api == "general_basic"
                    ? (object)new { words = block.Text }
                    : new { words = block.Text, location = new { left, top, width = right - left, height = bottom - top } };
            }).ToList();
            await Answer(context, 200, new { log_id = Random.Shared.NextInt64(), words_result_num = words.Count, words_result = words });
        });
        app.MapPost("/api/trans/vip/translate", async context =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            string q = form["q"], from = form["from"], to = form["to"], appId = form["appid"];
            string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(appId + q + form["salt"] + keys.GetValueOrDefault("translateKey")))).ToLowerInvariant();
            if (appId != keys.GetValueOrDefault("translateAppId"))
                await Answer(context, 200, new { error_code = "52003", error_msg = "UNAUTHORIZED USER" });
            else if (!string.Equals(form["sign"], sign, StringComparison.OrdinalIgnoreCase))
                await Answer(context, 200, new { error_code = "54001", error_msg = "Invalid Sign" });
            else if (string.IsNullOrEmpty(q) || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
                await Answer(context, 200, new { error_code = "54000", error_msg = "PARAM_FROM_TO_OR_Q_EMPTY" });
            else
            {
                // Automatic detection here only ever gives zh, when any character falls in U+3400
                // to U+9FFF, or else en, so "hello" gives en; the real service detects many
                // languages.
                if (from == "auto") from = q.Any(c => c >= '\u3400' && c <= '\u9FFF') ? "zh" : "en";
                var lines = q.Split('\n').Select(line => line.TrimEnd('\r'))
                    .Select(line => new { src = line, dst = line.Length == 0 ? "" : "[" + to + "] " + line });
                await Answer(context, 200, new { from, to, trans_result = lines });
            }
        });

        await app.StartAsync();
        Console.WriteLine("text services stand-in on https://127.0.0.1:" + port + "/ for " + string.Join(" and ", Hosts) +
            " (certificate: " + Path.Combine(folder, "text-stub.cer") + ")");
        await app.WaitForShutdownAsync();
    }

    private static Task Answer(HttpContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(body);
    }

    /// <summary>
    /// A self-signed certificate for both hosts.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Hosts[0], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (string host in Hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}
