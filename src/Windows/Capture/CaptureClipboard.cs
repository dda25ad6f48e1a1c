/*
 * Copies a bitmap or text to the Windows clipboard from pool threads, so that an older request
 * cannot overwrite a newer one. Each copy takes a ticket from the request counter plus the
 * clipboard sequence number at that moment. A newer ticket or a call to CancelPending makes older
 * tickets stale, and Publish checks staleness before every step. Publish writes only if the
 * clipboard is unchanged since the ticket was taken, or was changed only by this class's own
 * previous write, recorded in lastCopy. Data is built in movable global memory, which is freed
 * here unless the system has taken it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace VelleTix.Windows.Capture;

internal sealed class CaptureClipboard
{
    /// <summary>
    /// Standard clipboard format numbers for CF_DIBV5 and CF_UNICODETEXT.
    /// </summary>
    private const uint DibV5 = 17;
    private const uint UnicodeText = 13;
    /// <summary>
    /// GMEM_MOVEABLE combined with GMEM_ZEROINIT, so any bytes not written stay zero.
    /// </summary>
    private const uint MoveableAndZeroed = 0x0042;
    private const int RetryDelayMilliseconds = 30;
    /// <summary>
    /// Byte size of a BITMAPV5HEADER.
    /// </summary>
    private const int HeaderSize = 124;
    /// <summary>
    /// Guards the pairing of a new ticket with its sequence number, and the check-then-write of
    /// lastCopy.
    /// </summary>
    private readonly object publicationGate = new();
    private int request;
    private Publication? lastCopy;

    internal Task CopyAsync(BitmapSource source)
    {
        // A frozen image can be read on the pool thread.
        var image = source.IsFrozen ? source : (BitmapSource)source.GetAsFrozen();
        var (ticket, sequence) = BeginPublication();
        // Image copies try 10 times, about 300 ms of retries; failing after that faults the
        // returned task.
        return Task.Run(() => Publish(() => BuildDib(image), DibV5, ticket, sequence, 10, CancellationToken.None));
    }

    internal Task<bool> CopyTextAsync(string text, CancellationToken token = default)
    {
        // Empty text or an already cancelled token returns false without taking a ticket, so
        // pending copies stay valid.
        if (string.IsNullOrEmpty(text) || token.IsCancellationRequested)
            return Task.FromResult(false);
        return BeginTextCopy()(text, token);
    }

    /// <summary>
    /// Takes the ticket and sequence now and returns a function that publishes later; any copy
    /// begun in between makes this one stale.
    /// </summary>
    internal Func<string, CancellationToken, Task<bool>> BeginTextCopy()
    {
        var (ticket, sequence) = BeginPublication();
        return (text, token) => PublishTextAsync(text, ticket, sequence, token);
    }

    internal void CancelPending() => Interlocked.Increment(ref request);

    private (int Ticket, uint Sequence) BeginPublication()
    {
        lock (publicationGate)
            return (Interlocked.Increment(ref request), GetClipboardSequenceNumber());
    }

    private async Task<bool> PublishTextAsync(string text, int ticket, uint sequence, CancellationToken token)
    {
        if (string.IsNullOrEmpty(text) || !IsCurrent(ticket, token))
            return false;
        try
        {
            // Text gets 34 attempts, about one second; a clipboard that stays busy yields false
            // instead of an exception.
            return await Task.Run(() => Publish(() => BuildText(text), UnicodeText, ticket, sequence, 34, token)).ConfigureAwait(false);
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// A ticket stays current only until a later ticket or CancelPending bumps the counter.
    /// </summary>
    private bool IsCurrent(int ticket, CancellationToken token) => !token.IsCancellationRequested && ticket == Volatile.Read(ref request);

    private bool Publish(Func<IntPtr> buildData, uint format, int ticket, uint sequence, int attempts, CancellationToken token)
    {
        if (!IsCurrent(ticket, token))
            return false;
        // Data is built before the clipboard is opened, so the clipboard stays open as briefly as
        // possible.
        var data = buildData();
        var owner = IntPtr.Zero;
        try
        {
            if (!IsCurrent(ticket, token))
                return false;
            // HWND_MESSAGE is -3
            owner = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (owner == IntPtr.Zero)
                throw new Win32Exception();
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                if (!IsCurrent(ticket, token))
                    return false;
                // OpenClipboard fails while another process holds the clipboard, so the loop waits
                // 30 ms and retries.
                if (!OpenClipboard(owner)) { Thread.Sleep(RetryDelayMilliseconds); continue; }
                lock (publicationGate)
                try
                {
                    var current = GetClipboardSequenceNumber();
                    // The sequence is read again under the lock with the clipboard open, so the
                    // decision matches what will actually be replaced.
                    if (!IsCurrent(ticket, token) || !MayReplace(sequence, current, ticket, lastCopy))
                        return false;
                    if (!EmptyClipboard() || SetClipboardData(format, data) == IntPtr.Zero)
                        throw new Win32Exception();
                    data = IntPtr.Zero; // ownership belongs to the system after SetClipboardData
                    // Records the sequence numbers before and after this write, so a later ticket
                    // is allowed to overwrite it.
                    lastCopy = new Publication(current, GetClipboardSequenceNumber(), ticket);
                    return true;
                }
                finally { CloseClipboard(); }
            }
            // Running out of attempts is an error only for a request that is still current.
            if (IsCurrent(ticket, token))
                throw new ExternalException("剪贴板正在使用，请重试。");
            return false;
        }
        finally
        {
            if (owner != IntPtr.Zero)
                DestroyWindow(owner);
            if (data != IntPtr.Zero)
                GlobalFree(data);
        }
    }

    /// <summary>
    /// Example: ticket 4 began at sequence 50, then ticket 3 wrote and moved the sequence from 50
    /// to 51. Current 51 differs from 50, but lastCopy has ticket 3 &lt; 4, Before 50 and After 51,
    /// so ticket 4 may replace it. A change to 52 by another program blocks it.
    /// </summary>
    private static bool MayReplace(uint expected, uint current, int ticket, Publication? last)
        => expected == current || last is not null && last.Ticket < ticket && last.Before == expected && last.After == current;

    private static IntPtr BuildText(string text)
    {
        // Room for the characters plus a UTF-16 terminator: "abc" needs 8 bytes, and the last two
        // stay zero from the zeroed allocation. checked makes an overflow throw.
        var bytes = checked((uint)(text.Length + 1) * 2);
        var memory = GlobalAlloc(MoveableAndZeroed, (UIntPtr)bytes);
        if (memory == IntPtr.Zero)
            throw new OutOfMemoryException();
        try
        {
            var locked = GlobalLock(memory);
            if (locked == IntPtr.Zero)
                throw new Win32Exception();
            try { Marshal.Copy(text.ToCharArray(), 0, locked, text.Length); }
            finally { GlobalUnlock(memory); }
            return memory;
        }
        catch
        {
            GlobalFree(memory);
            throw;
        }
    }

    private static IntPtr BuildDib(BitmapSource image)
    {
        // Images in other formats are converted to Bgra32 so the bitfield masks below match the
        // bytes.
        var pixels = image.Format == System.Windows.Media.PixelFormats.Bgra32
            ? image : new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = checked(pixels.PixelWidth * 4);
        var imageBytes = checked(stride * pixels.PixelHeight);
        // Example: 100 x 50 pixels give a stride of 400, 20000 pixel bytes and a 20124-byte block.
        var memory = GlobalAlloc(MoveableAndZeroed, (UIntPtr)checked((uint)(imageBytes + HeaderSize)));
        if (memory == IntPtr.Zero)
            throw new OutOfMemoryException();
        try
        {
            var locked = GlobalLock(memory);
            if (locked == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                // A negative height marks the rows as top-down, matching the order CopyPixels
                // writes; Compression 3 is BI_BITFIELDS, which uses the masks.
                Marshal.StructureToPtr(new DibHeader
                {
                    Size = HeaderSize, Width = pixels.PixelWidth, Height = -pixels.PixelHeight, Planes = 1, BitCount = 32, Compression = 3,
                    ImageBytes = imageBytes, RedMask = 0x00FF0000, GreenMask = 0x0000FF00, BlueMask = 0x000000FF, AlphaMask = 0xFF000000,
                    ColorSpace = 0x73524742, Intent = 4
                }, locked, false);
                // Pixels are written directly after the header.
                pixels.CopyPixels(System.Windows.Int32Rect.Empty, IntPtr.Add(locked, HeaderSize), imageBytes, stride);
            }
            finally { GlobalUnlock(memory); }
            return memory;
        }
        catch
        {
            GlobalFree(memory);
            throw;
        }
    }

    /// <summary>
    /// Ticket and clipboard sequence numbers around one successful write.
    /// </summary>
    private sealed class Publication(uint before, uint after, int ticket)
    {
        internal readonly uint Before = before, After = after;
        internal readonly int Ticket = ticket;
    }

    /// <summary>
    /// Explicit offsets follow the BITMAPV5HEADER layout; fields not declared stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = HeaderSize)]
    private struct DibHeader
    {
        [FieldOffset(0)] internal int Size;
        [FieldOffset(4)] internal int Width;
        [FieldOffset(8)] internal int Height;
        [FieldOffset(12)] internal ushort Planes;
        [FieldOffset(14)] internal ushort BitCount;
        [FieldOffset(16)] internal int Compression;
        [FieldOffset(20)] internal int ImageBytes;
        [FieldOffset(40)] internal uint RedMask;
        [FieldOffset(44)] internal uint GreenMask;
        [FieldOffset(48)] internal uint BlueMask;
        [FieldOffset(52)] internal uint AlphaMask;
        [FieldOffset(56)] internal uint ColorSpace;
        [FieldOffset(108)] internal int Intent;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint style, string windowClass, string? name, uint flags,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
