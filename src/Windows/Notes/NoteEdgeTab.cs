/*
 * Shows a hidden note as a small always-on-top tab on the left, right or top edge of a screen;
 * clicking the tab calls the reveal callback. TryCreate picks the edge from the cursor, the drag
 * travel and the note's rectangle, looks for a free slot along that edge away from other visible
 * tabs, and assigns the lowest unused index. All geometry is in physical pixels inside
 * PhysicalDpiScope, with DIP sizes scaled by the monitor's DPI factor. Dragging the tab reruns the
 * same slot search on every mouse move, so the tab slides along its edge. MoveNoteBeside and
 * ShowWindowBeside then place the note next to the tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VelleTix.Windows.Capture;
using VelleTix.Windows.Presentation;
using WpfApplication = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Brushes = System.Windows.Media.Brushes;

namespace VelleTix.Windows.Notes
{
    internal sealed class NoteEdgeTab : Window
    {
        /// <summary>
        /// Tab sizes are in DIPs: the short side lies across the edge and the long side runs along
        /// it, so a Top tab is 68×28 and a Left or Right tab is 28×68.
        /// </summary>
        private const int ShortSide = 28;
        private const int LongSide = 68;
        private const string DefaultCaption = "小羊便签";
        /// <summary>
        /// Any of these ends the caption's first line, including the Unicode next-line,
        /// line-separator and paragraph-separator characters.
        /// </summary>
        private static readonly char[] LineBreaks =
        {
            '\r', '\n', '\u0085', '\u2028', '\u2029'
        };
        private static readonly ControlTemplate TabButtonTemplate = CreateTabButtonTemplate();

        private readonly NoteDockSide side;
        /// <summary>
        /// Physical-pixel rectangle chosen at creation; PixelBounds falls back to it while no
        /// window handle exists.
        /// </summary>
        private readonly Rectangle bounds;
        /// <summary>
        /// Returns the physical bounds of the other visible tabs; it is queried again on each drag
        /// step.
        /// </summary>
        private readonly Func<IEnumerable<Rectangle>> occupied;
        private readonly Border plate;
        private readonly Button button;
        private readonly TextBlock caption;
        /// <summary>
        /// Cursor position at the press, in physical pixels; null when no press is being tracked.
        /// </summary>
        private System.Drawing.Point? pressedAt;
        private Rectangle dragStart;
        private Rectangle dragWorkArea;
        private System.Drawing.Point dragPosition;
        private System.Drawing.Size dragThreshold;
        private int dragGap;
        /// <summary>
        /// Becomes true once travel passes the system drag threshold, and stays true until
        /// ResetDrag.
        /// </summary>
        private bool dragging;

        internal int Index { get; }
        /// <summary>
        /// Reads the live window rectangle in physical pixels; if the handle is not created yet or
        /// GetWindowRect fails, it returns the creation bounds.
        /// </summary>
        internal Rectangle PixelBounds
        {
            get
            {
                using (new CaptureScreen.PhysicalDpiScope())
                {
                    IntPtr handle = new WindowInteropHelper(this).Handle;
                    return handle != IntPtr.Zero
                        && NotePlacement.GetWindowRect(handle, out NotePlacement.NativeRect rect)
                            ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
                            : bounds;
                }
            }
        }

        private NoteEdgeTab(int index, NoteDockSide side, Rectangle bounds,
            string title, Action reveal, NoteTheme theme,
            Func<IEnumerable<Rectangle>> occupied, string actionName)
        {
            Index = index;
            this.side = side;
            this.bounds = bounds;
            this.occupied = occupied;

            // Only a Top tab lies horizontally; Left and Right tabs are both vertical.
            bool horizontal = side == NoteDockSide.Top;
            Width = horizontal ? LongSide : ShortSide;
            Height = horizontal ? ShortSide : LongSide;
            WindowStyle = WindowStyle.None;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            // Showing the tab must not take focus from whatever the user is working in.
            ShowActivated = false;
            // Keep its deliberately small geometry stable under fractional scales.
            UseLayoutRounding = true;
            // The full first line goes to the tooltip and the automation name, while the visible
            // caption is cut to four text elements.
            string captionText = FirstLineCaption(title);
            caption = new TextBlock
            {
                Text = FormatCaption(captionText, horizontal),
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
                LineHeight = 15.5,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            button = new Button
            {
                Template = TabButtonTemplate,
                Content = caption,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                ToolTip = captionText
            };
            // When actionName is null, screen readers get a generated name built from the index
            // and the caption.
            System.Windows.Automation.AutomationProperties.SetName(button,
                actionName ?? $"展开便签 {index.ToString(CultureInfo.InvariantCulture)} · {captionText}");
            button.Click += (sender, args) => reveal();
            // Drag handling uses Preview events so it runs before the button's own mouse handling;
            // after a real drag, EndDrag marks the release handled.
            button.PreviewMouseLeftButtonDown += BeginDrag;
            button.PreviewMouseMove += UpdateDrag;
            button.PreviewMouseLeftButtonUp += EndDrag;
            // Losing capture, for example to another window, drops the press so a later move
            // cannot resume a stale drag.
            button.LostMouseCapture += (sender, args) => ResetDrag();
            plate = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(7),
                BorderThickness = new System.Windows.Thickness(1),
                Child = button
            };
            Content = plate;
            ApplyTheme(theme);

            // Once the HWND exists, the tab is placed with SetWindowPos (no z-order change, no
            // activation) in physical pixels, the unit bounds is computed in, rather than through
            // WPF's DIP-based Left and Top.
            SourceInitialized += (sender, args) =>
            {
                using (new CaptureScreen.PhysicalDpiScope())
                    NotePlacement.SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero,
                        bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0004 | 0x0010);
            };
        }

        /// <summary>
        /// Snapshots the state the drag is measured against. At a scale of 1.5, a 4-DIP drag
        /// distance becomes a 6 px threshold and the 4-DIP gap becomes 6 px. The event is not
        /// handled, so the button still captures the mouse on press.
        /// </summary>
        private void BeginDrag(object sender, MouseButtonEventArgs args)
        {
            using var _ = new CaptureScreen.PhysicalDpiScope();
            pressedAt = System.Windows.Forms.Cursor.Position;
            dragStart = PixelBounds;
            dragPosition = dragStart.Location;
            dragWorkArea = System.Windows.Forms.Screen.FromRectangle(dragStart).WorkingArea;
            DpiScale scale = VisualTreeHelper.GetDpi(this);
            dragThreshold = new System.Drawing.Size(
                Scale(SystemParameters.MinimumHorizontalDragDistance, scale.DpiScaleX),
                Scale(SystemParameters.MinimumVerticalDragDistance, scale.DpiScaleY));
            dragGap = Scale(4,
                side == NoteDockSide.Top ? scale.DpiScaleX : scale.DpiScaleY);
        }

        private void UpdateDrag(object sender, MouseEventArgs args)
        {
            // Marks the move handled only while a drag is active, so ordinary hovering is left
            // alone.
            if (args.LeftButton == MouseButtonState.Pressed && FollowDrag())
                args.Handled = true;
        }

        // Press position plus the raw cursor delta gives stable 1px-per-Windows-
        // DIP travel. Updates are physical-clamped so mixed-DPI screens never
        // combine x and y offsets from different scale factors.
        private bool FollowDrag()
        {
            // Requires both a recorded press and the button's mouse capture; without capture, a
            // move after the release would still look like a drag.
            if (!pressedAt.HasValue || !button.IsMouseCaptured) return false;
            using var _ = new CaptureScreen.PhysicalDpiScope();
            System.Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
            System.Drawing.Point start = pressedAt.Value;
            var travel = new System.Drawing.Point(cursor.X - start.X, cursor.Y - start.Y);
            // Below the threshold on both axes this is still a click. With a 6×6 threshold, travel
            // of (3, -5) does not start a drag. Once dragging, any travel counts.
            if (!dragging && Math.Abs(travel.X) < dragThreshold.Width
                && Math.Abs(travel.Y) < dragThreshold.Height) return false;
            dragging = true;
            // Other tabs are read again on each step, so tabs that appear or hide during the drag
            // are respected.
            System.Drawing.Rectangle? position = FindDraggedTabBounds(side, dragWorkArea,
                dragStart, travel, dragGap, occupied());
            // dragPosition changes only after CaptureScreen.Move succeeds, so a failed move is
            // tried again on the next event.
            if (position.HasValue && position.Value.Location != dragPosition)
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                if (CaptureScreen.Move(handle, position.Value.Location))
                    dragPosition = position.Value.Location;
            }
            // Returns true even when no free slot was found, so the event stays handled while
            // dragging.
            return true;
        }

        private void EndDrag(object sender, MouseButtonEventArgs args)
        {
            // Applies the final cursor position at release; after a real drag it also ends
            // capture, which raises LostMouseCapture and resets the state again.
            if (FollowDrag())
            {
                args.Handled = true;
                button.ReleaseMouseCapture();
            }
            // A plain click also clears the press so the next press starts fresh.
            ResetDrag();
        }

        private void ResetDrag()
        {
            pressedAt = null;
            dragging = false;
        }

        /// <summary>
        /// Sets fixed brushes from the theme. Calling it after FollowCardTheme replaces the
        /// resource references with these local values.
        /// </summary>
        internal void ApplyTheme(NoteTheme theme)
        {
            plate.Background = NoteThemeBrushes.EdgeChrome(theme);
            plate.BorderBrush = NoteThemeBrushes.Divider(theme);
            caption.Foreground = NoteThemeBrushes.ChromeText(theme);
        }

        /// <summary>
        /// Binds the plate and caption to card-theme resources, so they change whenever those
        /// resources change.
        /// </summary>
        internal void FollowCardTheme()
        {
            DesktopCardTheme.UseOn(this);
            plate.SetResourceReference(Border.BackgroundProperty, "CardTheme.Chrome");
            plate.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
            caption.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
        }

        /// <summary>
        /// Null or empty text gives the default caption. "Buy milk\nEggs" gives "Buy milk". "
        /// \r\nBody" trims to an empty first line and also gives the default caption.
        /// </summary>
        internal static string FirstLineCaption(string text)
        {
            if (string.IsNullOrEmpty(text)) return DefaultCaption;
            int lineEnd = text.IndexOfAny(LineBreaks);
            string firstLine = (lineEnd < 0 ? text : text.Substring(0, lineEnd)).Trim();
            return firstLine.Length == 0 ? DefaultCaption : firstLine;
        }

        /// <summary>
        /// Works on text elements, so surrogate pairs and combining marks stay whole, and keeps at
        /// most four. A vertical tab stacks them one per line, so "Meeting" becomes "M\ne\ne\nt".
        /// </summary>
        internal static string FormatCaption(string title, bool horizontal)
        {
            var textElements = StringInfo.GetTextElementEnumerator(FirstLineCaption(title));
            var visible = new List<string>(4);
            while (visible.Count < 4 && textElements.MoveNext())
                visible.Add(textElements.GetTextElement());
            return string.Join(horizontal ? "" : "\n", visible);
        }

        /// <summary>
        /// Returns null when the cursor is on no screen, the note has no readable window rectangle,
        /// no edge qualifies or no slot is free. The edge threshold is 18 DIPs, scaled by the
        /// larger of the two DPI factors.
        /// </summary>
        internal static NoteEdgeTab TryCreate(Window note, System.Drawing.Point cursor,
            System.Drawing.Point travel, string title, Action reveal, NoteTheme theme,
            string actionName = null)
        {
            using var _ = new CaptureScreen.PhysicalDpiScope();
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            System.Windows.Forms.Screen screen = screens.FirstOrDefault(candidate =>
                candidate.Bounds.Contains(cursor));
            if (screen == null) return null;
            IntPtr handle = new WindowInteropHelper(note).Handle;
            if (handle == IntPtr.Zero
                || !NotePlacement.GetWindowRect(handle, out NotePlacement.NativeRect rect))
                return null;
            var noteBounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            Rectangle work = screen.WorkingArea;
            DpiScale scale = VisualTreeHelper.GetDpi(note);
            NoteDockSide? side = FindDockSide(cursor, noteBounds, travel, screen.Bounds, work,
                screens.Select(candidate => candidate.Bounds),
                Scale(18, Math.Max(scale.DpiScaleX, scale.DpiScaleY)));
            if (side == null) return null;
            bool horizontal = side.Value == NoteDockSide.Top;
            var size = new System.Drawing.Size(
                Scale(horizontal ? LongSide : ShortSide, scale.DpiScaleX),
                Scale(horizontal ? ShortSide : LongSide, scale.DpiScaleY));
            // Declared before the search because EdgeTabs captures it. After creation, the new
            // tab's own PhysicalBounds callback excludes the tab itself, so it never blocks its
            // own drag.
            NoteEdgeTab tab = null;
            System.Drawing.Rectangle? bounds = FindTabBounds(side.Value, work, cursor, size,
                Scale(4, horizontal ? scale.DpiScaleX : scale.DpiScaleY),
                PhysicalBounds());
            if (bounds == null) return null;
            // Takes the lowest positive index not used by a visible tab: if tabs 1, 2 and 4 exist,
            // the new tab gets 3.
            HashSet<int> existing = new HashSet<int>(
                EdgeTabs().Select(candidate => candidate.Index));
            int index = 1;
            while (existing.Contains(index)) index++;
            tab = new NoteEdgeTab(index, side.Value, bounds.Value, title, reveal, theme, PhysicalBounds,
                actionName);
            return tab;

            // Hidden tabs are skipped, so they free both their slot and their index.
            IEnumerable<NoteEdgeTab> EdgeTabs() => (WpfApplication.Current?
                .Windows.OfType<NoteEdgeTab>() ?? Enumerable.Empty<NoteEdgeTab>())
                .Where(candidate => ! ReferenceEquals(candidate, tab) && candidate.IsVisible);
            IEnumerable<Rectangle> PhysicalBounds() => EdgeTabs()
                .Select(candidate => candidate.PixelBounds);
        }

        /// <summary>
        /// Moves the note without resizing it (NOSIZE, no z-order change, no activation). On the
        /// docked axis the note sits a gap away from the tab, or from the work-area edge when the
        /// tab may be covered. On the other axis it lines up with the tab's start. With a Left tab
        /// spanning 0–28 and a 7 px gap at 100% scale, x is 35 if the tab stays visible, otherwise
        /// 7.
        /// </summary>
        internal void MoveNoteBeside(Window note, bool leaveTabVisible = false)
        {
            using (new CaptureScreen.PhysicalDpiScope())
            {
                IntPtr handle = new WindowInteropHelper(note).Handle;
                if (handle == IntPtr.Zero
                    || !NotePlacement.GetWindowRect(handle, out NotePlacement.NativeRect rect))
                    return;
                Rectangle tabBounds = PixelBounds;
                Rectangle work = System.Windows.Forms.Screen.FromRectangle(tabBounds).WorkingArea;
                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                int gap = (int)Math.Round(7 * VisualTreeHelper.GetDpi(note).DpiScaleX);
                int x = tabBounds.Left;
                if (side == NoteDockSide.Left)
                    x = (leaveTabVisible ? tabBounds.Right : work.Left) + gap;
                if (side == NoteDockSide.Right)
                    x = (leaveTabVisible ? tabBounds.Left : work.Right) - width - gap;
                int y = side == NoteDockSide.Top
                    ? (leaveTabVisible ? tabBounds.Bottom : work.Top) + gap
                    : tabBounds.Top;
                // If the note is larger than the work area, Clamp returns the minimum, so the
                // note's left or top edge stays on screen.
                NotePlacement.SetWindowPos(handle, IntPtr.Zero, Clamp(x, work.Left, work.Right - width),
                    Clamp(y, work.Top, work.Bottom - height), 0, 0, 0x0001 | 0x0004 | 0x0010);
            }
        }

        /// <summary>
        /// Does nothing if the window is already visible. The window is moved before Show so it
        /// appears in place, and ShowActivated is switched off for the Show call and restored in
        /// finally, even if Show throws.
        /// </summary>
        internal void ShowWindowBeside(Window window, bool leaveTabVisible = false)
        {
            if (window.IsVisible) return;
            MoveNoteBeside(window, leaveTabVisible);
            bool showActivated = window.ShowActivated;
            window.ShowActivated = false;
            try { window.Show(); }
            finally { window.ShowActivated = showActivated; }
        }

        /// <summary>
        /// Top is chosen when the cursor is within the threshold of the work area's top and no
        /// closer to the left or right edge. Horizontal travel of at least a third of the threshold
        /// (minimum 1), toward an edge the note is within the threshold of, picks Left or Right
        /// instead; it overrides Top only when horizontal travel is at least as large as vertical.
        /// With threshold 18, travel.X of -10 and the note's left edge 5 px from the work area, the
        /// result is Left.
        /// </summary>
        internal static NoteDockSide? FindDockSide(System.Drawing.Point cursor, Rectangle noteBounds,
            System.Drawing.Point travel, Rectangle screen, Rectangle work,
            IEnumerable<Rectangle> displays, int threshold)
        {
            if (!work.Contains(cursor)) return null;
            int top = cursor.Y - work.Top;
            int left = cursor.X - work.Left;
            // Rectangle.Right is exclusive, so the last usable pixel column is Right - 1.
            int right = work.Right - 1 - cursor.X;
            bool horizontal = top <= threshold && top <= Math.Min(left, right);
            NoteDockSide? selected = horizontal ? NoteDockSide.Top : (NoteDockSide?)null;
            if (Math.Abs(travel.X) >= Math.Max(1, threshold / 3)
                && (!horizontal || Math.Abs(travel.X) >= Math.Abs(travel.Y))
                && noteBounds.Width < work.Width && noteBounds.IntersectsWith(work))
            {
                if (travel.X < 0 && noteBounds.Left - work.Left <= threshold)
                    selected = NoteDockSide.Left;
                if (travel.X > 0 && work.Right - noteBounds.Right <= threshold)
                    selected = NoteDockSide.Right;
            }
            // An edge shared with an adjacent display is rejected, so the tab never docks on the
            // boundary between two monitors.
            if (selected == null) return null;
            foreach (Rectangle neighbor in displays)
            {
                if (neighbor == screen) continue;
                // True when the two displays' vertical ranges overlap, meaning they sit side by
                // side.
                bool vertical = Math.Max(neighbor.Top, screen.Top) < Math.Min(neighbor.Bottom, screen.Bottom);
                bool overlapsHorizontally = Math.Max(neighbor.Left, screen.Left) < Math.Min(neighbor.Right, screen.Right);
                if (selected == NoteDockSide.Left && vertical && neighbor.Right == screen.Left) return null;
                if (selected == NoteDockSide.Right && vertical && neighbor.Left == screen.Right) return null;
                if (selected == NoteDockSide.Top && overlapsHorizontally && neighbor.Bottom == screen.Top) return null;
            }
            return selected;
        }

        /// <summary>
        /// Searches one axis along the edge. The candidates are the cursor-centred position, both
        /// ends, and the slots just before and just after each padded neighbour, all clamped.
        /// Candidates are tried nearest to the preferred position first, with ties going to the
        /// lower value. With extent 68 and the cursor at y 500, preferred is 466; a neighbour
        /// padded to 446–522 blocks it, and 522 (distance 56) wins because rectangles that only
        /// touch do not intersect.
        /// </summary>
        internal static Rectangle? FindTabBounds(NoteDockSide side, Rectangle work,
            System.Drawing.Point cursor, System.Drawing.Size tabSize, int gap,
            IEnumerable<Rectangle> occupied)
        {
            if (tabSize.Width <= 0 || tabSize.Height <= 0 || tabSize.Width > work.Width
                || tabSize.Height > work.Height) return null;
            bool horizontal = side == NoteDockSide.Top;
            int extent = horizontal ? tabSize.Width : tabSize.Height;
            int lowLimit = horizontal ? work.Left : work.Top;
            int highLimit = (horizontal ? work.Right : work.Bottom) - extent;
            int preferred = Clamp((horizontal ? cursor.X : cursor.Y) - extent / 2,
                lowLimit, highLimit);
            // Left and Top tabs use the work area's left edge on the fixed axis; a Top tab ignores
            // it, since its candidate is the x value.
            int fixedAxis = side == NoteDockSide.Right ? work.Right - tabSize.Width : work.Left;
            // Padding every neighbour by the gap keeps at least that many pixels between tabs.
            Rectangle[] rectangles = occupied.Select(rect => Rectangle.Inflate(rect, gap, gap)).ToArray();
            var candidates = new HashSet<int> { preferred, lowLimit, highLimit };
            foreach (Rectangle rectangle in rectangles)
            {
                candidates.Add(Clamp((horizontal ? rectangle.Left : rectangle.Top) - extent,
                    lowLimit, highLimit));
                candidates.Add(Clamp(horizontal ? rectangle.Right : rectangle.Bottom,
                    lowLimit, highLimit));
            }
            foreach (int candidate in candidates
                .OrderBy(value => Math.Abs(value - preferred)).ThenBy(value => value))
            {
                var result = new Rectangle(horizontal ? candidate : fixedAxis,
                    horizontal ? work.Top : candidate, tabSize.Width, tabSize.Height);
                if (rectangles.All(rect => ! result.IntersectsWith(rect))) return result;
            }
            return null;
        }

        /// <summary>
        /// Reuses the slot search by treating the start centre plus the travel as the cursor,
        /// keeping the tab's current size.
        /// </summary>
        internal static Rectangle? FindDraggedTabBounds(NoteDockSide side, Rectangle work,
            Rectangle start, System.Drawing.Point travel, int gap,
            IEnumerable<Rectangle> occupied)
        {
            // Raw press-to-cursor travel moves the whole tab one DIP per DIP.
            var cursor = new System.Drawing.Point(
                start.Left + start.Width / 2 + travel.X,
                start.Top + start.Height / 2 + travel.Y);
            return FindTabBounds(side, work, cursor, start.Size, gap, occupied);
        }

        /// <summary>
        /// Rounds to whole pixels but never returns less than 1, so tiny sizes or factors cannot
        /// become zero.
        /// </summary>
        private static int Scale(double value, double factor) => Math.Max(1,
            (int)Math.Round(value * factor));

        /// <summary>
        /// When max is below min, min wins.
        /// </summary>
        private static int Clamp(int value, int min, int max) =>
            Math.Max(min, Math.Min(value, max));

        /// <summary>
        /// The transparent Border makes the whole tab area hit-testable. The named presenter lets
        /// the pressed trigger dim the caption to 0.75 opacity.
        /// </summary>
        private static ControlTemplate CreateTabButtonTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter), "Caption");
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            root.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(OpacityProperty, 0.75, "Caption"));
            template.Triggers.Add(pressed);
            return template;
        }
    }
}
