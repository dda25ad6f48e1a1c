/*
 * Caches text derived from each note, keyed by path. Load reads the JSON file, or starts empty if
 * it cannot be read. TryGet only hits while the file's modified time and length still match. Set
 * and Remove lock the dictionary, and Save writes the whole object under a static file lock.
 * UpdateFromText performs load, set and save in one call for a note that was just written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VelleTix.utils;

namespace VelleTix.Windows.Notes;

/// <summary>
/// A cache of each note's title, summary and search text, keyed by path and valid while the
/// file's modified time and length match; kept in note-index.json under Storage.Root.
/// </summary>
internal sealed class NoteIndex
{
    internal const string EmptyTitle = "（空便签）";
    private const int TitleLength = 40;
    private const int SummaryLength = 120;
    /// <summary>
    /// Static, so Load and Save are serialised across all instances in the process.
    /// </summary>
    private static readonly object fileLock = new();

    /// <summary>
    /// Lets Json.NET read and write this private field. It is the only member that goes into the
    /// file.
    /// </summary>
    [JsonProperty]
    private Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);

    internal sealed class Entry
    {
        public string Title { get; set; }
        public string Summary { get; set; }
        public string SearchText { get; set; }
        /// <summary>
        /// UpdateFromText always stores true here.
        /// </summary>
        public bool IncludesImageMarkers { get; set; }
        public DateTime Modified { get; set; }
        public long Length { get; set; }
    }

    private static string FilePath => Path.Combine(Storage.Root, "note-index.json");

    /// <summary>
    /// An unreadable index starts empty: it is only a cache.
    /// </summary>
    internal static NoteIndex Load()
    {
        lock (fileLock)
        {
            try
            {
                NoteIndex index = Storage.ReadJson(FilePath, () => new NoteIndex());
                // The loaded entries are copied into a new case-insensitive dictionary, so paths
                // differing only in case share one entry; a null dictionary becomes empty.
                index.entries = new Dictionary<string, Entry>(index.entries ?? new(), StringComparer.OrdinalIgnoreCase);
                return index;
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException)
            {
                Program.LogError(error);
                return new NoteIndex();
            }
        }
    }

    internal void Save()
    {
        // Nothing is written while Storage.Incognito is set.
        if (Storage.Incognito) return;
        lock (fileLock)
        {
            string json;
            // The lock order is fileLock, then entries. Set, Remove and TryGet take only the inner
            // lock, so they cannot deadlock with Save.
            lock (entries) json = JsonConvert.SerializeObject(this);
            Storage.WriteText(FilePath, json);
        }
    }

    internal void Remove(string key)
    {
        lock (entries) entries.Remove(key);
    }

    internal bool TryGet(string path, DateTime modified, long length, out Entry entry)
    {
        lock (entries)
        {
            // Both the time and the length must match exactly. Otherwise it is a miss, and entry
            // comes back null.
            if (entries.TryGetValue(path, out entry) && entry.Modified == modified && entry.Length == length) return true;
            entry = null;
            return false;
        }
    }

    internal void Set(string path, Entry entry)
    {
        lock (entries) entries[path] = entry;
    }

    /// <summary>
    /// The first non-blank line is the title, the following text the summary.
    /// </summary>
    internal static Entry FromText(string text, DateTime modified, long length, bool includesImageMarkers)
    {
        // For "\n  Shopping \n milk\r\neggs", the lines are "Shopping", "milk" and "eggs". That
        // gives title "Shopping" and summary "milk\neggs".
        string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n').Select(line => line.Trim()).Where(line => line.Length != 0).ToArray();
        string title = lines.Length == 0 ? EmptyTitle : Shorten(lines[0], TitleLength);
        string summary = Shorten(string.Join("\n", lines.Skip(1)), SummaryLength);
        // Search text keeps the whole original text, untrimmed and unshortened.
        return new Entry { Title = title, Summary = summary, SearchText = text ?? "", IncludesImageMarkers = includesImageMarkers, Modified = modified, Length = length };
    }

    /// <summary>
    /// Records a note just saved with its preview text (which marks images).
    /// </summary>
    internal static void UpdateFromText(string path, string text)
    {
        try
        {
            // FullName makes the key absolute, matching paths that were stored in the same form.
            var file = new FileInfo(path);
            NoteIndex index = Load();
            // The time is local (LastWriteTime), so TryGet callers must pass local times as well.
            index.Set(file.FullName, FromText(text, file.LastWriteTime, file.Length, true));
            index.Save();
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            Program.LogError(error);
        }
    }

    /// <summary>
    /// The ellipsis is added after the cut. A 41-character title becomes its first 40 characters
    /// plus "…", 41 characters in all.
    /// </summary>
    private static string Shorten(string value, int length) => value.Length <= length ? value : value.Substring(0, length) + "…";
}
