/*
 * Removes foreground colours from a FlowDocument when they equal one of a fixed set of dark inks
 * or any theme's text colour, so that text inherits the active theme's colour again. The colour
 * set is built once, from four fixed colours plus each NoteTheme's Text RGB and its brush colour.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelleTix.Windows.Notes
{
    internal static class NoteDocumentColors
    {
        static readonly HashSet<Color> AutomaticInks = BuildAutomaticInks();

        internal static void RestoreThemeInheritance(FlowDocument document)
        {
            ClearAutomaticInk(document);
            // Walks every element start in the document and checks each TextElement's own
            // foreground; the document itself was handled above.
            for (TextPointer pointer = document.ContentStart; pointer != null;
                pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward)
                    != TextPointerContext.ElementStart)
                    continue;
                TextElement element = pointer.GetAdjacentElement(LogicalDirection.Forward)
                    as TextElement;
                if (element != null)
                    ClearAutomaticInk(element);
            }
        }

        static void ClearAutomaticInk(DependencyObject element)
        {
            // Only a locally set, fully opaque solid brush is considered, so styled, inherited or
            // translucent colours stay.
            if (!(element.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush brush)
                || brush.Opacity != 1)
                return;
            if (AutomaticInks.Contains(brush.Color))
                element.ClearValue(TextElement.ForegroundProperty);
        }

        static HashSet<Color> BuildAutomaticInks()
        {
            HashSet<Color> colors = new HashSet<Color>
            {
                Colors.Black,
                Color.FromRgb(29, 29, 31),
                Color.FromRgb(37, 47, 58),
                Color.FromRgb(74, 61, 30)
            };
            foreach (NoteTheme theme in NoteTheme.All)
            {
                // FromRgb sets alpha to 255, so a theme colour matches only opaque brushes of the
                // same RGB.
                colors.Add(Color.FromRgb(theme.Text.R, theme.Text.G, theme.Text.B));
                if (VelleTix.Windows.Presentation.NoteThemeBrushes.Text(theme) is
                    SolidColorBrush text)
                    colors.Add(text.Color);
            }
            return colors;
        }
    }
}
