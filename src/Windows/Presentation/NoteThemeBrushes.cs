/*
 * Builds a frozen brush palette for each note appearance id once, in the static constructor, and
 * answers every brush or color query by looking up the palette for a theme's display id. Classic
 * palettes are derived from a NoteTheme's own colors, while artwork palettes combine a resource
 * image, optional shading and literal RGB inks. ThemePalette turns these inputs into brushes and
 * fills card colors, logo colors, note bars and tool states with defaults when a palette gives
 * none. DisplayThemeId folds ids without a palette onto one that has it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelleTix.Windows.Presentation
{
    /// <summary>
    /// Solid and artwork brush palettes for the note appearances.
    /// </summary>
    internal static class NoteThemeBrushes
    {
        private static readonly Dictionary<int, ThemePalette> Palettes;

        /// <summary>
        /// Order of the selectable appearances.
        /// </summary>
        internal static IReadOnlyList<int> SelectableThemeIds { get; } =
            Array.AsReadOnly(new[] { 12, 10, 11, 13, 4, 5, 6, 9 });

        static NoteThemeBrushes()
        {
            // The four classic palettes take their colors from the matching NoteTheme entries, and
            // the artwork palettes below use literal RGB values and a resource image.
            var palettes = new Dictionary<int, ThemePalette>
            {
                [10] = Classic(NoteTheme.All[10]),
                [11] = Classic(NoteTheme.All[11]),
                [12] = Classic(NoteTheme.All[12]),
                [13] = Classic(NoteTheme.All[13]),
            };
            palettes[4] = Artwork("远山", "distant-mountains", 0xF5F3EB, 0xEAECE3,
                new Inks(0x353A34, 0x52675C, 0x466554, 0xDDDFD4));
            palettes[5] = Artwork("海雾", "sea-mist", 0xEDF4F1, 0xE1EEEB,
                new Inks(0x263A3D, 0x4D6970, 0x426876, 0xD3E2E0));
            palettes[6] = Artwork("云鲸", "cloud-whale", 0xDFE3F0, 0xD4DBEC,
                new Inks(0x303850, 0x505F80, 0x4C5B88, 0xCCD3E4));
            // Only this palette passes cards, shade and logo. Its cards get their own base and
            // inks, its artwork is darkened by NightShade, and its logo gets explicit colors.
            palettes[9] = Artwork("暗夜", "night", 0x1B2435, 0x263449,
                new Inks(0xF5F8FD, 0xD7E2F4, 0xB7D3FC, 0x303D54, barTint: 0x0B1424, barRule: 0xA5BCD8),
                cards: (0x1D2738, new Inks(0xE9EEF7, 0xB9C9E1, 0xA8C7F5, 0x384961)),
                shade: NightShade(),
                logo: (0xFFF7E9, 0x51453D));
            Palettes = palettes;
        }

        /// <summary>
        /// Maps ids without a palette of their own to a local appearance.
        /// </summary>
        internal static int DisplayThemeId(int id) => Palettes.ContainsKey(id)
            ? id
            : id switch
            {
                1 => 11,
                2 => 12,
                3 or 7 => 13,
                8 => 4,
                _ => 10,
            };

        /// <summary>
        /// DisplayThemeId returns either an id that is already a key or one of 4, 10, 11, 12 and
        /// 13, all of which are keys, so this lookup never misses. For example, id 3 displays as 13
        /// and an unknown id such as 99 displays as 10.
        /// </summary>
        private static ThemePalette Palette(NoteTheme theme) => Palettes[DisplayThemeId(theme.Id)];

        internal static Brush Body(NoteTheme theme) => Palette(theme).Body;
        internal static Brush Chrome(NoteTheme theme) => Palette(theme).Chrome;
        internal static Brush EdgeChrome(NoteTheme theme) => Palette(theme).EdgeChrome;
        internal static Brush Surface(NoteTheme theme) => Palette(theme).Surface;
        internal static Brush SelectedBody(NoteTheme theme) => Palette(theme).Selected;
        internal static Brush Text(NoteTheme theme) => Palette(theme).Text;
        internal static Brush ChromeText(NoteTheme theme) => Palette(theme).ChromeText;
        internal static Brush Icon(NoteTheme theme) => Palette(theme).Icon;
        internal static Brush Accent(NoteTheme theme) => Palette(theme).Accent;
        internal static Brush Divider(NoteTheme theme) => Palette(theme).Divider;
        internal static string Name(NoteTheme theme) => Palette(theme).Name;
        internal static bool HasArtwork(NoteTheme theme) => Palette(theme).Body is ImageBrush;
        /// <summary>
        /// GetBrightness is HSL lightness from 0 to 1, so a base color below the midpoint counts as
        /// dark.
        /// </summary>
        internal static bool IsDark(NoteTheme theme) => Palette(theme).BaseColor.GetBrightness() < 0.5f;
        internal static (Brush Wool, Brush Outline) LogoColors(NoteTheme theme) => Palette(theme).LogoColors;
        internal static (System.Drawing.Color Paper, Brush Ink, Brush Icon, Brush Accent, Brush Border) CardColors(NoteTheme theme) => Palette(theme).CardColors;
        internal static (Brush Top, Brush Bottom, Brush TopRule, Brush BottomRule) NoteBars(NoteTheme theme) => Palette(theme).NoteBars;
        internal static (Brush Hover, Brush Pressed, Brush Focus, Brush Disabled) ToolStates(NoteTheme theme) => Palette(theme).ToolStates;

        private static ThemePalette Classic(NoteTheme theme)
        {
            // The hover color serves as the accent ink, and a 10% blend of it into the body
            // becomes the selected fill.
            int hover = theme.IconHover.ToArgb();
            Color body = Rgb(theme.Body.ToArgb());
            Brush surface = Solid(body);
            Brush card = Solid(Rgb(theme.Chrome.ToArgb()));
            Brush rule = Solid(Rgb(theme.Divider.ToArgb(), 152));
            Inks inks = new Inks(theme.Text.ToArgb(), theme.Icon.ToArgb(), hover, theme.Divider.ToArgb());
            // The plain body color is passed as the body brush, and a 32% blend toward white is
            // passed as the surface. The explicit bars use the chrome fill on top, the body fill
            // at the bottom and the divider at alpha 152 for both rules.
            return new ThemePalette(theme.Name, body, inks, surface, card,
                Solid(Mix(body, Colors.White, 0.32)), Solid(Mix(body, Rgb(hover), 0.1)),
                null, null, (card, surface, rule, rule), Solid(Rgb(theme.ChromeText.ToArgb())));
        }

        private static ThemePalette Artwork(string name, string file, int baseColor, int chrome, Inks inks,
            (int Body, Inks Inks)? cards = null, Brush shade = null, (int Top, int Body)? logo = null)
        {
            BitmapImage source = new BitmapImage();
            source.BeginInit();
            // OnLoad decodes the whole image at EndInit, which lets the bitmap be frozen right
            // away.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri($"pack://application:,,,/VelleTix.WpfPreview;component/Resources/ThemeArt/{file}.jpg");
            source.EndInit();
            source.Freeze();
            Rect artwork = new Rect(0, 0, source.PixelWidth, source.PixelHeight);
            ImageSource artworkSource = source;
            if (shade != null)
            {
                // The shade covers the full pixel rectangle of the image, and the combined drawing
                // replaces the plain image in both brushes below.
                var combined = new DrawingImage(
                    new DrawingGroup { Children = { new ImageDrawing(source, artwork), new GeometryDrawing(shade, null, new RectangleGeometry(artwork)) } });
                combined.Freeze();
                artworkSource = combined;
            }

            // UniformToFill crops rather than letterboxes, and bottom alignment keeps the lower
            // edge of the artwork in view when it is cropped vertically.
            var body = new ImageBrush(artworkSource)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentY = AlignmentY.Bottom,
            };
            body.Freeze();
            // This artwork brush with the accent laid over it at alpha 22 is passed as the
            // selected fill.
            var surface = new DrawingBrush(
                new DrawingGroup { Children = { new ImageDrawing(artworkSource, artwork), new GeometryDrawing(Solid(Rgb(inks.Accent, 22)), null, new RectangleGeometry(artwork)) } })
            {
                Stretch = Stretch.UniformToFill,
                AlignmentY = AlignmentY.Bottom,
            };
            surface.Freeze();
            // Without a separate card base, the surface is the base color blended 32% toward
            // white. For a red channel of 100 that gives 100 + 155 × 0.32 = 149.6, which is
            // truncated to 149.
            Color card = cards.HasValue ? Rgb(cards.Value.Body) : Mix(Rgb(baseColor), Colors.White, 0.32);
            return new ThemePalette(name, Rgb(baseColor), inks, body, Solid(Rgb(chrome)), Solid(card), surface,
                cards, logo);
        }

        /// <summary>
        /// A black vertical gradient whose alpha rises from 0 at the top to 118 at 70% of the
        /// height, then falls to 16 at the bottom, so the lower middle of the artwork is darkened
        /// most.
        /// </summary>
        private static Brush NightShade()
        {
            var shade = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(Rgb(0, 0), 0.00),
                    new GradientStop(Rgb(0, 20), 0.25),
                    new GradientStop(Rgb(0, 50), 0.45),
                    new GradientStop(Rgb(0, 89), 0.60),
                    new GradientStop(Rgb(0, 118), 0.70),
                    new GradientStop(Rgb(0, 107), 0.78),
                    new GradientStop(Rgb(0, 43), 0.90),
                    new GradientStop(Rgb(0, 16), 1.00),
                },
            };
            shade.Freeze();
            return shade;
        }

        /// <summary>
        /// Bar tint at 8% opacity fading to zero.
        /// </summary>
        private static Brush ArtworkBar(int tint, bool top)
        {
            // Alpha runs from 19 at the outer edge to 0 toward the body, so top bars fade
            // downwards and bottom bars fade upwards.
            var bar = new LinearGradientBrush(Rgb(tint, 19), Rgb(tint, 0),
                new Point(0, top ? 0 : 1), new Point(0, top ? 1 : 0));
            bar.Freeze();
            return bar;
        }

        private static Color Rgb(int hex) => Rgb(hex, 255);

        /// <summary>
        /// Reads the low three bytes as red, green and blue. The byte casts drop higher bits, so an
        /// alpha byte in an ARGB value is ignored and replaced by alpha.
        /// </summary>
        private static Color Rgb(int hex, byte alpha) =>
            Color.FromArgb(alpha, (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

        /// <summary>
        /// A linear blend in which weight 0 keeps first and 1 gives second. The result is always
        /// opaque, and fractions are truncated by the byte cast.
        /// </summary>
        private static Color Mix(Color first, Color second, double weight) =>
            Color.FromRgb((byte)(first.R + (second.R - first.R) * weight),
                (byte)(first.G + (second.G - first.G) * weight),
                (byte)(first.B + (second.B - first.B) * weight));

        private static Brush Solid(Color color)
        {
            // Every brush this class builds is frozen, so palettes cannot change after
            // construction.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>RGB ink colors for one appearance.</summary>
        private readonly struct Inks
        {
            internal readonly int Text, Icon, Accent, Divider, BarTint, BarRule;

            internal Inks(int text, int icon, int accent, int divider, int? barTint = null, int? barRule = null)
            {
                Text = text;
                Icon = icon;
                Accent = accent;
                Divider = divider;
                // Only the night palette passes its own bar colors, so every other palette tints
                // and rules its bars with the accent.
                BarTint = barTint ?? accent;
                BarRule = barRule ?? accent;
            }
        }

        private sealed class ThemePalette
        {
            internal ThemePalette(string name, Color baseColor, Inks inks, Brush body, Brush chrome,
                Brush surface, Brush selected, (int Body, Inks Inks)? cards = null,
                (int Top, int Body)? logo = null, (Brush Top, Brush Bottom, Brush TopRule, Brush BottomRule)? bars = null,
                Brush chromeText = null)
            {
                Name = name;
                // Kept as a System.Drawing.Color so IsDark can call GetBrightness and CardColors
                // can expose a drawing color.
                BaseColor = System.Drawing.Color.FromArgb(baseColor.R, baseColor.G, baseColor.B);
                Text = Solid(Rgb(inks.Text));
                ChromeText = chromeText ?? Text;
                Icon = Solid(Rgb(inks.Icon));
                Accent = Solid(Rgb(inks.Accent));
                Divider = Solid(Rgb(inks.Divider));
                Body = body;
                Chrome = chrome;
                // Palettes with separate card colors edge with the plain base color, and the rest
                // reuse chrome.
                EdgeChrome = cards.HasValue ? Solid(baseColor) : chrome;
                Surface = surface;
                Selected = selected;
                LogoColors = logo.HasValue
                    ? (Solid(Rgb(logo.Value.Top)), Solid(Rgb(logo.Value.Body)))
                    : (Solid(baseColor), Text);
                if (cards.HasValue)
                {
                    Color cardBase = Rgb(cards.Value.Body);
                    Inks cardInks = cards.Value.Inks;
                    CardColors = (System.Drawing.Color.FromArgb(cardBase.R, cardBase.G, cardBase.B),
                        Solid(Rgb(cardInks.Text)), Solid(Rgb(cardInks.Icon)), Solid(Rgb(cardInks.Accent)), Solid(Rgb(cardInks.Divider)));
                }
                else
                {
                    CardColors = (BaseColor, Text, Icon, Accent, Divider);
                }
                bool artwork = body is ImageBrush;
                // Artwork bodies get a slightly fainter rule, alpha 0x1D against 0x23, and both
                // rules share one brush.
                Brush bodyRule = Solid(Rgb(inks.BarRule, artwork ? (byte)0x1D : (byte)0x23));
                // Classic palettes pass their own bars, so only artwork palettes reach the
                // computed value, which takes the gradient branch.
                NoteBars = bars ?? (artwork
                    ? (ArtworkBar(inks.BarTint, true), ArtworkBar(inks.BarTint, false), bodyRule, bodyRule)
                    : (Solid(Rgb(inks.BarTint, 0x17)), Solid(Rgb(inks.BarTint, 0x12)), bodyRule, bodyRule));
                // Hover, pressed and focus use the accent at rising alpha, and disabled uses the
                // icon ink. Tuple elements match by position, so Enabled and Active here surface
                // as Hover and Focus through ToolStates.
                ToolStates = (Solid(Rgb(inks.Accent, 0x11)), Solid(Rgb(inks.Accent, 0x24)),
                    Solid(Rgb(inks.Accent, 0x99)), Solid(Rgb(inks.Icon, 0x9B)));
            }

            internal string Name { get; }
            internal System.Drawing.Color BaseColor { get; }
            internal Brush Text { get; }
            internal Brush ChromeText { get; }
            internal Brush Icon { get; }
            internal Brush Accent { get; }
            internal Brush Divider { get; }
            internal Brush Body { get; }
            internal Brush Chrome { get; }
            internal Brush EdgeChrome { get; }
            internal Brush Surface { get; }
            internal Brush Selected { get; }
            internal (Brush Top, Brush Bottom) LogoColors { get; }
            internal (System.Drawing.Color Body, Brush Text, Brush Icon, Brush Accent, Brush Divider) CardColors { get; }
            internal (Brush Top, Brush Bottom, Brush TopRule, Brush BottomRule) NoteBars { get; }
            internal (Brush Enabled, Brush Pressed, Brush Active, Brush Disabled) ToolStates { get; }
        }
    }
}
