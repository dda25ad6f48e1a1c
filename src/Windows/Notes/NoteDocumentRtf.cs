/*
 * Converts note bodies between WPF FlowDocuments and RTF streams, and pulls plain preview text
 * from stored RTF. Write picks a body size that no explicitly sized text uses, saves the document
 * with that size applied, and, when it differs from the default, puts a size marker group just
 * after the RTF header. Read finds the header, reads that marker, loads the document, clears every
 * local font size equal to the marked size so that text inherits again, and resets list indents
 * and paragraph spacing. Preview reading first drops picture and object groups from the raw RTF
 * text, then loads what remains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelleTix.Windows.Notes
{
    /// <summary>
    /// Reads and writes RTF bodies, including the body-size metadata used by the WPF
    /// implementation. Unmarked legacy bodies default to the historical smaller 14 DIP size.
    /// </summary>
    internal static class NoteDocumentRtf
    {
        /// <summary>
        /// Used both to turn the stream into text and to turn the trimmed text back into bytes, so
        /// the preview round trip uses one encoding.
        /// </summary>
        private static readonly Encoding RtfBytes = Encoding.GetEncoding(28591);

        /// <summary>
        /// Write and ReadBodySize use this size when no marker is present; 21 / 1.5 gives the 14
        /// DIP default.
        /// </summary>
        internal const int DefaultHalfPoints = 21;
        /// <summary>
        /// 128 MiB (134217728 = 128 × 1024 × 1024); checked before reading and again on the output
        /// after writing.
        /// </summary>
        internal const int MaxFileBytes = 134217728;
        private const int MaxPreviewBytes = 32 * 1024 * 1024;
        private const string RtfHeader = @"{\rtf1";
        /// <summary>
        /// The `\*` prefix marks a destination group that RTF readers may skip if they do not know
        /// it.
        /// </summary>
        private const string BodySizeTag = "{" + @"\*" + @"\velletixbodysize";
        /// <summary>
        /// Written in place of each dropped picture group so the preview still shows where the
        /// picture was.
        /// </summary>
        private const string PicturePreview = @"{" + @"\uc1 [\u22270?\u29255?]" + "}";

        internal static FlowDocument Read(Stream input)
        {
            CheckSize(input, MaxFileBytes);
            long header = FindHeader(input);
            // Each helper sets its own stream position, so the order of these reads does not
            // matter; each starts again at the header.
            int bodySize = ReadBodySize(input, header);
            bool wpfLayout = HasWpfLayoutHeader(input, header);
            FlowDocument document = ReadDocument(input, header);
            NoteDocumentColors.RestoreThemeInheritance(document);
            foreach (DependencyObject value in FormattingElements(document))
            {
                // Only local values are checked, so sizes that are inherited or set by styles are
                // left alone.
                object local = value.ReadLocalValue(TextElement.FontSizeProperty);
                // A local size that maps back to the marked body size is taken as plain body text
                // and cleared. For example, with marker 23, a size of 15.33 DIP gives 23 and is
                // cleared, while 14 DIP gives 21 and is kept.
                if (local is double size && HalfPoints(size) == bodySize)
                {
                    value.ClearValue(TextElement.FontSizeProperty);
                }
                if (wpfLayout && value is List list)
                {
                    RestoreDefaultListIndent(list);
                }
            }

            // The elements are copied into a list first, so paragraphs are changed only after the
            // lazy TextPointer walk has finished.
            foreach (DependencyObject value in new List<DependencyObject>(FormattingElements(document)))
            {
                if (value is Paragraph paragraph)
                {
                    NoteChecklist.NormalizeSpacing(paragraph);
                }
            }
            return document;
        }

        internal static string ReadPreviewText(Stream input)
        {
            // Previews use a smaller limit (32 MiB) than full reads.
            CheckSize(input, MaxPreviewBytes);
            input.Position = FindHeader(input);
            // Encoding detection is off and the stream is left open for the caller.
            using (StreamReader reader = new StreamReader(input, RtfBytes, false, 4096, true))
            {
                string rtf = TextOnlyPreview(reader.ReadToEnd());
                using (MemoryStream content = new MemoryStream(RtfBytes.GetBytes(rtf), false))
                {
                    return PreviewText(ReadDocument(content, 0));
                }
            }
        }

        private static void CheckSize(Stream stream, int limit)
        {
            // A stream that cannot seek skips this check and is read whatever its size.
            if (stream.CanSeek && stream.Length > limit)
            {
                throw new InvalidDataException("便签文件超过读取大小限制，原文件已保留。");
            }
        }

        private static string TextOnlyPreview(string rtf)
        {
            // Holds the character index of each open '{'. copied is how far the input has been
            // moved into snapshot, and hiddenDepth is the stack depth of the group being dropped,
            // or 0.
            Stack<int> groups = new Stack<int>();
            StringBuilder snapshot = null;
            int copied = 0;
            int hiddenDepth = 0;
            for (int index = 0; index < rtf.Length; index++)
            {
                char value = rtf[index];
                if (value == '{')
                {
                    // Nesting is capped at 512 groups.
                    if (groups.Count == 512)
                    {
                        throw new InvalidDataException("便签格式嵌套过深，无法预览。");
                    }
                    groups.Push(index);
                }
                else if (value == '}')
                {
                    if (groups.Count == 0)
                    {
                        throw new InvalidDataException("便签分组不完整，无法预览。");
                    }
                    // Closing the group being dropped moves copied past its '}', so the whole
                    // group is left out.
                    if (groups.Count == hiddenDepth)
                    {
                        copied = index + 1;
                        hiddenDepth = 0;
                    }
                    groups.Pop();
                }
                else if (value == '\\' && index + 1 < rtf.Length)
                {
                    int start = ++index;
                    while (index < rtf.Length && IsControlLetter(rtf[index]))
                    {
                        index++;
                    }
                    // No letters follow, so this is a control symbol. For "\'" the two hex digits
                    // are skipped; otherwise the loop step skips the symbol, so escaped braces are
                    // not counted as groups.
                    if (index == start)
                    {
                        if (rtf[index] == '\'')
                        {
                            index += 2;
                        }
                        continue;
                    }
                    int length = index - start;
                    // Step back so the loop increment lands on the first character after the
                    // control word; a numeric parameter then passes as plain text.
                    index--;
                    // Binary payloads can hold any bytes, including braces, so group tracking
                    // cannot go on past them.
                    if (IsControl(rtf, start, length, "bin"))
                    {
                        throw new InvalidDataException("此便签含二进制数据，无法预览。");
                    }
                    if (hiddenDepth != 0)
                    {
                        continue;
                    }
                    bool picture = IsControl(rtf, start, length, "pict") || IsControl(rtf, start, length, "shppict");
                    // Picture and object groups are dropped; only pict and shppict get the
                    // placeholder.
                    if (!picture && !IsControl(rtf, start, length, "nonshppict") && !IsControl(rtf, start, length, "object"))
                    {
                        continue;
                    }
                    // The keyword must sit in a nested group that opened after the last dropped
                    // group ended, so visible - copied cannot be negative. Example: "{\rtf1
                    // a{\pict 00}b}" copies "{\rtf1 a", adds the placeholder, drops "{\pict 00}"
                    // and then keeps "b}".
                    if (groups.Count < 2 || groups.Peek() < copied)
                    {
                        throw new InvalidDataException("便签图片分组无效，无法预览。");
                    }
                    if (snapshot == null)
                    {
                        snapshot = new StringBuilder();
                    }
                    int visible = groups.Peek();
                    snapshot.Append(rtf, copied, visible - copied);
                    if (picture)
                    {
                        snapshot.Append(PicturePreview);
                    }
                    hiddenDepth = groups.Count;
                }
            }

            if (groups.Count != 0)
            {
                throw new InvalidDataException("便签分组不完整，无法预览。");
            }
            // With no dropped groups the input is returned unchanged.
            return snapshot == null
                ? rtf
                : snapshot.Append(rtf, copied, rtf.Length - copied).ToString();
        }

        private static bool IsControlLetter(char value)
        {
            return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z');
        }

        private static bool IsControl(string rtf, int start, int length, string word)
        {
            return length == word.Length &&
                string.Compare(rtf, start, word, 0, length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static FlowDocument ReadDocument(Stream input, long header)
        {
            input.Position = header;
            FlowDocument document = new FlowDocument();
            TextRange range = new TextRange(document.ContentStart, document.ContentEnd);
            // The loader gets a stream that starts at '{'. When a BOM or whitespace comes first,
            // the rest of the stream is copied into memory.
            if (input.Position == 0)
            {
                range.Load(input, DataFormats.Rtf);
            }
            else
            {
                using (MemoryStream content = new MemoryStream())
                {
                    input.CopyTo(content);
                    content.Position = 0;
                    range.Load(content, DataFormats.Rtf);
                }
            }
            return document;
        }

        private static bool HasWpfLayoutHeader(Stream input, long header)
        {
            input.Position = header;
            using (BinaryReader reader = new BinaryReader(input, Encoding.ASCII, true))
            {
                // Up to 96 bytes after the header are searched for the control words that mark WPF
                // output; only then are list indents restored.
                return Encoding.ASCII.GetString(reader.ReadBytes(96)).Contains(@"\uc1\htmautsp\deff");
            }
        }

        private static void RestoreDefaultListIndent(List list)
        {
            // Only decimal and disc lists with zero padding and zero margin, where every item has
            // exactly a 48 DIP left margin, are reset to default layout. A single differing item
            // leaves the list unchanged.
            if (list.MarkerStyle != TextMarkerStyle.Decimal && list.MarkerStyle != TextMarkerStyle.Disc)
            {
                return;
            }
            if (list.Padding != new Thickness(0) || list.Margin != new Thickness(0))
            {
                return;
            }
            Thickness indent = new Thickness(48, 0, 0, 0);
            foreach (ListItem item in list.ListItems)
            {
                if (item.Margin != indent)
                {
                    return;
                }
            }
            list.ClearValue(Block.PaddingProperty);
            list.ClearValue(Block.MarginProperty);
            foreach (ListItem item in list.ListItems)
            {
                item.ClearValue(ListItem.MarginProperty);
            }
        }

        /// <summary>
        /// Reads the marker generated by Write. Missing or invalid marker leaves unsized text using
        /// the historical 14 DIP default instead of trusting externally edited RTF.
        /// </summary>
        private static int ReadBodySize(Stream input, long header)
        {
            input.Position = header;
            // The marker counts only if it comes directly after "{\rtf1", which is exactly where
            // Write puts it.
            const string prefix = "{" + @"\rtf1" + BodySizeTag;
            for (int offset = 0; offset < prefix.Length; offset++)
            {
                if (input.ReadByte() != prefix[offset])
                {
                    return DefaultHalfPoints;
                }
            }

            int value = 0;
            int next;
            while ((next = input.ReadByte()) >= '0' && next <= '9')
            {
                value = value * 10 + next - '0';
                // Values above 32767 are rejected as soon as they pass the limit, so the sum
                // cannot overflow.
                if (value > 32767)
                {
                    return DefaultHalfPoints;
                }
            }
            // The digits must end with '}' and be positive. "…bodysize23}" gives 23, while
            // "…bodysize}" or "…bodysize0}" give the default.
            return next == '}' && value > 0 ? value : DefaultHalfPoints;
        }

        /// <summary>
        /// Returns the document and every formatted inline/block element through tree enumeration.
        /// This reaches nested lists, sections, tables, and table cells that a top-level block walk
        /// would miss.
        /// </summary>
        private static IEnumerable<DependencyObject> FormattingElements(FlowDocument document)
        {
            yield return document;
            TextPointer cursor = document.ContentStart;
            while (cursor != null)
            {
                if (cursor.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart &&
                    cursor.GetAdjacentElement(LogicalDirection.Forward) is TextElement element)
                {
                    yield return element;
                }
                cursor = cursor.GetNextContextPosition(LogicalDirection.Forward);
            }
        }

        private static int HalfPoints(double dip)
        {
            // For example, 14 DIP gives 21 and 10.5 DIP gives 15.75, which rounds to 16.
            return (int)Math.Round(dip * 1.5, MidpointRounding.AwayFromZero);
        }

        /// <summary>Skips an optional UTF-8 byte order mark and leading whitespace, then checks the RTF marker.</summary>
        private static long FindHeader(Stream input)
        {
            int value = input.ReadByte();
            // The three bytes are skipped only when all of them match. A partial match leaves a
            // byte that then fails the marker check.
            if (value == 0xEF && input.ReadByte() == 0xBB && input.ReadByte() == 0xBF)
            {
                value = input.ReadByte();
            }
            // Skips spaces and the characters tab through carriage return.
            while (value == ' ' || (value >= '\t' && value <= '\r'))
            {
                value = input.ReadByte();
            }

            // The last byte read is the candidate '{', so the header starts one byte before the
            // current position.
            long start = input.Position - 1;
            string marker = @"{\rtf";
            for (int offset = 0; offset < marker.Length; offset++)
            {
                if (value != marker[offset])
                {
                    // Also thrown at end of stream, because ReadByte returns -1 there.
                    throw new IOException("文件缺少有效的 RTF 标记。");
                }
                value = input.ReadByte();
            }
            return start;
        }

        internal static string PreviewText(FlowDocument document)
        {
            TextPointer start = document.ContentStart;
            StringBuilder segments = null;
            for (TextPointer cursor = start; cursor != null; cursor = cursor.GetNextContextPosition(LogicalDirection.Forward))
            {
                // Only images embedded as elements are replaced; the text between them is copied
                // through TextRange.
                if (cursor.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.EmbeddedElement ||
                    !(cursor.GetAdjacentElement(LogicalDirection.Forward) is Image))
                {
                    continue;
                }
                if (segments == null)
                {
                    segments = new StringBuilder();
                }
                segments.Append(new TextRange(start, cursor).Text).Append("[图片]");
                start = cursor.GetNextContextPosition(LogicalDirection.Forward);
            }

            string remainder = new TextRange(start, document.ContentEnd).Text;
            return segments == null ? remainder : segments.Append(remainder).ToString();
        }

        internal static void Write(FlowDocument document, Stream output)
        {
            // Collects the rounded size of every local font size, including one set on the
            // document itself.
            HashSet<int> used = new HashSet<int>();
            foreach (DependencyObject value in FormattingElements(document))
            {
                object local = value.ReadLocalValue(TextElement.FontSizeProperty);
                if (local is double size)
                {
                    used.Add(HalfPoints(size));
                }
            }
            int bodySize = DefaultHalfPoints;
            // Takes the first free value from 21 upward. If 21 and 22 are in use, bodySize becomes
            // 23, so clearing that size on read cannot remove a size the user set on purpose.
            while (used.Contains(bodySize))
            {
                bodySize++;
            }

            // The foreground and size are set only when they are not local, and the finally block
            // clears only what was set here, so values set before the call are kept.
            bool inheritedSize = document.ReadLocalValue(FlowDocument.FontSizeProperty) == DependencyProperty.UnsetValue;
            DependencyProperty foreground = FlowDocument.ForegroundProperty;
            bool inherited = document.ReadLocalValue(foreground) == DependencyProperty.UnsetValue;
            NoteListLayout.WithoutBulletScaling(document, delegate
            {
                try
                {
                    if (inherited)
                    {
                        document.SetValue(foreground, Brushes.Black);
                    }
                    if (inheritedSize)
                    {
                        // Writes inherited body text at the chosen size; for example, 23 / 1.5
                        // gives about 15.33 DIP.
                        document.FontSize = bodySize / 1.5;
                    }
                    TextRange range = new TextRange(document.ContentStart, document.ContentEnd);
                    if (bodySize == DefaultHalfPoints)
                    {
                        // No marker is needed for the default, because ReadBodySize falls back to
                        // 21.
                        range.Save(output, DataFormats.Rtf);
                    }
                    else
                    {
                        using (MemoryStream content = new MemoryStream())
                        {
                            range.Save(content, DataFormats.Rtf);
                            byte[] marker = Encoding.ASCII.GetBytes(
                                RtfHeader + BodySizeTag + bodySize.ToString(CultureInfo.InvariantCulture) + "}");
                            output.Write(marker, 0, marker.Length);
                            // The marker group already starts with the RTF header, so the saved
                            // header is skipped and the rest of the saved RTF follows the marker.
                            content.Position = RtfHeader.Length;
                            content.CopyTo(output);
                        }
                    }
                }
                finally
                {
                    if (inheritedSize)
                    {
                        document.ClearValue(FlowDocument.FontSizeProperty);
                    }
                    if (inherited)
                    {
                        document.ClearValue(foreground);
                    }
                }
            });
            // This checks the full output stream length, including any earlier content, and only
            // when the stream can seek.
            CheckSize(output, MaxFileBytes);
        }
    }
}
