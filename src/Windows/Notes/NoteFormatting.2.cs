/*
 * Toggles and reports strikethrough on a RichTextBox selection while leaving images and other
 * decorations alone. Both public methods walk the selection as text-only runs from
 * SelectedTextRuns. The toggle removes or adds only the strikethrough entry in each run's
 * decoration collection.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VelleTix.Windows.Notes;

/// <summary>格式层只处理当前选择；文件读写与便签表示层分离。</summary>
internal static class NoteFormatting
{
    /// <summary>有选择时仅当所有文字都已有删除线才移除，否则全部加上；没有选择时切换下一段输入。</summary>
    internal static void ToggleStrikethrough(RichTextBox editor)
    {
        var selection = editor.Selection;
        if (selection.IsEmpty)
        {
            SetStrikethrough(selection, !HasStrikethrough(Decorations(selection)));
            return;
        }
        // All runs are gathered and tested before any edit, so the walk is not done over a
        // document that is being restyled. If every run already has strikethrough it is removed,
        // otherwise it is added; a selection holding only images changes nothing.
        var ranges = new List<TextRange>();
        bool active = true;
        foreach (var range in SelectedTextRuns(selection))
        {
            ranges.Add(range);
            active &= HasStrikethrough(Decorations(range));
        }
        // BeginChange/EndChange groups all the run edits into one undo unit, and the change is
        // ended even if an edit throws.
        editor.BeginChange();
        try
        {
            foreach (var range in ranges) SetStrikethrough(range, !active);
        }
        finally { editor.EndChange(); }
    }

    /// <summary>找不到属性值时必须遍历每个字符；不能把“不存在”误判为未启用。</summary>
    internal static bool IsStrikethrough(TextSelection selection)
    {
        object value = selection.GetPropertyValue(Inline.TextDecorationsProperty);
        // UnsetValue means the selection mixes values, so each run is checked; a selection with no
        // text runs gives false.
        if (value != System.Windows.DependencyProperty.UnsetValue)
            return HasStrikethrough(value as TextDecorationCollection);

        bool hasText = false;
        foreach (var range in SelectedTextRuns(selection))
        {
            if (!HasStrikethrough(Decorations(range))) return false;
            hasText = true;
        }
        return hasText;
    }

    /// <summary>遍历所有指针上下文；只处理文本字符，避免把整段图片纳入文本样式变化。</summary>
    private static IEnumerable<TextRange> SelectedTextRuns(TextSelection selection)
    {
        var end = selection.End;
        for (var start = selection.Start; start is not null && start.CompareTo(end) < 0;)
        {
            var next = start.GetNextContextPosition(LogicalDirection.Forward);
            // The last run is cut at the selection end; element edges and embedded objects are
            // skipped.
            if (next is null || next.CompareTo(end) > 0) next = end;
            if (start.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                yield return new TextRange(start, next);
            start = next;
        }
    }

    private static TextDecorationCollection? Decorations(TextRange range) =>
        range.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;

    private static bool HasStrikethrough(TextDecorationCollection? decorations)
    {
        if (decorations is null) return false;
        foreach (var decoration in decorations)
            if (decoration.Location is TextDecorationLocation.Strikethrough) return true;
        return false;
    }

    private static void SetStrikethrough(TextRange range, bool enabled)
    {
        var decorations = new TextDecorationCollection();
        // Underline, overline and other decorations are copied over, so underline plus
        // strikethrough with enabled false becomes underline only. The new collection is frozen
        // before it is applied.
        if (Decorations(range) is { } existing)
            foreach (var decoration in existing)
                if (decoration.Location is not TextDecorationLocation.Strikethrough)
                    decorations.Add(decoration);
        if (enabled) decorations.Add(TextDecorations.Strikethrough[0]);
        decorations.Freeze();
        range.ApplyPropertyValue(Inline.TextDecorationsProperty, decorations);
    }
}
