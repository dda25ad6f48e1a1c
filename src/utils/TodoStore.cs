using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VelleTix.utils;

/// <summary>
/// The todos of every account in one folder (config todosPath): todos.json holds the items and
/// todo-reminders.json the due time each item was last reminded of, both written through
/// Storage.Write so each keeps a .bak. The visible scope is the signed-in account's items, or the
/// local ones while signed out. In incognito mode changes stay in memory.
/// </summary>
internal static class TodoStore
{
    private const string TodosFile = "todos.json";
    private const string RemindersFile = "todo-reminders.json";
    private static readonly object gate = new();
    private static List<TodoItem> items;
    private static Dictionary<int, DateTime> reminded;
    private static string owner;
    private static long scopeVersion;
    private static bool dirty;

    internal static event Action Changed;
    internal static event Action ScopeChanged;

    internal static string DirectoryPath => InitConfig.GetConfigValue(InitConfig.TodoDirectoryKey);

    internal static IEnumerable<string> StorageFiles { get; } =
        Array.AsReadOnly(new[] { TodosFile, TodosFile + ".bak", RemindersFile, RemindersFile + ".bak" });

    internal static IReadOnlyList<TodoItem> All { get { lock (gate) return Visible().ToList(); } }

    internal static int CompletedCount { get { lock (gate) return Visible().Count(item => item.Done); } }

    internal static long CurrentScopeVersion() { lock (gate) return scopeVersion; }

    /// <summary>
    /// Open items: pinned first, then by due time (undated last), then newest first.
    /// </summary>
    internal static IReadOnlyList<TodoItem> Active()
    {
        lock (gate)
            return Visible().Where(item => !item.Done).OrderByDescending(item => item.Pinned)
                .ThenBy(item => item.Due ?? DateTime.MaxValue).ThenByDescending(item => item.Created).ToList();
    }

    internal static IReadOnlyList<TodoItem> Done()
    {
        lock (gate) return Visible().Where(item => item.Done).OrderByDescending(item => item.DoneAt ?? item.Created).ToList();
    }

    internal static TodoItem Find(int id) { lock (gate) return Visible().FirstOrDefault(item => item.Id == id); }

    internal static string RepeatLabel(RepeatRule repeat) => repeat switch
    {
        RepeatRule.Daily => "每天",
        RepeatRule.Weekdays => "工作日",
        RepeatRule.Weekly => "每周",
        RepeatRule.Monthly => "每月",
        RepeatRule.Yearly => "每年",
        _ => "不重复",
    };

    internal static TodoItem AddDetailed(string text, DateTime? due, RepeatRule repeat, TodoPriority priority,
        string notes = null, bool pinned = false, string fromNote = null, string fromNoteTitle = null)
    {
        TodoItem item;
        lock (gate)
        {
            Load();
            item = new TodoItem
            {
                Id = NextId(), Owner = owner, Text = text,
                Created = DateTime.Now, Due = due, Repeat = repeat, Priority = priority, Notes = notes, Pinned = pinned,
                FromNote = fromNote, FromNoteTitle = fromNoteTitle, CloudId = Guid.NewGuid().ToString(),
            };
            items.Add(item);
            Touch(item, true);
            Commit();
        }
        Changed?.Invoke();
        return item;
    }

    internal static void SaveDetails(TodoItem item, string text, DateTime? due, RepeatRule repeat, TodoPriority priority, string notes, bool pinned)
    {
        lock (gate)
        {
            bool details = item.Priority != priority || item.Notes != notes || item.Pinned != pinned;
            // A new due time is reminded of again.
            if (item.Due != due) reminded?.Remove(item.Id);
            item.Text = text; item.Due = due; item.Repeat = repeat; item.Priority = priority; item.Notes = notes; item.Pinned = pinned;
            Touch(item, details);
            Commit();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Completing a repeating dated item moves its due time to the next occurrence after now and
    /// keeps it open, recording when it was done. Returns false when the change was not saved.
    /// </summary>
    internal static bool SetDone(TodoItem item, bool done)
    {
        bool saved;
        lock (gate)
        {
            if (done && item.Repeat != RepeatRule.None && item.Due.HasValue)
            {
                DateTime now = DateTime.Now, next = item.Due.Value;
                do next = NextOccurrence(next, item.Repeat); while (next <= now);
                item.Due = next;
                item.Done = false;
            }
            else item.Done = done;
            item.DoneAt = done ? DateTime.Now : null;
            Touch(item, false);
            saved = Commit();
        }
        Changed?.Invoke();
        return saved;
    }

    internal static DateTime NextOccurrence(DateTime due, RepeatRule repeat)
    {
        switch (repeat)
        {
            case RepeatRule.Daily: return due.AddDays(1);
            case RepeatRule.Weekdays:
                do due = due.AddDays(1); while (due.DayOfWeek == DayOfWeek.Saturday || due.DayOfWeek == DayOfWeek.Sunday);
                return due;
            case RepeatRule.Weekly: return due.AddDays(7);
            case RepeatRule.Monthly: return due.AddMonths(1);
            case RepeatRule.Yearly: return due.AddYears(1);
            default: throw new ArgumentOutOfRangeException(nameof(repeat));
        }
    }

    /// <summary>
    /// An account's item stays as a deletion for the cloud until it is acknowledged.
    /// </summary>
    internal static void Delete(TodoItem item)
    {
        lock (gate)
        {
            reminded?.Remove(item.Id);
            if (item.Owner == null) items?.Remove(item);
            else { item.DeletedAt = DateTime.Now; Touch(item, false); }
            Commit();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Open dated items of the scope whose due time has come and was not yet reminded of.
    /// </summary>
    internal static IReadOnlyList<TodoItem> TakeDue()
    {
        lock (gate)
        {
            DateTime now = DateTime.Now;
            return Visible().Where(item => !item.Done && item.Due <= now &&
                !(reminded.TryGetValue(item.Id, out var at) && at == item.Due.Value)).ToList();
        }
    }

    internal static void MarkReminded(IReadOnlyList<TodoItem> due)
    {
        lock (gate)
        {
            Load();
            foreach (var item in due) if (item.Due.HasValue) reminded[item.Id] = item.Due.Value;
            Commit();
        }
    }

    /// <summary>
    /// Milliseconds until the next due time, between one second and the 30 s backstop.
    /// </summary>
    internal static double NextCheckInterval(DateTime now)
    {
        lock (gate)
        {
            DateTime? next = Visible().Where(item => !item.Done && item.Due > now).Min(item => item.Due);
            double wait = next.HasValue ? (next.Value - now).TotalMilliseconds : 30000;
            return Math.Clamp(wait, 1000, 30000);
        }
    }

    internal static bool TryFlush()
    {
        lock (gate) return !dirty || Commit();
    }

    internal static void ValidateStorageDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        ValidateMigrationData(directory);
    }

    /// <summary>
    /// Throws when the todo data in the folder can't be read; nothing is repaired or written.
    /// </summary>
    internal static void ValidateMigrationData(string directory)
    {
        Storage.ReadJson(Path.Combine(directory, TodosFile), () => new List<TodoItem>(), false);
        Storage.ReadJson(Path.Combine(directory, RemindersFile), () => new Dictionary<int, DateTime>(), false);
    }

    /// <summary>
    /// Reads the folder afresh (after a move or a privacy change); open editors no longer apply.
    /// </summary>
    internal static void ReloadStorage()
    {
        lock (gate) { items = null; reminded = null; dirty = false; scopeVersion++; Load(); }
        ScopeChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Called when the signed-in account changes: the list shows the new account's items.
    /// </summary>
    internal static void AccountChanged()
    {
        lock (gate) { owner = CloudSync.Current?.Session?.UserId; scopeVersion++; }
        ScopeChanged?.Invoke();
        Changed?.Invoke();
    }

    internal static bool HasPendingCloudChanges(string userId, bool includeDetails)
    {
        lock (gate) { Load(); return items.Any(item => item.Owner == userId && Pending(item, includeDetails)); }
    }

    /// <summary>
    /// Snapshots of the account's unacknowledged changes, for PushTodos to send.
    /// </summary>
    internal static IReadOnlyList<TodoItem> PrepareCloudChanges(string userId, bool includeDetails)
    {
        lock (gate) { Load(); return items.Where(item => item.Owner == userId && Pending(item, includeDetails)).Select(item => item.Copy()).ToList(); }
    }

    /// <summary>
    /// Clears the pending marks of the items the server stored, unless they changed since the
    /// snapshot was taken; an acknowledged deletion is dropped.
    /// </summary>
    internal static void AcknowledgeCloudChanges(string userId, IEnumerable<TodoItem> sent, bool detailsIncluded)
    {
        bool changed = false;
        lock (gate)
        {
            Load();
            foreach (var snapshot in sent)
            {
                var item = items.FirstOrDefault(existing => existing.Owner == userId && existing.CloudId == snapshot.CloudId);
                if (item == null || item.ChangeVersion != snapshot.ChangeVersion || !Pending(item, detailsIncluded)) continue;
                item.CloudPending = false;
                if (detailsIncluded) item.CloudDetailsPending = false;
                if (item.DeletedAt != null) items.Remove(item);
                changed = true;
            }
            if (!changed) return;
            Commit();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Merges a download into the account's items: a newer revision replaces the local copy, a
    /// deletion removes it, and an unacknowledged local change is kept on the newer revision so
    /// that the next push replaces the server's.
    /// </summary>
    internal static void MergeDownloaded(string userId, IEnumerable<TodoCloudEntry> entries)
    {
        bool changed = false;
        lock (gate)
        {
            Load();
            foreach (var entry in entries)
            {
                var item = items.FirstOrDefault(existing => existing.Owner == userId &&
                    string.Equals(existing.CloudId, entry.Id, StringComparison.OrdinalIgnoreCase));
                if (item != null && Pending(item, true))
                {
                    changed |= entry.Revision > item.CloudRevision;
                    item.CloudRevision = Math.Max(item.CloudRevision, entry.Revision);
                    continue;
                }
                if (item != null && entry.Revision <= item.CloudRevision) continue;
                changed |= item != null || !entry.DeletedAt.HasValue;
                if (entry.DeletedAt.HasValue)
                {
                    if (item != null) { items.Remove(item); reminded.Remove(item.Id); }
                    continue;
                }
                if (item == null)
                {
                    item = new TodoItem { Id = NextId(), Owner = userId, CloudId = entry.Id };
                    items.Add(item);
                }
                item.Text = entry.Text; item.Created = entry.CreatedAt.Value.ToLocalTime(); item.Due = entry.DueAt?.ToLocalTime();
                item.Done = entry.Done; item.DoneAt = entry.DoneAt?.ToLocalTime(); item.Repeat = entry.Repeat; item.CloudRevision = entry.Revision;
                if (entry.Priority.HasValue) item.Priority = entry.Priority.Value;
                if (entry.Notes != null) item.Notes = entry.Notes;
                if (entry.Pinned.HasValue) item.Pinned = entry.Pinned.Value;
            }
            if (!changed) return;
            Commit();
        }
        Changed?.Invoke();
    }

    private static int NextId() => items.Count == 0 ? 1 : items.Max(existing => existing.Id) + 1;

    private static bool Pending(TodoItem item, bool includeDetails) => item.CloudPending || includeDetails && item.CloudDetailsPending;

    private static void Touch(TodoItem item, bool details)
    {
        item.ChangeVersion++;
        if (item.Owner == null) return;
        item.CloudPending = true;
        if (details) item.CloudDetailsPending = true;
    }

    private static IEnumerable<TodoItem> Visible()
    {
        Load();
        return items.Where(item => item.Owner == owner && item.DeletedAt == null);
    }

    private static void Load()
    {
        if (items != null) return;
        owner = CloudSync.Current?.Session?.UserId;
        string directory = DirectoryPath;
        // Damaged data surfaces as the IOException the todo window reports in its list.
        try
        {
            reminded = Storage.ReadJson(Path.Combine(directory, RemindersFile), () => new Dictionary<int, DateTime>());
            items = Storage.ReadJson(Path.Combine(directory, TodosFile), () => new List<TodoItem>());
        }
        catch (InvalidDataException error) { throw new IOException(error.Message, error); }
    }

    /// <summary>
    /// Writes both files; a failure is logged and kept pending for TryFlush.
    /// </summary>
    private static bool Commit()
    {
        dirty = true;
        if (Storage.Incognito || items == null) return true;
        try
        {
            string directory = DirectoryPath;
            Storage.WriteText(Path.Combine(directory, TodosFile), JsonConvert.SerializeObject(items));
            Storage.WriteText(Path.Combine(directory, RemindersFile), JsonConvert.SerializeObject(reminded));
            dirty = false;
            return true;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            Program.LogError(error);
            return false;
        }
    }
}
