/*
 * Implements check-box task rows in a WPF RichTextBox by storing each task as a plain-text prefix
 * at the start of a paragraph: a ☐ or ☑ glyph followed by one space, which FindMarker recognizes
 * and locates with TextPointers. The entry points add or remove that prefix for the selected
 * paragraphs, flip it from a click or the caret, and handle Enter and Backspace so rows continue
 * the list or leave it. Native WPF bullet and numbered lists are kept apart from check boxes, so
 * turning one on first unwraps the other. Attach gives each editor an adorner that tints checked
 * boxes and is redrawn whenever text, size or scrolling changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VelleTix.Windows.Notes
{
    internal static class NoteChecklist
    {
        /// <summary>
        /// The only two glyphs that make a task row. Any other first character means the paragraph
        /// carries no marker.
        /// </summary>
        private const char Pending = '☐';
        private const char Done = '☑';
        private const LogicalDirection Ahead = LogicalDirection.Forward;
        private const LogicalDirection Behind = LogicalDirection.Backward;
        /// <summary>
        /// The glyph and its trailing space use separate fonts, and AddMarker, SetMarker and
        /// NormalizeSpacing reapply them so that the drawn prefix keeps the width measured in
        /// PrefixWidth.
        /// </summary>
        private static readonly FontFamily SymbolFont = new FontFamily("Segoe UI Symbol");
        private static readonly FontFamily SpaceFont = new FontFamily("Verdana");
        /// <summary>
        /// Measured at an em size of 1, so ListIndent can scale it linearly. If the sum were 1.3, a
        /// font size of 14 would give an indent of 18.2.
        /// </summary>
        private static readonly double PrefixWidth = Advance(Pending.ToString(), SymbolFont) + Advance(" ", SpaceFont);
        /// <summary>
        /// Holds editors as weak keys, so an editor's adorner lives only as long as the editor
        /// does, and Attach can detect an editor it has already seen.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RichTextBox, CompletedRows>
            Drawings = new System.Runtime.CompilerServices.ConditionalWeakTable<RichTextBox, CompletedRows>();

        /// <summary>
        /// Calling this again for the same editor does nothing, so handlers are never registered
        /// twice.
        /// </summary>
        internal static void Attach(RichTextBox editor)
        {
            if (Drawings.TryGetValue(editor, out _)) return;
            var drawing = new CompletedRows(editor);
            Drawings.Add(editor, drawing);
            editor.Loaded += (sender, args) => drawing.Connect();
            editor.Unloaded += (sender, args) => drawing.Disconnect();
            editor.TextChanged += (sender, args) => drawing.InvalidateVisual();
            editor.SizeChanged += (sender, args) => drawing.InvalidateVisual();
            // ScrollChanged bubbles up from the editor's inner ScrollViewer. Scrolling moves the
            // boxes on screen, so the tint has to be redrawn.
            editor.AddHandler(ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler((sender, args) => drawing.InvalidateVisual()));
            // Registered with handledEventsToo so the hand cursor still wins over an earlier
            // handler that has already marked the event handled.
            editor.AddHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler((sender, args) =>
            {
                if (FindMarkerAt(editor, args.GetPosition(editor)) != null)
                {
                    args.Cursor = Cursors.Hand;
                    args.Handled = true;
                }
            }), handledEventsToo: true);
            // Loaded will not fire again for an editor that is already loaded, so the adorner is
            // connected at once in that case.
            if (editor.IsLoaded) drawing.Connect();
        }

        internal static void RefreshAppearance(RichTextBox editor)
        {
            if (Drawings.TryGetValue(editor, out var drawing)) drawing.InvalidateVisual();
        }

        /// <summary>
        /// True only when at least one paragraph is selected and every selected paragraph has a
        /// marker.
        /// </summary>
        internal static bool IsActive(RichTextBox editor)
            => AllSelected(editor, paragraph => FindMarker(paragraph) != null);

        /// <summary>
        /// Paragraphs outside any list map to a null command, which never equals a real command, so
        /// plain text gives false.
        /// </summary>
        internal static bool IsNativeActive(RichTextBox editor, bool numbered)
            => AllSelected(editor,
                paragraph => NativeListCommand(paragraph) == NativeListCommand(numbered));

        /// <summary>
        /// Looks only for Disc lists, and only when the selection is not empty.
        /// </summary>
        internal static bool SelectionContainsBullets(RichTextBox editor)
            => !editor.Selection.IsEmpty
                && SelectedParagraphs(editor)
                    .Any(paragraph => NativeList(paragraph)?.MarkerStyle == TextMarkerStyle.Disc);

        /// <summary>
        /// Gives the position just past the prefix, so callers can treat the marker as something
        /// other than content.
        /// </summary>
        internal static TextPointer ContentStart(Paragraph paragraph)
            => FindMarker(paragraph)?.End ?? paragraph.ContentStart;

        internal static Thickness ListIndent(double fontSize)
            => new Thickness(PrefixWidth * fontSize, 0, 0, 0);

        /// <summary>
        /// Uses the width including trailing whitespace, because a lone space would otherwise
        /// measure as zero width and drop out of PrefixWidth.
        /// </summary>
        private static double Advance(string text, FontFamily font)
            => new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface(font, FontStyles.Normal,
                        FontWeights.Normal, FontStretches.Normal), 1, Brushes.Black, 1)
                .WidthIncludingTrailingWhitespace;

        /// <summary>
        /// Puts the two fonts back on an existing prefix, for example after other edits have
        /// changed its formatting.
        /// </summary>
        internal static void NormalizeSpacing(Paragraph paragraph)
        {
            var marker = FindMarker(paragraph);
            if (marker == null) return;
            new TextRange(marker.Start, marker.GlyphEnd).ApplyPropertyValue(TextElement.FontFamilyProperty, SymbolFont);
            new TextRange(marker.GlyphEnd, marker.End).ApplyPropertyValue(TextElement.FontFamilyProperty, SpaceFont);
        }

        /// <summary>
        /// If every selected paragraph already has a marker, all markers are removed. Otherwise
        /// native lists are unwrapped and a marker is added only where one is missing. The whole
        /// change is grouped between BeginChange and EndChange.
        /// </summary>
        internal static void Toggle(RichTextBox editor)
        {
            if (editor.IsReadOnly) return;
            var paragraphs = SelectedParagraphs(editor).ToArray();
            if (paragraphs.Length == 0) return;
            bool remove = paragraphs.All(paragraph => FindMarker(paragraph) != null);
            // The selection is saved here because RemoveNativeLists moves it while it selects each
            // paragraph.
            var selectionStart = editor.Selection.Start;
            var selectionEnd = editor.Selection.End;
            bool collapsed = editor.Selection.IsEmpty;
            editor.BeginChange();
            try
            {
                if (!remove) RemoveNativeLists(editor, paragraphs);
                foreach (var paragraph in paragraphs)
                {
                    var marker = FindMarker(paragraph);
                    // In remove mode every paragraph is known to have a marker, so marker is not
                    // null here.
                    if (remove) new TextRange(marker.Start, marker.End).Text = string.Empty;
                    else if (marker == null) AddMarker(paragraph, false);
                }
                var firstMarker = FindMarker(paragraphs[0]);
                // A collapsed caret that now sits inside or before the new prefix, such as at the
                // start of the paragraph, is moved past the space so typing goes after the box.
                if (collapsed && firstMarker != null && selectionStart.CompareTo(firstMarker.End) < 0)
                    editor.Selection.Select(firstMarker.End, firstMarker.End);
                else
                    editor.Selection.Select(selectionStart, selectionEnd);
            }
            finally { editor.EndChange(); }
        }

        /// <summary>
        /// Removes the list when every selected paragraph is already in a list of the requested
        /// kind. Otherwise it strips native lists and check boxes, then runs the WPF command once
        /// over the whole span, so the paragraphs become one list.
        /// </summary>
        internal static void ToggleNative(RichTextBox editor, bool numbered)
        {
            var command = NativeListCommand(numbered);
            if (editor.IsReadOnly || !command.CanExecute(null, editor)) return;
            var paragraphs = SelectedParagraphs(editor).ToArray();
            if (paragraphs.Length == 0) return;
            var selectionStart = editor.Selection.Start;
            var selectionEnd = editor.Selection.End;
            bool remove = paragraphs.All(paragraph => NativeListCommand(paragraph) == command);
            editor.BeginChange();
            try
            {
                RemoveNativeLists(editor, paragraphs);
                foreach (var paragraph in paragraphs)
                {
                    var marker = FindMarker(paragraph);
                    if (marker != null) new TextRange(marker.Start, marker.End).Text = string.Empty;
                }
                if (!remove)
                {
                    // Selecting from the first paragraph's start to the last one's end makes the
                    // command cover every selected paragraph.
                    editor.Selection.Select(paragraphs[0].ContentStart,
                        paragraphs[paragraphs.Length - 1].ContentEnd);
                    command.Execute(null, editor);
                }
                editor.Selection.Select(selectionStart, selectionEnd);
            }
            finally { editor.EndChange(); }
        }

        /// <summary>
        /// Returns true when a box was toggled, so the caller can mark the click as handled.
        /// </summary>
        internal static bool TryToggleAt(RichTextBox editor, Point position)
        {
            var marker = FindMarkerAt(editor, position);
            if (marker == null) return false;
            ToggleMarker(editor, marker);
            return true;
        }

        /// <summary>
        /// Finds the paragraph at or nearest the point, then accepts the point only if it lies
        /// within the glyph's bounds widened by one unit on each side. Read-only editors never
        /// report a marker, which also keeps the hand cursor off.
        /// </summary>
        private static Marker FindMarkerAt(RichTextBox editor, Point position)
        {
            if (editor.IsReadOnly
                || !(editor.GetPositionFromPoint(position, true)?.Paragraph is Paragraph paragraph))
                return null;
            var marker = FindMarker(paragraph);
            if (marker == null) return null;
            var bounds = BoundsOf(marker.Start, marker.GlyphEnd);
            // Bounds are empty when layout is stale or the glyph's edges fall on different lines,
            // as BoundsOf checks.
            if (bounds.IsEmpty) return null;
            // The check box sits immediately left of its first content character, so a
            // point on either side of that single glyph boundary belongs to the pair.
            bounds.Inflate(1, 0);
            return bounds.Contains(position) ? marker : null;
        }

        internal static bool TryToggleAtCaret(RichTextBox editor)
        {
            if (editor.IsReadOnly || !editor.Selection.IsEmpty) return false;
            var marker = FindMarker(editor.CaretPosition.Paragraph);
            // Only a caret inside the prefix toggles. A caret at marker.End, just after the space,
            // is left to normal editing.
            if (marker == null || editor.CaretPosition.CompareTo(marker.End) >= 0) return false;
            ToggleMarker(editor, marker);
            return true;
        }

        /// <summary>
        /// Removes the whole prefix in one step when the caret sits inside it, or after it with no
        /// text in between. A caret at the very start of the paragraph is left to normal Backspace,
        /// which merges with the previous paragraph.
        /// </summary>
        internal static bool TryBackspace(RichTextBox editor)
        {
            if (editor.IsReadOnly || !editor.Selection.IsEmpty) return false;
            var caret = editor.CaretPosition;
            var marker = FindMarker(caret.Paragraph);
            if (marker == null || caret.CompareTo(marker.Start) <= 0
                || (caret.CompareTo(marker.End) > 0 && !string.IsNullOrEmpty(
                    new TextRange(marker.End, caret).Text))) return false;
            new TextRange(marker.Start, marker.End).Text = string.Empty;
            return true;
        }

        internal static bool TryEnter(RichTextBox editor)
        {
            if (editor.IsReadOnly) return false;
            var selection = editor.Selection;
            // The start is resolved forward and the end backward, so selection edges lying on
            // element boundaries count toward the paragraph they touch. Both must fall in the same
            // task paragraph.
            var paragraph = selection.Start.GetInsertionPosition(Ahead)?.Paragraph;
            var marker = FindMarker(paragraph);
            if (marker == null
                || selection.End.GetInsertionPosition(Behind)?.Paragraph != paragraph) return false;
            editor.BeginChange();
            try
            {
                // The deletion never begins inside the prefix. A selection that starts in the
                // marker only loses the text after it.
                var replacementStart = selection.Start.CompareTo(marker.End) >= 0
                    ? selection.Start : marker.End;
                if (selection.End.CompareTo(replacementStart) > 0)
                    new TextRange(replacementStart, selection.End).Text = string.Empty;
                // An empty task row ends the list. Embedded elements have no text, so the second
                // check keeps a row that holds only such an element from counting as empty.
                if (string.IsNullOrWhiteSpace(new TextRange(marker.End, paragraph.ContentEnd).Text)
                    && !ContainsEmbeddedElement(marker.End, paragraph.ContentEnd))
                {
                    // Remove the marker without adding an empty paragraph.
                    new TextRange(marker.Start, marker.End).Text = string.Empty;
                    selection.Select(paragraph.ContentStart, paragraph.ContentStart);
                    return true;
                }
                // When the break falls right after the prefix, all the text moves down. If the row
                // was checked, the check moves with it: for "☑ buy milk" with the caret after the
                // space, the new empty row above becomes ☐ and "buy milk" keeps ☑.
                bool splitsTask = string.IsNullOrEmpty(new TextRange(marker.End, replacementStart).Text);
                bool checkedTask = marker.Checked && splitsTask;
                // InsertParagraphBreak returns a position in the new paragraph, and that paragraph
                // receives the new marker.
                var newParagraph = replacementStart.InsertParagraphBreak().Paragraph;
                if (checkedTask) SetMarker(marker, false);
                var newMarker = AddMarker(newParagraph, checkedTask);
                selection.Select(newMarker.End, newMarker.End);
                return true;
            }
            finally { editor.EndChange(); }
        }

        /// <summary>
        /// Walks every context position in the range and stops at the first embedded element.
        /// </summary>
        private static bool ContainsEmbeddedElement(TextPointer start, TextPointer end)
        {
            for (var position = start; position != null && position.CompareTo(end) < 0;
                 position = position.GetNextContextPosition(Ahead))
            {
                if (position.GetPointerContext(Ahead) == TextPointerContext.EmbeddedElement) return true;
            }
            return false;
        }

        private static void ToggleMarker(RichTextBox editor, Marker marker)
        {
            editor.BeginChange();
            try { SetMarker(marker, !marker.Checked); }
            finally { editor.EndChange(); }
        }

        /// <summary>
        /// Replaces only the glyph. The space and the pointers around it stay in place, and the
        /// symbol font is set again on the new glyph.
        /// </summary>
        private static void SetMarker(Marker marker, bool isChecked)
        {
            new TextRange(marker.Start, marker.GlyphEnd)
            {
                Text = (isChecked ? Done : Pending).ToString(),
            }.ApplyPropertyValue(TextElement.FontFamilyProperty, SymbolFont);
        }

        /// <summary>
        /// Puts the glyph and space runs before any existing content, then reads the result back
        /// through FindMarker to get its pointers.
        /// </summary>
        private static Marker AddMarker(Paragraph paragraph, bool isChecked)
        {
            var glyph = new Run((isChecked ? Done : Pending).ToString()) { FontFamily = SymbolFont };
            var space = new Run(" ") { FontFamily = SpaceFont };
            var first = paragraph.Inlines.FirstInline;
            if (first == null) { paragraph.Inlines.Add(glyph); paragraph.Inlines.Add(space); }
            else { paragraph.Inlines.InsertBefore(first, glyph); paragraph.Inlines.InsertBefore(first, space); }
            return FindMarker(paragraph);
        }

        /// <summary>
        /// A marker is exactly two insertion positions at the paragraph start: one glyph, then one
        /// space, both inside the paragraph. Paragraphs in native lists never count, which keeps
        /// the two kinds of list apart.
        /// </summary>
        private static Marker FindMarker(Paragraph paragraph)
        {
            if (paragraph == null || NativeList(paragraph) != null) return null;
            var start = paragraph.ContentStart.GetInsertionPosition(Ahead);
            // The first insertion position must lie in this paragraph and before its end. An empty
            // paragraph fails this check.
            if (start == null || start.Paragraph != paragraph || start.CompareTo(paragraph.ContentEnd) >= 0)
                return null;
            var glyphEnd = start.GetNextInsertionPosition(Ahead);
            if (glyphEnd == null || glyphEnd.CompareTo(paragraph.ContentEnd) > 0) return null;
            string glyph = new TextRange(start, glyphEnd).Text;
            if (glyph.Length != 1 || (glyph[0] != Pending && glyph[0] != Done)) return null;
            var end = glyphEnd.GetNextInsertionPosition(Ahead);
            if (end == null || end.CompareTo(paragraph.ContentEnd) > 0
                || new TextRange(glyphEnd, end).Text != " ") return null;
            return new Marker { Start = start, GlyphEnd = glyphEnd, End = end, Checked = glyph[0] == Done };
        }

        /// <summary>
        /// Always yields the paragraph at the selection start, then walks forward through element
        /// starts. A paragraph is included only if its first insertion position comes before the
        /// selection end, so a selection that ends at the start of a paragraph leaves that
        /// paragraph out.
        /// </summary>
        private static IEnumerable<Paragraph> SelectedParagraphs(RichTextBox editor)
        {
            var start = editor.Selection.Start.GetInsertionPosition(Ahead)?.Paragraph;
            if (start == null) yield break;
            yield return start;
            if (editor.Selection.IsEmpty) yield break;
            var end = editor.Selection.End;
            for (var position = start.ElementEnd; position != null && position.CompareTo(end) < 0;
                 position = position.GetNextContextPosition(Ahead))
            {
                if (position.GetPointerContext(Ahead) != TextPointerContext.ElementStart) continue;
                if (position.GetAdjacentElement(Ahead) is Paragraph paragraph
                    && paragraph.ContentStart.GetInsertionPosition(Ahead).CompareTo(end) < 0)
                    yield return paragraph;
            }
        }

        private static bool AllSelected(RichTextBox editor, Func<Paragraph, bool> matches)
        {
            bool any = false;
            // Stops at the first paragraph that does not match. An empty selection set gives
            // false, not true.
            foreach (var paragraph in SelectedParagraphs(editor)) { if (!matches(paragraph)) return false; any = true; }
            return any;
        }

        /// <summary>
        /// Only a paragraph whose direct parent is a ListItem inside a List counts as a native list
        /// row.
        /// </summary>
        private static List NativeList(Paragraph paragraph)
            => (paragraph?.Parent as ListItem)?.Parent as List;

        private static RoutedCommand NativeListCommand(bool numbered)
            => numbered ? EditingCommands.ToggleNumbering : EditingCommands.ToggleBullets;

        /// <summary>
        /// Relies on the order of the TextMarkerStyle enum, where LowerRoman through Decimal are
        /// numbered styles and Disc through Box are bullet styles. None maps to null.
        /// </summary>
        private static RoutedCommand NativeListCommand(Paragraph paragraph)
        {
            var style = NativeList(paragraph)?.MarkerStyle ?? TextMarkerStyle.None;
            if (style >= TextMarkerStyle.LowerRoman && style <= TextMarkerStyle.Decimal)
                return NativeListCommand(true);
            if (style >= TextMarkerStyle.Disc && style <= TextMarkerStyle.Box)
                return NativeListCommand(false);
            return null;
        }

        /// <summary>
        /// Selects each listed paragraph in turn and runs its own toggle command to unwrap it, so
        /// the selection is left changed afterward.
        /// </summary>
        private static void RemoveNativeLists(RichTextBox editor, Paragraph[] paragraphs)
        {
            foreach (var paragraph in paragraphs)
            {
                var list = NativeList(paragraph);
                if (list == null) continue;
                editor.Selection.Select(paragraph.ContentStart, paragraph.ContentEnd);
                var command = NativeListCommand(paragraph) ?? EditingCommands.ToggleBullets;
                if (!command.CanExecute(null, editor)) continue;
                // A list whose style is None maps to no command. It is set to Disc for a moment so
                // ToggleBullets treats it as a bullet list, and the finally block then sets None
                // again.
                if (list.MarkerStyle != TextMarkerStyle.None)
                {
                    command.Execute(null, editor);
                    continue;
                }
                // The next item is captured before the command runs, because afterward it may
                // belong to a different List, which is also reset to None.
                var nestedItem = ((ListItem)paragraph.Parent).NextListItem;
                list.MarkerStyle = TextMarkerStyle.Disc;
                try { command.Execute(null, editor); }
                finally
                {
                    list.MarkerStyle = TextMarkerStyle.None;
                    if (nestedItem?.Parent is List nestedList)
                        nestedList.MarkerStyle = TextMarkerStyle.None;
                }
            }
        }

        /// <summary>
        /// Takes the horizontal span between the two pointers and the vertical overlap of their
        /// character boxes. It rejects overlaps smaller than half the shorter box: a top of 0 and
        /// bottom of 20 against a top of 18 and bottom of 38 overlap by 2, which is less than 10,
        /// so the result is empty.
        /// </summary>
        private static Rect BoundsOf(TextPointer start, TextPointer end)
        {
            if (!start.HasValidLayout || !end.HasValidLayout) return Rect.Empty;
            var first = start.GetCharacterRect(Ahead);
            var last = end.GetCharacterRect(Behind);
            if (first.IsEmpty || last.IsEmpty) return Rect.Empty;
            double top = Math.Max(first.Top, last.Top);
            double height = Math.Min(first.Bottom, last.Bottom) - top;
            if (height < Math.Min(first.Height, last.Height) / 2.0) return Rect.Empty;
            return new Rect(Math.Min(first.X, last.X), top, Math.Abs(last.X - first.X), height);
        }

        /// <summary>
        /// Start lies before the glyph, GlyphEnd between the glyph and the space, and End after the
        /// space.
        /// </summary>
        private sealed class Marker
        {
            internal TextPointer Start, GlyphEnd, End;
            internal bool Checked;
        }

        /// <summary>
        /// The adorner is invisible to hit testing, so clicks on a tinted box still reach the
        /// editor.
        /// </summary>
        private sealed class CompletedRows : Adorner
        {
            private readonly RichTextBox editor;
            private AdornerLayer layer;

            internal CompletedRows(RichTextBox editor) : base(editor)
            {
                this.editor = editor;
                IsHitTestVisible = false;
            }

            /// <summary>
            /// When there is no adorner layer, layer stays null and a later call to Connect tries
            /// again.
            /// </summary>
            internal void Connect()
            {
                if (layer != null) return;
                layer = AdornerLayer.GetAdornerLayer(editor);
                layer?.Add(this);
            }

            internal void Disconnect()
            {
                layer?.Remove(this);
                layer = null;
            }

            /// <summary>
            /// Hit-tests the top-left and bottom-right corners to find the first and last visible
            /// paragraphs, then tints each checked box between them. The clip keeps drawing inside
            /// the editor, and the two Pop calls match the two pushes.
            /// </summary>
            protected override void OnRender(DrawingContext context)
            {
                if (editor.ActualWidth <= 0 || editor.ActualHeight <= 0) return;
                var first = editor.GetPositionFromPoint(new Point(1, 1), true)?.Paragraph;
                var last = editor.GetPositionFromPoint(
                    new Point(editor.ActualWidth - 1, editor.ActualHeight - 1), true)?.Paragraph;
                if (first == null || last == null) return;
                var color = editor.TryFindResource("NoteIconHoverBrush") as Brush ?? editor.Foreground;
                context.PushClip(new RectangleGeometry(new Rect(editor.RenderSize)));
                context.PushOpacity(0.17);
                for (var paragraph = first; paragraph != null && paragraph.ElementStart.CompareTo(last.ElementEnd) < 0;
                     paragraph = NextParagraph(paragraph))
                {
                    var marker = FindMarker(paragraph);
                    if (marker?.Checked != true) continue;
                    var bounds = BoundsOf(marker.Start, marker.GlyphEnd);
                    if (bounds.IsEmpty) continue;
                    // Shrink the drawn square without moving its center, keeping the box visually tight.
                    bounds.Inflate(-bounds.Width * 0.17, -bounds.Height * 0.19);
                    context.DrawRoundedRectangle(color, null, bounds, 2, 2);
                }
                context.Pop();
                context.Pop();
            }

            /// <summary>
            /// Returns the next Paragraph in document order, including one nested in a list or
            /// another block, or null when none follows.
            /// </summary>
            private static Paragraph NextParagraph(Paragraph paragraph)
            {
                for (var position = paragraph.ElementEnd; position != null;
                     position = position.GetNextContextPosition(Ahead))
                {
                    if (position.GetPointerContext(Ahead) == TextPointerContext.ElementStart
                        && position.GetAdjacentElement(Ahead) is Paragraph next) return next;
                }
                return null;
            }
        }
    }
}
