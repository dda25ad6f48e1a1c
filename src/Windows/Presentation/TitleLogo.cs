/*
 * Shows an embedded multi-size icon, picking the frame that matches its measured pixel size and
 * recolouring it for the current theme. Measurement and DPI changes select a frame through
 * UpdateFrame. Tint or monochrome changes go through UpdateSource, which shows either the raw
 * frame or a recoloured copy from CreateFrame. Those copies are cached in a static dictionary
 * shared by all instances. The two tints follow theme resources set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelleTix.Windows.Presentation
{
    internal sealed class TitleLogo : Image
    {
        public static readonly DependencyProperty WoolTintProperty = DependencyProperty.Register(
            nameof(WoolTint), typeof(Brush), typeof(TitleLogo),
            new PropertyMetadata(null, ThemeChanged));

        public static readonly DependencyProperty OutlineTintProperty = DependencyProperty.Register(
            nameof(OutlineTint), typeof(Brush), typeof(TitleLogo),
            new PropertyMetadata(null, ThemeChanged));

        public static readonly DependencyProperty IsMonochromeProperty = DependencyProperty.Register(
            nameof(IsMonochrome), typeof(bool), typeof(TitleLogo),
            new PropertyMetadata(false, ThemeChanged));

        /// <summary>
        /// Icon frames sorted by ascending pixel width; the first-match search in UpdateFrame
        /// relies on that order.
        /// </summary>
        private static readonly BitmapFrame[] Frames = LoadFrames();
        /// <summary>
        /// Recoloured bitmaps keyed by frame, monochrome flag and the two tint colours; entries are
        /// never removed, so each distinct combination is built only once.
        /// </summary>
        private static readonly Dictionary<(BitmapFrame Frame, bool Monochrome, Color? Wool, Color? Ink),
            BitmapSource> StyledFrames = new();

        private BitmapFrame frame;

        public bool IsMonochrome
        {
            get => (bool)GetValue(IsMonochromeProperty);
            set => SetValue(IsMonochromeProperty, value);
        }

        public Brush WoolTint
        {
            get => (Brush)GetValue(WoolTintProperty);
            set => SetValue(WoolTintProperty, value);
        }

        public Brush OutlineTint
        {
            get => (Brush)GetValue(OutlineTintProperty);
            set => SetValue(OutlineTintProperty, value);
        }

        public TitleLogo()
        {
            SnapsToDevicePixels = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            this.SetResourceReference(WoolTintProperty, "CardTheme.LogoWool");
            this.SetResourceReference(OutlineTintProperty, "CardTheme.LogoOutline");
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The frame is picked before base measurement because the Image sizes itself from its
            // Source.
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
            // The larger side in device pixels decides the frame. For example, 20 by 20 at 150%
            // DPI needs 30 pixels, so the first frame at least 30 pixels wide is used, or the
            // largest frame if none is that wide.
            double pixels = Math.Max(size.Width * dpi.DpiScaleX, size.Height * dpi.DpiScaleY);
            // Zero or unbounded constraints leave the current frame in place.
            if (pixels <= 0 || double.IsInfinity(pixels))
            {
                return;
            }
            var nextFrame = Array.Find(Frames, candidate => candidate.PixelWidth >= pixels)
                ?? Frames[Frames.Length - 1];
            if (ReferenceEquals(frame, nextFrame))
            {
                return;
            }
            frame = nextFrame;
            UpdateSource();
        }

        private static void ThemeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((TitleLogo)sender).UpdateSource();
        }

        private void UpdateSource()
        {
            // Tint callbacks fired by the constructor's resource references arrive before any
            // measure, when no frame has been chosen yet.
            if (frame is null)
            {
                return;
            }
            bool monochrome = IsMonochrome;
            Color? wool = monochrome ? null : (WoolTint as SolidColorBrush)?.Color;
            Color? ink = monochrome ? null : (OutlineTint as SolidColorBrush)?.Color;
            // Without monochrome, and with neither tint a solid colour brush, the unmodified frame
            // is shown; if only one tint is solid, only that kind of pixel is recoloured.
            if (!monochrome && wool is null && ink is null)
            {
                if (!ReferenceEquals(Source, frame))
                {
                    Source = frame;
                }
                return;
            }
            var key = (frame, monochrome, wool, ink);
            if (!StyledFrames.TryGetValue(key, out var styledFrame))
            {
                styledFrame = CreateFrame(frame, monochrome, wool, ink);
                StyledFrames.Add(key, styledFrame);
            }
            if (!ReferenceEquals(Source, styledFrame))
            {
                Source = styledFrame;
            }
        }

        private static BitmapSource CreateFrame(
            BitmapFrame source, bool monochrome, Color? wool, Color? ink)
        {
            // Converting to Bgra32 fixes each pixel's byte order as blue, green, red, alpha, with
            // a stride of width times 4.
            var bitmap = new FormatConvertedBitmap(
                source, PixelFormats.Bgra32, null, 0);
            int stride = bitmap.PixelWidth * 4;
            byte[] pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            for (int index = 0; index < pixels.Length; index += 4)
            {
                if (monochrome)
                {
                    // The weights sum to 10000 and adding 5000 rounds to nearest, so white stays
                    // 255. Alpha is left unchanged, and this runs before the transparency check,
                    // so transparent pixels are grayed too.
                    byte gray = (byte)((722 * pixels[index] + 7152 * pixels[index + 1]
                        + 2126 * pixels[index + 2] + 5000) / 10000);
                    pixels[index] = gray;
                    pixels[index + 1] = gray;
                    pixels[index + 2] = gray;
                    continue;
                }
                if (pixels[index + 3] == 0)
                {
                    continue;
                }
                byte minimum = Math.Min(pixels[index],
                    Math.Min(pixels[index + 1], pixels[index + 2]));
                byte maximum = Math.Max(pixels[index],
                    Math.Max(pixels[index + 1], pixels[index + 2]));
                int saturation = maximum - minimum;
                // Light, nearly neutral pixels take the wool tint with a weight falling from 0.5
                // at zero spread to 0 at a spread of 25. For example, channels 230, 220, 210 give
                // spread 20 and weight 0.1. Dark pixels, with every channel under 120, take 28% of
                // the outline tint.
                if (wool is not null && minimum >= 205 && saturation < 25)
                {
                    Blend(pixels, index, wool.Value,
                        0.5 * (1 - saturation / 25.0));
                }
                else if (ink is not null && maximum < 120)
                {
                    Blend(pixels, index, ink.Value, 0.28);
                }
            }
            var result = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight,
                bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            // Frozen so the cached bitmap can be shared between instances.
            result.Freeze();
            return result;
        }

        private static void Blend(byte[] pixels, int index, Color color, double weight)
        {
            // Linear interpolation per channel, then rounded, e.g. going from 200 toward 100 at
            // weight 0.5 gives 150.
            byte Mix(byte from, byte to) => (byte)Math.Round(from + (to - from) * weight);
            pixels[index] = Mix(pixels[index], color.B);
            pixels[index + 1] = Mix(pixels[index + 1], color.G);
            pixels[index + 2] = Mix(pixels[index + 2], color.R);
        }

        private static BitmapFrame[] LoadFrames()
        {
            string assemblyName = typeof(TitleLogo).Assembly.GetName().Name;
            var decoder = new IconBitmapDecoder(
                new Uri("pack://application:,,,/" + assemblyName + ";component/Sheep.ico"),
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // OnLoad decodes the pixels immediately, and sorting by width prepares the frames for
            // the smallest-sufficient search.
            return decoder.Frames.OrderBy(frame => frame.PixelWidth).ToArray();
        }
    }
}
