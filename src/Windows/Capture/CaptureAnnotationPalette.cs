/*
 * Floats the annotation options in a separate borderless, non-activating, topmost window next to
 * the active tool button. Present records the toolbar and the anchor button, binds the options,
 * and shows the window only after Position finds a valid placement. Follow repositions the window
 * while it is visible. Position works in device pixels: it measures the options, converts them
 * with the window's DPI transform, and lets Place choose a rectangle inside the work area of the
 * display nearest the anchor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;

namespace VelleTix.Windows.Capture;

internal sealed class CaptureAnnotationPalette : Window
{
    private readonly CaptureAnnotationOptions options = new();
    private CaptureToolbar? toolbar;
    private Button? anchor;
    private HwndSource? source;
    private Rectangle positioned;

    internal CaptureAnnotationPalette(Window owner, Action<CaptureAnnotationStyle> apply)
    {
        Owner = owner;
        Title = "标注选项";
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        // Starts at 1x1; Position sets the real size.
        Width = Height = 1d;
        Content = options;
        // Style edits made in the options go straight to the caller's callback.
        options.Changed += apply;
    }

    internal void Present(CaptureToolbar tools, CaptureTool tool, CaptureAnnotationStyle style)
    {
        toolbar = tools;
        anchor = tools.GetToolButton(tool);
        options.Bind(tool, style);
        // If the anchor is not on screen yet, Position fails and the window stays hidden.
        if (Position() && !IsVisible)
            Show();
    }

    internal void Follow()
    {
        if (IsVisible)
            Position();
    }

    /// <summary>
    /// Rebinds for the text tool without moving the window.
    /// </summary>
    internal void SetTextStyle(CaptureAnnotationStyle style) => options.Bind(CaptureTool.Text, style);

    private bool Position()
    {
        // PointToScreen needs the anchor to be connected to a presentation source.
        if (anchor is null || PresentationSource.FromVisual(anchor) is null)
            return false;
        if (!anchor.IsArrangeValid)
            toolbar!.UpdateLayout();
        var anchorBounds = ScreenBounds(anchor);
        var toolbarBounds = ScreenBounds(toolbar!);
        // Zero-size bounds mean layout has not yet produced a usable position.
        if (anchorBounds.Width == 0 || anchorBounds.Height == 0 || toolbarBounds.Width == 0 || toolbarBounds.Height == 0)
            return false;
        var area = CaptureScreen.DisplayNear(new System.Drawing.Point(anchorBounds.Left + anchorBounds.Width / 2,
            anchorBounds.Top + anchorBounds.Height / 2), CaptureScreen.GetDisplays()).WorkArea;
        // The HwndSource is fetched once, after the first placement in the work area. Its DPI
        // change messages are marked handled, and every later call reuses it.
        if (source is null)
        {
            CaptureScreen.Position(this, new Rectangle(area.Left, area.Top, 1, 1));
            source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)!;
            source.DpiChanged += (_, args) => args.Handled = true;
            source.AddHook(FloatingCaptureToolbar.HandleMessage);
        }
        var dpi = source.CompositionTarget.TransformToDevice;
        // Converts the pixel work area to DIPs: 1920 px at M11 = 1.5 allows at most 1280 DIPs.
        var maximumWidth = area.Width / dpi.M11;
        options.MaxWidth = maximumWidth;
        options.Measure(new Size(maximumWidth, double.PositiveInfinity));
        // Converts back to pixels and clamps to the work area: a 300 DIP width at 1.5 becomes 450
        // px.
        var width = Math.Min(area.Width, (int)Math.Ceiling(options.DesiredSize.Width * dpi.M11));
        var height = Math.Min(area.Height, (int)Math.Ceiling(options.DesiredSize.Height * dpi.M22));
        var gap = (int)Math.Round(4d * dpi.M22);
        var placement = Place(anchorBounds, toolbarBounds, new System.Drawing.Size(width, height), area, gap);
        // An unchanged placement on a visible window skips the move.
        if (placement == positioned && IsVisible)
            return true;
        // positioned starts empty, so the first call always sizes the window.
        if (placement.Size != positioned.Size)
        {
            Width = placement.Width / dpi.M11;
            Height = placement.Height / dpi.M22;
        }
        CaptureScreen.Position(this, placement);
        positioned = placement;
        return true;
    }

    private static Rectangle ScreenBounds(FrameworkElement element)
    {
        // PointToScreen yields screen pixels; each corner is rounded separately.
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return Rectangle.FromLTRB((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
            (int)Math.Round(bottomRight.X), (int)Math.Round(bottomRight.Y));
    }

    private static Rectangle Place(Rectangle anchor, Rectangle toolbar, System.Drawing.Size palette, Rectangle workArea, int gap)
    {
        // Example: an anchor at Left 100 with Width 40 and a palette 200 wide give centered = 20,
        // which is then clamped into the work area's horizontal span.
        var centered = anchor.Left + (anchor.Width - palette.Width) / 2;
        var x = Math.Max(workArea.Left, Math.Min(centered, workArea.Right - palette.Width));
        var below = toolbar.Bottom + gap;
        var above = toolbar.Top - gap - palette.Height;
        var y = below;
        // The palette goes above the toolbar when placing it below would overflow and either the
        // space above fits or there is more room above; the final clamp keeps it inside. Example:
        // work area 0..1040, toolbar 980..1020, height 60, gap 6: below = 1026 overflows, above =
        // 914 fits, so y = 914.
        if (below + palette.Height > workArea.Bottom && (above >= workArea.Top || toolbar.Top - workArea.Top > workArea.Bottom - toolbar.Bottom))
            y = above;
        y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - palette.Height));
        return new Rectangle(x, y, palette.Width, palette.Height);
    }
}
