using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace VelleTix.Windows.Runtime
{
    internal sealed class DesktopSettings
    {
        /// <summary>
        /// Per-user Run key; each value under it is a command the shell launches at sign-in.
        /// </summary>
        const string StartupKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Value name of an older startup entry; it is only ever deleted, never written with a
        /// command.
        /// </summary>
        const string LegacyStartupName = "小羊便签";
        readonly VelleTix.Windows.Notes.NoteWorkspace notes;
        readonly GlobalHotkeys hotkeys;
        readonly VelleTix.utils.CloudSync cloud;
        /// <summary>
        /// Re-applies window settings; it receives the taskbar-icon flag, the new one after saving
        /// and the old one on rollback.
        /// </summary>
        readonly Action<bool> applyWindows;
        readonly Action applyTransfer;

        internal DesktopSettings(VelleTix.Windows.Notes.NoteWorkspace notes,
            GlobalHotkeys hotkeys,
            VelleTix.utils.CloudSync cloud,
            Action<bool> applyWindows,
            Action applyTransfer)
        {
            this.notes = notes;
            this.hotkeys = hotkeys;
            this.cloud = cloud;
            this.applyWindows = applyWindows;
            this.applyTransfer = applyTransfer;
        }

        /// <summary>
        /// Returns null on success, or a message for the user when the save is refused or fails.
        /// Every key in changes is persisted except the three migrate flags, which only steer this
        /// call. Boolean values must parse with bool.Parse, or the FormatException lands in the
        /// rollback path.
        /// </summary>
        internal string Apply(Dictionary<string, string> changes)
        {
            // Capture everything the rollback needs before anything changes; the catch block
            // restores from these.
            var settingsBefore = VelleTix.utils.InitConfig.Snapshot();
            var oldHotkeys = GlobalHotkeys.Read();
            var oldNotes = notes.Repository.DirectoryPath;
            var oldTodos = VelleTix.utils.TodoStore.DirectoryPath;
            var oldIncognito = VelleTix.utils.Storage.Incognito;
            var oldShowTaskbarIcons = VelleTix.utils.InitConfig.ShowTaskbarIcons;
            bool relocated = false;
            bool privacyChanged = false;
            bool todosMove = false;
            bool hotkeysChanged = false;
            bool settingsSaved = false;
            bool directoryChangeStarted = false;
            // Set once the cloud switch succeeds; invoking it undoes SwitchNoteDirectory.
            Action rollBackCloud = null;
            // Previous Run values by name with their registry kind, filled just before each is
            // overwritten; an entry that did not exist is stored as (null, Unknown) so rollback
            // deletes it.
            var startupBefore = new Dictionary<string, (object Value,
                RegistryValueKind Kind)>(StringComparer.OrdinalIgnoreCase);
            // The using covers the whole try/catch/finally, so migration is disposed only after
            // RollBack and EndDirectoryChange have run.
            using (var migration = new StorageLocationMigration())
            try
            {
                var updated = new Dictionary<string, string>(changes);
                // Effective value of a setting: the pending change if present, else the stored
                // config.
                string Value(string key)
                {
                    return updated.TryGetValue(key, out var value)
                        ? value : VelleTix.utils.InitConfig.GetConfigValue(key);
                }
                // Appending "." and taking the full path normalizes the target, e.g. "D:\Notes\"
                // and "D:\Notes" both become "D:\Notes", so a trailing separator is not mistaken
                // for a move; relative paths resolve against the current directory.
                var notesTarget = Path.GetFullPath(Path.Combine(Value("notesPath"), "."));
                var imagesTarget = Path.GetFullPath(Path.Combine(
                    Value("imagesPath"), "."));
                var todosTarget = Path.GetFullPath(Path.Combine(Value("todosPath"), "."));
                var oldImages = Path.GetFullPath(Path.Combine(
                    VelleTix.utils.InitConfig.GetConfigValue("imagesPath"), "."));
                var privacyTarget = bool.Parse(Value("checkBox3"));
                var notesMove = !string.Equals(oldNotes, notesTarget,
                    StringComparison.OrdinalIgnoreCase);
                var imagesMove = !string.Equals(oldImages, imagesTarget,
                    StringComparison.OrdinalIgnoreCase);
                todosMove = !string.Equals(oldTodos, todosTarget,
                    StringComparison.OrdinalIgnoreCase);
                var migrateNotes = notesMove
                    && (!updated.TryGetValue("migrateNotesPath", out var noteMigration)
                        || bool.Parse(noteMigration));
                var migrateImages = imagesMove
                    && updated.TryGetValue("migrateImagesPath", out var imageMigration)
                    && bool.Parse(imageMigration);
                var migrateTodos = todosMove
                    && (!updated.TryGetValue("migrateTodosPath", out var todoMigration)
                        || bool.Parse(todoMigration));
                // Drop the migration flags so SetConfigValues does not store them.
                updated.Remove("migrateNotesPath");
                updated.Remove("migrateImagesPath");
                updated.Remove("migrateTodosPath");
                privacyChanged = privacyTarget != oldIncognito;
                if ((notesMove || todosMove || privacyChanged)
                    && cloud.IsCloudOperationActive)
                    return "云端操作正在进行，结束后可保存这项更改。";
                if (notesMove)
                {
                    // Once this succeeds, directoryChangeStarted makes the finally block call
                    // EndDirectoryChange on every later exit, including early returns and
                    // exceptions.
                    if (!cloud.TryBeginDirectoryChange())
                        return "云端操作正在进行，结束后可保存这项更改。";
                    directoryChangeStarted = true;
                    // Saved with the config and passed to ReadState for the new notes location.
                    updated["notesSyncOriginalDirectory"] =
                        VelleTix.utils.CloudStore.OriginalNotesDirectory;
                }
                // These run before the flushes and the config write; an exception here reaches the
                // catch with settingsSaved false and nothing recorded, so only migration.RollBack
                // has work to do.
                if (migrateNotes) StorageLocationMigration.ReadSource(oldNotes);
                if (migrateImages) StorageLocationMigration.ReadSource(oldImages);
                if (migrateTodos) StorageLocationMigration.ReadSource(oldTodos);
                if (((notesMove || privacyChanged) && !VelleTix.utils.CloudSync.FlushOpen())
                    || ((notesMove || todosMove || privacyChanged)
                        && !VelleTix.utils.TodoStore.TryFlush()))
                    return "有未保存的内容，请先处理保存失败再切换。";
                // Every moved target is checked for writability, even when its contents are not
                // migrated.
                if (notesMove) StorageLocationMigration.CheckWritableDirectory(notesTarget);
                if (imagesMove) StorageLocationMigration.CheckWritableDirectory(imagesTarget);
                if (todosMove) StorageLocationMigration.CheckWritableDirectory(todosTarget);
                // Prepared moves are carried out together by migration.Apply; Complete finishes
                // them on success and RollBack reverses them in the catch.
                if (migrateNotes)
                {
                    migration.Prepare(oldNotes, notesTarget, true);
                    migration.PrepareNoteSync(
                        oldNotes,
                        notesTarget,
                        VelleTix.utils.CloudStore.OriginalNotesDirectory);
                }
                if (migrateImages) migration.Prepare(oldImages, imagesTarget, false);
                if (migrateTodos) migration.PrepareTodos(oldTodos, todosTarget);
                migration.Apply();
                if (todosMove)
                    VelleTix.utils.TodoStore.ValidateStorageDirectory(todosTarget);
                // Cloud state for the new directory is read only when notes move and a user
                // session exists; otherwise SwitchNoteDirectory receives null.
                var syncTarget = notesMove && cloud.Session != null
                    ? VelleTix.utils.CloudStore.ReadState(
                        cloud.Session.UserId,
                        notesTarget,
                        updated["notesSyncOriginalDirectory"],
                        true)
                    : null;
                updated["notesPath"] = notesTarget;
                updated["imagesPath"] = imagesTarget;
                if (updated.ContainsKey("todosPath")) updated["todosPath"] = todosTarget;
                // The new hotkey set has the same keys as the current one, each resolved through
                // Value, so a partial change keeps the other bindings.
                var newHotkeys = oldHotkeys.Keys.ToDictionary(key => key, Value);
                // Set before hotkeys.Apply runs, so if applying throws, rollback restores the old
                // set.
                hotkeysChanged = newHotkeys.Any(pair => pair.Value
                    != oldHotkeys[pair.Key]);
                if (hotkeysChanged) hotkeys.Apply(newHotkeys);
                // Run entries are touched only when the change set carries checkBox1.
                if (updated.ContainsKey("checkBox1"))
                {
                    var enabled = bool.Parse(Value("checkBox1"));
                    var entries = StartupEntries(
                        VelleTix.utils.Storage.Root,
                        Environment.ProcessPath,
                        enabled);
                    using var run = Registry.CurrentUser.CreateSubKey(StartupKey);
                    foreach (var entry in entries)
                    {
                        // Read raw, without expanding environment names, so rollback can write an
                        // expandable string back exactly as it was, with its kind.
                        var value = run.GetValue(entry.Key, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // Recorded before each write, so a failure between entries still restores
                        // every value already changed; a null entry value deletes the registry
                        // value.
                        startupBefore.Add(entry.Key, (value,
                            value == null
                                ? RegistryValueKind.Unknown
                                : run.GetValueKind(entry.Key)));
                        SetStartupEntry(run, entry.Key, entry.Value, RegistryValueKind.String);
                    }
                }
                updated["pasteShortcutVersion"] = "3";
                VelleTix.utils.InitConfig.SetConfigValues(updated);
                // From here on, a failure must also restore the config snapshot and re-apply the
                // old runtime state.
                settingsSaved = true;
                if (notesMove) rollBackCloud = cloud.SwitchNoteDirectory(syncTarget);
                // Legacy local notes are migrated only when the resulting mode is not private and
                // notes moved or privacy changed.
                if ((privacyChanged || notesMove) && !privacyTarget)
                    VelleTix.utils.CloudStore.MigrateLegacyLocalNotes();
                if (privacyChanged) cloud.ApplyPrivacyMode();
                if (privacyChanged || todosMove)
                    VelleTix.utils.TodoStore.ReloadStorage();
                applyWindows.Invoke(VelleTix.utils.InitConfig.ShowTaskbarIcons);
                applyTransfer.Invoke();
                notes.UpdateDefaultTheme();
                // relocated is set before RelocateNotes, so a throw inside it still moves the
                // notes back on rollback.
                if (migrateNotes)
                {
                    relocated = true;
                    notes.RelocateNotes(oldNotes, notesTarget);
                }
                if (privacyChanged)
                {
                    // Open notes close without saving while Restoring is raised, and the finally
                    // lowers it even if closing throws; entering privacy then opens a new note,
                    // leaving it restores saved notes.
                    VelleTix.utils.DesktopSession.Restoring = true;
                    try { notes.CloseNotesWithoutSaving(); }
                    finally { VelleTix.utils.DesktopSession.Restoring = false; }
                    if (privacyTarget) notes.New(null);
                    else notes.Restore();
                }
                VelleTix.utils.Storage.NotifyNotesChanged();
                // Without migration, the notes at the old directory are parked instead of
                // relocated.
                if (notesMove && !migrateNotes) notes.ParkNotes(oldNotes);
                migration.Complete();
                return null;
            }
            catch (Exception ex)
            {
                try
                {
                    if (settingsSaved)
                    {
                        // Read where notes currently live before restoring the config, so
                        // relocation moves them back from their actual location to oldNotes.
                        var activeNotes = notes.Repository.DirectoryPath;
                        VelleTix.utils.InitConfig.Restore(settingsBefore);
                        if (rollBackCloud != null) rollBackCloud.Invoke();
                        if (privacyChanged) cloud.ApplyPrivacyMode();
                        if (privacyChanged || todosMove)
                            VelleTix.utils.TodoStore.ReloadStorage();
                        if (relocated) notes.RelocateNotes(activeNotes, oldNotes);
                        applyWindows.Invoke(oldShowTaskbarIcons);
                        notes.UpdateDefaultTheme();
                        applyTransfer.Invoke();
                    }
                    // Hotkeys and Run entries are restored whether or not the config was saved,
                    // since both change before SetConfigValues.
                    if (hotkeysChanged) hotkeys.Apply(oldHotkeys);
                    if (startupBefore.Count > 0)
                    {
                        using var run = Registry.CurrentUser.CreateSubKey(StartupKey);
                        // Each recorded value is written back with its original kind, or deleted
                        // if it did not exist.
                        foreach (var entry in startupBefore)
                            SetStartupEntry(run, entry.Key, entry.Value.Value,
                                entry.Value.Kind);
                    }
                }
                catch (Exception rollbackError)
                {
                    // A rollback failure is logged and ends the remaining rollback steps, but the
                    // original error is still reported below.
                    Program.LogError(rollbackError);
                }
                Program.LogError(ex);
                // The message is the original error text followed by whatever the migration
                // rollback returns.
                return ex.Message + migration.RollBack();
            }
            finally
            {
                // Releases the directory change taken above on success, refusal and failure alike.
                if (directoryChangeStarted) cloud.EndDirectoryChange();
            }
        }

        /// <summary>
        /// Maps each Run value name to its command, or to null meaning delete. Example: enabled
        /// with C:\App\app.exe maps the assembly name to "\"C:\App\app.exe\" --startup"; in a
        /// legacy profile the older name is also mapped to null so it is removed.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> StartupEntries(
            string dataRoot, string executablePath, bool enabled)
        {
            var assemblyName = typeof(DesktopSettings).Assembly.GetName().Name;
            var result = new Dictionary<string, string>
            {
                [assemblyName] = enabled ? StartupCommand(executablePath) : null
            };
            if (DesktopInstance.UsesLegacyProfile(dataRoot)) result.Add(LegacyStartupName, null);
            return result;
        }

        /// <summary>
        /// Repairs the assembly's Run entry at launch, only for a legacy profile with startup
        /// enabled. A manual launch of the packaged executable may create the Run key; otherwise
        /// the key must already exist.
        /// </summary>
        internal static void RefreshStartupCommand(bool manualLaunch)
        {
            if (!DesktopInstance.UsesLegacyProfile(VelleTix.utils.Storage.Root))
                return;
            var assembly = typeof(DesktopSettings).Assembly;
            var assemblyName = assembly.GetName().Name;
            var enabled = bool.TryParse(VelleTix.utils.InitConfig.GetConfigValue("checkBox1"),
                out var value) && value;
            if (!enabled) return;
            var packagedStartup = manualLaunch
                && NotesProcess.IsPackagedExecutable(Environment.ProcessPath);
            try
            {
                using var run = packagedStartup
                    ? Registry.CurrentUser.CreateSubKey(StartupKey)
                    : Registry.CurrentUser.OpenSubKey(StartupKey, true);
                if (run == null) return;
                var currentValue = run.GetValue(assemblyName, null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A non-string value under this name is left alone.
                if (currentValue != null && !(currentValue is string))
                    return;
                var currentCommand = (string)currentValue;
                var command = UpdatedStartupCommand(
                    currentCommand, Environment.ProcessPath, manualLaunch);
                if (command != null)
                    SetStartupEntry(run, assemblyName, command, RegistryValueKind.String);
                // Once the entry matches this executable's startup command, the older entry is
                // removed, and only on a manual launch of the packaged executable.
                if (packagedStartup && string.Equals(command ?? currentCommand,
                    StartupCommand(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase))
                    run.DeleteValue(LegacyStartupName, false);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                || ex is System.Security.SecurityException || ex is IOException
                || ex is BadImageFormatException || ex is ArgumentException)
            {
                // Registry, file and argument errors are logged and the launch continues; other
                // exceptions propagate.
                Program.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the command to write, or null to keep the current one. A bare quoted path to
        /// this executable gains the flag: "\"C:\A\app.exe\"" becomes "\"C:\A\app.exe\" --startup".
        /// Any other rewrite needs a manual launch of the packaged executable and a current value
        /// that differs from the wanted one.
        /// </summary>
        internal static string UpdatedStartupCommand(string current,
            string executablePath, bool manualLaunch)
        {
            var wanted = StartupCommand(executablePath);
            if (string.Equals(current, QuoteExecutable(executablePath),
                StringComparison.OrdinalIgnoreCase))
                return wanted;
            if (!manualLaunch
                || !NotesProcess.IsPackagedExecutable(executablePath)
                || string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                return null;
            // A missing or empty entry is created.
            if (string.IsNullOrEmpty(current)) return wanted;
            // Only a quoted path followed by nothing or by --startup is replaced; other formats
            // are kept.
            if (current[0] != '"') return null;
            var closing = current.IndexOf('"', 1);
            // closing is -1 when no second quote exists and 1 for an empty quoted path; both keep
            // the entry.
            if (closing <= 1) return null;
            var arguments = current.Substring(closing + 1).Trim();
            if (arguments.Length > 0
                && !string.Equals(arguments, "--startup", StringComparison.OrdinalIgnoreCase))
                return null;
            var path = current.Substring(1, closing - 1);
            if (!Path.IsPathRooted(path)) return null;
            // An existing target is replaced only if its version can be read and is not newer than
            // this build, so a newer install keeps its entry.
            if (File.Exists(path))
            {
                var version = NotesProcess.GetExecutableVersion(
                    path, NotesProcess.CurrentAssembly);
                return version != null && version <= NotesProcess.CurrentVersion
                    ? wanted : null;
            }
            // A target whose file is gone is replaced when its path is a packaged executable or
            // its file name is this assembly's name plus ".exe".
            var name = Path.GetFileName(path);
            return NotesProcess.IsPackagedExecutable(path)
                || string.Equals(name,
                    NotesProcess.CurrentAssembly + ".exe",
                    StringComparison.OrdinalIgnoreCase)
                ? wanted
                : null;
        }

        private static string QuoteExecutable(string path)
        {
            return "\"" + path + "\"";
        }

        private static string StartupCommand(string path)
        {
            return QuoteExecutable(path) + " --startup";
        }

        /// <summary>
        /// A null value deletes the entry, ignoring one that is absent; otherwise it is written
        /// with the given kind. Rollback passes kind Unknown only together with a null value.
        /// </summary>
        private static void SetStartupEntry(RegistryKey registry, string name,
            object value, RegistryValueKind kind)
        {
            if (value == null)
                registry.DeleteValue(name, false);
            else registry.SetValue(name, value, kind);
        }
    }
}
