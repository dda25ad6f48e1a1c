/*
 * Applies an update to the installed program through a separate worker process that runs from a
 * per-session staging folder under local app data. The installed process calls
 * CreateStagingDirectory, fills its "payload" subfolder, then calls Start, which copies the worker
 * files, launches that copy and pairs with it through named "ready" and "proceed" events. The
 * worker, entered through TryRun, waits for the parent to exit and swaps the payload into the
 * install folder through a transaction folder that keeps backups. It then launches the new version
 * with a trial argument and waits for ConfirmStartup in that process to answer, restoring the
 * backups if no answer comes. The install location comes from the per-user uninstall registry key,
 * and paths are checked as plain folders or files with no reparse point before use.
 */
using VelleTix.Windows.Presentation;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;

namespace VelleTix.Windows.Runtime
{
    internal static class InstalledUpdate
    {
        /// <summary>
        /// Its InstallLocation value locates the install, and its DisplayVersion is rewritten after
        /// a confirmed update.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelleTix";
        /// <summary>
        /// Must be the first argument for TryRun to act as worker, followed by the parent's process
        /// id and its UTC start ticks.
        /// </summary>
        private const string WorkerArgument = "--apply-installed-update";
        /// <summary>
        /// Passed with a 32-digit GUID to the newly installed executable, and parsed back by
        /// TrialId.
        /// </summary>
        private const string TrialArgument = "--confirm-installed-update";
        internal const string ExecutableName = "VelleTix.exe";
        /// <summary>
        /// Copied from the install folder into "&lt;staging&gt;\worker" so the worker runs from
        /// files that ReplacePayload does not overwrite.
        /// </summary>
        internal static readonly string[] WorkerFiles = new[] { "VelleTix.exe", "VelleTix.WpfPreview.dll", "VelleTix.WpfPreview.runtimeconfig.json", "VelleTix.WpfPreview.deps.json", "LiteNetLib.dll", "Newtonsoft.Json.dll" };
        /// <summary>
        /// Bounds the wait for "ready" in Start, for "proceed" in TryRun and for "accepted" in
        /// ConfirmStartup.
        /// </summary>
        private static TimeSpan HandshakeTimeout { get { return TimeSpan.FromSeconds(6); } }

        private static String LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        private static String StagingRoot { get { return Path.Combine(LocalAppData, "VelleTix", "UpdateStaging"); } }
        /// <summary>
        /// True only when the registered install resolves to this process's own executable; file
        /// errors during the lookup yield false instead of propagating.
        /// </summary>
        internal static Boolean IsInstalled
        {
            get
            {
                try
                {
                    String executable = GetInstalledExecutable();
                    return executable != null && SamePath(executable, Environment.ProcessPath);
                }
                catch (Exception error) when (IsFileError(error)) { return false; }
            }
        }

        /// <summary>
        /// Returns a new empty session folder named by a 32-digit GUID, first pruning stale
        /// sessions: folders more than a day old and with no "backup" subfolder are discarded.
        /// </summary>
        internal static String CreateStagingDirectory()
        {
            EnsureDirectory(LocalAppData);
            EnsureDirectory(Path.GetDirectoryName(StagingRoot), true);
            EnsureDirectory(StagingRoot, true);
            foreach (String directory in Directory.EnumerateDirectories(StagingRoot))
                if (IsStagingDirectory(directory) && !Directory.Exists(Path.Combine(directory, "backup"))
                    && Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-1))
                    DiscardStagingDirectory(directory);
            String result = Path.Combine(StagingRoot, Guid.NewGuid().ToString("N"));
            EnsureDirectory(result, true);
            // FileMode.CreateNew throws if the marker already exists; ValidateStagingDirectory
            // requires it, and DiscardStagingDirectory deletes it last.
            using (new FileStream(Path.Combine(result, "session"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            return result;
        }

        /// <summary>
        /// Does nothing for null or empty input, for folders outside the staging root, for missing
        /// folders or for folders holding a "backup" subfolder; file errors are logged rather than
        /// thrown.
        /// </summary>
        internal static void DiscardStagingDirectory(String stagingDirectory)
        {
            if (String.IsNullOrEmpty(stagingDirectory)) return;
            try
            {
                if (!IsStagingDirectory(stagingDirectory) || !Directory.Exists(stagingDirectory)
                    || Directory.Exists(Path.Combine(stagingDirectory, "backup"))) return;
                ValidateStagingDirectory(stagingDirectory);
                DeleteStageChild(stagingDirectory, "payload");
                DeleteStageChild(stagingDirectory, "worker");
                // After payload and worker are gone, the folder is removed only when a single
                // entry remains, which is expected to be the session marker.
                String[] entries = Directory.GetFileSystemEntries(stagingDirectory);
                if (entries.Length == 1)
                {
                    File.Delete(Path.Combine(stagingDirectory, "session"));
                    Directory.Delete(stagingDirectory);
                }
            }
            catch (Exception error) when (IsFileError(error)) { Program.LogError(error); }
        }

        /// <summary>
        /// Returns false without touching anything when this process is not the registered install;
        /// invalid staging or payload throws IOException instead.
        /// </summary>
        internal static Boolean Start(String stagingDirectory)
        {
            String installed = GetInstalledExecutable();
            if (installed == null || !SamePath(installed, Environment.ProcessPath)) return false;
            ValidateStagingDirectory(stagingDirectory);
            ValidatePayload(Path.Combine(stagingDirectory, "payload"), installed);
            String workerDirectory = Path.Combine(stagingDirectory, "worker");
            EnsureDirectory(workerDirectory, true);
            // File.Copy without overwrite throws if the worker folder already holds these files,
            // so each session can start a worker only once.
            foreach (String file in WorkerFiles) File.Copy(Path.Combine(Path.GetDirectoryName(installed), file), Path.Combine(workerDirectory, file));
            // Both events are created before the worker launches so its OpenExisting calls find
            // them; their names come from the staging folder's GUID.
            using (Process parent = Process.GetCurrentProcess())
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(stagingDirectory, "ready")))
            using (EventWaitHandle proceed = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(stagingDirectory, "proceed")))
            {
                // The start time travels with the id so the worker can tell this process apart
                // from a later one that reuses the same id.
                ProcessStartInfo start = new ProcessStartInfo(
                    Path.Combine(workerDirectory, ExecutableName),
                    String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", WorkerArgument, parent.Id, parent.StartTime.ToUniversalTime().Ticks))
                {
                    WorkingDirectory = workerDirectory,
                    UseShellExecute = false
                };
                // True only if the worker started, signaled "ready" within six seconds, is still
                // running and "proceed" was set; the worker then waits up to 30 seconds for this
                // process to exit.
                using (Process worker = Process.Start(start))
                    return worker != null && ready.WaitOne(HandshakeTimeout) && !worker.HasExited && proceed.Set();
            }
        }

        /// <summary>
        /// Returns false when the arguments are not the worker form, so normal startup continues;
        /// otherwise returns true, with exitCode 1 unless the whole update is confirmed and 0 is
        /// set.
        /// </summary>
        internal static Boolean TryRun(String[] args, out Int32 exitCode)
        {
            exitCode = 0;
            if (args.Length == 0 || !String.Equals(args[0], WorkerArgument, StringComparison.Ordinal)) return false;
            exitCode = 1;
            // NumberStyles.None rejects signs, spaces and separators, so only bare digits parse.
            if (args.Length != 3 || !Int32.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out Int32 parentId)
                || !Int64.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out Int64 parentStarted)) return true;
            String executable = Environment.ProcessPath;
            String staging = Path.GetDirectoryName(Path.GetDirectoryName(executable));
            String installed = null;
            String destination = null;
            // acknowledged marks that the parent was told to proceed and may already be gone, so
            // later failures are shown to the user; mutated marks that install files may have
            // changed.
            Boolean acknowledged = false, mutated = false;
            List<String> addedFiles;
            try
            {
                ValidateStagingDirectory(staging);
                EnsureDirectory(Path.Combine(staging, "worker"));
                // The worker must run from "<staging>\worker\VelleTix.exe". The staging folder is
                // derived as the grandparent of the executable.
                if (!SamePath(executable, Path.Combine(staging, "worker", ExecutableName))) return true;
                installed = GetInstalledExecutable();
                if (installed == null) return true;
                // OpenExisting throws WaitHandleCannotBeOpenedException if the parent's events no
                // longer exist; the catch below logs it.
                using (EventWaitHandle ready = EventWaitHandle.OpenExisting(EventName(staging, "ready")))
                using (EventWaitHandle proceed = EventWaitHandle.OpenExisting(EventName(staging, "proceed")))
                using (Process parent = Process.GetProcessById(parentId))
                {
                    String parentPath;
                    // A different start time means the id now belongs to another process; the
                    // parent must also report the same version as this worker and run from the
                    // installed path.
                    if (parent.StartTime.ToUniversalTime().Ticks != parentStarted
                        || NotesProcess.GetVersion(parent, NotesProcess.CurrentAssembly, out parentPath) != NotesProcess.CurrentVersion
                        || !SamePath(parentPath, installed)) return true;
                    ValidatePayload(Path.Combine(staging, "payload"), installed);
                    // Signaling "ready" only after the payload check means a bad payload makes
                    // Start return false while the parent still runs.
                    ready.Set();
                    if (!proceed.WaitOne(HandshakeTimeout)) return true;
                    acknowledged = true;
                    if (!parent.WaitForExit(30000)) throw new IOException("正在运行的小羊便签还未退出，请稍后重试。");
                }
                destination = Path.GetDirectoryName(installed);
                // Before any file changes, the lease must be primary and the registry must still
                // point at the same executable; mutated is set just before ReplacePayload.
                using (DesktopInstance lease = new DesktopInstance(System.Windows.Threading.Dispatcher.CurrentDispatcher, false))
                {
                    if (!lease.IsPrimary) throw new IOException("小羊便签已重新打开，请在当前窗口重新升级。");
                    if (!SamePath(installed, GetInstalledExecutable())) throw new IOException("安装位置已变更，请从当前安装位置打开小羊便签后重试。");
                    mutated = true;
                    addedFiles = ReplacePayload(staging, destination);
                }
                // The new version gets 60 seconds to signal through ConfirmStartup before the
                // backups are put back.
                ConfirmOrRestore(staging, destination, addedFiles, TimeSpan.FromSeconds(60), DesktopInstance.MachineInstanceName, DesktopInstance.DefaultProfile);
                RefreshInstalledVersion(installed);
                exitCode = 0;
            }
            catch (Exception error) when (IsFileError(error) || error is InvalidOperationException || error is Win32Exception || error is WaitHandleCannotBeOpenedException)
            {
                Program.LogError(error);
                // Before acknowledgement the parent is still running and has its own result from
                // Start, so only the log records the error.
                if (acknowledged)
                {
                    // A backup folder that survives means RestorePayload could not put every file
                    // back, since it deletes the transaction only on full success.
                    String recovery = destination == null ? null : Path.Combine(TransactionDirectory(staging, destination), "backup");
                    Boolean recoveryLeft = recovery != null && Directory.Exists(recovery);
                    String message = recoveryLeft
                        ? "部分程序文件未能恢复。请保留备份目录并从官网重新安装。\n" + recovery
                        : (error is IOException ? error.Message : "请重新打开小羊便签后重试。");
                    DesktopDialog.Show("在线升级未完成", message, null);
                    // The installed program is relaunched only if files were touched and nothing
                    // was left unrestored.
                    if (mutated && !recoveryLeft)
                        try { StartInstalled(installed); }
                        catch (Exception restartError) when (IsFileError(restartError) || restartError is Win32Exception) { Program.LogError(restartError); }
                }
            }
            finally
            {
                // The payload is removed once the parent has been released, whether or not the
                // update succeeded; the worker folder stays because this process runs from it.
                if (acknowledged)
                    try { DeleteStageChild(staging, "payload"); }
                    catch (Exception error) when (IsFileError(error)) { Program.LogError(error); }
            }
            return true;
        }

        /// <summary>
        /// On a failed trial start the files are restored only if this worker can take the primary
        /// lease, and the failure is rethrown as IOException; on success the transaction folder and
        /// its backups are deleted.
        /// </summary>
        private static void ConfirmOrRestore(String staging, String destination, List<String> addedFiles, TimeSpan timeout, String machineName, String legacyDefaultRoot)
        {
            try { StartAndConfirmInstalled(Path.Combine(destination, ExecutableName), timeout); }
            catch (Exception error) when (IsFileError(error) || error is Win32Exception || error is InvalidOperationException)
            {
                using (DesktopInstance lease = new DesktopInstance(System.Windows.Threading.Dispatcher.CurrentDispatcher, false, machineName, legacyDefaultRoot))
                    if (lease.IsPrimary) RestorePayload(staging, destination, addedFiles);
                throw new IOException("升级后的程序未能启动，请稍后重试。", error);
            }
            DeleteTransaction(staging, destination);
        }

        private static String TransactionDirectory(String stagingDirectory, String installDirectory)
        {
            // Keeps incoming and backup copies inside the install directory, on the same volume,
            // so Replace and Move act there. Example: staging folder "…\UpdateStaging\ab12…" gives
            // "<install>\.velletix-update-ab12…".
            return Path.Combine(installDirectory, ".velletix-update-" + Path.GetFileName(stagingDirectory));
        }

        /// <summary>
        /// Copies all payload files into "incoming" first, so a missing payload file fails before
        /// any install file changes. It then swaps each into place, File.Replace moving the old
        /// copy into "backup" and File.Move placing files that did not exist. It returns the names
        /// it added.
        /// </summary>
        private static List<String> ReplacePayload(String stagingDirectory, String installDirectory)
        {
            String source = Path.Combine(stagingDirectory, "payload");
            String transaction = TransactionDirectory(stagingDirectory, installDirectory);
            String incoming = Path.Combine(transaction, "incoming");
            String backup = Path.Combine(transaction, "backup");
            String installed = Path.Combine(installDirectory, ExecutableName);
            EnsureDirectory(installDirectory);
            ValidatePayload(source, installed);
            // A folder with a package file's name aborts, and existing files must not be reparse
            // points.
            foreach (String name in InstalledUpdatePackage.Files)
            {
                String path = Path.Combine(installDirectory, name);
                if (Directory.Exists(path)) throw new IOException("安装目录存在同名文件夹，请重新安装后重试。");
                if (File.Exists(path)) EnsureFile(path);
            }
            // A leftover transaction folder aborts the run instead of overwriting backups from an
            // earlier attempt.
            if (Directory.Exists(transaction) || File.Exists(transaction)) throw new IOException("安装目录已存在本次升级的暂存文件，请稍后重试。");
            EnsureDirectory(transaction, true);
            List<String> added = new List<String>();
            try
            {
                EnsureDirectory(incoming, true);
                foreach (String file in InstalledUpdatePackage.Files)
                    File.Copy(Path.Combine(source, file), Path.Combine(incoming, file));
                EnsureDirectory(backup, true);
                foreach (String file in InstalledUpdatePackage.Files)
                {
                    String temporary = Path.Combine(incoming, file);
                    String destination = Path.Combine(installDirectory, file);
                    if (File.Exists(destination)) File.Replace(temporary, destination, Path.Combine(backup, file));
                    else { File.Move(temporary, destination); added.Add(file); }
                }
            }
            catch (Exception error) when (IsFileError(error))
            {
                // Rolls back whatever was swapped so far: backups go back and files added in this
                // run are deleted.
                RestorePayload(stagingDirectory, installDirectory, added);
                throw new IOException("升级程序文件时出错，请确认程序目录可写后重试。", error);
            }
            return added;
        }

        /// <summary>
        /// Walks the package files in reverse order. A file with a backup is put back, a file
        /// listed in addedFiles without a backup is deleted, and any other file is left as is.
        /// Failures are logged and the walk continues; the transaction folder is deleted only if
        /// every file succeeded, so a partial restore leaves "backup" in place.
        /// </summary>
        private static void RestorePayload(String stagingDirectory, String installDirectory, List<String> addedFiles)
        {
            String backup = Path.Combine(TransactionDirectory(stagingDirectory, installDirectory), "backup");
            Boolean complete = true;
            for (Int32 index = InstalledUpdatePackage.Files.Length - 1; index >= 0; index--)
            {
                String name = InstalledUpdatePackage.Files[index], destination = Path.Combine(installDirectory, name), saved = Path.Combine(backup, name);
                try
                {
                    if (File.Exists(saved))
                    {
                        // A null backup name in File.Replace discards the updated file outright.
                        if (File.Exists(destination)) File.Replace(saved, destination, null);
                        else File.Move(saved, destination);
                    }
                    else if (addedFiles.Contains(name)) File.Delete(destination);
                }
                catch (Exception error) when (IsFileError(error))
                {
                    complete = false;
                    Program.LogError(error);
                }
            }
            if (complete) DeleteTransaction(stagingDirectory, installDirectory);
        }

        /// <summary>
        /// Deletes only the known package file names before each non-recursive Directory.Delete, so
        /// an unexpected extra file makes the delete fail; the error is logged and the folder
        /// stays.
        /// </summary>
        private static void DeleteTransaction(String stagingDirectory, String installDirectory)
        {
            String transaction = TransactionDirectory(stagingDirectory, installDirectory);
            try
            {
                EnsureDirectory(transaction);
                foreach (String child in new[] { "backup", "incoming" })
                {
                    String directory = Path.Combine(transaction, child);
                    if (!Directory.Exists(directory)) continue;
                    EnsureDirectory(directory);
                    foreach (String file in InstalledUpdatePackage.Files) File.Delete(Path.Combine(directory, file));
                    Directory.Delete(directory);
                }
                Directory.Delete(transaction);
            }
            catch (Exception error) when (IsFileError(error)) { Program.LogError(error); }
        }

        /// <summary>
        /// The payload version must be strictly newer: installed 1.2.0 with payload 1.2.0 throws,
        /// as does an unreadable version on either side.
        /// </summary>
        private static void ValidatePayload(String payload, String installed)
        {
            EnsureDirectory(payload);
            EnsureFile(installed);
            foreach (String name in InstalledUpdatePackage.Files) EnsureFile(Path.Combine(payload, name));
            Version current = NotesProcess.GetExecutableVersion(installed, NotesProcess.CurrentAssembly), update = NotesProcess.GetExecutableVersion(Path.Combine(payload, ExecutableName), NotesProcess.CurrentAssembly);
            if (current == null || update == null || update <= current) throw new IOException("安装程序版本与更新包不匹配，请重新检查更新。");
        }

        private static void StartInstalled(String executable)
        {
            ProcessStartInfo start = new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false };
            using (Process process = Process.Start(start))
                if (process == null) throw new IOException("请从开始菜单重新打开小羊便签。");
        }

        /// <summary>
        /// Returns the GUID in its 32-digit form, or null unless there are exactly two arguments
        /// with the trial argument first, compared ordinally.
        /// </summary>
        internal static String TrialId(String[] args)
        {
            if (args.Length != 2 || args[0] != TrialArgument || !Guid.TryParseExact(args[1], "N", out Guid id)) return null;
            return id.ToString("N");
        }

        /// <summary>
        /// Runs in the newly started version: opens both events created by
        /// StartAndConfirmInstalled, sets "initialized", then waits six seconds for "accepted".
        /// Returns false if either event is missing or the acceptance does not arrive.
        /// </summary>
        internal static Boolean ConfirmStartup(String trialId)
        {
            if (!EventWaitHandle.TryOpenExisting(EventName(trialId, "initialized"), out EventWaitHandle initialized)) return false;
            using (initialized)
            {
                if (!EventWaitHandle.TryOpenExisting(EventName(trialId, "accepted"), out EventWaitHandle accepted)) return false;
                using (accepted) { initialized.Set(); return accepted.WaitOne(HandshakeTimeout); }
            }
        }

        /// <summary>
        /// Polls in 100 ms steps until "initialized" is set, the process exits or the timeout
        /// passes. The new process counts as confirmed only if it is still alive when "accepted" is
        /// set; otherwise it is killed, given six seconds to exit, and an IOException is thrown.
        /// </summary>
        private static void StartAndConfirmInstalled(String executable, TimeSpan timeout)
        {
            String id = Guid.NewGuid().ToString("N");
            ProcessStartInfo start = new ProcessStartInfo(executable, TrialArgument + " " + id)
            {
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false
            };
            using (EventWaitHandle initialized = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(id, "initialized")))
            using (EventWaitHandle accepted = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(id, "accepted")))
            using (Process process = Process.Start(start))
            {
                if (process == null) throw new IOException("新版便签未能启动。");
                Stopwatch started = Stopwatch.StartNew();
                while (!process.HasExited && started.Elapsed < timeout)
                    if (initialized.WaitOne(100) && !process.HasExited)
                    {
                        accepted.Set();
                        return;
                    }
                if (!process.HasExited)
                    try { process.Kill(); }
                    catch (InvalidOperationException) when (process.HasExited) { }
                if (!process.WaitForExit(6000)) throw new IOException("新版进程未能退出，已保留升级备份。");
                throw new IOException("新版便签未完成初始化。");
            }
        }

        private static void RefreshInstalledVersion(String executable)
        {
            try
            {
                Version version = NotesProcess.GetExecutableVersion(executable, NotesProcess.CurrentAssembly);
                if (version == null) return;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                    if (SamePath(key?.GetValue("InstallLocation") as String, Path.GetDirectoryName(executable)))
                        key.SetValue("DisplayVersion", version.ToString(version.Revision > 0 ? 4 : 3));
            }
            catch (Exception error) when (IsFileError(error)) { Program.LogError(error); }
        }

        /// <summary>
        /// A missing registry key yields a null location, which ResolveInstalledExecutable turns
        /// into null.
        /// </summary>
        private static String GetInstalledExecutable()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                return ResolveInstalledExecutable(key?.GetValue("InstallLocation") as String);
        }

        /// <summary>
        /// Accepts only a rooted location that is already in full form, ignoring case and trailing
        /// separators, so "C:\App\..\App" returns null, and rejects a drive root. Both
        /// uninstall.exe and the executable must exist as plain files; a missing one makes
        /// GetAttributes throw. It returns null if no version can be read from the executable.
        /// </summary>
        internal static String ResolveInstalledExecutable(String location)
        {
            if (String.IsNullOrWhiteSpace(location) || !Path.IsPathRooted(location)) return null;
            String directory = Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar);
            if (!String.Equals(directory, location.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                || SamePath(location, Path.GetPathRoot(location))) return null;
            EnsureDirectory(directory);
            EnsureFile(Path.Combine(directory, "uninstall.exe"));
            String executable = Path.Combine(directory, ExecutableName);
            EnsureFile(executable);
            return NotesProcess.GetExecutableVersion(executable, NotesProcess.CurrentAssembly) == null ? null : executable;
        }

        /// <summary>
        /// Keeps only the last path component; TrialId values have no separators, so a GUID passes
        /// through unchanged and both staging folders and trial ids give per-session names in the
        /// Local namespace.
        /// </summary>
        private static String EventName(String directory, String suffix)
        {
            return "Local\\VelleTix-InstalledUpdate-" + Path.GetFileName(directory) + "-" + suffix;
        }

        /// <summary>
        /// True only for a direct child of the staging root whose name is a 32-digit GUID.
        /// </summary>
        private static Boolean IsStagingDirectory(String directory)
        {
            if (String.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) return false;
            String full = Path.GetFullPath(directory), parent = Path.GetDirectoryName(full);
            return parent != null && SamePath(parent, StagingRoot) && Guid.TryParseExact(Path.GetFileName(full), "N", out _);
        }

        /// <summary>
        /// Rechecks each ancestor up to the staging root, so a reparse point anywhere on the path
        /// aborts with IOException.
        /// </summary>
        private static void ValidateStagingDirectory(String directory)
        {
            if (!IsStagingDirectory(directory)) throw new IOException("升级临时目录无效。");
            EnsureDirectory(LocalAppData);
            EnsureDirectory(Path.GetDirectoryName(StagingRoot));
            EnsureDirectory(StagingRoot);
            EnsureDirectory(directory);
            EnsureFile(Path.Combine(directory, "session"));
        }

        /// <summary>
        /// The reparse check runs before the recursive delete, and a missing child is skipped.
        /// </summary>
        private static void DeleteStageChild(String stagingDirectory, String name)
        {
            String path = Path.Combine(stagingDirectory, name);
            if (!Directory.Exists(path)) return;
            EnsureDirectory(path);
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Masking both flags and requiring exactly Directory rejects files and junctions or
        /// symbolic links alike; a missing path throws from GetAttributes.
        /// </summary>
        private static void EnsureDirectory(String path, Boolean create = false)
        {
            if (create) Directory.CreateDirectory(path);
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new IOException("升级目录无效。");
        }

        /// <summary>
        /// Rejects folders and reparse points; a missing file throws from GetAttributes.
        /// </summary>
        private static void EnsureFile(String path)
        {
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("升级文件无效。");
        }

        /// <summary>
        /// Null on either side is false; otherwise full paths are compared case-insensitively with
        /// trailing separators trimmed, so "C:\App\" equals "c:\app".
        /// </summary>
        private static Boolean SamePath(String first, String second)
        {
            return first != null && second != null && String.Equals(Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These exception types are caught as recoverable file errors throughout the updater.
        /// </summary>
        private static Boolean IsFileError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException || error is SecurityException || error is ArgumentException || error is BadImageFormatException || error is NotSupportedException;
        }
    }
}
