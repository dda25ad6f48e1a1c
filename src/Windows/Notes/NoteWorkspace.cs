using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using VelleTix.utils;

namespace VelleTix.Windows.Notes;

/// <summary>
/// Owns the note repository and the open note windows, most recently active last, and raises the
/// requests that the runtime routes to capture, todos, settings and the transfer tools.
/// </summary>
internal sealed class NoteWorkspace
{
    private readonly List<NoteWindow> windows = new();
    private List<string> pending = new();

    internal NoteRepository Repository { get; } = new();
    internal IEnumerable<ICloudNote> OpenNotes => windows.ToArray();
    internal Func<bool> ToolsAvailable { private get; set; }
    internal bool CanOpenTools => ToolsAvailable?.Invoke() ?? false;

    internal event Action CaptureRequested;
    internal event Action ToolsRequested;
    internal event Action TodoRequested;
    internal event Action SettingsRequested;
    internal event Action<TodoItem> TodoCreated;
    internal event Action<BitmapSource> PinImageRequested;

    private NoteWindow Recent => windows.LastOrDefault();

    internal void New(string text = null)
    {
        var window = new NoteWindow();
        window.Connect(this, null, text);
        Show(window);
    }

    /// <summary>
    /// Brings an open note forward, else opens it from the notes folder.
    /// </summary>
    internal void Open(string path)
    {
        path = Repository.Resolve(path);
        NoteWindow open = windows.FirstOrDefault(window => string.Equals(window.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (open != null) { open.Reveal(); return; }
        var window = new NoteWindow();
        // A note that can't be read leaves no hidden window behind.
        try { window.Connect(this, path, null); }
        catch { window.Close(); throw; }
        Show(window);
        Remember();
    }

    /// <summary>
    /// Closes the note's windows without saving, then moves it to the recycle folder.
    /// </summary>
    internal void Delete(string path)
    {
        path = Repository.Resolve(path);
        foreach (NoteWindow window in windows.Where(window => string.Equals(window.FilePath, path, StringComparison.OrdinalIgnoreCase)).ToArray())
            window.DiscardAndClose();
        Repository.Delete(path);
        Remember();
    }

    /// <summary>
    /// Reopens the notes open at the last exit; recorded notes that can't be opened yet (a
    /// download still to come) wait for RestorePending.
    /// </summary>
    internal void Restore()
    {
        List<string> recorded = DesktopSession.ReadRecordedPaths();
        if (recorded == null) return;
        pending = recorded;
        RestorePending();
    }

    internal void RestorePending()
    {
        if (pending.Count == 0 || Storage.Incognito) return;
        List<string> openable = DesktopSession.Read() ?? new List<string>();
        DesktopSession.Restoring = true;
        try
        {
            foreach (string path in pending.Where(path => openable.Contains(path, StringComparer.OrdinalIgnoreCase)).ToArray())
            {
                pending.Remove(path);
                try { Open(path); }
                catch (Exception error) when (error is IOException || error is InvalidOperationException || error is UnauthorizedAccessException)
                {
                    Program.LogError(error);
                }
            }
        }
        finally { DesktopSession.Restoring = false; }
        Remember();
    }

    /// <summary>
    /// Shows the most recently active note, else opens the newest note file, else a new note.
    /// </summary>
    internal void Recall()
    {
        if (Recent != null) { Recent.Reveal(); return; }
        string newest = Repository.VisibleFiles().FirstOrDefault();
        if (newest != null) Open(newest);
        else New();
    }

    internal void Remember()
    {
        DesktopSession.RememberOpenPaths(windows.Select(window => window.FilePath).Where(path => path != null)
            .Concat(pending).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    internal void ShowCatalog()
    {
        NoteCatalogWindow catalog = Application.Current.Windows.OfType<NoteCatalogWindow>().FirstOrDefault() ?? new NoteCatalogWindow(this);
        if (!catalog.IsVisible) catalog.Show();
        if (catalog.WindowState == WindowState.Minimized) catalog.WindowState = WindowState.Normal;
        catalog.Activate();
    }

    internal void ShowSettings() => SettingsRequested?.Invoke();
    internal void ShowTodos() => TodoRequested?.Invoke();
    internal void ShowTools() => ToolsRequested?.Invoke();
    internal void Capture() => CaptureRequested?.Invoke();
    internal void OnTodoCreated(TodoItem item) => TodoCreated?.Invoke(item);

    /// <summary>
    /// Inserts a capture into the most recent note, or pins it when no note is open.
    /// </summary>
    internal void InsertImage(BitmapSource image)
    {
        if (Recent != null) Recent.InsertImage(image);
        else PinImageRequested?.Invoke(image);
    }

    internal void ApplyRecentCardTheme() => Recent?.ApplyCardTheme();

    internal void ChangeTaskbarVisibility(bool show)
    {
        foreach (NoteWindow window in windows) window.ShowInTaskbar = show;
    }

    internal void UpdateDefaultTheme()
    {
        foreach (NoteWindow window in windows) window.UpdateDefaultTheme();
    }

    internal void RelocateNotes(string from, string to)
    {
        foreach (NoteWindow window in windows) window.Relocate(from, to);
        Remember();
    }

    internal void CloseNotesWithoutSaving()
    {
        foreach (NoteWindow window in windows.ToArray()) window.DiscardAndClose();
    }

    /// <summary>
    /// Closes, with a save, the notes of a folder that is no longer the notes folder.
    /// </summary>
    internal void ParkNotes(string directory)
    {
        directory = Path.GetFullPath(Path.Combine(directory, "."));
        foreach (NoteWindow window in windows.Where(window => window.FilePath != null &&
            string.Equals(Path.GetDirectoryName(window.FilePath), directory, StringComparison.OrdinalIgnoreCase)).ToArray())
            window.Close();
    }

    /// <summary>
    /// Replaces the note with a local history version, keeping the current content in history
    /// first. False when the version matches the note.
    /// </summary>
    internal bool RestoreLocalVersion(string filename, string key)
    {
        string path = Repository.Resolve(filename);
        string source = NoteLocalHistory.Resolve(path, key);
        if (!windows.All(window => window.SaveCurrentNoteSafe())) throw new IOException("便签尚未保存，请稍后再恢复。");
        if (Storage.SameContents(source, path)) return false;
        NoteLocalHistory.ApplyRestore(path, source, () => Storage.Write(path, temp => File.Copy(source, temp)));
        // The file is replaced: a preview that can't be read (too large, unreadable RTF) only
        // leaves the index to the catalog's next scan.
        try { NoteIndex.UpdateFromText(path, Repository.ReadPreview(path)); }
        catch (Exception error) { Program.LogError(error); }
        foreach (NoteWindow window in windows.Where(window => string.Equals(window.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            window.ReloadCloud();
        CloudSync.Current?.Saved(path);
        Storage.NotifyNotesChanged();
        return true;
    }

    internal void PreserveLocalBeforeRestore(string filename)
    {
        if (!windows.All(window => window.SaveCurrentNoteSafe())) throw new IOException("便签尚未保存，请稍后再恢复。");
        NoteLocalHistory.PreserveBeforeRestore(Repository.Resolve(filename));
    }

    private void Show(NoteWindow window)
    {
        windows.Add(window);
        window.Activated += (_, _) => { windows.Remove(window); windows.Add(window); };
        window.Closed += (_, _) => { windows.Remove(window); if (!DesktopSession.Exiting) Remember(); };
        window.Show();
        window.Activate();
    }
}
