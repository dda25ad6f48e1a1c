/*
 * Finds pictures in a RichTextBox by walking its native object list and pairing each object's
 * character index with on-screen bounds. It reads a picture's RTF by briefly selecting that single
 * character. Extract decodes the hex digits of the picture group into a Bitmap, and it first
 * searches for a raw bitmap when the RTF mentions a metafile. Zooming and ResizeTo rewrite only
 * the picwgoal and pichgoal values and mark the editor modified.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VelleTix.utils {
    /// <summary>Locates actual editor image objects and copies their pictures.</summary>
    internal static class NoteImages {
        private struct NativeObject {
            internal int Size;
            internal int Index;
            internal Guid ClassId;
            internal IntPtr Object;
            internal IntPtr Storage;
            internal IntPtr Site;
            internal int Width;
            internal int Height;
            internal uint Aspect;
            internal uint Flags;
            internal uint User;
        }
        internal struct PictureBoxInfo {
            internal int Index;
            internal Rectangle Bounds;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CountObjects(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ReadObject(IntPtr self, int index, ref NativeObject value, uint flags);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr OleInterface(IntPtr window, int message, IntPtr unused, out IntPtr result);
        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr window, IntPtr rectangle, IntPtr region, uint flags);

        internal static List<PictureBoxInfo> PictureBoxes(RichTextBox editor) {
            List<PictureBoxInfo> result = new List<PictureBoxInfo>();
            if (editor.IsDisposed || !editor.IsHandleCreated) { return result; }
            IntPtr oleObject;
            // Sends message 1084 to the editor window. Both the return value and the out pointer
            // must be non-zero before the pointer is used, and the finally block releases it.
            IntPtr message = OleInterface(editor.Handle, 1084, IntPtr.Zero, out oleObject);
            if (message == IntPtr.Zero || oleObject == IntPtr.Zero) return result;
            try {
                IntPtr vtable = Marshal.ReadIntPtr(oleObject);
                // Reads the fifth and seventh vtable entries as the count and read functions. Each
                // is called with the object pointer as its first argument.
                CountObjects count = (CountObjects)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtable, 4 * IntPtr.Size), typeof(CountObjects));
                ReadObject read = (ReadObject)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtable, 6 * IntPtr.Size), typeof(ReadObject));
                for (int total = count(oleObject), i = 0; i < total; i++) {
                    NativeObject item = new NativeObject { Size = Marshal.SizeOf(typeof(NativeObject)) };
                    if (read(oleObject, i, ref item, 0) != 0 || item.Width <= 0 || item.Height <= 0) continue;
                    Point location = editor.GetPositionFromCharIndex(item.Index);
                    // Converts 1/2540-inch units to pixels at the current zoom. At 96 DPI and zoom
                    // 1, a width of 2540 gives 96 pixels, and sizes never round below 1.
                    float scale = editor.DeviceDpi / 2540f * editor.ZoomFactor;
                    Size size = new Size(Math.Max(1, (int)Math.Round(item.Width * scale)), Math.Max(1, (int)Math.Round(item.Height * scale)));
                    result.Add(new PictureBoxInfo { Index = item.Index, Bounds = new Rectangle(location, size) });
                }
            } finally { Marshal.Release(oleObject); }
            return result;
        }

        /// <summary>
        /// Returns the character index of the first picture whose bounds contain the point and
        /// whose character still yields picture RTF, or -1 if there is none. Each check moves the
        /// selection temporarily.
        /// </summary>
        internal static int PictureAt(RichTextBox editor, Point point) {
            foreach (PictureBoxInfo item in PictureBoxes(editor))
                if (item.Bounds.Contains(point) && SelectedPicture(editor, item.Index) != null) { return item.Index; }
            return -1;
        }

        internal static bool CopySelection(RichTextBox editor) {
            if (editor.SelectionLength != 1 || SelectedPicture(editor, editor.SelectionStart) == null) { return false; }
            CopyPicture(editor, editor.SelectionStart);
            return true;
        }

        /// <summary>Copies the decoded picture to the clipboard without changing the saved note.</summary>
        private static void CopyPicture(RichTextBox editor, int index) {
            try {
                // The clipboard data outlives the process, and setting it is retried 5 times at 60
                // ms intervals. A null decode copies nothing and shows no message.
                using (Bitmap image = Extract(SelectedPicture(editor, index))) { if (image == null) return; DataObject data = new DataObject(); data.SetImage(image); Clipboard.SetDataObject(data, true, 5, 60); }
            } catch (Exception error) {
                Program.LogError(error); MessageBox.Show(editor.FindForm(), "图片暂时无法复制，请稍后重试。原图仍保存在便签中。", "复制图片", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        internal static string SelectedPicture(RichTextBox editor, int index) {
            if (index < 0 || index >= editor.TextLength) { return null; }
            int start = editor.SelectionStart, length = editor.SelectionLength;
            // Selecting the character is how its RTF is read. The previous selection is restored
            // in finally even if reading throws. An out-of-range index returns null without
            // touching the selection.
            try { editor.Select(index, 1); string rtf = editor.SelectedRtf; return rtf.Contains("\\pict") ? rtf : null; }
            finally { editor.Select(start, length); }
        }

        /// <summary>Extracts an image from RTF, including hex plus optional Metafile wrapper.</summary>
        internal static Bitmap Extract(string rtf) {
            if (string.IsNullOrEmpty(rtf)) return null;
            int start = rtf.IndexOf(@"\pict", StringComparison.Ordinal); if (start < 0) return null;
            // Walks forward from the last brace before \pict, tracking depth until it returns to
            // zero. A backslash skips the next character, so escaped braces are not counted. No
            // opening brace or an unbalanced group gives null.
            int open = rtf.LastIndexOf('{', start), depth = 0, close = -1;
            for (int i = open; i >= 0 && i < rtf.Length; i++) {
                if (rtf[i] == '\\') {
                    i++; continue;
                }
                if (rtf[i] == '{') { depth++; continue; }
                if (rtf[i] != '}') { continue; }
                depth--;
                if (depth == 0) {
                    close = i;
                    break;
                }
            }
            if (open < 0 || close < 0) return null;
            string block = rtf.Substring(open, close - open + 1);
            // Strips the blipuid group and then every control word with its optional number and
            // trailing space. This keeps letters and digits from words like \picw1234 from being
            // counted as hex data.
            block = Regex.Replace(block, @"\{\\\*\\blipuid[^}]*\}", "");
            block = Regex.Replace(block, @"\\[a-zA-Z]+-?\d* ?", "");
            int length = 0;
            foreach (char character in block) if (HexValue(character) >= 0) length++;
            // Requires an even count of at least 16 hex digits and at most 134217728, which caps
            // the decoded buffer at 67108864 bytes.
            if (length < 16 || length % 2 != 0 || length > 134217728) return null;
            byte[] bytes = new byte[length / 2];
            int high = -1, outputCount = 0;
            foreach (char character in block) {
                int value = HexValue(character);
                if (value < 0) continue;
                if (high < 0) high = value; else { bytes[outputCount++] = (byte)((high << 4) | value); high = -1; }
            }
            // The metafile test looks at the whole RTF, not just the block. If no usable bitmap is
            // found, the bytes fall through to GDI+ decoding.
            if (rtf.Contains(@"\wmetafile")) { Bitmap metafile = ExtractDib(bytes); if (metafile != null) return metafile; }
            using (MemoryStream stream = new MemoryStream(bytes))
            using (Image image = Image.FromStream(stream)) {
                // Images over 64,000,000 pixels throw. The returned Bitmap is a copy, so it does
                // not depend on the disposed stream.
                if ((long)image.Width * image.Height > 64000000L) throw new InvalidDataException("图片尺寸过大。");
                return new Bitmap(image);
            }
        }

        private static int HexValue(char c) {
            return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        }

        /// <summary>Finds the embedded bitmap in an old WMF wrapper and exposes it as BMP to GDI+.</summary>
        private static Bitmap ExtractDib(byte[] data) {
            // Tries every offset for a 40-byte bitmap info header with planes 1, positive width,
            // non-zero height, a standard bit depth, compression 0 or 3, and at most 256 colors.
            for (int i = 0; i + 40 <= data.Length; i++) {
                if (data[i] != 40 || BitConverter.ToInt32(data, i) != 40 || BitConverter.ToInt16(data, i + 12) != 1) continue;
                int width = BitConverter.ToInt32(data, i + 4), height = BitConverter.ToInt32(data, i + 8);
                int bits = BitConverter.ToUInt16(data, i + 14), compression = BitConverter.ToInt32(data, i + 16);
                if (width <= 0 || height == 0 || height == int.MinValue || (long)width * Math.Abs(height) > 64000000L) continue;
                if (bits != 1 && bits != 4 && bits != 8 && bits != 16 && bits != 24 && bits != 32) continue;
                if (compression != 0 && compression != 3) continue;
                uint colors = BitConverter.ToUInt32(data, i + 32); if (colors > 256) continue;
                // With 8 bits and colors 0 the palette has 256 entries, so pixels start at 40 +
                // 1024 = 1064. Above 8 bits, only the stated color count is used.
                int paletteCount = (int)(bits <= 8 ? (colors == 0 ? 1u << bits : colors) : colors);
                int pixelOffset = 40 + paletteCount * 4 + (compression == 3 ? 12 : 0);
                // Rows are padded to 4 bytes. Width 100 at 24 bits gives (2400 + 31) / 32 * 4 =
                // 300 bytes per row, so height 50 with no palette needs 40 + 15000 = 15040 bytes.
                long stride = ((long)width * bits + 31) / 32 * 4, required = pixelOffset + stride * Math.Abs(height);
                if (required > data.Length - i || required > 268435456) continue;
                using (MemoryStream dib = new MemoryStream()) {
                    using (BinaryWriter writer = new BinaryWriter(dib, Encoding.UTF8, true)) {
                        // Prepends the 14-byte BMP file header, so the file size and the pixel
                        // offset each grow by 14. The header, palette and pixels are then copied
                        // as they lie.
                        writer.Write((ushort)0x4d42); writer.Write((int)(required + 14)); writer.Write(0); writer.Write(pixelOffset + 14);
                        writer.Write(data, i, (int)required);
                    }
                    dib.Position = 0;
                    using (Image image = Image.FromStream(dib)) return new Bitmap(image);
                }
            }
            return null;
        }

        /// <summary>Changes the selected image object by 10% per wheel notch by adjusting only its logical size.</summary>
        internal static bool ZoomSelection(RichTextBox editor, int delta, out bool resized) {
            resized = false;
            if (editor.ReadOnly || editor.SelectionLength != 1 || delta == 0) return false;
            PictureBoxInfo box = PictureBoxes(editor).Find(item => item.Index == editor.SelectionStart);
            if (box.Bounds.IsEmpty) return false;
            // One 120-unit notch scales by 1.1 and -240 by about 0.826. More than eight notches in
            // either direction are capped.
            double scale = Math.Pow(1.1, Math.Max(-8, Math.Min(8, delta / 120.0)));
            double uiScale = editor.DeviceDpi / 96.0;
            // Keeps each side between 12 and 4096 logical pixels, scaled by DeviceDpi/96. The
            // upper cap is applied last, so it wins if the two conflict. A target equal to the
            // current size returns true but leaves resized false.
            scale = Math.Max(scale, Math.Max(12 * uiScale / box.Bounds.Width, 12 * uiScale / box.Bounds.Height));
            scale = Math.Min(scale, Math.Min(4096 * uiScale / box.Bounds.Width, 4096 * uiScale / box.Bounds.Height));
            Size target = new Size(Math.Max(1, (int)Math.Round(box.Bounds.Width * scale)), Math.Max(1, (int)Math.Round(box.Bounds.Height * scale)));
            if (target == box.Bounds.Size) return true;
            resized = ResizeTo(editor, box.Index, target);
            return resized;
        }
        /// <summary>Writes exact logical dimensions for the image at a known character position.</summary>
        internal static bool ResizeTo(RichTextBox editor, int index, Size pixels) {
            string rtf = SelectedPicture(editor, index); if (rtf == null || pixels.Width < 1 || pixels.Height < 1) return false;
            // At 96 DPI and zoom 1, one pixel is 15 twips, so 200 pixels becomes 3000. Results are
            // clamped to 120 through 100000 twips, and both goal words must already exist.
            double twipsPerPixel = 1440.0 / (editor.DeviceDpi * editor.ZoomFactor);
            int width = Math.Max(120, Math.Min(100000, (int)Math.Round(pixels.Width * twipsPerPixel)));
            int height = Math.Max(120, Math.Min(100000, (int)Math.Round(pixels.Height * twipsPerPixel)));
            if (!Regex.IsMatch(rtf, @"\\picwgoal\d+") || !Regex.IsMatch(rtf, @"\\pichgoal\d+")) return false;
            rtf = Regex.Replace(rtf, @"\\picwgoal\d+", @"\picwgoal" + width);
            rtf = Regex.Replace(rtf, @"\\pichgoal\d+", @"\pichgoal" + height);
            // Replacing the selected RTF swaps the picture in place. The picture is then
            // reselected and the editor flagged modified.
            editor.Select(index, 1); editor.SelectedRtf = rtf; editor.Select(index, 1); editor.Modified = true;
            return true;
        }
    }
}
