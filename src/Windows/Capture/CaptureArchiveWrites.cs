/*
 * Runs PNG archive writes one after another on the thread pool, in queue order, and lets callers
 * wait for the result of a given id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using VelleTix.utils;

namespace VelleTix.Windows.Capture;

internal sealed class CaptureArchiveWrites
{
    private readonly Dictionary<string, Task<Exception?>> pending = new();
    private Task tail = Task.CompletedTask;

    internal void Queue(string id, BitmapSource image)
    {
        // The image is frozen, after cloning if needed, so the pool thread can read it.
        if (!image.IsFrozen)
        {
            image = image.CloneCurrentValue();
            image.Freeze();
        }
        // Chains onto the previous write whatever its outcome; Write catches its own errors and
        // returns them.
        var write = tail.ContinueWith(_ => Write(id, image), default, TaskContinuationOptions.None, TaskScheduler.Default);
        // A repeated id keeps only its latest write.
        pending[id] = write;
        tail = write;
    }

    internal Exception? Wait(string id)
    {
        // An unknown or already awaited id returns null.
        if (!pending.TryGetValue(id, out var write))
            return null;
        pending.Remove(id);
        return write.GetAwaiter().GetResult();
    }

    internal void Drain() => tail.GetAwaiter().GetResult();

    private static Exception? Write(string id, BitmapSource image)
    {
        try
        {
            ScreenshotArchive.SavePng(id, stream => CaptureBitmap.Write(stream, image, false));
            return null;
        }
        catch (Exception exception)
        {
            Program.LogError(exception);
            return exception;
        }
    }
}
