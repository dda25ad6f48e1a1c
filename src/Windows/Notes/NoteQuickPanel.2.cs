/*
 * Builds a panel with a top row of clickable theme swatches and, below it, icon-and-label rows
 * that call back into the owner. The constructor creates every element once. ApplyTheme recolors
 * the panel in two ways: it replaces the three brushes stored in the panel's Resources, which the
 * row style and the rules read through dynamic references, and it sets swatch check marks, tooltip
 * colors and icon strokes directly. The style, templates and icon geometries are static and shared
 * by all instances. OnRenderSizeChanged re-clips the panel so only its top corners are rounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes;

sealed class NoteQuickPanel : Border
{
    const double PaletteHeight = 29.0;
    const double RowHeight = 30.0;
    /// <summary>
    /// Upper bound for the top-corner radius; OnRenderSizeChanged lowers it when the panel is too
    /// small.
    /// </summary>
    const double TopRadius = 7.0;
    /// <summary>
    /// These are resource keys, not brushes. The constructor stores default brushes under them and
    /// ApplyTheme replaces them. The style and the rules resolve them dynamically, so a replacement
    /// recolors elements that already exist.
    /// </summary>
    const string RowHover = "NoteQuickPanel.RowHover";
    const string RowInk = "NoteQuickPanel.RowInk";
    const string RuleInk = "NoteQuickPanel.RuleInk";

    /// <summary>
    /// Icon paths of the action rows, in the same order as defs in the constructor, kept so
    /// ApplyTheme can restroke them.
    /// </summary>
    readonly Path[] icons;
    /// <summary>
    /// Swatch buttons keyed by theme id; ApplyTheme compares these keys with the applied theme to
    /// place the check mark, and Add throws if two listed themes share an id.
    /// </summary>
    readonly Dictionary<int, Button> swatches = new();

    /// <summary>
    /// Built once per process and shared by every panel; they hold no per-instance colors, which
    /// reach them through resource keys or template bindings.
    /// </summary>
    static readonly Style RowStyle = CreateRowStyle();
    static readonly ControlTemplate ButtonTemplate = CreateButtonTemplate();
    static readonly ControlTemplate SwatchTemplate = CreateSwatchTemplate();
    static readonly Geometry NoteListIcon = Geometry.Parse(
        "M5,4 H19 V20 H5 Z M8.5,8 H15.5 M8.5,12 H15.5 M8.5,16 H13");
    static readonly Geometry SettingsIcon = CreateGear();

    internal NoteQuickPanel(Action<int> selectTheme, Action showNotes, Action showSettings)
    {
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Background = Brushes.White;
        // Frozen default brushes that stay in use until ApplyTheme replaces them.
        Resources[RowHover] = Paint(242, 246, 251);
        Resources[RowInk] = Paint(43, 47, 54);
        Resources[RuleInk] = Paint(227, 232, 239);
        // Cycle wraps Tab and arrow-key navigation from the last button back to the first instead
        // of letting focus leave the panel.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

        StackPanel content = new();
        Grid palette = new() { Name = "ColorPalette", Height = PaletteHeight };
        // Themes with ids 7 and 8 get no swatch. Themes whose body is a SolidColorBrush sort
        // first, because false orders before true; within each group, themes without artwork come
        // first. OrderBy is stable, so ties keep NoteTheme.All order.
        foreach (NoteTheme theme in NoteTheme.All.Where(theme => theme.Id is < 7 or > 8)
                     .OrderBy(theme => NoteThemeBrushes.Body(theme) is not SolidColorBrush)
                     .ThenBy(NoteThemeBrushes.HasArtwork))
        {
            // Each swatch gets its own equal star column, so the swatches split the palette width
            // evenly; column is the index of the column about to be added.
            int column = palette.ColumnDefinitions.Count;
            palette.ColumnDefinitions.Add(new ColumnDefinition());
            string name = NoteThemeBrushes.Name(theme);
            Button swatch = new()
            {
                Template = SwatchTemplate,
                Cursor = Cursors.Hand,
                Background = NoteThemeBrushes.Body(theme),
                Foreground = NoteThemeBrushes.Text(theme),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14.67,
                FocusVisualStyle = null,
                ToolTip = new RoundedToolTip { Content = name, Placement = PlacementMode.Top, VerticalOffset = -3 },
            };
            ToolTipService.SetInitialShowDelay(swatch, 160);
            AutomationProperties.SetName(swatch, name);
            // A foreach variable is fresh on each iteration, so each swatch's handler reports its
            // own theme id.
            swatch.Click += (_, __) => selectTheme(theme.Id);
            swatches.Add(theme.Id, swatch);
            Grid.SetColumn(swatch, column);
            palette.Children.Add(swatch);
        }
        content.Children.Add(palette);
        content.Children.Add(CreateRule());

        StackPanel actions = new() { Margin = new Thickness(4) };
        // Label, callback and icon for each action row; array order fixes both the row order and
        // each row's slot in icons.
        ValueTuple<string, Action, Geometry>[] defs =
        {
            ("便签列表", showNotes, NoteListIcon),
            ("设置", showSettings, SettingsIcon),
        };
        icons = new Path[defs.Length];
        for (int index = 0; index < defs.Length; index++)
        {
            (string label, Action run, Geometry data) = defs[index];
            Grid stack = new();
            // No Stroke or Fill is set here, so the icon draws nothing until ApplyTheme assigns
            // the accent brush.
            Path icon = new()
            {
                Data = data,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
            icons[index] = icon;
            // The icon geometry is drawn on a 24×24 canvas that the Viewbox scales to 18.25 units.
            // The icon ends at 11.875 + 18.25 ≈ 30.1, and the 38-unit text margin clears that.
            stack.Children.Add(new Viewbox
            {
                Width = 18.25,
                Height = 18.25,
                Margin = new Thickness(11.875, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Canvas { Width = 24, Height = 24, Children = { icon } },
            });
            stack.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(38, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The style supplies colors, font and the hover/focus triggers; the template paints
            // that background on a rounded Border.
            Button button = new() { Style = RowStyle, Template = ButtonTemplate, Height = RowHeight, Content = stack };
            AutomationProperties.SetName(button, label);
            button.Click += (_, __) => run();
            actions.Children.Add(button);
        }

        content.Children.Add(actions);
        // The second rule shares the Grid cell with the stack and is aligned to the bottom, so it
        // sits on the panel's bottom edge even when the panel is taller than its content.
        Border bottomRule = CreateRule();
        bottomRule.VerticalAlignment = VerticalAlignment.Bottom;
        Child = new Grid { Children = { content, bottomRule } };
    }

    internal void ApplyTheme(int themeId)
    {
        // An id not present in NoteTheme.All falls back to NoteTheme.Current().
        NoteTheme theme = NoteTheme.All.Find(option => option.Id == themeId) ?? NoteTheme.Current();
        Background = NoteThemeBrushes.Surface(theme);
        // Themes with artwork take the hover fill from their chrome brush; plain themes use their
        // body brush.
        Resources[RowHover] = NoteThemeBrushes.HasArtwork(theme)
            ? NoteThemeBrushes.Chrome(theme)
            : NoteThemeBrushes.Body(theme);
        (_, Brush ink, Brush accent, _, Brush rule) = NoteThemeBrushes.CardColors(theme);
        // Replacing an entry re-resolves every dynamic consumer of that key, so row text and rules
        // recolor without being touched.
        Resources[RowInk] = ink;
        Resources[RuleInk] = rule;
        foreach (KeyValuePair<int, Button> pair in swatches)
        {
            // Only the swatch of the applied theme shows the check mark; its color is the
            // Foreground set at construction.
            pair.Value.Content = pair.Key == theme.Id ? "✓" : string.Empty;
            // The cast relies on each swatch carrying the RoundedToolTip created in the
            // constructor; its colors are set here from the surface just applied and the card ink
            // and rule.
            ToolTip tip = (ToolTip)pair.Value.ToolTip;
            tip.Background = Background;
            tip.Foreground = ink;
            tip.BorderBrush = rule;
        }

        foreach (Path icon in icons)
            icon.Stroke = accent;
    }

    /// <summary>
    /// One-pixel separator whose color follows the RuleInk resource where it is placed, so
    /// ApplyTheme recolors it; it ignores hit testing so it never takes clicks.
    /// </summary>
    static Border CreateRule()
    {
        Border rule = new() { Height = 1, Opacity = 0.65, IsHitTestVisible = false };
        rule.SetResourceReference(Border.BackgroundProperty, RuleInk);
        return rule;
    }

    /// <summary>
    /// Rebuilds the clip on every size change: rounded top corners, square bottom corners.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        double width = sizeInfo.NewSize.Width;
        double height = sizeInfo.NewSize.Height;
        // The radius is capped at half the width and at the full height so the two top arcs never
        // overlap or leave the box. For example, a 10×4 panel gets min(7, min(5, 4)) = 4.
        double radius = Math.Min(TopRadius, Math.Min(width / 2.0, height));
        // A zero width or height gives radius 0; the previous clip is then kept.
        if (radius <= 0)
            return;

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            Size size = new(radius, radius);
            // Traced clockwise from the end of the top-left arc: top edge, top-right arc, right
            // edge, bottom edge, left edge, then the top-left arc back to the start.
            context.BeginFigure(new Point(radius, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(width - radius, 0), isStroked: true, isSmoothJoin: false);
            context.ArcTo(new Point(width, radius), size, 0, isLargeArc: false,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(width, height), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(0, height), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(0, radius), isStroked: true, isSmoothJoin: false);
            context.ArcTo(new Point(radius, 0), size, 0, isLargeArc: false,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();
        Clip = geometry;
    }

    /// <summary>
    /// Gear outline made of one closed 32-point polygon plus a hub circle of radius 3, in the same
    /// 24×24 space centred on (12,12).
    /// </summary>
    static Geometry CreateGear()
    {
        Point Tooth(int index)
        {
            // Steps of π/16 take 32 points exactly once around the circle.
            double angle = index * Math.PI / 16.0;
            // Index mod 4 gives two outer points at radius 8, then two inner points at 6.4, which
            // makes 8 flat-topped teeth.
            double radius = index % 4 < 2 ? 8.0 : 6.4;
            return new Point(12 + Math.Cos(angle) * radius, 12 + Math.Sin(angle) * radius);
        }

        StreamGeometry path = new();
        using (StreamGeometryContext context = path.Open())
        {
            // The figure is unfilled, so only its stroke shows; closing it joins point 31 back to
            // point 0.
            context.BeginFigure(Tooth(0), isFilled: false, isClosed: true);
            for (int index = 1; index < 32; index++)
                context.LineTo(Tooth(index), isStroked: true, isSmoothJoin: false);
        }

        GeometryGroup group = new() { Children = { path, new EllipseGeometry(new Point(12, 12), 3, 3) } };
        group.Freeze();
        return group;
    }

    static Style CreateRowStyle()
    {
        return new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.ForegroundProperty, new DynamicResourceExtension(RowInk)),
                new Setter(Control.FontFamilyProperty, new FontFamily("Microsoft YaHei UI")),
                new Setter(Control.FontSizeProperty, 12.67),
                new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Control.CursorProperty, Cursors.Hand),
                new Setter(Control.FocusVisualStyleProperty, null),
            },
            Triggers =
            {
                new Trigger
                {
                    // Hover and keyboard focus both switch to the RowHover fill. Because
                    // FocusVisualStyle is cleared, this fill is the only sign of keyboard focus.
                    Property = IsMouseOverProperty,
                    Value = true,
                    Setters = { new Setter(Control.BackgroundProperty, new DynamicResourceExtension(RowHover)) },
                },
                new Trigger
                {
                    Property = IsKeyboardFocusedProperty,
                    Value = true,
                    Setters = { new Setter(Control.BackgroundProperty, new DynamicResourceExtension(RowHover)) },
                },
            },
        };
    }

    /// <summary>
    /// A Border with 5-unit corners painted from the button's Background, so the style's triggers
    /// show, holding a presenter aligned by the content alignments the style stretches.
    /// </summary>
    static ControlTemplate CreateButtonTemplate()
    {
        FrameworkElementFactory surface = new(typeof(Border), "Surface");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty,
            new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        surface.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = surface };
    }

    /// <summary>
    /// Swatch visual: a Grid filled with the theme body, an inset rounded Outline and a centred
    /// presenter for the check mark. The Outline has no brush until a trigger sets one, so its
    /// border only appears on hover or focus.
    /// </summary>
    static ControlTemplate CreateSwatchTemplate()
    {
        FrameworkElementFactory fill = new(typeof(Grid), "SwatchFill");
        fill.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        FrameworkElementFactory outline = new(typeof(Border), "Outline");
        outline.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
        outline.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        outline.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        outline.SetValue(UIElement.IsHitTestVisibleProperty, false);
        fill.AppendChild(outline);
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(UIElement.IsHitTestVisibleProperty, false);
        fill.AppendChild(content);

        // One frozen brush shared by both triggers and by every swatch built from this template.
        Brush focusStroke = Paint(116, 132, 153);
        return new ControlTemplate(typeof(Button))
        {
            VisualTree = fill,
            Triggers =
            {
                new Trigger
                {
                    Property = IsMouseOverProperty,
                    Value = true,
                    Setters = { new Setter(Border.BorderBrushProperty, focusStroke, "Outline") },
                },
                new Trigger
                {
                    Property = IsKeyboardFocusedProperty,
                    Value = true,
                    Setters = { new Setter(Border.BorderBrushProperty, focusStroke, "Outline") },
                },
            },
        };
    }

    /// <summary>
    /// Frozen brushes cannot be modified afterwards and can be shared across elements.
    /// </summary>
    static Brush Paint(byte r, byte g, byte b, byte alpha = 255)
    {
        SolidColorBrush brush = new(Color.FromArgb(alpha, r, g, b));
        brush.Freeze();
        return brush;
    }
}
