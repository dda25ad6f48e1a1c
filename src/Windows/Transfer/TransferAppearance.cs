/*
 * Builds the transfer card's WPF elements in code: labels, glyphs, cards, a drop panel, inline
 * links, action and mode buttons, and styling for the code text box. Nearly every colour is
 * attached with SetResourceReference to a "CardTheme.*" key, so changing those resources repaints
 * live elements without rebuilding them. Two ControlTemplates are built once into static fields
 * and shared by every button and code input. Per-control colours reach those templates through
 * TemplatedParent bindings. Most helpers return the element they create so calls can be nested,
 * but ContentGroup also adds its panel to the parent it is given.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelleTix.Windows.Transfer
{
    internal static class TransferAppearance
    {
        /// <summary>
        /// One template instance can serve every control because each Button or TextBox builds its
        /// own visual tree from it. The two builders are independent, so the order of these
        /// initialisers does not matter.
        /// </summary>
        private static readonly ControlTemplate ActionTemplate = BuildActionTemplate();
        private static readonly ControlTemplate InputTemplate = BuildInputTemplate();

        internal static Visibility VisibilityFor(bool visible)
        {
            // False maps to Collapsed rather than Hidden, so a hidden element also gives up its
            // layout space.
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        internal static T PlaceDocked<T>(T content, Dock place) where T : UIElement
        {
            // Sets the attached Dock value and returns the same element so the call can sit inside
            // Children.Add, as PickupHint does. The value only takes effect when the parent is a
            // DockPanel.
            DockPanel.SetDock(content, place);
            return content;
        }

        internal static StackPanel ContentGroup(Panel parent)
        {
            StackPanel panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 4, 5, 4)
            };
            // Unlike the other helpers, this one attaches the panel to parent itself. Callers must
            // not add the returned panel again, because WPF throws when an element gets a second
            // parent.
            parent.Children.Add(panel);
            return panel;
        }

        internal static Border Card(UIElement body)
        {
            // The border has no colour of its own. Background and edge stay unset until the two
            // theme keys are found along the element's resource lookup path.
            Border card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                Child = body
            };
            // DynamicResource 跟随钥匙串调色的实时变化，见 _analysis/transfer-card-color-binding.md。
            card.SetResourceReference(Border.BackgroundProperty, "CardTheme.Tint");
            card.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
            return card;
        }

        // 整张主卡的可投递承载面板：虚线边框与钥匙串统一 token（鼠标不出面）。
        internal static Grid DropCard(UIElement body)
        {
            // A Transparent background, unlike a null one, makes the whole grid hit-testable, so
            // drops and mouse input register on the card's empty areas too.
            Grid panel = new Grid { Background = Brushes.Transparent };
            // The dashed frame is added before body so it draws underneath. Dash units scale with
            // stroke thickness, so 3,2 at thickness 1 gives 3 px dashes and 2 px gaps. Disabling
            // hit testing lets input pass through to the grid.
            Rectangle dashedBorder = new Rectangle
            {
                RadiusX = 8,
                RadiusY = 8,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                IsHitTestVisible = false
            };
            dashedBorder.SetResourceReference(Shape.FillProperty, "CardTheme.Field");
            dashedBorder.SetResourceReference(Shape.StrokeProperty, "CardTheme.Line");
            panel.Children.Add(dashedBorder);
            panel.Children.Add(body);
            return panel;
        }

        internal static System.Windows.Documents.Hyperlink InlineAction(string text, System.Action action)
        {
            // TextDecorations null removes the hyperlink's default underline. The Click handler
            // ignores its arguments and calls action directly, so action must be non-null when the
            // link is clicked.
            System.Windows.Documents.Hyperlink link =
                new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text))
                {
                    FontWeight = FontWeights.SemiBold,
                    TextDecorations = null
                };
            link.SetResourceReference(System.Windows.Documents.Hyperlink.ForegroundProperty,
                "CardTheme.Accent");
            link.Click += (sender, args) => action();
            return link;
        }

        internal static DockPanel PickupHint(string message)
        {
            DockPanel panel = new DockPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0)
            };
            Path pickupMark = Glyph("M5,10 H19 V21 H5 Z M8,10 V7 A4,4 0 0 1 16,7 V10", 10);
            // Glyph already pointed the stroke at the accent key; this reference replaces that
            // one, so the mark and the text share the icon colour.
            pickupMark.SetResourceReference(Shape.StrokeProperty, "CardTheme.Icon");
            panel.Children.Add(PlaceDocked(pickupMark, Dock.Left));
            // Uses size 10.5 against Label's default of 12.5, and centres the text.
            TextBlock tip = Label(message, 10.5, false, true);
            tip.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            panel.Children.Add(tip);
            return panel;
        }

        internal static void StyleCodeInput(TextBox input)
        {
            // 直接区分态：聚焦深金、其余保持银灰，同时去掉 TextBox 自带厚底/系统框。
            // 面底与描边同样走钥匙串 token；模板取值用 DynamicResource（Template 属性只接受
            // 静态 ControlTemplate，见 _analysis/transfer-card-color-binding.md §6.1）。
            input.Template = InputTemplate;
            // These three properties only show because InputTemplate's Outline border binds
            // Background, BorderBrush and BorderThickness from the TextBox.
            input.SetResourceReference(Control.BackgroundProperty, "CardTheme.Field");
            input.BorderThickness = new Thickness(1);
            input.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
            input.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        }

        private static ControlTemplate BuildInputTemplate()
        {
            // The border is named Outline so the focus trigger below can target it by name.
            FrameworkElementFactory surface =
                new FrameworkElementFactory(typeof(Border), "Outline");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            foreach (DependencyProperty forwarded in new[]
            {
                Border.BackgroundProperty,
                Border.BorderBrushProperty,
                Border.BorderThicknessProperty
            })
            {
                surface.SetBinding(forwarded, new System.Windows.Data.Binding(forwarded.Name)
                {
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });
            }
            // TextBox looks up a part named PART_ContentHost to host its editing area; without it
            // the box would show no editable text. The ScrollViewer is made non-focusable so
            // keyboard focus stays on the TextBox itself.
            FrameworkElementFactory editor =
                new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            editor.SetValue(UIElement.FocusableProperty, false);
            surface.AppendChild(editor);
            ControlTemplate template = new ControlTemplate(typeof(TextBox)) { VisualTree = surface };
            // While focus is anywhere inside the box, this setter overrides the bound BorderBrush
            // on Outline with the accent key. When focus leaves, the TemplatedParent binding
            // applies again.
            Trigger engaged = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            engaged.Setters.Add(new Setter(Border.BorderBrushProperty,
                new DynamicResourceExtension("CardTheme.Accent"), "Outline"));
            template.Triggers.Add(engaged);
            return template;
        }

        internal static Path Glyph(string data, double size)
        {
            // Geometry.Parse throws on malformed path markup. Stretch Uniform scales the path to
            // fit the size-by-size box while keeping its aspect ratio. No Fill is set, so only the
            // outline is drawn.
            Path mark = new Path
            {
                Data = Geometry.Parse(data),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            mark.SetResourceReference(Shape.StrokeProperty, "CardTheme.Accent");
            return mark;
        }

        internal static TextBlock Label(string text, double size = 12.5, bool bold = false, bool centered = false)
        {
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = size
            };
            // With the defaults, the result is 12.5 px, normal weight, left aligned and wrapping.
            label.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextWrapping = TextWrapping.Wrap;
            label.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left;
            label.Margin = new Thickness(4, 3, 4, 3);
            label.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
            return label;
        }

        internal static Button ActionButton(object label, System.Action action,
            bool primary = false, string accessible = null)
        {
            // label is an object, so it can be text or an element such as a Glyph; the
            // ContentPresenter in ActionTemplate shows either. Colours start as secondary unless
            // primary is true.
            Button button = new Button
            {
                Content = label,
                Template = ActionTemplate,
                MinHeight = 32,
                Margin = new Thickness(2),
                Padding = new Thickness(5, 2, 5, 2),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // 纯图标按钮没有可朗读的文字，需要显式的无障碍名称。
            if (accessible != null)
            {
                AutomationProperties.SetName(button, accessible);
            }
            SetButtonAppearance(button, primary);
            // The handler calls action with no null check.
            button.Click += (sender, args) => action();
            return button;
        }

        // 收/发二态（接收 | 发送）与文件夹右侧「显示 | 挑选」两组开关共用的按钮外观。
        internal static Button ModeButton(string label, System.Action action)
        {
            // MinHeight is set as well as Height because ActionButton's MinHeight of 32 would
            // otherwise override a Height of 30.
            Button button = ActionButton(label, action);
            button.Height = button.MinHeight = 30;
            return button;
        }

        // 二选一开关的选中态：被选中的一项用软金底与金色描边区分（不使用「主操作」的实心底）。
        // 底、描边、文字都走钥匙串 token。
        internal static void SetModeAppearance(Button button, bool selected)
        {
            // Both branches write all three brushes. Deselecting through
            // SetButtonAppearance(false) replaces each reference set here, so repeated toggling
            // leaves no stale colour.
            if (selected)
            {
                button.SetResourceReference(Control.BackgroundProperty, "CardTheme.Tint");
                button.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Accent");
                button.SetResourceReference(Control.ForegroundProperty, "CardTheme.Accent");
            }
            else
            {
                SetButtonAppearance(button, false);
            }
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            // 选中态同时以无障碍属性朗读给屏幕阅读器。
            AutomationProperties.SetItemStatus(button, selected ? "已选中" : "未选中");
        }

        // 克制而明确的触控反馈：悬停略淡、按下再淡、禁用褪色，见 TransferUxSpec §5。
        private static ControlTemplate BuildActionTemplate()
        {
            // Mirrors the input template, but also forwards Padding, so ActionButton's 5,2,5,2
            // spaces the content inside the border.
            FrameworkElementFactory surface =
                new FrameworkElementFactory(typeof(Border), "Surface");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            foreach (DependencyProperty forwarded in new[]
            {
                Border.BackgroundProperty,
                Border.BorderBrushProperty,
                Border.BorderThicknessProperty,
                Border.PaddingProperty
            })
            {
                surface.SetBinding(forwarded, new System.Windows.Data.Binding(forwarded.Name)
                {
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });
            }
            FrameworkElementFactory content =
                new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);
            // The presenter's Content is bound explicitly to the button's Content rather than left
            // to any implicit wiring.
            content.SetBinding(ContentPresenter.ContentProperty,
                new System.Windows.Data.Binding("Content")
                {
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });
            surface.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = surface };

            // When several triggers are true, later ones in the collection win. While pressed, the
            // mouse is also over the button, so pressed (0.75) overrides hover (0.88), and
            // disabled (0.45), added last, overrides both. Opacity is set on Surface, so the text
            // fades along with the fill.
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "Surface"));
            template.Triggers.Add(hover);

            Trigger pressed = new Trigger
            {
                Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,
                Value = true
            };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "Surface"));
            template.Triggers.Add(pressed);

            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "Surface"));
            template.Triggers.Add(disabled);
            return template;
        }

        // 主/辅文字色：用具名 token，由应用启动时一次性的钥匙串调色接管（Tokens.ApplySeedColor）；
        // 钥匙串默认色仍是上线时的同一组暖金固定值（_analysis/transfer-card-color-binding.md §3）。
        internal static void SetButtonAppearance(Button button, bool primary)
        {
            // Primary uses an accent fill and border with PrimaryInk text; otherwise the fill,
            // border and text come from Field, Line and Ink. Each branch sets all three
            // properties, so calling again with the other flag fully switches the look.
            if (primary)
            {
                button.SetResourceReference(Control.BackgroundProperty, "CardTheme.Accent");
                button.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Accent");
                button.SetResourceReference(Control.ForegroundProperty, "CardTheme.PrimaryInk");
            }
            else
            {
                button.SetResourceReference(Control.BackgroundProperty, "CardTheme.Field");
                button.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
                button.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
            }
        }
    }
}
