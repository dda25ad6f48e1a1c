using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelleTix.utils;
using VelleTix.Windows.Notes;
using Microsoft.Win32;

namespace VelleTix.Windows.Runtime
{
    /// <summary>把设置窗口的现有保存策略接到 WPF 服务。</summary>
    internal sealed class DesktopSettings
    {
        private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string LegacyStartupName = "小羊便签";
        private readonly NoteWorkspace notes;
        private readonly GlobalHotkeys hotkeys;
        private readonly CloudSync cloud;
        private readonly Action<bool> applyWindows;
        private readonly Action applyTransfer;

        internal DesktopSettings(NoteWorkspace notes, GlobalHotkeys hotkeys, CloudSync cloud,
            Action<bool> applyWindows, Action applyTransfer)
        {
            this.notes = notes;
            this.hotkeys = hotkeys;
            this.cloud = cloud;
            this.applyWindows = applyWindows;
            this.applyTransfer = applyTransfer;
        }

        internal string Apply(Dictionary<string, string> changes)
        {
            Dictionary<string, string> beforeConfig = InitConfig.Snapshot();
            Dictionary<string, string> existingHotkeys = GlobalHotkeys.Read();
            string oldNotesPath = notes.Repository.DirectoryPath;
            string oldImagesPath = InitConfig.GetConfigValue("imagesPath");
            bool oldIncognito = Storage.Incognito;
            bool oldTaskbar = InitConfig.ShowTaskbarIcons;
            // Each flag records a step that has taken effect, so the catch block undoes only those
            // steps.
            bool relocateNotes = false;
            bool privacyChanged = false;
            bool hotkeysChanged = false;
            bool configChanged = false;
            // Holds each Run value's prior data and kind, where Unknown marks a value that did not
            // exist. The comparer matches the registry's case-insensitive value names.
            Dictionary<string, (object Value, RegistryValueKind Kind)> startupBackup =
                new Dictionary<string, (object, RegistryValueKind)>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var updated = new Dictionary<string, string>(changes);
                // Reads a key from the pending changes first and falls back to the saved
                // configuration, so settings left unchanged keep their stored values.
                string Setting(string key) { return updated.TryGetValue(key, out string value) ? value : InitConfig.GetConfigValue(key); }
                // Combining with "." and taking the full path normalises the folder, for example
                // D:\Notes\ becomes D:\Notes. A trailing separator alone therefore does not count
                // as a move.
                string newNotesPath = Path.GetFullPath(Path.Combine(Setting("notesPath"), "."));
                string newImagesPath = Path.GetFullPath(Path.Combine(Setting("imagesPath"), "."));
                // bool.Parse throws on anything other than true or false. That exception lands in
                // the catch and is returned as the message.
                bool newIncognito = bool.Parse(Setting("checkBox3"));

                relocateNotes = !string.Equals(oldNotesPath, newNotesPath, StringComparison.OrdinalIgnoreCase);
                privacyChanged = newIncognito != oldIncognito;
                if (relocateNotes || privacyChanged)
                {
                    if (cloud.IsCloudOperationActive)
                        return "云端操作正在进行，结束后可保存这项更改。";
                    if (!CloudSync.FlushOpen() || !TodoStore.TryFlush())
                        return "有未保存的内容，请先处理保存失败再切换。";
                }
                if (relocateNotes) Storage.CopyNotes(oldNotesPath, newNotesPath);
                if (!string.Equals(oldImagesPath, newImagesPath, StringComparison.OrdinalIgnoreCase))
                    Directory.CreateDirectory(newImagesPath);

                updated["notesPath"] = newNotesPath;
                updated["imagesPath"] = newImagesPath;

                // Builds the new hotkey map only from keys already stored, taking each value from
                // the changes or the current config. New keys in the changes are ignored.
                Dictionary<string, string> workingHotkeys = existingHotkeys.Keys.ToDictionary(
                    key => key, key => Setting(key));
                hotkeysChanged = workingHotkeys.Any(pair => pair.Value != existingHotkeys[pair.Key]);
                if (hotkeysChanged) hotkeys.Apply(workingHotkeys);

                // The Run key is touched only when the change set contains the startup checkbox,
                // so saving other settings leaves startup entries alone.
                if (updated.ContainsKey("checkBox1"))
                {
                    bool startup = bool.Parse(Setting("checkBox1"));
                    var entries = StartupEntries(Storage.Root, typeof(DesktopSettings).Assembly.Location, startup);

                    using (RegistryKey registry = Registry.CurrentUser.CreateSubKey(StartupKey))
                        foreach (KeyValuePair<string, string> entry in entries)
                        {
                            object previousValue = registry.GetValue(entry.Key, null,
                                RegistryValueOptions.DoNotExpandEnvironmentNames);
                            // Each prior value and kind is backed up before overwriting, so
                            // rollback can restore it exactly or delete a value that was absent.
                            startupBackup.Add(entry.Key, (previousValue,
                                previousValue == null ? RegistryValueKind.Unknown : registry.GetValueKind(entry.Key)));
                            SetStartupEntry(registry, entry.Key, entry.Value, RegistryValueKind.String);
                        }
                }

                updated["pasteShortcutVersion"] = "3";
                InitConfig.SetConfigValues(updated);
                // From here on the saved config differs from beforeConfig, so a later failure must
                // restore it and reapply its effects.
                configChanged = true;

                if (privacyChanged)
                {
                    cloud.ApplyPrivacyMode();
                    TodoStore.ResetForPrivacyChange();
                }
                // applyWindows gets the value read back after saving, not the raw requested
                // string.
                applyWindows(InitConfig.ShowTaskbarIcons);
                applyTransfer();
                notes.UpdateDefaultTheme();

                if (relocateNotes) notes.RelocateNotes(oldNotesPath, newNotesPath);
                if (privacyChanged)
                {
                    DesktopSession.Restoring = true;
                    // Restoring is cleared in finally, so the flag cannot stay set if closing
                    // throws.
                    try { notes.CloseNotesWithoutSaving(); }
                    finally { DesktopSession.Restoring = false; }
                    // Entering incognito opens one new note, and leaving it restores the saved
                    // notes.
                    if (newIncognito) notes.New(null); else notes.Restore();
                }
                Storage.NotifyNotesChanged();
                return null;
            }
            catch (Exception error)
            {
                // Rollback runs in its own try, so a second failure is only logged and the
                // original error message is still returned.
                try
                {
                    if (configChanged)
                    {
                        // The workspace path is read before restoring config, because
                        // RelocateNotes may or may not have moved it before the failure.
                        string failedNotesPath = notes.Repository.DirectoryPath;
                        InitConfig.Restore(beforeConfig);
                        if (privacyChanged)
                        {
                            cloud.ApplyPrivacyMode();
                            TodoStore.ResetForPrivacyChange();
                        }
                        if (relocateNotes) notes.RelocateNotes(failedNotesPath, oldNotesPath);
                        applyWindows(oldTaskbar);
                        notes.UpdateDefaultTheme();
                        applyTransfer();
                    }
                    if (hotkeysChanged) hotkeys.Apply(existingHotkeys);
                    if (startupBackup.Count > 0)
                    {
                        using (RegistryKey registry = Registry.CurrentUser.CreateSubKey(StartupKey))
                            foreach (KeyValuePair<string, (object Value, RegistryValueKind Kind)> entry in startupBackup)
                                SetStartupEntry(registry, entry.Key, entry.Value.Value, entry.Value.Kind);
                    }
                }
                catch (Exception rollbackError) { Program.LogError(rollbackError); }
                Program.LogError(error);
                return error.Message;
            }
        }

        /// <summary>
        /// Maps Run value names to data. The assembly name maps to the quoted executable path when
        /// enabled, or to null for removal. Under the legacy profile, the old startup name is also
        /// mapped to null, so enabling with a legacy data root yields one value set and one
        /// deleted.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> StartupEntries(string dataRoot,
            string executablePath, bool enabled)
        {
            var entries = new Dictionary<string, string>();
            string currentName = typeof(DesktopSettings).Assembly.GetName().Name;
            entries[currentName] = enabled ? $"\"{executablePath}\"" : null;
            if (DesktopInstance.UsesLegacyProfile(dataRoot)) entries.Add(LegacyStartupName, null);
            return entries;
        }

        private static void SetStartupEntry(RegistryKey registry, string name, object value,
            RegistryValueKind kind)
        {
            // With throwOnMissingValue false, deleting an absent value does nothing; rollback
            // relies on this for values that never existed.
            if (value == null) { registry.DeleteValue(name, false); return; }
            registry.SetValue(name, value, kind);
        }
    }
}
