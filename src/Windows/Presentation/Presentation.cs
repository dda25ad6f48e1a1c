/*
 * Builds the themed look shared by note cards: a palette of brushes published as resources, a
 * borderless base window with a draggable header, and popup menus for per-note actions.
 * DesktopCardTheme.Apply derives every brush from a NoteTheme into a fresh dictionary and swaps it
 * into one Palette dictionary that is merged into application resources. Elements bound with
 * SetResourceReference to its key constants then pick up new colors when the theme changes.
 * CardWindow and CardActionMenu call Ensure or UseOn before building their visuals, so the palette
 * exists first. CardActionMenu anchors a ContextMenu to a button and builds items whose icon and
 * text colors follow the same palette.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelleTix.Windows.Presentation
{
    // Note actions belong under the hovering action button, not under the
    // panel's global menu in its upper corner.
    internal static class CardActionMenu
    {
        /// <summary>
        /// Loaded once, when the class is first used, and shared by every menu and item built here
        /// for the "TrayPopup" and "TrayCommand" styles.
        /// </summary>
        static readonly ResourceDictionary Styles = new ResourceDictionary
        {
            Source = new Uri(
                "/VelleTix.WpfPreview;component/Themes/DesktopTrayMenu.xaml",
                UriKind.Relative)
        };

        /// <summary>
        /// This exact instance acts as a marker. CreateItem compares foregrounds by reference, so
        /// passing DeleteInk switches the item to the theme's Danger resource. Any other brush,
        /// even one of the same color, is applied as a fixed foreground.
        /// </summary>
        internal static readonly Brush DeleteInk = CardWindow.Brush("#C34943");

        internal static ContextMenu Create(System.Windows.FrameworkElement anchor,
            string accessibleName, bool anchorBelow = true)
        {
            // With StaysOpen false the menu closes as soon as focus or a click goes elsewhere.
            var menu = new ContextMenu
            {
                PlacementTarget = anchor,
                StaysOpen = false,
                MinWidth = 101,
                Style = (Style)Styles["TrayPopup"],
            };
            // Merges the shared Palette into the menu's own resources, so its resource references
            // resolve from the menu itself.
            DesktopCardTheme.UseOn(menu);
            // When anchorBelow is false, the ContextMenu keeps its default placement.
            if (anchorBelow)
            {
                menu.Placement = PlacementMode.Custom;
                menu.CustomPopupPlacementCallback = PlaceBelowAnchor;
            }
            // Gives assistive technology a name for the popup as a whole.
            AutomationProperties.SetName(menu, accessibleName);
            return menu;
        }
        /// <summary>
        /// The click handler calls the action directly, so the item has no CanExecute state and is
        /// always enabled.
        /// </summary>
        internal static MenuItem Item(string label, UIElement icon,
            Action action, Brush foreground = null)
        {
            var item = CreateItem(label, icon, foreground);
            item.Click += (sender, args) => action();
            return item;
        }

        /// <summary>
        /// Binding a command lets WPF enable or disable the item through the command's CanExecute.
        /// </summary>
        internal static MenuItem Item(string label, UIElement icon,
            ICommand command, Brush foreground = null)
        {
            var item = CreateItem(label, icon, foreground);
            item.Command = command;
            return item;
        }

        static MenuItem CreateItem(string label, UIElement icon, Brush foreground)
        {
            // The danger action uses the shared destructive palette below.
            if (foreground == null || ReferenceEquals(foreground, DeleteInk))
            {
                // Icons are recolored only for the default case (null foreground gets the theme
                // Icon color) or for DeleteInk (Danger). A custom foreground leaves the icon's own
                // colors untouched.
                ApplyIconColor(icon, ReferenceEquals(foreground, DeleteInk)
                    ? DesktopCardTheme.Danger : DesktopCardTheme.Icon);
            }
            // Put a real gap between the icon and text.
            var iconBox = new Border
            {
                Child = icon,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            var text = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Three cases: DeleteInk tracks the theme's Danger color, another brush is set as a
            // fixed color, and null lets the text inherit the menu's foreground.
            if (ReferenceEquals(foreground, DeleteInk))
            {
                text.SetResourceReference(TextBlock.ForegroundProperty,
                    DesktopCardTheme.Danger);
            }
            else if (foreground != null)
            {
                text.Foreground = foreground;
            }
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(iconBox);
            content.Children.Add(text);
            // The header is a panel of icon and text, not a string.
            var item = new MenuItem
            {
                Header = content,
                MinHeight = 21,
                FontSize = 11.67,
                Style = (Style)Styles["TrayCommand"],
            };
            // Sets the plain label as the automation name so it does not depend on the panel
            // header.
            AutomationProperties.SetName(item, label);
            return item;
        }

        /// <summary>
        /// Only two icon shapes are handled: a bare Shape, or a Viewbox whose child is a Panel. In
        /// the Panel case only its direct Shape children are recolored, and any other layout is
        /// left as is.
        /// </summary>
        static void ApplyIconColor(UIElement icon, string resource)
        {
            void Apply(Shape shape)
            {
                // Stroke wins: an outlined shape gets only its stroke recolored, the fill is
                // recolored only when there is no stroke, and a shape with neither is skipped.
                if (shape.Stroke != null)
                {
                    shape.SetResourceReference(Shape.StrokeProperty, resource);
                }
                else if (shape.Fill != null)
                {
                    shape.SetResourceReference(Shape.FillProperty, resource);
                }
            }

            if (icon is Shape stroke) { Apply(stroke); return; }
            if (icon is Viewbox viewbox && viewbox.Child is Panel panel)
            {
                foreach (var child in panel.Children.OfType<Shape>())
                {
                    Apply(child);
                }
            }
        }

        static CustomPopupPlacement[] PlaceBelowAnchor(Size popup,
            Size anchor, Point offset)
        {
            // Lines up the popup's right edge with the anchor's right edge. For example, a 24-wide
            // anchor and a 101-wide popup give x = 24 - 101 = -77, so the menu extends to the left
            // of the button.
            double x = anchor.Width - popup.Width + offset.X;
            // WPF tries these in order: first 3 px below the anchor, then, if that does not fit on
            // screen, 3 px above it (y = -popup height - 3).
            return new[]
            {
                new CustomPopupPlacement(
                    new Point(x, anchor.Height + 3 + offset.Y),
                    PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(
                    new Point(x, -popup.Height - 3 + offset.Y),
                    PopupPrimaryAxis.Horizontal),
            };
        }
    }

    /// <summary>
    /// Borderless, resizable card window with a rounded border, a header that can be dragged, and a
    /// close button. Subclasses fill Body, which takes all the space under the header.
    /// </summary>
    internal class CardWindow : Window
    {
        readonly TitleLogo titleLogo;
        readonly TextBlock caption;

        // Subclasses put their content in here.
        internal Grid Body { get; } = new Grid();

        protected CardWindow(string title)
        {
            // Builds the palette and merges it into application resources before any resource
            // references below are resolved.
            DesktopCardTheme.Ensure();
            Title = title;
            Width = 301;
            Height = 401;
            // Without a floor the title's buttons and the edit field get
            // squeezed together.
            MinWidth = 285;
            MinHeight = 260;
            // WPF accepts AllowsTransparency only with WindowStyle.None. The transparent
            // background lets the card's rounded corners show through.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            SetResourceReference(ForegroundProperty, DesktopCardTheme.Ink);
            // Taskbar visibility comes from user configuration, and subclasses may override it.
            ShowInTaskbar = VelleTix.utils.InitConfig.ShowTaskbarIcons;

            new NoteWindowChrome(this);

            var panel = new DockPanel();

            // The drag strip shows the logo mark and the window title
            // together on the header line.
            var header = new Border
            {
                Height = 31,
                CornerRadius = new CornerRadius(7, 7, 0, 0),
            };
            header.SetResourceReference(Border.BackgroundProperty, DesktopCardTheme.Chrome);
            header.MouseLeftButtonDown += (sender, args) =>
            {
                // DragMove throws unless the left button is down, so it is called only on an
                // actual press.
                if (args.ButtonState == MouseButtonState.Pressed) { DragMove(); }
            };
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);

            var bar = new DockPanel
            {
                Margin = new Thickness(12, 0, 6, 0),
            };
            // Click closes: this is a plain close, not a delete.
            var close = TitleBarButtons.CreateClose(Close);
            // DockPanel lays out children in the order they are added: close docks right first,
            // the logo docks left, and the caption, added last, fills what remains.
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);

            titleLogo = new TitleLogo
            {
                Width = 18,
                Height = 18,
                IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(titleLogo, BitmapScalingMode.HighQuality);
            DockPanel.SetDock(titleLogo, Dock.Left);
            bar.Children.Add(titleLogo);

            caption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.67,
                Margin = new Thickness(7, 0, 0, 0),
            };
            // Binding to this window's Title keeps the caption in step when a subclass changes
            // Title later.
            caption.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title")
            {
                Source = this,
            });
            bar.Children.Add(caption);
            header.Child = bar;

            // Added after the top-docked header, so as the last child Body fills the rest of the
            // panel.
            panel.Children.Add(Body);

            // The outer radius of 8 sits just outside the header's top radius of 7, so the header
            // fits inside the 1 px border.
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = panel,
            };
            card.SetResourceReference(Border.BackgroundProperty, DesktopCardTheme.Surface);
            card.SetResourceReference(Border.BorderBrushProperty, DesktopCardTheme.Line);
            Content = card;
        }

        // Unbranded windows hide the logo and show only the caption.
        protected void SetHeaderStyle(bool branded = true)
        {
            // Collapsing the logo drops its left margin too, so an unbranded caption starts at the
            // bar's own margin.
            titleLogo.Visibility = branded
                ? Visibility.Visible : Visibility.Collapsed;
            caption.Margin = branded
                ? new Thickness(7, 0, 0, 0) : new Thickness(0);
        }

        internal static Brush Brush(string color)
        {
            // Parses a color string with invariant culture and freezes the result. Frozen brushes
            // cannot be changed and can be shared across threads and windows.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// These fixed brushes do not follow the theme, unlike the DesktopCardTheme resources.
        /// </summary>
        internal static readonly Brush Divider = Brush("#CDD8E4");
        internal static readonly Brush Quiet = Brush("#607083");
        internal static readonly Brush Ink = Brush("#2B2F36");
        internal static readonly Brush Light = Brush("#EAF0F7");
        internal static readonly Brush Accent = Brush("#4479B1");

        // Note-management actions stay readable and reachable in the paper
        // theme instead of using the faint close-control chrome.
        internal static Button ActionButton(string text, string tooltip = null)
        {
            // The tooltip falls back to the button text when none is given.
            var button = new Button
            {
                Content = text,
                ToolTip = tooltip ?? text,
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Height = 27,
            };
            // Resource references let the button recolor when the palette is swapped.
            button.SetResourceReference(Control.BackgroundProperty, DesktopCardTheme.Field);
            button.SetResourceReference(Control.BorderBrushProperty, DesktopCardTheme.Line);
            button.SetResourceReference(Control.ForegroundProperty, DesktopCardTheme.Ink);
            return button;
        }
    }

    /// <summary>
    /// Holds resource keys and the single Palette dictionary that publishes one brush per key for
    /// the active theme.
    /// </summary>
    internal static class DesktopCardTheme
    {
        internal const string Chrome = "CardTheme.Chrome";
        internal const string Surface = "CardTheme.Surface";
        internal const string Field = "CardTheme.Field";
        internal const string SearchSurface = "CardTheme.SearchSurface";
        internal const string SearchBorder = "CardTheme.SearchBorder";
        internal const string Tint = "CardTheme.Tint";
        internal const string Ink = "CardTheme.Ink";
        internal const string Icon = "CardTheme.Icon";
        internal const string Line = "CardTheme.Line";
        internal const string Accent = "CardTheme.Accent";
        internal const string PrimaryInk = "CardTheme.PrimaryInk";
        internal const string Danger = "CardTheme.Danger";
        internal const string DangerTint = "CardTheme.DangerTint";
        internal const string Caution = "CardTheme.Caution";
        internal const string CautionTint = "CardTheme.CautionTint";
        internal const string LogoWool = "CardTheme.LogoWool";
        internal const string LogoOutline = "CardTheme.LogoOutline";
        internal const string SettingsSurface = "SettingsTheme.Surface";
        internal const string SettingsSidebar = "SettingsTheme.Sidebar";
        internal const string SettingsGroup = "SettingsTheme.Group";
        internal const string SettingsInput = "SettingsTheme.Input";
        internal const string KeycapRecording = "SettingsTheme.KeycapRecording";
        internal const string KeycapRecordingEdge = "SettingsTheme.KeycapRecordingEdge";
        internal const string SettingsPopup = "SettingsTheme.Popup";
        internal const string SettingsLine = "SettingsTheme.Line";
        internal const string SettingsHover = "SettingsTheme.Hover";
        internal const string SettingsNoticeUnread = "SettingsTheme.NoticeUnread";
        internal const string SettingsSelected = "SettingsTheme.Selected";
        internal const string SettingsNavSelected = "SettingsTheme.NavSelected";
        internal const string SettingsGuestAvatar = "SettingsTheme.GuestAvatar";
        internal const string SettingsAccent = "SettingsTheme.Accent";
        internal const string SettingsMuted = "SettingsTheme.Muted";
        internal const string SettingsScrim = "SettingsTheme.Scrim";
        /// <summary>
        /// Composes per-color keys. Apply fills one entry for each of NoteFormatting's ink keys
        /// plus an extra "theme" entry.
        /// </summary>
        internal static string EditorInk(string color)
            => "CardTheme.EditorInk." + color;
        internal static string BodyInk(string color)
            => "CardTheme.BodyInk." + color;
        /// <summary>
        /// One dictionary for the whole process. Its first merged dictionary is replaced on every
        /// theme change, and current records the theme last published.
        /// </summary>
        static readonly ResourceDictionary Palette = new ResourceDictionary();
        static NoteTheme current;

        /// <summary>
        /// Before anything has been applied, this falls back to NoteTheme.Current().
        /// </summary>
        internal static NoteTheme Current => current ?? NoteTheme.Current();

        internal static void Ensure()
        {
            // Once a theme has been applied, this is a no-op, because Apply returns early for the
            // same id.
            Apply(Current.Id);
        }

        internal static void UseOn(FrameworkElement element)
        {
            Ensure();
            var dictionaries = element.Resources.MergedDictionaries;
            // The Contains check keeps repeated calls from merging Palette into the same element
            // more than once.
            if (!dictionaries.Contains(Palette)) { dictionaries.Add(Palette); }
        }

        // Calling this repeatedly with the same id costs nothing; it is
        // called every time a window or menu is about to show.
        internal static void Apply(int id)
        {
            var app = System.Windows.Application.Current;
            // Nothing is built without an Application, so current stays null and later calls try
            // again.
            if (app == null || current != null && current.Id == id) { return; }

            // An id that matches no theme falls back to the current theme rather than failing.
            var theme = NoteTheme.All.FirstOrDefault(option => option.Id == id)
                ?? NoteTheme.Current();

            var colors = NoteThemeBrushes.CardColors(theme);
            bool dark = NoteThemeBrushes.IsDark(theme);
            bool parchment = NoteThemeBrushes.DisplayThemeId(theme.Id) == 11;
            // Everyday surfaces stay quiet, while the slightly stronger tint
            // is used for menus and hover highlights.
            var menu = Solid(Mix(colors.Paper, System.Drawing.Color.White,
                dark ? 0.12 : 0.15));
            var surface = NoteThemeBrushes.Surface(theme);
            var logo = NoteThemeBrushes.LogoColors(theme);
            var tools = NoteThemeBrushes.ToolStates(theme);
            // Dark themes tint the search field toward the accent, and light themes tint it toward
            // white.
            var searchBase = dark
                ? ToDrawingColor(((SolidColorBrush)colors.Accent).Color)
                : System.Drawing.Color.White;
            // Search entry stands apart from the editor.
            var searchEntry = Mix(colors.Paper, searchBase,
                dark ? 0.17 : parchment ? 0.48 : 0.78);
            // The search border is the search fill pulled roughly halfway toward the icon color.
            var searchBorder = Mix(searchEntry,
                ToDrawingColor(((SolidColorBrush)colors.Icon).Color),
                dark ? 0.53 : 0.45);

            // A new dictionary is built on each theme change rather than editing brushes in place.
            // The bare string keys below are published alongside the named constants.
            var values = new ResourceDictionary
            {
                [Chrome] = NoteThemeBrushes.Chrome(theme),
                [Surface] = surface,
                [Field] = Solid(Mix(colors.Paper, System.Drawing.Color.White,
                    dark ? 0.06 : parchment ? 0.25 : 0.5)),
                [SearchSurface] = Solid(searchEntry),
                [SearchBorder] = Solid(searchBorder),
                [Tint] = menu,
                [Ink] = colors.Ink,
                [Icon] = colors.Icon,
                [Line] = colors.Border,
                [Accent] = colors.Accent,
                // Text on a filled accent uses the theme's primary-button
                // contrast, without making bright themes use dark buttons.
                [PrimaryInk] = dark
                    ? Solid(System.Drawing.Color.FromArgb(24, 35, 52))
                    : Brushes.White,
                [Danger] = Solid(dark
                    ? System.Drawing.Color.FromArgb(255, 183, 176)
                    : System.Drawing.Color.FromArgb(174, 59, 52)),
                [DangerTint] = Solid(dark
                    ? System.Drawing.Color.FromArgb(75, 47, 54)
                    : System.Drawing.Color.FromArgb(252, 235, 233)),
                [Caution] = Solid(dark
                    ? System.Drawing.Color.FromArgb(255, 210, 154)
                    : System.Drawing.Color.FromArgb(172, 91, 16)),
                [CautionTint] = Solid(dark
                    ? System.Drawing.Color.FromArgb(69, 54, 45)
                    : System.Drawing.Color.FromArgb(252, 240, 226)),
                [LogoWool] = dark ? logo.Wool : menu,
                [LogoOutline] = dark ? logo.Outline : colors.Ink,
                ["NoteIconBrush"] = colors.Icon,
                ["NoteIconHoverBrush"] = colors.Accent,
                ["NoteIconDisabledBrush"] = tools.Disabled,
                ["NoteToolHoverBrush"] = tools.Hover,
                ["NoteToolPressedBrush"] = tools.Pressed,
                ["NoteToolFocusBrush"] = tools.Focus,
                ["TraySurface"] = surface,
                ["TrayText"] = colors.Ink,
                ["TrayBorder"] = colors.Border,
                ["TrayHover"] = menu,
            };
            AddSettingsPalette(values, colors.Paper,
                ToDrawingColor(((SolidColorBrush)colors.Accent).Color),
                ToDrawingColor(((SolidColorBrush)colors.Ink).Color),
                ToDrawingColor(((SolidColorBrush)colors.Icon).Color),
                dark, parchment);
            // Every emphasis key gets its own entry, then "theme" is added separately below.
            foreach (string key in VelleTix.Windows.Notes.NoteFormatting.EmphasisInkKeys)
            {
                values[EditorInk(key)] =
                    VelleTix.Windows.Notes.NoteFormatting.EmphasisInk(key, theme);
            }
            values[EditorInk("theme")] =
                VelleTix.Windows.Notes.NoteFormatting.EmphasisInk("theme", theme);
            foreach (string key in VelleTix.Windows.Notes.NoteFormatting
                .BodyInkKeys)
            {
                values[BodyInk(key)] =
                    VelleTix.Windows.Notes.NoteFormatting.BodyInk(key, theme);
            }
            values[BodyInk("theme")] =
                VelleTix.Windows.Notes.NoteFormatting.BodyInk("theme", theme);

            // The first successful call merges values into Palette and Palette into application
            // resources. Later calls replace index 0, which makes every dynamic reference
            // re-resolve.
            if (Palette.MergedDictionaries.Count == 0)
            {
                Palette.MergedDictionaries.Add(values);
                app.Resources.MergedDictionaries.Add(Palette);
            }
            else
            {
                Palette.MergedDictionaries[0] = values;
            }
            // current is set only after publishing, so an exception above leaves the previously
            // applied theme recorded.
            current = theme;
        }

        /// <summary>
        /// Derives the settings-window brushes from the same four theme colors. bookPaper is the
        /// parchment flag and gets milder lightening.
        /// </summary>
        static void AddSettingsPalette(ResourceDictionary palette,
            System.Drawing.Color paper, System.Drawing.Color accent,
            System.Drawing.Color ink, System.Drawing.Color icon,
            bool dark, bool bookPaper)
        {
            // Parchment starts already toasted: lighten it only slightly and
            // let its tan sidebar read as the dimmer paper it is rather than
            // pushing everything toward modern-settings grey.
            var surface = dark ? paper : Mix(paper, System.Drawing.Color.White,
                bookPaper ? 0.22 : 0.6);
            var sidebar = bookPaper ? Mix(paper, ink, 0.035)
                : Mix(paper, dark ? System.Drawing.Color.Black :
                    System.Drawing.Color.White, dark ? 0.19 : 0.23);
            var group = Mix(surface, System.Drawing.Color.White,
                dark ? 0.039 : bookPaper ? 0.23 : 0.66);
            palette[SettingsSurface] = Solid(surface);
            palette[SettingsSidebar] = Solid(sidebar);
            palette[SettingsGroup] = Solid(group);
            palette[SettingsInput] = Solid(Mix(group,
                dark ? accent : paper, dark ? 0.095 : 0.62));
            palette[KeycapRecording] = Solid(Mix(group, accent,
                dark ? 0.13 : 0.08));
            palette[KeycapRecordingEdge] = Solid(Mix(group, icon,
                dark ? 0.55 : 0.45));
            palette[SettingsPopup] = Solid(Mix(group,
                dark ? accent : paper, dark ? 0.04 : 0.18));
            palette[SettingsLine] = Solid(Mix(dark ? paper : surface,
                icon, dark ? 0.2 : 0.3));
            palette[SettingsHover] = Solid(Mix(sidebar, accent,
                dark ? 0.15 : 0.075));
            palette[SettingsNoticeUnread] = Solid(Mix(group, accent,
                dark ? 0.075 : 0.05));
            palette[SettingsSelected] = Solid(Mix(sidebar, accent,
                dark ? 0.29 : 0.18));
            palette[SettingsNavSelected] = Solid(Mix(sidebar, accent,
                dark ? 0.23 : 0.14));
            // A fixed neutral grey, independent of the theme colors.
            int avatarLevel = dark ? 64 : 225;
            palette[SettingsGuestAvatar] = Solid(System.Drawing.Color
                .FromArgb(avatarLevel, avatarLevel, avatarLevel));
            palette[SettingsAccent] = Solid(Mix(accent, ink,
                dark ? 0.06 : 0.48));
            palette[SettingsMuted] = Solid(Mix(icon, ink,
                dark ? 0.38 : 0.56));
            // A translucent overlay: paper darkened 65% toward black, with alpha 118 on dark
            // themes and 72 on light ones.
            palette[SettingsScrim] = Solid(System.Drawing.Color
                .FromArgb(dark ? 118 : 72,
                    Mix(paper, System.Drawing.Color.Black, 0.65)));
        }

        static System.Drawing.Color Mix(System.Drawing.Color first,
            System.Drawing.Color second, double weight)
        {
            // Linear interpolation per channel, truncated toward zero. Weight 0 returns first and
            // weight 1 returns second. Weights outside 0 to 1 could push a channel outside 0 to
            // 255, which FromArgb rejects; all weights used here are within range.
            int Channel(int original, int target) =>
                (int)(original + (target - original) * weight);
            // The three-argument FromArgb makes the result fully opaque, whatever the inputs'
            // alpha.
            return System.Drawing.Color.FromArgb(
                Channel(first.R, second.R),
                Channel(first.G, second.G),
                Channel(first.B, second.B));
        }

        static System.Drawing.Color ToDrawingColor(Color color)
        {
            // Drops alpha, so only RGB is kept.
            return System.Drawing.Color.FromArgb(color.R, color.G, color.B);
        }

        static Brush Solid(System.Drawing.Color color)
        {
            // Unlike Mix, this keeps the color's alpha, which the scrim relies on.
            var brush = new SolidColorBrush(
                System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }
    }
}
