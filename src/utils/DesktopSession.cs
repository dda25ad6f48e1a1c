/*
 * Saves the list of open note files as JSON under the storage root, and filters that list on read
 * so that only notes that can be reopened come back. Writes are skipped in incognito mode, while
 * Exiting or Restoring is set, and when the serialized list matches the last write. On read,
 * entries are normalized to absolute .rtf paths and de-duplicated case-insensitively. The list
 * then keeps only existing files directly inside the notes folder that CloudStore.CanShow accepts.
 * Errors are logged and returned as null instead of being thrown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelleTix.utils;

/// <summary>Local session snapshot: opening a user file must not change the notes it reopens next launch.</summary>
internal static class DesktopSession
{
    /// <summary>关闭期间不记录 Tab，避免覆盖下一次启动要恢复的快照。</summary>
    internal static bool Exiting;
    /// <summary>恢复启动方案时暂停记录 Tab 变化，避免还原过程残缺地覆盖下一次启动的快照。</summary>
    internal static bool Restoring;

    static string PathName => Path.Combine(Storage.Root, "open-notes.json");

    internal static List<string> Read()
    {
        var paths = ReadRecordedPaths();
        if (paths == null) return null;
        try
        {
            // Combining with "." and taking the full path normalizes a trailing separator, so
            // "C:\Notes\" compares equal to the "C:\Notes" that GetDirectoryName returns.
            var directory = Path.GetFullPath(Path.Combine(InitConfig.GetConfigValue("notesPath"), "."));
            return paths.Where(path => CanReopen(path, directory)).ToList();
        }
        catch (Exception e)
        {
            Program.LogError(e);
            return null;
        }
    }

    internal static List<string> ReadRecordedPaths()
    {
        // Null means there is nothing to restore, while an empty list means a snapshot recorded no
        // open notes.
        if (Storage.Incognito || (!File.Exists(PathName) && !File.Exists(PathName + ".bak"))) return null;
        try
        {
            return Storage.ReadJson(PathName, () => new List<string>(), true)
                .Select(NormalizeNotePath).Where(path => path != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception e)
        {
            Program.LogError(e);
            return null;
        }
    }

    static string NormalizeNotePath(string path)
    {
        if (string.IsNullOrEmpty(path) || !path.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase)) return null;
        // Relative paths are dropped, since they would resolve against the current directory.
        try { return Path.IsPathRooted(path) ? Path.GetFullPath(path) : null; }
        catch (Exception e) when (e is ArgumentException || e is IOException || e is NotSupportedException) { return null; }
    }

    internal static bool CanReopen(string path, string directory)
    {
        // Only files directly in the notes folder qualify; a note in a subfolder has a different
        // directory name.
        return string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(path) && CloudStore.CanShow(path);
    }

    internal static void RememberOpenPaths(IEnumerable<string> openPaths)
    {
        if (Storage.Incognito || Exiting || Restoring) return;
        try
        {
            var json = JsonConvert.SerializeObject(openPaths.ToList());
            // 内容未变且文件仍在时不重复写入。
            if (json == lastSaved && File.Exists(PathName)) return;
            Storage.WriteText(PathName, json);
            lastSaved = json;
        }
        catch (Exception e) { Program.LogError(e); }
    }

    /// <summary>
    /// The JSON last written by this process. It is null until the first write, so the first call
    /// always writes.
    /// </summary>
    static string lastSaved;
}
