/*
 * Provides a borderless base window and shared static helpers that build themed controls. The
 * constructor assembles a rounded frame with a draggable title strip above a Body area that
 * subclasses fill; the strip holds a logo, the caption and the caption buttons, ending in a close
 * button. Most colours are bound with SetResourceReference to CardTheme keys, so changing those
 * resources recolours controls already on screen. The static brushes act as fixed fallbacks and as
 * tokens that InkResource maps back to theme keys. Link is also called from CommunityGroup.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using Path = System.Windows.Shapes.Path;

namespace VelleTix.Windows.Settings;

abstract class FeatureWindow : Window
{
    /// <summary>
    /// These frozen colours are fixed fallbacks, and InkResource compares a passed brush against
    /// them by reference to choose a theme key.
    /// </summary>
    internal static readonly Brush Ink = Paint(43, 47, 54);
    internal static readonly Brush Muted = Paint(104, 115, 129);
    internal static readonly Brush Accent = Paint(59, 108, 160);
    internal static readonly Brush Line = Paint(205, 216, 228);
    internal static readonly Brush Surface = Paint(245, 248, 251);
    internal static readonly Brush Warning = Paint(162, 63, 53);
    /// <summary>
    /// Static initializers run in textual order, so the brushes above exist before this style is
    /// built, and every button made by Button shares it.
    /// </summary>
    static readonly Style ButtonStyle = CreateButtonStyle();

    /// <summary>
    /// The close button added in the constructor stays the last child, so it is always rightmost.
    /// </summary>
    readonly StackPanel captionButtons;
    protected readonly ContentControl Body;

    protected FeatureWindow(string title, double width, double height)
    {
        DesktopCardTheme.Ensure();
        Title = title;
        Width = width;
        Height = height;
        // The minimums are capped at 280 by 240 but never exceed the requested size: width 420
        // gives MinWidth 280, while width 200 gives 200.
        MinWidth = Math.Min(width, 280);
        MinHeight = Math.Min(height, 240);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // AllowsTransparency requires WindowStyle None. The transparent background lets the
        // frame's rounded corners show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SetResourceReference(ForegroundProperty,
            "CardTheme.Ink");
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 12;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        ShowInTaskbar = InitConfig.ShowTaskbarIcons;
        Icon = BitmapIcon();
        var root = new DockPanel();
        var strip = new DockPanel
        {
            Height = 31, LastChildFill = true,
            Margin = new Thickness(8, 0, 6, 0)
        };
        var chrome = new Border
        {
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            Child = strip
        };
        chrome.SetResourceReference(Border.BackgroundProperty,
            "CardTheme.Chrome");
        // Buttons in the strip mark mouse-down as handled, so clicking them doesn't start a drag.
        // The Pressed check avoids calling DragMove without the left button down, which makes it
        // throw.
        chrome.MouseLeftButtonDown += (_, args) =>
                    { if (!args.Handled &&
                        args.ButtonState == MouseButtonState.Pressed) DragMove(); };
        DockPanel.SetDock(chrome, Dock.Top);
        root.Children.Add(chrome);
        captionButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(captionButtons, Dock.Right);
        strip.Children.Add(captionButtons);
        // Close is added here, before any AddCaptionButton call, so that method can always insert
        // in front of it.
        var close = TitleCloseButton.Create(Close);
        close.SetResourceReference(ForegroundProperty, "CardTheme.Icon");
        captionButtons.Children.Add(close);
        var titleLogo = new TitleLogo
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 7, 0),
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapScalingMode(titleLogo,
            BitmapScalingMode.HighQuality);
        DockPanel.SetDock(titleLogo, Dock.Left);
        strip.Children.Add(titleLogo);
        var caption = Text(title);
        caption.SetResourceReference(TextBlock.ForegroundProperty,
            "CardTheme.Ink");
        strip.Children.Add(caption);
        // Body fills the space under the title strip because it is the last DockPanel child.
        Body = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        root.Children.Add(Body);
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = root
        };
        frame.SetResourceReference(Border.BackgroundProperty,
            "CardTheme.Surface");
        frame.SetResourceReference(Border.BorderBrushProperty,
            "CardTheme.Line");
        Content = frame;
        new NoteWindowChrome(this);
    }

    protected Button AddCaptionButton(string glyph, string name,
        Action click)
    {
        var button = Button(glyph, click);
        button.Width = 25;
        button.Height = 24;
        button.Padding = new Thickness(0);
        button.Background = Brushes.Transparent;
        button.BorderBrush = Brushes.Transparent;
        button.FontSize = 17;
        button.ToolTip = name;
        AutomationProperties.SetName(button, name);
        // Inserting at Count - 1 places each new button just before close. With only close present
        // the index is 0, and a second added button goes to index 1. Buttons therefore read left
        // to right in the order added, with close last.
        captionButtons.Children.Insert(
            Math.Max(0, captionButtons.Children.Count - 1), button);
        return button;
    }

    internal static Button Button(string label, Action click,
        bool primary = false)
    {
        var button = new Button
        {
            Content = label, Style = ButtonStyle, Height = 29,
            Padding = new Thickness(9, 0, 9, 0)
        };
        // Primary buttons use the accent for border and fill with PrimaryInk text; other buttons
        // use the line and field colours. The click callback may be null.
        button.SetResourceReference(BorderBrushProperty,
            primary ? "CardTheme.Accent" : "CardTheme.Line");
        button.SetResourceReference(BackgroundProperty,
            primary ? "CardTheme.Accent" : "CardTheme.Field");
        button.SetResourceReference(ForegroundProperty,
            primary ? "CardTheme.PrimaryInk" : "CardTheme.Ink");
        if (click != null)
            button.Click += (_, _) => click();
        return button;
    }

    internal static Hyperlink Link(string label, Action click)
    {
        var link = new Hyperlink(new Run(label))
        {
            Cursor = Cursors.Hand
        };
        link.SetResourceReference(TextElement.ForegroundProperty,
            "CardTheme.Accent");
        link.Click += (_, _) => click();
        return link;
    }

    internal static TextBlock Text(string value, Brush brush = null)
    {
        var text = new TextBlock
        {
            Text = value, Foreground = brush ?? Ink,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The fixed brush is set first and is replaced by a theme reference when InkResource knows
        // it. A null brush ends up bound to CardTheme.Ink, while an unrecognised brush stays fixed
        // and ignores theme changes.
        var resource = InkResource(brush);
        if (resource != null)
            text.SetResourceReference(TextBlock.ForegroundProperty,
                resource);
        return text;
    }

    /// <summary>
    /// Draws one rounded stroke from path markup in a 24 by 24 space, which the Viewbox scales to
    /// size. A themedStroke key takes precedence over the key derived from brush. Geometry.Parse
    /// throws on malformed markup.
    /// </summary>
    internal static Viewbox VectorIcon(string path, Brush brush = null,
        double size = 18, string themedStroke = null)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        var stroke = new Path
        {
            Data = Geometry.Parse(path), Stroke = brush ?? Ink,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        var resource = themedStroke ?? InkResource(brush);
        if (resource != null)
            stroke.SetResourceReference(Shape.StrokeProperty, resource);
        canvas.Children.Add(stroke);
        return new Viewbox
        {
            Child = canvas, Width = size, Height = size,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Matching is by reference, so a brush of the same colour but a different instance returns
    /// null and stays unthemed.
    /// </summary>
    static string InkResource(Brush brush)
    {
        if (brush == null || brush == Ink) return "CardTheme.Ink";
        if (brush == Accent) return "CardTheme.Accent";
        if (brush == Muted) return "CardTheme.Icon";
        if (brush == Warning) return "CardTheme.Danger";
        return null;
    }

    protected static void StyleInput(Control input)
    {
        input.SetResourceReference(BackgroundProperty, "CardTheme.Field");
        input.SetResourceReference(BorderBrushProperty, "CardTheme.Line");
        input.SetResourceReference(ForegroundProperty, "CardTheme.Ink");
    }

    internal static ScrollViewer Scroll(UIElement child)
    {
        return new ScrollViewer
        {
            Content = child,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Decodes image bytes into a frozen bitmap 96 pixels wide, with the height scaled to keep the
    /// aspect ratio. Returns null for null, empty or undecodable data.
    /// </summary>
    internal static BitmapSource Avatar(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            using (var input = new MemoryStream(bytes, false))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the stream completely during EndInit, so the bitmap stays usable
                // after the using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 96;
                image.StreamSource = input;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        catch (Exception error) when (error is IOException ||
                                       error is NotSupportedException ||
                                       error is ArgumentException ||
                                       error is FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on success or a user-facing message on failure, and a missing root gives a
    /// message rather than an exception. The relative path is resolved against the root by Uri
    /// rules, and the shell opens the result in the default browser.
    /// </summary>
    internal static string OpenWebsite(string relativePath)
    {
        if (DesktopEndpoints.WebsiteRoot == null)
            return "此版本未配置服务地址，仅可使用本地功能。";
        try
        {
            Process.Start(new ProcessStartInfo(
                new Uri(DesktopEndpoints.WebsiteRoot,
                    relativePath).AbsoluteUri)
            { UseShellExecute = true });
            return null;
        }
        catch (Win32Exception)
        {
            return "无法打开默认浏览器。";
        }
    }

    static BitmapFrame BitmapIcon()
    {
        // The URI is built from the declaring assembly's name, so it finds the icon in whichever
        // assembly contains this class.
        string name = typeof(FeatureWindow).Assembly.GetName().Name;
        return BitmapFrame.Create(new Uri("pack://application:,,,/" + name +
                                          ";component/Sheep.ico"));
    }

    private static Brush Paint(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The template is a rounded Border named Outline around a centred ContentPresenter. Outline
    /// takes its background, border brush and padding from the button through template bindings.
    /// </summary>
    private static Style CreateButtonStyle()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        var outline =
            new FrameworkElementFactory(typeof(Border), "Outline");
        outline.SetValue(Border.CornerRadiusProperty,
            new CornerRadius(6));
        outline.SetValue(Border.BorderThicknessProperty,
            new Thickness(1));
        outline.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(BackgroundProperty));
        outline.SetValue(Border.BorderBrushProperty,
            new TemplateBindingExtension(BorderBrushProperty));
        outline.SetValue(Border.PaddingProperty,
            new TemplateBindingExtension(PaddingProperty));
        var presenter =
            new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty,
            new TemplateBindingExtension(ContentProperty));
        presenter.SetValue(HorizontalAlignmentProperty,
            HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty,
            VerticalAlignment.Center);
        outline.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = outline
        };
        // These triggers target Outline by name. Hover and keyboard focus switch its border to the
        // accent key, pressing dims it to 0.8 opacity and disabling dims it to 0.55.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty,
            new DynamicResourceExtension("CardTheme.Accent"), "Outline"));
        template.Triggers.Add(hover);
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty,
            new DynamicResourceExtension("CardTheme.Accent"), "Outline"));
        template.Triggers.Add(focus);
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(OpacityProperty, 0.8, "Outline"));
        template.Triggers.Add(pressed);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, 0.55, "Outline"));
        template.Triggers.Add(disabled);
        style.Setters.Add(new Setter(TemplateProperty, template));
        // Sealing makes the style immutable, so one instance can be shared.
        style.Seal();
        return style;
    }
}
