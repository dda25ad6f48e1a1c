/*
 * Keeps a newest-first screenshot history, either as PNG files under Storage.Root or, in incognito
 * mode, as Bitmaps in a static dictionary that lasts for the process. Every id must be a bare file
 * name, and each save prunes older entries by count and total size. The dictionary owns its
 * Bitmaps, so Load returns copies that the caller must dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace VelleTix.utils {
    /// <summary>Screenshot history kept as PNG files, or in memory while incognito.</summary>
    internal static class ScreenshotArchive {
        private static readonly Dictionary<string, Bitmap> temporary = new Dictionary<string, Bitmap>();
        private static string Folder { get { return Path.Combine(Storage.Root, "screenshot-history"); } }

        internal static string NewId() {
            // Padding the UTC ticks to 19 digits makes ordinal descending order match newest
            // first. The GUID keeps ids unique within a single tick.
            return DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N") + ".png";
        }
        internal static string[] List(bool incognito) {
            if (incognito) return temporary.Keys.OrderByDescending(k => k, StringComparer.Ordinal).ToArray();
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.png").Select(Path.GetFileName).OrderByDescending(k => k, StringComparer.Ordinal).ToArray() : new string[0];
        }

        internal static string Save(Image image, bool incognito, string id = null) {
            if (image == null) { return id; }
            if (id == null) { id = NewId(); }
            // An id containing any path part is rejected, so writes stay inside the history
            // folder.
            if (Path.GetFileName(id) != id) { throw new InvalidDataException("无效的贴图记录。"); }
            if (incognito) {
                Bitmap copy = new Bitmap(image);
                Bitmap previous;
                if (temporary.TryGetValue(id, out previous)) { previous.Dispose(); }
                temporary[id] = copy;
                long bytes = 0; int count = 0;
                // Walks newest first, counting 4 bytes per pixel. Entries past the 20th, or after
                // the total passes 128 MiB, are disposed and removed, except the one just saved.
                foreach (string key in List(true)) {
                    count++; Bitmap item = temporary[key]; bytes += (long)item.Width * item.Height * 4;
                    if (key != id && (bytes > 128L * 1024 * 1024 || count > 20)) { temporary.Remove(key); item.Dispose(); }
                }
            } else WriteFile(id, temporary => image.Save(temporary, ImageFormat.Png));
            return id;
        }

        internal static void SavePng(string id, Action<Stream> encode) {
            if (string.IsNullOrEmpty(id) || Path.GetFileName(id) != id) { throw new InvalidDataException("无效的贴图记录。"); }
            WriteFile(id, temporaryPath => {
                using (FileStream stream = File.Create(temporaryPath)) encode(stream);
            });
        }
        private static void WriteFile(string id, Action<string> write) {
            Storage.Write(Path.Combine(Folder, id), write, true);
            long totalBytes = 0; int count = 0;
            foreach (string key in List(false)) {
                string path = Path.Combine(Folder, key);
                totalBytes += new FileInfo(path).Length;
                // Keeps at most 50 files. The 256 MiB cap never removes the newest file, so one
                // oversized screenshot survives. Deleting a file also deletes its .bak copy.
                if (++count > 50 || (count > 1 && totalBytes > 256L * 1024 * 1024)) { File.Delete(path); if (File.Exists(path + ".bak")) { File.Delete(path + ".bak"); } }
            }
        }

        internal static void Delete(string id, bool incognito) {
            if (string.IsNullOrEmpty(id) || Path.GetFileName(id) != id) { throw new InvalidDataException("无效的贴图记录。"); }
            if (incognito) {
                Bitmap image;
                if (temporary.TryGetValue(id, out image)) { temporary.Remove(id); image.Dispose(); }
                return;
            }
            string path = Path.Combine(Folder, id);
            File.Delete(path + ".bak"); File.Delete(path);
        }

        internal static Bitmap Load(string id, bool incognito) {
            if (Path.GetFileName(id) != id) { throw new InvalidDataException("无效的贴图记录。"); }
            if (incognito) {
                Bitmap image;
                return temporary.TryGetValue(id, out image) ? new Bitmap(image) : null;
            }
            // Tries the main file, then its .bak copy. Missing or unreadable files give null
            // instead of throwing.
            foreach (string suffix in new[] { "", ".bak" }) try {
                using (Image image = Image.FromFile(Path.Combine(Folder, id) + suffix)) return new Bitmap(image);
            } catch (Exception error) when (error is IOException || error is ArgumentException || error is OutOfMemoryException) {}
            return null;
        }
    }
}
