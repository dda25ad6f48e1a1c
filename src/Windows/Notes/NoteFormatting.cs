/*
 * Turns stored note-body settings and emphasis color keys into WPF brushes and font sizes, and
 * edits the formatting of a RichTextBox: colored or bold emphasis, strikethrough, and a plain
 * format for text typed after emphasis. Emphasis inks come from a palette of frozen light and dark
 * brush pairs. A brush counts as a palette entry when its color and opacity match, not only when
 * it is the same instance, so ApplyEmphasisTheme and EmphasisChange.Restore can swap a run's ink
 * for the other theme's half of the pair. ToggleEmphasis returns an EmphasisChange snapshot, and
 * the caller passes it back on the next toggle so that toggling off can put back the recorded
 * inks. Multi-step edits sit between BeginChange and EndChange so they undo as one step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes;

internal static class NoteFormatting {
    internal const int SmallBodyFontSize = 12;
    internal const int LargeBodyFontSize = 18;
    internal const string BodyLatinFontName = "Calibri";
    internal const int MinimumBodySize = 10;
    internal const int MaximumBodySize = 36;
    /// <summary>
    /// A stored value such as "custom:22" carries a free size; BodyFontSize strips this prefix and
    /// checks the rest with TryBodySize.
    /// </summary>
    internal const string CustomSizePrefix = "custom:";
    /// <summary>
    /// The preset sizes; BodyFontSize returns a plain number only when it is one of these.
    /// </summary>
    internal static readonly int[] BodyFontSizes = [SmallBodyFontSize, 14, LargeBodyFontSize];
    /// <summary>
    /// WPF uses the later names in a comma-separated family list for characters the first font
    /// lacks.
    /// </summary>
    internal static readonly FontFamily BodyFontFamily = new("Calibri, Microsoft YaHei UI");

    // Entries are 0xRRGGBB: (light ink, dark ink). Unknown values use the theme's text brush.
    private static readonly Dictionary<string, (SolidColorBrush Light, SolidColorBrush Dark)> BodyPalette = new() {
        ["black"] = (Ink(0x242424), Ink(0xF0F1F2)),
        ["red"] = (Ink(0x982D31), Ink(0xF2BDC0)),
        ["blue"] = (Ink(0x235090), Ink(0xBFD5F3)),
        ["green"] = (Ink(0x226144), Ink(0xB9DDC6)),
        ["gray"] = (Ink(0x585B60), Ink(0xC3C8D0)),
        ["orange"] = (Ink(0x784715), Ink(0xEBD0A9)),
        ["purple"] = (Ink(0x624577), Ink(0xDAC6E9))
    };

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so "+12", " 12" and "12.0" fail;
    /// "22" passes, while "8" and "40" parse but fall outside the inclusive 10–36 range.
    /// </summary>
    internal static bool TryBodySize(string text, out int size) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out size) &&
        size is >= MinimumBodySize and <= MaximumBodySize;

    internal static IEnumerable<string> BodyInkKeys => BodyPalette.Keys;

    /// <summary>
    /// A null or unknown key gives the theme's text brush; a known key gives the dark or light half
    /// of its pair, depending on the theme.
    /// </summary>
    internal static Brush BodyInk(string? color, NoteTheme theme) =>
        color is not null && BodyPalette.TryGetValue(color, out var values)
            ? NoteThemeBrushes.IsDark(theme) ? values.Dark : values.Light
            : NoteThemeBrushes.Text(theme);

    /// <summary>
    /// Resolution example: "custom:22" gives 22, "custom:40" gives 14, "14" gives 14, "24" gives
    /// LargeBodyFontSize (18), and "16", null or an unparsable value all give 14.
    /// </summary>
    internal static int BodyFontSize(string? value) {
        if (value?.StartsWith(CustomSizePrefix, StringComparison.Ordinal) == true) {
            // The "?. == true" test guarantees value is non-null here.
            return TryBodySize(value.Substring(CustomSizePrefix.Length), out var custom) ? custom : 14;
        }
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) switch {
            true when BodyFontSizes.Contains(parsed) => parsed,
            true when parsed is 20 or 24 => LargeBodyFontSize,
            _ => 14
        };
    }

    /// <summary>
    /// The arguments are the current light ink, the current dark ink, then optional extra light and
    /// dark inks that Matches also accepts; yellow has no extras, so its extras are its current
    /// inks.
    /// </summary>
    private static readonly Dictionary<string, MarkInk> EmphasisPalette = new() {
        ["red"] = new(0xBC1233, 0xFFAAB1, 0xB3263F, 0xFF9FB0),
        ["orange"] = new(0xA64000, 0xFFBC73, 0xB35A10, 0xFDC58A),
        ["yellow"] = new(0x795800, 0xFFDA66, null, null),
        ["green"] = new(0x006E3A, 0x84EAB0, 0x23714F, 0x93DFBF),
        ["blue"] = new(0x054FC2, 0x99CFFF, 0x2459A6, 0x9FCFFF),
        ["purple"] = new(0x7832AD, 0xDAB9FF, 0x7240A0, 0xDCB8FA)
    };

    private sealed class MarkInk {
        internal readonly SolidColorBrush Light;
        internal readonly SolidColorBrush Dark;
        private readonly SolidColorBrush previousLight;
        private readonly SolidColorBrush previousDark;

        internal MarkInk(int light, int dark, int? oldLight = null, int? oldDark = null) {
            Light = Ink(light);
            Dark = Ink(dark);
            // Without an extra ink the field reuses the current brush, so Matches never compares
            // against null and simply repeats one check.
            previousLight = oldLight.HasValue ? Ink(oldLight.Value) : Light;
            previousDark = oldDark.HasValue ? Ink(oldDark.Value) : Dark;
        }

        /// <summary>
        /// SameInk compares color and opacity, so a different brush instance with the same color
        /// read back from the document still matches.
        /// </summary>
        internal bool Matches(Brush? ink) =>
            SameInk(ink, Light) || SameInk(ink, Dark) ||
            SameInk(ink, previousLight) || SameInk(ink, previousDark);
    }

    // "theme" inks track the page text; unknown colors fall back to red.
    internal static IEnumerable<string> EmphasisInkKeys => EmphasisPalette.Keys;

    internal static Brush EmphasisInk(string color, NoteTheme theme) {
        if (color == "theme") {
            return NoteThemeBrushes.Text(theme);
        }
        var values = PaletteEntry(color);
        // Only the half of the pair for the current theme is returned; PaletteEntry has already
        // mapped unknown keys to red.
        return NoteThemeBrushes.IsDark(theme) ? values.Dark : values.Light;
    }

    // When the page theme changes, retone emphasis runs
    internal static void ApplyEmphasisTheme(FlowDocument document, NoteTheme theme) {
        // Computed once before the walk instead of for each element.
        var isDark = NoteThemeBrushes.IsDark(theme);
        // Visits every context position from the start of the document; GetNextContextPosition
        // returns null past the end, which ends the loop.
        for (var position = document.ContentStart; position != null;
            position = position.GetNextContextPosition(LogicalDirection.Forward)) {
            // Only element starts are used, and only a Foreground set locally on that element as a
            // SolidColorBrush; inherited or styled foregrounds are skipped.
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.ElementStart ||
                position.GetAdjacentElement(LogicalDirection.Forward) is not TextElement element ||
                element.ReadLocalValue(TextElement.ForegroundProperty) is not SolidColorBrush ink) {
                continue;
            }
            // ForTheme returns inks outside the palette unchanged, so ordinary colors stay as they
            // are, and the write is skipped when the ink already fits the theme.
            var themed = ForTheme(ink, isDark);
            if (!SameInk(ink, themed)) {
                element.Foreground = themed;
            }
        }
    }

    // The selection, or with a caret the non-blank text of its line between line breaks and embedded elements
    internal static TextRange? EmphasisTarget(RichTextBox editor) {
        // A non-empty selection is returned as is, even if it holds only whitespace.
        if (!editor.Selection.IsEmpty) {
            return editor.Selection;
        }
        var caret = editor.CaretPosition;
        var paragraph = caret.Paragraph;
        if (paragraph == null) {
            return null;
        }
        // The backward search stops at the position NoteChecklist.ContentStart gives for the
        // paragraph; the forward search stops at the paragraph's end.
        var start = LineBoundary(caret, NoteChecklist.ContentStart(paragraph), LogicalDirection.Backward);
        var end = LineBoundary(caret, paragraph.ContentEnd, LogicalDirection.Forward);
        // If the caret sits between two consecutive line breaks, both searches return the caret
        // itself, so start equals end and there is no line to target.
        if (start.CompareTo(end) >= 0) {
            return null;
        }
        var line = new TextRange(start, end);
        return string.IsNullOrWhiteSpace(line.Text) ? null : line;
    }

    /// <summary>
    /// Steps from the caret toward limit and returns the first position that has a LineBreak or
    /// InlineUIContainer directly on the given side, or limit if there is none. Multiplying
    /// CompareTo by sign lets one condition serve both directions: forward runs while position &lt;
    /// limit, backward while position &gt; limit. The caret itself is checked first, so an element
    /// touching the caret ends the line there.
    /// </summary>
    private static TextPointer LineBoundary(TextPointer caret, TextPointer limit, LogicalDirection direction) {
        var sign = direction == LogicalDirection.Forward ? 1 : -1;
        for (var position = caret; position != null && position.CompareTo(limit) * sign < 0;
            position = position.GetNextContextPosition(direction)) {
            if (position.GetAdjacentElement(direction) is LineBreak or InlineUIContainer) {
                return position;
            }
        }
        return limit;
    }

    /// <summary>
    /// When the range mixes foregrounds, GetPropertyValue returns DependencyProperty.UnsetValue, so
    /// ink becomes null and no entry matches; a mixed weight likewise fails the Bold test. An
    /// unknown color is checked against the red entry.
    /// </summary>
    internal static bool IsEmphasisActive(TextRange range, string color, bool bold) {
        var ink = range.GetPropertyValue(TextElement.ForegroundProperty) as Brush;
        if (!PaletteEntry(color).Matches(ink)) {
            return false;
        }
        return !bold || FontWeights.Bold.Equals(range.GetPropertyValue(TextElement.FontWeightProperty));
    }

    // Typing right after emphasized text continues in the editor's plain body format
    internal static void PrepareBodyContinuation(RichTextBox editor) {
        // Acts only on a bare caret.
        var selection = editor.Selection;
        if (!selection.IsEmpty) {
            return;
        }
        var caret = editor.CaretPosition;
        // There must be emphasized text just before the caret and no emphasized text just after
        // it; a caret between two emphasized characters keeps typing inside the emphasis.
        var before = AdjacentText(caret, LogicalDirection.Backward);
        if (before == null || !HasEmphasis(before)) {
            return;
        }
        var after = AdjacentText(caret, LogicalDirection.Forward);
        if (after != null && HasEmphasis(after)) {
            return;
        }
        // A caret with Backward gravity beside following text is re-placed at the same spot with
        // Forward gravity. The next check then reads the formatting from the text that follows.
        if (after != null && caret.LogicalDirection == LogicalDirection.Backward) {
            var forward = caret.GetPositionAtOffset(0, LogicalDirection.Forward);
            selection.Select(forward, forward);
        }
        // If typing at the caret would already be plain, nothing more is needed.
        if (!HasEmphasis(selection)) {
            return;
        }
        // An empty Run is inserted at the caret with the editor's own weight and foreground. Each
        // value is set only where the run's current value differs, and moving the caret inside the
        // run makes the next typed characters take that format.
        var run = new Run(string.Empty, caret.GetPositionAtOffset(0, LogicalDirection.Forward));
        if (run.FontWeight != editor.FontWeight) {
            run.FontWeight = editor.FontWeight;
        }
        if (!SameInk(run.Foreground, editor.Foreground)) {
            run.Foreground = editor.Foreground;
        }
        var inside = run.ContentStart.GetPositionAtOffset(0, LogicalDirection.Forward);
        selection.Select(inside, inside);
    }

    /// <summary>
    /// Returns the range of one insertion position beside the caret, or null when there is none,
    /// when it reaches into another paragraph, or when it starts with a line-break character or the
    /// object replacement character U+FFFC.
    /// </summary>
    private static TextRange? AdjacentText(TextPointer caret, LogicalDirection direction) {
        var next = caret.GetNextInsertionPosition(direction);
        if (next == null || next.Paragraph != caret.Paragraph) {
            return null;
        }
        var range = direction == LogicalDirection.Backward ? new TextRange(next, caret) : new TextRange(caret, next);
        var text = range.Text;
        return text.Length != 0 && text[0] != '\r' && text[0] != '\n' && text[0] != '\uFFFC' ? range : null;
    }

    /// <summary>
    /// Emphasis means uniformly bold, or a foreground that any palette entry recognizes, including
    /// its extra inks.
    /// </summary>
    private static bool HasEmphasis(TextRange range) =>
        FontWeights.Bold.Equals(range.GetPropertyValue(TextElement.FontWeightProperty)) || HasEmphasisInk(range);

    private static bool HasEmphasisInk(TextRange range) =>
        range.GetPropertyValue(TextElement.ForegroundProperty) is Brush ink &&
        EmphasisPalette.Values.Any(pair => pair.Matches(ink));

    // Toggles a color and/or bold over the selection.
    // previous is the last change this toggle applied - while it still covers the selection,
    // toggling off restores the original inks so undo-redo round-trips instead of drifting colors
    internal static EmphasisChange? ToggleEmphasis(RichTextBox editor, NoteTheme theme, string color, bool bold, EmphasisChange? previous) {
        var selection = editor.Selection;
        // Turning off restores the snapshot only if previous still covers the same document,
        // color, bold flag, text and exact selection bounds. Otherwise only the foreground is
        // reset to the editor's, and font weight stays as it is.
        if (IsEmphasisActive(selection, color, bold)) {
            if (previous?.Covers(editor, color, bold) == true) {
                previous.Restore(editor, theme);
            }
            else {
                selection.ApplyPropertyValue(TextElement.ForegroundProperty, editor.Foreground);
            }
            return null; // the next toggle applies again instead of revisiting this ink
        }
        // The snapshot is taken before any change so it records the inks and weights about to be
        // replaced.
        var change = new EmphasisChange(editor, color, bold);
        // Bold and color are applied inside one change block, so a single undo removes both.
        editor.BeginChange();
        try {
            if (bold) {
                selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
            }
            selection.ApplyPropertyValue(TextElement.ForegroundProperty, EmphasisInk(color, theme));
        }
        finally {
            editor.EndChange();
        }
        return change;
    }

    /// <summary>
    /// A null or unknown key falls back to the red entry.
    /// </summary>
    private static MarkInk PaletteEntry(string? color) =>
        color != null && EmphasisPalette.TryGetValue(color, out var entry) ? entry : EmphasisPalette["red"];

    /// <summary>
    /// Maps any ink that a palette entry recognizes, current or extra, to that entry's current ink
    /// for the requested theme. Other inks, including null, come back unchanged; Restore relies on
    /// null passing through.
    /// </summary>
    private static Brush? ForTheme(Brush? ink, bool dark) {
        foreach (var values in EmphasisPalette.Values) {
            if (values.Matches(ink)) {
                return dark ? values.Dark : values.Light;
            }
        }
        return ink;
    }

    /// <summary>
    /// True for the same reference, including two nulls, or for two solid brushes with equal Color
    /// and Opacity; any other brush type equals only itself.
    /// </summary>
    private static bool SameInk(Brush? left, Brush? right) =>
        ReferenceEquals(left, right) || left is SolidColorBrush a && right is SolidColorBrush b && a.Color == b.Color &&
        a.Opacity == b.Opacity;

    private static SolidColorBrush Ink(int rgb) {
        // For example, 0x123456 splits into R=0x12, G=0x34, B=0x56; each byte cast keeps only the
        // low 8 bits.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // Freezing makes the shared static brushes immutable, so every element and thread can use
        // them.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// With a bare caret this flips the strikethrough in the caret's format for typing. With a
    /// selection, each text segment is switched together: if every segment is already struck, all
    /// lose it; otherwise all gain it. For example, one struck segment and one plain segment both
    /// become struck.
    /// </summary>
    internal static void ToggleStrikethrough(RichTextBox editor) {
        var selection = editor.Selection;
        if (selection.IsEmpty) {
            SetStrikethrough(selection, !HasStrikethrough(Decorations(selection)));
            return;
        }
        // Segments are collected before any edit, because the lazy walk steps through document
        // positions that the edits would change.
        var selectedRuns = new List<TextRange>();
        var wholeStrikethrough = true;
        foreach (var run in SelectedTextRuns(selection)) {
            selectedRuns.Add(run);
            wholeStrikethrough &= HasStrikethrough(Decorations(run));
        }
        editor.BeginChange();
        try {
            foreach (var run in selectedRuns) {
                SetStrikethrough(run, !wholeStrikethrough);
            }
        }
        finally {
            editor.EndChange();
        }
    }

    /// <summary>
    /// A uniform decoration value is answered directly. If the decorations are mixed, the answer is
    /// true only when every text segment is struck and at least one exists, so a selection with no
    /// text returns false.
    /// </summary>
    internal static bool IsStrikethrough(TextSelection selection) {
        var value = selection.GetPropertyValue(Inline.TextDecorationsProperty);
        if (!ReferenceEquals(value, DependencyProperty.UnsetValue)) {
            return HasStrikethrough(value as TextDecorationCollection);
        }
        var sawText = false;
        foreach (var run in SelectedTextRuns(selection)) {
            if (!HasStrikethrough(Decorations(run))) {
                return false;
            }
            sawText = true;
        }
        return sawText;
    }

    /// <summary>
    /// Yields one TextRange for each text segment between successive context positions, with the
    /// last one cut at the selection's end. Element starts and ends and embedded objects yield
    /// nothing. The first range begins at the selection start, even in the middle of a run.
    /// </summary>
    private static IEnumerable<TextRange> SelectedTextRuns(TextSelection selection) {
        var end = selection.End;
        for (var position = selection.Start;
             position != null && position.CompareTo(end) < 0;
             position = position.GetNextContextPosition(LogicalDirection.Forward)) {
            var next = position.GetNextContextPosition(LogicalDirection.Forward);
            if (next == null || next.CompareTo(end) > 0) {
                next = end;
            }
            if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text) {
                yield return new TextRange(position, next);
            }
        }
    }

    private static TextDecorationCollection? Decorations(TextRange range) =>
        range.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;

    /// <summary>
    /// Only the Location of each decoration is checked; pen and offset are ignored.
    /// </summary>
    private static bool HasStrikethrough(TextDecorationCollection? decorations) {
        if (decorations == null) {
            return false;
        }
        foreach (var decoration in decorations) {
            if (decoration.Location == TextDecorationLocation.Strikethrough) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a new collection that keeps every non-strikethrough decoration, such as underline,
    /// and adds one strikethrough when enabled. The collection is frozen before it is applied.
    /// </summary>
    private static void SetStrikethrough(TextRange range, bool enabled) {
        var decorations = new TextDecorationCollection();
        var existing = Decorations(range);
        if (existing != null) {
            foreach (var decoration in existing) {
                if (decoration.Location != TextDecorationLocation.Strikethrough) {
                    decorations.Add(decoration);
                }
            }
        }
        if (enabled) {
            // TextDecorations.Strikethrough is a collection; its first item is the decoration
            // itself.
            decorations.Add(System.Windows.TextDecorations.Strikethrough[0]);
        }
        decorations.Freeze();
        range.ApplyPropertyValue(Inline.TextDecorationsProperty, decorations);
    }

    // What an emphasis toggle replaced, so toggling it off again can put the original inks back
    internal sealed class EmphasisChange {
        private readonly FlowDocument document;
        /// <summary>
        /// Covers compares the current selection's bounds with these positions.
        /// </summary>
        private readonly TextRange location;
        /// <summary>
        /// Kept so that Covers fails once the selected text differs from what was emphasized.
        /// </summary>
        private readonly string text;
        private readonly string color;
        private readonly bool bold;
        /// <summary>
        /// One entry for each text segment: its original ink, or null if that was the editor's
        /// foreground, and the weight value as read.
        /// </summary>
        private readonly (TextRange Range, Brush? Ink, object Weight)[] original;

        internal EmphasisChange(RichTextBox editor, string color, bool bold) {
            var selection = editor.Selection;
            document = editor.Document;
            location = new TextRange(selection.Start, selection.End);
            text = selection.Text;
            this.color = color;
            this.bold = bold;
            // A bare caret is recorded as a single empty range.
            IEnumerable<TextRange> runs = selection.IsEmpty ? new TextRange[] { selection } : SelectedTextRuns(selection);
            original = runs.Select(range => {
                var ink = range.GetPropertyValue(TextElement.ForegroundProperty) as Brush;
                // Storing null for the editor's foreground makes Restore use the editor's
                // foreground as it is at restore time.
                return (range, SameInk(ink, editor.Foreground) ? null : ink, range.GetPropertyValue(TextElement.FontWeightProperty));
            }).ToArray();
        }

        /// <summary>
        /// All five conditions must hold: same document, same color key and bold flag, identical
        /// selected text, and exactly the same start and end.
        /// </summary>
        internal bool Covers(RichTextBox editor, string ink, bool isBold) =>
            editor.Document == document && ink == color && isBold == bold &&
            editor.Selection.Text == text &&
            editor.Selection.Start.CompareTo(location.Start) == 0 &&
            editor.Selection.End.CompareTo(location.End) == 0;

        internal void Restore(RichTextBox editor, NoteTheme theme) {
            var isDark = NoteThemeBrushes.IsDark(theme);
            editor.BeginChange();
            try {
                foreach (var entry in original) {
                    // Recorded inks pass through ForTheme, so a palette color recorded under one
                    // theme comes back in the current theme's shade; null falls back to
                    // editor.Foreground.
                    entry.Range.ApplyPropertyValue(TextElement.ForegroundProperty, ForTheme(entry.Ink, isDark) ?? editor.Foreground);
                    // Weights are put back only when this change applied bold, and only when the
                    // recorded value is an actual FontWeight.
                    if (bold && entry.Weight is FontWeight weight) {
                        entry.Range.ApplyPropertyValue(TextElement.FontWeightProperty, weight);
                    }
                }
            }
            finally {
                editor.EndChange();
            }
        }
    }
}
