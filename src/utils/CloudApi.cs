/*
 * Sends requests to the cloud API through one HttpClient and reads the replies as JSON or bytes.
 * Most calls go through Send, which picks the access token and retries once on an expired token,
 * and then through SendOnce, which builds the request, caps the response size and turns failure
 * statuses into CloudApiException. Server capabilities come from /config on first need and are
 * cached on the instance. The session, record and state classes at the end are plain
 * JSON-serialized data, and a session is built only from a login response that passes its checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    internal sealed class CloudApi : IDisposable
    {
        internal const string Prefix = "/api/v1/apps/velletix";
        /// <summary>
        /// Avatar downloads must begin with exactly these 24 bytes, or DownloadAvatar rejects them.
        /// </summary>
        static readonly byte[] AvatarPngHeader =
            { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52, 0, 0, 1, 0, 0, 0, 1, 0 };
        private readonly HttpClient client;
        /// <summary>
        /// Cached /config reply; it stays null until GetCapabilities succeeds, so a failed fetch is
        /// tried again on the next call.
        /// </summary>
        private JObject capabilities;
        /// <summary>
        /// When set, Send uses this instead of the caller's token on authenticated paths; when
        /// null, the caller's token is sent as given.
        /// </summary>
        internal Func<CancellationToken, Task<string>> AccessToken;
        /// <summary>
        /// Called by Send with the rejected token after a 401 "access_expired"; it must be set
        /// whenever AccessToken is.
        /// </summary>
        internal Func<string, CancellationToken, Task<string>> RenewAccessToken;

        /// <summary>
        /// A null base address means no endpoint was configured, so EnsureConfigured throws on
        /// every request.
        /// </summary>
        internal bool IsConfigured => this.client.BaseAddress != null;
        internal bool SupportsNoteCreationTime
        {
            get
            {
                // This reads only the cache and never fetches, so it stays false until some other
                // capability check has loaded /config; a missing key gives null, and null >= 1 is
                // false.
                var capabilities = this.capabilities;
                if (capabilities == null)
                    return false;
                return capabilities.Value<int?>("noteCreationTimeVersion") >= 1;
            }
        }

        internal CloudApi(HttpMessageHandler handler = null)
        {
            // The default handler turns off redirects and cookies, so a redirect status comes back
            // as a failure instead of being followed.
            var effectiveHandler = handler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            this.client = new HttpClient(effectiveHandler)
            {
                BaseAddress = handler == null ? DesktopEndpoints.ApiBase : new Uri("https://velletix.invalid" + Prefix + "/"),
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        /// <summary>
        /// Any non-object JSON reply makes JObject.Parse throw.
        /// </summary>
        internal async Task<JObject> Json(string path, object body = null, string token = null,
            string verification = null, CancellationToken cancel = default(CancellationToken))
        {
            // Serialize exactly once so every retry and concurrent caller sends the same immutable JSON body.
            string json = body == null ? null : JsonConvert.SerializeObject(body);
            // A factory is passed instead of content because each attempt disposes its request and
            // content, so a retry needs fresh content.
            var bytes = await Send(path, json == null ? (Func<HttpContent>)null :
                () => new StringContent(json, Encoding.UTF8, "application/json"),
                token, verification, cancel);
            return JObject.Parse(Encoding.UTF8.GetString(bytes));
        }

        internal async Task<JObject> TransferJson(HttpMethod method, string path, object body,
            string token, CancellationToken cancel)
        {
            // Only the receivers and pickup paths or their sub-paths are accepted, and no path may
            // contain "..".
            if (!((path == "/transfers/receivers" || path.StartsWith("/transfers/receivers/", StringComparison.Ordinal) ||
                path == "/transfers/pickup" || path.StartsWith("/transfers/pickup/", StringComparison.Ordinal)) &&
                !path.Contains("..")))
                throw new ArgumentException("Invalid transfer API path.", nameof(path));
            string json = body == null ? null : JsonConvert.SerializeObject(body);
            // This calls SendOnce directly, so the given token is used as is, with no swap to
            // AccessToken and no renewal retry.
            var bytes = await SendOnce(path, json == null ? (Func<HttpContent>)null :
                () => new StringContent(json, Encoding.UTF8, "application/json"), token, null, cancel,
                // User endpoint responses remain small metadata-only objects.
                maxBytes: 64 * 1024, method: method);
            // An empty success body, for example from a delete, becomes an empty object instead of
            // a parse error.
            return bytes.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(bytes));
        }

        internal async Task<string> Upload(byte[] bytes, string token, CancellationToken cancel)
        {
            Func<HttpContent> factory = () => new ByteArrayContent(bytes)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("image/png") }
            };
            // Content is supplied, so the request is a POST; the reply's "id" is returned, or null
            // if it is missing.
            var response = await Send("/attachments", factory, token, null, cancel);
            return JObject.Parse(Encoding.UTF8.GetString(response)).Value<string>("id");
        }

        internal async Task<bool> SupportsInlineImages(CancellationToken cancel)
        {
            var caps = await GetCapabilities(cancel);
            return caps.Value<int?>("inlineImageAttachmentsVersion") >= 1;
        }

        internal async Task<bool> SupportsBootstrap(CancellationToken cancel)
        {
            var caps = await GetCapabilities(cancel);
            return caps.Value<int?>("syncBootstrapVersion") >= 1;
        }

        internal async Task<int> TodoSyncVersion(CancellationToken cancel)
        {
            var caps = await GetCapabilities(cancel);
            // A missing or null version counts as 0.
            return caps.Value<int?>("todoSyncVersion") ?? 0;
        }

        async Task<JObject> GetCapabilities(CancellationToken cancel)
        {
            var caps = this.capabilities;
            // Concurrent first calls can each fetch /config; the last result written wins.
            if (caps == null)
                caps = this.capabilities = await Json("/config", cancel: cancel);
            return caps;
        }

        internal Task<byte[]> Download(string id, string token, CancellationToken cancel)
        {
            // Guid.Parse throws on text that is not a GUID, and ToString() rewrites any accepted
            // form as lowercase with hyphens before it goes into the path.
            return Send("/attachments/" + Guid.Parse(id).ToString(), null, token, null, cancel);
        }

        const string AvatarPath = "/profile/avatar?v=";
        internal static Guid? AvatarVersion(string url)
        {
            // Matching URLs carry the full Prefix, while DownloadAvatar sends only AvatarPath
            // because the client base address already supplies Prefix.
            string prefix = Prefix + AvatarPath;
            // Null input and URLs without the prefix both give null.
            if (url == null || !url.StartsWith(prefix, StringComparison.Ordinal))
                return null;
            string raw = url.Substring(prefix.Length);
            // Only the canonical lowercase "D" form is accepted. Uppercase or braced GUIDs parse
            // but fail the round-trip check, for example "/api/v1/apps/velletix/profile/avatar?v="
            // followed by 36 lowercase characters.
            if (!Guid.TryParseExact(raw, "D", out Guid value) || raw != value.ToString("D"))
                return null;
            return value;
        }

        internal async Task<byte[]> DownloadAvatar(Guid version, string token, CancellationToken cancel)
        {
            // Like TransferJson, this skips Send, so there is no token swap or renewal.
            var bytes = await SendOnce(AvatarPath + version.ToString("D"), null, token, null, cancel,
                // Avatar PNGs are 256x256; 512 KiB gives generous headroom for metadata chunks.
                maxBytes: 512 * 1024);
            // Take handles short replies: a body under 24 bytes yields a shorter sequence that
            // cannot equal the header, so it is rejected.
            if (!bytes.Take(AvatarPngHeader.Length).SequenceEqual(AvatarPngHeader))
                throw new InvalidDataException("云端头像格式无效。");
            return bytes;
        }

        private async Task<byte[]> Send(string path, Func<HttpContent> content, string token,
            string verification, CancellationToken cancel)
        {
            EnsureConfigured();
            // Paths must be rooted and must not contain ".." or "://".
            if (!path.StartsWith("/") || path.Contains("..") || path.Contains("://"))
                throw new ArgumentException("Invalid API path.");
            // Desktop auth paths and logout are sent with the caller's token, because they run
            // before a session exists or while one is ending.
            bool authenticated = this.AccessToken != null
                && !path.StartsWith("/auth/desktop/", StringComparison.Ordinal)
                && path != "/auth/logout";
            if (authenticated)
                token = await this.AccessToken(cancel);
            // The filter below allows renewal only on attempt 0, so a second 401 or any other
            // error reaches the caller; the loop runs at most twice.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await SendOnce(path, content, token, verification, cancel);
                }
                catch (CloudApiException ex) when (authenticated && attempt == 0 &&
                    ex.Status == 401 && ex.Code == "access_expired")
                {
                    token = await this.RenewAccessToken(token, cancel);
                }
            }
        }

        private async Task<byte[]> SendOnce(string path, Func<HttpContent> content, string token,
            string verification, CancellationToken cancel, int maxBytes = 12 * 1024 * 1024,
            HttpMethod method = null)
        {
            EnsureConfigured();
            // Strings are joined instead of resolved, so the base path is kept; a base ending in
            // "/apps/velletix/" plus "/config" gives ".../apps/velletix/config".
            var uri = new Uri(this.client.BaseAddress.AbsoluteUri + path.Substring(1));
            // An explicit method wins; otherwise no content means GET and content means POST.
            using (var request = new HttpRequestMessage(method ?? (content == null ? HttpMethod.Get : HttpMethod.Post), uri))
            {
                request.Content = content?.Invoke();
                request.Headers.Add("X-Evvetia-Client", "desktop");
                request.Headers.Add("X-Evvetia-Auth-Version", "2");
                request.Headers.Add("X-Evvetia-Inline-Images", "1");
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (!string.IsNullOrEmpty(verification))
                    request.Headers.Add("X-Evvetia-Turnstile", verification);
                // ResponseHeadersRead lets the body be streamed and cut off at maxBytes instead of
                // being buffered whole first.
                using (var response = await this.client.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancel))
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var result = new MemoryStream())
                {
                    var buffer = new byte[16 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                    {
                        // The check runs before writing, so the total never passes maxBytes. With
                        // a 64 KiB limit, 60 KiB already held and a 16 KiB chunk, 76 KiB > 64 KiB
                        // throws.
                        if (result.Length + read > maxBytes)
                            throw new IOException("云端响应超过大小限制。");
                        result.Write(buffer, 0, read);
                    }
                    // Error bodies are read under the same limit before the status is checked, so
                    // their message and code can be parsed.
                    var bytes = result.ToArray();
                    if (!response.IsSuccessStatusCode)
                    {
                        string message = "云端请求未完成，请稍后重试。";
                        string code = null;
                        try
                        {
                            var error = JObject.Parse(Encoding.UTF8.GetString(bytes));
                            message = error.Value<string>("message") ?? message;
                            code = error.Value<string>("code");
                        }
                        catch (JsonException)
                        {
                            // Preserve the generic cloud error for non-JSON upstream failures.
                        }
                        // Status and code let Send recognize an expired access token.
                        throw new CloudApiException((int)response.StatusCode, message, code);
                    }
                    return bytes;
                }
            }
        }

        internal void EnsureConfigured()
        {
            if (!IsConfigured)
                throw new InvalidOperationException("此版本未配置服务地址，仅可使用本地功能。");
        }
        public void Dispose() { this.client.Dispose(); }
    }

    internal sealed class CloudApiException : Exception
    {
        internal int Status { get; }
        internal string Code { get; }
        internal CloudApiException(int status, string message, string code = null) : base(message)
        {
            this.Status = status;
            this.Code = code;
        }
    }

    internal sealed class CloudSession
    {
        public string UserId;
        public string Email;
        public string Token;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Nickname;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AvatarId;
        public DateTime ExpiresUtc;
        public string RefreshToken;
        public string SessionId;
        public string DeviceId;
        public string PendingRefreshRequestId;
        public string PendingRefreshToken;
        public string PendingUpgradeRequestId;
        public DateTime RefreshExpiresUtc;
        public int ProtocolVersion;
        public bool ReauthenticationRequired;
        /// <summary>
        /// MemberwiseClone is shallow, but every field is a string or a value type, so changing the
        /// copy's fields leaves this instance unchanged.
        /// </summary>
        internal CloudSession Copy() { return (CloudSession)this.MemberwiseClone(); }

        internal static CloudSession FromResponse(JObject response, string deviceId = null)
        {
            var user = response["user"];
            var session = new CloudSession
            {
                UserId = user?.Value<string>("id"),
                Email = user?.Value<string>("email"),
                Token = response.Value<string>("token"),
                Nickname = user?.Value<string>("nickname"),
                AvatarId = user?.Value<string>("avatarId"),
                RefreshToken = response.Value<string>("refreshToken"),
                SessionId = response.Value<string>("sessionId"),
                ProtocolVersion = response.Value<int>("protocolVersion")
            };
            // Without a supplied device id, each login gets a fresh random one.
            session.DeviceId = deviceId ?? Guid.NewGuid().ToString();
            // A missing key reads as 0, which the checks below reject.
            int accessSeconds = response.Value<int>("expiresIn"),
                refreshSeconds = response.Value<int>("refreshExpiresIn");
            // The first group of checks covers a malformed reply: a non-GUID user id, a token that
            // is not 43 characters, or a non-positive lifetime.
            if (!Guid.TryParse(session.UserId, out _) || session.Token?.Length != 43 || accessSeconds <= 0)
                throw new InvalidDataException("登录响应无效，请稍后重试。");
            // The second group rejects replies without the newer protocol: a version other than 2,
            // no 43-character refresh token, no GUID session id, an access lifetime over 3600
            // seconds (one hour), or a refresh lifetime outside 1 to 31622400 seconds (366 days).
            if (session.ProtocolVersion != 2 || session.RefreshToken?.Length != 43 ||
                !Guid.TryParse(session.SessionId, out _) || accessSeconds > 3600 ||
                refreshSeconds <= 0 || refreshSeconds > 31622400)
                throw new InvalidDataException("服务器尚未完成桌面登录升级，请稍后重试。");
            // Both expiry times are counted from the local clock when the reply is parsed, not
            // from any server time.
            session.ExpiresUtc = DateTime.UtcNow.AddSeconds(accessSeconds);
            session.RefreshExpiresUtc = DateTime.UtcNow.AddSeconds(refreshSeconds);
            return session;
        }
    }

    internal sealed class CloudRecord
    {
        public string ConflictOf;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LocalIdentity;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PreviousConflictIdentity;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool CheckExistingHead;
        public long Revision;
        public bool Deleted;
        public bool DeleteRequested;
        public JObject Pending;
        public string PendingHash;
        public string LocalStamp;
        public string LastError;
        public string ErrorStamp;
        public string SourceDevice;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? ContentCreatedAtUtc;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? ServiceCreatedAtUtc;
        public bool? RetryableError;
        public bool LocalOnlyEmpty;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool LocalRecoveryCopy;
        public string IncomingHash;
        public string IncomingFinalHash;
        /// <summary>
        /// Each new record, including one deserialized without a RemoteId, gets a fresh random id.
        /// </summary>
        public string RemoteId = Guid.NewGuid().ToString();
        public string LocalHash = "";
    }

    internal sealed class CloudState
    {
        /// <summary>
        /// Not serialized, so it has to be set again after each load.
        /// </summary>
        [JsonIgnore] internal string LocalDirectory;
        public bool BootstrapComplete;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IncludesPastDeletions;
        public string BootstrapCursor;
        public string BootstrapAfter;
        /// <summary>
        /// A new state starts its cursor at "0".
        /// </summary>
        public string Cursor = "0";
        /// <summary>
        /// Note keys compare without regard to case, so keys that differ only in case point to one
        /// record.
        /// </summary>
        public Dictionary<string, CloudRecord> Notes =
            new Dictionary<string, CloudRecord>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Images = new Dictionary<string, string>();
        public Dictionary<string, JObject> Deferred = new Dictionary<string, JObject>();
        public Dictionary<string, long> RejectedDocuments = new Dictionary<string, long>();
    }
}
