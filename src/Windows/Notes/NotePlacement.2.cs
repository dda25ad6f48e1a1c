/*
 * Records and restores a note window's placement in native pixels. Capture stores the theme,
 * topmost state and DPI, plus the bounds and monitor device name when it can read them. Restore
 * clamps saved bounds into the matching monitor's work area and applies them once the window's
 * handle is created.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using VelleTix.utils;
using Rectangle = System.Drawing.Rectangle;

namespace VelleTix.Windows.Notes;

/// <summary>读取、恢复单个便签窗口的屏幕状态；与查找/窗口排版解耦。</summary>
internal static class NotePlacement
{
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr handle);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);

    internal static NoteMetadata Capture(Window window, int theme)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var metadata = new NoteMetadata
        {
            ThemeId = theme,
            Pinned = window.Topmost,
            Dpi = WindowDpi(window, handle),
        };
        // Without a handle, only the theme, pin state and DPI are stored.
        if (handle == IntPtr.Zero) return metadata;

        if (window.WindowState is WindowState.Normal)
        {
            if (GetWindowRect(handle, out var rect))
                metadata.Bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        else
        {
            // A minimized or maximized window's normal-state rectangle comes from RestoreBounds in
            // device-independent units and is converted to device pixels.
            var transform = HwndSource.FromHwnd(handle)?.CompositionTarget;
            if (transform is not null)
            {
                var restore = window.RestoreBounds;
                if (!restore.IsEmpty)
                {
                    restore.Transform(transform.TransformToDevice);
                    metadata.Bounds = Rectangle.FromLTRB((int)Math.Round(restore.Left), (int)Math.Round(restore.Top),
                        (int)Math.Round(restore.Right), (int)Math.Round(restore.Bottom));
                }
            }
        }
        // The monitor is recorded only when bounds were found.
        if (metadata.Bounds is { } bounds) metadata.Monitor = System.Windows.Forms.Screen.FromRectangle(bounds).DeviceName;
        return metadata;
    }

    private static int WindowDpi(Window window, IntPtr handle)
    {
        if (handle != IntPtr.Zero)
        {
            try
            {
                uint dpi = GetDpiForWindow(handle);
                if (dpi > 0) return (int)dpi;
            }
            catch (EntryPointNotFoundException) { }
        }
        // Reached when there is no handle, when GetDpiForWindow returns 0, or when user32 lacks
        // that export; WPF's DPI for the window is used instead.
        return (int)Math.Round(VisualTreeHelper.GetDpi(window).PixelsPerInchX);
    }

    /// <summary>恢复窗口初始放置；创建层负责决定它是否接受这份元数据。</summary>
    internal static void Restore(Window window, NoteMetadata metadata)
    {
        if (metadata.Bounds is not { } bounds || bounds.Width <= 0 || bounds.Height <= 0) return;
        var work = System.Windows.Forms.Screen.FromRectangle(bounds).WorkingArea;
        // The size is shrunk to fit first, then the origin is shifted inside. With a 1920 by 1040
        // work area at 0,0, a window 400 wide at x 1800 moves to x 1520.
        int width = Math.Min(bounds.Width, work.Width), height = Math.Min(bounds.Height, work.Height);
        int x = Math.Max(work.Left, Math.Min(bounds.Left, work.Right - width));
        int y = Math.Max(work.Top, Math.Min(bounds.Top, work.Bottom - height));
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Applied once the handle exists, in native pixels, with z-order and activation left alone
        // (0x14).
        window.SourceInitialized += (_, _) =>
        {
            _ = SetWindowPos(new WindowInteropHelper(window).Handle, IntPtr.Zero, x, y, width, height, 0x14);
        };
    }

    /// <summary>
    /// The field order matches the Win32 RECT layout that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect { internal int Left, Top, Right, Bottom; }
}
