/*
 * Checks note storage through NoteRepository, NoteIndex, Storage, NoteLocalHistory and NoteTheme,
 * all on folders and config that the tests share. Notes are written through the temp-file callback
 * of Storage.Write. The tests cover index entries keyed by path, write time and length, the backup
 * and repair of damaged files, creation times stamped into file names, metadata merges, the
 * capture and restore of local versions, and the saved default theme.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VelleTix.utils;
using VelleTix.Windows.Notes;
using Xunit;

namespace VelleTix.Tests;

public class NotesTests
{
    /// <summary>
    /// One repository serves all tests; NewPath gives each note a name stamped with its creation
    /// time.
    /// </summary>
    private static readonly NoteRepository Repository = new();

    private static string NewNote(string content)
    {
        string path = Repository.NewPath(DateTime.UtcNow);
        Storage.Write(path, temp => File.WriteAllText(temp, content));
        return path;
    }

    [Fact]
    public void TheIndexFindsASavedNoteUntilItIsRemoved()
    {
        string path = NewNote("{\\rtf1 x}");
        // The blank first line is skipped and lines are trimmed, so the title is the first line
        // with text and the summary is the next; the bracketed marker sets IncludesImageMarkers.
        NoteIndex.UpdateFromText(path, "\n  购物清单 \n牛奶[图片]\n");
        var file = new FileInfo(path);
        Assert.True(NoteIndex.Load().TryGet(path, file.LastWriteTime, file.Length, out NoteIndex.Entry entry));
        Assert.Equal(("购物清单", "牛奶[图片]", true), (entry.Title, entry.Summary, entry.IncludesImageMarkers));
        // An entry matches only the exact write time and length. A time one second later misses,
        // so an edited file gets indexed again.
        Assert.False(NoteIndex.Load().TryGet(path, file.LastWriteTime.AddSeconds(1), file.Length, out _));
        NoteIndex index = NoteIndex.Load();
        index.Remove(path);
        index.Save();
        Assert.False(NoteIndex.Load().TryGet(path, file.LastWriteTime, file.Length, out _));
        // Text that is only whitespace gets the fixed placeholder title.
        Assert.Equal("（空便签）", NoteIndex.FromText(" \n ", DateTime.Now, 0, true).Title);
    }

    [Fact]
    public void AWriteKeepsThePreviousCopyAndADamagedFileFallsBackToIt()
    {
        string path = Path.Combine(TestData.NewFolder(), "state.json");
        Storage.WriteText(path, "[1]");
        Storage.WriteText(path, "[2]");
        // The second write moved the first content into the .bak file.
        Assert.Equal("[1]", File.ReadAllText(path + ".bak"));
        File.WriteAllText(path, "{broken");
        Assert.Equal(new[] { 1 }, Storage.ReadJson(path, () => new int[0]));
        // The read also repaired the main file from the backup and set the broken file aside under
        // a damaged- name.
        Assert.Equal("[1]", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "state.json.damaged-*"));
        // The main file now holds [3] and the backup still holds [1], so the [1] from the locked
        // read below can only come from the backup.
        Storage.Write(path, temp => File.WriteAllText(temp, "[3]"), false);
        Assert.Equal("[1]", File.ReadAllText(path + ".bak"));
        // A main file held open by another writer can be neither read nor repaired: the backup is still read.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(new[] { 1 }, Storage.ReadJson(path, () => new int[0]));
    }

    [Fact]
    public void ANoteFileNameCarriesItsCreationTimeAndMetadataKeepsItsIdentity()
    {
        var created = new DateTime(2026, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc);
        // A UTC time with milliseconds shows that the name keeps the stamp to the millisecond.
        string name = Path.GetFileName(Repository.NewPath(created));
        Assert.True(Storage.IsNoteFile(name) && Storage.IsNoteFile(name + ".meta.json") && !Storage.IsNoteFile(name + ".tmp"));
        Assert.Equal(created, Storage.NoteCreationTimeFromName(name));
        // A name without the time stamp gives null.
        Assert.Null(Storage.NoteCreationTimeFromName("notes.rtf"));

        string path = NewNote("{\\rtf1 x}");
        Storage.WriteText(path + ".meta.json", JsonConvert.SerializeObject(new NoteMetadata { SyncId = "sync-1", LocalHistoryKey = "KEY", CreatedAtUtc = created }));
        // Saving only ThemeId keeps the SyncId, LocalHistoryKey and CreatedAtUtc already in the
        // metadata file.
        Repository.SaveMetadata(path, new NoteMetadata { ThemeId = 3 });
        NoteMetadata saved = Storage.Metadata(path);
        Assert.Equal((3, "sync-1", "KEY", created), (saved.ThemeId, saved.SyncId, saved.LocalHistoryKey, saved.CreatedAtUtc));
        // The note's name was stamped with the current time, yet the creation time comes from the
        // metadata.
        Assert.Equal(created, Storage.NoteCreatedAtUtc(path));
    }

    [Fact]
    public void AVersionCapturedAfterASaveIsListedAndRestored()
    {
        string path = NewNote("first");
        Storage.Write(path, temp => File.WriteAllText(temp, "second"));
        // The captured version holds the content from before the save.
        NoteLocalHistory.CaptureAfterSave(path);
        NoteLocalVersion version = Repository.ReadLocalVersions(Path.GetFileName(path), null).Single();
        string source = NoteLocalHistory.Resolve(path, version.Key);
        Assert.Equal("first", File.ReadAllText(source));
        // ApplyRestore is handed the write to perform; here that write copies the version over the
        // note through Storage.Write.
        NoteLocalHistory.ApplyRestore(path, source, () => Storage.Write(path, temp => File.Copy(source, temp)));
        Assert.Equal("first", File.ReadAllText(path));
        // The content it replaced stays in history too.
        Assert.Contains(Repository.ReadLocalVersions(Path.GetFileName(path), null),
            item => File.ReadAllText(NoteLocalHistory.Resolve(path, item.Key)) == "second");
    }

    [Fact]
    public void TheDefaultThemeIsSavedAndReadBack()
    {
        NoteTheme.Save(12);
        InitConfig.InitSettings();
        Assert.Equal(12, NoteTheme.Current().Id);
        // Each theme's Id equals its position in All.
        Assert.All(NoteTheme.All.Select((theme, index) => (theme, index)), pair => Assert.Equal(pair.index, pair.theme.Id));
        // The theme is set back to 0 because other tests share this config.
        NoteTheme.Save(0);
        Assert.Equal(0, NoteTheme.Current().Id);
    }
}
