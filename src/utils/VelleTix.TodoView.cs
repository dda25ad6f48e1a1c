using VelleTix.utils;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Point              = System.Windows.Point;
using Size               = System.Windows.Size;
using WpfOrientation     = System.Windows.Controls.Orientation;

namespace VelleTix.utils;

/// <summary>One todo row as exchanged with the cloud.</summary>
internal sealed class TodoCloudEntry
{
	public string Id { get; set; }
	public string Text { get; set; }
	public DateTime? CreatedAt { get; set; }
	public DateTime? DueAt { get; set; }
	public bool Done { get; set; }
	public DateTime? DoneAt { get; set; }
	public RepeatRule Repeat { get; set; }
	public long Revision { get; set; }
	public DateTime? DeletedAt { get; set; }
	/// <summary>
	/// Priority and Pinned are nullable, so an entry can leave them unset instead of carrying a
	/// default value.
	/// </summary>
	public TodoPriority? Priority { get; set; }
	public string Notes { get; set; }
	public bool? Pinned { get; set; }
}
