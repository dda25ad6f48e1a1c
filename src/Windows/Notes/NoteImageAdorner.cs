/*
 * Draws a selection outline and one corner Thumb over an Image in its adorner layer, and reports
 * each new width to a callback that does the actual resizing. ShowOn attaches the adorner and
 * Dismiss removes it from that same layer. DragStarted records the width and aspect ratio, and
 * each DragDelta adds to that running width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VelleTix.Windows.Notes;

// Width-only resizing through a corner handle
internal sealed class NoteImageAdorner : Adorner {
    private const double HandleSize = 10;

    private readonly AdornerLayer layer;
    private readonly Thumb resize;
    private readonly VisualCollection visuals;
    /// <summary>
    /// The aspect ratio captured when the drag starts; it stays 0 when the image has no width.
    /// </summary>
    private double currentWidth, heightPerWidth;

    private NoteImageAdorner(Image image, AdornerLayer layer, Action<double> resizeImage) : base(image) {
        this.layer = layer;
        resize = new Thumb {
            Width = HandleSize, Height = HandleSize, Cursor = Cursors.SizeNWSE,
            Focusable = false, Background = Brushes.White,
            BorderBrush = Brushes.SteelBlue, BorderThickness = new Thickness(1)
        };
        resize.DragStarted += (_, _) => {
            currentWidth = image.ActualWidth;
            heightPerWidth = currentWidth > 0 ? image.ActualHeight / currentWidth : 0;
        };
        // The drag is projected onto the image's diagonal
        resize.DragDelta += (_, args) => {
            // For example, with ratio 0.5, a drag of (10, 10) adds (10 + 10·0.5) / (1 + 0.25) = 12
            // to the width; with ratio 0, vertical movement has no effect.
            currentWidth += (args.HorizontalChange + args.VerticalChange * heightPerWidth) /
                (1 + heightPerWidth * heightPerWidth);
            resizeImage(currentWidth);
        };
        visuals = new VisualCollection(this) { resize };
    }

    /// <summary>
    /// Returns null when no adorner layer is found above the image, such as before it is in a
    /// visual tree.
    /// </summary>
    internal static NoteImageAdorner? ShowOn(Image image, Action<double> resize) {
        var layer = AdornerLayer.GetAdornerLayer(image);
        if (layer == null) {
            return null;
        }
        var adorner = new NoteImageAdorner(image, layer, resize);
        layer.Add(adorner);
        return adorner;
    }

    internal void Dismiss() => layer.Remove(this);

    protected override int VisualChildrenCount => visuals.Count;
    protected override Visual GetVisualChild(int index) => visuals[index];

    protected override Size MeasureOverride(Size constraint) {
        resize.Measure(new Size(HandleSize, HandleSize));
        // Reports the image's render size so the adorner and its outline cover the whole image.
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize) {
        var size = AdornedElement.RenderSize;
        // Math.Max keeps the handle at the top-left when the image is smaller than the handle.
        resize.Arrange(new Rect(Math.Max(0, size.Width - HandleSize), Math.Max(0, size.Height - HandleSize), HandleSize, HandleSize));
        return finalSize;
    }

    private static readonly Pen SelectionOutline = CreateSelectionOutline();

    protected override void OnRender(DrawingContext context) {
        var size = AdornedElement.RenderSize;
        if (size.Width > 1 && size.Height > 1) {
            // The half-pixel offset centers the 1-pixel pen on whole pixels; images of 1 pixel or
            // less get no outline.
            context.DrawRectangle(null, SelectionOutline, new Rect(0.5, 0.5, size.Width - 1, size.Height - 1));
        }
    }

    private static Pen CreateSelectionOutline() {
        var outline = new Pen(Brushes.SteelBlue, 1);
        outline.Freeze();
        return outline;
    }
}
