/*
 * Keeps application settings as string key/value pairs, loaded from config.txt under the storage
 * root, with a fallback value for each known key that is missing or blank. InitSettings loads the
 * file before anything is read, recovers notesPath from the .bak copy when the main file is
 * unusable, and converts the old emphasis setting. Reads go through GetConfigValue against the
 * in-memory map. Each change builds a new dictionary, writes it with Storage.Write, and swaps it
 * in only after the write returns, so a failed save leaves the map as it was. Snapshot and Restore
 * let a settings form roll back.
 */
using VelleTix.Windows.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace VelleTix.utils;

internal class InitConfig
{
    /// <summary>
    /// Both paths are fixed at type initialization, so Storage.Root must be settled before any
    /// InitConfig member is first used.
    /// </summary>
    static string appDataPath = Storage.Root;
    static string noteConfig = Path.Combine(appDataPath, "config.txt");
    internal const string FileTransferBackgroundReceiveKey = "fileTransferBackgroundReceive";
    internal const string LatestNoteHotkeyKey = "latestNoteKey";
    internal const string ReminderPopupKey = "reminderPopup";
    internal const string NoteEdgeDockKey = "noteEdgeDock";
    internal const string TodoEdgeDockKey = "todoEdgeDock";
    internal const string TodoDirectoryKey = "todosPath";
    internal const string EditorListStyleKey = "editorListStyle";
    internal const string EditorEmphasisKey = "editorEmphasis";
    internal const string EditorEmphasisColorKey = "editorEmphasisColor";
    internal const string EditorFontSizeKey = "editorFontSize";
    internal const string EditorFontColorKey = "editorFontColor";
    internal const int DefaultEditorFontSize = 14;
    internal static readonly string DefaultEditorFontSizeValue =
        DefaultEditorFontSize.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Suggested latest-note hotkey when none is stored. GetConfigValue returns None instead if
    /// another hotkey already uses N.
    /// </summary>
    const Keys DefaultLatestNoteKey = Keys.N;

    /// <summary>什么时候显示提醒弹窗（而不是提示音）。</summary>
    internal static bool UsesReminderPopup(string popup, bool soundEnabled)
    {
        // The popup is chosen when sound is off, or when the stored value is not a bool or is
        // true. Only an explicit "False" with sound on selects sound. For example, (null, true)
        // gives the popup.
        return !soundEnabled || !bool.TryParse(popup, out var enabled) || enabled;
    }

    /// <summary>
    /// Replaced wholesale rather than mutated, by InitSettings, SetConfigValues and Restore.
    /// </summary>
    static Dictionary<string, string> configMap = new Dictionary<string, string>(); // 提供对键和值的快速查询
    internal static string DefaultTodoDirectory => Path.Combine(appDataPath, "todos");

    /// <summary>便签窗口的贴边隐藏开关，默认打开。</summary>
    internal static bool NoteEdgeDockEnabled => IsEdgeDockEnabled(GetConfigValue(NoteEdgeDockKey));
    /// <summary>待办和便签是两个窗口。共用一个开关会让关掉便签的贴边时，待办被静默改写。</summary>
    internal static bool TodoEdgeDockEnabled => IsEdgeDockEnabled(GetConfigValue(TodoEdgeDockKey));
    /// <summary>
    /// Anything other than a parseable false, including null or "abc", counts as enabled.
    /// </summary>
    internal static bool IsEdgeDockEnabled(string value) => !bool.TryParse(value, out var enabled) || enabled;

    public static void InitSettings()
    {
        // May throw InvalidDataException from recovery, in which case the previous map is kept.
        configMap = LoadOrRecoverConfig();
        if (!configMap.TryGetValue(TodoDirectoryKey, out var directory) || string.IsNullOrWhiteSpace(directory))
            StorageLocationMigration.InitializeTodoDirectory(appDataPath, DefaultTodoDirectory);
        // Older builds stored the emphasis effect and its colour separately.
        if (configMap.TryGetValue(EditorEmphasisKey, out var effect))
        {
            // "color" or "both" keeps an existing colour or sets "red"; any other effect sets
            // "theme". The old key is then dropped. These edits stay in memory until the next
            // save.
            if (effect != "color" && effect != "both") configMap[EditorEmphasisColorKey] = "theme";
            else if (!configMap.TryGetValue(EditorEmphasisColorKey, out var color) || string.IsNullOrWhiteSpace(color)) configMap[EditorEmphasisColorKey] = "red";
            configMap.Remove(EditorEmphasisKey);
        }
    }

    internal static Dictionary<string, string> DefaultValues()
    {
        // Full default set. It is used to write a brand-new file, and by ReadConfig to recognise a
        // file as settings.
        var values = new Dictionary<string, string>
        {
            {"checkBox1", "True"},
            {"checkBox2", "False"},
            {"checkBox3", "False"},
            {"showInTaskbar", "True"},
            // Off by default: files stay in the inbox until the recipient chooses a real destination.
            {FileTransferBackgroundReceiveKey, bool.FalseString},
            {"shortcutKey", "F1"},
            {"notesPath", Path.Combine(appDataPath, "notes")},
            {"imagesPath", Path.Combine(appDataPath, "images")},
            {"theme", "0"},
            {"remindMode", "0"},
            {"recallKey", "F2"},
            {"previousImageKey", "Left"},
            {"nextImageKey", "Right"},
            {LatestNoteHotkeyKey, Keys.N.ToString()},
            // Version 2 stored F3/F4 as image keys; those are read as Left/Right.
            {"pasteShortcutVersion", "3"},
            {ReminderPopupKey, bool.TrueString},
            {NoteEdgeDockKey, bool.TrueString},
            {TodoEdgeDockKey, bool.TrueString},
            {TodoDirectoryKey, DefaultTodoDirectory},
            {EditorListStyleKey, "bullet"},
            {EditorEmphasisColorKey, "theme"},
            {EditorFontSizeKey, DefaultEditorFontSizeValue},
            {EditorFontColorKey, "theme"},
        };
        return values;
    }

    /// <summary>
    /// The taskbar icon is shown unless the value parses as false.
    /// </summary>
    internal static bool ShowTaskbarIcons => !bool.TryParse(GetConfigValue("showInTaskbar"), out bool status) || status;

    /// <summary>
    /// The opposite rule from ShowTaskbarIcons: only an explicit true enables background receive.
    /// </summary>
    internal static bool FileTransferBackgroundReceive =>
        bool.TryParse(GetConfigValue(FileTransferBackgroundReceiveKey), out var enabled) && enabled;

    /// <summary>
    /// The cases, in order: a main file with notesPath is used. A readable main file is kept when
    /// the backup lacks notesPath. With neither file present, defaults are written. With no backup
    /// notesPath, an exception is thrown and nothing is written. Otherwise the damaged bytes are
    /// copied aside and the settings are rebuilt.
    /// </summary>
    static Dictionary<string, string> LoadOrRecoverConfig()
    {
        var (values, primaryBytes) = ReadConfig(noteConfig);
        // notesPath locates existing notes, so a file without it counts as incomplete.
        if (values?.ContainsKey("notesPath") == true) return values;
        var (backupValues, backupBytes) = ReadConfig(noteConfig + ".bak");
        if (values != null && backupValues?.ContainsKey("notesPath") != true) return values;
        // Neither file exists: start from defaults and let the todo directory be initialized separately.
        if (primaryBytes == null && backupBytes == null)
        {
            var fresh = DefaultValues(); fresh.Remove(TodoDirectoryKey); SaveMap(fresh); return fresh;
        }
        if (backupValues == null || !backupValues.ContainsKey("notesPath"))
            throw new InvalidDataException("无法读取便签配置，未找到包含原保存位置的有效备份。现有文件已保留。请检查 " + appDataPath);
        // Keep the unreadable data for inspection, then restore only the setting that affects existing notes.
        if (primaryBytes != null)
            Storage.Write(noteConfig + ".damaged-" + Guid.NewGuid().ToString("N"), temp => File.WriteAllBytes(temp, primaryBytes));
        if (values != null)
        {
            // Keep the readable companion settings and change only the storage root.
            values["notesPath"] = backupValues["notesPath"];
            if (!values.TryGetValue(TodoDirectoryKey, out var todos) || string.IsNullOrWhiteSpace(todos))
                if (backupValues.TryGetValue(TodoDirectoryKey, out var backupTodos) && !string.IsNullOrWhiteSpace(backupTodos))
                    values[TodoDirectoryKey] = backupTodos;
            SaveMap(values, false);
            return values;
        }
        // The main file is missing or unparsable, so the backup bytes are copied back verbatim and
        // its values are used.
        Storage.Write(noteConfig, temp => File.WriteAllBytes(temp, backupBytes), false);
        return backupValues;
    }

    static (Dictionary<string, string> Values, byte[] Bytes) ReadConfig(string path)
    {
        byte[] bytes;
        // Only a missing file or folder counts as absent. Other I/O errors reach the caller.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { return (null, null); }
        var values = new Dictionary<string, string>();
        try
        {
            // The strict decoder throws DecoderFallbackException, an ArgumentException, on invalid
            // UTF-8. The catch below then reports the file as unreadable.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true));
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                // A NUL character marks the whole file as unreadable.
                if (line.IndexOf('\0') >= 0) return (null, bytes);
                var equal = line.IndexOf('=');
                // Lines without "=" or with nothing before it are skipped. Only the first "="
                // splits, so values may contain "=", and a later duplicate key overwrites an
                // earlier one.
                if (equal <= 0) continue;
                var key = line.Substring(0, equal).Trim();
                if (key.Length != 0) values[key] = line.Substring(equal + 1).Trim();
            }
            // Called only to validate: a malformed notesPath throws here, and the file is treated
            // as unreadable.
            if (values.TryGetValue("notesPath", out var notesPath)) Path.GetFullPath(notesPath);
        }
        catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
        {
            return (null, bytes);
        }
        // A file sharing no key with the defaults is not treated as settings; one holding only
        // "foo=1" returns null values.
        return DefaultValues().Keys.Any(values.ContainsKey) ? (values, bytes) : (null, bytes);
    }
    public static string GetConfigValue(string key)
    {
        // A blank stored value falls through to the defaults below, the same as a missing one.
        if (configMap.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            // With pasteShortcutVersion 2, stored F3/F4 image keys read as Left/Right. The stored
            // values are not rewritten.
            if (configMap.TryGetValue("pasteShortcutVersion", out var version) && version == "2")
            {
                if (key == "previousImageKey" && string.Equals(value, "F3", StringComparison.OrdinalIgnoreCase)) return "Left";
                if (key == "nextImageKey" && string.Equals(value, "F4", StringComparison.OrdinalIgnoreCase)) return "Right";
            }
            return value;
        }
        switch (key)
        {
            case "notesPath": return Path.Combine(appDataPath, "notes");
            case "imagesPath": return Path.Combine(appDataPath, "images");
            case "shortcutKey": return "F1";
            case "recallKey": return "F2";
            case "previousImageKey": return "Left";
            case "nextImageKey": return "Right";
            case LatestNoteHotkeyKey:
                // Without a stored value, default to N only when no other hotkey already uses it.
                foreach (var other in new[] { "shortcutKey", "recallKey", "previousImageKey", "nextImageKey" })
                    if (Enum.TryParse(GetConfigValue(other), true, out Keys otherKey) && otherKey == Keys.N) return Keys.None.ToString();
                return DefaultLatestNoteKey.ToString();
            case "checkBox1"://开机自启
            case "checkBox2"://隐藏前台
            case "checkBox3"://每周提醒
                return "False";
            case "theme"://0-默认、1-暗黑
                return "0";
            case "showInTaskbar":
                return "True";
            case "remindMode":
                return "0";
            case TodoDirectoryKey:
                return appDataPath;
            case NoteEdgeDockKey:
            case TodoEdgeDockKey:
            case ReminderPopupKey:
                return bool.TrueString;
            case EditorListStyleKey:
                return "bullet";
            case EditorEmphasisColorKey:
                return "theme";
            case EditorFontSizeKey:
                return DefaultEditorFontSizeValue;
            case EditorFontColorKey:
                return "theme";
            // Unknown keys return null.
            default:
                return null;
        }
    }

    public static void SetConfigValue(string key, string value)
    {
        SetConfigValues(new Dictionary<string, string> { [key] = value });
    }
    public static void SetConfigValues(Dictionary<string, string> values)
    {
        // Copying first means a throwing SaveMap leaves configMap untouched.
        var next = new Dictionary<string, string>(configMap);
        foreach (var item in values) next[item.Key] = item.Value;
        SaveMap(next); configMap = next;
    }

    internal static Dictionary<string, string> Snapshot()
    {
        return new Dictionary<string, string>(configMap);
    }

    /// <summary>
    /// Writes one key=value line per entry. The reader trims both sides, so leading or trailing
    /// spaces in values do not survive a reload.
    /// </summary>
    static void SaveMap(Dictionary<string, string> values, bool keepBackup = true)
    {
        Storage.Write(noteConfig, temp =>
        {
            using StreamWriter writer = new StreamWriter(temp);
            foreach (var item in values) writer.WriteLine(item.Key + "=" + item.Value);
        }, keepBackup);
    }

    /// <summary>Makes the built-in folder both active and durable as a backup candidate. Custom paths stay manual.</summary>
    internal static void CommitDefaultTodoDirectory(string directory)
    {
        // Saving first means the copy below contains the new directory.
        SetConfigValue(TodoDirectoryKey, directory);
        try { Storage.Write(noteConfig + ".bak", temp => File.Copy(noteConfig, temp), false); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException) { Program.LogError(e); }
    }

    /// <summary>Restores an exact in-memory settings snapshot after the settings form has cancelled.</summary>
    internal static void Restore(Dictionary<string, string> snapshot)
    {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        // When the counts agree and every snapshot entry matches, nothing is written.
        var unchanged = configMap.Count == snapshot.Count;
        foreach (var item in snapshot)
            if (!configMap.TryGetValue(item.Key, out var current) || current != item.Value) unchanged = false;
        if (unchanged) return;
        // Copied so that later edits to the caller's snapshot cannot alter the live map.
        var next = new Dictionary<string, string>(snapshot);
        SaveMap(next);
        configMap = next;
    }
}
