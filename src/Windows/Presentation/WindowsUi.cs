/*
 * Builds three WPF pieces in code that take their colours from dynamic "CardTheme.*" resources: a
 * themed search box, a title-bar close button and a title-bar logo. SearchField wraps a
 * caller-supplied TextBox and count TextBlock in a rounded Border with an icon and a placeholder.
 * TitleCloseButton shares one template, built once in code, across every instance. TitleLogo
 * chooses the icon frame that best fits its device-pixel size, recolours its near-white and dark
 * pixels from two theme brushes, and caches each recoloured frame in a static dictionary keyed by
 * frame and colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace VelleTix.Windows.Presentation
{
    internal static class SearchField
    {
        internal const int Height = 32;

        /// <summary>
        /// The caller's input and count controls are restyled in place and become children of the
        /// returned Border, so they must not already have another parent. In the DockPanel, the
        /// magnifier docks left by default, the count docks right, and the last child (the text
        /// frame) fills the space between them.
        /// </summary>
        internal static Border Create(TextBox input, string label, TextBlock count)
        {
            var featherIcon = new DockPanel();
            var magnifier = new Path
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
            magnifier.SetResourceReference(Shape.StrokeProperty, "CardTheme.Icon");
            featherIcon.Children.Add(magnifier);
            count.FontSize = 10.5;
            count.VerticalAlignment = VerticalAlignment.Center;
            count.Margin = new Thickness(8, 0, 10, 0);
            count.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            // The count is added before the frame because the DockPanel lets only its last child
            // fill the remaining width.
            DockPanel.SetDock(count, Dock.Right);
            featherIcon.Children.Add(count);

            var frame = new Grid();
            // The placeholder goes into the Grid first so the TextBox draws over it, and it
            // ignores hit testing so clicks pass through to the input.
            var placeholder = new TextBlock
            {
                Text = label,
                IsHitTestVisible = false,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            input.Padding = new Thickness(8, 0, 4, 0);
            input.BorderThickness = new Thickness(0);
            // Removing the TextBox's own background, border and focus visual leaves the outer
            // Border as the only visible chrome.
            input.Background = input.BorderBrush = Brushes.Transparent;
            input.FocusVisualStyle = null;
            input.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            input.VerticalContentAlignment = VerticalAlignment.Center;
            // The visible label text is also given to screen readers, because the placeholder
            // disappears once text is typed.
            System.Windows.Automation.AutomationProperties.SetName(input, label);
            input.TextChanged += (sender, args) =>
                placeholder.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            frame.Children.Add(placeholder);
            frame.Children.Add(input);
            featherIcon.Children.Add(frame);

            var border = new Border
            {
                Height = Height,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = featherIcon
            };
            border.SetResourceReference(Border.BackgroundProperty, "CardTheme.SearchSurface");
            border.SetResourceReference(Border.BorderBrushProperty, "CardTheme.SearchBorder");
            // Clicking the icon, the count or the padding also puts focus in the input.
            border.MouseLeftButtonDown += (sender, args) => input.Focus();
            return border;
        }
    }

    internal sealed class TitleCloseButton : Button
    {
        /// <summary>
        /// These static brushes are declared before CloseTemplate so that they already exist when
        /// static initialisation runs CreateTemplate, which reads HoverSurface. If the order were
        /// swapped, the hover trigger would receive null.
        /// </summary>
        private static readonly Brush DefaultInk = CreateBrush(Color.FromRgb(85, 96, 107));
        private static readonly Brush HoverSurface = CreateBrush(Color.FromArgb(105, 255, 255, 255));
        private static readonly ControlTemplate CloseTemplate = CreateTemplate();

        public TitleCloseButton()
        {
            Width = 26;
            Height = 26;
            VerticalAlignment = VerticalAlignment.Center;
            Foreground = DefaultInk;
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            FocusVisualStyle = null;
            // The tooltip and the automation name use the same text.
            ToolTip = "关闭";
            System.Windows.Automation.AutomationProperties.SetName(this, "关闭");
            Template = CloseTemplate;
        }

        /// <summary>
        /// The action runs on every Click, and the caller decides what closing means.
        /// </summary>
        internal static TitleCloseButton Create(Action close)
        {
            var button = new TitleCloseButton();
            button.Click += (sender, args) => close();
            return button;
        }

        /// <summary>
        /// Builds one template shared by all instances. The Border is named "Surface" so the
        /// triggers can target it, and the X stroke is bound to the button's Foreground.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var surface = new FrameworkElementFactory(typeof(Border), "Surface");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            // The 1-pixel border is always reserved, so showing the keyboard focus outline does
            // not shift the layout.
            surface.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var content = new FrameworkElementFactory(typeof(Canvas));
            content.SetValue(FrameworkElement.WidthProperty, 16.0);
            content.SetValue(FrameworkElement.HeightProperty, 16.0);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            var glyph = Geometry.Parse("M2,2 L14,14 M14,2 L2,14");
            // Freezing lets one immutable geometry be shared by every instance created from the
            // template.
            glyph.Freeze();
            var path = new FrameworkElementFactory(typeof(Path), "Glyph");
            path.SetValue(Path.DataProperty, glyph);
            path.SetValue(Shape.StrokeProperty, new TemplateBindingExtension(Control.ForegroundProperty));
            path.SetValue(Shape.StrokeThicknessProperty, 1.7);
            path.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            path.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            content.AppendChild(path);
            surface.AppendChild(content);

            var template = new ControlTemplate(typeof(TitleCloseButton)) { VisualTree = surface };
            var pointer = new Trigger { Property = IsMouseOverProperty, Value = true };
            pointer.Setters.Add(new Setter(Border.BackgroundProperty, HoverSurface, "Surface"));
            var keyboard = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            // For keyboard focus, the border takes the button's Foreground, so the outline matches
            // the glyph colour.
            keyboard.Setters.Add(new Setter(Border.BorderBrushProperty,
                new Binding(nameof(Foreground)) { RelativeSource = RelativeSource.TemplatedParent }, "Surface"));
            var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(OpacityProperty, 0.75, "Surface"));
            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.5, "Surface"));
            // When several triggers set the same property, the later one wins. Because disabled
            // comes after pressed, a disabled button stays at 0.5 opacity rather than 0.75.
            template.Triggers.Add(pointer);
            template.Triggers.Add(keyboard);
            template.Triggers.Add(pressed);
            template.Triggers.Add(disabled);
            return template;
        }

        private static Brush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }

    internal sealed class TitleLogo : Image
    {
        public static readonly DependencyProperty WoolTintProperty =
            DependencyProperty.Register(nameof(WoolTint), typeof(Brush), typeof(TitleLogo),
                new PropertyMetadata(null, ThemeChanged));
        public static readonly DependencyProperty OutlineTintProperty =
            DependencyProperty.Register(nameof(OutlineTint), typeof(Brush), typeof(TitleLogo),
                new PropertyMetadata(null, ThemeChanged));
        private static readonly BitmapFrame[] Frames = LoadFrames();
        /// <summary>
        /// Recoloured bitmaps are shared across all logos. A null colour in the key means that tint
        /// was not a SolidColorBrush.
        /// </summary>
        private static readonly Dictionary<(BitmapFrame Frame, Color? Wool, Color? Ink), BitmapSource> TintedFrames =
            new Dictionary<(BitmapFrame, Color?, Color?), BitmapSource>();
        private BitmapFrame frame;

        public Brush WoolTint { get => (Brush)GetValue(WoolTintProperty); set => SetValue(WoolTintProperty, value); }
        public Brush OutlineTint { get => (Brush)GetValue(OutlineTintProperty); set => SetValue(OutlineTintProperty, value); }

        public TitleLogo()
        {
            SnapsToDevicePixels = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            // When these resource references resolve, ThemeChanged runs. Until the first measure
            // has chosen a frame, UpdateSource does nothing.
            SetResourceReference(WoolTintProperty, "CardTheme.LogoWool");
            SetResourceReference(OutlineTintProperty, "CardTheme.LogoOutline");
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The frame is chosen during measure so the first layout pass already has a source
            // sized for the current DPI.
            UpdateFrame(constraint, VisualTreeHelper.GetDpi(this));
            return base.MeasureOverride(constraint);
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            UpdateFrame(RenderSize, newDpi);
        }

        private void UpdateFrame(Size size, DpiScale dpi)
        {
            // Works out the larger side in device pixels, for example 24 DIP at a 1.5 scale gives
            // 36 px. An unbounded measure gives infinity, and a zero size gives 0; both leave the
            // current frame unchanged.
            double pixels = Math.Max(size.Width * dpi.DpiScaleX, size.Height * dpi.DpiScaleY);
            if (pixels <= 0 || double.IsInfinity(pixels)) return;
            // Frames are sorted by ascending width, so this picks the smallest frame at least that
            // wide. With 16, 32, 48 and 256 frames, 36 px picks 48, and anything above 256 falls
            // back to the largest frame.
            var nextFrame = Array.Find(Frames, candidate => candidate.PixelWidth >= pixels) ?? Frames[Frames.Length - 1];
            if (ReferenceEquals(frame, nextFrame)) return;
            frame = nextFrame;
            UpdateSource();
        }

        private static void ThemeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((TitleLogo)sender).UpdateSource();
        }

        private void UpdateSource()
        {
            if (frame == null) return;
            var wool = (WoolTint as SolidColorBrush)?.Color;
            var ink = (OutlineTint as SolidColorBrush)?.Color;
            // With no usable solid tint, the untinted frame is shown as it is. The reference
            // checks avoid setting Source to the object it already holds.
            if (wool == null && ink == null) { if (!ReferenceEquals(Source, frame)) Source = frame; return; }
            var key = (frame, wool, ink);
            if (!TintedFrames.TryGetValue(key, out BitmapSource source))
            {
                source = Tint(frame, wool, ink);
                TintedFrames.Add(key, source);
            }
            if (!ReferenceEquals(Source, source)) Source = source;
        }

        private static BitmapSource Tint(BitmapFrame source, Color? wool, Color? ink)
        {
            // Converting to Bgra32 gives a fixed layout of 4 bytes per pixel in B, G, R, A order,
            // which the loop and Blend rely on.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Fully transparent pixels are skipped, and alpha is never changed.
                if (pixels[i + 3] == 0) continue;
                byte minimum = Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
                byte maximum = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
                int chroma = maximum - minimum;
                // Near-white, low-saturation pixels take the wool colour at up to 50%, fading out
                // as chroma rises. Chroma 0 gives weight 0.5, and chroma 10 gives 0.5 × (1 − 0.4)
                // = 0.3. Dark pixels, with every channel below 120, take the outline colour at a
                // fixed 28%.
                if (wool != null && minimum >= 205 && chroma < 25)
                {
                    Blend(pixels, i, wool.Value, 0.5 * (1 - chroma / 25.0));
                }
                else if (ink != null && maximum < 120)
                {
                    Blend(pixels, i, ink.Value, 0.28);
                }
            }
            var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight,
                converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            result.Freeze();
            return result;
        }

        private static void Blend(byte[] pixels, int index, Color color, double weight)
        {
            // This is a linear interpolation per channel. For example, going from 200 towards 100
            // at weight 0.5 gives 150. The weight stays between 0 and 0.5, so the result stays
            // within 0 to 255.
            byte Mix(byte from, byte to) => (byte)Math.Round(from + (to - from) * weight);
            pixels[index] = Mix(pixels[index], color.B);
            pixels[index + 1] = Mix(pixels[index + 1], color.G);
            pixels[index + 2] = Mix(pixels[index + 2], color.R);
        }

        private static BitmapFrame[] LoadFrames()
        {
            string assembly = typeof(TitleLogo).Assembly.GetName().Name;
            // OnLoad decodes every frame up front. The frames are then sorted by width so that
            // UpdateFrame can take the first one that is large enough.
            return new IconBitmapDecoder(new Uri("pack://application:,,,/" + assembly + ";component/Sheep.ico"),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames.OrderBy(frame => frame.PixelWidth).ToArray();
        }
    }
}
