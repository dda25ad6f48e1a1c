/*
 * Handles on-disk persistence under Root, which an environment variable can override. Write stages
 * content in a temporary file beside the target, flushes it, then swaps it in with File.Replace,
 * keeping the previous contents as ".bak". ReadJson reads the main file and falls back to that
 * backup, copying it over the main file when it succeeds. Metadata applies ReadJson to per-note
 * ".meta.json" files and substitutes defaults on failure. CopyNotes copies a folder's note files
 * using the same staged Write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using VelleTix.utils;
using Newtonsoft.Json;

namespace VelleTix.utils;

/// <summary>
/// Atomic file storage that keeps a backup generation; when one generation is
/// damaged it is preserved and the other generation is used.
/// </summary>
internal static class Storage
{
    /// <summary>
    /// Metadata paths whose damage has already been logged and preserved, accessed only under lock;
    /// a successful read removes the entry so later damage is reported again.
    /// </summary>
    static readonly HashSet<string> damagedMetadata = new(StringComparer.OrdinalIgnoreCase);

    public static string Root =>
        Environment.GetEnvironmentVariable("VELLETIX_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleTix");

    /// <summary>
    /// True only when the "checkBox3" setting parses as true; a missing or unparsable value counts
    /// as false.
    /// </summary>
    public static bool Incognito =>
        bool.TryParse(InitConfig.GetConfigValue("checkBox3"), out var value) && value;

    public static event Action? NotesChanged;

    public static void NotifyNotesChanged() => NotesChanged?.Invoke();

    /// <summary>
    /// The writer must create the file at the temporary path it is given; the real path is touched
    /// only after the writer succeeds.
    /// </summary>
    public static void Write(string path, Action<string> writer, bool keepBackup = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            writer(temp);
            // Forcing the data to disk before the swap keeps a crash from leaving an empty or
            // partial file in place of the old one.
            using (var output = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                output.Flush(true);
            // With keepBackup false, a null backup name is passed, so no ".bak" is produced.
            if (File.Exists(path)) File.Replace(temp, path, keepBackup ? path + ".bak" : null);
            else File.Move(temp, path);
        }
        finally
        {
            // After success the temporary file has been moved away, so this deletes it only when
            // the writer or the swap failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static void WriteText(string path, string text) => Write(path, temp => File.WriteAllText(temp, text));

    public static T ReadJson<T>(string path, Func<T> empty, bool restoreBackup = true)
    {
        // Neither file exists, as on first run, so the caller's empty value is returned instead of
        // an error.
        if (!File.Exists(path) && !File.Exists(path + ".bak")) return empty();
        Exception? firstError = null;
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                // A file containing only "null" deserializes to null and is treated as damaged,
                // like a parse error.
                var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(candidate))
                    ?? throw new InvalidDataException("文件内容为空：" + candidate);
                // Repair happens only when the value came from the backup, and never in incognito
                // mode, which avoids writing.
                if (candidate != path && restoreBackup && !Incognito)
                {
                    try
                    {
                        // The damaged main file is kept under a unique ".damaged-" name before the
                        // backup overwrites it.
                        if (File.Exists(path)) File.Copy(path, path + ".damaged-" + Guid.NewGuid().ToString("N"));
                        File.Copy(candidate, path, true);
                    }
                    catch (Exception repairFailure) when (repairFailure is IOException || repairFailure is UnauthorizedAccessException)
                    {
                        // The backup was read successfully, so a failed repair is only logged.
                        Program.LogError(repairFailure);
                    }
                }
                return value;
            }
            catch (Exception ex)
            {
                // Holds the most recent failure, which becomes the inner exception if no candidate
                // can be read.
                firstError = ex;
            }
        }
        // Reached only when every existing candidate failed; all files are left where they are.
        throw new InvalidDataException("数据文件损坏，已保留原文件，请从备份恢复：" + path, firstError);
    }

    /// <summary>
    /// A note's own file and its companions, as suffixes of the .rtf path.
    /// </summary>
    public static IEnumerable<string> NoteFileSuffixes { get; } = Array.AsReadOnly(new[] { "", ".bak", ".meta.json", ".meta.json.bak" });

    /// <summary>
    /// For example, "a.rtf.meta.json" matches through the ".meta.json" suffix, while "a.txt"
    /// matches nothing.
    /// </summary>
    public static bool IsNoteFile(string name) =>
        NoteFileSuffixes.Any(suffix => name.EndsWith(".rtf" + suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A fresh name beside the target, so a later move stays on one volume.
    /// </summary>
    public static string TemporaryPath(string target) => target + "." + Guid.NewGuid().ToString("N") + ".tmp";

    public static bool SameContents(string first, string second)
    {
        // Comparing lengths first avoids reading both files when their sizes differ.
        if (new FileInfo(first).Length != new FileInfo(second).Length) return false;
        return File.ReadAllBytes(first).AsSpan().SequenceEqual(File.ReadAllBytes(second));
    }

    /// <summary>
    /// The recorded creation time, else the local time that NoteRepository.NewPath wrote into the
    /// file name.
    /// </summary>
    public static DateTime? NoteCreatedAtUtc(string path, NoteMetadata metadata = null) =>
        (metadata ?? Metadata(path)).CreatedAtUtc ?? NoteCreationTimeFromName(Path.GetFileName(path));

    public static DateTime? NoteCreationTimeFromName(string name) =>
        name != null && name.Length > 17 && name[17] == '-' && DateTime.TryParseExact(name.Substring(0, 17), "yyyyMMddHHmmssfff",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var created)
            ? created.ToUniversalTime() : null;

    public static NoteMetadata Metadata(string notePath)
    {
        var metadataPath = notePath + ".meta.json";
        // The same default, with the current theme, serves both a note without metadata and one
        // whose metadata is damaged.
        NoteMetadata Fallback() => new() { ThemeId = NoteTheme.Current().Id };
        try
        {
            var metadata = ReadJson(metadataPath, Fallback);
            lock (damagedMetadata) damagedMetadata.Remove(metadataPath);
            return metadata;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            bool first;
            // Add returns true only the first time for a path, so logging and preserving a copy
            // happen once until a successful read clears the mark.
            lock (damagedMetadata) first = damagedMetadata.Add(metadataPath);
            if (first)
            {
                Program.LogError(ex);
                if (!Incognito && File.Exists(metadataPath))
                {
                    // A failed preservation copy is only logged; the note still opens with default
                    // metadata.
                    try { File.Copy(metadataPath, metadataPath + ".damaged-" + Guid.NewGuid().ToString("N")); }
                    catch (Exception copyEx) { Program.LogError(copyEx); }
                }
            }
            return Fallback();
        }
    }

    public static void CopyNotes(string source, string destination)
    {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        // Copying a folder onto itself, compared without case, does nothing.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(destination);
        if (!Directory.Exists(source)) return;
        // The same four suffixes as NoteFileSuffixes.
        var files = Directory.GetFiles(source).Where(file =>
            file.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".rtf.bak", StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".rtf.meta.json", StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".rtf.meta.json.bak", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Every conflict is checked before anything is copied, so a clash aborts with no partial
        // copy. Identical existing files are not conflicts.
        foreach (var file in files)
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            if (File.Exists(target) && !File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(target)))
                throw new IOException("目标目录已有同名文件，请选择其他目录：" + target);
        }
        foreach (var file in files)
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            // Existing targets are skipped, since the first pass proved they are identical. New
            // ones are copied to a temporary file and then moved in by Write.
            if (!File.Exists(target)) Write(target, temp => File.Copy(file, temp));
        }
    }
}

/// <summary>
/// Per-note state stored in "&lt;note&gt;.rtf.meta.json". Properties marked to ignore nulls are
/// left out of the JSON when unset.
/// </summary>
internal sealed class NoteMetadata
{
    public int ThemeId { get; set; }
    public Rectangle? Bounds { get; set; }
    public string? Monitor { get; set; }
    public int Dpi { get; set; }
    public bool? Pinned { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? CreatedOnMachine { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? SyncId { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? CreatedAtUtc { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? LocalHistoryKey { get; set; }
}
