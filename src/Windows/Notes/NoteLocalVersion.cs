/*
 * Holds an immutable key and the time it was saved.
 */
using System;

namespace VelleTix.Windows.Notes;

internal sealed class NoteLocalVersion(string key, DateTimeOffset savedAt) {
    internal string Key { get; } = key;
    internal DateTimeOffset SavedAt { get; } = savedAt;
}
