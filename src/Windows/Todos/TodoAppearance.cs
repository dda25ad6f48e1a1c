using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Settings;

namespace VelleTix.Windows.Todos
{
/// <summary>Shared visual language for Todo tools.</summary>
internal static class TodoAppearance
{
    /// <summary>
    /// Pill compares tone and tint with ReferenceEquals, so callers get caution or danger theming
    /// only by passing these exact instances, for example the results of PriorityTone and
    /// PriorityTint. A separate brush of the same color falls back to the accent keys.
    /// </summary>
    internal static readonly Brush Subtle = FeatureWindow.Muted; internal static readonly Brush BlueTint = CardWindow.Brush("#E8EFF7"); internal static readonly Brush Alert = FeatureWindow.Warning; internal static readonly Brush AlertTint = CardWindow.Brush("#FCEBE9"); private static readonly Brush Important = CardWindow.Brush("#AC5B10"); private static readonly Brush ImportantTint = CardWindow.Brush("#FCF0E2");
    /// <summary>
    /// Path markup strings, passed as the glyph argument to IconText, Field and Pill.
    /// </summary>
    internal const string Plus = "M12,5 V19 M5,12 H19";
    internal const string Clock = "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M12,7 V12 L16,14";
    private const string NormalCircle = "M12,6 A6,6 0 1 1 12,18 A6,6 0 1 1 12,6";
    private const string ImportantFlag = "M6,21 V4 H19 L16,8 L19,12 H6";
    private const string UrgentTriangle = "M12,3 L22,21 H2 Z M12,9 V14 M12,17.5 H12.12";
    internal const string RepeatArrows = "M19,5 L22,8 L19,11 M22,8 H6 A3,3 0 0 0 3,11 M5,19 L2,16 L5,13 M2,16 H18 A3,3 0 0 0 21,13";
    internal const string Note = "M6,4 H15 L19,8 V20 H6 Z M14,4 V9 H19 M9,12 H15 M9,16 H15";
    internal const string Chevron = "M7,10 L12,15 L17,10";

    /// <summary>
    /// Any value other than Urgent or Important, including an undefined enum value, gets the normal
    /// label, as in each lookup below.
    /// </summary>
    internal static string PriorityName(TodoPriority priority) => priority switch
    {
        TodoPriority.Urgent => "紧急",
        TodoPriority.Important => "重要",
        _ => "普通"
    };

    internal static string PriorityGlyph(TodoPriority priority) => priority switch
    {
        TodoPriority.Important => ImportantFlag,
        TodoPriority.Urgent => UrgentTriangle,
        _ => NormalCircle
    };

    /// <summary>
    /// Returns the identity brushes that Pill recognizes: Urgent gives Alert, which Pill maps to
    /// CardTheme.Danger.
    /// </summary>
    internal static Brush PriorityTone(TodoPriority priority) => priority switch
    {
        TodoPriority.Urgent => Alert,
        TodoPriority.Important => Important,
        _ => Subtle
    };

    internal static Brush PriorityTint(TodoPriority priority) => priority switch
    {
        TodoPriority.Urgent => AlertTint,
        TodoPriority.Important => ImportantTint,
        _ => BlueTint
    };

    /// <summary>
    /// Follows Pill's ink mapping, except that normal priority maps to CardTheme.Icon instead of
    /// CardTheme.Accent.
    /// </summary>
    internal static string PriorityInkResource(TodoPriority priority) => priority switch
    {
        TodoPriority.Urgent => "CardTheme.Danger",
        TodoPriority.Important => "CardTheme.Caution",
        _ => "CardTheme.Icon"
    };

    /// <summary>
    /// The label is always the second child (index 1), and Pill depends on that position to find
    /// the TextBlock.
    /// </summary>
    internal static StackPanel IconText(string glyph, string label, Brush foreground, double size = 12, string themedStroke = null)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var icon = FeatureWindow.VectorIcon(glyph, foreground, size, themedStroke);
        icon.Margin = new Thickness(0, 0, 4, 0);
        panel.Children.Add(icon);
        panel.Children.Add(FeatureWindow.Text(label, foreground));
        return panel;
    }

    /// <summary>
    /// Wraps the caller's TextBox in a rounded border with a placeholder overlay. The TextBox is
    /// changed in place, so it should not already have a parent.
    /// </summary>
    internal static Border Field(TextBox input, string label, double height, bool multiline = false, string glyph = null)
    {
        var frame = new Style(typeof(Border));
        frame.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Line")));
        frame.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Field")));
        // IsKeyboardFocusWithin is true on the Border while the inner TextBox has focus, so the
        // frame turns accent-colored during typing.
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent")));
        frame.Triggers.Add(focused);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Surface")));
        frame.Triggers.Add(disabled);
        var grid = new Grid();
        // The same Thickness becomes the placeholder margin and the input padding, so the hint
        // lines up with typed text. With a glyph the left inset is 29 instead of 8, which leaves
        // room for the icon at margin 7; multiline adds a top inset of 7 and aligns to the top.
        var contentMargin = new Thickness(glyph == null ? 8 : 29, multiline ? 7 : 0, 7, 0);
        var placeholder = FeatureWindow.Text(label, Subtle);
        placeholder.Margin = contentMargin;
        // The placeholder sits below the input in z-order, and making it ignore hits keeps clicks
        // on the TextBox.
        placeholder.IsHitTestVisible = false;
        placeholder.VerticalAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center;
        grid.Children.Add(placeholder);
        if (glyph != null)
        {
            var icon = FeatureWindow.VectorIcon(glyph, Subtle);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(7, 0, 0, 0);
            grid.Children.Add(icon);
        }
        // The transparent background lets the placeholder behind the input show through, and the
        // border comes from the outer frame.
        input.Padding = contentMargin;
        input.BorderThickness = new Thickness(0);
        input.Background = Brushes.Transparent;
        input.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        input.VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center;
        AutomationProperties.SetName(input, label);
        // Shows the hint only when the text is empty. It runs once right away so that a TextBox
        // that already has text starts with the hint hidden.
        void updatePlaceholder() => placeholder.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        input.TextChanged += (sender, args) => updatePlaceholder();
        updatePlaceholder();
        // Added last so the input is topmost over the placeholder and icon.
        grid.Children.Add(input);
        return new Border
        {
            Height = height,
            Style = frame,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    /// <summary>
    /// Builds a templated RadioButton in which GroupName makes pills in one group exclusive.
    /// Example: tone Alert with tint AlertTint gives ink CardTheme.Danger and tint
    /// CardTheme.DangerTint; any unrecognized brush gives CardTheme.Accent and CardTheme.Tint.
    /// </summary>
    internal static RadioButton Pill(string label, string group, Brush tone, Brush tint, string glyph = null, Brush glyphTone = null, double height = 23)
    {
        var inkResource = ReferenceEquals(tone, Important) ? "CardTheme.Caution" : ReferenceEquals(tone, Alert) ? "CardTheme.Danger" : "CardTheme.Accent";
        var tintResource = ReferenceEquals(tint, ImportantTint) ? "CardTheme.CautionTint" : ReferenceEquals(tint, AlertTint) ? "CardTheme.DangerTint" : "CardTheme.Tint";
        // The name "Pill" lets the template triggers target this Border. A corner radius of
        // height/2, which is 11.5 at the default 23, rounds the ends fully.
        var border = new FrameworkElementFactory(typeof(Border), "Pill");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(height / 2));
        border.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
        border.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.PaddingProperty, new Thickness(7, 1, 7, 1));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(RadioButton)) { VisualTree = border };
        // Checked fills the pill with the tint and outlines it with the ink. Hover also sets the
        // ink outline, so when both triggers apply they agree.
        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(tintResource), "Pill"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(inkResource), "Pill"));
        template.Triggers.Add(checkedTrigger);
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(inkResource), "Pill"));
        template.Triggers.Add(hover);
        // The unchecked label uses plain Ink when glyphTone is null or Subtle, and otherwise the
        // ink color.
        var normalInk = glyphTone == null || ReferenceEquals(glyphTone, Subtle) ? "CardTheme.Ink" : inkResource;
        // The null foreground is replaced by the resource reference set further down.
        var labelView = FeatureWindow.Text(label, null);
        UIElement content = labelView;
        if (glyph != null)
        {
            // The icon is drawn in glyphTone, or in tone when glyphTone is null. Its themed stroke
            // is CardTheme.Icon for Subtle and the ink key otherwise.
            var stack = IconText(glyph, label, glyphTone ?? tone, 12,
                ReferenceEquals(glyphTone, Subtle) ? "CardTheme.Icon" : inkResource);
            // Takes the label out of the IconText stack so the check handlers recolor the visible
            // text, not a detached TextBlock.
            labelView = (TextBlock)stack.Children[1];
            content = stack;
        }
        var button = new RadioButton
        {
            Content = content,
            GroupName = group,
            Template = template,
            Cursor = Cursors.Hand,
            Height = height,
            Margin = new Thickness(0, 0, 4, 0),
            FontSize = 11
        };
        // The label lives in Content, not in the template, so its color follows IsChecked through
        // the Checked and Unchecked events instead of through triggers.
        labelView.SetResourceReference(TextBlock.ForegroundProperty, normalInk);
        button.Checked += (sender, args) => labelView.SetResourceReference(TextBlock.ForegroundProperty, inkResource);
        button.Unchecked += (sender, args) => labelView.SetResourceReference(TextBlock.ForegroundProperty, normalInk);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Every picker shares the single template instance that is built once when the type is
    /// initialized.
    /// </summary>
    internal static void StyleDatePicker(DatePicker picker)
    {
        picker.Template = DatePickerTemplate;
    }

    private static readonly ControlTemplate DatePickerTemplate = CreateDatePickerTemplate();

    /// <summary>
    /// Rebuilds the DatePicker with the standard part names PART_Root, PART_Button, PART_TextBox
    /// and PART_Popup. The control looks these up by name to connect the calendar button, text
    /// entry and popup.
    /// </summary>
    private static ControlTemplate CreateDatePickerTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid), "PART_Root");
        var frame = new FrameworkElementFactory(typeof(Border), "DateFrame");
        frame.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        frame.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
        root.AppendChild(frame);
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        frame.AppendChild(panel);
        // Docked right and added before the text box, so the DockPanel's last child, the text box,
        // fills the remaining width. Making it unfocusable keeps keyboard focus in the text box.
        var button = new FrameworkElementFactory(typeof(Button), "PART_Button");
        button.SetValue(DockPanel.DockProperty, Dock.Right);
        button.SetValue(FrameworkElement.WidthProperty, 26.0);
        button.SetValue(Control.FocusableProperty, false);
        button.SetValue(AutomationProperties.NameProperty, "打开日历");
        button.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        var iconFrame = new FrameworkElementFactory(typeof(Border));
        // A transparent background makes the whole 26-pixel button area clickable, not just the
        // icon strokes.
        iconFrame.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var icon = new FrameworkElementFactory(typeof(Path));
        icon.SetValue(Path.DataProperty, Geometry.Parse("M4,6 H20 V21 H4 Z M4,11 H20 M8,3 V8 M16,3 V8"));
        icon.SetValue(Shape.StretchProperty, Stretch.Uniform);
        icon.SetResourceReference(Shape.StrokeProperty, "CardTheme.Icon");
        icon.SetValue(Shape.StrokeThicknessProperty, 1.35);
        icon.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Round);
        icon.SetValue(FrameworkElement.WidthProperty, 12.0);
        icon.SetValue(FrameworkElement.HeightProperty, 12.0);
        iconFrame.AppendChild(icon);
        button.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = iconFrame });
        panel.AppendChild(button);
        // This custom text box template needs a PART_ContentHost ScrollViewer to host the text.
        // Padding reaches it through the TemplateBinding on the inner Border, which applies the
        // left inset of 7.
        var text = new FrameworkElementFactory(typeof(DatePickerTextBox), "PART_TextBox");
        text.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        text.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        text.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        text.SetValue(Control.PaddingProperty, new Thickness(7, 0, 0, 0));
        text.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
        var textFrame = new FrameworkElementFactory(typeof(Border));
        textFrame.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var textHost = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        textHost.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        textFrame.AppendChild(textHost);
        text.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(DatePickerTextBox)) { VisualTree = textFrame });
        panel.AppendChild(text);
        var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        // With StaysOpen false, a click outside closes the calendar popup.
        popup.SetValue(Popup.StaysOpenProperty, false);
        root.AppendChild(popup);

        var template = new ControlTemplate(typeof(DatePicker)) { VisualTree = root };
        // These triggers change the named parts: focus puts the accent on DateFrame, and disabling
        // dims the frame background, the text color and the button opacity to 0.55.
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent"), "DateFrame"));
        template.Triggers.Add(focused);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Surface"), "DateFrame"));
        disabled.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("CardTheme.Icon"), "PART_TextBox"));
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "PART_Button"));
        template.Triggers.Add(disabled);
        return template;
    }
}
}
