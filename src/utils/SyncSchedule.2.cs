/*
 * Decides when a sync cycle should run, combining periodic polling with debounced uploads after
 * local saves. Saved pushes the upload time back after each save, but never further than a fixed
 * wait after the first pending save. Begin clears the pending upload when an uploading cycle
 * starts. Complete schedules the next poll, or on a retry blocks all work until the retry time and
 * forces an upload. A new instance, like Reset, forces an immediate upload.
 */
using System;

namespace VelleTix.utils;

internal sealed class SyncSchedule
{
    internal static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan MaximumUploadWait = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    private DateTime? firstPending;
    private DateTime pollAt = DateTime.MinValue;
    private DateTime notBefore = DateTime.MinValue;
    private bool forceUpload = true;
    private DateTime? uploadAt;

    internal bool HasPendingUpload => forceUpload || uploadAt.HasValue;
    internal bool UploadDue(DateTime now) => forceUpload || (uploadAt.HasValue && now >= uploadAt.Value);
    /// <summary>
    /// notBefore blocks both polling and uploads, even a forced upload.
    /// </summary>
    internal bool IsDue(DateTime now) => now >= notBefore && (now >= pollAt || UploadDue(now));

    internal void Saved(DateTime now)
    {
        firstPending ??= now;
        // First save at 0s sets the upload for 10s; saves every 5s keep pushing it back, but a
        // save at 55s would give 65s and is capped at 60s.
        uploadAt = now + QuietPeriod;
        var maximum = firstPending.Value + MaximumUploadWait;
        if (uploadAt > maximum) uploadAt = maximum;
    }

    internal void Discovered(DateTime now)
    {
        // Changes found elsewhere schedule an upload only if none is pending, so they never
        // postpone an existing one.
        if (!HasPendingUpload) Saved(now);
    }

    internal void Begin(bool upload)
    {
        if (!upload) return;
        // Saves made during the cycle start a new pending window.
        firstPending = uploadAt = null;
        forceUpload = false;
    }

    internal void Complete(DateTime now, TimeSpan? retry = null)
    {
        pollAt = now + (retry ?? PollInterval);
        // After a normal completion, notBefore is cleared, so a save can trigger an upload before
        // the next poll. After a retry, nothing runs until the retry time.
        notBefore = retry.HasValue ? pollAt : DateTime.MinValue;
        if (retry.HasValue) forceUpload = true;
    }

    internal void Reset()
    {
        pollAt = notBefore = DateTime.MinValue;
        firstPending = uploadAt = null;
        forceUpload = true;
    }
}
