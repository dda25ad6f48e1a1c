namespace VelleTix.Windows.Capture;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Rectangle = System.Drawing.Rectangle;

/// <summary>
/// The full-screen overlay over a frozen snapshot: drag to select, then pick a tool on the
/// toolbar under the selection. The choice goes to complete with the cropped image, the selected
/// area (physical screen pixels) and an action that closes the overlay; Esc, a right click and
/// Dispose complete with a null image. Once an editor is attached (AttachEditor), these, and the
/// overlay closing by any other way than that action, complete again with a null image, so the
/// workspace closes the editor.
/// </summary>
internal sealed class CaptureSelection : IDisposable
{
    private static readonly Brush Shade = Frozen(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)));
    private readonly IReadOnlyList<CaptureDisplay> displays;
    private readonly Action<BitmapSource, Rectangle, CaptureTool, Action> complete;
    private Window window;
    private Canvas surface;
    private Path dim;
    private System.Windows.Shapes.Rectangle outline;
    private CaptureToolbar toolbar;
    private Action<CaptureTool> use;
    private ScreenSnapshot snapshot;
    private System.Windows.Point? anchor;
    private Int32Rect selected;
    private Matrix toDevice = Matrix.Identity;
    private Rectangle toolbarArea;
    private bool editorAttached;
    private bool completed;
    private bool closed;

    internal CaptureSelection(IReadOnlyList<CaptureDisplay> displays, Action<BitmapSource, Rectangle, CaptureTool, Action> complete)
    {
        this.displays = displays ?? throw new ArgumentNullException(nameof(displays));
        this.complete = complete ?? throw new ArgumentNullException(nameof(complete));
    }

    /// <summary>
    /// Builds the window while the screen is being read, so Show has little left to do.
    /// </summary>
    internal void Prepare()
    {
        surface = new Canvas { Background = Brushes.Transparent, Cursor = Cursors.Cross };
        dim = new Path { Fill = Shade, IsHitTestVisible = false };
        outline = new System.Windows.Shapes.Rectangle { Stroke = CaptureToolbar.Accent, StrokeThickness = 2, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        surface.Children.Add(dim);
        surface.Children.Add(outline);
        window = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            ShowActivated = true, Background = Brushes.Black, Content = surface, Title = "小羊便签截图",
        };
        surface.MouseLeftButtonDown += (_, e) => Begin(e.GetPosition(surface));
        surface.MouseMove += (_, e) => { if (anchor.HasValue && e.LeftButton == MouseButtonState.Pressed) Drag(e.GetPosition(surface)); };
        surface.MouseLeftButtonUp += (_, e) => End();
        surface.MouseRightButtonUp += (_, _) => Cancel();
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Cancel();
            else if (e.Key == Key.Enter && toolbar != null) Choose(CaptureTool.Confirm);
        };
        window.Closed += (_, _) => { closed = true; Cancel(); };
    }

    internal void Show(ScreenSnapshot snapshot)
    {
        if (window == null) Prepare();
        this.snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        surface.Width = snapshot.Bounds.Width;
        surface.Height = snapshot.Bounds.Height;
        surface.Background = new ImageBrush(snapshot.Image) { Stretch = Stretch.Fill };
        UpdateShade();
        CaptureScreen.Position(window, snapshot.Bounds);
        // The canvas works in physical pixels whatever the DPI of the monitor the window is on;
        // the window's own size is set to match, as PinnedImageWindow does, and placed again.
        toDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        surface.LayoutTransform = new ScaleTransform(1 / toDevice.M11, 1 / toDevice.M22);
        window.Width = snapshot.Bounds.Width / toDevice.M11;
        window.Height = snapshot.Bounds.Height / toDevice.M22;
        CaptureScreen.Position(window, snapshot.Bounds);
        window.Show();
        window.Activate();
        window.Focus();
    }

    /// <summary>
    /// Hands the toolbar to an editor: its commands go to use from now on. False when no
    /// selection with a toolbar is showing.
    /// </summary>
    internal bool AttachEditor(Action<CaptureTool> use, out CaptureToolbar toolbar, out Rectangle toolbarBounds, out IntPtr owner)
    {
        toolbar = this.toolbar;
        toolbarBounds = Rectangle.Empty;
        owner = IntPtr.Zero;
        if (closed || toolbar == null || snapshot == null) return false;
        this.use = use ?? throw new ArgumentNullException(nameof(use));
        editorAttached = true;
        toolbarBounds = toolbarArea;
        owner = new WindowInteropHelper(window).Handle;
        return true;
    }

    private void Begin(System.Windows.Point point)
    {
        if (toolbar != null) return;
        anchor = point;
        selected = Int32Rect.Empty;
        surface.CaptureMouse();
    }

    private void Drag(System.Windows.Point point)
    {
        var start = anchor.Value;
        int left = (int)Math.Max(0, Math.Min(start.X, point.X)), top = (int)Math.Max(0, Math.Min(start.Y, point.Y));
        int right = (int)Math.Min(surface.Width, Math.Max(start.X, point.X)), bottom = (int)Math.Min(surface.Height, Math.Max(start.Y, point.Y));
        selected = new Int32Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        UpdateShade();
    }

    private void End()
    {
        if (!anchor.HasValue) return;
        anchor = null;
        surface.ReleaseMouseCapture();
        if (selected.Width < 2 || selected.Height < 2) { selected = Int32Rect.Empty; UpdateShade(); return; }
        surface.Cursor = Cursors.Arrow;
        use = Choose;
        // Scaled back to its normal size on the physical-pixel canvas.
        toolbar = new CaptureToolbar(tool => use(tool), false) { LayoutTransform = new ScaleTransform(toDevice.M11, toDevice.M22) };
        surface.Children.Add(toolbar);
        toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = new System.Drawing.Size((int)Math.Ceiling(toolbar.DesiredSize.Width), (int)Math.Ceiling(toolbar.DesiredSize.Height));
        Rectangle area = ScreenArea();
        // Under the selection's right edge when it fits, else above it, within the work area of
        // the selection's display.
        Rectangle work = CaptureScreen.DisplayNear(new System.Drawing.Point(area.Left + area.Width / 2, area.Top + area.Height / 2), displays).WorkArea;
        toolbarArea = FloatingCaptureToolbar.Place(area, size, work, (int)Math.Round(8 * toDevice.M22));
        Canvas.SetLeft(toolbar, toolbarArea.X - snapshot.Bounds.X);
        Canvas.SetTop(toolbar, toolbarArea.Y - snapshot.Bounds.Y);
        toolbar.UpdateLayout();
    }

    private void Choose(CaptureTool tool)
    {
        if (completed) return;
        if (tool == CaptureTool.Cancel) { Cancel(); return; }
        completed = true;
        var image = new CroppedBitmap(snapshot.Image, selected);
        image.Freeze();
        complete(image, ScreenArea(), tool, Close);
    }

    private Rectangle ScreenArea() => new(snapshot.Bounds.X + selected.X, snapshot.Bounds.Y + selected.Y, selected.Width, selected.Height);

    private void Cancel()
    {
        if (completed && !editorAttached) { Close(); return; }
        completed = true;
        editorAttached = false;
        complete(null, Rectangle.Empty, CaptureTool.Cancel, Close);
    }

    private void UpdateShade()
    {
        Geometry whole = new RectangleGeometry(new Rect(0, 0, surface.Width, surface.Height));
        if (selected.Width > 0 && selected.Height > 0)
        {
            var hole = new Rect(selected.X, selected.Y, selected.Width, selected.Height);
            whole = new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(hole));
            outline.Width = hole.Width;
            outline.Height = hole.Height;
            Canvas.SetLeft(outline, hole.X);
            Canvas.SetTop(outline, hole.Y);
            outline.Visibility = Visibility.Visible;
        }
        else outline.Visibility = Visibility.Collapsed;
        dim.Data = whole;
    }

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private void Close()
    {
        editorAttached = false;
        if (closed) return;
        closed = true;
        window?.Close();
    }

    public void Dispose()
    {
        Cancel();
        Close();
    }
}
