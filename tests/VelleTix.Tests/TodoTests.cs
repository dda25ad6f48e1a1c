using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests;

public class TodoTests
{
    /// <summary>
    /// Points the store at a fresh folder, as a move in settings does.
    /// </summary>
    private static string FreshStore()
    {
        string folder = TestData.NewFolder();
        InitConfig.SetConfigValue(InitConfig.TodoDirectoryKey, folder);
        // ReloadStorage makes the store use the folder just set in config.
        TodoStore.ReloadStorage();
        return folder;
    }

    private static List<TodoItem> Stored(string folder) =>
        Storage.ReadJson(Path.Combine(folder, "todos.json"), () => new List<TodoItem>());

    [Fact]
    public void AnAddedTodoIsReadBackFromDisk()
    {
        string folder = FreshStore();
        var due = new DateTime(2031, 5, 6, 18, 0, 0);
        TodoItem item = TodoStore.AddDetailed("交报告", due, RepeatRule.Weekly, TodoPriority.Urgent, "第三版", true, @"C:\notes\a.rtf", "报告");
        TodoStore.AddDetailed("second", null, RepeatRule.None, TodoPriority.Normal);
        TodoStore.ReloadStorage();
        TodoItem read = TodoStore.Find(item.Id);
        Assert.Equal(("交报告", due, RepeatRule.Weekly, TodoPriority.Urgent, "第三版", true, "报告"),
            (read.Text, read.Due, read.Repeat, read.Priority, read.Notes, read.Pinned, read.FromNoteTitle));
        Assert.Equal(2, TodoStore.Active().Count);
        Assert.True(File.Exists(Path.Combine(folder, "todos.json.bak")));
        // The folder the store wrote must pass migration validation without throwing.
        TodoStore.ValidateMigrationData(folder);
    }

    [Fact]
    public void CompletingARepeatingTodoMovesItsDueTimeAndKeepsItOpen()
    {
        FreshStore();
        TodoItem monthly = TodoStore.AddDetailed("rent", new DateTime(2028, 1, 31, 9, 0, 0), RepeatRule.Monthly, TodoPriority.Normal);
        TodoItem yearly = TodoStore.AddDetailed("birthday", new DateTime(2028, 2, 29, 9, 0, 0), RepeatRule.Yearly, TodoPriority.Normal);
        TodoItem once = TodoStore.AddDetailed("once", new DateTime(2028, 2, 29, 9, 0, 0), RepeatRule.None, TodoPriority.Normal);
        Assert.True(TodoStore.SetDone(monthly, true));
        Assert.True(TodoStore.SetDone(yearly, true));
        Assert.True(TodoStore.SetDone(once, true));
        // A monthly item due on day 31 lands on the last day of the next month, here day 29 of a
        // leap-year February.
        Assert.Equal(new DateTime(2028, 2, 29, 9, 0, 0), monthly.Due);
        // A yearly item due on February 29 lands on February 28 of a year that has no 29th.
        Assert.Equal(new DateTime(2029, 2, 28, 9, 0, 0), yearly.Due);
        Assert.False(monthly.Done || yearly.Done);
        Assert.NotNull(monthly.DoneAt);
        Assert.True(once.Done);
        Assert.Equal(new[] { once }, TodoStore.Done());
        // From a Friday, the Weekdays rule skips the weekend and lands on the following Monday,
        // three days later.
        Assert.Equal(new DateTime(2030, 1, 7), TodoStore.NextOccurrence(new DateTime(2030, 1, 4), RepeatRule.Weekdays));
    }

    [Fact]
    public void ADueReminderIsTakenOnceAndTheNextCheckWaitsForTheNextDueTime()
    {
        FreshStore();
        TodoStore.AddDetailed("later", DateTime.Now.AddSeconds(10), RepeatRule.None, TodoPriority.Normal);
        // At a moment after every due time, the interval is 30000 ms.
        Assert.Equal(30000, TodoStore.NextCheckInterval(DateTime.Now.AddMinutes(1)));
        // From now, the wait is the time left until the item due in ten seconds, so between 8000
        // and 10000 ms once elapsed time is counted.
        Assert.InRange(TodoStore.NextCheckInterval(DateTime.Now), 8000, 10000);
        TodoItem due = TodoStore.AddDetailed("now", DateTime.Now.AddMinutes(-1), RepeatRule.None, TodoPriority.Normal);
        // Only the item already due is taken; the item due in ten seconds is not.
        Assert.Equal(new[] { due }, TodoStore.TakeDue());
        TodoStore.MarkReminded(TodoStore.TakeDue());
        // After MarkReminded, the item is no longer taken.
        Assert.Empty(TodoStore.TakeDue());
        // A new due time, here five seconds in the past, makes the item due again.
        TodoStore.SaveDetails(due, due.Text, DateTime.Now.AddSeconds(-5), RepeatRule.None, due.Priority, null, false);
        Assert.Equal(new[] { due }, TodoStore.TakeDue());
    }

    [Fact]
    public void AMergeTakesNewerRevisionsAndDeletionsButKeepsAnUnsentChange()
    {
        string folder = FreshStore();
        const string user = "0b4c9a6e-2f4a-4f2e-9a3b-6a2d7c1e5f10";
        string kept = Guid.NewGuid().ToString(), updated = Guid.NewGuid().ToString(), removed = Guid.NewGuid().ToString();
        TodoCloudEntry Entry(string id, string text, long revision) =>
            new() { Id = id, Text = text, CreatedAt = DateTime.UtcNow, Revision = revision };
        TodoStore.MergeDownloaded(user, new[] { Entry(kept, "kept", 1), Entry(updated, "old", 1), Entry(removed, "gone", 1) });
        Assert.Equal(3, Stored(folder).Count(item => item.Owner == user));
        Assert.False(TodoStore.HasPendingCloudChanges(user, true));

        // A local edit that the cloud has not acknowledged yet.
        var local = Stored(folder);
        local.Single(item => item.CloudId == kept).Text = "mine";
        local.Single(item => item.CloudId == kept).CloudPending = true;
        Storage.WriteText(Path.Combine(folder, "todos.json"), Newtonsoft.Json.JsonConvert.SerializeObject(local));
        TodoStore.ReloadStorage();

        // One batch holds a newer revision of the pending item, a newer and then an older revision
        // of another item, and a deletion.
        TodoStore.MergeDownloaded(user, new[] { Entry(kept, "theirs", 2), Entry(updated, "new", 2), Entry(updated, "stale", 1),
            new TodoCloudEntry { Id = removed, Revision = 2, DeletedAt = DateTime.UtcNow } });
        var merged = Stored(folder).Where(item => item.Owner == user).ToDictionary(item => item.CloudId);
        // The unsent local text is kept, but the item takes revision 2.
        Assert.Equal(("mine", 2L), (merged[kept].Text, merged[kept].CloudRevision));
        // The older entry that comes later in the same batch does not roll back the text from
        // revision 2.
        Assert.Equal("new", merged[updated].Text);
        Assert.False(merged.ContainsKey(removed));
        // Only the edited item is pending.
        TodoItem pending = TodoStore.PrepareCloudChanges(user, false).Single();
        TodoStore.AcknowledgeCloudChanges(user, new[] { pending }, false);
        Assert.False(TodoStore.HasPendingCloudChanges(user, false));

        // The next pass downloads and acknowledges nothing new: nothing is written or announced.
        int announced = 0;
        Action count = () => announced++;
        // Deleting the file makes any write visible: a merge that changes nothing must not
        // recreate it.
        File.Delete(Path.Combine(folder, "todos.json"));
        TodoStore.Changed += count;
        try
        {
            TodoStore.MergeDownloaded(user, new[] { Entry(kept, "theirs", 2), Entry(updated, "new", 2),
                new TodoCloudEntry { Id = removed, Revision = 2, DeletedAt = DateTime.UtcNow } });
            TodoStore.AcknowledgeCloudChanges(user, new[] { pending }, false);
        }
        finally { TodoStore.Changed -= count; }
        // Neither call raised Changed or wrote the file.
        Assert.Equal((0, false), (announced, File.Exists(Path.Combine(folder, "todos.json"))));
    }

    [Fact]
    public void IncognitoWritesNothing()
    {
        string folder = FreshStore();
        // Setting checkBox3 to True puts the store in incognito mode; the finally block resets it
        // because the config is shared.
        InitConfig.SetConfigValue("checkBox3", "True");
        try
        {
            TodoItem item = TodoStore.AddDetailed("secret", null, RepeatRule.None, TodoPriority.Normal);
            // TryFlush reports success even though nothing reaches the folder, and the item stays
            // in memory.
            Assert.True(TodoStore.TryFlush());
            Assert.Same(item, TodoStore.Find(item.Id));
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally { InitConfig.SetConfigValue("checkBox3", "False"); }
    }
}
