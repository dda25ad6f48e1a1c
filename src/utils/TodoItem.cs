using System;
using Newtonsoft.Json;

namespace VelleTix.utils;

internal enum TodoPriority { Normal, Important, Urgent }

internal enum RepeatRule { None, Daily, Weekdays, Weekly, Monthly, Yearly }

/// <summary>
/// One todo as TodoStore keeps it in todos.json. Owner is the account whose list holds it (null
/// while signed out); CloudPending and CloudDetailsPending mark changes the cloud has not yet
/// acknowledged, and ChangeVersion tells an acknowledged snapshot from a later edit.
/// </summary>
internal sealed class TodoItem
{
    public int Id { get; set; }
    public string Owner { get; set; }
    public string Text { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Due { get; set; }
    public bool Done { get; set; }
    public DateTime? DoneAt { get; set; }
    public RepeatRule Repeat { get; set; }
    public TodoPriority Priority { get; set; }
    public string Notes { get; set; }
    public bool Pinned { get; set; }
    public string FromNote { get; set; }
    public string FromNoteTitle { get; set; }
    public string CloudId { get; set; }
    public long CloudRevision { get; set; }
    public DateTime? DeletedAt { get; set; }
    public bool CloudPending { get; set; }
    public bool CloudDetailsPending { get; set; }
    public long ChangeVersion { get; set; }

    [JsonIgnore]
    public bool IsOverdue => !Done && Due.HasValue && Due.Value < DateTime.Now;

    internal TodoItem Copy() => (TodoItem)MemberwiseClone();
}
