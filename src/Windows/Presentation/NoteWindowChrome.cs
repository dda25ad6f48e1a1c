/*
 * Hooks a WPF window's native message loop once its handle exists and answers two messages. It
 * claims DPI-scaled size requests so Windows does not rescale the window, and it maps non-client
 * hit tests within a few units of the border to resize edges. The hook and the DpiChanged handler
 * are attached on SourceInitialized and removed on Closed.
 */
using System.Windows;
using System.Windows.Interop;

namespace VelleTix.Windows.Presentation
{
    /// <summary>
    /// Native edge-resize hit testing for note windows, which also keep their
    /// pixel size when the monitor DPI changes.
    /// </summary>
    internal sealed class NoteWindowChrome
    {
        /// <summary>
        /// These are WM_NCHITTEST and WM_GETDPISCALEDSIZE. The margin is in device-independent
        /// units, the same units PointFromScreen returns.
        /// </summary>
        private const int HitTestMessage = 0x0084;
        private const int GetDpiScaledSizeMessage = 0x02e4;
        private const double ResizeMargin = 5;

        // The documented Win32 WM_NCHITTEST return codes, HTLEFT..HTBOTTOMRIGHT.
        private const int Left = 10, Right = 11, Top = 12, TopLeft = 13, TopRight = 14;
        private const int Bottom = 15, BottomLeft = 16, BottomRight = 17;

        private readonly Window window;
        private HwndSource source;

        internal NoteWindowChrome(Window window)
        {
            this.window = window;
            window.SourceInitialized += Connect;
            window.Closed += Disconnect;
        }

        private void Connect(object sender, System.EventArgs e)
        {
            // SourceInitialized is the first point at which the window has an HwndSource to hook.
            source = (HwndSource)PresentationSource.FromVisual(window);
            source.DpiChanged += PreserveRenderScale;
            source.AddHook(HandleMessage);
        }

        private void Disconnect(object sender, System.EventArgs e)
        {
            if (source == null)
            {
                return;
            }
            source.DpiChanged -= PreserveRenderScale;
            if (!source.IsDisposed)
            {
                source.RemoveHook(HandleMessage);
            }
        }

        private static void PreserveRenderScale(object sender, HwndDpiChangedEventArgs e)
        {
            // Marking the event handled suppresses WPF's own response to the DPI change for this
            // window.
            e.Handled = true;
        }

        private System.IntPtr HandleMessage(System.IntPtr hwnd, int message,
            System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (message == GetDpiScaledSizeMessage)
            {
                // A nonzero answer claims the size computation instead of letting Windows scale
                // the window size linearly for the new DPI.
                handled = true;
                return new System.IntPtr(1);
            }

            // In any state but Normal, or when resizing is off, returning zero without setting
            // handled leaves hit testing to default processing.
            if (message != HitTestMessage || window.WindowState != WindowState.Normal
                || window.ResizeMode == ResizeMode.NoResize
                || window.ResizeMode == ResizeMode.CanMinimize)
            {
                return System.IntPtr.Zero;
            }
            // lParam of WM_NCHITTEST is the cursor in screen pixels.
            long point = lParam.ToInt64();
            // The short casts keep the sign, so positions on monitors left of or above the primary
            // stay correct. For example, lParam 0xFFF60064 gives x 100 and y -10.
            var screen = new Point(unchecked((short)point), unchecked((short)(point >> 16)));
            int edge = ResizeEdge(window.PointFromScreen(screen), window.ActualWidth, window.ActualHeight);
            if (edge == 0)
            {
                return System.IntPtr.Zero;
            }
            handled = true;
            return new System.IntPtr(edge);
        }

        /// <summary>
        /// Maps a point in the window to a resize hit-test code, or 0 for the
        /// client area.
        /// </summary>
        private static int ResizeEdge(Point point, double width, double height)
        {
            if (point.X < 0 || point.Y < 0 || point.X >= width || point.Y >= height)
            {
                return 0;
            }
            // For a 300 × 200 window, (2, 100) gives Left and (298, 198) gives BottomRight. The
            // left and top tests use < while the right and bottom tests use <=.
            bool left = point.X < ResizeMargin;
            bool right = width - point.X <= ResizeMargin;
            if (point.Y < ResizeMargin)
            {
                return left ? TopLeft : right ? TopRight : Top;
            }
            if (height - point.Y <= ResizeMargin)
            {
                return left ? BottomLeft : right ? BottomRight : Bottom;
            }
            return left ? Left : right ? Right : 0;
        }
    }
}
