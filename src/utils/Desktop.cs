/*
 * Provides the desktop client's cloud access and its local persistence. CloudApi builds each
 * request from a base address, adds client headers and an optional bearer token, reads the
 * response up to a size cap, and turns a non-success status into CloudApiException; Send adds one
 * token renewal on top of SendOnce. CloudSession validates login responses. CloudStore keeps the
 * session encrypted for the current Windows user, per-user sync state, a file-to-owner map and a
 * lock-guarded cache of file hashes keyed by full path. Callers assign AccessToken and
 * RenewAccessToken before making authenticated calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils {
internal sealed class CloudApi : IDisposable {
    internal const string Prefix = "/api/v1/apps/velletix";
    /// <summary>
    /// DownloadAvatar compares this against the first 24 bytes of the response; a body shorter than
    /// 24 bytes fails because SequenceEqual also requires equal length.
    /// </summary>
    private static readonly byte[] AvatarPngHeader = {0x89,0x50,0x4E,0x47,
        0x0D,0x0A,0x1A,0x0A,0,0,0,0x0D,0x49,0x48,0x44,0x52,
        0,0,1,0,0,0,1,0};
    private readonly HttpClient client;
    /// <summary>
    /// Holds the /config response after the first successful fetch and is never refreshed for the
    /// life of the instance; a failed fetch leaves it null, so the next call tries again.
    /// </summary>
    private JObject capabilities;
    /// <summary>
    /// When set, Send calls this before every request outside the auth paths, and its result
    /// replaces the token argument.
    /// </summary>
    internal Func<CancellationToken, Task<string>> AccessToken;
    /// <summary>
    /// Receives the token that was rejected and returns its replacement; Send calls it at most once
    /// per request.
    /// </summary>
    internal Func<string, CancellationToken, Task<string>> RenewAccessToken;
    private const string AvatarPath = "/profile/avatar?v=";
    internal bool IsConfigured { get { return client.BaseAddress != null; } }
    /// <summary>
    /// Without an injected handler, the client does not follow redirects or keep cookies, and its
    /// base address comes from DesktopEndpoints.ApiBase; if that is null, IsConfigured is false and
    /// every send throws. With an injected handler, a fixed base ending in Prefix plus "/" is used.
    /// The trailing slash matters because SendOnce appends the path after dropping its leading
    /// slash.
    /// </summary>
    internal CloudApi(HttpMessageHandler handler = null) {
        HttpMessageHandler httpHandler = handler;
        if (httpHandler == null) {
            HttpClientHandler fallbackHandler = new HttpClientHandler();
            fallbackHandler.AllowAutoRedirect = false;
            fallbackHandler.UseCookies = false;
            fallbackHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpHandler = fallbackHandler;
        }
        client = new HttpClient(httpHandler) {
            BaseAddress = handler == null ? DesktopEndpoints.ApiBase : new Uri("https://velletix.invalid" + Prefix + "/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
    }
    /// <summary>
    /// The body is serialized once, but a factory is passed so that each attempt in Send builds
    /// fresh content, because disposing a request also disposes its content. With no body, the
    /// request is a GET.
    /// </summary>
    internal async Task<JObject> Json(string path, object body = null, string token = null, string verification = null, CancellationToken cancel = default(CancellationToken)) {
        string encoded = body == null ? null : JsonConvert.SerializeObject(body);
        byte[] data = await Send(path, encoded == null ? (Func<HttpContent>)null : () => new StringContent(encoded, Encoding.UTF8, "application/json"), token, verification, cancel);
        return JObject.Parse(Encoding.UTF8.GetString(data));
    }
    /// <summary>
    /// Accepts only the receivers and pickup paths, either exact or with a subpath, and rejects
    /// "..". It calls SendOnce directly, so the caller's token is used as given, with no
    /// AccessToken lookup or renewal. Responses are capped at 64 KiB. An empty body, such as from a
    /// 204, yields an empty JObject.
    /// </summary>
    internal async Task<JObject> TransferJson(HttpMethod method, string path, object body, string token, CancellationToken cancel) {
        if ((path != "/transfers/receivers" && !path.StartsWith("/transfers/receivers/", StringComparison.Ordinal) &&
             path != "/transfers/pickup" && !path.StartsWith("/transfers/pickup/", StringComparison.Ordinal)) || path.Contains("..")) throw new ArgumentException("Invalid transfer API path.", "path");
        string encoded = body == null ? null : JsonConvert.SerializeObject(body);
        Func<HttpContent> content = encoded == null ? (Func<HttpContent>)null : () =>
            new StringContent(encoded, Encoding.UTF8, "application/json");
        byte[] data = await SendOnce(path, content, token, null, cancel, maxBytes: 65536, method: method);
        return data.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(data));
    }
    /// <summary>
    /// Posts the raw bytes as image/png and returns the response's "id", which is null if the field
    /// is absent.
    /// </summary>
    internal async Task<string> Upload(byte[] bytes, string token, CancellationToken cancel) {
        Func<HttpContent> create = () => new ByteArrayContent(bytes) {
            Headers = { ContentType = new MediaTypeHeaderValue("image/png") }
        };
        byte[] data = await Send("/attachments", create, token, null, cancel);
        return JObject.Parse(Encoding.UTF8.GetString(data)).Value<string>("id");
    }
    /// <summary>
    /// A missing or null field counts as unsupported; any version of 1 or higher counts as
    /// supported.
    /// </summary>
    internal async Task<bool> SupportsInlineImages(CancellationToken cancel) {
        int? v = (await GetCapabilities(cancel)).Value<int?>("inlineImageAttachmentsVersion");
        return v != null && v >= 1;
    }
    internal async Task<bool> SupportsBootstrap(CancellationToken cancel) {
        int? v = (await GetCapabilities(cancel)).Value<int?>("syncBootstrapVersion");
        return v != null && v >= 1;
    }
    internal async Task<int> TodoSyncVersion(CancellationToken cancel) {
        // A missing field gives version 0.
        return (await GetCapabilities(cancel)).Value<int?>("todoSyncVersion") ?? 0;
    }
    private async Task<JObject> GetCapabilities(CancellationToken cancel) {
        // Json is called with a null token, but Send still uses AccessToken when it is set,
        // because /config is not an auth path.
        return capabilities ?? (capabilities = await Json("/config", null, null, null, cancel));
    }
    internal Task<byte[]> Download(string id, string token, CancellationToken cancel) {
        // Guid.Parse throws on a non-GUID id, and ToString rewrites it in lowercase hyphenated
        // form, so only a well-formed GUID segment is ever appended to the path.
        return Send("/attachments/" + Guid.Parse(id).ToString(), null, token, null, cancel);
    }
    /// <summary>
    /// Returns a version only when the URL has the full prefixed avatar path followed by exactly a
    /// lowercase hyphenated GUID. For example, an uppercase GUID parses, but ToString("D") produces
    /// lowercase, so the comparison fails and null is returned; any trailing text makes
    /// TryParseExact fail.
    /// </summary>
    internal static Guid? AvatarVersion(string url) {
        const string prefix = Prefix + "/profile/avatar?v=";
        if (url == null || !url.StartsWith(prefix, StringComparison.Ordinal)) return null;
        string value = url.Substring(prefix.Length), normalized;
        Guid version;
        if (!Guid.TryParseExact(value, "D", out version) ||
            value != (normalized = version.ToString("D"))) return null;
        return version;
    }
    internal async Task<byte[]> DownloadAvatar(Guid version, string token, CancellationToken cancel) {
        // Uses SendOnce, so there is no token renewal. The cap is 512 KiB, and a body that does
        // not start with AvatarPngHeader raises InvalidDataException.
        byte[] data = await SendOnce(AvatarPath + version.ToString("D"), null, token, null, cancel, 512 * 1024);
        if (!AvatarPngHeader.SequenceEqual(data.Take(24))) throw new InvalidDataException("云端头像格式无效。");
        return data;
    }
    private async Task<byte[]> Send(string path, Func<HttpContent> content, string token, string verification, CancellationToken cancel) {
        EnsureConfigured();
        // Rejects relative paths, parent segments and absolute URLs, because SendOnce concatenates
        // the path directly onto the base address.
        if (!path.StartsWith("/") || path.Contains("..") || path.Contains("://")) throw new ArgumentException("Invalid API path.");
        // Paths under /auth/desktop/ and /auth/logout keep the caller's token, or none, and never
        // trigger renewal.
        bool authenticated = AccessToken != null && !path.StartsWith("/auth/desktop/", StringComparison.Ordinal) && path != "/auth/logout";
        if (authenticated) token = await AccessToken(cancel);
        int attempt = 0;
        while (true) {
            try {
                return await SendOnce(path, content, token, verification, cancel);
            } catch (CloudApiException ex) when (authenticated && attempt == 0 && ex.Status == 401 && ex.Code == "access_expired") {
                token = await RenewAccessToken(token, cancel);
            }
            attempt++;
        }
    }
    private async Task<byte[]> SendOnce(string path, Func<HttpContent> content, string token, string verification, CancellationToken cancel, int maxBytes = 12 * 1024 * 1024, HttpMethod method = null) {
        EnsureConfigured();
        // Plain concatenation keeps any query string in the path. For example, "/config" becomes
        // the base address followed by "config".
        Uri uri = new Uri(client.BaseAddress.AbsoluteUri + path.Substring(1));
        using (HttpRequestMessage request = new HttpRequestMessage(method ?? (content == null ? HttpMethod.Get : HttpMethod.Post), uri)) {
            request.Content = content == null ? null : content();
            request.Headers.Add("X-Evvetia-Client", "desktop");
            request.Headers.Add("X-Evvetia-Auth-Version", "2");
            request.Headers.Add("X-Evvetia-Inline-Images", "1");
            if (!String.IsNullOrEmpty(token)) request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            if (!String.IsNullOrEmpty(verification)) request.Headers.Add("X-Evvetia-Turnstile", verification);
            // ResponseHeadersRead lets the body be streamed, so the cap can be enforced while
            // reading instead of after the whole body is buffered; the 60-second client timeout
            // still applies.
            using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)) {
                using (Stream inputStream = await response.Content.ReadAsStreamAsync()) {
                    using (MemoryStream result = new MemoryStream()) {
                        byte[] buffer = new byte[16 * 1024];
                        int read;
                        while ((read = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) {
                            // With maxBytes 65536, if 60000 bytes have been stored and a read
                            // returns 16384, the total of 76384 exceeds the cap and the read
                            // throws. Error bodies are capped the same way.
                            if (result.Length + read > maxBytes) throw new IOException("云端响应超过大小限制。");
                            result.Write(buffer, 0, read);
                        }
                        byte[] data = result.ToArray();
                        if (!response.IsSuccessStatusCode) {
                            string message = "云端请求未完成，请稍后重试。";
                            string code = null;
                            // Uses the server's message and code when the body is a JSON object;
                            // an empty or non-JSON body keeps the default message and a null code.
                            try {
                                JObject json = JObject.Parse(Encoding.UTF8.GetString(data));
                                message = json.Value<string>("message") ?? message;
                                code = json.Value<string>("code");
                            } catch (JsonException) { }
                            throw new CloudApiException((int)response.StatusCode, message, code);
                        }
                        return data;
                    }
                }
            }
        }
    }
    internal void EnsureConfigured() {
        if (!IsConfigured) throw new InvalidOperationException("此版本未配置服务地址，仅可使用本地功能。");
    }
    public void Dispose() { client.Dispose(); }
}

/// <summary>
/// Status is the HTTP status code and Code is the server's error code, which may be null; Send
/// matches on both before it renews a token.
/// </summary>
internal sealed class CloudApiException : Exception {
    internal int Status { get; private set; }
    internal string Code { get; private set; }
    internal CloudApiException(int status, string message, string code = null) : base(message) {
        Status = status; Code = code;
    }
}

/// <summary>
/// Serialized by CloudStore.SaveSession; Nickname and AvatarId are left out when null. Copy is
/// shallow, which is enough because every field is a string or a value type.
/// </summary>
internal sealed class CloudSession {
    public string UserId, Email, Token;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string Nickname, AvatarId;
    public DateTime ExpiresUtc;
    public string RefreshToken, SessionId, DeviceId, PendingRefreshRequestId, PendingRefreshToken, PendingUpgradeRequestId;
    public DateTime RefreshExpiresUtc;
    public int ProtocolVersion;
    public bool ReauthenticationRequired;
    internal CloudSession Copy() { return (CloudSession)MemberwiseClone(); }
    /// <summary>
    /// Reuses deviceId when one is given and otherwise generates a new GUID. The two checks give
    /// different messages: the first covers a malformed login, the second covers a server that has
    /// not switched to protocol 2.
    /// </summary>
    internal static CloudSession FromResponse(JObject response, string deviceId = null) {
        JToken user = response["user"];
        CloudSession session = new CloudSession {
            UserId = user == null ? null : user.Value<string>("id"),
            Email = user == null ? null : user.Value<string>("email"),
            Token = response.Value<string>("token"),
            Nickname = user == null ? null : user.Value<string>("nickname"),
            AvatarId = user == null ? null : user.Value<string>("avatarId"),
            RefreshToken = response.Value<string>("refreshToken"),
            SessionId = response.Value<string>("sessionId"),
            ProtocolVersion = response.Value<int>("protocolVersion"),
            DeviceId = deviceId ?? Guid.NewGuid().ToString()
        };
        int expires = response.Value<int>("expiresIn"),
            refreshExpires = response.Value<int>("refreshExpiresIn");
        Guid parsedId;
        // The user id must be a GUID, the access token must be 43 characters, and the lifetime
        // must be positive.
        if (!Guid.TryParse(session.UserId, out parsedId) ||
            session.Token == null || session.Token.Length != 43 || expires <= 0)
            throw new InvalidDataException("登录响应无效，请稍后重试。");
        // Requires protocol 2, a 43-character refresh token, a GUID session id, an access lifetime
        // of at most 3600 seconds, and a refresh lifetime between 1 second and 366 days
        // (31,622,400 seconds).
        if (session.ProtocolVersion != 2 || session.RefreshToken == null ||
            session.RefreshToken.Length != 43 || !Guid.TryParse(session.SessionId, out parsedId) ||
            expires > 3600 || refreshExpires <= 0 || refreshExpires > 366 * 24 * 3600)
            throw new InvalidDataException("服务器尚未完成桌面登录升级，请稍后重试。");
        // Expiry times are computed from the local clock at the moment the response is parsed.
        session.ExpiresUtc = DateTime.UtcNow.AddSeconds(expires);
        session.RefreshExpiresUtc = DateTime.UtcNow.AddSeconds(refreshExpires);
        return session;
    }
}

internal sealed class CloudRecord {
    public string RemoteId = Guid.NewGuid().ToString(), ConflictOf;
    public string LocalHash = "";
    public long Revision;
    public bool Deleted, DeleteRequested;
    public JObject Pending;
    public string PendingHash, LocalStamp, LastError, ErrorStamp, SourceDevice;
    public bool? RetryableError;
    public bool LocalOnlyEmpty;
    public string IncomingHash, IncomingFinalHash;
}

internal sealed class CloudState {
    /// <summary>
    /// Note records are keyed case-insensitively; Cursor starts at "0" before the first sync.
    /// </summary>
    public Dictionary<string, CloudRecord> Notes = new Dictionary<string, CloudRecord>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Images = new Dictionary<string, string>();
    public Dictionary<string, JObject> Deferred = new Dictionary<string, JObject>();
    public string Cursor = "0";
    public bool BootstrapComplete;
    public string BootstrapCursor, BootstrapAfter;
}

internal static class CloudStore {
    internal static string UserId;
    private static Dictionary<string, string> owners;
    private static string ownersRoot;
    private static readonly object hashLock = new object();
    private static readonly Dictionary<string, Tuple<string, string>> hashes =
        new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Under Storage.Root, so it moves whenever that root changes.
    /// </summary>
    internal static string Root { get { return Path.Combine(Storage.Root, "cloud"); } }
    private static string SessionFile { get { return Path.Combine(Root, "session.dat"); } }
    internal static CloudSession ReadSession() {
        // Returns null when there is no session file or when Storage is in incognito mode.
        // Unprotect only decrypts data sealed for the same Windows user.
        if (!File.Exists(SessionFile) || Storage.Incognito) return null;
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser);
        CloudSession session = JsonConvert.DeserializeObject<CloudSession>(Encoding.UTF8.GetString(plain));
        Guid parsed;
        // A session flagged for reauthentication passes with no token at all; otherwise a protocol
        // 2 session needs a 43-character refresh token and an older session needs a 43-character
        // access token.
        if (session == null || !Guid.TryParse(session.UserId, out parsed) ||
            (!session.ReauthenticationRequired && (session.ProtocolVersion == 2 ?
            session.RefreshToken == null || session.RefreshToken.Length != 43 :
            session.Token == null || session.Token.Length != 43)))
            throw new InvalidDataException("账号凭证损坏，请重新登录。");
        // The access token is deliberately process-local. A saved v2 refresh
        // session can be restored without retaining a stale access token.
        if (session.ProtocolVersion == 2) session.Token = null;
        return session;
    }
    internal static void SaveSession(CloudSession session) {
        JObject persisted = JObject.FromObject(session);
        // The access token is removed for protocol 2 and reauthentication sessions, so only older
        // sessions save it to disk.
        if (session.ProtocolVersion == 2 || session.ReauthenticationRequired) persisted.Remove("Token");
        byte[] plain = Encoding.UTF8.GetBytes(persisted.ToString(Formatting.None)), sealed0 =
            ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        Storage.Write(SessionFile, delegate (string temp) {
            File.WriteAllBytes(temp, sealed0);
        });
    }
    internal static void ClearSession() {
        // Deletes the ".bak" sibling too, so no copy of the credentials remains.
        foreach (string path in new[] { SessionFile, SessionFile + ".bak" })
            if (File.Exists(path)) File.Delete(path);
    }
    internal static CloudState ReadState(string id) {
        // Storage.ReadJson receives a fallback that supplies an empty state.
        return Storage.ReadJson(StateFile(id), delegate () { return new CloudState(); });
    }
    internal static void SaveState(string id, CloudState state) {
        Storage.WriteText(StateFile(id), JsonConvert.SerializeObject(state));
    }
    private static string StateFile(string id) {
        // Guid.Parse normalizes the user id, so each account's state lives at
        // Root/<guid>/sync.json and the id cannot alter the path.
        return Path.Combine(Root, Guid.Parse(id).ToString(), "sync.json");
    }
    /// <summary>
    /// Maps a note's file name, compared case-insensitively, to the id of the account that owns it.
    /// The map is loaded lazily and reloaded when Root changes.
    /// </summary>
    private static Dictionary<string, string> Owners {
        get {
            if (owners == null || ownersRoot != Root) {
                owners = new Dictionary<string, string>(
                    Storage.ReadJson(Path.Combine(Root, "owners.json"),
                    delegate () { return new Dictionary<string, string>(); }), StringComparer.OrdinalIgnoreCase);
                ownersRoot = Root;
            }
            return owners;
        }
    }
    /// <summary>
    /// Files with no owner are visible to everyone, while an owned file is visible only when its
    /// owner equals UserId. If reading the map fails, the error is logged and the file stays
    /// hidden.
    /// </summary>
    internal static bool CanShow(string path) {
        try {
            string owner;
            return !Owners.TryGetValue(Path.GetFileName(path), out owner) || owner == UserId;
        } catch (Exception ex) {
            Program.LogError(ex);
            return false;
        }
    }
    /// <summary>
    /// Applies the same rule as CanShow for any user, but lets errors propagate.
    /// </summary>
    internal static bool BelongsTo(string name, string user) {
        string owner;
        return !Owners.TryGetValue(Path.GetFileName(name), out owner) || owner == user;
    }
    internal static void ClaimForLocalSave(string path) {
        // Nothing is claimed in incognito mode or when no user is signed in.
        if (!Storage.Incognito && UserId != null) Claim(path, UserId);
    }

    /// <summary>
    /// Throws if another account owns the file and leaves an existing entry unchanged. A new entry
    /// goes into a copy that is written to disk before it replaces the cached map, so a failed
    /// write leaves memory unchanged.
    /// </summary>
    internal static void Claim(string name, string user) {
        name = Path.GetFileName(name);
        if (!BelongsTo(name, user))
            throw new InvalidOperationException("此便签属于另一个账号，不能同步到当前账号。");
        if (Owners.ContainsKey(name)) return;
        Dictionary<string, string> next = new Dictionary<string, string>(Owners, StringComparer.OrdinalIgnoreCase);
        next[name] = user;
        Storage.WriteText(Path.Combine(Root, "owners.json"), JsonConvert.SerializeObject(next));
        owners = next;
    }
    /// <summary>
    /// Returns lowercase hex SHA-256, 64 characters with no separators.
    /// </summary>
    internal static string Hash(byte[] data) {
        using (SHA256 hasher = SHA256.Create())
            return BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    internal static void InvalidateHash(string path) {
        if (path == null) return;
        // Keyed by full path so that it matches the keys FileHash stores.
        lock (hashLock) hashes.Remove(Path.GetFullPath(path));
    }
    /// <summary>
    /// Reuses the cached hash while QuickStamp is unchanged. The file is opened with read, write
    /// and delete sharing so that a concurrent save is not blocked, and the stamp is checked again
    /// afterwards to catch such a save. ThemeId is appended, so a theme change alone changes the
    /// hash. The cache is emptied once it holds more than 1024 entries.
    /// </summary>
    internal static string FileHash(string path) {
        path = Path.GetFullPath(path);
        string stamp = QuickStamp(path);
        lock (hashLock) {
            Tuple<string, string> cached;
            if (hashes.TryGetValue(path, out cached) && cached.Item1 == stamp) return cached.Item2;
        }
        string hash;
        using (SHA256 hasher = SHA256.Create())
        using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete))
            hash = BitConverter.ToString(hasher.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        // A hash of half-written bytes is never cached and caller will retry.
        if (stamp != QuickStamp(path)) throw new IOException("便签正在保存，稍后继续同步。");
        hash += ":" + Storage.Metadata(path).ThemeId;
        lock (hashLock) {
            if (hashes.Count > 1024) hashes.Clear();
            hashes[path] = Tuple.Create(stamp, hash);
        }
        return hash;
    }
    /// <summary>
    /// For example, a 120-byte file gives "120:&lt;ticks&gt;:&lt;theme&gt;", and a missing file
    /// gives "".
    /// </summary>
    internal static string QuickStamp(string path) {
        FileInfo info = new FileInfo(path);
        if (!info.Exists) return "";
        return info.Length + ":" + info.LastWriteTimeUtc.Ticks +
            ":" + Storage.Metadata(path).ThemeId;
    }
}
}
