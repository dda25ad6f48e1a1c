/*
 * Draws a thin outline and one bottom-right resize handle over an image in its adorner layer.
 * ShowOn returns null when the image has no adorner layer. The caller keeps the adorner, receives
 * each new width through the callback and calls Dismiss to remove it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VelleTix.Windows.Notes;

/// <summary>选中图片时的尺寸标记；只有 Adorner 命中区可改变尺寸，图片其余部分仍按原样移动。</summary>
internal sealed class NoteImageAdorner : Adorner
{
    private const double HandleSize = 10;

    private static Pen CreateSelectionOutline()
    {
        var pen = new Pen(Brushes.SteelBlue, 1);
        pen.Freeze();
        return pen;
    }

    private static readonly Pen SelectionOutline = CreateSelectionOutline();
    private readonly AdornerLayer layer;
    private readonly Thumb resize;
    private readonly VisualCollection visuals;
    private double currentWidth, heightPerWidth;

    private NoteImageAdorner(Image image, AdornerLayer layer, Action<double> resizeImage) : base(image)
    {
        this.layer = layer;
        resize = new Thumb
        {
            Width = HandleSize, Height = HandleSize, Cursor = Cursors.SizeNWSE, Focusable = false,
            Background = Brushes.White, BorderBrush = Brushes.SteelBlue, BorderThickness = new(1),
        };
        resize.DragStarted += (_, _) =>
        {
            // Width and height-per-width are captured when the drag starts; a zero width gives a
            // ratio of 0, so only horizontal motion counts.
            currentWidth = image.ActualWidth;
            heightPerWidth = currentWidth > 0 ? image.ActualHeight / currentWidth : 0;
        };
        resize.DragDelta += (_, e) =>
        {
            // Projects the drag onto the image diagonal (1, ratio). With ratio 0.5 and a drag of
            // 10 right and 10 down, the width grows by (10 + 5) / 1.25 = 12.
            currentWidth += (e.HorizontalChange + e.VerticalChange * heightPerWidth) /
                (1 + heightPerWidth * heightPerWidth);
            resizeImage(currentWidth);
        };
        // The thumb must be among the adorner's visual children to be rendered and hit-tested.
        visuals = new VisualCollection(this) { resize };
    }

    internal static NoteImageAdorner? ShowOn(Image image, Action<double> resize)
    {
        var layer = AdornerLayer.GetAdornerLayer(image);
        if (layer is null) return null;
        var adorner = new NoteImageAdorner(image, layer, resize);
        layer.Add(adorner);
        return adorner;
    }

    internal void Dismiss() => layer.Remove(this);
    protected override int VisualChildrenCount => visuals.Count;
    protected override Visual GetVisualChild(int index) => visuals[index];

    protected override Size MeasureOverride(Size constraint)
    {
        resize.Measure(new(HandleSize, HandleSize));
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = AdornedElement.RenderSize;
        // The handle sits in the bottom-right corner and is clamped to the origin for images
        // smaller than the handle.
        resize.Arrange(new(Math.Max(0, size.Width - HandleSize), Math.Max(0, size.Height - HandleSize),
            HandleSize, HandleSize));
        return finalSize;
    }

    protected override void OnRender(DrawingContext context)
    {
        var size = AdornedElement.RenderSize;
        // The half-unit inset keeps the 1-unit pen inside the image bounds; images 1 unit or
        // smaller get no outline.
        if (size.Width > 1 && size.Height > 1)
            context.DrawRectangle(null, SelectionOutline, new(0.5, 0.5, size.Width - 1, size.Height - 1));
    }
}
