/*
 * A fixed table of fourteen palettes. Each gives the colours for a note's body, title area,
 * divider, text and icons. Current turns the config's stored index into a palette, falling back to
 * the first, and Save checks an index before storing it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>
    /// The note appearances by id (All[id].Id == id). The default theme for new notes is config
    /// key "theme".
    /// </summary>
    internal sealed class NoteTheme
    {
        /// <summary>
        /// Current and Save index this list by position, so each entry's id must equal its position
        /// in the list.
        /// </summary>
        internal static IReadOnlyList<NoteTheme> All { get; } = Array.AsReadOnly(new[]
        {
            new NoteTheme(0, "默认", 0xFFF7D1, 0xFFF0A8, 0x5C4A12, 0xE8D892, 0x3B3522, 0x8A7A3A, 0x5C4A12),
            new NoteTheme(1, "青绿", 0xE4F5E6, 0xCDEBD2, 0x2F5A36, 0xB9DCC0, 0x26352A, 0x4F7A58, 0x2F5A36),
            new NoteTheme(2, "粉红", 0xFCE7EF, 0xF8D2E0, 0x7A3550, 0xEBC0D0, 0x3D2830, 0x9A5A72, 0x7A3550),
            new NoteTheme(3, "淡紫", 0xEDE7F8, 0xDDD2F2, 0x4C3A78, 0xCFC3E8, 0x2F2A3D, 0x6C5C94, 0x4C3A78),
            new NoteTheme(4, "远山", 0xF5F3EB, 0xEAECE3, 0x353A34, 0xDDDFD4, 0x353A34, 0x52675C, 0x466554),
            new NoteTheme(5, "海雾", 0xEDF4F1, 0xE1EEEB, 0x263A3D, 0xD3E2E0, 0x263A3D, 0x4D6970, 0x426876),
            new NoteTheme(6, "云鲸", 0xDFE3F0, 0xD4DBEC, 0x303850, 0xCCD3E4, 0x303850, 0x505F80, 0x4C5B88),
            new NoteTheme(7, "素灰", 0xF1F1F1, 0xE2E2E2, 0x3A3A3A, 0xD2D2D2, 0x2B2B2B, 0x5E5E5E, 0x3A3A3A),
            new NoteTheme(8, "湖蓝", 0xE3F0FA, 0xCFE3F4, 0x24506E, 0xBCD6EC, 0x22313D, 0x4A7392, 0x24506E),
            new NoteTheme(9, "暗夜", 0x1B2435, 0x263449, 0xF5F8FD, 0x303D54, 0xF5F8FD, 0xD7E2F4, 0xB7D3FC),
            new NoteTheme(10, "经典黄", 0xFFF8C6, 0xFCEE9A, 0x5A4A0E, 0xE9DA86, 0x3A3316, 0x8C7B30, 0x5A4A0E),
            new NoteTheme(11, "经典绿", 0xDDF3DC, 0xC6E8C4, 0x2C5A2A, 0xB2D8AF, 0x243423, 0x4E7D4B, 0x2C5A2A),
            new NoteTheme(12, "经典粉", 0xFFE4EC, 0xFBCFDD, 0x7C3350, 0xEDBBCB, 0x3E2630, 0x9C5670, 0x7C3350),
            new NoteTheme(13, "经典紫", 0xEAE3FA, 0xDACEF4, 0x4A3880, 0xCABEEA, 0x2E283F, 0x6A5A9A, 0x4A3880),
        });

        internal int Id { get; }
        internal string Name { get; }
        internal Color Body { get; }
        internal Color Chrome { get; }
        internal Color ChromeText { get; }
        internal Color Divider { get; }
        internal Color Text { get; }
        internal Color Icon { get; }
        internal Color IconHover { get; }

        /// <summary>
        /// Each colour argument is 0xRRGGBB.
        /// </summary>
        private NoteTheme(int id, string name, int body, int chrome, int chromeText, int divider, int text, int icon, int iconHover)
        {
            Id = id;
            Name = name;
            // Color.FromArgb(int) would read alpha from the top byte, which is 0 in these values.
            // Wrapping it sets alpha to 255, so 0xFFF7D1 gives opaque R=FF, G=F7, B=D1.
            Body = Color.FromArgb(255, Color.FromArgb(body));
            Chrome = Color.FromArgb(255, Color.FromArgb(chrome));
            ChromeText = Color.FromArgb(255, Color.FromArgb(chromeText));
            Divider = Color.FromArgb(255, Color.FromArgb(divider));
            Text = Color.FromArgb(255, Color.FromArgb(text));
            Icon = Color.FromArgb(255, Color.FromArgb(icon));
            IconHover = Color.FromArgb(255, Color.FromArgb(iconHover));
        }

        /// <summary>
        /// The default theme; an unknown or unreadable id gives theme 0.
        /// </summary>
        internal static NoteTheme Current()
        {
            // NumberStyles.None accepts digits only, with no sign or spaces, so a parsed id is
            // never negative. "12" gives theme 12, while "-1", " 3", "99", or a missing value all
            // give theme 0.
            return int.TryParse(InitConfig.GetConfigValue("theme"), NumberStyles.None, CultureInfo.InvariantCulture, out int id) &&
                id < All.Count ? All[id] : All[0];
        }

        internal static void Save(int id)
        {
            // An out-of-range id throws rather than being clamped, so only ids Current can return
            // are stored.
            if (id < 0 || id >= All.Count) throw new ArgumentOutOfRangeException(nameof(id));
            InitConfig.SetConfigValue("theme", id.ToString(CultureInfo.InvariantCulture));
        }
    }
}
