/*
 * Stores pinned screenshots in one of two places. On disk they are PNG files in a
 * screenshot-history folder under the data root; in incognito mode they are in-memory bitmaps
 * keyed by the same ids. Ids start with a zero-padded UTC tick count, so List's ordinal descending
 * order puts the newest first. Both stores walk that order to prune: memory past 20 images or 128
 * MiB of raw pixels, disk past 50 files or 256 MiB. Ids are checked to be bare file names before
 * use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace VelleTix.utils
{
    /// <summary>保存活动贴图，便签只在便签文件中保存轻量引用。</summary>
    internal static class ScreenshotArchive
    {
        /// <summary>
        /// Incognito bitmaps are owned here. Replaced or evicted entries are disposed, and Load
        /// hands out copies.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> temporary = new Dictionary<string, Bitmap>();

        private static string Folder => Path.Combine(Storage.Root, "screenshot-history");

        internal static string NewId()
        {
            // D19 pads ticks to the 19 digits of long.MaxValue, so string order matches time
            // order. The GUID keeps ids made in the same tick distinct.
            return DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N") + ".png";
        }

        internal static string[] List(bool incognito)
        {
            if (incognito) return temporary.Keys.OrderByDescending(key => key, StringComparer.Ordinal).ToArray();
            if (!Directory.Exists(Folder)) return new string[0];
            return Directory.GetFiles(Folder, "*.png").Select(Path.GetFileName)
                .OrderByDescending(key => key, StringComparer.Ordinal).ToArray();
        }

        internal static string Save(Image image, bool incognito, string id = null)
        {
            if (image == null) return id;
            if (id == null) id = NewId();
            // Rejecting ids that are not a bare file name keeps values such as ..\x from resolving
            // outside the folder.
            if (Path.GetFileName(id) != id) throw new InvalidDataException("无效的贴图记录。");
            if (incognito)
            {
                // A copy is stored, so the caller may dispose its own image afterwards.
                Bitmap copy = new Bitmap(image);
                Bitmap existing;
                if (temporary.TryGetValue(id, out existing)) existing.Dispose();
                temporary[id] = copy;
                long total = 0;
                int count = 0;
                // List returns an array rather than the live key collection, so removing entries
                // inside this loop is allowed.
                foreach (string key in List(true))
                {
                    count++;
                    Bitmap item = temporary[key];
                    total += (long)item.Width * item.Height * 4;
                    // Sizes are summed at four bytes per pixel, newest first. Once the total
                    // passes 128 MiB or the count passes 20, every later entry is evicted except
                    // the id just saved. For example, after 25 saves of a new small image, the
                    // newest 20 remain.
                    if (key != id && (total > 128L * 1024 * 1024 || count > 20))
                    {
                        temporary.Remove(key);
                        item.Dispose();
                    }
                }
            }
            else
            {
                WriteFile(id, temp => image.Save(temp, ImageFormat.Png));
            }
            return id;
        }

        internal static void SavePng(string id, Action<Stream> encode)
        {
            if (string.IsNullOrEmpty(id) || Path.GetFileName(id) != id)
                throw new InvalidDataException("无效的贴图记录。");
            WriteFile(id, temporaryPath =>
            {
                using (FileStream output = File.Create(temporaryPath))
                    encode(output);
            });
        }

        private static void WriteFile(string id, Action<string> write)
        {
            Storage.Write(Path.Combine(Folder, id), write);

            long total = 0;
            int count = 0;
            foreach (string key in List(false))
            {
                string path = Path.Combine(Folder, key);
                total += new FileInfo(path).Length;
                // The total keeps growing after deletions, so once past 256 MiB every older file
                // goes. The newest file is never dropped for size, though the 51st and later
                // always are.
                if (++count > 50 || (count > 1 && total > 256L * 1024 * 1024))
                {
                    File.Delete(path);
                    // A .bak file beside a pruned image is removed with it.
                    if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                }
            }
        }

        internal static void Delete(string id, bool incognito)
        {
            if (string.IsNullOrEmpty(id) || Path.GetFileName(id) != id)
                throw new InvalidDataException("无效的贴图记录。");
            if (incognito)
            {
                Bitmap image;
                if (temporary.TryGetValue(id, out image)) { temporary.Remove(id); image.Dispose(); }
                return;
            }
            string path = Path.Combine(Folder, id);
            // File.Delete does not throw for a missing file, so both the backup and the main file
            // are deleted unconditionally.
            File.Delete(path + ".bak");
            File.Delete(path);
        }

        internal static Bitmap Load(string id, bool incognito)
        {
            if (Path.GetFileName(id) != id) throw new InvalidDataException("无效的贴图记录。");
            if (incognito)
            {
                Bitmap image;
                return temporary.TryGetValue(id, out image) ? new Bitmap(image) : null;
            }
            // Tries the main file, then its .bak copy. A missing or unreadable file falls through
            // to the next, and null means neither loaded.
            foreach (string suffix in new string[] { "", ".bak" })
            {
                try
                {
                    // Copying into a new Bitmap lets the using release the file lock that
                    // Image.FromFile holds.
                    using (Image image = Image.FromFile(Path.Combine(Folder, id) + suffix))
                        return new Bitmap(image);
                }
                catch (Exception error) when (error is IOException || error is ArgumentException ||
                    error is OutOfMemoryException) { }
            }
            return null;
        }
    }
}
