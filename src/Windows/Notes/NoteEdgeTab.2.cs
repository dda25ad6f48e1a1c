/*
 * Shows a docked note as a small topmost, non-activating tab window on a screen edge, with all
 * geometry in native pixels. TryCreate finds the monitor under the cursor and the note's window
 * rectangle. It asks FindDockSide for a top, left or right edge and FindTabBounds for a free slot
 * along that edge, and returns null if any step fails. The constructor builds the caption button,
 * whose click runs the reveal action, and moves the window to its bounds once the handle exists.
 * MoveNoteBeside later places the note window against the same edge next to the tab.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VelleTix.Windows.Capture;
using VelleTix.Windows.Presentation;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Screen = System.Windows.Forms.Screen;

namespace VelleTix.Windows.Notes;

/// <summary>贴边后留在屏幕上的细长按钮；单击恢复对应便签。</summary>
internal sealed class NoteEdgeTab : Window
{
    /// <summary>
    /// Sizes are in device-independent units: a top tab is LongSide wide and ShortSide tall, and a
    /// left or right tab is the reverse; TryCreate scales both to pixels.
    /// </summary>
    private const int ShortSide = 28, LongSide = 68;
    private const string DefaultCaption = "小羊便签";
    private static readonly char[] LineBreaks = ['\r', '\n', '\u0085', '\u2028', '\u2029'];
    private static readonly ControlTemplate TabButtonTemplate = CreateTabButtonTemplate();
    private readonly NoteDockSide side;
    /// <summary>创建时计算的原生边界；窗口句柄不可用时作为按钮位置。</summary>
    private readonly Rectangle bounds;
    private readonly Border plate;
    private readonly Button button;
    private readonly TextBlock caption;
    internal int Index { get; }
    /// <summary>
    /// Reads the live window rectangle when a handle exists, so a tab moved after creation reports
    /// where it really is; otherwise it falls back to the creation bounds.
    /// </summary>
    internal Rectangle PixelBounds
    {
        get
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            return handle != IntPtr.Zero && NotePlacement.GetWindowRect(handle, out var rect)
                ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
                : bounds;
        }
    }

    private NoteEdgeTab(int index, NoteDockSide side, Rectangle bounds, string title, Action reveal,
        NoteTheme theme)
    {
        Index = index; this.side = side; this.bounds = bounds;
        bool top = side is NoteDockSide.Top;
        Width = top ? LongSide : ShortSide;
        Height = top ? ShortSide : LongSide;
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        UseLayoutRounding = true;
        var identifier = FirstLineCaption(title);
        // Left and right tabs stack up to four text elements, one per line; a top tab puts them
        // side by side.
        caption = new TextBlock
        {
            Text = FormatCaption(identifier, top),
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13,
            FontWeight = FontWeights.Normal,
            TextAlignment = TextAlignment.Center,
            LineHeight = 15.5,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button = new Button
        {
            Template = TabButtonTemplate, Content = caption,
            Cursor = Cursors.Hand, FocusVisualStyle = null, ToolTip = identifier,
        };
        AutomationProperties.SetName(button, $"展开便签 {index.ToString(CultureInfo.InvariantCulture)} · {identifier}");
        button.Click += (_, _) => reveal();
        plate = new Border
        {
            CornerRadius = new(7), BorderThickness = new(1), Child = button,
        };
        Content = plate;
        ApplyTheme(theme);
        // 0x14 is SWP_NOZORDER with SWP_NOACTIVATE, so position and size are applied in native
        // pixels while z-order and focus stay as they are.
        SourceInitialized += (_, _) =>
        {
            // 先按近似边界创建（让 Per-Monitor v2 按目标屏定 DPI），再落到真实原生坐标。
            _ = NotePlacement.SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero,
                bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x14);
        };
    }

    /// <summary>以与便签相同的主题语义刷新按钮。</summary>
    internal void ApplyTheme(NoteTheme theme)
    {
        plate.Background = NoteThemeBrushes.EdgeChrome(theme);
        plate.BorderBrush = NoteThemeBrushes.Divider(theme);
        caption.Foreground = NoteThemeBrushes.ChromeText(theme);
    }

    internal static string FirstLineCaption(string? text)
    {
        // Null, empty, or a first line that is blank after trimming all give the default caption.
        // For example, two spaces, a line feed and "Buy milk" yield the default, not "Buy milk".
        if (string.IsNullOrEmpty(text)) return DefaultCaption;
        int end = text.IndexOfAny(LineBreaks);
        string line = (end < 0 ? text : text.Substring(0, end)).Trim();
        return line.Length == 0 ? DefaultCaption : line;
    }

    /// <summary>按文本元素（如 emoji）取前四个，而不是按 UTF-16 编码单元截断。</summary>
    internal static string FormatCaption(string title, bool horizontal)
    {
        // The title is cut to its first line again here, so callers may pass raw text. "Shopping"
        // becomes "Shop" on a top tab, and S, h, o, p on four lines on a side tab.
        var enumerator = StringInfo.GetTextElementEnumerator(FirstLineCaption(title));
        var characters = new List<string>(4);
        while (characters.Count < 4 && enumerator.MoveNext())
            characters.Add(enumerator.GetTextElement());
        return string.Join(horizontal ? "" : "\n", characters);
    }

    internal static NoteEdgeTab? TryCreate(Window note, Point cursor, Point travel, int index,
        IEnumerable<Rectangle> occupied, string title, Action reveal, NoteTheme theme)
    {
        // The scope stays open until the method returns, so it covers every screen and window
        // query below.
        using var _ = new CaptureScreen.PhysicalDpiScope();
        var screens = Screen.AllScreens;
        Screen? source = screens.FirstOrDefault(candidate => candidate.Bounds.Contains(cursor));
        // A cursor outside every monitor, or a note whose window rectangle can't be read, produces
        // no tab.
        if (source is null) return null;
        IntPtr handle = new WindowInteropHelper(note).Handle;
        if (handle == IntPtr.Zero || !NotePlacement.GetWindowRect(handle, out var native)) return null;
        Rectangle noteBounds = Rectangle.FromLTRB(native.Left, native.Top, native.Right, native.Bottom);
        Rectangle work = source.WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(note);
        // The edge threshold is 18 units scaled by the larger DPI axis, so at 150% scaling it is
        // 27 pixels.
        NoteDockSide? side = FindDockSide(cursor, noteBounds, travel, source.Bounds, work,
            screens.Select(candidate => candidate.Bounds), ToPixels(18, Math.Max(dpi.DpiScaleX, dpi.DpiScaleY)));
        if (side is null) return null;
        bool top = side is NoteDockSide.Top;
        Size tabSize = new(ToPixels(top ? LongSide : ShortSide, dpi.DpiScaleX),
            ToPixels(top ? ShortSide : LongSide, dpi.DpiScaleY));
        Rectangle? bounds = FindTabBounds(side.Value, work, cursor, tabSize,
            ToPixels(4, top ? dpi.DpiScaleX : dpi.DpiScaleY), occupied);
        return bounds is null ? null : new NoteEdgeTab(index, side.Value, bounds.Value, title, reveal, theme);
    }

    internal void MoveNoteBeside(Window note)
    {
        IntPtr handle = new WindowInteropHelper(note).Handle;
        // Returns without moving anything when the note has no handle or its rectangle can't be
        // read.
        if (handle == IntPtr.Zero || !NotePlacement.GetWindowRect(handle, out var noteRect)) return;
        Rectangle tab = PixelBounds;
        Rectangle work = Screen.FromRectangle(tab).WorkingArea;
        int noteWidth = noteRect.Right - noteRect.Left;
        int noteHeight = noteRect.Bottom - noteRect.Top;
        int gap = (int)Math.Round(7 * VisualTreeHelper.GetDpi(note).DpiScaleX);
        // For Left, the note sits gap pixels in from the work area's left edge at the tab's
        // height; for Right, gap pixels in from the right edge; for Top, it aligns with the tab's
        // left and sits gap pixels below the top. The clamp then keeps the whole note inside the
        // work area of the tab's monitor.
        int x = side == NoteDockSide.Left ? work.Left + gap :
            side == NoteDockSide.Right ? work.Right - noteWidth - gap : tab.Left;
        int y = side == NoteDockSide.Top ? work.Top + gap : tab.Top;
        _ = NotePlacement.SetWindowPos(handle, IntPtr.Zero,
            Clamp(x, work.Left, work.Right - noteWidth), Clamp(y, work.Top, work.Bottom - noteHeight),
            0, 0, 0x0001 /*SWP_NOSIZE*/ | 0x0004 /*SWP_NOZORDER*/ | 0x0010 /*SWP_NOACTIVATE*/);
    }

    /// <summary>拖动到上边缘、或快速推入左右边缘时返回目标侧；下边缘与非边缘区域返回 <see langword="null"/>。</summary>
    internal static NoteDockSide? FindDockSide(Point cursor, Rectangle noteBounds, Point travel,
        Rectangle screen, Rectangle work, IEnumerable<Rectangle> displays, int threshold)
    {
        if (!work.Contains(cursor)) return null;
        int top = cursor.Y - work.Top, left = cursor.X - work.Left, right = work.Right - 1 - cursor.X;
        // Top needs the cursor within threshold of the top edge and no farther from it than from
        // the left or right edge.
        bool topEligible = top <= threshold && top <= Math.Min(left, right);
        NoteDockSide? side = topEligible ? NoteDockSide.Top : null;
        int speed = Math.Abs(travel.X);
        // A side needs horizontal speed of at least a third of the threshold (9 px for a 27 px
        // threshold). If top is already eligible, that speed must also beat the vertical speed.
        // The note must be narrower than the work area and overlap it, and its leading edge must
        // lie within threshold of that side. Bottom is never chosen.
        if (speed >= Math.Max(1, threshold / 3) && (!topEligible || speed >= Math.Abs(travel.Y)) &&
            noteBounds.Width < work.Width && noteBounds.IntersectsWith(work))
        {
            if (travel.X < 0 && noteBounds.Left - work.Left <= threshold) side = NoteDockSide.Left;
            if (travel.X > 0 && work.Right - noteBounds.Right <= threshold) side = NoteDockSide.Right;
        }
        if (side is null) return null;
        // An edge shared with a neighbouring display that overlaps along it is not a desktop edge,
        // so the side is rejected; only outer edges dock.
        foreach (var display in displays)
        {
            if (display == screen) continue;
            bool sharesVertically = Math.Max(display.Top, screen.Top) < Math.Min(display.Bottom, screen.Bottom);
            bool sharesHorizontally = Math.Max(display.Left, screen.Left) < Math.Min(display.Right, screen.Right);
            if (side == NoteDockSide.Left && sharesVertically && display.Right == screen.Left) return null;
            if (side == NoteDockSide.Right && sharesVertically && display.Left == screen.Right) return null;
            if (side == NoteDockSide.Top && sharesHorizontally && display.Bottom == screen.Top) return null;
        }
        return side;
    }

    /// <summary>在目标边的横向/纵向范围内，以最近且不碰已贴边便签为原则放置按钮。</summary>
    internal static Rectangle? FindTabBounds(NoteDockSide side, Rectangle work, Point cursor, Size tabSize,
        int gap, IEnumerable<Rectangle> occupied)
    {
        if (tabSize.Width <= 0 || tabSize.Height <= 0 || tabSize.Width > work.Width || tabSize.Height > work.Height) return null;
        bool horizontal = side is NoteDockSide.Top;
        int lengthRange = horizontal ? tabSize.Width : tabSize.Height;
        int minimum = horizontal ? work.Left : work.Top;
        int maximum = (horizontal ? work.Right : work.Bottom) - lengthRange;
        // The tab slides only along the edge, on x for a top tab and on y for a side tab. It is
        // centred on the cursor and clamped inside the work area; the other coordinate is fixed at
        // the right edge for Right tabs, or at the work area's left or top otherwise.
        int preferred = Clamp((horizontal ? cursor.X : cursor.Y) - lengthRange / 2, minimum, maximum);
        int fixedLocation = side == NoteDockSide.Right ? work.Right - tabSize.Width : work.Left;
        var blocked = occupied.Select(rect => Rectangle.Inflate(rect, gap, gap)).ToArray();
        // Candidates are the cursor spot, both ends, and the spots just before and just after each
        // occupied rectangle grown by the gap; the set drops duplicates.
        var candidates = new HashSet<int> { preferred, minimum, maximum };
        foreach (var rect in blocked)
        {
            candidates.Add(Clamp((horizontal ? rect.Left : rect.Top) - lengthRange, minimum, maximum));
            candidates.Add(Clamp(horizontal ? rect.Right : rect.Bottom, minimum, maximum));
        }
        // The candidate nearest the preferred spot wins, with lower values first on ties. For
        // example, a side edge from 0 to 1000 with tab height 100 and cursor Y 500 gives a
        // preferred spot of 450. A tab on that edge at 430–530 grows to 426–534 and blocks 450, so
        // 534 is taken.
        foreach (int location in candidates.OrderBy(value => Math.Abs(value - preferred)).ThenBy(value => value))
        {
            var bounds = new Rectangle(horizontal ? location : fixedLocation,
                horizontal ? work.Top : location, tabSize.Width, tabSize.Height);
            if (!blocked.Any(bounds.IntersectsWith)) return bounds;
        }
        return null;
    }

    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(value, max));

    private static ControlTemplate CreateTabButtonTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border));
        // The transparent background makes the whole button area clickable, not just the caption
        // glyphs.
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var content = new FrameworkElementFactory(typeof(ContentPresenter), "Caption");
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        // While the button is pressed, the presenter named Caption drops to 75% opacity as click
        // feedback.
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "Caption"));
        template.Triggers.Add(pressed);
        return template;
    }

    /// <summary>
    /// Rounds to the nearest pixel but never goes below 1, so small values at low scale still give
    /// a usable size.
    /// </summary>
    internal static int ToPixels(double value, double factor) =>
        Math.Max(1, (int)Math.Round(value * factor));
}
