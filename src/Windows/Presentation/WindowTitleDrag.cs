/*
 * Moves a window by hand while the left button is held on a title element. Begin records the
 * cursor and window origins and captures the mouse. Move and Release then shift the window by the
 * cursor's travel through CaptureScreen.Move, and End detaches the handlers and releases capture.
 * A drag that ends with net movement reports the release cursor and the offset to the callback;
 * losing capture ends the drag without reporting.
 */
using VelleTix.Windows.Capture;
using VelleTix.Windows.Notes;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DrawingPoint = System.Drawing.Point;

namespace VelleTix.Windows.Presentation
{
    internal sealed class WindowTitleDrag
    {
        private readonly Window window;
        private readonly Action<DrawingPoint, DrawingPoint> released;
        private UIElement? surface;
        private IntPtr handle;
        private DrawingPoint cursorOrigin;
        private DrawingPoint windowOrigin;
        private DrawingPoint position;

        internal WindowTitleDrag(Window window, Action<DrawingPoint, DrawingPoint> released)
        {
            this.window = window;
            this.released = released;
        }

        internal bool IsActive => surface is not null;

        internal void Begin(UIElement title, MouseButtonEventArgs args)
        {
            // Drags start only from a single press on a window in its normal state, and not when
            // the press landed on a button inside the title.
            if (IsActive || window.WindowState != WindowState.Normal
                || args.ClickCount != 1
                || args.ButtonState != MouseButtonState.Pressed
                || IsTitleButton(args.OriginalSource as DependencyObject, title))
            {
                return;
            }
            var handle = new WindowInteropHelper(window).Handle;
            // A drag needs a window handle, a cursor reading, the window's screen rectangle and
            // mouse capture; if any of these fails, no state is stored.
            if (handle == IntPtr.Zero || !TryReadCursor(out var cursor)
                || !NotePlacement.GetWindowRect(handle, out var bounds)
                || !title.CaptureMouse())
            {
                return;
            }
            surface = title;
            this.handle = handle;
            cursorOrigin = cursor;
            windowOrigin = position = new DrawingPoint(bounds.Left, bounds.Top);
            title.MouseMove += Move;
            title.MouseLeftButtonUp += Release;
            title.LostMouseCapture += Cancel;
            // Marking the press handled stops it from travelling further up the route.
            args.Handled = true;
        }

        private void Move(object sender, MouseEventArgs args)
        {
            // A move seen after the left button is already up ends the drag without reporting.
            if (args.LeftButton != MouseButtonState.Pressed)
            {
                End();
                return;
            }
            if (TryReadCursor(out var cursor))
            {
                UpdatePosition(cursor);
            }
            args.Handled = true;
        }

        private void Release(object sender, MouseButtonEventArgs args)
        {
            bool hasCursor = TryReadCursor(out var cursor);
            if (hasCursor)
            {
                UpdatePosition(cursor);
            }
            // The offset is taken before End, and position holds the last location that
            // CaptureScreen.Move accepted.
            var offset = new DrawingPoint(position.X - windowOrigin.X,
                position.Y - windowOrigin.Y);
            End();
            args.Handled = true;
            if (hasCursor && !offset.IsEmpty)
            {
                released(cursor, offset);
            }
        }

        private void Cancel(object sender, MouseEventArgs args)
        {
            End();
        }

        private void UpdatePosition(DrawingPoint cursor)
        {
            // The window follows the cursor's travel since the press. For example, a window at
            // (100, 50), a press at (300, 60) and the cursor now at (340, 90) give (140, 80). The
            // position updates only when the move call succeeds.
            var next = new DrawingPoint(windowOrigin.X + cursor.X - cursorOrigin.X,
                windowOrigin.Y + cursor.Y - cursorOrigin.Y);
            if (next != position && CaptureScreen.Move(handle, next))
            {
                position = next;
            }
        }

        private void End()
        {
            var current = surface;
            if (current is null)
            {
                return;
            }
            // Clearing surface and unsubscribing before releasing capture means the
            // LostMouseCapture this raises does not re-enter through Cancel.
            surface = null;
            handle = IntPtr.Zero;
            current.MouseMove -= Move;
            current.MouseLeftButtonUp -= Release;
            current.LostMouseCapture -= Cancel;
            if (current.IsMouseCaptured)
            {
                current.ReleaseMouseCapture();
            }
        }

        private static bool IsTitleButton(DependencyObject? source, UIElement title)
        {
            // Walks up from the press target, using the logical parent for non-visual elements
            // such as text runs, and stops at the title; any ButtonBase on the way counts as a
            // title button.
            for (var current = source; current is not null && current != title;
                current = current is Visual ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current))
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TryReadCursor(out DrawingPoint cursor)
        {
            try
            {
                cursor = CaptureScreen.Cursor;
                return true;
            }
            catch (InvalidOperationException)
            {
                cursor = default;
                return false;
            }
        }
    }
}
