// Stand-in for the maker's cloud service, which can't be had: sign-in (any address and password
// get an account), notes with revisions, history and conflicts, todos, attachments, same-account
// transfer receivers, pickup codes, the website pages of the browser handoffs, and the website's
// files (update.json, updates/<version>/..., announcements.json, pages) from a folder given at
// start. Everything else lives in memory for as long as the process runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTix.Stubs;

public sealed class CloudServer : IAsyncDisposable
{
    public const string Prefix = "/api/v1/apps/velletix";
    private const string PickupAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1), TransferLifetime = TimeSpan.FromMinutes(5);
    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Grant> accessTokens = new(), refreshTokens = new();
    private readonly Dictionary<string, (string RequestId, IResult Answer)> spentRefreshTokens = new();
    private readonly Dictionary<string, Account> handoffCodes = new();
    private readonly Dictionary<string, (string Challenge, Account User)> registrations = new();
    private readonly Dictionary<string, Receiver> receivers = new();
    private readonly Dictionary<string, Pickup> pickups = new();
    private readonly string site;

    private sealed class Account
    {
        internal string Id, Email, Nickname;
        internal long Sequence;
        internal readonly Dictionary<string, List<JsonObject>> Notes = new();
        internal readonly Dictionary<string, long> NoteSequence = new();
        internal readonly Dictionary<string, JsonObject> Operations = new();
        internal readonly SortedDictionary<string, JsonObject> Todos = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, byte[]> Attachments = new();
    }

    private sealed class Grant
    {
        internal Account User;
        internal string SessionId, DeviceName;
        internal DateTime Expires;
    }

    private sealed class Receiver
    {
        internal Account User;
        internal string Name, Code;
        internal DateTime Expires;
    }

    private sealed class Pickup
    {
        internal Account User;
        internal string Code, SenderKey, ReceiverKey;
        internal DateTime Expires;
    }

    private CloudServer(WebApplication app, string site) { this.app = app; this.site = site; }

    public int Port { get; private set; }

    /// <summary>
    /// A self-signed certificate for localhost, 127.0.0.1 and host (a name or an address).
    /// </summary>
    public static X509Certificate2 CreateCertificate(string host = null)
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + (host ?? "localhost"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        if (IPAddress.TryParse(host, out IPAddress address)) names.AddIpAddress(address);
        else if (host != null) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Listens with HTTPS on 127.0.0.1, or on host (an address, or a name: then on every
    /// address); port 0 takes a free one. site, when given, is the folder the website's files are
    /// served from.
    /// </summary>
    public static async Task<CloudServer> StartAsync(int port, X509Certificate2 certificate, string host = null, string site = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        IPAddress address = host == null ? IPAddress.Loopback : IPAddress.TryParse(host, out IPAddress parsed) ? parsed : IPAddress.IPv6Any;
        builder.WebHost.ConfigureKestrel(options => options.Listen(address, port, listen => listen.UseHttps(certificate)));
        var server = new CloudServer(builder.Build(), site == null ? null : Path.GetFullPath(site));
        if (server.site != null)
        {
            var files = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(server.site);
            server.app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            server.app.UseStaticFiles(new StaticFileOptions { FileProvider = files, ServeUnknownFileTypes = true });
        }
        server.Map();
        await server.app.StartAsync();
        server.Port = new Uri(server.app.Urls.First()).Port;
        return server;
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => app.DisposeAsync();

    private void Map()
    {
        Api("POST", "/auth/desktop/login", (context, body) =>
        {
            string email = body["email"]?.GetValue<string>()?.Trim(), password = body["password"]?.GetValue<string>();
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
                return Error(401, "invalid_credentials", "邮箱或密码不正确。");
            if (!accounts.TryGetValue(email, out Account user))
                accounts[email] = user = new Account { Id = Guid.NewGuid().ToString(), Email = email, Nickname = email.Split('@')[0] };
            return Session(user, body["deviceName"]?.GetValue<string>());
        });
        Api("POST", "/auth/desktop/refresh", (context, body) =>
        {
            string token = body["refreshToken"]?.GetValue<string>(), requestId = body["requestId"]?.GetValue<string>();
            // A refresh repeated with its request id (after a lost reply) gets the same answer.
            if (token != null && spentRefreshTokens.TryGetValue(token, out var spent))
                return spent.RequestId != null && spent.RequestId == requestId ? spent.Answer : Error(401, "refresh_reused", "登录凭据已被使用，请重新登录。");
            if (token == null || !refreshTokens.Remove(token, out Grant grant)) return Error(401, "session_revoked", "登录已失效，请重新登录。");
            IResult answer = Session(grant.User, grant.DeviceName, grant.SessionId);
            spentRefreshTokens[token] = (requestId, answer);
            return answer;
        });
        Api("POST", "/auth/desktop/upgrade", (context, body) => Signed(context, grant => Session(grant.User, body["deviceName"]?.GetValue<string>())));
        Api("POST", "/auth/desktop/logout", (context, body) =>
        {
            if (body["refreshToken"]?.GetValue<string>() is string token && refreshTokens.Remove(token, out Grant grant))
                foreach (var access in accessTokens.Where(pair => pair.Value.SessionId == grant.SessionId).ToList()) accessTokens.Remove(access.Key);
            return Ok(new JsonObject { ["ok"] = true });
        });
        Api("POST", "/auth/logout", (context, body) => Signed(context, grant =>
        {
            foreach (var pair in accessTokens.Concat(refreshTokens).Where(pair => pair.Value.SessionId == grant.SessionId).ToList())
            { accessTokens.Remove(pair.Key); refreshTokens.Remove(pair.Key); }
            return Ok(new JsonObject { ["ok"] = true });
        }));
        Api("GET", "/auth/me", (context, body) => Signed(context, grant => Ok(new JsonObject { ["user"] = UserJson(grant.User) })));
        Api("POST", "/auth/browser-handoff", (context, body) => Signed(context, grant =>
        {
            string code = Token();
            handoffCodes[code] = grant.User;
            return Ok(new JsonObject { ["code"] = code });
        }));
        Api("POST", "/auth/desktop-registration/consume", (context, body) =>
        {
            string code = body["code"]?.GetValue<string>(), verifier = body["verifier"]?.GetValue<string>() ?? "";
            if (code == null || !registrations.Remove(code, out var registration) ||
                Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != registration.Challenge)
                return Error(400, "invalid_code", "注册链接无效或已使用。");
            return Session(registration.User, body["deviceName"]?.GetValue<string>());
        });
        Api("GET", "/config", (context, body) => Ok(new JsonObject
        {
            ["syncBootstrapVersion"] = 1, ["todoSyncVersion"] = 2, ["inlineImageAttachmentsVersion"] = 1, ["noteCreationTimeVersion"] = 1,
        }));
        // The site's announcements.json, read at each request; none without it.
        Api("GET", "/announcements", (context, body) =>
        {
            string file = site == null ? null : Path.Combine(site, "announcements.json");
            return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Ok(new JsonObject { ["announcements"] = new JsonArray() });
        });
        Api("POST", "/sync/push", (context, body) => Signed(context, grant =>
        {
            var results = new JsonArray();
            foreach (JsonObject operation in body["operations"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                results.Add(Push(grant, operation));
            return Ok(new JsonObject { ["results"] = results });
        }));
        Api("GET", "/sync/pull", (context, body) => Signed(context, grant =>
        {
            Account user = grant.User;
            long cursor = long.TryParse(context.Request.Query["cursor"], out long value) ? value : 0;
            int limit = Limit(context, 20);
            var changed = user.NoteSequence.Where(pair => pair.Value > cursor).OrderBy(pair => pair.Value).ToList();
            var page = changed.Take(limit).ToList();
            return Ok(new JsonObject
            {
                ["cursor"] = (page.Count == 0 ? cursor : page[^1].Value).ToString(), ["hasMore"] = changed.Count > page.Count,
                ["changes"] = new JsonArray(page.Select(pair => (JsonNode)Head(user, pair.Key).DeepClone()).ToArray()),
            });
        }));
        Api("GET", "/sync/bootstrap", (context, body) => Signed(context, grant =>
        {
            Account user = grant.User;
            string cursor = context.Request.Query["cursor"].FirstOrDefault() ?? user.Sequence.ToString();
            string after = context.Request.Query["after"].FirstOrDefault() ?? "";
            bool deleted = context.Request.Query["includeDeleted"] == "true";
            var heads = user.Notes.Keys.Where(id => string.CompareOrdinal(id, after) > 0).OrderBy(id => id, StringComparer.Ordinal)
                .Select(id => Head(user, id)).Where(head => deleted || head["deletedAt"] == null).ToList();
            var page = heads.Take(Limit(context, 20)).ToList();
            bool more = heads.Count > page.Count;
            return Ok(new JsonObject
            {
                ["cursor"] = cursor, ["hasMore"] = more, ["nextAfter"] = more ? page[^1]["id"].GetValue<string>() : null,
                ["includesDeleted"] = deleted, ["notes"] = new JsonArray(page.Select(head => (JsonNode)head.DeepClone()).ToArray()),
            });
        }));
        Api("GET", "/notes/{id}/versions", (context, body) => Signed(context, grant =>
        {
            string id = Canonical((string)context.Request.RouteValues["id"]);
            if (id == null || !grant.User.Notes.TryGetValue(id, out var versions)) return Error(404, "not_found", "找不到这张便签。");
            long before = long.TryParse(context.Request.Query["before"], out long value) ? value : long.MaxValue;
            return Ok(new JsonObject
            {
                ["versions"] = new JsonArray(versions.Where(version => version["revision"].GetValue<long>() < before)
                    .OrderByDescending(version => version["revision"].GetValue<long>()).Take(20).Select(version => (JsonNode)version.DeepClone()).ToArray()),
            });
        }));
        Api("POST", "/todos", (context, body) => Signed(context, grant =>
        {
            var accepted = new JsonArray();
            foreach (JsonObject change in body["todos"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                string id = Canonical(change["id"]?.GetValue<string>());
                if (id == null) continue;
                grant.User.Todos.TryGetValue(id, out JsonObject stored);
                long revision = stored?["revision"].GetValue<long>() ?? 0;
                if (change["revision"]?.GetValue<long>() != revision) continue;
                var next = (JsonObject)change.DeepClone();
                next["id"] = id;
                next["revision"] = revision + 1;
                if (next["deletedAt"] == null && stored != null && stored["deletedAt"] == null)
                    foreach (string detail in new[] { "priority", "notes", "pinned" })
                        if (next[detail] == null && stored[detail] != null) next[detail] = stored[detail].DeepClone();
                grant.User.Todos[id] = next;
                accepted.Add(id);
            }
            return Ok(new JsonObject { ["ok"] = true, ["accepted"] = accepted });
        }));
        Api("GET", "/todos", (context, body) => Signed(context, grant =>
        {
            int offset = int.TryParse(context.Request.Query["cursor"], out int value) ? value : 0;
            bool deleted = context.Request.Query["includeDeleted"] == "1";
            var all = grant.User.Todos.Values.Where(todo => deleted || todo["deletedAt"] == null).ToList();
            var page = all.Skip(offset).Take(50).ToList();
            return Ok(new JsonObject
            {
                ["todos"] = new JsonArray(page.Select(todo => (JsonNode)todo.DeepClone()).ToArray()),
                ["nextCursor"] = offset + page.Count < all.Count ? (offset + page.Count).ToString() : null,
            });
        }));
        app.MapPost(Prefix + "/attachments", async context =>
        {
            var data = new MemoryStream();
            await context.Request.Body.CopyToAsync(data);
            await Run(context, () => Signed(context, grant =>
            {
                if (data.Length == 0 || data.Length > 12 * 1024 * 1024) return Error(413, "too_large", "图片超过云端大小限制。");
                string id = Guid.NewGuid().ToString();
                grant.User.Attachments[id] = data.ToArray();
                return Ok(new JsonObject { ["id"] = id });
            }));
        });
        app.MapGet(Prefix + "/attachments/{id}", context => Run(context, () => Signed(context, grant =>
            grant.User.Attachments.TryGetValue(Canonical((string)context.Request.RouteValues["id"]) ?? "", out byte[] data)
                ? Results.Bytes(data, "image/png") : Error(404, "not_found", "找不到这张图片。"))));
        MapTransfers();
        MapWebsite();
    }

    private void MapTransfers()
    {
        Api("POST", "/transfers/receivers", (context, body) => Signed(context, grant =>
        {
            string id = Token().Substring(0, 22);
            receivers[id] = new Receiver { User = grant.User, Name = grant.DeviceName, Expires = DateTime.UtcNow + TransferLifetime };
            return Ok(new JsonObject { ["id"] = id, ["expiresIn"] = (int)TransferLifetime.TotalSeconds });
        }));
        Api("GET", "/transfers/receivers", (context, body) => Signed(context, grant => Ok(new JsonObject
        {
            ["receivers"] = new JsonArray(receivers.Where(pair => pair.Value.User == grant.User && pair.Value.Expires > DateTime.UtcNow)
                .Select(pair => (JsonNode)new JsonObject { ["id"] = pair.Key, ["name"] = pair.Value.Name }).ToArray()),
        })));
        Api("POST", "/transfers/receivers/{id}/offer", (context, body) => Signed(context, grant =>
        {
            if (FindReceiver(context, grant) is not Receiver receiver) return Error(410, "gone", "接收设备已离开。");
            string code = body["code"]?.GetValue<string>();
            if (code?.Length != 43) return Error(400, "invalid_code", "传输码无效。");
            receiver.Code = code;
            return Ok(new JsonObject());
        }));
        Api("GET", "/transfers/receivers/{id}/offer", (context, body) => Signed(context, grant =>
            FindReceiver(context, grant) is Receiver receiver
                ? Ok(receiver.Code == null ? new JsonObject() : new JsonObject { ["code"] = receiver.Code })
                : Error(410, "gone", "接收设备已离开。")));
        Api("DELETE", "/transfers/receivers/{id}", (context, body) => Signed(context, grant =>
        {
            if (FindReceiver(context, grant) != null) receivers.Remove((string)context.Request.RouteValues["id"]);
            return Ok(new JsonObject());
        }));
        Api("POST", "/transfers/pickup", (context, body) => Signed(context, grant =>
        {
            string id = Canonical(body["id"]?.GetValue<string>()), key = body["publicKey"]?.GetValue<string>();
            if (id == null || key?.Length != 86) return Error(400, "invalid_request", "取件请求无效。");
            string code = new string(Enumerable.Range(0, 8).Select(_ => PickupAlphabet[RandomNumberGenerator.GetInt32(PickupAlphabet.Length)]).ToArray());
            pickups[id] = new Pickup { User = grant.User, Code = code, SenderKey = key, Expires = DateTime.UtcNow + TransferLifetime };
            return Ok(new JsonObject { ["id"] = id, ["code"] = code, ["expiresIn"] = (int)TransferLifetime.TotalSeconds });
        }));
        Api("POST", "/transfers/pickup/claim", (context, body) => Signed(context, grant =>
        {
            string code = body["code"]?.GetValue<string>()?.ToUpperInvariant(), key = body["publicKey"]?.GetValue<string>();
            var pair = pickups.FirstOrDefault(item => item.Value.Code == code && item.Value.ReceiverKey == null && item.Value.Expires > DateTime.UtcNow);
            if (pair.Value == null || key?.Length != 86) return Error(410, "pickup_unavailable", "取件码无效、已使用或已过期。");
            pair.Value.ReceiverKey = key;
            return Ok(new JsonObject { ["id"] = pair.Key, ["publicKey"] = pair.Value.SenderKey });
        }));
        Api("GET", "/transfers/pickup/{id}", (context, body) => Signed(context, grant =>
            pickups.TryGetValue(Canonical((string)context.Request.RouteValues["id"]) ?? "", out Pickup pickup) && pickup.User == grant.User && pickup.Expires > DateTime.UtcNow
                ? Ok(new JsonObject { ["id"] = (string)context.Request.RouteValues["id"], ["publicKey"] = pickup.ReceiverKey })
                : Error(410, "pickup_unavailable", "取件码已过期。")));
        Api("DELETE", "/transfers/pickup/{id}", (context, body) => Signed(context, grant =>
        {
            string id = Canonical((string)context.Request.RouteValues["id"]);
            if (id != null && pickups.TryGetValue(id, out Pickup pickup) && pickup.User == grant.User) pickups.Remove(id);
            return Ok(new JsonObject());
        }));
    }

    /// <summary>
    /// The website page the browser handoffs open (sign-up for the desktop, and the profile after
    /// the desktop vouched for the browser); the site folder's files take precedence.
    /// </summary>
    private void MapWebsite()
    {
        app.MapGet("/login/", () => Results.Content(LoginPage, "text/html; charset=utf-8"));
        app.MapPost("/stub/register", async context =>
        {
            JsonObject body = await ReadBody(context);
            await Run(context, () =>
            {
                string email = body["email"]?.GetValue<string>()?.Trim(), challenge = body["challenge"]?.GetValue<string>();
                if (string.IsNullOrEmpty(email) || !email.Contains('@') || challenge?.Length != 43) return Error(400, "invalid_request", "请填写邮箱。");
                if (!accounts.TryGetValue(email, out Account user))
                    accounts[email] = user = new Account { Id = Guid.NewGuid().ToString(), Email = email, Nickname = email.Split('@')[0] };
                string code = Token();
                registrations[code] = (challenge, user);
                return Ok(new JsonObject { ["code"] = code });
            });
        });
        app.MapPost("/stub/profile", async context =>
        {
            JsonObject body = await ReadBody(context);
            await Run(context, () =>
            {
                if (body["code"]?.GetValue<string>() is not string code || !handoffCodes.TryGetValue(code, out Account user))
                    return Error(400, "invalid_code", "资料链接无效。");
                if (body["nickname"]?.GetValue<string>()?.Trim() is { Length: > 0 and <= 32 } nickname) user.Nickname = nickname;
                return Ok(UserJson(user));
            });
        });
    }

    private const string LoginPage = """
        <!doctype html><meta charset="utf-8"><title>小羊便签</title>
        <body style="font-family:sans-serif;max-width:420px;margin:40px auto">
        <h3 id="title">小羊便签</h3><p id="info"></p>
        <form id="form" hidden><input id="field" required> <button>确定</button></form>
        <script>
        const query = new URLSearchParams(location.search), hash = new URLSearchParams(location.hash.slice(1));
        const form = document.getElementById('form'), field = document.getElementById('field'), info = document.getElementById('info');
        const post = (path, body) => fetch(path, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) }).then(r => r.json());
        const token = () => btoa(String.fromCharCode(...crypto.getRandomValues(new Uint8Array(32)))).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
        if (query.get('desktop') === 'result') info.textContent = query.get('status') === 'success' ? '已在小羊便签登录。' : '请回到小羊便签登录。';
        else if (query.get('mode') === 'register') {
          info.textContent = '注册新账号：'; field.placeholder = '邮箱'; form.hidden = false;
          form.onsubmit = async e => { e.preventDefault();
            const answer = await post('/stub/register', { email: field.value, challenge: hash.get('challenge') });
            if (!answer.code) { info.textContent = answer.message; return; }
            location.href = 'http://127.0.0.1:' + hash.get('port') + '/register/' + hash.get('state') + '?code=' + answer.code + '&result=site'; };
        } else if (hash.get('code')) {
          const code = hash.get('code');
          post('/stub/profile', { code }).then(user => { info.textContent = user.email ? '账号：' + user.email : user.message; field.value = user.nickname || ''; form.hidden = !user.email; });
          field.placeholder = '昵称';
          form.onsubmit = async e => { e.preventDefault(); const user = await post('/stub/profile', { code, nickname: field.value }); info.textContent = '已保存：' + user.nickname; };
        } else if (hash.get('port')) location.href = 'http://127.0.0.1:' + hash.get('port') + '/profile/' + hash.get('state') + '?challenge=' + token();
        </script>
        """;

    private JsonObject Push(Grant grant, JsonObject operation)
    {
        Account user = grant.User;
        string operationId = operation["operationId"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        if (user.Operations.TryGetValue(operationId, out JsonObject done)) return (JsonObject)done.DeepClone();
        string id = Canonical(operation["noteId"]?.GetValue<string>()), action = operation["action"]?.GetValue<string>();
        long baseRevision = operation["baseRevision"]?.GetValue<long>() ?? -1;
        if (id == null) return new JsonObject { ["status"] = "rejected" };
        user.Notes.TryGetValue(id, out var versions);
        JsonObject head = versions?[^1];
        long revision = head?["revision"].GetValue<long>() ?? 0;
        JsonObject result;
        if (baseRevision != revision)
        {
            // A stale edit of a note deleted meanwhile is kept as a new note; any other stale
            // request is refused with the current head.
            if (action == "upsert" && head?["deletedAt"] != null && operation["document"] is JsonObject document)
                result = new JsonObject { ["status"] = "conflict_copy", ["note"] = Store(grant, Guid.NewGuid().ToString(), document.DeepClone(), null, id, operation) };
            else result = new JsonObject { ["status"] = "conflict", ["note"] = head?.DeepClone() };
        }
        else if (action == "upsert" && operation["document"] is JsonObject document)
            result = new JsonObject { ["status"] = "applied", ["note"] = Store(grant, id, document.DeepClone(), null, null, operation) };
        else if (action == "delete" && head != null)
            result = new JsonObject { ["status"] = "applied", ["note"] = Store(grant, id, head["document"]?.DeepClone(), DateTime.UtcNow.ToString("O"), null, operation) };
        else if (action == "restore_version" && versions?.FirstOrDefault(version => version["revision"].GetValue<long>() == operation["fromRevision"]?.GetValue<long>()) is JsonObject source)
            result = new JsonObject { ["status"] = "applied", ["note"] = Store(grant, id, source["document"]?.DeepClone(), null, null, operation) };
        else result = new JsonObject { ["status"] = "rejected", ["note"] = head?.DeepClone() };
        user.Operations[operationId] = (JsonObject)result.DeepClone();
        return result;
    }

    private static JsonObject Store(Grant grant, string id, JsonNode document, string deletedAt, string conflictOf, JsonObject operation)
    {
        Account user = grant.User;
        if (!user.Notes.TryGetValue(id, out var versions)) user.Notes[id] = versions = new List<JsonObject>();
        JsonObject first = versions.FirstOrDefault();
        string now = DateTime.UtcNow.ToString("O");
        var version = new JsonObject
        {
            ["id"] = id, ["revision"] = (long)(versions.Count + 1), ["document"] = document, ["deletedAt"] = deletedAt,
            ["createdAt"] = first?["createdAt"]?.DeepClone() ?? now, ["updatedAt"] = now,
            ["contentCreatedAt"] = operation["contentCreatedAt"]?.DeepClone() ?? first?["contentCreatedAt"]?.DeepClone(),
            ["sourceDevice"] = first?["sourceDevice"]?.DeepClone() ?? new JsonObject { ["kind"] = "desktop", ["name"] = grant.DeviceName ?? "" },
            ["conflictOf"] = conflictOf ?? first?["conflictOf"]?.GetValue<string>(),
        };
        versions.Add(version);
        user.NoteSequence[id] = ++user.Sequence;
        return (JsonObject)version.DeepClone();
    }

    private static JsonObject Head(Account user, string id) => user.Notes[id][^1];

    private Receiver FindReceiver(HttpContext context, Grant grant) =>
        receivers.TryGetValue((string)context.Request.RouteValues["id"], out Receiver receiver) && receiver.User == grant.User &&
        receiver.Expires > DateTime.UtcNow ? receiver : null;

    private IResult Session(Account user, string deviceName, string sessionId = null)
    {
        var grant = new Grant { User = user, SessionId = sessionId ?? Guid.NewGuid().ToString(), DeviceName = deviceName, Expires = DateTime.UtcNow + AccessLifetime };
        string access = Token(), refresh = Token();
        accessTokens[access] = grant;
        refreshTokens[refresh] = grant;
        return Ok(new JsonObject
        {
            ["token"] = access, ["refreshToken"] = refresh, ["sessionId"] = grant.SessionId, ["protocolVersion"] = 2,
            ["expiresIn"] = (int)AccessLifetime.TotalSeconds, ["refreshExpiresIn"] = 30 * 24 * 3600, ["user"] = UserJson(user),
        });
    }

    private static JsonObject UserJson(Account user) => new()
    {
        ["id"] = user.Id, ["email"] = user.Email, ["nickname"] = user.Nickname, ["avatarId"] = null, ["avatarUrl"] = null,
    };

    private IResult Signed(HttpContext context, Func<Grant, IResult> handle)
    {
        string header = context.Request.Headers.Authorization.FirstOrDefault() ?? "";
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !accessTokens.TryGetValue(header.Substring(7), out Grant grant))
            return Error(401, "session_revoked", "登录已失效，请重新登录。");
        if (grant.Expires <= DateTime.UtcNow) return Error(401, "access_expired", "登录凭据已过期。");
        return handle(grant);
    }

    private void Api(string method, string path, Func<HttpContext, JsonObject, IResult> handle)
    {
        app.MapMethods(Prefix + path, new[] { method }, async context =>
        {
            JsonObject body = await ReadBody(context);
            await Run(context, () => handle(context, body));
        });
    }

    private Task Run(HttpContext context, Func<IResult> handle)
    {
        IResult result;
        lock (gate) result = handle();
        return result.ExecuteAsync(context);
    }

    private static async Task<JsonObject> ReadBody(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
        string text = await reader.ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    private static int Limit(HttpContext context, int fallback) =>
        int.TryParse(context.Request.Query["limit"], out int limit) && limit > 0 ? Math.Min(limit, 100) : fallback;

    private static string Canonical(string id) => Guid.TryParse(id, out Guid value) ? value.ToString() : null;

    private static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult Ok(JsonObject value) => Results.Text(value.ToJsonString(), "application/json");

    private static IResult Error(int status, string code, string message) =>
        Results.Text(new JsonObject { ["code"] = code, ["message"] = message }.ToJsonString(), "application/json", Encoding.UTF8, status);
}
