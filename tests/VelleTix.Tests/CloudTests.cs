using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelleTix.Stubs;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests;

/// <summary>
/// CloudApi's calls, through its handler seam, against the cloud stand-in on loopback.
/// </summary>
public class CloudTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so every server and every ToStandIn handler compare against the same thumbprint.
    /// </summary>
    private static readonly X509Certificate2 Certificate = CloudServer.CreateCertificate();
    private CloudServer server;

    /// <summary>
    /// Port 0 lets the system pick a free port, and the tests read the chosen one from server.Port,
    /// so InitializeAsync must run before Api().
    /// </summary>
    public async Task InitializeAsync() => server = await CloudServer.StartAsync(0, Certificate);

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>
    /// Sends CloudApi's requests to the stand-in, trusting only its certificate.
    /// </summary>
    private sealed class ToStandIn(int port) : DelegatingHandler(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false,
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == Certificate.Thumbprint,
    })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            request.RequestUri = new UriBuilder(request.RequestUri) { Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, token);
        }
    }

    /// <summary>
    /// A new CloudApi on each call, over a handler bound to this test's server port.
    /// </summary>
    private CloudApi Api() => new(new ToStandIn(server.Port));

    private static async Task<CloudSession> SignIn(CloudApi api, string email = "lamb@example.com")
    {
        // A fresh device id for each sign-in, so two sign-ins with one email act as two devices of
        // the same account, as the receiver test needs.
        string device = Guid.NewGuid().ToString();
        JObject response = await api.Json("/auth/desktop/login", new { email, password = "wool", deviceName = "PC-1", deviceId = device });
        // FromResponse is given the same device id that the login body carried.
        return CloudSession.FromResponse(response, device);
    }

    [Fact]
    public async Task SignInGivesASessionAndABlankPasswordIsRefused()
    {
        using CloudApi api = Api();
        CloudSession session = await SignIn(api);
        // The session reports the signed-in email and protocol version 2.
        Assert.Equal(("lamb@example.com", 2), (session.Email, session.ProtocolVersion));
        // The token works on an authenticated route: /auth/me returns the same user id as the
        // session.
        Assert.Equal(session.UserId, (await api.Json("/auth/me", null, session.Token))["user"].Value<string>("id"));
        var refused = await Assert.ThrowsAsync<CloudApiException>(() =>
            api.Json("/auth/desktop/login", new { email = "lamb@example.com", password = "", deviceName = "PC-1", deviceId = "x" }));
        // A blank password fails with status 401 and code invalid_credentials, raised as
        // CloudApiException.
        Assert.Equal((401, "invalid_credentials"), (refused.Status, refused.Code));
    }

    [Fact]
    public async Task ANotePushedIsPulledBackAndAStalePushConflicts()
    {
        using CloudApi api = Api();
        CloudSession session = await SignIn(api);
        string id = Guid.NewGuid().ToString();
        // Each call makes a new operationId, so the second push from the same base revision is a
        // new operation and not a repeat of the first.
        JObject Operation(long baseRevision, string text) => new()
        {
            ["operationId"] = Guid.NewGuid().ToString(), ["noteId"] = id, ["baseRevision"] = baseRevision, ["action"] = "upsert",
            ["document"] = new JObject { ["title"] = text, ["text"] = text, ["themeId"] = 0 },
        };
        JObject pushed = await api.Json("/sync/push", new JObject { ["operations"] = new JArray(Operation(0, "first")) }, session.Token);
        // Base revision 0 on a new note is applied, and the note starts at revision 1.
        Assert.Equal(("applied", 1L), (pushed["results"][0].Value<string>("status"), pushed["results"][0]["note"].Value<long>("revision")));
        JObject pulled = await api.Json("/sync/pull?cursor=0&limit=20", null, session.Token);
        Assert.Equal("first", pulled["changes"].Single()["document"].Value<string>("text"));
        // The cursor comes back as a string; any value above 0 shows that the pull moved past the
        // start.
        Assert.True(long.Parse(pulled.Value<string>("cursor")) > 0);
        // Pushing again from base revision 0 while the note is at revision 1 is stale.
        JObject stale = await api.Json("/sync/push", new JObject { ["operations"] = new JArray(Operation(0, "second")) }, session.Token);
        // A conflict returns the stored note, still holding "first", and "second" is not applied.
        Assert.Equal(("conflict", "first"), (stale["results"][0].Value<string>("status"), stale["results"][0]["note"]["document"].Value<string>("text")));
        // Only the applied push made a version; the conflicting push added none.
        Assert.Single((await api.Json("/notes/" + id + "/versions", null, session.Token))["versions"]);
    }

    [Fact]
    public async Task TodosPushedArePulledIntoTheStore()
    {
        using CloudApi api = Api();
        CloudSession session = await SignIn(api, "todo@example.com");
        string id = Guid.NewGuid().ToString();
        var change = new JObject
        {
            ["id"] = id, ["revision"] = 0, ["text"] = "买牧草", ["createdAt"] = DateTime.UtcNow, ["dueAt"] = null, ["done"] = false,
            ["doneAt"] = null, ["repeat"] = (int)RepeatRule.Daily, ["priority"] = (int)TodoPriority.Important, ["notes"] = "两捆", ["pinned"] = true,
        };
        JObject saved = await api.Json("/todos", new JObject { ["todos"] = new JArray(change) }, session.Token);
        Assert.Equal(id, saved["accepted"].Single().Value<string>());
        // The identical change, sent a second time, is not accepted again.
        Assert.Empty((await api.Json("/todos", new JObject { ["todos"] = new JArray(change) }, session.Token))["accepted"]);

        string folder = TestData.NewFolder();
        InitConfig.SetConfigValue(InitConfig.TodoDirectoryKey, folder);
        TodoStore.ReloadStorage();
        await TodoCloudDownload.Pull(api, session, CancellationToken.None);
        TodoItem item = Storage.ReadJson(Path.Combine(folder, "todos.json"), () => new System.Collections.Generic.List<TodoItem>()).Single();
        Assert.Equal((session.UserId, "买牧草", 1L, RepeatRule.Daily, TodoPriority.Important, "两捆", true),
            (item.Owner, item.Text, item.CloudRevision, item.Repeat, item.Priority, item.Notes, item.Pinned));
    }

    [Fact]
    public async Task AReceiverOfTheSameAccountReadsTheOfferMadeToIt()
    {
        using CloudApi api = Api();
        // Two sign-ins with one email give two devices of one account: one registers as the
        // receiver and the other sends.
        CloudSession receiving = await SignIn(api, "pair@example.com"), sending = await SignIn(api, "pair@example.com");
        JObject registration = await api.TransferJson(HttpMethod.Post, "/transfers/receivers", new { }, receiving.Token, CancellationToken.None);
        string path = "/transfers/receivers/" + registration.Value<string>("id");
        // The registration's lifetime comes back in expiresIn, between 1 and 600.
        Assert.InRange(registration.Value<int>("expiresIn"), 1, 600);
        // Before any offer is made, reading the offer returns no code.
        Assert.Null((await api.TransferJson(HttpMethod.Get, path + "/offer", null, receiving.Token, CancellationToken.None))["code"]);
        // The sending device of the same account lists exactly the one registered receiver.
        var found = (JArray)(await api.TransferJson(HttpMethod.Get, "/transfers/receivers", null, sending.Token, CancellationToken.None))["receivers"];
        Assert.Equal(registration.Value<string>("id"), found.Single().Value<string>("id"));
        string code = FileTransferP2p.CreateCode();
        await api.TransferJson(HttpMethod.Post, path + "/offer", new { code }, sending.Token, CancellationToken.None);
        // The receiver reads back exactly the code the sender posted.
        Assert.Equal(code, (await api.TransferJson(HttpMethod.Get, path + "/offer", null, receiving.Token, CancellationToken.None)).Value<string>("code"));
        CloudSession stranger = await SignIn(api, "other@example.com");
        // A session from another account gets status 410 on the same receiver path.
        var gone = await Assert.ThrowsAsync<CloudApiException>(() => api.TransferJson(HttpMethod.Get, path + "/offer", null, stranger.Token, CancellationToken.None));
        Assert.Equal(410, gone.Status);
    }
}
