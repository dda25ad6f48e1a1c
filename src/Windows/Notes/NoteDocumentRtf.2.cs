/*
 * Turns a stream into a FlowDocument by finding the RTF header past any UTF-8 BOM and leading
 * whitespace and loading from there, then passes the document to the colour step so default text
 * inherits again. Write saves the whole document as RTF, briefly pinning a black foreground.
 * PreviewText flattens a document to plain text with a placeholder for each image.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelleTix.Windows.Notes;

internal static class NoteDocumentRtf
{
    internal static FlowDocument Read(Stream input)
    {
        // The input must be seekable: FindHeader reads past the header and returns where it began,
        // and the stream is rewound to that offset.
        input.Position = FindHeader(input);
        var document = new FlowDocument();
        var range = new TextRange(document.ContentStart, document.ContentEnd);
        if (input.Position is 0)
        {
            range.Load(input, DataFormats.Rtf);
        }
        else
        {
            // When the header follows a BOM or whitespace, the bytes from the header onward are
            // copied into a fresh stream at position 0, so the loader gets data that begins with
            // the header.
            using var rtf = new MemoryStream();
            input.CopyTo(rtf);
            rtf.Position = 0;
            range.Load(rtf, DataFormats.Rtf);
        }
        // RTF 颜色表可能回退为黑色；默认文字必须回到明确继承，才能由便签亮度覆盖。
        NoteDocumentColors.RestoreThemeInheritance(document);
        return document;
    }

    /// <summary>跳过 UTF-8 BOM 与 RTF 标准允许的框架空白。</summary>
    private static long FindHeader(Stream input)
    {
        int value = input.ReadByte();
        if (value == 0xEF && input.ReadByte() == 0xBB && input.ReadByte() == 0xBF)
            value = input.ReadByte();
        while (value is 0x20 or >= 0x09 and <= 0x0D)
            value = input.ReadByte();
        // The current byte has already been read, so the header starts one byte back. For a BOM,
        // CR, LF and then the header, the brace is byte 5; Position is 6 after reading it, so
        // start is 5.
        long start = input.Position - 1;
        const string header = @"{\rtf";
        for (int i = 0; i < header.Length; i++)
        {
            // A truncated stream yields -1 and fails here. So does a partial BOM, because its
            // leftover 0xEF byte is never skipped.
            if (value != header[i])
                throw new IOException("文件缺少有效的 RTF 标记。");
            value = input.ReadByte();
        }
        return start;
    }

    internal static string PreviewText(FlowDocument document)
    {
        var start = document.ContentStart;
        StringBuilder? text = null;
        for (var pointer = start; pointer is not null; pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.EmbeddedElement &&
                pointer.GetAdjacentElement(LogicalDirection.Forward) is Image)
            {
                // The builder is created only at the first image, so a document without images
                // returns the range text unchanged; after each image the next run starts just past
                // it.
                text ??= new StringBuilder();
                text.Append(new TextRange(start, pointer).Text)
                    .Append("[图片]");
                start = pointer.GetNextContextPosition(LogicalDirection.Forward);
            }
        }
        string remaining = new TextRange(start, document.ContentEnd).Text;
        return text is null ? remaining : text.Append(remaining).ToString();
    }

    internal static void Write(FlowDocument document, Stream output)
    {
        var property = FlowDocument.ForegroundProperty;
        // Only an unset local foreground is pinned to black while saving, so the RTF carries an
        // explicit colour. The finally block clears it again, so the live document keeps
        // inheriting even if saving throws.
        bool local = document.ReadLocalValue(property) != DependencyProperty.UnsetValue;
        if (!local)
            document.SetValue(property, Brushes.Black);
        try
        {
            var range = new TextRange(document.ContentStart, document.ContentEnd);
            range.Save(output, DataFormats.Rtf);
        }
        finally
        {
            if (!local)
                document.ClearValue(property);
        }
    }
}
