/*
 * Stores rich notes as .rtf files in the configured notes directory, with optional .bak,
 * .meta.json and .meta.json.bak companions beside each. Listing filters out files that
 * CloudStore.CanShow rejects. Resolve throws for incognito mode, a path outside that directory, a
 * non-.rtf name or a hidden file. Loading falls back to the .bak copy and, when allowed, restores
 * the primary from it. Saving writes the document, merges metadata, captures local history,
 * updates the note index and notifies sync and listeners, in that order. Deleting copies the note
 * and its companions into a recycle folder before removing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using VelleTix.utils;
using Newtonsoft.Json;

namespace VelleTix.Windows.Notes;

/// <summary>Keeps rich-note I/O separate from window and text-editor experience.</summary>
sealed class NoteRepository
{
    /// <summary>
    /// Combining with "." and normalizing gives an absolute path without a trailing separator,
    /// matching what Path.GetDirectoryName returns in Resolve; it is recomputed on each access.
    /// </summary>
    internal string DirectoryPath => Path.GetFullPath(Path.Combine(InitConfig.GetConfigValue("notesPath"), "."));

    internal string[] VisibleFiles()
    {
        if (Storage.Incognito || !Directory.Exists(DirectoryPath))
            return Array.Empty<string>();
        // Only top-level .rtf files are listed, newest last-write time first.
        return Directory.EnumerateFiles(DirectoryPath, "*.rtf")
            .Where(CloudStore.CanShow)
            .OrderByDescending(File.GetLastWriteTime).ToArray();
    }

    internal string Resolve(string file)
    {
        // Relative names are taken against the notes directory, and GetFullPath collapses ".."
        // segments before the checks, so "..\x.rtf" lands outside the directory and is rejected.
        string path = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(DirectoryPath, file));
        // The note must sit directly in the notes directory, compared without regard to case;
        // subfolders do not qualify.
        if (Storage.Incognito || !string.Equals(Path.GetDirectoryName(path), DirectoryPath, StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase) || !CloudStore.CanShow(path))
        {
            throw new InvalidOperationException("当前无法打开这张便签。");
        }

        return path;
    }

    internal FlowDocument Load(string path, bool repair = true)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("找不到这张便签。", path);

        // The adjacent backup is consulted before a read failure can abort startup or enumeration.
        string[] candidates = { path, path + ".bak" };
        Exception readFailure = null;
        foreach (string candidate in candidates)
        {
            if (!File.Exists(candidate))
                continue;
            try
            {
                FlowDocument loaded;
                using (FileStream stream = File.OpenRead(candidate))
                    loaded = NoteDocumentRtf.Read(stream);

                // Reached only when the primary failed to read and its backup succeeded.
                if (candidate != path)
                {
                    // The primary vanished while the backup was being read; it is reported missing
                    // rather than recreated.
                    if (!File.Exists(path))
                        throw new FileNotFoundException("找不到这张便签。", path);
                    if (repair && !Storage.Incognito)
                    {
                        // File.Replace moves the staged copy over the primary and keeps the
                        // damaged primary under a unique .damaged-<id> name; the .bak file itself
                        // is never moved.
                        string id = Guid.NewGuid().ToString("N");
                        string staging = path + "." + id + ".tmp";
                        try
                        {
                            File.Copy(candidate, staging);
                            File.Replace(staging, path, path + ".damaged-" + id);
                        }
                        catch (Exception repairFailure) when (repairFailure is IOException || repairFailure is UnauthorizedAccessException)
                        {
                            // The backup copy was read successfully, so a failed repair is only logged.
                            Program.LogError(repairFailure);
                        }
                        finally
                        {
                            // The staging file remains only when the copy or the replace failed.
                            if (File.Exists(staging))
                                File.Delete(staging);
                        }
                    }
                }
                return loaded;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
                    || exception is ArgumentException || exception is InvalidDataException)
            {
                // A damaged primary must never escape the load routine: the adjacent backup is then
                // the authoritative copy.
                readFailure = exception;
            }
        }

        // Both candidates failed or were absent. A primary deleted meanwhile is reported as
        // missing; otherwise the last read failure becomes the inner exception.
        if (!File.Exists(path))
            throw new FileNotFoundException("找不到这张便签。", path);
        throw new IOException("无法读取便签，原文件已保留。", readFailure);
    }

    /// <summary>
    /// The timestamp prefix sorts names by creation time; the GUID keeps names created in the same
    /// millisecond distinct.
    /// </summary>
    internal string NewPath() => Path.Combine(DirectoryPath,
        $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.rtf");

    /// <summary>
    /// Same naming for a given creation time, converted to local time first.
    /// </summary>
    internal string NewPath(DateTime createdAtUtc) => Path.Combine(DirectoryPath,
        $"{createdAtUtc.ToLocalTime():yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.rtf");

    /// <summary>
    /// The note's text with image markers, read without building the full document.
    /// </summary>
    internal string ReadPreview(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return NoteDocumentRtf.ReadPreviewText(stream);
    }

    internal NoteLocalVersion[] ReadLocalVersions(string filename, string before) =>
        NoteLocalHistory.Read(Resolve(filename), before);

    internal FlowDocument PreviewLocalVersion(string filename, string key)
    {
        using FileStream stream = File.OpenRead(NoteLocalHistory.Resolve(Resolve(filename), key));
        return NoteDocumentRtf.Read(stream);
    }

    internal void Save(string path, FlowDocument document, string plainText, NoteMetadata metadata)
    {
        CloudStore.ClaimForLocalSave(path);
        // CreatedOnMachine is set only for a note written for the first time; otherwise
        // SaveMetadata fills it from stored metadata when the caller left it null.
        if (!File.Exists(path))
            metadata.CreatedOnMachine = Environment.MachineName;
        Storage.Write(path, temp =>
        {
            using FileStream stream = File.Create(temp);
            NoteDocumentRtf.Write(document, stream);
        });
        SaveMetadata(path, metadata);
        // The previous generation (.bak) becomes a local history version; a failure there does
        // not undo the save.
        try { NoteLocalHistory.CaptureAfterSave(path); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { Program.LogError(exception); }
        NoteIndex.UpdateFromText(path, plainText);
        CloudSync.Current?.Saved(path);
        Storage.NotifyNotesChanged();
    }

    internal void SaveMetadata(string path, NoteMetadata metadata)
    {
        // Keeps what existing metadata records when the caller passed none.
        if (File.Exists(path + ".meta.json"))
        {
            NoteMetadata existing = Storage.Metadata(path);
            // Only null fields are filled from stored metadata; non-null caller values win, and
            // other fields are written exactly as passed.
            metadata.CreatedOnMachine ??= existing.CreatedOnMachine;
            metadata.SyncId ??= existing.SyncId;
            metadata.CreatedAtUtc ??= existing.CreatedAtUtc;
            metadata.LocalHistoryKey ??= existing.LocalHistoryKey;
        }
        Storage.WriteText(path + ".meta.json", JsonConvert.SerializeObject(metadata));
    }

    internal void Delete(string path)
    {
        path = Resolve(path);
        if (!File.Exists(path))
            return;
        // A fresh GUID folder per deletion keeps recycled copies of notes with the same name
        // apart.
        string recycle = Path.Combine(Storage.Root, "recycle", Guid.NewGuid().ToString("N"), Path.GetFileName(path));
        // Recycle first. If that write fails nothing was touched; deleting first would leave no
        // recoverable copy at all.
        Storage.Write(recycle, temp => File.Copy(path, temp));
        // The existing companions are captured once, so the same set is recycled and then deleted.
        string[] companions = new[] { ".bak", ".meta.json", ".meta.json.bak" }
            .Where(suffix => File.Exists(path + suffix)).ToArray();
        foreach (string suffix in companions)
            Storage.Write(recycle + suffix, temp => File.Copy(path + suffix, temp));
        CloudSync sync = CloudSync.Current;
        // Without cloud sync the file is removed here; with sync, removal is left to
        // sync.DeleteFile.
        if (sync == null)
        {
            File.Delete(path);
        }
        else
        {
            // Record the deletion before any client or poll can observe a missing local file as a new upload.
            sync.DeleteFile(path);
        }
        foreach (string suffix in companions)
        {
            // A companion that cannot be deleted is only logged, because the note and its copies
            // are already in the recycle folder.
            try { File.Delete(path + suffix); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Program.LogError(exception);
            }
        }

        // Entries are removed under both the full path and the bare file name.
        NoteIndex index = NoteIndex.Load();
        index.Remove(path);
        index.Remove(Path.GetFileName(path));
        index.Save();
        Storage.NotifyNotesChanged();
    }
}
