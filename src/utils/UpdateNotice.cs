/*
 * Decides whether to show an update reminder by comparing dotted versions. It fetches a small JSON
 * manifest from the website to get the latest version and up to three highlights. Without a
 * configured website root, the URL properties are null and fetching throws. Versions are compared
 * after Normalize, while the returned version string is kept as written.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils {
    /// <summary>Website release manifest and client-side reminder rules.</summary>
    internal static class UpdateNotice {
        /// <summary>
        /// The relative name resolves by standard Uri rules, so a root without a trailing slash
        /// loses its last path segment.
        /// </summary>
        internal static Uri VersionUrl { get { return DesktopEndpoints.WebsiteRoot == null ? null : new Uri(DesktopEndpoints.WebsiteRoot, "update.json"); } }
        internal static string DownloadPage {
            get { return DesktopEndpoints.WebsiteRoot == null ? null : DesktopEndpoints.WebsiteRoot.AbsoluteUri; }
        }

        internal static bool IsNewer(string candidate, string current) {
            Version left, right;
            // Any unparsable version, including null or empty, makes the candidate count as not
            // newer.
            if (!Version.TryParse(candidate, out left) || !Version.TryParse(current, out right)) { return false; }
            return Normalize(left).CompareTo(Normalize(right)) > 0;
        }

        /// <summary>A candidate counts as skipped when it is not newer than the skipped version.</summary>
        internal static bool IsSkipped(string candidate, string skipped) {
            Version left, right;
            if (!Version.TryParse(candidate, out left) || !Version.TryParse(skipped, out right)) { return false; }
            return Normalize(left).CompareTo(Normalize(right)) <= 0;
        }

        internal static bool ShouldNotify(string candidate, string current, string skipped, string lastVersion, string lastDate, string today) {
            if (!IsNewer(candidate, current) || IsSkipped(candidate, skipped)) { return false; }
            Version left, right;
            // Notifies for a newer, unskipped candidate unless it was already noted today. For
            // example, candidate 2.1 with last version 2.1.0 and the same date gives false, while
            // a different date or an unreadable last version gives true.
            return !Version.TryParse(candidate, out left) || !Version.TryParse(lastVersion, out right) ||
                !Normalize(left).Equals(Normalize(right)) || !String.Equals(lastDate, today, StringComparison.Ordinal);
        }

        private static Version Normalize(Version v) {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        internal static async Task<string> FetchVersionAsync() {
            return (await FetchReleaseAsync().ConfigureAwait(false)).Item1;
        }

        internal static async Task<System.ValueTuple<string, IReadOnlyList<string>>> FetchReleaseAsync() {
            Uri location = VersionUrl; if (location == null) { throw new InvalidOperationException("本构建未配置更新地址。"); }
            using (HttpClient client = new HttpClient()) {
                // Times out after 10 seconds and refuses to buffer a response over 16 KiB. A
                // non-success status throws before parsing.
                client.Timeout = TimeSpan.FromSeconds(10);
                client.MaxResponseContentBufferSize = 16 * 1024;
                using (HttpResponseMessage response = await client.GetAsync(location).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    return ParseRelease(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }

        internal static string ParseVersion(string body) {
            return ReadVersion(JObject.Parse(body));
        }

        /// <summary>Reads only a bounded array of short highlights from release-owned website metadata.</summary>
        internal static System.ValueTuple<string, IReadOnlyList<string>> ParseRelease(string body) {
            JObject json = JObject.Parse(body);
            string version = ReadVersion(json);
            List<string> highlights = new List<string>(3);
            JArray summary = json["summary"] as JArray;
            if (summary != null) foreach (JToken item in summary) {
                if (item.Type != JTokenType.String) continue;
                // Collapses each run of whitespace to one space. Non-string, empty, repeated or
                // over-96-character entries are skipped, and reading stops at three.
                string text = String.Join(" ", ((string)item).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                if (text.Length == 0 || text.Length > 96 || highlights.Contains(text)) continue;
                highlights.Add(text); if (highlights.Count == 3) break;
            }
            return new System.ValueTuple<string, IReadOnlyList<string>>(version, highlights);
        }

        private static string ReadVersion(JObject json) {
            if (json["version"] == null || json["version"].Type != JTokenType.String) { throw new FormatException("版本信息无效。"); }
            string value = (string)json["version"];
            Version parsed;
            // The version must be a JSON string of at most 32 characters that Version can parse.
            // Anything else throws FormatException.
            if (String.IsNullOrEmpty(value) || value.Length > 32 || !Version.TryParse(value, out parsed)) { throw new FormatException("版本信息无效。"); }
            return value;
        }
    }
}
