/*
 * Builds the options strip shown for annotation tools: stroke-width buttons with a fill toggle,
 * font-size buttons, and a row of color swatches. Each button click builds a new
 * CaptureAnnotationStyle that changes one property of the current style field. Change stores that
 * style, repaints the selection marks and raises Changed, but only when the style really differs.
 * Bind is the outside entry point: it replaces the style without raising Changed and shows only
 * the groups that apply to the given tool. RefreshChoices is the one place that derives every
 * selection visual from the style.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelleTix.Windows.Capture;

internal sealed class CaptureAnnotationOptions : Border
{
    /// <summary>
    /// A button counts as selected only when its value exactly equals the style's value, so a style
    /// width, font size or color missing from these arrays leaves no button marked.
    /// </summary>
    private static readonly double[] StrokeWidths = [1.5, 2.5, 5d];
    private static readonly double[] FontSizes = [11d, 14d, 22d];
    /// <summary>
    /// Six entries, matched by index with the colorNames array in the constructor; both arrays must
    /// keep the same length and order.
    /// </summary>
    private static readonly Color[] PaletteColors =
    [
        Color.FromRgb(0x0E, 0xAE, 0xF3),
        Color.FromRgb(0x8D, 0xD5, 0x00),
        Color.FromRgb(0xFF, 0xC0, 0x00),
        Color.FromRgb(0x46, 0x46, 0x46),
        Colors.White,
        CaptureAnnotationStyle.Default.Color
    ];
    private readonly Border fillSample;
    private readonly Button[] widths = new Button[StrokeWidths.Length];
    private readonly Button[] fontSizes = new Button[FontSizes.Length];
    private readonly Button[] colors = new Button[PaletteColors.Length];
    private readonly Button fill;
    private readonly WrapPanel row = new();
    private readonly StackPanel widthGroup = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel fontGroup = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Current style; it is set only through Bind or Change.
    /// </summary>
    private CaptureAnnotationStyle style;
    /// <summary>
    /// Raised only when a user click alters the style, never by Bind.
    /// </summary>
    internal event Action<CaptureAnnotationStyle>? Changed;

    internal CaptureAnnotationOptions()
    {
        Background = Brushes.White;
        BorderBrush = CaptureToolbar.Outline;
        BorderThickness = new Thickness(1d);
        CornerRadius = new CornerRadius(7d);
        Padding = new Thickness(4d, 3d, 4d, 3d);
        UseLayoutRounding = SnapsToDevicePixels = true;
        AutomationProperties.SetName(this, "标注选项");
        Child = row;
        row.Children.Add(widthGroup);
        row.Children.Add(fontGroup);
        // One loop fills both the width row and the font row, so StrokeWidths and FontSizes must
        // have the same length. The label strings are indexed by character, so each must have at
        // least that many characters.
        for (var i = 0; i < widths.Length; i++)
        {
            var width = StrokeWidths[i];
            // Dot diameter grows with the index: 4, 7 and 10 for i = 0, 1 and 2.
            var mark = 4 + i * 3;
            // The lambda captures this iteration's width but reads the style field at click time,
            // so the other properties come from whatever style is current then.
            widths[i] = AddChoice(widthGroup, $"{"细中粗"[i]}线条", new Ellipse { Width = mark, Height = mark }, () => Change(new CaptureAnnotationStyle(style.Color, width, style.FontSize, style.Filled)));
            var size = FontSizes[i];
            var preview = new TextBlock { Text = "小中大"[i].ToString(), FontSize = 12d, FontFamily = new FontFamily("Microsoft YaHei UI") };
            fontSizes[i] = AddChoice(fontGroup, preview.Text + "字号", preview, () => Change(new CaptureAnnotationStyle(style.Color, style.StrokeWidth, size, style.Filled)));
        }
        fillSample = new Border { CornerRadius = new CornerRadius(1d), Margin = new Thickness(2d) };
        var swatch = new Border { BorderBrush = CaptureToolbar.Icon, BorderThickness = new Thickness(1d), CornerRadius = new CornerRadius(2d), Width = 14d, Height = 14d, Child = fillSample };
        // The fill toggle is added to the width group, so it is hidden along with that group for
        // the text tool; clicking it flips Filled.
        fill = AddChoice(widthGroup, "实心填充", swatch, () => Change(new CaptureAnnotationStyle(style.Color, style.StrokeWidth, style.FontSize, !style.Filled)));
        var colorGroup = new StackPanel { Orientation = Orientation.Horizontal };
        // Thin divider that separates the swatches from the groups before them.
        colorGroup.Children.Add(new Border { Width = 1d, Height = 14d, Margin = new Thickness(3d, 0, 4d, 0), Background = CaptureToolbar.Divider, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(colorGroup);
        string[] colorNames = ["蓝色", "绿色", "黄色", "深灰色", "白色", "红色"];
        for (var i = 0; i < colors.Length; i++)
        {
            var color = PaletteColors[i];
            // White gets an outline so its swatch stays visible on the white background.
            var swatchColor = new Border
            {
                Width = 15d, Height = 15d, CornerRadius = new CornerRadius(2d),
                Background = CaptureToolbar.Paint(color.R, color.G, color.B),
                BorderBrush = color == Colors.White ? CaptureToolbar.Outline : Brushes.Transparent,
                BorderThickness = new Thickness(1d)
            };
            colors[i] = AddChoice(colorGroup, colorNames[i], swatchColor, () => Change(new CaptureAnnotationStyle(color, style.StrokeWidth, style.FontSize, style.Filled)));
        }
        // The initial bind gives every button a defined selection state before first use.
        Bind(CaptureTool.Rectangle, CaptureAnnotationStyle.Default);
    }

    /// <summary>
    /// Only these four tools show the strip; Bind collapses the whole control for any other tool.
    /// </summary>
    internal static bool Supports(CaptureTool tool) => tool is CaptureTool.Rectangle or CaptureTool.Arrow or CaptureTool.Pen or CaptureTool.Text;

    internal void Bind(CaptureTool tool, CaptureAnnotationStyle value)
    {
        style = value;
        Visibility = Supports(tool) ? Visibility.Visible : Visibility.Collapsed;
        // The text tool shows font sizes instead of widths, and the fill toggle shows only for
        // rectangles.
        widthGroup.Visibility = tool == CaptureTool.Text ? Visibility.Collapsed : Visibility.Visible;
        fontGroup.Visibility = tool == CaptureTool.Text ? Visibility.Visible : Visibility.Collapsed;
        fill.Visibility = tool == CaptureTool.Rectangle ? Visibility.Visible : Visibility.Collapsed;
        RefreshChoices();
        // Panels are invalidated from the inside out, so the next measure reflects the groups just
        // shown or hidden; the palette window measures this control to size itself.
        widthGroup.InvalidateMeasure();
        fontGroup.InvalidateMeasure();
        row.InvalidateMeasure();
        InvalidateMeasure();
    }

    private static Button AddChoice(Panel group, string label, UIElement glyph, Action choose)
    {
        // The glyph ignores hit testing so clicks land on the button.
        glyph.IsHitTestVisible = false;
        var button = new Button
        {
            Width = 22d, Height = 23d, Margin = new Thickness(0, 0, 1d, 0), Content = glyph,
            Template = CaptureToolbar.ButtonChrome, Focusable = false, Cursor = Cursors.Hand, ToolTip = label
        };
        AutomationProperties.SetName(button, label);
        // choose runs on every click; Change then drops clicks that leave the style unchanged.
        button.Click += (_, _) => choose();
        group.Children.Add(button);
        return button;
    }

    private void Change(CaptureAnnotationStyle value)
    {
        // Clicking the choice that is already selected does nothing, so no redundant Changed event
        // is raised.
        if (style.Equals(value))
            return;
        style = value;
        RefreshChoices();
        Changed?.Invoke(value);
    }

    private void RefreshChoices()
    {
        for (var i = 0; i < widths.Length; i++)
        {
            // The casts below turn Content back into the glyph AddChoice was given, so they depend
            // on the Ellipse and TextBlock created in the constructor.
            var strokeSelected = StrokeWidths[i] == style.StrokeWidth;
            SetChoice(widths[i], strokeSelected);
            ((Ellipse)widths[i].Content).Fill = strokeSelected ? CaptureToolbar.Accent : CaptureToolbar.Icon;
            var fontSelected = FontSizes[i] == style.FontSize;
            SetChoice(fontSizes[i], fontSelected);
            ((TextBlock)fontSizes[i].Content).Foreground = fontSelected ? CaptureToolbar.Accent : CaptureToolbar.Icon;
        }
        for (var i = 0; i < colors.Length; i++)
            SetChoice(colors[i], PaletteColors[i] == style.Color);
        SetChoice(fill, style.Filled);
        ((Border)fill.Content).BorderBrush = style.Filled ? CaptureToolbar.Accent : CaptureToolbar.Icon;
        // The inner sample fills with the accent color only while Filled is set.
        fillSample.Background = style.Filled ? CaptureToolbar.Accent : Brushes.Transparent;
    }

    private static void SetChoice(Button button, bool selected)
    {
        // Selection is stored both in Tag and in the automation item status that screen readers
        // report.
        button.Tag = selected;
        AutomationProperties.SetItemStatus(button, selected ? "已选中" : "未选中");
    }
}
