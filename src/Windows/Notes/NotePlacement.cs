/*
 * Saves and reapplies a note window's placement in device pixels. Capture reads theme, pin state,
 * DPI, bounds and monitor name into NoteMetadata. Restore clamps the stored bounds into the
 * working area of the matching monitor and applies them with SetWindowPos once the window handle
 * exists.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using VelleTix.utils;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace VelleTix.Windows.Notes {
    internal static class NotePlacement {
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeRect { internal int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr handle);
        [DllImport("user32.dll")] internal static extern bool SetWindowPos(
            IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);

        internal static NoteMetadata Capture(Window window, int theme) {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            NoteMetadata metadata = new NoteMetadata { ThemeId = theme, Pinned = window.Topmost,
                Dpi = WindowDpi(window, handle) };
            // Without a handle, no bounds or monitor are recorded, and Restore later leaves
            // placement alone.
            if (handle == IntPtr.Zero) return metadata;
            // A normal window's rectangle comes in screen pixels from GetWindowRect. A minimized
            // or maximized window stores RestoreBounds instead; WPF gives these in
            // device-independent units and TransformToDevice converts them, so both branches store
            // the same unit.
            if (window.WindowState == WindowState.Normal) {
                if (GetWindowRect(handle, out NativeRect rect))
                    metadata.Bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            } else {
                CompositionTarget target = System.Windows.Interop.HwndSource.FromHwnd(handle)?.CompositionTarget;
                if (target != null && !window.RestoreBounds.IsEmpty) {
                    Rect restored = window.RestoreBounds;
                    restored.Transform(target.TransformToDevice);
                    metadata.Bounds = Rectangle.FromLTRB(
                        (int)Math.Round(restored.Left), (int)Math.Round(restored.Top),
                        (int)Math.Round(restored.Right), (int)Math.Round(restored.Bottom));
                }
            }
            if (metadata.Bounds.HasValue)
                metadata.Monitor = WinFormsScreen.FromRectangle(metadata.Bounds.Value).DeviceName;
            return metadata;
        }

        private static int WindowDpi(Window window, IntPtr handle) {
            if (handle != IntPtr.Zero) {
                try {
                    // GetDpiForWindow is tried first. A zero result or a missing user32 export
                    // falls back to WPF's DPI for the visual, rounded from PixelsPerInchX.
                    uint dpi = GetDpiForWindow(handle);
                    if (dpi > 0) return (int)dpi;
                } catch (EntryPointNotFoundException) {
                }
            }
            return (int)Math.Round(VisualTreeHelper.GetDpi(window).PixelsPerInchX);
        }

        internal static void Restore(Window window, NoteMetadata metadata) {
            if (!metadata.Bounds.HasValue) return;
            Rectangle requested = metadata.Bounds.Value;
            if (requested.Width <= 0 || requested.Height <= 0) return;
            // Screen.FromRectangle picks the monitor with the largest overlap. The size is shrunk
            // to fit, then the origin is clamped: with a working area 1920 wide, a stored left of
            // 1800 and width 400, x becomes max(0, min(1800, 1520)) = 1520.
            Rectangle area = WinFormsScreen.FromRectangle(requested).WorkingArea;
            int width = Math.Min(requested.Width, area.Width);
            int height = Math.Min(requested.Height, area.Height);
            int x = Math.Max(area.Left, Math.Min(requested.Left, area.Right - width));
            int y = Math.Max(area.Top, Math.Min(requested.Top, area.Bottom - height));
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // SetWindowPos needs the HWND, which exists only from SourceInitialized on. Passing
            // pixel values there bypasses WPF's unit conversion.
            window.SourceInitialized += (sender, args) => {
                SetWindowPos(new WindowInteropHelper(window).Handle, IntPtr.Zero, x, y, width, height, 0x0014);
            };
        }
    }
}
