/*
 * Builds the note's pop-up menu: a four-column palette of theme swatches above two icon rows that
 * open the note list and the settings. Callers pass the three actions to the constructor, then
 * call ApplyTheme with the current theme id. That call recolors the panel, marks the selected
 * swatch and strokes the icons, and FocusCurrentSwatch has a target only after it. The style and
 * templates are built once and shared by all panels. They take their colors through dynamic
 * references to three resource keys that each panel stores in its own Resources, so replacing
 * those entries repaints every row and swatch.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes {
    internal sealed class NoteQuickPanel : Border {
        const double PanelWidth = 154;
        const int PaletteColumns = 4;
        const double SwatchCell = 28;
        const double RowHeight = 30;
        /// <summary>
        /// Keys looked up by DynamicResource from the shared style and templates. Each panel holds
        /// its own brushes under them, so one panel's theme leaves another untouched.
        /// </summary>
        const string RowHover = "NoteQuickPanel.RowHover";
        const string RowInk = "NoteQuickPanel.RowInk";
        const string RuleInk = "NoteQuickPanel.RuleInk";
        static readonly Style RowStyle = CreateRowStyle();
        static readonly ControlTemplate ButtonTemplate = CreateButtonTemplate();
        /// <summary>
        /// The same template with different fill corner radii: 10 on the 20-unit fill makes a
        /// circle for plain themes, and 5 gives a rounded square for themes with artwork.
        /// </summary>
        static readonly ControlTemplate ClassicSwatchTemplate = CreateSwatchTemplate(10);
        static readonly ControlTemplate ArtworkSwatchTemplate = CreateSwatchTemplate(5);
        static readonly Geometry NoteListIcon = Geometry.Parse("M5,4 H19 V20 H5 Z M8.5,8 H15.5 M8.5,12 H15.5 M8.5,16 H13");
        static readonly Geometry SettingsIcon = CreateGear();
        /// <summary>
        /// Action-row glyphs kept so ApplyTheme can set their stroke; until then they have no
        /// Stroke and draw nothing.
        /// </summary>
        readonly Path[] icons;
        /// <summary>
        /// Null until the first ApplyTheme.
        /// </summary>
        Button selectedSwatch;
        /// <summary>
        /// Swatch buttons by theme id, filled once in the constructor from SelectableThemeIds; Add
        /// throws on a repeated id.
        /// </summary>
        readonly Dictionary<int, Button> swatches = new Dictionary<int, Button>();

        internal NoteQuickPanel(Action<int> selectTheme, Action showNotes, Action showSettings) {
            UseLayoutRounding = SnapsToDevicePixels = true;
            Width = PanelWidth;
            Padding = new Thickness(6);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(12);
            SetResourceReference(BorderBrushProperty, RuleInk);
            AutomationProperties.SetName(this, "便签菜单");
            // Starting brushes for the three keys, used until ApplyTheme replaces them.
            Resources[RowHover] = Paint(242, 246, 251);
            Resources[RowInk] = Paint(43, 47, 54);
            Resources[RuleInk] = Paint(227, 232, 239);
            // Tab and arrow keys wrap around inside the panel instead of leaving it.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

            StackPanel panel = new StackPanel();
            // Width 154 minus 12 of padding, 2 of border and 4 of margin leaves 136 units, so each
            // of the four columns is 34 wide, and each row is 28 high.
            UniformGrid palette = new UniformGrid { Name = "ColorPalette", Columns = PaletteColumns,
                Margin = new Thickness(2, 0, 2, 0) };
            foreach (int id in NoteThemeBrushes.SelectableThemeIds) {
                NoteTheme theme = NoteTheme.All[id];
                string colorName = NoteThemeBrushes.Name(theme);
                // The button's Background carries the theme body into the fill through
                // TemplateBinding, and its Foreground strokes the check mark.
                Button swatch = new Button {
                    Template = NoteThemeBrushes.HasArtwork(theme) ? ArtworkSwatchTemplate : ClassicSwatchTemplate,
                    Cursor = Cursors.Hand, Background = NoteThemeBrushes.Body(theme),
                    Foreground = NoteThemeBrushes.CardColors(theme).Ink, Height = SwatchCell,
                    FocusVisualStyle = null,
                    ToolTip = new Presentation.RoundedToolTip { Content = colorName,
                        Placement = PlacementMode.Top, VerticalOffset = -3 }
                };
                ToolTipService.SetInitialShowDelay(swatch, 160);
                AutomationProperties.SetName(swatch, colorName);
                swatch.Click += (sender, args) => selectTheme(theme.Id);
                swatches.Add(theme.Id, swatch);
                palette.Children.Add(swatch);
            }
            panel.Children.Add(palette);
            // A 1-unit line between the palette and the action rows, excluded from hit testing and
            // colored through RuleInk.
            Border scrollbarSeparator = new Border { Height = 1, Margin = new Thickness(4), IsHitTestVisible = false };
            scrollbarSeparator.SetResourceReference(BackgroundProperty, RuleInk);
            panel.Children.Add(scrollbarSeparator);

            StackPanel actions = new StackPanel();
            // Each tuple holds a label, a click action and an icon geometry drawn on a 24-unit
            // grid.
            var actionItems = new[] {
                ("列表", showNotes, NoteListIcon), ("设置", showSettings, SettingsIcon)
            };
            icons = new Path[actionItems.Length];
            for (int index = 0; index < actionItems.Length; index++) {
                // Copying the entry into a per-iteration local gives each Click handler its own
                // action. Capturing the shared index would leave every handler reading the final
                // index.
                var action = actionItems[index];
                Grid content = new Grid { Margin = new Thickness(10, 0, 10, 0) };
                // The first column matches the swatch cell width, and the Viewbox scales the
                // 24-unit icon canvas down to 18.
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SwatchCell) });
                content.ColumnDefinitions.Add(new ColumnDefinition());
                Path glyph = new Path { Data = action.Item3, StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round };
                icons[index] = glyph;
                content.Children.Add(new Viewbox { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Canvas { Width = 24, Height = 24, Children = { glyph } } });
                TextBlock text = new TextBlock { Text = action.Item1,
                    VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(text, 1);
                content.Children.Add(text);
                Button button = new Button { Style = RowStyle, Template = ButtonTemplate,
                    Height = RowHeight, Content = content,
                    Margin = index == 0 ? new Thickness(0, 0, 0, 2) : new Thickness(0) };
                AutomationProperties.SetName(button, action.Item1);
                button.Click += (sender, args) => action.Item2();
                actions.Children.Add(button);
            }
            panel.Children.Add(actions);
            Child = panel;
        }

        internal void FocusCurrentSwatch() { selectedSwatch?.Focus(); }

        internal void ApplyTheme(int themeId) {
            // The id is mapped through DisplayThemeId. The mapped theme's id must be a selectable
            // id, or the swatches lookup throws.
            NoteTheme theme = NoteTheme.All[NoteThemeBrushes.DisplayThemeId(themeId)];
            Background = NoteThemeBrushes.Surface(theme);
            // Hover uses the theme's chrome brush when the theme has artwork and its selected-body
            // brush otherwise. Assigning the resource entries updates every DynamicResource that
            // names them.
            Resources[RowHover] = NoteThemeBrushes.HasArtwork(theme)
                ? NoteThemeBrushes.Chrome(theme) : NoteThemeBrushes.SelectedBody(theme);
            var colors = NoteThemeBrushes.CardColors(theme);
            Resources[RowInk] = colors.Ink;
            Resources[RuleInk] = colors.Border;
            selectedSwatch = swatches[theme.Id];
            foreach (Button swatch in swatches.Values) {
                bool current = swatch == selectedSwatch;
                // The swatch template's trigger watches for Tag true to show the check mark, and
                // the item status gives screen readers the same mark.
                swatch.Tag = current;
                AutomationProperties.SetItemStatus(swatch, current ? "当前主题" : string.Empty);
                // Tooltips get the panel's surface, ink and border set directly. The cast requires
                // each swatch tooltip to be a ToolTip.
                ToolTip tip = (ToolTip)swatch.ToolTip;
                tip.Background = Background;
                tip.Foreground = colors.Ink;
                tip.BorderBrush = colors.Border;
            }
            foreach (Path icon in icons) icon.Stroke = colors.Accent;
        }

        static Geometry CreateGear() {
            // Tooth walks 32 points in 11.25-degree steps. Indexes whose remainder mod 4 is 0 or 1
            // sit on radius 8, and 2 or 3 on radius 6.4, so the outline has eight teeth around
            // (12, 12).
            Point Tooth(int index) {
                double angle = index * Math.PI / 16;
                double radius = index % 4 < 2 ? 8.0 : 6.4;
                return new Point(12 + Math.Cos(angle) * radius, 12 + Math.Sin(angle) * radius);
            }
            StreamGeometry gear = new StreamGeometry();
            using (StreamGeometryContext context = gear.Open()) {
                // The figure is closed but unfilled, so only its stroke shows; the small circle
                // added below is the hub.
                context.BeginFigure(Tooth(0), false, true);
                for (int i = 1; i < 32; i++) context.LineTo(Tooth(i), true, false);
            }
            GeometryGroup icon = new GeometryGroup {
                Children = { gear, new EllipseGeometry(new Point(12, 12), 3, 3) }
            };
            // Frozen, so the one static geometry can be used by every panel without further
            // change.
            icon.Freeze();
            return icon;
        }

        static Style CreateRowStyle() {
            // Rows stay transparent until hovered or keyboard-focused, when either trigger paints
            // RowHover. FocusVisualStyle is cleared, so that background is the only focus cue.
            return new Style(typeof(Button)) {
                Setters = {
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.ForegroundProperty, new DynamicResourceExtension(RowInk)),
                    new Setter(Control.FontFamilyProperty, new FontFamily("Microsoft YaHei UI")),
                    new Setter(Control.FontSizeProperty, 13.0),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(CursorProperty, Cursors.Hand), new Setter(FocusVisualStyleProperty, null)
                },
                Triggers = {
                    new Trigger { Property = UIElement.IsMouseOverProperty, Value = true,
                        Setters = { new Setter(Control.BackgroundProperty, new DynamicResourceExtension(RowHover)) } },
                    new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true,
                        Setters = { new Setter(Control.BackgroundProperty, new DynamicResourceExtension(RowHover)) } }
                }
            };
        }

        static ControlTemplate CreateButtonTemplate() {
            // The border takes its background from the button by TemplateBinding, so the style's
            // triggers show through it. The content presenter fills the row because the style
            // stretches content alignment.
            FrameworkElementFactory surface = new FrameworkElementFactory(typeof(Border), "Surface");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            surface.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,
                new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            surface.AppendChild(content);
            return new ControlTemplate(typeof(Button)) { VisualTree = surface };
        }

        static ControlTemplate CreateSwatchTemplate(double radius) {
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            // The transparent background makes the whole cell hit-testable while the face is
            // excluded, so a click anywhere in the cell reaches the button.
            root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Canvas), "SwatchFace");
            face.SetValue(FrameworkElement.WidthProperty, 26.0);
            face.SetValue(FrameworkElement.HeightProperty, 26.0);
            face.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            face.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The face turns off the layout rounding and pixel snapping that the panel turns on.
            face.SetValue(FrameworkElement.UseLayoutRoundingProperty, false);
            face.SetValue(SnapsToDevicePixelsProperty, false);
            face.SetValue(IsHitTestVisibleProperty, false);
            root.AppendChild(face);

            FrameworkElementFactory hover = new FrameworkElementFactory(typeof(Border), "HoverSurface");
            hover.SetValue(WidthProperty, 26.0);
            hover.SetValue(HeightProperty, 26.0);
            hover.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // Children stack in the order added: hover surface at the back, then the fill, then
            // the check mark.
            face.AppendChild(hover);

            FrameworkElementFactory fill = new FrameworkElementFactory(typeof(Border), "SwatchFill");
            fill.SetValue(WidthProperty, 20.0);
            fill.SetValue(HeightProperty, 20.0);
            // (26 − 20) / 2 = 3 centers the 20-unit fill in the 26-unit face.
            fill.SetValue(Canvas.LeftProperty, 3.0);
            fill.SetValue(Canvas.TopProperty, 3.0);
            fill.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            fill.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            fill.SetValue(Border.BorderBrushProperty, new DynamicResourceExtension(RuleInk));
            fill.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            face.AppendChild(fill);

            FrameworkElementFactory mark = new FrameworkElementFactory(typeof(Path), "SelectionMark");
            mark.SetValue(WidthProperty, 26.0);
            mark.SetValue(HeightProperty, 26.0);
            mark.SetValue(Path.DataProperty, Geometry.Parse("M8,13 L11.5,16.25 L18,9.75"));
            mark.SetValue(Shape.StrokeProperty,
                new TemplateBindingExtension(Control.ForegroundProperty));
            mark.SetValue(Shape.StrokeThicknessProperty, 1.8);
            mark.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            mark.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            mark.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Round);
            // Hidden rather than collapsed, so the mark keeps its size; the Tag trigger shows it
            // only on the selected swatch.
            mark.SetValue(VisibilityProperty, Visibility.Hidden);
            face.AppendChild(mark);

            // Trigger setters target the named parts. Hover and keyboard focus paint HoverSurface,
            // which shows as a 3-unit band around the fill.
            return new ControlTemplate(typeof(Button)) { VisualTree = root,
                Triggers = {
                    new Trigger { Property = UIElement.IsMouseOverProperty, Value = true,
                        Setters = { new Setter(Border.BackgroundProperty,
                            new DynamicResourceExtension(RowHover), "HoverSurface") } },
                    new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true,
                        Setters = { new Setter(Border.BackgroundProperty,
                            new DynamicResourceExtension(RowHover), "HoverSurface") } },
                    new Trigger { Property = FrameworkElement.TagProperty, Value = true,
                        Setters = { new Setter(VisibilityProperty, Visibility.Visible, "SelectionMark") } }
                } };
        }

        /// <summary>
        /// Frozen, so the brush cannot change after it is stored in Resources.
        /// </summary>
        static Brush Paint(byte r, byte g, byte b, byte alpha = 255) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
