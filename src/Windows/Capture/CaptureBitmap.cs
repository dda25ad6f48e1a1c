namespace VelleTix.Windows.Capture;

using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

/// <summary>
/// Conversions between WPF and System.Drawing bitmaps (through lossless PNG), and image files.
/// </summary>
internal static class CaptureBitmap
{
    internal static Bitmap ToDrawing(BitmapSource source)
    {
        var stream = new MemoryStream();
        Write(stream, source, false);
        stream.Position = 0;
        // Bitmap keeps reading its stream, so the copy below detaches it.
        using var loaded = new Bitmap(stream);
        return new Bitmap(loaded);
    }

    internal static BitmapSource FromDrawing(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    internal static void Write(Stream stream, BitmapSource source, bool jpeg)
    {
        BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(stream);
    }
}
