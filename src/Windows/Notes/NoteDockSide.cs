namespace VelleTix.Windows.Notes;

/// <summary>
/// The screen edge a docked note hides at.
/// </summary>
internal enum NoteDockSide { Left, Right, Top }
