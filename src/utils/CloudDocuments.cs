/*
 * Converts sticky-note RTF to and from the JSON document exchanged with the cloud service. Export
 * loads a note file through a RichTextBox on its own STA thread and uploads each picture as PNG,
 * reusing ids cached in state.Images by hash. It then either gzips the whole RTF or, when the
 * server supports inline images, swaps each picture group for a {\*\kimimage guid} marker listed
 * in rtfImages. Import reverses this: it checks every marker against the references and
 * attachments, downloads the images under size and pixel budgets, and rebuilds each one as a
 * hex-encoded WMF picture group. Validation failures are raised as InvalidDataException, and
 * format-type parsing errors are wrapped into one by ReadDocumentData and Import.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    internal static class CloudDocuments
    {
        /// <summary>
        /// Limit in UTF-8 bytes for RTF that is packed for, or unpacked from, the wire. Restored
        /// RTF with inline pictures may grow to MaxRestoredRtf, and a single PNG is held to
        /// MaxImage.
        /// </summary>
        private const int MaxRtf = 32 * 1024 * 1024;
        private const int MaxRestoredRtf = 128 * 1024 * 1024;
        private const int MaxImage = 10 * 1024 * 1024;

        /// <summary>
        /// Maps a local theme id to the id sent in the document's themeId: 8 becomes 4, 9 and 10
        /// become 0, 11 to 13 become 1 to 3, and every other id passes through unchanged.
        /// </summary>
        internal static int WireThemeId(int themeId)
        {
            switch (themeId)
            {
                case 8:
                    return 4;
                case 9:
                    return 0;
                case 10:
                    return 0;
                case 11:
                    return 1;
                case 12:
                    return 2;
                case 13:
                    return 3;
                default:
                    return themeId;
            }
        }

        internal static string Pack(string rtf)
        {
            // Rejects non-RTF input, RTF over MaxRtf and embedded objects before any compression
            // work is done.
            Validate(rtf);
            using (var output = new MemoryStream())
            {
                // leaveOpen is true because the gzip stream must be disposed to write its trailer
                // before output.ToArray, while output itself must stay readable.
                using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(rtf);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                var packed = Convert.ToBase64String(output.ToArray());
                // The limit counts base64 characters, the same bound UnpackCore checks before
                // decoding, so anything Pack accepts can be unpacked again.
                if (packed.Length > 2 * 1024 * 1024)
                    throw new InvalidDataException("便签富文本超过云端限制；本机内容仍保留。");
                return packed;
            }
        }

        internal static string Unpack(string packed)
        {
            // Routes malformed base64 or UTF-8 through ReadDocumentData so callers see one
            // InvalidDataException type.
            return ReadDocumentData(() => UnpackCore(packed));
        }

        private static string UnpackCore(string packed)
        {
            // The encoded length is checked before FromBase64String, so oversized input is never
            // decoded into memory.
            if (packed == null || packed.Length > 2 * 1024 * 1024)
                throw new InvalidDataException("云端富文本过大。");
            using (var input = new MemoryStream(Convert.FromBase64String(packed)))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, so output never grows past MaxRtf however
                    // highly the data was compressed; a small payload that expands hugely fails
                    // here.
                    if (output.Length + read > MaxRtf)
                        throw new InvalidDataException("云端富文本过大。");
                    output.Write(buffer, 0, read);
                }
                // The strict decoder throws on invalid bytes instead of substituting characters;
                // its DecoderFallbackException is an ArgumentException, which Unpack turns into
                // the document-format error.
                var rtf = new UTF8Encoding(false, true).GetString(output.ToArray());
                Validate(rtf);
                return rtf;
            }
        }

        /// <summary>
        /// Exception types treated as malformed cloud data rather than as I/O or cancellation
        /// failures.
        /// </summary>
        private static bool IsDocumentFormatError(Exception error) =>
            error is FormatException || error is ArgumentException ||
            error is InvalidCastException || error is OverflowException;

        private static Exception InvalidDocument(Exception error) => new InvalidDataException("云端便签的内容或图片格式无效；本机内容仍保留。", error);

        /// <summary>
        /// Runs read and replaces any format-type exception with InvalidDataException, keeping the
        /// original as its inner exception; other exceptions pass through.
        /// </summary>
        private static T ReadDocumentData<T>(Func<T> read)
        {
            try { return read(); }
            catch (Exception error) when (IsDocumentFormatError(error)) { throw InvalidDocument(error); }
        }

        private static void Validate(string rtf, int limit = MaxRtf)
        {
            // Accepts only text starting with {\rtf, within limit UTF-8 bytes, and free of
            // \object, \objdata, \objclass, \filetbl and \bin. Each of those must be followed by a
            // non-letter or the end, so \bin12 is rejected while a longer word such as \binx is
            // not.
            if (rtf == null || !rtf.StartsWith("{\\rtf", StringComparison.Ordinal) ||
                Encoding.UTF8.GetByteCount(rtf) > limit ||
                Regex.IsMatch(rtf, @"\\(?:object|objdata|objclass|filetbl|bin)(?:[^a-zA-Z]|$)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("此便签包含不支持同步的嵌入对象，或超过安全还原限制；本机内容仍保留。");
        }

        /// <summary>
        /// Matches a marker group {\*\kimimage &lt;guid&gt;} whose GUID is lowercase D-format;
        /// group 1 captures the GUID.
        /// </summary>
        private static readonly Regex Marker = new Regex(
            @"\{\\\*\\kimimage ([0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12})\}",
            RegexOptions.Compiled);

        private static void ValidateTemplate(string rtf)
        {
            // Counts braces while skipping the character after each backslash, so \{ and \} are
            // not grouping. It fails on nesting deeper than 256, on a close with no open, or on
            // unclosed groups.
            var depth = 0;
            for (var i = 0; i < rtf.Length; i++)
            {
                if (rtf[i] == '\\') { i++; continue; }
                if (rtf[i] == '{' && ++depth > 256 || rtf[i] == '}' && --depth < 0)
                    throw new InvalidDataException("云端图片模板的分组无效。");
            }
            if (depth != 0) throw new InvalidDataException("云端图片模板的分组无效。");
        }

        /// <summary>
        /// Matches a whole string made only of the eight allowed picture size, scale and crop
        /// control words, each with an optional minus and 1 to 7 digits; the empty string matches
        /// too.
        /// </summary>
        private static readonly Regex Properties = new Regex(
            @"^(?:\\(?:picwgoal|pichgoal|picscalex|picscaley|piccropl|piccropr|piccropt|piccropb)-?\d{1,7})*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Extracts each allowed control word as group 1 and its signed numeric parameter as group
        /// 2, anywhere inside a picture group.
        /// </summary>
        private static readonly Regex Property = new Regex(
            @"\\(picwgoal|pichgoal|picscalex|picscaley|piccropl|piccropr|piccropt|piccropb)(-?\d+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Start and Length locate the picture group inside the source RTF, and Rtf is that exact
        /// substring.
        /// </summary>
        private sealed class Picture
        {
            internal int Start, Length;
            internal string Rtf;
        }

        /// <summary>
        /// Data gathered on the STA thread in Export: the control's RTF, its text with \n line
        /// breaks, the note's theme id, and the picture groups found in the RTF.
        /// </summary>
        private sealed class Source
        {
            internal string Rtf, Text;
            internal int Theme;
            internal List<Picture> Pictures;
        }

        private static List<Picture> PictureGroups(string rtf)
        {
            var groups = new List<Picture>();
            var search = 0;
            // Each hit of \pict is expanded to its whole enclosing group, taken from the nearest
            // preceding '{' to the brace that closes it.
            while ((search = rtf.IndexOf(@"\pict", search, StringComparison.Ordinal)) >= 0)
            {
                var next = search + 5;
                // A letter after \pict means a longer control word, so the scan moves on without
                // taking a group.
                if (next < rtf.Length && char.IsLetter(rtf[next])) { search = next; continue; }
                var start = rtf.LastIndexOf('{', search);
                var depth = 0;
                var end = -1;
                if (start < 0) throw new InvalidDataException("便签图片格式无效。");
                for (var i = start; i < rtf.Length; i++)
                {
                    // The backslash skip keeps escaped braces from changing depth.
                    if (rtf[i] == '\\') { i++; continue; }
                    if (rtf[i] == '{') depth++;
                    if (rtf[i] == '}') depth--;
                    if (rtf[i] == '}' && depth == 0) { end = i; break; }
                }
                if (end < 0) throw new InvalidDataException("便签图片格式无效。");
                groups.Add(new Picture { Start = start, Length = end - start + 1, Rtf = rtf.Substring(start, end - start + 1) });
                // Searching resumes after the group, so a \pict nested inside it is not reported
                // again. Groups therefore come out ascending and non-overlapping, which the
                // template building in Export relies on.
                search = end + 1;
                // The check follows the Add, so the 33rd group is the first to throw.
                if (groups.Count > 32) throw new InvalidDataException("一张便签最多同步 32 张图片；本机原图仍保留。");
            }
            return groups;
        }

        internal static IEnumerable<string> Pictures(string rtf)
        {
            return PictureGroups(rtf).Select(p => p.Rtf);
        }

        private static Task<T> OnSta<T>(Func<T> action, CancellationToken cancel)
        {
            // Continuations run asynchronously so awaiting code does not resume on the short-lived
            // STA thread that sets the result.
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                // Cancellation is checked only before and after action; a running action always
                // finishes first, and a request made during it turns the result into a
                // cancellation.
                try { cancel.ThrowIfCancellationRequested(); var value = action(); cancel.ThrowIfCancellationRequested(); result.TrySetResult(value); }
                catch (OperationCanceledException) { result.TrySetCanceled(); }
                catch (Exception error) { result.TrySetException(error); }
            })
            { IsBackground = true, Name = "VelleTix cloud pictures" };
            // RichTextBox and other Windows Forms controls need a single-threaded apartment, which
            // a thread-pool thread does not give.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return result.Task;
        }

        internal static Task<byte[]> NativeBytes(string rtf, CancellationToken cancel)
        {
            return OnSta(() =>
            {
                // Round-trips rtf through a RichTextBox and returns the control's own RichText
                // output as bytes.
                using (var box = new RichTextBox())
                using (var output = new MemoryStream())
                {
                    // Reading Handle creates the native control before Rtf is set, so loading and
                    // saving go through it.
                    var handle = box.Handle;
                    try { box.Rtf = rtf; }
                    catch (ArgumentException error) { throw InvalidDocument(error); }
                    box.SaveFile(output, RichTextBoxStreamType.RichText);
                    return output.ToArray();
                }
            }, cancel);
        }

        /// <summary>
        /// Collects the allowed size, scale and crop words of one picture into a compact string
        /// such as \picwgoal1500\pichgoal900. A repeated word throws, and the result must pass
        /// ValidateProperties.
        /// </summary>
        private static string PictureProperties(string picture)
        {
            var values = new Dictionary<string, string>();
            foreach (Match match in Property.Matches(picture))
            {
                if (values.ContainsKey(match.Groups[1].Value)) throw new InvalidDataException("便签图片的尺寸设置重复。");
                values.Add(match.Groups[1].Value, match.Groups[2].Value);
            }
            var properties = string.Concat(values.Select(v => "\\" + v.Key + v.Value));
            ValidateProperties(properties);
            return properties;
        }

        private static void ValidateProperties(string properties)
        {
            // Besides the overall shape and a length of 256 characters, each word may appear once
            // and its value must lie within ±1,000,000. Goal and scale values must also be
            // positive, so \picscalex0 is rejected while \piccropl0 or \piccropl-20 pass.
            if (properties == null || properties.Length > 256 || !Properties.IsMatch(properties))
                throw new InvalidDataException("云端图片的显示参数无效。");
            var keys = new HashSet<string>();
            foreach (Match match in Property.Matches(properties))
            {
                int value;
                if (!keys.Add(match.Groups[1].Value) ||
                    !int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out value) ||
                    value < -1000000 || value > 1000000 ||
                    (match.Groups[1].Value.EndsWith("goal", StringComparison.Ordinal) ||
                     match.Groups[1].Value.StartsWith("picscale", StringComparison.Ordinal)) && value <= 0)
                    throw new InvalidDataException("云端图片的显示参数无效。");
            }
        }

        /// <summary>
        /// Returns PNG bytes for one picture group: PNG data is decoded from its hex payload and
        /// uploaded unchanged; any other format is extracted and re-encoded as PNG.
        /// </summary>
        private static byte[] PngBytes(string picture)
        {
            if (picture.Contains(@"\pngblip"))
            {
                var bytes = ReadPicturePayload(picture);
                // The PNG is decoded only to check its dimensions; an unreadable image surfaces
                // from Image.FromStream as ArgumentException and is rethrown with a PNG-specific
                // message.
                try { using (var input = new MemoryStream(bytes)) using (var image = Image.FromStream(input)) CheckImage(image); }
                catch (ArgumentException error) { throw new InvalidDataException("便签中的 PNG 图片无法读取。", error); }
                return bytes;
            }
            using (var image = NoteImages.Extract(picture))
            using (var output = new MemoryStream())
            {
                // A null from Extract means the picture could not be read, and this is raised
                // before any size check.
                if (image == null) throw new InvalidDataException("便签图片无法读取；本机原图仍保留。");
                CheckImage(image);
                image.Save(output, ImageFormat.Png);
                // Re-encoded images are held to MaxImage after saving, since the PNG size is only
                // known then.
                if (output.Length > MaxImage)
                    throw new InvalidDataException("单张原图超过 10 MB，暂未同步；本机原图仍保留。");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Decodes the hex digits that sit directly inside the picture group into bytes, skipping
        /// control words and anything in nested groups.
        /// </summary>
        private static byte[] ReadPicturePayload(string picture)
        {
            using (var converted = new MemoryStream())
            {
                var skip = 0;
                var high = -1;
                for (var i = 0; i < picture.Length; i++)
                {
                    var c = picture[i];
                    if (c == '\\')
                    {
                        // A backslash as the last character ends the scan.
                        if (++i >= picture.Length) break;
                        // A backslash followed by a non-letter is a control symbol, and only that
                        // one character is skipped.
                        if (!char.IsLetter(picture[i])) continue;
                        while (i + 1 < picture.Length && char.IsLetter(picture[i + 1])) i++;
                        if (i + 1 < picture.Length && picture[i + 1] == '-') i++;
                        while (i + 1 < picture.Length && char.IsDigit(picture[i + 1])) i++;
                        continue;
                    }
                    // skip is the brace depth; at depth 1 the text belongs to the \pict group
                    // itself, so nested groups' contents are ignored.
                    if (c == '{') skip++;
                    else if (c == '}') skip--;
                    else if (skip == 1 && !char.IsWhiteSpace(c))
                    {
                        // Whitespace, including the space ending a control word, was skipped
                        // above, so any other non-hex character here is invalid.
                        if (!Uri.IsHexDigit(c)) throw new InvalidDataException("便签中的 PNG 图片数据无效。");
                        if (high < 0) high = Hex(c);
                        else { if (converted.Length >= MaxImage) throw new InvalidDataException("单张原图超过 10 MB，暂未同步；本机原图仍保留。"); converted.WriteByte((byte)(high << 4 | Hex(c))); high = -1; }
                    }
                }
                // Fails on unbalanced braces, an odd count of hex digits, or a payload under 8
                // bytes.
                if (skip != 0 || high >= 0 || converted.Length < 8)
                    throw new InvalidDataException("便签中的 PNG 图片数据不完整。");
                return converted.ToArray();
            }
        }

        /// <summary>
        /// Only called on characters already checked as hex. OR-ing with 32 folds ASCII uppercase
        /// to lowercase, so 'F' and 'f' both give 15.
        /// </summary>
        private static int Hex(char c) =>
            c <= '9' ? c - '0' : ((c | 32) - 'a') + 10;

        private static void CheckImage(Image image)
        {
            // Accepts images of at least 1×1 with at most 40,000,000 pixels; the product is taken
            // as long so large sides cannot overflow.
            if (image.Width < 1 || image.Height < 1 || (long)image.Width * image.Height > 40000000L)
                throw new InvalidDataException("便签原图超过 4000 万像素；本机原图仍保留。");
        }

        /// <summary>
        /// Wraps image losslessly as a metafile picture group holding its BMP data, then
        /// hex-encodes it. properties is appended unchanged after the picw and pich values.
        /// </summary>
        internal static string LosslessPicture(Image image, string properties)
        {
            // Sides are later written into 16-bit signed fields, whose largest value is 32767.
            if (image.Width > 32767 || image.Height > 32767)
                throw new InvalidDataException("图片单边超过 32767 像素，暂无法还原为桌面富文本；原图仍保留。");
            using (var bmp = new MemoryStream())
            using (var output = new MemoryStream())
            {
                image.Save(bmp, ImageFormat.Bmp);
                var dib = bmp.ToArray();
                // The BMP must start with "BM" and be at least 54 bytes long before its 14-byte
                // file header is stripped.
                if (dib.Length < 54 || dib[0] != 0x42 || dib[1] != 0x4d)
                    throw new InvalidDataException("图片无损转换失败。");
                var payload = dib.Length - 14;
                // The picture record's size is counted in 16-bit words: 14 words of fields before
                // the data plus the data rounded up. A 101-byte payload gives 14 + 51 = 65 words.
                var record = 14 + (payload + 1) / 2;
                using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
                {
                    writer.Write((ushort)1); writer.Write((ushort)9);
                    // The total size in words is the 23 words written before the picture record,
                    // plus that record, plus the 3-word final record; for the 65-word record above
                    // that is 91.
                    writer.Write((ushort)0x300); writer.Write(23 + record + 3);
                    writer.Write((ushort)0); writer.Write(record); writer.Write((ushort)0);
                    writer.Write(4); writer.Write((ushort)0x103);
                    writer.Write((ushort)8); writer.Write(5); writer.Write((ushort)0x20b);
                    writer.Write((short)0); writer.Write((short)0);
                    writer.Write(5); writer.Write((ushort)0x20c);
                    // Height and width, written as shorts, are why the 32767 limit applies.
                    writer.Write((short)image.Height); writer.Write((short)image.Width);
                    writer.Write(record); writer.Write((ushort)0xf43);
                    writer.Write(0x00cc0020); writer.Write((ushort)0);
                    writer.Write((short)image.Height); writer.Write((short)image.Width);
                    writer.Write((short)0); writer.Write((short)0);
                    writer.Write((short)image.Height); writer.Write((short)image.Width);
                    writer.Write((short)0); writer.Write((short)0);
                    var source = dib.Length - 14;
                    writer.Write(dib, 14, source);
                    // An odd-length payload gets one zero pad byte, matching the rounded-up word
                    // count in record.
                    if (source % 2 != 0) writer.Write((byte)0);
                    writer.Write(3); writer.Write((ushort)0);
                }
                const string digits = "0123456789abcdef";
                var data = output.ToArray();
                // Each byte becomes two lowercase hex characters, so the returned group is about
                // twice the metafile size.
                var hex = new char[data.Length * 2];
                for (var i = 0; i < data.Length; i++)
                {
                    hex[i * 2] = digits[data[i] >> 4];
                    hex[i * 2 + 1] = digits[data[i] & 15];
                }
                // picw and pich convert pixels at 96 per inch to hundredths of a millimetre: 100
                // px becomes round(100 × 2540 / 96) = 2646.
                return @"{\pict\wmetafile8\picw" + (int)Math.Round(image.Width * 2540d / 96d) +
                    @"\pich" + (int)Math.Round(image.Height * 2540d / 96d) + properties + " " + new string(hex) + "}";
            }
        }

        internal static async Task<JObject> Export(
            string path, CloudApi api, CloudSession session, CloudState state, Action persist, CancellationToken cancel,
            bool includeEmpty = false)
        {
            // The note file is loaded and read entirely on the STA thread; only plain data in
            // Source crosses back.
            var source = await OnSta(() =>
            {
                using (var box = new RichTextBox())
                {
                    var handle = box.Handle;
                    box.LoadFile(path);
                    var rtf = box.Rtf;
                    // Local notes may hold pictures, so the larger restored limit applies here;
                    // Pack later applies MaxRtf to what is actually sent.
                    Validate(rtf, MaxRestoredRtf);
                    // A leftover marker from an earlier import would be uploaded as text that
                    // refers to no picture, so such notes are refused.
                    if (rtf.Contains(@"\kimimage"))
                        throw new InvalidDataException("本机便签存在未还原的云端图片标记。");
                    return new Source
                    {
                        Rtf = rtf,
                        Text = box.Text.Replace("\r\n", "\n"),
                        Pictures = PictureGroups(rtf),
                        Theme = Storage.Metadata(path).ThemeId
                    };
                }
            }, cancel);
            // A note with only whitespace and no pictures yields null unless includeEmpty is set.
            if (!includeEmpty && string.IsNullOrWhiteSpace(source.Text) && source.Pictures.Count == 0)
                return null;
            // The plain text is limited to 262,144 UTF-8 bytes, which is 256 KB.
            if (Encoding.UTF8.GetByteCount(source.Text) > 262144)
                throw new InvalidDataException("便签文字超过云端 256 KB 限制。");

            // The server is asked about inline-image support only when the note has pictures;
            // without pictures the whole RTF is always packed.
            var external = source.Pictures.Count > 0 && await api.SupportsInlineImages(cancel);
            string legacy = null;
            if (!external)
            {
                try
                {
                    legacy = await Task.Run(() => Pack(source.Rtf), cancel);
                }
                catch (InvalidDataException) when (source.Pictures.Count > 0)
                {
                    throw new InvalidDataException("云端服务尚未支持独立图片同步，此便签暂缓同步；本机原图仍保留，请更新云端服务后重试。");
                }
            }
            var attachments = new List<string>();
            var references = new JArray();
            var template = new StringBuilder();
            var previous = 0;
            // Pictures are uploaded in both modes, so attachments is filled even when the full RTF
            // is packed.
            foreach (var picture in source.Pictures)
            {
                cancel.ThrowIfCancellationRequested();
                var data = await Task.Run(() => PngBytes(picture.Rtf), cancel);
                var hash = await Task.Run(() => CloudStore.Hash(data), cancel);
                string id;
                // state.Images maps content hashes to uploaded ids, so a picture already sent is
                // reused without another upload.
                if (!state.Images.TryGetValue(hash, out id))
                {
                    id = await api.Upload(data, session.Token, cancel);
                    state.Images[hash] = id;
                    // The cache is persisted after each new upload, so ids already uploaded stay
                    // recorded if a later picture fails.
                    persist();
                }
                // The same picture used twice shares one id, and attachments lists it only once.
                if (!attachments.Contains(id)) attachments.Add(id);
                if (external)
                {
                    // Each occurrence gets a fresh lowercase D-format GUID marker, the only form
                    // Marker and Import accept.
                    var marker = Guid.NewGuid().ToString();
                    template.Append(source.Rtf, previous, picture.Start - previous)
                            .Append(@"{\*\kimimage ").Append(marker).Append('}');
                    // previous marks the end of the last replaced group; the RTF between groups is
                    // copied unchanged.
                    previous = picture.Start + picture.Length;
                    references.Add(new JObject { ["marker"] = marker, ["attachmentId"] = id,
                        ["properties"] = PictureProperties(picture.Rtf) });
                }
            }
            var rich = legacy;
            if (external)
            {
                // Appends the RTF after the last picture before the template is packed.
                template.Append(source.Rtf, previous, source.Rtf.Length - previous);
                rich = await Task.Run(() => Pack(template.ToString()), cancel);
            }

            // The title is the first non-blank line, trimmed, cut to 240 characters; it falls back
            // to 未命名便签 when every line is blank.
            var title = source.Text.Split(new[] { '\n' }).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "未命名便签";
            if (title.Length > 240) title = title.Substring(0, 240);

            var theme = source.Theme;
            theme = WireThemeId(theme);
            var docJson = new JObject
            {
                ["title"] = title,
                ["text"] = source.Text,
                ["themeId"] = theme,
                ["rtfGzip"] = rich,
                ["attachments"] = new JArray(attachments)
            };
            // rtfImages is added only in marker mode; its absence tells Import the RTF carries its
            // pictures inline.
            if (external) docJson["rtfImages"] = references;
            return docJson;
        }

        /// <summary>
        /// A null document is refused up front; format-type errors anywhere in the import are
        /// rethrown as the same InvalidDataException Unpack uses.
        /// </summary>
        internal static async Task<string> Import(JObject doc, CloudApi api, string token, CancellationToken cancel)
        {
            if (doc == null)
                throw new InvalidDataException("云端便签缺少内容；本机内容仍保留。");
            try { return await ImportCore(doc, api, token, cancel); }
            catch (Exception error) when (IsDocumentFormatError(error)) { throw InvalidDocument(error); }
        }

        private static async Task<string> ImportCore(JObject doc, CloudApi api, string token, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            string rich = null;
            // rtfGzip is preferred; a plain rtf value is read only when rtfGzip is null or empty.
            if (!string.IsNullOrEmpty(doc.Value<string>("rtfGzip")))
                rich = await Task.Run(() => Unpack(doc.Value<string>("rtfGzip")), cancel);
            else if (!string.IsNullOrEmpty(doc.Value<string>("rtf")))
            {
                // Legacy clients stored the full RTF. Keep accepting that payload unchanged.
                rich = doc.Value<string>("rtf");
                Validate(rich);
            }

            var refs = doc["rtfImages"] as JArray;
            // A present rtfImages that is not a JSON array is an error rather than being treated
            // as absent.
            if (doc["rtfImages"] != null && refs == null)
                throw new InvalidDataException("云端图片引用格式无效。");
            if (refs != null && refs.Count > 0)
            {
                // Marker references require packed RTF to hold the markers, and at most 32 of
                // them.
                if (rich == null || refs.Count > 32) throw new InvalidDataException("云端图片模板无效。");
                ValidateTemplate(rich);
                var markers = new List<Match>();
                // Markers are collected in order, and a 33rd match throws before it is kept.
                for (var match = Marker.Match(rich); match.Success; match = match.NextMatch())
                {
                    if (markers.Count == 32) throw new InvalidDataException("云端图片标记过多。");
                    markers.Add(match);
                }
                var ids = new HashSet<string>();
                var images = new Dictionary<string, byte[]>();
                // known holds the document's listed attachment ids; each reference must point at
                // one of them.
                var known = new HashSet<string>(doc["attachments"]?.Values<string>() ?? Enumerable.Empty<string>());
                var properties = new Dictionary<string, string>();
                foreach (var item in refs)
                {
                    var o = item as JObject;
                    var marker = o?.Value<string>("marker");
                    var id = o?.Value<string>("attachmentId");
                    Guid parsed;
                    var propertyValue = o?.Value<string>("properties");
                    // Each reference must carry a canonical lowercase marker GUID, where uppercase
                    // fails the string comparison, a GUID attachment id listed in attachments, a
                    // marker not used by an earlier reference, and exactly one matching marker in
                    // the template.
                    if (!Guid.TryParseExact(marker, "D", out parsed) || marker != parsed.ToString() ||
                        !Guid.TryParseExact(id, "D", out parsed) ||
                        !ids.Add(marker) || !known.Contains(id) ||
                        markers.Count(m => m.Groups[1].Value == marker) != 1)
                        throw new InvalidDataException("云端图片引用无效或不完整。");
                    ValidateProperties(propertyValue);
                    properties[marker] = propertyValue;
                }
                // The counts must match, no \kimimage may remain once valid markers are removed,
                // and the template may not mix in raw \pict groups.
                if (markers.Count != refs.Count || Marker.Replace(rich, "").Contains(@"\kimimage") || Pictures(rich).Any())
                    throw new InvalidDataException("云端图片模板含重复、缺失或混合的图片。");
                long downloadBudget = 0;
                // The pixel budget estimates the restored RTF size; it starts from the template's
                // own size.
                long pixelBudget = Encoding.UTF8.GetByteCount(rich);
                var pixels = new Dictionary<string, long>();
                foreach (var item in refs)
                {
                    cancel.ThrowIfCancellationRequested();
                    var id = item.Value<string>("attachmentId");
                    // Each distinct id is downloaded and decoded once; repeated references reuse
                    // its bytes and pixel count.
                    if (!images.ContainsKey(id))
                    {
                        var bytes = await api.Download(id, token, cancel);
                        downloadBudget += bytes.Length;
                        // Each download is capped at MaxImage, and the total of distinct downloads
                        // at MaxRestoredRtf.
                        if (bytes.Length > MaxImage || downloadBudget > MaxRestoredRtf)
                            throw new InvalidDataException("云端原图超过安全还原限制。");
                        pixels[id] = await Task.Run(() =>
                        {
                            using (var input = new MemoryStream(bytes))
                            using (var image = Image.FromStream(input))
                            {
                                CheckImage(image);
                                return (long)image.Width * image.Height;
                            }
                        }, cancel);
                        images[id] = bytes;
                    }
                    // Every reference, repeats included, adds 8 bytes per pixel plus 65,536, so a
                    // 1000×1000 image adds 8,065,536 bytes.
                    pixelBudget += pixels[id] * 8 + 65536;
                    if (pixelBudget > MaxRestoredRtf)
                        throw new InvalidDataException("还原后的便签富文本超过 128 MB；云端和本机原图仍保留。");
                }
                var template = rich;
                // Decoding and conversion move onto an STA thread; the same budget is rechecked
                // against real conversion lengths.
                return await OnSta(() =>
                {
                    var groups = new Dictionary<string, string>();
                    long expected = Encoding.UTF8.GetByteCount(template);
                    foreach (var item in refs)
                    {
                        cancel.ThrowIfCancellationRequested();
                        var marker = item.Value<string>("marker");
                        var id = item.Value<string>("attachmentId");
                        using (var input = new MemoryStream(images[id]))
                        using (var image = Image.FromStream(input))
                        {
                            CheckImage(image);
                            // The estimate is checked before converting, so a picture that would
                            // surely exceed the limit is never built.
                            if ((long)image.Width * image.Height * 8 + expected > MaxRestoredRtf)
                                throw new InvalidDataException("还原后的便签富文本超过 128 MB；云端和本机原图仍保留。");
                            var converted = LosslessPicture(image, properties[marker]);
                            expected += converted.Length;
                            if (expected > MaxRestoredRtf)
                                throw new InvalidDataException("还原后的便签富文本超过 128 MB。");
                            groups[marker] = converted;
                        }
                    }
                    // Each marker is replaced by its converted picture group, and the final RTF is
                    // validated against the restored limit.
                    var restored = Marker.Replace(template, m => groups[m.Groups[1].Value]);
                    Validate(restored, MaxRestoredRtf);
                    return restored;
                }, cancel);
            }
            // Without references, a template that still holds markers is refused, since its
            // pictures cannot be found.
            if (rich != null)
            {
                if (rich.Contains(@"\kimimage"))
                    throw new InvalidDataException("云端图片引用缺失；暂缓接收此便签。");
                return rich;
            }

            // Legacy first-version documents appended image RTF fragments separately.
            var legacyImages = new List<byte[]>();
            long legacyBytes = 0;
            foreach (var p in doc["attachments"]?.Values<string>() ?? Enumerable.Empty<string>())
            {
                // At most 32 attachments are downloaded, with the same per-image and total byte
                // limits as the marker path.
                if (legacyImages.Count >= 32) throw new InvalidDataException("云端图片过多。");
                var bytes = await api.Download(p, token, cancel);
                legacyBytes += bytes.Length;
                if (bytes.Length > MaxImage || legacyBytes > MaxRestoredRtf)
                    throw new InvalidDataException("云端原图超过安全还原限制。");
                legacyImages.Add(bytes);
            }

            return await OnSta(() =>
            {
                // The text is placed in a fresh control using Calibri 10.5 pt, and pictures are
                // appended after it.
                using (var font = new Font("Calibri", 10.5F))
                using (var box = new RichTextBox())
                {
                    box.Font = font;
                    var handle = box.Handle;
                    // Title, a blank line and the text form the body; a missing title uses the
                    // same default as Export.
                    box.Text = (doc.Value<string>("title") ?? "未命名便签") + "\n\n" + doc.Value<string>("text");
                    long expected = Encoding.UTF8.GetByteCount(box.Rtf);
                    foreach (var bytes in legacyImages)
                    using (var input = new MemoryStream(bytes))
                    using (var image = Image.FromStream(input))
                    {
                        cancel.ThrowIfCancellationRequested();
                        CheckImage(image);
                        // The same estimate as the marker path, starting from the text-only RTF
                        // size, is checked before each picture is inserted.
                        expected += (long)image.Width * image.Height * 8 + 65536;
                        if (expected > MaxRestoredRtf)
                            throw new InvalidDataException("还原后的便签富文本超过 128 MB。");
                        box.Select(box.TextLength, 0);
                        box.SelectedText = "\n";
                        // The scale factor fits the picture to the control's client width minus
                        // 24, but never below 96, and never enlarges: with 476 px available and a
                        // 952 px image it is 0.5.
                        var width = Math.Min(1.0, Math.Max(96, box.ClientSize.Width - 24.0) / image.Width);
                        // Goals are twips at 15 per pixel, so the 952 px image at 0.5 gets
                        // \picwgoal7140; Max keeps each goal at least 1.
                        var properties = @"\picwgoal" + Math.Max(1, (int)Math.Round(image.Width * width * 1440 / 96.0)) +
                            @"\pichgoal" + Math.Max(1, (int)Math.Round(image.Height * width * 1440 / 96.0));
                        // The picture group is wrapped in a minimal RTF document so it can be set
                        // as SelectedRtf at the end of the text.
                        box.SelectedRtf = @"{\rtf1\ansi" + LosslessPicture(image, properties) + "}";
                    }
                    var rtf = box.Rtf;
                    Validate(rtf, MaxRestoredRtf);
                    return rtf;
                }
            }, cancel);
        }
    }
}
