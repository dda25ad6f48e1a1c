using System;

namespace VelleTix.utils;

/// <summary>Tracks when queued cloud work became due, independently of the poll loop.</summary>
/// <remarks>Background polling must not refresh this state: otherwise a local edit made soon before
/// (or while) polling could remain locked until the next poll instead of starting its normal upload
/// debounce after polling completes.</remarks>
internal sealed class SyncSchedule
{
    /// <summary>
    /// If edits keep coming, each one moves the upload back by 30 seconds, but never past 2 minutes
    /// after the first pending edit.
    /// </summary>
    internal static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaximumUploadWait = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    DateTime pollAt = DateTime.MinValue, notBefore = DateTime.MinValue;
    /// <summary>
    /// Starts true so the first cycle after construction or Reset always uploads, even with no
    /// recorded edit.
    /// </summary>
    bool forceUpload = true;
    DateTime? firstPending, uploadAt;

    internal bool HasPendingUpload => forceUpload || uploadAt.HasValue;
    internal bool UploadDue(DateTime now) => forceUpload || uploadAt.HasValue && now >= uploadAt.Value;
    internal bool IsDue(DateTime now) => now >= notBefore && (now >= pollAt || UploadDue(now));

    /// <summary>Record a local file change; cap the delay so continual edits cannot starve backup.</summary>
    internal void Saved(DateTime now)
    {
        if (!firstPending.HasValue) firstPending = now;
        uploadAt = now + QuietPeriod;
        // Example: first edit at 0:00 and another at 1:45 gives 2:00, not 2:15.
        var latest = firstPending.Value + MaximumUploadWait;
        if (uploadAt > latest) uploadAt = latest;
    }

    /// <summary>Record files first found during a scan without postponing an existing edit quiet period.</summary>
    internal void Discovered(DateTime now)
    {
        if (!HasPendingUpload) Saved(now);
    }

    /// <summary>Move queued work into the cycle that is about to run.</summary>
    internal void Begin(bool upload)
    {
        if (!upload) return;
        // firstPending is cleared too, so the next edit starts a new two-minute cap.
        uploadAt = firstPending = null;
        forceUpload = false;
    }

    /// <summary>Finish a completed cycle. A failed cycle retries after the given delay and forces an upload.</summary>
    internal void Complete(DateTime now, TimeSpan? retry = null)
    {
        pollAt = now + (retry ?? PollInterval);
        // After a failure, notBefore blocks both polling and a due upload until the retry time.
        // After success it is cleared, so edits can upload before the next poll.
        notBefore = retry.HasValue ? pollAt : DateTime.MinValue;
        if (retry.HasValue) forceUpload = true;
    }

    internal void Reset()
    {
        pollAt = notBefore = DateTime.MinValue;
        uploadAt = firstPending = null;
        forceUpload = true;
    }
}
