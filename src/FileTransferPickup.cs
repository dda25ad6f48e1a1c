/*
 * Runs the 8-character pickup pairing against the account's cloud service with an ephemeral P-256
 * ECDH key. The sender calls RegisterAsync with a transfer id and shows the returned code, then
 * WaitForReceiverAsync polls until the receiver's key appears. The receiver instead calls
 * ClaimAsync with the code. Both sides pass the same id and the peer's key to Derive, so they
 * compute the same 43-character secret. Every request goes through RequestAsync, which maps known
 * service errors to IOException messages. One instance holds one key pair, so it must stay
 * undisposed from registering or claiming through Derive.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix
{
    // 发送端登记8位取件码并等待对方接收。
    internal sealed class FileTransferPickup : IDisposable
    {
        private const string Path = "/transfers/pickup";
        /// <summary>
        /// Raw key length after the blob header. Its base64url form is 86 characters, which Derive
        /// checks.
        /// </summary>
        private const int PublicKeyLength = 64;

        private readonly CloudSync cloud;
        private readonly CloudSession session;
        /// <summary>
        /// One key pair per instance. Every Derive call overwrites its SecretPrepend.
        /// </summary>
        private readonly ECDiffieHellmanCng exchange;
        private readonly string publicKey;

        internal FileTransferPickup()
        {
            cloud = CloudSync.Current;
            if (cloud?.CanUseAccountTransfer != true)
                throw new InvalidOperationException("请先登录小羊便签。");

            session = cloud.Session;
            exchange = new ECDiffieHellmanCng(256)
            {
                HashAlgorithm = CngAlgorithm.Sha256
            };
            try
            {
                byte[] blob = exchange.Key.Export(CngKeyBlobFormat.EccPublicBlob);
                // Only the bytes after the header are sent. Derive rebuilds the full blob from
                // PublicKeyHeader on the other side.
                publicKey = Encode(blob, PublicKeyHeader.Length, PublicKeyLength);
            }
            catch
            {
                // A constructor that throws never reaches Dispose, so the key is released here
                // before rethrowing.
                exchange.Dispose();
                throw;
            }
        }

        // 返回用于展示的8位取件码，以及服务器给出的过期秒数。
        internal async Task<(string Code, int ExpiresIn)> RegisterAsync(Guid id, CancellationToken token)
        {
            JObject response = await PostPairingAsync(Path, new
            {
                id = id.ToString("D"),
                publicKey
            }, token);
            int expiresIn = response.Value<int>("expiresIn");
            // The server must echo the same id, give a lifetime of 1–300 seconds, and return a
            // code that TryRead accepts and that is 8 characters long. TryRead alone would also
            // accept a 43-character code.
            if (ReadId(response) != id || expiresIn <= 0 || expiresIn > 300 ||
                !FileTransferInvite.TryRead(response.Value<string>("code"), out string code) ||
                !FileTransferInvite.IsShortCode(code))
            {
                throw new InvalidDataException("无法读取取件码，请重试。");
            }
            return (code, expiresIn);
        }

        internal async Task<string> WaitForReceiverAsync(Guid id, int expiresIn, CancellationToken token)
        {
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The wait ends at the server's expiry. Only this deadline, not the caller's
                // token, is turned into a TimeoutException below.
                deadline.CancelAfter(TimeSpan.FromSeconds(expiresIn));
                try
                {
                    while (true)
                    {
                        JObject response = await RequestAsync(
                            HttpMethod.Get, Path + "/" + id.ToString("D"), null, deadline.Token);
                        string encoded = response.Value<string>("publicKey");
                        if (!string.IsNullOrEmpty(encoded))
                            return Derive(id, encoded);
                        // Polls every 1.5 s. A pickup_unavailable reply to this GET surfaces from
                        // RequestAsync as an expired-code IOException.
                        await Task.Delay(1500, deadline.Token);
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException("取件码已过期，请重新生成。");
                }
            }
        }

        internal async Task<string> ClaimAsync(string code, CancellationToken token)
        {
            JObject response = await PostPairingAsync(Path + "/claim", new { code, publicKey }, token);
            // The reply carries the sender's transfer id, so the receiver derives with the same id
            // the sender registered.
            return Derive(ReadId(response), response.Value<string>("publicKey"));
        }

        internal async Task CancelAsync(Guid id)
        {
            // Uses its own 2-second limit instead of a caller token, so the withdrawal still runs
            // after a cancelled wait. The listed failures are swallowed.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                try { await RequestAsync(HttpMethod.Delete, Path + "/" + id.ToString("D"), null, timeout.Token); }
                catch (Exception ex) when (
                    ex is HttpRequestException || ex is System.IO.IOException ||
                    ex is OperationCanceledException || ex is CloudApiException ||
                    ex is InvalidOperationException || ex is JsonException)
                {
                }
            }
        }

        private async Task<JObject> PostPairingAsync(
            string path, object body, CancellationToken token)
        {
            // A POST gets one retry after 350 ms on a transport failure. A cancelled token skips
            // the retry, and a second failure propagates.
            try { return await RequestAsync(HttpMethod.Post, path, body, token); }
            catch (HttpRequestException) when (!token.IsCancellationRequested)
            {
                await Task.Delay(350, token);
                return await RequestAsync(HttpMethod.Post, path, body, token);
            }
        }

        private async Task<JObject> RequestAsync(
            HttpMethod method, string path, object body, CancellationToken token)
        {
            try
            {
                // Catch order matters. A 404/405/501 or 429 status is matched before the
                // pickup_busy code, so a busy reply carrying 429 gets the too-frequent message.
                // Other CloudApiExceptions propagate unchanged.
                return await cloud.AccountTransferRequest(method, path, session, body, token);
            }
            catch (CloudApiException ex) when (ex.Code == "pickup_unavailable")
            {
                throw new System.IO.IOException(
                    method == HttpMethod.Get ? "取件码已过期，请重新生成。" : "取件码无效、已使用或已过期。");
            }
            catch (CloudApiException ex) when (ex.Status == 404 || ex.Status == 405 || ex.Status == 501)
            {
                throw new System.IO.IOException("当前服务器还未开通 8 位取件码。");
            }
            catch (CloudApiException ex) when (ex.Status == 429)
            {
                throw new System.IO.IOException("操作太频繁，请稍后再试。");
            }
            catch (CloudApiException ex) when (ex.Code == "pickup_busy")
            {
                throw new System.IO.IOException("还有一个取件码在等对方接收，请稍后再试。");
            }
        }

        private static Guid ReadId(JObject response)
        {
            // Only the hyphenated 36-character form is accepted, and Guid.Empty is rejected.
            if (!Guid.TryParseExact(response.Value<string>("id"), "D", out Guid id) ||
                id == Guid.Empty)
            {
                throw new InvalidDataException("配对服务返回的传输编号有误。");
            }
            return id;
        }

        private string Derive(Guid id, string encoded)
        {
            // 64 bytes make 88 base64 characters ending in "==". Encode drops the padding, giving
            // 86, and the line below adds it back before decoding.
            if (encoded?.Length != 86) throw new InvalidDataException("配对公钥有误。");
            try
            {
                string standard = encoded.Replace('-', '+').Replace('_', '/') + "==";
                byte[] raw = Convert.FromBase64String(standard);
                // Re-encoding and comparing rejects any other spelling of the same bytes, so only
                // Encode's exact output passes.
                if (raw.Length != PublicKeyLength ||
                    Encode(raw, 0, raw.Length) != encoded)
                {
                    throw new InvalidDataException("配对公钥有误。");
                }

                // Rebuilds an importable blob: the fixed header followed by the peer's 64 bytes.
                byte[] blob = new byte[PublicKeyHeader.Length + PublicKeyLength];
                Buffer.BlockCopy(PublicKeyHeader, 0, blob, 0, PublicKeyHeader.Length);
                Buffer.BlockCopy(raw, 0, blob, PublicKeyHeader.Length, raw.Length);
                using (CngKey other = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                {
                    // Both sides prepend the same label and transfer id, so a different id yields
                    // a different secret.
                    exchange.SecretPrepend =
                        System.Text.Encoding.ASCII.GetBytes("VelleTix pickup v2 " + id.ToString("D"));
                    // With HashAlgorithm set to SHA-256, the result is 32 bytes. That is 44 base64
                    // characters with one '=', trimmed to 43.
                    byte[] secret = exchange.DeriveKeyMaterial(other);
                    // The raw bytes are wiped after encoding, even if encoding throws.
                    try { return Encode(secret, 0, secret.Length); }
                    finally { Array.Clear(secret, 0, secret.Length); }
                }
            }
            catch (Exception ex) when (
                ex is FormatException || ex is CryptographicException)
            {
                // Malformed base64 and keys that CNG refuses both surface as the same
                // InvalidDataException.
                throw new InvalidDataException("配对公钥有误。", ex);
            }
        }

        /// <summary>
        /// Prepended to a peer's raw key to form an importable blob. Its length is also the offset
        /// skipped when exporting this instance's key.
        /// </summary>
        private static readonly byte[] PublicKeyHeader =
            { 0x45, 0x43, 0x4B, 0x31, 0x20, 0x00, 0x00, 0x00 };

        private static string Encode(byte[] data, int offset, int length)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
            // dropped.
            return Convert.ToBase64String(data, offset, length)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public void Dispose()
        {
            exchange.Dispose();
        }
    }
}
