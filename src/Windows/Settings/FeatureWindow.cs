/*
 * Builds a borderless, transparent, resizable dialog whose content is a rounded, bordered surface.
 * The surface holds a title strip (logo, title text, caption buttons) that drags the window, and a
 * Body control below it that derived windows fill. Most colors are set as dynamic references to
 * CardTheme resource keys, so they follow theme changes while the window is open. The static
 * frozen brushes serve as fallback colors, and InkResource maps them back to theme keys by
 * reference identity. Static helpers build themed buttons, links, text, icons and scroll viewers,
 * decode avatar bytes, and launch the browser, returning a user-facing message on failure or null
 * on success.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using VelleTix.Windows.Presentation;
using VelleTix.utils;

namespace VelleTix.Windows.Settings
{
    /// <summary>
    /// Shared titled card shell for the PC feature dialogs. Concrete windows provide a body and
    /// may add controls before the close button.
    /// </summary>
    internal abstract class FeatureWindow : Window
    {
        /// <summary>
        /// These frozen brushes are fallbacks and also identity tokens: Text and VectorIcon compare
        /// a passed brush by reference, so only these exact instances become theme-aware, and a new
        /// brush of the same color stays fixed.
        /// </summary>
        internal static readonly Brush Ink = Paint(43, 47, 54);
        internal static readonly Brush Muted = Paint(104, 115, 129);
        internal static readonly Brush Accent = Paint(59, 108, 160);
        internal static readonly Brush Line = Paint(205, 216, 228);
        internal static readonly Brush Surface = Paint(245, 248, 251);
        internal static readonly Brush Warning = Paint(162, 63, 53);

        /// <summary>
        /// Holds the caption buttons. Close is added first, and AddCaptionButton inserts before it,
        /// so Close stays rightmost.
        /// </summary>
        private readonly StackPanel captionButtons;
        /// <summary>
        /// Derived windows assign their content here. Body is the last child of the root DockPanel,
        /// so it fills the space below the title strip.
        /// </summary>
        protected readonly ContentControl Body;
        protected Button CloseControl { get; }

        protected FeatureWindow(string title, double width, double height,
            double radius = 8, double titleHeight = 31)
        {
            // Called before any CardTheme resource reference is set in this constructor.
            DesktopCardTheme.Ensure();
            Title = title;
            Width = width;
            Height = height;
            // The minimum size is capped at 280×240 but never exceeds the requested size: a width
            // of 220 gives MinWidth 220, and a width of 500 gives 280.
            MinWidth = Math.Min(width, 280);
            MinHeight = Math.Min(height, 240);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF requires WindowStyle.None when AllowsTransparency is true. The transparent
            // background lets the rounded corners of the surface show, and the custom title strip
            // replaces the system drag and close.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            SetResourceReference(ForegroundProperty, "CardTheme.Ink");
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 12;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Read once at construction, so a later config change does not affect windows that are
            // already open.
            ShowInTaskbar = InitConfig.ShowTaskbarIcons;
            Icon = BitmapIcon();

            DockPanel root = new DockPanel();
            DockPanel chrome = new DockPanel
            {
                Height = titleHeight,
                LastChildFill = true,
                Margin = new Thickness(8, 0, 6, 0)
            };
            // The top corners are one unit smaller than the outer radius, so the chrome fill sits
            // inside the surface's 1-pixel rounded border (radius 8 gives 7). The bottom corners
            // are square to meet the body.
            Border frame = new Border
            {
                CornerRadius = new CornerRadius(radius - 1, radius - 1, 0, 0),
                Child = chrome
            };
            frame.SetResourceReference(Border.BackgroundProperty, "CardTheme.Chrome");
            frame.MouseLeftButtonDown += OnTitleMouseLeftButtonDown;
            DockPanel.SetDock(frame, Dock.Top);
            root.Children.Add(frame);

            captionButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Docked right before the logo and title are added. Because LastChildFill is set, the
            // title text, added last, takes the remaining width between the logo and the buttons.
            DockPanel.SetDock(captionButtons, Dock.Right);
            chrome.Children.Add(captionButtons);

            CloseControl = TitleBarButtons.CreateClose(Close);
            captionButtons.Children.Add(CloseControl);

            TitleLogo logo = new TitleLogo
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 7, 0),
                IsHitTestVisible = false
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            DockPanel.SetDock(logo, Dock.Left);
            chrome.Children.Add(logo);
            TextBlock titleText = Text(title, null);
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
            chrome.Children.Add(titleText);

            // Added after the docked frame, so as the last child it fills the space below the
            // title strip.
            Body = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            root.Children.Add(Body);
            Border surface = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(radius),
                Child = root
            };
            surface.SetResourceReference(Border.BackgroundProperty, "CardTheme.Surface");
            surface.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
            Content = surface;
            new NoteWindowChrome(this);
        }

        protected virtual void OnTitleMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            // Skipping handled events keeps presses that child controls consumed from starting a
            // drag. DragMove throws InvalidOperationException unless the left button is down,
            // hence the ButtonState check.
            if (!args.Handled && args.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        protected void AddCaptionButton(ButtonBase button)
        {
            // Inserts at Count-1, just before the close button. Math.Max keeps the index at 0 for
            // an empty panel. Adding A and then B gives the order A, B, Close.
            captionButtons.Children.Insert(Math.Max(0, captionButtons.Children.Count - 1), button);
        }

        /// <summary>
        /// A primary button gets the accent border and background with PrimaryInk text. Other
        /// buttons get the Field background and Line border. A null click attaches no handler.
        /// </summary>
        internal static Button Button(string label, Action click, bool primary = false)
        {
            Button button = new Button
            {
                Content = label,
                Style = ButtonStyle,
                Height = 29,
                Padding = new Thickness(9, 0, 9, 0)
            };
            button.SetResourceReference(Control.BorderBrushProperty,
                primary ? "CardTheme.Accent" : "CardTheme.Line");
            button.SetResourceReference(Control.BackgroundProperty,
                primary ? "CardTheme.Accent" : "CardTheme.Field");
            button.SetResourceReference(Control.ForegroundProperty,
                primary ? "CardTheme.PrimaryInk" : "CardTheme.Ink");
            if (click != null) button.Click += (sender, args) => click();
            return button;
        }

        internal static Hyperlink Link(string label, Action click)
        {
            Hyperlink link = new Hyperlink(new Run(label)) { Cursor = Cursors.Hand };
            link.SetResourceReference(TextElement.ForegroundProperty, "CardTheme.Accent");
            // click is invoked without a null check, so callers must pass an action.
            link.Click += (sender, args) => click();
            return link;
        }

        /// <summary>
        /// The fixed Foreground is set first, then replaced by a resource reference when the brush
        /// maps to a theme key. A null brush maps to CardTheme.Ink, while unknown brushes keep
        /// their fixed color.
        /// </summary>
        internal static TextBlock Text(string value = null, Brush foreground = null)
        {
            TextBlock text = new TextBlock
            {
                Text = value,
                Foreground = foreground ?? Ink,
                VerticalAlignment = VerticalAlignment.Center
            };
            string resource = InkResource(foreground);
            if (resource != null) text.SetResourceReference(TextBlock.ForegroundProperty, resource);
            return text;
        }

        internal static Viewbox VectorIcon(string path, Brush brush = null,
            double size = 18, string themedStroke = null)
        {
            // path is WPF path markup, parsed by Geometry.Parse.
            return VectorIcon(Geometry.Parse(path), brush, size, themedStroke);
        }

        internal static Viewbox VectorIcon(Geometry geometry, Brush brush,
            double size, string themedStroke = null)
        {
            // Geometry is drawn in a 24×24 coordinate space and the Viewbox scales it to size. For
            // example, size 18 scales the drawing by 0.75, and the stroke thickness scales with
            // it.
            Canvas canvas = new Canvas { Width = 24, Height = 24 };
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Stroke = brush ?? Ink,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            // An explicit themedStroke key wins. Otherwise the brush is mapped through
            // InkResource, and an unmapped brush stays as a fixed stroke.
            string resource = themedStroke ?? InkResource(brush);
            if (resource != null) path.SetResourceReference(Shape.StrokeProperty, resource);
            canvas.Children.Add(path);
            return new Viewbox { Child = canvas, Width = size, Height = size, IsHitTestVisible = false };
        }

        private static string InkResource(Brush brush)
        {
            // Mapping is by reference identity. Muted maps to CardTheme.Icon rather than a
            // same-named key, and Warning maps to CardTheme.Danger.
            if (brush == null || ReferenceEquals(brush, Ink)) return "CardTheme.Ink";
            if (ReferenceEquals(brush, Accent)) return "CardTheme.Accent";
            if (ReferenceEquals(brush, Muted)) return "CardTheme.Icon";
            if (ReferenceEquals(brush, Warning)) return "CardTheme.Danger";
            return null;
        }

        protected static void StyleInput(Control input)
        {
            input.SetResourceReference(Control.BackgroundProperty, "CardTheme.Field");
            input.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
            input.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        }

        internal static ScrollViewer Scroll(UIElement child)
        {
            // Horizontal scrolling is disabled, so the child is measured to the viewport width and
            // wraps. The vertical bar appears only when the content overflows.
            return new ScrollViewer
            {
                Content = child,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        internal static BitmapSource Avatar(byte[] bytes)
        {
            // Empty or null input returns null without attempting a decode.
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the entire stream during EndInit, so the image remains valid
                    // after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Decodes at 96 pixels wide and keeps the aspect ratio, which bounds memory
                    // for large uploads.
                    image.DecodePixelWidth = 96;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread.
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is NotSupportedException
                || ex is ArgumentException || ex is System.FormatException)
            {
                return null;
            }
        }

        internal static string OpenWebsite(string relativePath)
        {
            // Returns a user-facing message instead of launching when no website root is
            // configured. Null means the browser was started.
            if (DesktopEndpoints.WebsiteRoot == null) return "此版本未配置服务地址，仅可使用本地功能。";
            // relativePath is resolved against WebsiteRoot using standard Uri rules, so a root
            // without a trailing slash has its last segment replaced.
            return OpenBrowser(new Uri(DesktopEndpoints.WebsiteRoot, relativePath));
        }

        protected static string OpenBrowser(Uri destination)
        {
            try
            {
                // UseShellExecute hands the URI to the shell, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo(destination.AbsoluteUri) { UseShellExecute = true });
                return null;
            }
            catch (Win32Exception)
            {
                // Only Win32Exception is turned into a message. Other launch errors propagate.
                return "无法打开默认浏览器。";
            }
        }

        private static BitmapFrame BitmapIcon()
        {
            string assemblyName = typeof(FeatureWindow).Assembly.GetName().Name;
            // A pack URI into this assembly's embedded resources, named by the running assembly's
            // name so it resolves within the same assembly.
            return BitmapFrame.Create(new Uri(
                "pack://application:,,,/" + assemblyName + ";component/Sheep.ico"));
        }

        private static Brush Paint(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        private static Style CreateButtonStyle()
        {
            Style style = new Style(typeof(Button));
            // Shared template: a Border named Outline takes its Background, BorderBrush and
            // Padding from the button, and each trigger targets Outline by name.
            style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "Outline");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty,
                new TemplateBindingExtension(ContentControl.ContentProperty));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            Trigger hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            // Hover and keyboard focus both switch the outline to the accent brush through a
            // dynamic resource, so it follows theme changes.
            hover.Setters.Add(new Setter(Border.BorderBrushProperty,
                new DynamicResourceExtension("CardTheme.Accent"), "Outline"));
            template.Triggers.Add(hover);
            Trigger focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty,
                new DynamicResourceExtension("CardTheme.Accent"), "Outline"));
            template.Triggers.Add(focus);
            Trigger pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            // Pressed dims the outline to 0.8 opacity and disabled dims it to 0.55. When both
            // apply, the later disabled trigger wins.
            pressed.Setters.Add(new Setter(OpacityProperty, 0.8, "Outline"));
            template.Triggers.Add(pressed);
            Trigger disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.55, "Outline"));
            template.Triggers.Add(disabled);
            style.Setters.Add(new Setter(TemplateProperty, template));
            // Sealing makes the shared style immutable, since every button from Button reuses this
            // one instance.
            style.Seal();
            return style;
        }

        /// <summary>
        /// Built once when the type initializes and shared by all helper-created buttons.
        /// </summary>
        private static readonly Style ButtonStyle = CreateButtonStyle();
    }
}
