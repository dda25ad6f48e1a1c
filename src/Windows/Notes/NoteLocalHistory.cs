/*
 * Keeps per-note snapshots of RTF content as timestamped files in hashed directories under the
 * storage root, and lists, resolves and restores them. A note maps through DocumentKey and
 * ScopeDirectory to a shared scope and, when a user id is set, to a per-user scope. Reads merge
 * both scopes, while captures go only to the scope for the current user id. Capture names each
 * file by a strictly increasing UTC timestamp plus a GUID, so ordinal key order is time order.
 * latestByDirectory caches the newest timestamp per directory and drives both the ten-minute
 * throttle and that ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VelleTix.utils;

namespace VelleTix.Windows.Notes {
    internal static class NoteLocalHistory {
        internal const int PageSize = 25;
        static readonly TimeSpan EditGroup = TimeSpan.FromMinutes(10);
        const string TimestampFormat = "yyyyMMddHHmmssfffffff";
        const int TimestampLength = 21;
        /// <summary>
        /// Filled lazily by LatestCapture from the files on disk, then updated only in memory by
        /// Capture and by the rollback in ApplyRestore; keys compare case-insensitively.
        /// </summary>
        static readonly Dictionary<string, DateTimeOffset> latestByDirectory =
            new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns at most 25 versions, newest first. before is an exclusive key cursor: passing
        /// the last key of one page yields the next page, and null starts at the newest.
        /// </summary>
        internal static NoteLocalVersion[] Read(string notePath, string before) {
            return VisibleDirectories(notePath)
                .SelectMany(ReadDirectory)
                .Where(version => before == null || string.CompareOrdinal(version.Key, before) < 0)
                .OrderByDescending(version => version.Key, StringComparer.Ordinal)
                .Take(PageSize)
                .ToArray();
        }

        internal static string Resolve(string notePath, string key) {
            // Rejecting anything that does not have the exact key shape means only such a file
            // name is combined with the scope directories.
            if (Parse(key) == null) throw new InvalidDataException("本机历史版本编号无效。");
            foreach (string directory in VisibleDirectories(notePath)) {
                string path = Path.Combine(directory, key);
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("找不到这个本机历史版本。");
        }

        /// <summary>
        /// Copies the note's .bak companion into the current scope at most once per ten minutes per
        /// directory. It copies nothing in incognito mode, when the .bak is missing, or when the
        /// .bak matches the note.
        /// </summary>
        internal static void CaptureAfterSave(string notePath) {
            if (Storage.Incognito) return;
            string directory = CurrentDirectory(notePath);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // With no earlier capture, LatestCapture yields the default DateTimeOffset, so the
            // first capture is never skipped.
            if (now - LatestCapture(directory) < EditGroup) return;
            string backup = notePath + ".bak";
            if (!File.Exists(backup) || Storage.SameContents(backup, notePath)) return;
            Capture(directory, backup, now);
        }

        internal static void PreserveBeforeRestore(string notePath) {
            Capture(CurrentDirectory(notePath), notePath, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Stores the current note, then stores the chosen source as the newest version, then runs
        /// replace. If replace throws, the source copy is deleted and the cached time rolled back,
        /// so the preserved note stays newest. The original exception is rethrown even when that
        /// cleanup fails.
        /// </summary>
        internal static void ApplyRestore(string notePath, string source, Action replace) {
            string directory = CurrentDirectory(notePath);
            Capture(directory, notePath, DateTimeOffset.UtcNow);
            // Read only after the first Capture, which has set this entry, so the indexer finds
            // it.
            DateTimeOffset previousLatest = latestByDirectory[directory];
            string captured = Capture(directory, source, DateTimeOffset.UtcNow);
            try {
                replace();
            } catch {
                try {
                    File.Delete(captured);
                    latestByDirectory[directory] = previousLatest;
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                    Program.LogError(error);
                }
                throw;
            }
        }

        static DateTimeOffset LatestCapture(string directory) {
            if (!latestByDirectory.TryGetValue(directory, out DateTimeOffset latest)) {
                // DefaultIfEmpty gives the earliest DateTimeOffset for a missing or empty
                // directory, so any real time is later.
                latest = ReadDirectory(directory).Select(version => version.SavedAt).DefaultIfEmpty().Max();
                latestByDirectory[directory] = latest;
            }
            return latest;
        }

        static string Capture(string directory, string source, DateTimeOffset now) {
            DateTimeOffset latest = LatestCapture(directory);
            // Forces strictly increasing times per directory. The format keeps seven fraction
            // digits, one tick each, so latest plus one tick still yields a distinct, later key
            // when the clock reads the same.
            if (now <= latest) now = latest.AddTicks(1);
            string key = now.ToString(TimestampFormat, CultureInfo.InvariantCulture) + "-" +
                Guid.NewGuid().ToString("N") + ".rtf";
            string destination = Path.Combine(directory, key);
            Storage.Write(destination, temp => File.Copy(source, temp), true);
            latestByDirectory[directory] = now;
            return destination;
        }

        /// <summary>
        /// A key stored in the metadata wins. Otherwise a note directly in the original notes
        /// directory is keyed by its upper-cased file name, and any other note by a hash of its
        /// upper-cased full path, so paths that differ only in case share one history.
        /// </summary>
        internal static string DocumentKey(string path, NoteMetadata metadata) {
            if (!string.IsNullOrEmpty(metadata.LocalHistoryKey)) return metadata.LocalHistoryKey;
            string full = Path.GetFullPath(path);
            if (string.Equals(Path.GetDirectoryName(full), CloudStore.OriginalNotesDirectory, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(full).ToUpperInvariant();
            return CloudStore.Hash(System.Text.Encoding.UTF8.GetBytes(full.ToUpperInvariant()));
        }

        internal static bool HasStoredVersions(string documentKey, IEnumerable<string> accounts) {
            return Directory.Exists(ScopeDirectory(documentKey, null)) ||
                accounts.Any(owner => Directory.Exists(ScopeDirectory(documentKey, owner)));
        }

        static string ScopeDirectory(string documentKey, string owner) {
            // Guid.Parse normalizes the owner to 32 digits, so different spellings of one GUID
            // share a directory, and a non-GUID owner throws. The shared scope uses an empty
            // owner.
            string ownerText = owner == null ? "" : Guid.Parse(owner).ToString("N");
            string encoded = CloudStore.Hash(System.Text.Encoding.UTF8.GetBytes(ownerText + "|" + documentKey));
            return Path.Combine(Storage.Root, "note-history", encoded.Substring(0, 32));
        }

        static string CurrentDirectory(string notePath) {
            // Writes target the scope of CloudStore.UserId, which is the shared scope when no user
            // id is set.
            return ScopeDirectory(DocumentKey(notePath, Storage.Metadata(notePath)), CloudStore.UserId);
        }

        static IEnumerable<string> VisibleDirectories(string notePath) {
            string owner = CloudStore.UserId;
            string key = DocumentKey(notePath, Storage.Metadata(notePath));
            // The shared scope comes first. Read re-sorts its results, so this order matters only
            // to Resolve, which returns the first directory that holds the key.
            yield return ScopeDirectory(key, null);
            if (owner != null) yield return ScopeDirectory(key, owner);
        }

        static IEnumerable<NoteLocalVersion> ReadDirectory(string directory) {
            if (!Directory.Exists(directory)) return Enumerable.Empty<NoteLocalVersion>();
            // Files that end in .rtf but fail Parse are skipped.
            return Directory.EnumerateFiles(directory, "*.rtf")
                .Select(Path.GetFileName)
                .Select(Parse)
                .Where(version => version != null);
        }

        static NoteLocalVersion Parse(string key) {
            // Length is 21 + 1 + 32 + 4 = 58. The timestamp is read as UTC, matching how Capture
            // formats UtcNow.
            if (key == null || key.Length != TimestampLength + 1 + 32 + ".rtf".Length ||
                key[TimestampLength] != '-' || !key.EndsWith(".rtf", StringComparison.Ordinal) ||
                !Guid.TryParseExact(key.Substring(TimestampLength + 1, 32), "N", out _) ||
                !DateTimeOffset.TryParseExact(key.Substring(0, TimestampLength), TimestampFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset savedAt))
                return null;
            return new NoteLocalVersion(key, savedAt);
        }
    }
}
