/*
 * Immutable bundle of annotation color, stroke width, font size and fill flag; Default uses the
 * same red and 2.5 width as the mosaic outline pen, with font size 14 and no fill.
 */
using System.Windows.Media;

namespace VelleTix.Windows.Capture;

internal readonly struct CaptureAnnotationStyle
{
    internal static CaptureAnnotationStyle Default { get; } = new(Color.FromRgb(222, 66, 74), 2.5, 14, false);

    internal CaptureAnnotationStyle(Color color, double strokeWidth, double fontSize, bool filled)
    {
        this.Color = color;
        this.StrokeWidth = strokeWidth;
        this.FontSize = fontSize;
        this.Filled = filled;
    }

    internal Color Color { get; }
    internal double StrokeWidth { get; }
    internal double FontSize { get; }
    internal bool Filled { get; }
}
