using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;

namespace VelleTix.Windows.Runtime;

/// <summary>
/// The files an in-place upgrade installs (the program's own files, which the update worker also
/// runs from), downloaded from the website's updates/{version}/.
/// </summary>
internal static class InstalledUpdatePackage
{
    internal static string[] Files => InstalledUpdate.WorkerFiles;

    internal static bool UsesOfficialFeed => DesktopEndpoints.WebsiteRoot != null;

    /// <summary>
    /// Downloads every file into staging\payload and checks that the executable is exactly the
    /// announced version.
    /// </summary>
    internal static async Task DownloadAsync(string version, string stagingDir, CancellationToken token)
    {
        Version expected = Version.Parse(version);
        if (!UsesOfficialFeed) throw new InvalidOperationException(DesktopEndpoints.MissingMessage);
        string payload = Path.Combine(stagingDir, "payload");
        Directory.CreateDirectory(payload);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        foreach (string file in Files)
        {
            var source = new Uri(DesktopEndpoints.WebsiteRoot, "updates/" + Uri.EscapeDataString(version) + "/" + Uri.EscapeDataString(file));
            using HttpResponseMessage response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            using (var output = new FileStream(Path.Combine(payload, file), FileMode.CreateNew, FileAccess.Write))
                await response.Content.CopyToAsync(output, token);
        }
        Version downloaded = NotesProcess.GetExecutableVersion(Path.Combine(payload, InstalledUpdate.ExecutableName), NotesProcess.CurrentAssembly);
        if (downloaded == null || Full(downloaded) != Full(expected))
            throw new InvalidDataException("下载的更新包版本不符，请稍后重试。");
    }

    /// <summary>
    /// "1.2" and 1.2.0.0 name one version.
    /// </summary>
    private static Version Full(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}
