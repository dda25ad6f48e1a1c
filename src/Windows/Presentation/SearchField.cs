/*
 * Assembles a rounded search box around a caller-supplied TextBox and count TextBlock. A DockPanel
 * holds the icon at the left and the count at the right; the rest is filled by a grid that layers
 * a placeholder label under the transparent input. The placeholder hides while the input has text,
 * and a click on the border focuses the input. Callers keep their references to the input and
 * count and read or update them directly.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelleTix.Windows.Presentation
{
    internal static class SearchField
    {
        /// <summary>
        /// Fixed height applied to the returned border.
        /// </summary>
        internal const int Height = 32;

        internal static Border Create(TextBox input, string label, TextBlock count)
        {
            var content = new DockPanel
            {
                LastChildFill = true
            };
            var icon = new Path
            {
                Data = Geometry.Parse("M15.5,10 A5.5,5.5 0 1 1 4.5,10 A5.5,5.5 0 1 1 15.5,10 M14,14 L20,20"),
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0),
                IsHitTestVisible = false
            };
            icon.SetResourceReference(Shape.StrokeProperty, "CardTheme.Icon");
            content.Children.Add(icon);
            count.FontSize = 10.5;
            count.VerticalAlignment = VerticalAlignment.Center;
            count.Margin = new Thickness(8, 0, 10, 0);
            count.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            // The count must be docked and added before the grid, because LastChildFill gives the
            // remaining width only to the last child.
            DockPanel.SetDock(count, Dock.Right);
            content.Children.Add(count);

            var stack = new Grid();
            var placeholder = new TextBlock
            {
                Text = label,
                IsHitTestVisible = false,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            // Left padding 8 matches the placeholder's left margin, so the label sits where typed
            // text starts; the transparent background lets the placeholder show through the input.
            input.Padding = new Thickness(8, 0, 4, 0);
            input.BorderThickness = new Thickness(0);
            input.Background = Brushes.Transparent;
            input.BorderBrush = Brushes.Transparent;
            input.FocusVisualStyle = null;
            input.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            input.VerticalContentAlignment = VerticalAlignment.Center;
            // The label becomes the accessible name, because the visible placeholder is a
            // separate, non-hit-testable TextBlock.
            AutomationProperties.SetName(input, label);
            // The placeholder starts visible and is recomputed only when the text changes.
            input.TextChanged += (_, _) => placeholder.Visibility = input.Text.Length == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            stack.Children.Add(placeholder);
            stack.Children.Add(input);
            content.Children.Add(stack);

            var field = new Border
            {
                Height = Height,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = content
            };
            field.SetResourceReference(Border.BackgroundProperty, "CardTheme.SearchSurface");
            field.SetResourceReference(Border.BorderBrushProperty, "CardTheme.SearchBorder");
            field.MouseLeftButtonDown += (_, _) => input.Focus();
            return field;
        }
    }
}
