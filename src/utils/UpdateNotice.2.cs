/*
 * Decides whether to announce a newer release. FetchVersionAsync downloads update.json from the
 * configured website root, and ParseVersion returns a validated version string. ShouldNotify
 * compares that string with the installed, skipped and last-notified versions. Normalize makes
 * missing build and revision parts count as zero.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    /// <summary>发行版本清单和本地提醒状态。</summary>
    internal static class UpdateNotice
    {
        internal static Uri VersionUrl => DesktopEndpoints.WebsiteRoot == null
            ? null
            : new Uri(DesktopEndpoints.WebsiteRoot, "update.json");

        internal static string DownloadPage => DesktopEndpoints.WebsiteRoot?.AbsoluteUri;

        internal static bool IsNewer(string candidate, string current)
        {
            Version next;
            Version installed;
            // Unparseable input on either side means not newer, so ShouldNotify returns false.
            if (!Version.TryParse(candidate, out next) || !Version.TryParse(current, out installed)) return false;
            return Normalize(next).CompareTo(Normalize(installed)) > 0;
        }

        internal static bool IsSkipped(string candidate, string skipped)
        {
            Version next;
            Version ignored;
            if (!Version.TryParse(candidate, out next) || !Version.TryParse(skipped, out ignored))
                return false;
            return Normalize(next).CompareTo(Normalize(ignored)) <= 0;
        }

        internal static bool ShouldNotify(string candidate, string current, string skipped, string lastVersion,
            string lastDate, string today)
        {
            if (!IsNewer(candidate, current) || IsSkipped(candidate, skipped)) return false;
            Version next;
            Version previous;
            // A notice is suppressed only when the same normalized version was already recorded
            // for the same date string. The same version is announced again on a different day,
            // and a different version is announced at once.
            return !(Version.TryParse(candidate, out next) && Version.TryParse(lastVersion, out previous) &&
                Normalize(next).Equals(Normalize(previous)) && string.Equals(lastDate, today, StringComparison.Ordinal));
        }

        private static Version Normalize(Version v)
        {
            // Version leaves unset Build and Revision at -1, so 1.2 would sort below 1.2.0.
            // Clamping both to zero makes them equal.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        internal static async Task<string> FetchVersionAsync()
        {
            Uri url = VersionUrl ?? throw new InvalidOperationException("本构建未配置更新地址。");
            // The request is bounded by a ten-second timeout and a 16 KiB buffer, and a larger
            // body makes the read fail.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10),
                MaxResponseContentBufferSize = 16 * 1024 })
            using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return ParseVersion(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        internal static string ParseVersion(string body)
        {
            JObject manifest = JObject.Parse(body);
            JToken versionToken = manifest["version"];
            // Only a JSON string is accepted, so a numeric value such as 1.2 is rejected rather
            // than converted.
            if (versionToken == null || versionToken.Type != JTokenType.String) throw new FormatException("版本信息无效。");
            string candidate = (string)manifest["version"];
            Version version;
            // A string that is empty, longer than 32 characters or not a valid Version throws
            // FormatException instead of returning.
            if (string.IsNullOrEmpty(candidate) || candidate.Length > 32 || !Version.TryParse(candidate, out version))
                throw new FormatException("版本信息无效。");
            return candidate;
        }
    }
}
