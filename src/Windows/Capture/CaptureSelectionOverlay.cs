/*
 * Supplies the capture overlay's selection frame, its annotation toolbar and the image translation
 * pass. CaptureTextOutline paints a dashed inset frame with corner rings. CaptureToolbar builds
 * icon buttons that report the clicked CaptureTool through one callback and marks at most one of
 * them as selected. CaptureTranslation runs OCR on a bitmap and sends the recognized lines out in
 * paged requests, one language direction at a time. It then redraws the image with each line's box
 * covered in a sampled background color and the translated text fitted inside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace VelleTix.Windows.Capture
{
    /// <summary>
    /// Inert overlay that draws a frame inset from its own layout bounds; it takes no mouse input,
    /// so clicks reach whatever lies beneath it.
    /// </summary>
    internal sealed class CaptureTextOutline : FrameworkElement
    {
        /// <summary>
        /// The .5 fraction puts a 1-pixel stroke on pixel centers, so the frame renders crisp
        /// rather than blurred across two pixels.
        /// </summary>
        private const double Inset = 3.5;

        public CaptureTextOutline()
        {
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            // An element 7 pixels wide or high or less would give a rectangle with zero or
            // negative size, so nothing is drawn.
            if (ActualWidth <= Inset * 2d || ActualHeight <= Inset * 2d)
            {
                return;
            }
            Rect rect = new Rect(Inset, Inset, ActualWidth - Inset * 2d, ActualHeight - Inset * 2d);
            // The dark solid line goes down first and the white dashes go over it, so the gaps
            // between dashes show dark and the frame contrasts on both light and dark content.
            drawing.DrawRectangle(null, BaseLine, rect);
            drawing.DrawRectangle(null, Dashes, rect);
            // Stroked handle rings seat on the frame itself, so they spell out the
            // corners rather than floating past them.
            drawing.DrawEllipse(Brushes.White, HandleEdge, rect.TopLeft, 2.5d, 2.5d);
            drawing.DrawEllipse(Brushes.White, HandleEdge, rect.TopRight, 2.5d, 2.5d);
            drawing.DrawEllipse(Brushes.White, HandleEdge, rect.BottomLeft, 2.5d, 2.5d);
            drawing.DrawEllipse(Brushes.White, HandleEdge, rect.BottomRight, 2.5d, 2.5d);
        }

        /// <summary>
        /// Builds a 1-pixel pen and freezes it, so the static pens below can be shared by every
        /// instance without being changed.
        /// </summary>
        private static Pen CreateLine(Color color, DashStyle dashes = null)
        {
            Pen pen = new Pen(CaptureAnnotationDocument.CreateInk(color), 1d);
            if (dashes != null)
            {
                pen.DashStyle = dashes;
            }
            pen.Freeze();
            return pen;
        }

        private static readonly Pen BaseLine = CreateLine(Color.FromArgb(0x9b, 38, 48, 60));
        private static readonly Pen Dashes = CreateLine(Color.FromArgb(0xe6, 0xff, 0xff, 0xff), DashStyles.Dash);
        private static readonly Pen HandleEdge = CreateLine(Color.FromArgb(0xaa, 47, 59, 75));
    }

    /// <summary>
    /// Rounded white panel of 24-pixel tool buttons in a WrapPanel, split into groups by thin
    /// dividers; every click goes to the callback given to the constructor.
    /// </summary>
    internal sealed class CaptureToolbar : Border
    {
        internal static readonly Brush Outline = Paint(210, 218, 227);
        internal static readonly Brush Divider = Paint(231, 235, 240);
        internal static readonly Brush Icon = Paint(85, 96, 107);
        internal static readonly Brush Accent = Paint(74, 127, 193);
        private static readonly Brush Highlight = Paint(232, 240, 249);
        private static readonly Brush Pressed = Paint(203, 216, 232);
        private static readonly Brush HoverOutline = Paint(168, 196, 230);
        private static readonly Brush CancelIcon = Paint(218, 85, 91);
        private static readonly Brush PinIcon = Paint(25, 171, 120);

        /// <summary>
        /// Static initializers run in text order, and BuildToolTemplate reads Highlight, Pressed
        /// and HoverOutline, so those brushes must stay declared above this property or the
        /// template would get null brushes.
        /// </summary>
        internal static ControlTemplate ButtonChrome { get; } = BuildToolTemplate();

        private readonly Button undo;
        private Button selected;
        /// <summary>
        /// Maps each tool to its button; GetToolButton and Select look buttons up here.
        /// </summary>
        private readonly Dictionary<CaptureTool, Button> actions = new Dictionary<CaptureTool, Button>();

        internal CaptureToolbar(Action<CaptureTool> use, bool canUndo = true)
        {
            Background = Brushes.White;
            BorderBrush = Outline;
            BorderThickness = new Thickness(1d);
            CornerRadius = new CornerRadius(8d);
            Padding = new Thickness(5d);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            WrapPanel buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Child = buttons;
            AddButton(CaptureTool.Rectangle, "矩形标注", "M4,5 H20 V19 H4 Z");
            AddButton(CaptureTool.Arrow, "箭头标注", "M5,19 L19,5 M10,5 H19 V14");
            AddButton(CaptureTool.Pen, "画笔标注", "M4,20 L5.5,15 L16,4.5 C17,3.5 18,3.5 19,4.5 L19.5,5 C20.5,6 20.5,7 19.5,8 L9,18.5 Z M14.5,6 L18,9.5");
            AddButton(CaptureTool.Mosaic, "马赛克", "M4.5,4.5 H10.5 V10.5 H4.5 Z M13.5,4.5 H19.5 V10.5 H13.5 Z M4.5,13.5 H10.5 V19.5 H4.5 Z M13.5,13.5 H19.5 V19.5 H13.5 Z");
            AddButton(CaptureTool.Text, "文字标注", "M4,7 V5 H20 V7 M12,5 V19 M8.5,19 H15.5");
            AddDivider(buttons);
            AddButton(CaptureTool.Ocr, "文字识别", "M4,9 V4 H9 M15,4 H20 V9 M4,15 V20 H9 M15,20 H20 V15 M8,9 H16 M12,9 V16");
            AddButton(CaptureTool.PickColor, "取色", "M5,16 L15,6 L18,9 L8,19 L4,20 Z M13,5 L19,11 M17,6 L20,3");
            AddButton(CaptureTool.Insert, "插入最近打开的便签", "M5,4 H19 V20 H5 Z M8.5,8 H15.5 M8.5,12 H15.5 M8.5,16 H13");
            undo = AddButton(CaptureTool.Undo, "撤销标注 (Ctrl+Z)", "M9,5 L4,10 L9,15 M4,10 H13 C22,10 22,19 13,19 H9");
            // Only Undo starts with a state set by the caller; CanUndo changes it later.
            undo.IsEnabled = canUndo;
            AddButton(CaptureTool.Save, "另存图片", "M5,12 V20 H19 V12 M12,4 V15 M8,11 L12,15 L16,11");
            AddButton(CaptureTool.Copy, "复制图片", "M8,8 H20 V20 H8 Z M15,5 H5 V15");
            AddDivider(buttons);
            AddButton(CaptureTool.Cancel, "取消 / 关闭", "M6,6 L18,18 M18,6 L6,18");
            AddButton(CaptureTool.Pin, "复制并贴图", "M4,12 L10,18 L20,6");

            // Adding the same tool twice makes actions.Add throw, so each CaptureTool may appear
            // once only.
            Button AddButton(CaptureTool tool, string label, string path)
            {
                Geometry geometry = Geometry.Parse(path);
                geometry.Freeze();
                Path glyph = new Path
                {
                    Data = geometry,
                    StrokeThickness = 1.8d,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false
                };
                // The glyph's stroke follows the owning Button's Foreground, so SetSelection
                // recolors the icon just by changing Foreground.
                glyph.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
                });
                // Path coordinates are laid out on a 24-unit canvas, and the Viewbox scales it
                // down to 18 pixels inside the 24-pixel button.
                Canvas canvas = new Canvas { Width = 24d, Height = 24d };
                canvas.Children.Add(glyph);
                Viewbox box = new Viewbox { Width = 18d, Height = 18d, Child = canvas, IsHitTestVisible = false };
                Button button = new Button
                {
                    Width = 24d,
                    Height = 24d,
                    Content = box,
                    Foreground = tool == CaptureTool.Cancel ? CancelIcon : tool == CaptureTool.Pin ? PinIcon : Icon,
                    Template = ButtonChrome,
                    Margin = new Thickness(0d, 0d, tool == CaptureTool.Pin ? 0d : 1d, 0d),
                    FocusVisualStyle = null,
                    Cursor = Cursors.Hand,
                    ToolTip = label,
                    Focusable = true
                };
                AutomationProperties.SetName(button, label);
                // The lambda captures this call's tool, so each button reports its own tool.
                button.Click += (sender, args) => use(tool);
                buttons.Children.Add(button);
                actions.Add(tool, button);
                return button;
            }
        }

        internal bool CanUndo { set { undo.IsEnabled = value; } }

        internal Button GetToolButton(CaptureTool tool)
        {
            return actions.TryGetValue(tool, out Button button) ? button : null;
        }

        /// <summary>
        /// Passing null, or a tool with no button, clears the selection; selecting the button that
        /// is already selected does nothing.
        /// </summary>
        internal void Select(CaptureTool? tool)
        {
            Button button = tool == null ? null : GetToolButton(tool.Value);
            if (ReferenceEquals(selected, button))
            {
                return;
            }
            if (selected != null)
            {
                SetSelection(selected, false);
            }
            selected = button;
            if (selected != null)
            {
                SetSelection(selected, true);
            }
        }

        private static void SetSelection(Button button, bool value)
        {
            // The template has a trigger on Tag == true, so the selected button keeps the hover
            // highlight while the mouse is elsewhere.
            button.Tag = value;
            // Cancel and pin keep their own color; only neutral glyphs take the accent.
            if (!ReferenceEquals(button.Foreground, PinIcon) && !ReferenceEquals(button.Foreground, CancelIcon))
            {
                button.Foreground = value ? Accent : Icon;
            }
            // Foreground alone is too subtle a hint at 24px; set AutomationProperties.ItemStatus
            // so assistive tech can report the state too.
            AutomationProperties.SetItemStatus(button, value ? "已选中" : "未选中");
        }

        /// <summary>
        /// Shared chrome for all tool buttons: a transparent rounded Border named Surface around a
        /// centered ContentPresenter; the triggers below set Surface's fill and outline.
        /// </summary>
        private static ControlTemplate BuildToolTemplate()
        {
            FrameworkElementFactory surface = new FrameworkElementFactory(typeof(Border), "Surface");
            surface.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            surface.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            surface.SetValue(Border.BorderThicknessProperty, new Thickness(1d));
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5d));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(content);

            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = surface };

            // Each state adds its own trigger that sets the same two Surface properties.
            void HighlightFor(DependencyProperty property, Brush fill)
            {
                Trigger trigger = new Trigger { Property = property, Value = true };
                trigger.Setters.Add(new Setter(Border.BackgroundProperty, fill, "Surface"));
                trigger.Setters.Add(new Setter(Border.BorderBrushProperty, HoverOutline, "Surface"));
                template.Triggers.Add(trigger);
            }
            HighlightFor(UIElement.IsMouseOverProperty, Highlight);
            HighlightFor(UIElement.IsKeyboardFocusedProperty, Highlight);
            HighlightFor(FrameworkElement.TagProperty, Highlight);
            // Pressed is added last; when several triggers set the same property, the later
            // trigger wins, so the pressed fill shows over the hover, focus and selected fill.
            HighlightFor(ButtonBase.IsPressedProperty, Pressed);

            // A disabled button (such as Undo with nothing to undo) keeps its layout but is dimmed
            // to 40% opacity.
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4d, "Surface"));
            template.Triggers.Add(disabled);

            return template;
        }

        /// <summary>
        /// Frozen brushes can be shared by static fields and used from any thread.
        /// </summary>
        internal static Brush Paint(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// An 8-pixel gap holding a centered 1×14 line, kept out of hit testing so it never takes a
        /// click.
        /// </summary>
        private static void AddDivider(WrapPanel buttons)
        {
            Grid gap = new Grid { Width = 8d, Height = 24d, IsHitTestVisible = false };
            gap.Children.Add(new Border
            {
                Width = 1d,
                Height = 14d,
                Background = Divider,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            buttons.Children.Add(gap);
        }
    }

    internal sealed class CaptureTranslationItem
    {
        internal CaptureTranslationItem(System.Windows.Int32Rect bounds, string translation)
        {
            Bounds = bounds;
            Translation = translation;
        }
        internal System.Windows.Int32Rect Bounds { get; }
        internal string Translation { get; }
    }

    internal static class CaptureTranslation
    {
        /// <summary>
        /// Returns null when OCR finds no line containing a letter; otherwise it returns a new
        /// frozen bitmap with every translated line drawn over its box. A line too long for one
        /// request, or cancellation, ends the whole call with an exception.
        /// </summary>
        internal static async Task<BitmapSource> TranslateAsync(BitmapSource source, System.Threading.CancellationToken cancellation)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A frozen bitmap can be read from any thread, so an unfrozen source is copied and
            // frozen before OCR and composing use it.
            if (!source.IsFrozen) { source = source.Clone(); source.Freeze(); }
            IReadOnlyList<CaptureTextRegion> regions =
                await CaptureOcr.RecognizeLocatedAsync(source, cancellation);
            // Each region's text is flattened to one line; regions with only digits, symbols or
            // blanks are dropped and are never translated or covered.
            var lines = regions
                .Select(r => new { Region = r, Text = Normalize(r.Text) })
                .Where(x => HasLetters(x.Text))
                .ToList();
            if (lines.Count == 0) return null;
            var translated = new List<CaptureTranslationItem>();
            Translator translator = new Translator();
            bool firstRequest = true;
            // Lines holding a CJK ideograph are sent with target "en", the rest with "zh"; the
            // groups come out in order of first appearance.
            foreach (var direction in lines.GroupBy(x => ContainsChinese(x.Text) ? "en" : "zh"))
            {
                var group = direction.ToList();
                int offset = 0;
                while (offset < group.Count)
                {
                    // A request holds at most 40 lines and 4500 bytes, so a group
                    // is sent as sequential page requests.
                    int end = offset, bytes = 0;
                    // Each line costs its UTF-8 byte count plus one. With 150-byte lines each
                    // costs 151: 29 lines make 4379, and a 30th would make 4530, over 4500, so the
                    // page stops at 29 lines.
                    while (end < group.Count && end - offset < 40)
                    {
                        int value = System.Text.Encoding.UTF8.GetByteCount(group[end].Text) + 1;
                        // A single line larger than a request page cannot be split.
                        if (value > 4500)
                        {
                            throw new InvalidOperationException("识别到的单行文字过长，无法翻译。");
                        }
                        if (bytes + value > 4500)
                        {
                            break;
                        }
                        bytes += value;
                        end++;
                    }
                    cancellation.ThrowIfCancellationRequested();
                    if (!firstRequest)
                    {
                        // Every request after the first waits 1100 ms; the delay also ends early
                        // with an exception when cancellation is requested.
                        await Task.Delay(1100, cancellation);
                    }
                    firstRequest = false;
                    var batch = group.GetRange(offset, end - offset);
                    var results = await translator.TranslateLinesAsync(
                        batch.Select(x => x.Text).ToArray(),
                        direction.Key,
                        cancellation);
                    for (int i = 0; i < batch.Count; i++)
                    {
                        // Results are paired with lines by index, so the i-th result belongs to
                        // the i-th line of this batch.
                        translated.Add(new CaptureTranslationItem(batch[i].Region.Bounds, results[i]));
                    }
                    offset = end;
                }
            }
            cancellation.ThrowIfCancellationRequested();
            return Compose(source, translated, regions);
        }

        /// <summary>
        /// Copies the source into a Bgra32 byte array for color sampling, draws the source, then
        /// covers and relabels each valid item. An item that falls outside the image, has an empty
        /// box or has a blank translation is skipped and leaves the source pixels in place.
        /// </summary>
        internal static BitmapSource Compose(BitmapSource source, IReadOnlyList<CaptureTranslationItem> items, IReadOnlyList<CaptureTextRegion> allRegions)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            int width = source.PixelWidth, height = source.PixelHeight;
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            // checked makes an image whose byte count would overflow an int throw
            // OverflowException instead of allocating a wrong-sized buffer.
            int stride = checked(width * 4);
            byte[] pixels = new byte[checked(stride * height)];
            converted.CopyPixels(pixels, stride, 0);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawImage(source, new Rect(0, 0, width, height));
                foreach (CaptureTranslationItem item in items)
                {
                    var bounds = item.Bounds;
                    // The long casts keep X + Width from wrapping past int.MaxValue, which could
                    // otherwise let an out-of-image box pass the check.
                    if (bounds.Width <= 0 || bounds.Height <= 0 || bounds.X < 0 || bounds.Y < 0
                        || bounds.X + (long)bounds.Width > width || bounds.Y + (long)bounds.Height > height
                        || string.IsNullOrWhiteSpace(item.Translation)) continue;
                    // The cover samples only the AROUND, never the text's own glyph
                    // pixels: a median over the glyphs-plus-border area is green on
                    // green text, for example, and then no ink color contrasts with it.
                    Color background = SampleBackground(pixels, stride, width, height, bounds, allRegions);
                    // Rec. 709 luma weights. A gray of 128 gives about 0.502, so the ink is
                    // near-black (25,25,25); a gray of 100 gives about 0.392, so the ink is white.
                    double luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255d;
                    Brush ink = new SolidColorBrush(luminance < 0.48 ? Colors.White : Color.FromRgb(25, 25, 25));
                    Rect rect = new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                    context.DrawRectangle(new SolidColorBrush(background), null, rect);
                    context.PushClip(new RectangleGeometry(rect));
                    // The text gets a 1-pixel margin on each side; the clip pushed above cuts off
                    // anything that still spills past the box.
                    FormattedText text = FitText(item.Translation, Math.Max(1, bounds.Width - 2), Math.Max(1, bounds.Height - 2), ink);
                    context.DrawText(text, new Point(bounds.X + 1, bounds.Y + Math.Max(0, (bounds.Height - text.Height) / 2d)));
                    context.Pop();
                }
            }
            // Output is rendered at 96 DPI with the source's pixel size, so one drawing unit
            // equals one output pixel and item bounds line up.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual); bitmap.Freeze(); return bitmap;
        }
        /// <summary>
        /// Binary search on font size over 14 halvings between 0.5 and the box height, keeping the
        /// largest size whose wrapped text fits both limits. For height 20 the first try is 10.25;
        /// if that fits, the next is 15.125, and so on.
        /// </summary>
        private static FormattedText FitText(string text, double width, double height, Brush ink)
        {
            double low = 0.5, high = Math.Max(1, height), best = low;
            for (int i = 0; i < 14; i++)
            {
                double middle = (low + high) / 2; var candidate = MakeText(text, middle, width, ink);
                if (candidate.Height <= height && candidate.WidthIncludingTrailingWhitespace <= width + .01) { best = middle; low = middle; }
                else high = middle;
            }
            return MakeText(text, best, width, ink);
        }
        private static FormattedText MakeText(string text, double size, double width, Brush ink)
        {
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei UI"), size, ink, 1) { MaxTextWidth = width };
        }
        /// <summary>
        /// Returns the per-channel median of opaque pixels sampled on the one-pixel ring around
        /// box. Any pixel inside any recognized region is skipped, so neighbouring lines' text is
        /// not counted either.
        /// </summary>
        private static Color SampleBackground(byte[] pixels, int stride, int width, int height, System.Windows.Int32Rect box,
            IReadOnlyList<CaptureTextRegion> regions)
        {
            var reds = new List<byte>(); var greens = new List<byte>(); var blues = new List<byte>();
            // Only the ring just OUTSIDE the line's box, so every sampled pixel is
            // real background no matter what colors the text drawn over it is.
            Action<int, int> sample = (x, y) =>
            {
                if (x < 0 || y < 0 || x >= width || y >= height) return;
                if (regions != null && regions.Any(r => x >= r.Bounds.X && x < r.Bounds.X + r.Bounds.Width
                    && y >= r.Bounds.Y && y < r.Bounds.Y + r.Bounds.Height)) return;
                int i = y * stride + x * 4;
                // Pixels with alpha below 128 are not counted, so transparent areas do not pull
                // the median toward their stored color.
                if (pixels[i + 3] < 128) return;
                blues.Add(pixels[i]); greens.Add(pixels[i + 1]); reds.Add(pixels[i + 2]);
            };
            // About 40 samples along each horizontal edge and 20 along each vertical one. A 200×30
            // box gives xStep 5 and yStep 1, so up to 40 samples above, 40 below and 30 on each
            // side.
            int xStep = Math.Max(1, box.Width / 40), yStep = Math.Max(1, box.Height / 20);
            for (int x = box.X; x < box.X + box.Width; x += xStep)
            {
                sample(x, box.Y - 1);
                sample(x, box.Y + box.Height);
            }
            for (int y = box.Y; y < box.Y + box.Height; y += yStep)
            {
                sample(box.X - 1, y);
                sample(box.X + box.Width, y);
            }
            // With no usable ring pixel (for example, the box touches the image edges on all
            // sides, or every ring pixel lies in a region), the color falls back to the box's
            // top-left pixel, clamped into the image.
            if (reds.Count == 0)
            {
                int i = Math.Min(height - 1, box.Y) * stride + Math.Min(width - 1, box.X) * 4;
                return Color.FromRgb(pixels[i + 2], pixels[i + 1], pixels[i]);
            }
            // Channels are sorted on their own, so the result can mix channels from different
            // pixels; with an even count the upper middle value is used.
            reds.Sort(); greens.Sort(); blues.Sort();
            return Color.FromRgb(reds[reds.Count / 2], greens[greens.Count / 2], blues[blues.Count / 2]);
        }
        /// <summary>
        /// Null becomes empty, and line breaks become single spaces with empty pieces dropped, so a
        /// wrapped OCR line is sent as one request line.
        /// </summary>
        private static string Normalize(string text)
        {
            return string.Join(" ", (text ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
        private static bool HasLetters(string text)
        {
            return text.Any(char.IsLetter);
        }
        /// <summary>
        /// Checks for CJK ideographs from U+3400 through U+9FFF; kana, Hangul and full-width
        /// punctuation do not count.
        /// </summary>
        private static bool ContainsChinese(string text)
        {
            return text.Any(c => c >= '\u3400' && c <= '\u9fff');
        }
    }
}
