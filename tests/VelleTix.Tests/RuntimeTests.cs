/*
 * Checks start-up and runtime helpers: the loopback callback that a browser sign-in returns to,
 * the trial update argument, reading the installed executable's version, config repair, moving
 * notes with rollback, and the translator when no credentials are present. The callback test
 * speaks raw HTTP over TCP, so it can send any Host header and read only the status line. The
 * other tests work on folders from TestData and on the shared config.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;
using VelleTix.Windows.Runtime;
using VelleTix.Windows.Settings;
using Xunit;

namespace VelleTix.Tests;

public class RuntimeTests
{
    private static async Task<string> GetAsync(int port, string path, string host)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        NetworkStream stream = client.GetStream();
        byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\n\r\n");
        await stream.WriteAsync(request);
        var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadLineAsync();
    }

    [Fact]
    public async Task TheBrowserCallbackRefusesAStrayRequestAndTakesTheGoodOne()
    {
        string token = BrowserLoopbackCallback.NewToken();
        var opened = new TaskCompletionSource<int>();
        // The open callback receives the chosen port as text, so the test learns where to connect
        // before sending any request; "token" names the query parameter that is read.
        Task<BrowserLoopbackCallback> waiting = BrowserLoopbackCallback.Wait("/done", "token",
            port => { opened.SetResult(int.Parse(port)); return null; }, TimeSpan.FromSeconds(30), "无效", "过期", CancellationToken.None);
        int port = await opened.Task;
        Assert.Equal("HTTP/1.1 400 Bad Request", await GetAsync(port, "/done?token=" + token, "evil.example:" + port));
        // The right host with the wrong path is refused too, and neither stray request ends the
        // wait.
        Assert.Equal("HTTP/1.1 400 Bad Request", await GetAsync(port, "/other?token=" + token, "127.0.0.1:" + port));
        // Not awaited yet: the reply to this request comes only after callback.Text below.
        Task<string> browser = GetAsync(port, "/done?token=" + token, "127.0.0.1:" + port);
        using BrowserLoopbackCallback callback = await waiting;
        // Value is the token query value that the accepted request carried.
        Assert.Equal(token, callback.Value);
        await callback.Text("200 OK", "已登录");
        Assert.Equal("HTTP/1.1 200 OK", await browser);
    }

    [Fact]
    public void TheTrialStartArgumentIsParsedStrictly()
    {
        string id = Guid.NewGuid().ToString("N");
        // The value must be a 32-digit GUID without hyphens. Upper case is accepted and comes back
        // in lower case.
        Assert.Equal(id, InstalledUpdate.TrialId(new[] { "--confirm-installed-update", id.ToUpperInvariant() }));
        // The hyphenated form is refused.
        Assert.Null(InstalledUpdate.TrialId(new[] { "--confirm-installed-update", Guid.NewGuid().ToString() }));
        Assert.Null(InstalledUpdate.TrialId(new[] { "--confirm-installed-update" }));
    }

    [Fact]
    public void TheInstalledExecutableHasTheVersionOfTheProgramBesideIt()
    {
        string installed = TestData.NewFolder(), legacy = TestData.NewFolder();
        string program = typeof(NotesProcess).Assembly.Location;
        File.Copy(program, Path.Combine(installed, Path.GetFileName(program)));
        // A four-byte file with no version of its own sits where the executable is expected.
        File.WriteAllBytes(Path.Combine(installed, InstalledUpdate.ExecutableName), new byte[] { 0x4D, 0x5A, 0, 0 });
        File.Copy(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, Path.Combine(legacy, InstalledUpdate.ExecutableName));
        File.Copy(program, Path.Combine(legacy, Path.GetFileName(program)));
        // The version reported is that of the program assembly copied beside the executable.
        Assert.Equal(new Version(1, 4, 26, 0),
            NotesProcess.GetExecutableVersion(Path.Combine(installed, InstalledUpdate.ExecutableName), NotesProcess.CurrentAssembly));
        // When the executable is some other assembly, no version is given, even with the program
        // beside it.
        Assert.Null(NotesProcess.GetExecutableVersion(Path.Combine(legacy, InstalledUpdate.ExecutableName), NotesProcess.CurrentAssembly));
    }

    [Fact]
    public void ADamagedConfigIsRestoredFromItsBackup()
    {
        string config = Path.Combine(TestData.Root, "config.txt");
        InitConfig.SetConfigValue("notesPath", Path.Combine(TestData.Root, "notes"));
        // Both values are written before the config is damaged.
        InitConfig.CommitDefaultTodoDirectory(InitConfig.GetConfigValue(InitConfig.TodoDirectoryKey));
        // The content has no known key, so InitSettings treats the file as damaged.
        File.WriteAllText(config, "garbage without a single known key");
        InitConfig.InitSettings();
        Assert.Equal(Path.Combine(TestData.Root, "notes"), InitConfig.GetConfigValue("notesPath"));
        Assert.Contains("notesPath=", File.ReadAllText(config));
        // Exactly one damaged copy is kept beside the config, under a damaged- name.
        Assert.Single(Directory.GetFiles(TestData.Root, "config.txt.damaged-*"));
    }

    [Fact]
    public void MovingNotesCopiesThemAndARollbackPutsTheTargetBack()
    {
        string source = TestData.NewFolder(), target = TestData.NewFolder();
        // The name follows the note file pattern: a time stamp, a GUID and .rtf.
        string name = "20260101090000000-" + Guid.NewGuid().ToString("N") + ".rtf";
        File.WriteAllText(Path.Combine(source, name), "note");
        File.WriteAllText(Path.Combine(source, name + ".meta.json"), "{}");
        File.WriteAllText(Path.Combine(source, "other.txt"), "not a note");
        File.WriteAllText(Path.Combine(target, name), "older copy");
        using (var migration = new StorageLocationMigration())
        {
            migration.Prepare(source, target, true);
            migration.Apply();
            Assert.Equal("note", File.ReadAllText(Path.Combine(target, name)));
            Assert.True(File.Exists(Path.Combine(target, name + ".meta.json")));
            // Only note files and their metadata are moved; other.txt stays behind.
            Assert.False(File.Exists(Path.Combine(target, "other.txt")));
            Assert.Equal("", migration.RollBack());
        }
        // After rollback the target is as it was before: the older copy is back, the copied
        // metadata is gone and no other file remains.
        Assert.Equal("older copy", File.ReadAllText(Path.Combine(target, name)));
        Assert.False(File.Exists(Path.Combine(target, name + ".meta.json")));
        Assert.Equal(new[] { Path.Combine(target, name) }, Directory.GetFiles(target));
    }

    [Fact]
    public void TranslationWithoutCredentialsSaysTheBuildHasNone()
    {
        var error = Assert.Throws<InvalidOperationException>(() => new Translator().Translate("hello", "auto", "zh"));
        // With no service configuration in the build, the call throws InvalidOperationException
        // with this exact message.
        Assert.Equal("当前构建未包含 OCR / 翻译服务配置。", error.Message);
    }
}
