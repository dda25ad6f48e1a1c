/*
 * Shows a bitmap in a borderless, topmost window sized in physical pixels, and lets the user move
 * it, zoom it and draw annotations on it. Mouse handlers on imagePanel route each press into one
 * of four things: a window drag, a drawing gesture previewed on AnnotationSurface and then stored
 * in a CaptureAnnotationDocument, a colour sample, or an inline TextBox that becomes a text mark.
 * Toolbar buttons, menu items and keys all pass through InvokeTool, which first commits any
 * pending text and hands unhandled tools to the use callback. ResizeFor places the window and
 * works only after PrepareHost has set ready. When the window opens over a selection, a window
 * region keeps the shared toolbar uncovered until DetachSelectionToolbar removes the region.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace VelleTix.Windows.Capture;

internal sealed class PinnedImageWindow : Window
{
    /// <summary>
    /// Win32 region calls used to cut the toolbar's rectangle out of the window's visible area, and
    /// SetWindowRgn to apply or clear that region.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int CombineRgn(IntPtr destination, IntPtr first, IntPtr second, int combineMode);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);

    /// <summary>
    /// Combine mode passed to CombineRgn so the result is the first region minus the second.
    /// </summary>
    private const int RgnDiff = 4;
    private const double TextBoxLinePadding = 2;
    /// <summary>
    /// Horizontal and vertical gap between the text box edge and where its text starts. CommitText
    /// adds the same insets back to find the text origin, so both sides must keep using these
    /// values.
    /// </summary>
    private const double TextLeftInset = 8;
    private const double TextTopInset = 5;
    private const double TextCaretRoom = 2;
    private const string TextHelp = "Enter 完成，Shift+Enter 换行，Esc 取消，Ctrl+滚轮调整字号";

    /// <summary>
    /// Built once and shared by every text editor this class creates.
    /// </summary>
    private static readonly ControlTemplate TextEditorTemplate = CreateTextEditorTemplate();

    /// <summary>
    /// Draws a two-tone border one device pixel wide inside the image panel, so the pinned image
    /// stays visible against any background.
    /// </summary>
    private sealed class ImageFrame : FrameworkElement
    {
        private static readonly Brush Outside = FrameBrush(Color.FromArgb(154, 38, 48, 62));
        private static readonly Brush Inside = FrameBrush(Color.FromArgb(110, 255, 255, 255));

        protected override void OnRender(DrawingContext drawing)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // One device pixel expressed in DIPs, capped at half the size. For example, at a DPI
            // scale of 1.5 this is about 0.667 DIP. A zero-size element gives 0, which triggers
            // the early return.
            double x = Math.Min(1 / dpi.DpiScaleX, ActualWidth / 2);
            double y = Math.Min(1 / dpi.DpiScaleY, ActualHeight / 2);
            if (x <= 0 || y <= 0) return;
            Rect frame = new(RenderSize);
            DrawFrame(drawing, Outside, frame, x, y);
            // The inner ring needs room for two rings on each side. Below four line widths the
            // element shows only the dark outer ring.
            if (frame.Width < 4 * x || frame.Height < 4 * y) return;
            frame.Inflate(-x, -y);
            DrawFrame(drawing, Inside, frame, x, y);
        }

        /// <summary>
        /// Top and bottom bars span the full width, and the side bars fill only the height between
        /// them. Corners are therefore painted once, so translucent brushes don't darken there.
        /// </summary>
        private static void DrawFrame(DrawingContext drawing, Brush brush, Rect frame, double x, double y)
        {
            drawing.DrawRectangle(brush, null, new Rect(frame.Left, frame.Top, frame.Width, y));
            drawing.DrawRectangle(brush, null, new Rect(frame.Left, frame.Bottom - y, frame.Width, y));
            drawing.DrawRectangle(brush, null, new Rect(frame.Left, frame.Top + y, x, frame.Height - 2 * y));
            drawing.DrawRectangle(brush, null, new Rect(frame.Right - x, frame.Top + y, x, frame.Height - 2 * y));
        }

        /// <summary>
        /// Frozen because these brushes are static and shared by every frame instance.
        /// </summary>
        private static Brush FrameBrush(Color color)
        {
            SolidColorBrush brush = new(color);
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Overlay that draws the committed marks plus the in-progress gesture. It works in
    /// source-pixel coordinates scaled to its own size.
    /// </summary>
    private sealed class AnnotationSurface : FrameworkElement
    {
        private CaptureAnnotationDocument? document;
        private CaptureTool action;
        private Point start;
        private Point end;
        private Pen? pen;
        private bool filled;
        private IReadOnlyList<Point>? stroke;
        /// <summary>
        /// True while a shape or pen gesture is being previewed. Clear resets it, and a fresh
        /// document cancels it.
        /// </summary>
        private bool drawingGesture;

        internal void SetDocument(CaptureAnnotationDocument value)
        {
            document = value;
            stroke = null;
            drawingGesture = false;
            InvalidateVisual();
        }

        internal void Set(CaptureTool tool, Point origin, Point current, Pen outline, bool fill)
        {
            // Skips the redraw when a shape gesture already shows exactly these values. The pen is
            // compared by reference, so a new Pen with equal settings still redraws.
            if (drawingGesture && stroke is null && action == tool && start == origin && end == current && ReferenceEquals(pen, outline) && filled == fill) return;
            action = tool;
            start = origin;
            end = current;
            pen = outline;
            filled = fill;
            stroke = null;
            drawingGesture = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Keeps the caller's list rather than a copy, so points appended to brushPoints appear on
        /// the next redraw this call triggers.
        /// </summary>
        internal void SetStroke(IReadOnlyList<Point> points, Pen outline)
        {
            stroke = points;
            pen = outline;
            drawingGesture = true;
            InvalidateVisual();
        }

        internal void Clear()
        {
            if (!drawingGesture) return;
            drawingGesture = false;
            stroke = null;
            pen = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawing)
        {
            // With no gesture and nothing to undo, nothing is drawn. The marks are only drawn
            // here, never into the bitmap shown below.
            if (document is null || !drawingGesture && !document.CanUndo) return;
            Rect bounds = document.Bounds;
            // Maps source pixels onto the surface. For example, an 800-pixel-wide document in a
            // 400-DIP surface gets a scale of 0.5.
            drawing.PushTransform(new ScaleTransform(ActualWidth / bounds.Width, ActualHeight / bounds.Height));
            document.DrawMarks(drawing);
            // The pen is non-null here because Set and SetStroke assign it whenever drawingGesture
            // becomes true.
            if (stroke is not null) CaptureAnnotationDocument.DrawStroke(drawing, stroke, pen!);
            else if (drawingGesture) CaptureAnnotationDocument.DrawGesture(drawing, action, start, end, pen!, filled);
            drawing.Pop();
        }
    }

    /// <summary>
    /// Receives every tool this window does not handle itself, such as Copy, Save, Previous or Pin.
    /// </summary>
    private readonly Action<PinnedImageWindow, CaptureTool> use;
    private readonly Grid imagePanel;
    private readonly Image bitmapView;
    private readonly AnnotationSurface preview;
    private FloatingCaptureToolbar? toolbar;
    /// <summary>
    /// Last style chosen per tool. Tools without an entry fall back to
    /// CaptureAnnotationStyle.Default.
    /// </summary>
    private readonly Dictionary<CaptureTool, CaptureAnnotationStyle> annotationStyles = new();
    private CaptureAnnotationPalette? palette;
    /// <summary>
    /// Remembers that the floating toolbar should be shown, so FollowToolbar can place it once the
    /// window is ready and visible.
    /// </summary>
    private bool toolbarRequested;
    private readonly ToolTip colorHint = new();
    /// <summary>
    /// Toolbar borrowed from the selection overlay. While it is set, the floating toolbar, zoom and
    /// double-click actions are bypassed.
    /// </summary>
    private CaptureToolbar? selectionToolbar;
    private bool toolbarClipActive;
    /// <summary>
    /// Input-priority timer that batches wheel notches into one resize per tick instead of one per
    /// event.
    /// </summary>
    private readonly DispatcherTimer resizeTimer;
    private CaptureAnnotationDocument? document;
    private TextBox? typing;
    /// <summary>
    /// True while an input method is composing text in the editor. Commit and key handling wait
    /// until composition ends.
    /// </summary>
    private bool composingText;
    private CaptureTool? editing;
    private bool drawing;
    private Pen? gesturePen;
    private bool fillGesture;
    /// <summary>
    /// Non-null only during a Pen gesture. UpdateDrawing uses it to choose between a freehand
    /// stroke and a shape preview.
    /// </summary>
    private List<Point>? brushPoints;
    private bool moving;
    private bool ready;
    private bool refreshingSize;
    /// <summary>
    /// Last physical-pixel rectangle the window was placed at. ResizeFor compares against it to
    /// skip redundant moves.
    /// </summary>
    private System.Drawing.Rectangle positionedBounds;
    private DpiScale positionedDpi;
    private HwndSource? host;
    /// <summary>
    /// Screen positions for a drag. The window's new corner is the anchor plus the cursor's offset
    /// from the start.
    /// </summary>
    private System.Drawing.Point dragStart;
    private System.Drawing.Point dragAnchor;
    private System.Drawing.Point dragCursor;
    /// <summary>
    /// zoom is the requested scale. displayedZoom is that scale capped by the display's fit scale,
    /// which is what was actually shown.
    /// </summary>
    private double zoom = 1;
    private double displayedZoom = 1;
    /// <summary>
    /// Gesture start in source pixels. textAnchor, by contrast, is the click point in panel DIPs.
    /// </summary>
    private Point origin;
    private Point textAnchor;
    /// <summary>
    /// Wheel delta gathered since the last resize, in raw wheel units where 120 is one notch.
    /// </summary>
    private int wheelDelta;

    internal PinnedImageWindow(BitmapSource image, bool incognito, bool previewOnly, Action<PinnedImageWindow, CaptureTool> use)
    {
        this.use = use;
        Incognito = incognito;
        PreviewOnly = previewOnly;
        Title = "贴图";
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // Small initial size. ResizeFor or OpenInSelection replaces it with the image's size
        // before the window is shown.
        Width = 30;
        Height = 30;
        Background = new SolidColorBrush(Color.FromRgb(234, 240, 247));
        UseLayoutRounding = true;
        Grid frame = new() { ClipToBounds = true };
        Content = frame;
        // Image, annotation overlay and frame are stacked in this panel, so they all share its
        // size. ToSource relies on the panel matching the displayed bitmap.
        imagePanel = new Grid { ClipToBounds = true, Focusable = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        frame.Children.Add(imagePanel);
        bitmapView = new Image { Stretch = Stretch.Fill };
        // Nearest-neighbour scaling keeps captured pixels sharp when zoomed instead of blurring
        // them.
        RenderOptions.SetBitmapScalingMode(bitmapView, BitmapScalingMode.NearestNeighbor);
        imagePanel.Children.Add(bitmapView);
        preview = new AnnotationSurface { IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.NearestNeighbor);
        imagePanel.Children.Add(preview);
        imagePanel.Children.Add(new ImageFrame { IsHitTestVisible = false });
        colorHint.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
        colorHint.PlacementTarget = imagePanel;
        // Roughly one frame per tick. Each tick stops the timer, so a burst of wheel events
        // produces a single resize.
        resizeTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
        resizeTimer.Tick += (_, _) => ApplyPendingResize();
        imagePanel.MouseLeftButtonDown += BeginGesture;
        imagePanel.MouseMove += MoveGesture;
        imagePanel.MouseLeftButtonUp += EndGesture;
        // If capture is taken away mid-drag, the move is finished. If it is taken mid-drawing, the
        // gesture is dropped without adding a mark.
        imagePanel.LostMouseCapture += (_, _) => { if (moving) FinishMove(); if (drawing) ClearGesture(); };
        imagePanel.ContextMenu = BuildMenu();
        // While a tool or the shared selection toolbar is active, a right-click cancels or commits
        // instead of opening the context menu. Without an active tool it cancels through
        // InvokeTool. With text pending it leaves the mode only if the commit succeeds.
        imagePanel.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (editing is null && selectionToolbar is null) return;
            e.Handled = true;
            if (editing is null) { InvokeTool(CaptureTool.Cancel); return; }
            if (CommitText()) EndMode();
        };
        MouseWheel += OnZoom;
        PreviewKeyDown += OnViewerKey;
        // Stops pending resizes, closes the floating toolbar and tooltip, and unhooks the window
        // procedure, unless the host is already disposed.
        Closed += (_, _) =>
        {
            ready = false;
            moving = false;
            resizeTimer.Stop();
            toolbar?.CloseWithOwner();
            colorHint.IsOpen = false;
            if (host is not null)
            {
                host.DpiChanged -= KeepRenderScale;
                if (!host.IsDisposed) host.RemoveHook(KeepPhysicalSize);
            }
        };
        // Runs before ready is set, so it only loads the document and skips positioning.
        Replace(image, null);
    }

    internal bool Incognito { get; private set; }
    internal bool PreviewOnly { get; }
    internal bool HistorySuppressed { get; private set; }
    internal bool IsCaptureEditor { get; set; }
    internal string? HistoryId { get; set; }
    internal bool HistoryChanged { get; set; }
    /// <summary>
    /// True while a tool is selected, a shape is being drawn or text is open. Wheel zoom and
    /// arrow-key navigation are ignored in that state.
    /// </summary>
    internal bool BusyEditing => editing.HasValue || drawing || typing is not null;
    internal event Action<PinnedImageWindow, string>? ColorPicked;

    /// <summary>
    /// The shared selection toolbar takes priority over the floating one.
    /// </summary>
    private CaptureToolbar? ActiveToolbar => selectionToolbar ?? toolbar?.Tools;

    internal void Open(System.Drawing.Point anchor)
    {
        // Clamps a 30-pixel placeholder rectangle into the work area of the display nearest the
        // anchor, then lets ResizeFor size it to the image from that anchor.
        System.Drawing.Rectangle work = CaptureScreen.DisplayNear(anchor, CaptureScreen.GetDisplays()).WorkArea;
        System.Drawing.Rectangle bounds = new(
            Math.Max(work.Left, Math.Min(anchor.X, work.Right - 30)),
            Math.Max(work.Top, Math.Min(anchor.Y, work.Bottom - 30)), 30, 30);
        PrepareHost(bounds);
        ResizeFor(anchor, work);
        ShowAndFocus();
    }

    /// <summary>
    /// Covers the selection rectangle exactly at the current device scale, ignoring zoom. Ownership
    /// is set before the window is shown.
    /// </summary>
    internal void OpenInSelection(System.Drawing.Rectangle bounds, CaptureToolbar sharedToolbar, System.Drawing.Rectangle toolbarBounds, IntPtr owner)
    {
        selectionToolbar = sharedToolbar ?? throw new ArgumentNullException(nameof(sharedToolbar));
        new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
        PrepareHost(new System.Drawing.Rectangle(bounds.Left, bounds.Top, 1, 1));
        // The device transform is read after the host exists, so the DIP size matches the monitor
        // the window landed on.
        Matrix deviceMatrix = host!.CompositionTarget.TransformToDevice;
        positionedDpi = new DpiScale(deviceMatrix.M11, deviceMatrix.M22);
        positionedBounds = bounds;
        ApplyImageSize(bounds.Size, positionedDpi);
        Width = bounds.Width / positionedDpi.DpiScaleX;
        Height = bounds.Height / positionedDpi.DpiScaleY;
        CaptureScreen.Position(this, bounds);
        LeaveToolbarVisible(bounds, toolbarBounds);
        ShowAndFocus();
    }

    /// <summary>
    /// Safe to call repeatedly. It returns at once when there is no shared toolbar and no clip
    /// region to undo.
    /// </summary>
    internal void DetachSelectionToolbar()
    {
        if (selectionToolbar is null && !toolbarClipActive) return;
        palette?.Hide();
        selectionToolbar = null;
        if (host is null || host.IsDisposed)
        {
            toolbarClipActive = false;
            return;
        }
        new System.Windows.Interop.WindowInteropHelper(this).Owner = IntPtr.Zero;
        if (toolbarClipActive)
        {
            // Passing a null region restores the whole window. A failure throws rather than
            // leaving part of the pinned image hidden.
            if (SetWindowRgn(host.Handle, IntPtr.Zero, true) == 0)
                throw new InvalidOperationException("无法恢复贴图的完整边框。");
            toolbarClipActive = false;
        }
    }

    /// <summary>
    /// Positions the window, then hooks its handle. Setting ready is what allows ResizeFor,
    /// BeginMove and FollowToolbar to act.
    /// </summary>
    private void PrepareHost(System.Drawing.Rectangle initial)
    {
        CaptureScreen.Position(this, initial);
        host = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)!;
        host.DpiChanged += KeepRenderScale;
        host.AddHook(KeepPhysicalSize);
        ready = true;
    }

    private void ShowAndFocus()
    {
        Show();
        Activate();
        imagePanel.Focus();
        FollowToolbar();
    }

    /// <summary>
    /// Does nothing if the toolbar does not overlap the window. Otherwise the visible region
    /// becomes the window's rectangle minus the overlap, in window-local pixels.
    /// </summary>
    private void LeaveToolbarVisible(System.Drawing.Rectangle bounds, System.Drawing.Rectangle toolbarBounds)
    {
        System.Drawing.Rectangle overlap = LocalToolbarOverlap(bounds, toolbarBounds);
        if (overlap.IsEmpty) return;
        IntPtr whole = CreateRectRgn(0, 0, bounds.Width, bounds.Height);
        IntPtr hole = CreateRectRgn(overlap.Left, overlap.Top, overlap.Right, overlap.Bottom);
        try
        {
            if (whole == IntPtr.Zero || hole == IntPtr.Zero || CombineRgn(whole, whole, hole, RgnDiff) == 0 || SetWindowRgn(host!.Handle, whole, false) == 0)
                throw new InvalidOperationException("无法为截图标注保留工具栏空间。");
            // After SetWindowRgn succeeds the system owns the region, so it must not be deleted
            // here. The hole is always deleted because it was only an input.
            whole = IntPtr.Zero;
            toolbarClipActive = true;
        }
        finally
        {
            if (whole != IntPtr.Zero) DeleteObject(whole);
            if (hole != IntPtr.Zero) DeleteObject(hole);
        }
    }

    /// <summary>
    /// Example: window (100,100,400,300) and toolbar (350,380,200,40) intersect at
    /// (350,380,150,20). Offsetting by the window's corner gives (250,280,150,20) in local
    /// coordinates.
    /// </summary>
    private static System.Drawing.Rectangle LocalToolbarOverlap(System.Drawing.Rectangle bounds, System.Drawing.Rectangle toolbarBounds)
    {
        System.Drawing.Rectangle overlap = System.Drawing.Rectangle.Intersect(bounds, toolbarBounds);
        if (overlap.Width <= 0 || overlap.Height <= 0) return System.Drawing.Rectangle.Empty;
        overlap.Offset(-bounds.Left, -bounds.Top);
        return overlap;
    }

    /// <summary>
    /// Marks every DPI change as handled, so the host's default handling is skipped and ResizeFor
    /// stays in charge of the size.
    /// </summary>
    private static void KeepRenderScale(object? sender, HwndDpiChangedEventArgs args) => args.Handled = true;
    private static IntPtr KeepPhysicalSize(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only message 0x02E4 is answered, with 1 and handled set. Every other message passes
        // through unhandled.
        if (message != 0x02E4) return IntPtr.Zero;
        handled = true;
        return new IntPtr(1);
    }

    /// <summary>
    /// Starts a new document for the image and resets any mode and zoom. A null id marks the
    /// content as changed, so it counts as new history.
    /// </summary>
    internal void Replace(BitmapSource image, string? id)
    {
        EndMode();
        IsCaptureEditor = false;
        document = new CaptureAnnotationDocument(image);
        bitmapView.Source = document.Source;
        preview.SetDocument(document);
        HistoryId = id;
        HistoryChanged = id is null;
        zoom = 1;
        wheelDelta = 0;
        RefreshAnnotations();
        if (ready) ResizeFor(CurrentAnchor(), workArea: null);
    }

    internal void CommitPendingAnnotation() => CommitText();

    /// <summary>
    /// Pending text is committed first so it appears in the rendered image.
    /// </summary>
    internal BitmapSource ImageForAction()
    {
        CommitText();
        return document!.Render();
    }

    internal bool TryApplyTranslation(BitmapSource original, BitmapSource translated)
    {
        // Accepts the translation only if the window is idle, the sizes match pixel for pixel, and
        // Render still returns the very object the translation was made from.
        if (!IsVisible || drawing || typing is not null || translated is null || translated.PixelWidth != document!.Source.PixelWidth
            || translated.PixelHeight != document.Source.PixelHeight || !ReferenceEquals(document.Render(), original))
            return false;
        document.AddReplacement(translated);
        HistoryChanged = true;
        RefreshAnnotations();
        return true;
    }

    internal void SuppressHistory()
    {
        HistorySuppressed = true;
        EndMode();
    }

    /// <summary>
    /// Leaves windows that are already private or preview-only untouched. Otherwise it detaches
    /// from the history entry and marks the content as changed.
    /// </summary>
    internal void MoveToPrivateHistory()
    {
        if (Incognito || PreviewOnly) return;
        Incognito = true;
        HistoryId = null;
        HistoryChanged = true;
    }

    internal void InvokeTool(CaptureTool tool)
    {
        // Every tool except Cancel first commits pending text. If an input method is still
        // composing, the tool is ignored.
        if (tool != CaptureTool.Cancel && !CommitText()) return;
        switch (tool)
        {
            case CaptureTool.Edit:
                SetToolbar(true);
                break;
            case CaptureTool.Rectangle or CaptureTool.Arrow or CaptureTool.Mosaic or CaptureTool.Text or CaptureTool.PickColor or CaptureTool.Pen:
                bool hasOptions = CaptureAnnotationOptions.Supports(tool);
                // Switching between tools that have options keeps the palette open, so it can be
                // re-presented for the new tool rather than hidden and reopened.
                EndMode(hide: !hasOptions);
                SetToolbar(true);
                editing = tool;
                ActiveToolbar!.Select(tool);
                imagePanel.Cursor = tool == CaptureTool.Text ? Cursors.IBeam : Cursors.Cross;
                // With the shared toolbar the click came from another window, so focus is pulled
                // back for keys and mouse input.
                if (selectionToolbar is not null && ready)
                {
                    Activate();
                    imagePanel.Focus();
                }
                if (hasOptions && ready && IsVisible)
                {
                    palette ??= new CaptureAnnotationPalette(this, ApplyAnnotationStyle);
                    palette.Present(ActiveToolbar!, tool, AnnotationStyle(tool));
                }
                break;
            case CaptureTool.Undo:
                if (document!.CanUndo)
                {
                    document.Undo();
                    HistoryChanged = true;
                    RefreshAnnotations();
                }
                break;
            // The first Cancel only leaves the active tool or text. A Cancel with nothing active
            // closes the window.
            case CaptureTool.Cancel when typing is not null || editing is not null:
                EndMode();
                break;
            case CaptureTool.Cancel: Close(); break;
            // Leaves editing and hides the floating toolbar before the callback handles pinning.
            case CaptureTool.Pin:
                EndMode();
                SetToolbar(false);
                use(this, tool);
                break;
            default: use(this, tool); break;
        }
    }

    /// <summary>
    /// PreviewOnly is already set when the constructor calls this, so preview windows get only
    /// copy, save, reset size and close.
    /// </summary>
    private System.Windows.Controls.ContextMenu BuildMenu()
    {
        List<(string, Action)> viewActions = [];
        if (!PreviewOnly)
        {
            viewActions.Add(("工具栏", () => InvokeTool(CaptureTool.Edit)));
            viewActions.Add(("插入便签", () => InvokeTool(CaptureTool.Insert)));
        }
        viewActions.Add(("复制", () => InvokeTool(CaptureTool.Copy)));
        viewActions.Add(("另存图片", () => InvokeTool(CaptureTool.Save)));
        if (!PreviewOnly) viewActions.Add(("文字识别", () => InvokeTool(CaptureTool.Ocr)));
        // Reset size clears both the zoom and any pending wheel steps, then re-fits from the
        // current corner.
        viewActions.Add(("重置大小", () => { zoom = 1; wheelDelta = 0; ResizeFor(CurrentAnchor(), workArea: null); }));
        (string, Action)[] browseActions = PreviewOnly ? [] :
        [
            ("上一个贴图", () => InvokeTool(CaptureTool.Previous)),
            ("下一个贴图", () => InvokeTool(CaptureTool.Next))
        ];
        List<(string, Action)> windowActions = [("关闭贴图", Close)];
        if (!PreviewOnly) windowActions.Add(("销毁贴图", () => InvokeTool(CaptureTool.Destroy)));
        return VelleTix.Windows.Runtime.DesktopTrayMenu.CreateGrouped([viewActions.ToArray(), browseActions, windowActions.ToArray()]);
    }

    /// <summary>
    /// Ignored while the selection toolbar is shared. The floating toolbar is created on first use
    /// with the current undo state.
    /// </summary>
    private void SetToolbar(bool visible)
    {
        if (selectionToolbar is not null) return;
        toolbarRequested = visible;
        if (!visible) { if (toolbar?.IsVisible == true) toolbar.Hide(); return; }
        toolbar ??= new FloatingCaptureToolbar(InvokeTool, document!.CanUndo);
        FollowToolbar();
    }

    private void FollowToolbar()
    {
        // Follow uses positionedBounds, so the window must have been placed before the toolbar can
        // be aligned to it.
        if (toolbarRequested && ready && IsVisible) toolbar!.Follow(this, positionedBounds);
        palette?.Follow();
    }

    private CaptureAnnotationStyle AnnotationStyle(CaptureTool tool)
        => annotationStyles.TryGetValue(tool, out CaptureAnnotationStyle style) ? style : CaptureAnnotationStyle.Default;

    /// <summary>
    /// The new style applies to the current tool only. If text is being typed, the open editor is
    /// restyled and resized at once.
    /// </summary>
    private void ApplyAnnotationStyle(CaptureAnnotationStyle style)
    {
        if (editing is not { } tool || !CaptureAnnotationOptions.Supports(tool)) return;
        annotationStyles[tool] = style;
        if (tool != CaptureTool.Text || typing is null) return;
        ApplyTextStyle(typing, style);
        ResizeTextEditor();
    }

    private static void ApplyTextStyle(TextBox field, CaptureAnnotationStyle style)
    {
        field.CaretBrush = field.Foreground = CaptureAnnotationDocument.CreateInk(style.Color);
        field.FontSize = style.FontSize;
    }

    /// <summary>
    /// Redraws the marks and keeps the toolbar's undo button in step with the document.
    /// </summary>
    private void RefreshAnnotations()
    {
        preview.InvalidateVisual();
        if (ActiveToolbar is not null) ActiveToolbar.CanUndo = document!.CanUndo;
    }

    /// <summary>
    /// Clicks inside the open text box stay with it. A click elsewhere commits the text first and
    /// is swallowed if the commit is blocked by composition.
    /// </summary>
    private void BeginGesture(object sender, MouseButtonEventArgs args)
    {
        if (typing is not null)
        {
            if (typing.IsMouseOver) return;
            if (!CommitText()) { args.Handled = true; return; }
        }
        if (editing is null)
        {
            if (selectionToolbar is not null) return;
            // With no tool, a double-click closes preview or private windows and saves the others.
            // A single click starts a window drag.
            if (args.ClickCount == 2)
            {
                if (PreviewOnly || Incognito) Close();
                else InvokeTool(CaptureTool.SaveDefault);
            }
            else BeginMove();
            args.Handled = true;
            return;
        }
        imagePanel.Focus();
        // Applies any pending zoom first, so the press is mapped against the final panel size.
        if (resizeTimer.IsEnabled) ApplyPendingResize();
        Point local = args.GetPosition(imagePanel);
        Point point = ToSource(local);
        if (editing == CaptureTool.PickColor)
        {
            string color = document!.ColorAt(point);
            ColorPicked?.Invoke(this, color);
            EndMode();
        }
        else if (editing == CaptureTool.Text) BeginText(local);
        else if (imagePanel.CaptureMouse()) BeginDrawing(editing.Value, point);
        args.Handled = true;
    }

    private void BeginDrawing(CaptureTool tool, Point point)
    {
        origin = point;
        drawing = true;
        // Pen and fill are fixed at the press. Style changes made mid-gesture affect the next mark
        // only.
        CaptureAnnotationStyle style = AnnotationStyle(tool);
        gesturePen = CaptureAnnotationDocument.CreatePen(style.Color, style.StrokeWidth);
        fillGesture = style.Filled;
        if (tool == CaptureTool.Pen)
        {
            brushPoints = [point];
            preview.SetStroke(brushPoints, gesturePen);
        }
        else preview.Set(tool, origin, point, gesturePen, fillGesture);
    }

    private void MoveGesture(object sender, MouseEventArgs args)
    {
        // Drags are tracked through captured mouse moves. A move with the button already released
        // ends the drag.
        if (moving)
        {
            MoveWithCursor();
            if (args.LeftButton != MouseButtonState.Pressed) FinishMove();
            args.Handled = true;
            return;
        }
        if (editing is null) return;
        Point point = ToSource(args.GetPosition(imagePanel));
        if (drawing && args.LeftButton == MouseButtonState.Pressed) UpdateDrawing(editing.Value, point);
        else if (editing == CaptureTool.PickColor)
        {
            string color = document!.ColorAt(point);
            // ColorAt returns a string that ColorConverter can parse, and the tooltip shows it
            // together with its RGB parts.
            Color sample = (Color)ColorConverter.ConvertFromString(color);
            colorHint.Content = $"{color}  RGB({sample.R},{sample.G},{sample.B})";
            colorHint.IsOpen = true;
        }
    }

    private void UpdateDrawing(CaptureTool tool, Point point)
    {
        if (brushPoints is null) preview.Set(tool, origin, point, gesturePen!, fillGesture);
        else if (AppendBrushPoint(point)) preview.SetStroke(brushPoints, gesturePen!);
    }

    /// <summary>
    /// Drops points closer than half a source pixel to the last one, since 0.25 is 0.5 squared. For
    /// example, a move of (0.3, 0.3) has a squared length of 0.18 and is skipped.
    /// </summary>
    private bool AppendBrushPoint(Point point)
    {
        if ((point - brushPoints![^1]).LengthSquared < 0.25) return false;
        brushPoints.Add(point);
        return true;
    }

    private void EndGesture(object sender, MouseButtonEventArgs args)
    {
        if (moving) { MoveWithCursor(); FinishMove(); args.Handled = true; return; }
        if (!drawing || editing is null) return;
        FinishDrawing(editing.Value, ToSource(args.GetPosition(imagePanel)));
        args.Handled = true;
    }

    /// <summary>
    /// The gesture's list, pen and fill are copied into locals before ClearGesture resets them.
    /// </summary>
    private void FinishDrawing(CaptureTool tool, Point point)
    {
        List<Point>? strokePoints = brushPoints;
        Pen annotationPen = gesturePen!;
        bool fill = fillGesture;
        if (strokePoints is not null) AppendBrushPoint(point);
        ClearGesture();
        if (imagePanel.IsMouseCaptured) imagePanel.ReleaseMouseCapture();
        if (strokePoints is not null) document!.AddStroke(strokePoints, annotationPen);
        else if (!document!.Add(tool, origin, point, annotationPen, fill)) return;
        HistoryChanged = true;
        RefreshAnnotations();
    }

    private void ClearGesture()
    {
        drawing = false;
        brushPoints = null;
        gesturePen = null;
        fillGesture = false;
        preview.Clear();
    }

    private void BeginMove()
    {
        if (!ready) return;
        // Records the cursor and the window corner together. Capture failure aborts the drag, so
        // moving is never true without capture.
        dragStart = dragCursor = CaptureScreen.Cursor;
        dragAnchor = CurrentAnchor();
        if (!imagePanel.CaptureMouse()) return;
        resizeTimer.Stop();
        moving = true;
    }

    private void MoveWithCursor()
    {
        dragCursor = CaptureScreen.Cursor;
        System.Drawing.Point next = DragTarget(dragAnchor, dragStart, dragCursor);
        // The window moves only when the target changes and the move succeeds. positionedBounds
        // therefore tracks the real location.
        if (next != positionedBounds.Location && CaptureScreen.Move(host!.Handle, next))
        {
            positionedBounds.Location = next;
            FollowToolbar();
        }
    }

    private void FinishMove()
    {
        moving = false;
        if (imagePanel.IsMouseCaptured) imagePanel.ReleaseMouseCapture();
        if (!ready || !IsVisible) return;
        // A drag that ends on another display re-fits the window there, keeping the displayed
        // scale where it fits. Otherwise any wheel steps deferred during the drag are applied.
        if (dragStart != dragCursor)
        {
            IReadOnlyList<CaptureDisplay> displays = CaptureScreen.GetDisplays();
            CaptureDisplay source = CaptureScreen.DisplayNear(dragStart, displays);
            CaptureDisplay target = CaptureScreen.DisplayNear(dragCursor, displays);
            if (!ReferenceEquals(source, target))
            {
                ResizeFor(CurrentAnchor(), target.WorkArea, preserveDisplayedScale: true);
                return;
            }
        }
        if (wheelDelta != 0) resizeTimer.Start();
    }

    /// <summary>
    /// Example: anchor (200,100), drag from (500,300) to (540,280), giving a new corner of
    /// (240,80).
    /// </summary>
    private static System.Drawing.Point DragTarget(System.Drawing.Point anchor, System.Drawing.Point start, System.Drawing.Point cursor)
        => new(anchor.X + cursor.X - start.X, anchor.Y + cursor.Y - start.Y);

    private Point ToSource(Point window)
    {
        // Maps panel DIPs to source pixels and clamps to the image. For example, with an 800-pixel
        // image in a 400-DIP panel, x=100 becomes 200. Math.Max(1, …) avoids dividing by zero
        // before layout.
        double x = window.X * document!.Source.PixelWidth / Math.Max(1, imagePanel.ActualWidth);
        double y = window.Y * document.Source.PixelHeight / Math.Max(1, imagePanel.ActualHeight);
        return new Point(Math.Max(0, Math.Min(x, document.Source.PixelWidth)), Math.Max(0, Math.Min(y, document.Source.PixelHeight)));
    }

    private void BeginText(Point local)
    {
        // A panel no wider than both horizontal insets or taller than both vertical insets leaves
        // no room for text, so no editor opens.
        if (imagePanel.ActualWidth <= 16 || imagePanel.ActualHeight <= 10) return;
        textAnchor = local;
        CaptureAnnotationStyle style = AnnotationStyle(CaptureTool.Text);
        TextBox field = new()
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            FontFamily = CaptureAnnotationDocument.TextFont,
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 5, 6, 5),
            Template = TextEditorTemplate,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = TextHelp
        };
        ApplyTextStyle(field, style);
        AutomationProperties.SetName(field, "截图文字标注");
        AutomationProperties.SetHelpText(field, TextHelp);
        TextOptions.SetTextFormattingMode(field, TextFormattingMode.Ideal);
        // Ctrl+wheel in the editor changes the font size and is handled, so the window does not
        // also zoom.
        field.PreviewMouseWheel += (_, args) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            AdjustTextSize(args.Delta);
            args.Handled = true;
        };
        field.PreviewKeyDown += (_, args) => args.Handled = HandleTextKey(args.Key, Keyboard.Modifiers);
        // Composition start and update set composingText, and the final text input clears it. Each
        // handler checks that this field is still the active editor.
        TextCompositionManager.AddPreviewTextInputStartHandler(field, (_, _) => ChangeTextComposition(field, true));
        TextCompositionManager.AddPreviewTextInputUpdateHandler(field, (_, _) => ChangeTextComposition(field, true));
        TextCompositionManager.AddPreviewTextInputHandler(field, (_, _) => ChangeTextComposition(field, false));
        // Checked after the focus change settles, so a composition abandoned by leaving the box
        // cannot block commits forever.
        field.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (!field.IsKeyboardFocusWithin) ChangeTextComposition(field, false); });
        field.TextChanged += (_, _) => ResizeTextEditor();
        typing = field;
        ResizeTextEditor();
        imagePanel.Children.Add(field);
        field.Focus();
    }

    private void AdjustTextSize(int wheelDelta)
    {
        if (typing is null || wheelDelta == 0) return;
        CaptureAnnotationStyle current = AnnotationStyle(CaptureTool.Text);
        // Steps of 2 points, kept within 8–72. For example, 72 plus a notch would be 74, which
        // clamps back to 72 and changes nothing.
        double size = Math.Max(8, Math.Min(72, current.FontSize + Math.Sign(wheelDelta) * 2));
        if (size == current.FontSize) return;
        CaptureAnnotationStyle next = new(current.Color, current.StrokeWidth, size, current.Filled);
        ApplyAnnotationStyle(next);
        palette?.SetTextStyle(next);
    }

    private bool HandleTextKey(Key key, ModifierKeys modifiers)
    {
        // Keys during an input method composition belong to the composition and are not handled
        // here.
        if (typing is null || composingText || key == Key.ImeProcessed) return false;
        if (key == Key.Escape) { RemoveText(); imagePanel.Focus(); return true; }
        if (key != Key.Return) return false;
        if (modifiers == ModifierKeys.Shift)
        {
            int caret = typing.SelectionStart;
            // Shift+Enter inserts a line break at the caret and moves the caret after it.
            typing.SelectedText = Environment.NewLine;
            typing.Select(caret + Environment.NewLine.Length, 0);
            return true;
        }
        // Enter or Ctrl+Enter commits and returns focus to the panel. Other modifiers fall through
        // to the text box.
        if (modifiers is ModifierKeys.None or ModifierKeys.Control) { if (CommitText()) imagePanel.Focus(); return true; }
        return false;
    }

    private void ChangeTextComposition(TextBox field, bool active)
    {
        if (ReferenceEquals(typing, field)) composingText = active;
    }

    /// <summary>
    /// Sizes the box to the measured text plus insets and caret room, with a minimum width of 22.
    /// Text wraps inside the panel minus the left and right insets.
    /// </summary>
    private void ResizeTextEditor()
    {
        if (typing is null) return;
        Size viewport = imagePanel.RenderSize;
        double wrapWidth = Math.Max(1, viewport.Width - 2 * TextLeftInset);
        Size measured = CaptureAnnotationDocument.MeasureText(typing.Text, typing.FontSize, wrapWidth);
        double width = Math.Max(22, Math.Ceiling(measured.Width) + 2 * TextLeftInset + TextCaretRoom);
        double height = Math.Ceiling(measured.Height) + 2 * TextTopInset;
        Rect bounds = TextEditorBounds(textAnchor, viewport, new Size(width, height));
        typing.Width = bounds.Width;
        typing.Height = bounds.Height;
        typing.Margin = new Thickness(bounds.Left, bounds.Top, 0, 0);
    }

    /// <summary>
    /// Shrinks the box to the viewport, then shifts it left or up to stay inside. For example, in a
    /// 300-wide viewport, a 100-wide box anchored at x=280 starts at 200, not 272.
    /// </summary>
    private static Rect TextEditorBounds(Point anchor, Size viewport, Size desired)
    {
        double width = Math.Min(viewport.Width, desired.Width);
        double height = Math.Min(viewport.Height, desired.Height);
        double left = Math.Max(0, Math.Min(anchor.X - TextLeftInset, viewport.Width - width));
        double top = Math.Max(0, Math.Min(anchor.Y - TextTopInset, viewport.Height - height));
        return new Rect(left, top, width, height);
    }

    private bool CommitText()
    {
        if (typing is null) return true;
        // Returns false only while composing. An empty editor, or one holding only whitespace, is
        // removed and counts as committed.
        if (composingText) return false;
        string content = typing.Text;
        double size = typing.FontSize;
        Brush ink = typing.Foreground;
        // Text origin in panel DIPs, which is the box corner plus the insets, converted to source
        // pixels.
        Point compositionLocal = new(typing.Margin.Left + TextLeftInset, typing.Margin.Top + TextTopInset);
        Point point = ToSource(compositionLocal);
        // Source pixels per DIP. For example, a 1600-pixel image shown 800 DIPs wide gives 2, so a
        // 20-point font is stored as 40.
        double sourcePerWindow = document!.Source.PixelWidth / Math.Max(1, imagePanel.ActualWidth);
        double wrapWidth = Math.Max(1, (typing.Width - 2 * TextLeftInset) * sourcePerWindow);
        // The values the mark needs are read before the editor is removed.
        RemoveText();
        if (string.IsNullOrWhiteSpace(content)) return true;
        document.AddText(point, content, size * sourcePerWindow, wrapWidth, ink);
        HistoryChanged = true;
        RefreshAnnotations();
        return true;
    }

    /// <summary>
    /// A bare template holding a transparent border with the required content host, plus an outline
    /// element drawn over it.
    /// </summary>
    private static ControlTemplate CreateTextEditorTemplate()
    {
        FrameworkElementFactory presenter = new(typeof(Grid));
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        border.AppendChild(new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost"));
        presenter.AppendChild(border);
        presenter.AppendChild(new FrameworkElementFactory(typeof(CaptureTextOutline)));
        return new ControlTemplate(typeof(TextBox)) { VisualTree = presenter };
    }

    /// <summary>
    /// Clears typing before removing the element, so handlers that fire during removal see no
    /// active editor.
    /// </summary>
    private void RemoveText()
    {
        if (typing is null) return;
        TextBox field = typing;
        typing = null;
        composingText = false;
        imagePanel.Children.Remove(field);
    }

    /// <summary>
    /// Leaves the current tool, pending text and gesture without committing anything. Callers that
    /// want the text kept call CommitText first.
    /// </summary>
    private void EndMode(bool hide = true)
    {
        RemoveText();
        editing = null;
        ActiveToolbar?.Select(null);
        if (hide) palette?.Hide();
        ClearGesture();
        if (imagePanel.IsMouseCaptured) imagePanel.ReleaseMouseCapture();
        imagePanel.Cursor = Cursors.Arrow;
        colorHint.IsOpen = false;
    }

    private void OnZoom(object sender, MouseWheelEventArgs args)
    {
        // Zoom is ignored while the selection toolbar is shared or editing is busy. Steps taken
        // during a drag wait until FinishMove.
        if (selectionToolbar is not null || BusyEditing || args.Delta == 0) return;
        wheelDelta += args.Delta;
        if (!moving) resizeTimer.Start();
        args.Handled = true;
    }

    /// <summary>
    /// One notch of 120 scales by 1.1. Two notches scale by 1.21. The result is held within 0.15 to
    /// 4.
    /// </summary>
    private static double WheelZoom(double scale, int delta)
        => Math.Max(0.15, Math.Min(4.0, scale * Math.Pow(1.1, delta / 120.0)));

    private void ApplyPendingResize()
    {
        resizeTimer.Stop();
        // The timer is stopped first, so one tick applies all gathered wheel steps once.
        if (ready && IsVisible && !moving) ResizeFor(CurrentAnchor(), workArea: null);
    }

    private void OnViewerKey(object sender, KeyEventArgs args)
    {
        if (typing is not null) return;
        // In the capture editor, a plain Enter confirms unless a button has focus, in which case
        // Enter presses that button.
        if (IsCaptureEditor && !drawing && args.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None && args.OriginalSource is not System.Windows.Controls.Button)
        { args.Handled = true; InvokeTool(CaptureTool.Confirm); return; }
        // Escape always acts. Left and Right page between pins only when idle, not previewing, and
        // not over a selection. Ctrl+C copies and Ctrl+Z undoes.
        if (args.Key == Key.Escape || selectionToolbar is null && !BusyEditing && !PreviewOnly && (args.Key is Key.Left or Key.Right) ||
            args.Key is Key.C or Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            args.Handled = true;
            if (args.Key == Key.Escape) InvokeTool(CaptureTool.Cancel);
            else if (args.Key == Key.Left) InvokeTool(CaptureTool.Previous);
            else if (args.Key == Key.Right) InvokeTool(CaptureTool.Next);
            else InvokeTool(args.Key == Key.Z ? CaptureTool.Undo : CaptureTool.Copy);
        }
    }

    /// <summary>
    /// Window's top-left corner in screen pixels, rounded, used as the anchor when re-placing the
    /// window.
    /// </summary>
    private System.Drawing.Point CurrentAnchor()
    {
        Point topLeft = PointToScreen(new Point(0, 0));
        return new System.Drawing.Point((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y));
    }

    private void ResizeFor(System.Drawing.Point anchor, System.Drawing.Rectangle? workArea = null, bool preserveDisplayedScale = false)
    {
        // The guard blocks re-entry while CaptureScreen.Position moves the window.
        if (!ready || refreshingSize) return;
        refreshingSize = true;
        try
        {
            System.Drawing.Rectangle display = workArea ?? CaptureScreen.DisplayNear(anchor, CaptureScreen.GetDisplays()).WorkArea;
            Matrix deviceMatrix = host!.CompositionTarget.TransformToDevice;
            DpiScale dpi = new(deviceMatrix.M11, deviceMatrix.M22);
            System.Drawing.Size source = new(document!.Source.PixelWidth, document.Source.PixelHeight);
            double fit = FitZoom(display, source);
            // After moving to another display, the scale shown before is kept where it fits there.
            if (preserveDisplayedScale) zoom = Math.Min(displayedZoom, fit);
            // Wheel steps are applied once here and then cleared.
            if (wheelDelta != 0) { zoom = FittedWheelZoom(zoom, wheelDelta, fit); wheelDelta = 0; }
            displayedZoom = Math.Min(zoom, fit);
            System.Drawing.Rectangle bounds = ScaledBounds(display, anchor, source, zoom);
            ApplyImageSize(bounds.Size, dpi);
            // A window not yet shown gets its DIP size set directly before it is positioned.
            if (!IsVisible)
            {
                Width = bounds.Width / dpi.DpiScaleX;
                Height = bounds.Height / dpi.DpiScaleY;
            }
            else if (bounds == positionedBounds && anchor == bounds.Location
                && Math.Abs(ActualWidth * dpi.DpiScaleX - bounds.Width) < 1
                && Math.Abs(ActualHeight * dpi.DpiScaleY - bounds.Height) < 1
                && dpi.DpiScaleX == positionedDpi.DpiScaleX && dpi.DpiScaleY == positionedDpi.DpiScaleY)
            { FollowToolbar(); return; }
            CaptureScreen.Position(this, bounds);
            positionedBounds = bounds;
            positionedDpi = dpi;
            FollowToolbar();
        }
        finally { refreshingSize = false; }
    }

    /// <summary>
    /// The panel's DIP size is the physical size divided by the scale. For example, 300 pixels at a
    /// scale of 1.5 gives 200 DIPs.
    /// </summary>
    private void ApplyImageSize(System.Drawing.Size physical, DpiScale dpi)
    {
        imagePanel.Width = physical.Width / dpi.DpiScaleX;
        imagePanel.Height = physical.Height / dpi.DpiScaleY;
    }

    private static System.Drawing.Rectangle ScaledBounds(System.Drawing.Rectangle display, System.Drawing.Point anchor, System.Drawing.Size source, double zoom)
    {
        // Example: a 1920×1040 work area and a 2400×1200 image at zoom 1 fit at 0.8, giving
        // 1920×960. An anchor of (500,200) is pulled back to (0,80).
        double fitted = Math.Min(zoom, FitZoom(display, source));
        int width = Math.Max(1, (int)Math.Round(source.Width * fitted));
        int height = Math.Max(1, (int)Math.Round(source.Height * fitted));
        int left = Math.Max(display.Left, Math.Min(anchor.X, display.Right - width));
        int top = Math.Max(display.Top, Math.Min(anchor.Y, display.Bottom - height));
        return new System.Drawing.Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Largest scale at which the whole image fits the work area on both axes.
    /// </summary>
    private static double FitZoom(System.Drawing.Rectangle display, System.Drawing.Size source)
        => Math.Min(display.Width / (double)source.Width, display.Height / (double)source.Height);

    /// <summary>
    /// The step starts from the capped scale and never exceeds the fit scale. For example, with fit
    /// 0.8, zooming in stays at 0.8, and one notch out gives about 0.727.
    /// </summary>
    private static double FittedWheelZoom(double scale, int delta, double fit)
        => Math.Min(fit, WheelZoom(Math.Min(scale, fit), delta));
}
