using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using VelleTix.utils;

namespace VelleTix.Windows.Runtime;

/// <summary>
/// Identity and versions of this program's executables and processes.
/// </summary>
internal static class NotesProcess
{
    /// <summary>
    /// How long legacy copies get to save and exit; an interactive start may wait on the user.
    /// </summary>
    private static readonly TimeSpan InteractiveWait = TimeSpan.FromSeconds(20), QuietWait = TimeSpan.FromSeconds(5);

    internal static string CurrentAssembly { get; } = typeof(NotesProcess).Assembly.GetName().Name;
    internal static Version CurrentVersion { get; } = typeof(NotesProcess).Assembly.GetName().Version;

    /// <summary>
    /// The installer's executable: a rooted path named as InstalledUpdate installs it.
    /// </summary>
    internal static bool IsPackagedExecutable(string path) =>
        !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) &&
        string.Equals(Path.GetFileName(path), InstalledUpdate.ExecutableName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The version of the given assembly that the executable starts (the executable itself when it
    /// is an assembly, else the assemblyName.dll beside it), or null when it starts another program.
    /// </summary>
    internal static Version GetExecutableVersion(string path, string assemblyName)
    {
        if (!File.Exists(path)) return null;
        foreach (string candidate in new[] { path, Path.Combine(Path.GetDirectoryName(path) ?? "", assemblyName + ".dll") })
        {
            if (!File.Exists(candidate)) continue;
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(candidate); }
            catch (BadImageFormatException) { continue; }
            return string.Equals(name.Name, assemblyName, StringComparison.OrdinalIgnoreCase) ? name.Version : null;
        }
        return null;
    }

    internal static Version GetVersion(Process process, string assemblyName, out string path)
    {
        path = process.MainModule?.FileName;
        return path == null ? null : GetExecutableVersion(path, assemblyName);
    }

    /// <summary>
    /// The file version for ordering two builds of one version; 0.0.0.0 when it can't be read.
    /// </summary>
    internal static Version FileVersionOf(string path)
    {
        try { return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out Version version) ? version : new Version(0, 0, 0, 0); }
        catch (Exception error) when (error is IOException || error is ArgumentException) { return new Version(0, 0, 0, 0); }
    }

    private const int WM_CLOSE = 0x0010;
    private delegate bool WindowEnumProc(IntPtr window, IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc callback, IntPtr data);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Asks the legacy copies of the program that share this profile to save and exit (a close
    /// message to each of their top-level windows, hidden ones too, as a copy in the tray has no
    /// main window). False while one still runs.
    /// </summary>
    internal static bool CloseLegacyVersions(bool interactive)
    {
        if (!DesktopInstance.UsesLegacyProfile(Storage.Root)) return true;
        using Process current = Process.GetCurrentProcess();
        Process[] legacy = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledUpdate.ExecutableName))
            .Where(process => process.Id != current.Id && process.SessionId == current.SessionId && !IsCurrentProgram(process)).ToArray();
        try
        {
            var ids = legacy.Select(process => (uint)process.Id).ToHashSet();
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out uint processId);
                if (ids.Contains(processId)) PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                return true;
            }, IntPtr.Zero);
            TimeSpan wait = interactive ? InteractiveWait : QuietWait;
            return legacy.All(process => process.WaitForExit((int)wait.TotalMilliseconds));
        }
        finally
        {
            foreach (Process process in legacy) process.Dispose();
        }
    }

    private static bool IsCurrentProgram(Process process)
    {
        try { return GetVersion(process, CurrentAssembly, out _) != null; }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException ||
            error is IOException || error is BadImageFormatException || error is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
