/*
 * Holds a captured bitmap and an ordered stack of frozen drawing groups, one group per annotation,
 * and flattens them into a bitmap when asked. Each Add method passes a drawing callback to
 * AddMark, which freezes the new group, appends it and drops the cached composition and color
 * sample; Undo removes the newest group and drops the caches the same way. Render rasterizes the
 * source plus all marks into a cached full-size bitmap, and ColorAt reads single pixels from a
 * readable copy of it. The mosaic tool averages 12-pixel blocks of the image as it currently looks
 * and stores the result as an image mark. DrawGesture can also draw a translucent outlined box for
 * the mosaic tool, which Add itself never stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelleTix.Windows.Capture;

internal sealed class CaptureAnnotationDocument
{
    internal static readonly FontFamily TextFont = new("Segoe UI");
    private static readonly Pen MosaicOutline = CreatePen(Color.FromRgb(222, 66, 74), 2.5);
    private static readonly Brush MosaicPreview = CreateInk(Color.FromArgb(116, 126, 137, 149));
    /// <summary>
    /// Result of Render, kept until the next add or undo; Mosaic also reuses it as its pixel source
    /// when present.
    /// </summary>
    private BitmapSource? composition;
    /// <summary>
    /// Render output in a 32-bit layout ColorAt can index, cached with the same lifetime as
    /// composition.
    /// </summary>
    private BitmapSource? colorSample;
    /// <summary>
    /// Children stay in insertion order, so the last child is always the one Undo removes and
    /// CanUndo just means "at least one mark".
    /// </summary>
    private readonly DrawingGroup marks = new();

    internal CaptureAnnotationDocument(BitmapSource source)
    {
        this.Source = source ?? throw new ArgumentNullException(nameof(source));
    }

    internal BitmapSource Source { get; }
    internal bool CanUndo => this.marks.Children.Count > 0;

    /// <summary>
    /// Measured in pixels rather than DIPs; Rasterize renders at 96 DPI, so one drawing unit is one
    /// pixel of the output.
    /// </summary>
    internal Rect Bounds => new(0, 0, this.Source.PixelWidth, this.Source.PixelHeight);

    internal void DrawMarks(DrawingContext drawing)
    {
        drawing.DrawDrawing(this.marks);
    }

    /// <summary>
    /// Returns false and adds nothing for drags shorter than one unit, for mosaic areas that are
    /// empty or thinner than a pixel after clipping to the image, and for tools other than Mosaic,
    /// Rectangle and Arrow.
    /// </summary>
    internal bool Add(CaptureTool tool, Point start, Point end, Pen pen, bool filled)
    {
        if ((end - start).Length < 1)
        {
            return false;
        }
        if (tool == CaptureTool.Mosaic)
        {
            // Rect(start, end) normalizes the corners, so a drag in any direction gives a positive
            // area.
            var area = Rect.Intersect(this.Bounds, new Rect(start, end));
            if (area.IsEmpty || area.Width < 1 || area.Height < 1)
            {
                return false;
            }
            // The averaged pixels are computed here and baked into the mark, so undoing an earlier
            // mark later does not change this block's colors.
            var mosaic = this.Mosaic(area);
            this.AddMark(drawing => drawing.DrawImage(mosaic.Item1, mosaic.Item2));
        }
        else if (tool is CaptureTool.Rectangle or CaptureTool.Arrow)
        {
            this.AddMark(drawing => DrawGesture(drawing, tool, start, end, pen, filled));
        }
        else
        {
            return false;
        }
        return true;
    }

    internal void AddStroke(IReadOnlyList<Point> points, Pen pen)
    {
        if (points.Count == 0)
        {
            return;
        }
        // The callback runs synchronously inside AddMark, so the point list is only read during
        // this call.
        this.AddMark(drawing => DrawStroke(drawing, points, pen));
    }

    internal void AddText(Point at, string text, double fontSize, double width, Brush foreground)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // The text is laid out once here at the given wrap width; the stored mark does not re-wrap
        // later.
        var lettering = FormatText(text, fontSize, width, foreground);
        this.AddMark(drawing => drawing.DrawText(lettering, at));
    }

    internal void AddReplacement(BitmapSource image)
    {
        // The replacement is stretched over the whole image above all earlier marks, and can be
        // undone like any other mark.
        this.AddMark(drawing => drawing.DrawImage(image, this.Bounds));
    }

    internal static Size MeasureText(string text, double fontSize, double width)
    {
        // A zero-width space gives an empty text, or a trailing empty line, a character to lay
        // out, so that line is counted in the measured height.
        if (string.IsNullOrEmpty(text) || text.EndsWith("\n", StringComparison.Ordinal))
        {
            text += "\u200B";
        }
        var measured = FormatText(text, fontSize, width, Brushes.Black);
        // Trailing spaces are included in the width, so a caret after them still falls inside the
        // measured box.
        return new Size(measured.WidthIncludingTrailingWhitespace, measured.Height);
    }

    private static FormattedText FormatText(string text, double fontSize, double width, Brush foreground)
    {
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(TextFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), fontSize, foreground, 1)
        {
            MaxTextWidth = Math.Max(1, width),
            Trimming = TextTrimming.None
        };
    }

    internal void Undo()
    {
        if (!this.CanUndo)
        {
            return;
        }
        this.marks.Children.RemoveAt(this.marks.Children.Count - 1);
        this.InvalidateSnapshots();
    }

    private void AddMark(Action<DrawingContext> draw)
    {
        var mark = new DrawingGroup();
        // The callback must finish drawing before the using block closes the context; only then
        // can the group be frozen.
        using (var drawing = mark.Open())
        {
            draw(drawing);
        }
        mark.Freeze();
        this.marks.Children.Add(mark);
        this.InvalidateSnapshots();
    }

    private void InvalidateSnapshots()
    {
        this.composition = null;
        this.colorSample = null;
    }

    internal BitmapSource Render()
    {
        // With no marks the source object itself is returned, and no copy is made.
        if (!this.CanUndo)
        {
            return this.Source;
        }
        return this.composition ??= this.Rasterize(new Int32Rect(0, 0, this.Source.PixelWidth, this.Source.PixelHeight));
    }

    private BitmapSource Rasterize(Int32Rect region)
    {
        var visual = new DrawingVisual();
        // Nearest-neighbor scaling keeps image pixels from being smoothed when drawn.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var drawing = visual.RenderOpen())
        {
            // The clip is sized to the region, and the translate shifts the region's top-left
            // corner to the origin, so only that part ends up in the bitmap.
            drawing.PushClip(new RectangleGeometry(new Rect(0, 0, region.Width, region.Height)));
            if (region.X != 0 || region.Y != 0)
            {
                drawing.PushTransform(new TranslateTransform(-region.X, -region.Y));
            }
            drawing.DrawImage(this.Source, this.Bounds);
            this.DrawMarks(drawing);
            // Pops run in reverse push order; the transform pop is conditional to match its
            // conditional push.
            if (region.X != 0 || region.Y != 0)
            {
                drawing.Pop();
            }
            drawing.Pop();
        }
        var bitmap = new RenderTargetBitmap(region.Width, region.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Coordinates are truncated and clamped into the image; for example (-5, 1200.7) on an 800×600
    /// image reads pixel (0, 599).
    /// </summary>
    internal string ColorAt(Point location)
    {
        var source = this.colorSample ??= ReadableColors(this.Render());
        var x = Math.Max(0, Math.Min((int)location.X, source.PixelWidth - 1));
        var y = Math.Max(0, Math.Min((int)location.Y, source.PixelHeight - 1));
        var pixel = new byte[4];
        // A stride of 4 fits one pixel of either accepted 32-bit format; bytes come out as B, G,
        // R, then alpha or padding, and alpha is dropped from the result.
        source.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return $"#{pixel[2]:X2}{pixel[1]:X2}{pixel[0]:X2}";
    }

    internal static Brush CreateInk(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    internal static Pen CreatePen(Color color, double width)
    {
        var pen = new Pen(CreateInk(color), width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }

    internal static void DrawGesture(DrawingContext drawing, CaptureTool tool, Point start, Point end, Pen pen, bool filled)
    {
        if (tool == CaptureTool.Rectangle)
        {
            // A filled rectangle uses the pen's own brush for the interior.
            drawing.DrawRectangle(filled ? pen.Brush : null, pen, new Rect(start, end));
        }
        else if (tool == CaptureTool.Mosaic)
        {
            drawing.DrawRectangle(MosaicPreview, MosaicOutline, new Rect(start, end));
        }
        else if (tool == CaptureTool.Arrow)
        {
            var direction = end - start;
            if (direction.Length < 1)
            {
                return;
            }
            // The head is at least 15 units or 3.5× the pen width, but never more than half the
            // shaft; for example, width 2.5 on a 20-unit arrow gives min(max(15, 8.75), 10) = 10.
            var head = Math.Min(Math.Max(15, pen.Thickness * 3.5), direction.Length / 2);
            direction.Normalize();
            // Each wing goes back one head length along the shaft and out half a head length to
            // one side of this perpendicular.
            var side = new Vector(-direction.Y, direction.X);
            drawing.DrawLine(pen, start, end);
            drawing.DrawLine(pen, end, end - direction * head + side * head * 0.5);
            drawing.DrawLine(pen, end, end - direction * head - side * head * 0.5);
        }
    }

    internal static void DrawStroke(DrawingContext drawing, IReadOnlyList<Point> points, Pen pen)
    {
        // A single point becomes a dot whose diameter equals the pen thickness.
        if (points.Count == 1)
        {
            var radius = pen.Thickness / 2;
            drawing.DrawEllipse(pen.Brush, null, points[0], radius, radius);
            return;
        }
        var stroke = new StreamGeometry();
        using (var geometry = stroke.Open())
        {
            geometry.BeginFigure(points[0], false, false);
            // Each interior point acts as a control point, with the curve ending halfway to the
            // next point; for points A, B, C this curves from A around B to the midpoint of B and
            // C, then LineTo reaches C. With two points the loop is skipped and a straight line is
            // drawn.
            for (var i = 1; i < points.Count - 1; i++)
            {
                var next = (points[i + 1] - points[i]) * 0.5;
                geometry.QuadraticBezierTo(points[i], points[i] + next, true, true);
            }
            geometry.LineTo(points[points.Count - 1], true, true);
        }
        stroke.Freeze();
        drawing.DrawGeometry(null, pen, stroke);
    }

    private Tuple<BitmapSource, Rect> Mosaic(Rect bounds)
    {
        // Left and top are floored and right and bottom ceiled, then clamped to the image; for
        // example, 10.4–30.2 on an 800-wide image gives left 10 and width min(790, 21) = 21.
        var left = (int)Math.Floor(bounds.Left);
        var top = (int)Math.Floor(bounds.Top);
        var width = Math.Min(this.Source.PixelWidth - left, (int)Math.Ceiling(bounds.Right) - left);
        var height = Math.Min(this.Source.PixelHeight - top, (int)Math.Ceiling(bounds.Bottom) - top);
        var region = new Int32Rect(left, top, width, height);
        var snapshot = this.composition ?? this.Source;
        // With marks but no cached composition, only the needed region is rasterized; that bitmap
        // starts at the region's corner, so the read region is reset to the origin.
        if (this.CanUndo && this.composition is null)
        {
            snapshot = this.Rasterize(region);
            region = new Int32Rect(0, 0, width, height);
        }
        // Checked arithmetic throws on overflow instead of wrapping into a wrong buffer size.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        ReadableColors(snapshot).CopyPixels(region, pixels, stride, 0);
        // Cells are 12×12, with smaller cells at the right and bottom edges; count uses the actual
        // cell size, so a 21-wide region averages cells 12 and 9 pixels wide.
        for (var y = 0; y < height; y += 12)
        {
            for (var x = 0; x < width; x += 12)
            {
                var yEnd = Math.Min(y + 12, height);
                var xEnd = Math.Min(x + 12, width);
                int red = 0, green = 0, blue = 0;
                var count = (yEnd - y) * (xEnd - x);
                for (var yy = y; yy < yEnd; yy++)
                {
                    for (var xx = x; xx < xEnd; xx++)
                    {
                        var item = yy * stride + xx * 4;
                        blue += pixels[item];
                        green += pixels[item + 1];
                        red += pixels[item + 2];
                    }
                }
                for (var yy = y; yy < yEnd; yy++)
                {
                    for (var xx = x; xx < xEnd; xx++)
                    {
                        var item = yy * stride + xx * 4;
                        pixels[item] = (byte)(blue / count);
                        pixels[item + 1] = (byte)(green / count);
                        pixels[item + 2] = (byte)(red / count);
                    }
                }
            }
        }
        // Bgr32 output has no alpha, and the image is placed back at the integer-aligned rectangle
        // it was read from.
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
        image.Freeze();
        return Tuple.Create<BitmapSource, Rect>(image, new Rect(left, top, width, height));
    }

    private static BitmapSource ReadableColors(BitmapSource image)
    {
        // Bgra32 and Bgr32 pass through unchanged; anything else is converted to Bgra32, so
        // callers can always read 4 bytes per pixel in B, G, R order.
        return image.Format == PixelFormats.Bgra32 || image.Format == PixelFormats.Bgr32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
    }
}
