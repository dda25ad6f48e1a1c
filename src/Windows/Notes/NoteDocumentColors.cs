using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes
{
    // Clears local foreground brushes whose color is one of the known theme inks,
    // so that text inherits the ink of the current theme. Other explicit inks stay.
    internal static class NoteDocumentColors
    {
        /// <summary>
        /// Built once on first use; theme inks are read from NoteTheme.All at that time.
        /// </summary>
        private static readonly HashSet<Color> AutomaticInks = BuildAutomaticInks();

        internal static void RestoreThemeInheritance(FlowDocument document)
        {
            // The loop only finds elements after ContentStart, so the document is handled
            // separately.
            ClearAutomaticInk(document);
            for (var position = document.ContentStart; position != null;
                 position = position.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (position.GetPointerContext(LogicalDirection.Forward)
                    != TextPointerContext.ElementStart
                    || !(position.GetAdjacentElement(LogicalDirection.Forward) is TextElement element)) continue;
                ClearAutomaticInk(element);
            }
        }

        private static void ClearAutomaticInk(DependencyObject element)
        {
            // Inherited values are already absent; only local inks are candidates.
            if (element.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush brush
                && brush.Opacity == 1
                && AutomaticInks.Contains(brush.Color))
                element.ClearValue(TextElement.ForegroundProperty);
        }

        // Fixed known inks, plus the text ink and text brush color of every theme.
        private static HashSet<Color> BuildAutomaticInks()
        {
            // These fixed inks are cleared even when no theme in NoteTheme.All uses them.
            var colors = new HashSet<Color>
            {
                Colors.Black,
                Color.FromRgb(0x1d, 0x1d, 0x1f),
                Color.FromRgb(0x25, 0x2f, 0x3a),
                Color.FromRgb(0x4a, 0x3d, 0x1e),
                Color.FromRgb(0x2a, 0x3b, 0x43),
                Color.FromRgb(0x28, 0x45, 0x3f),
                Color.FromRgb(0x43, 0x3e, 0x35),
                Color.FromRgb(0x30, 0x3e, 0x4a),
                Color.FromRgb(0x2c, 0x3a, 0x55),
                Color.FromRgb(0x4a, 0x2e, 0x33),
                Color.FromRgb(0x24, 0x42, 0x3a),
                Color.FromRgb(0x3a, 0x2f, 0x55),
                Color.FromRgb(0x39, 0x33, 0x45),
                Color.FromRgb(0x2d, 0x27, 0x22)
            };
            foreach (var theme in NoteTheme.All)
            {
                // Rebuilt from RGB only, so the match is against the fully opaque form of the
                // theme ink.
                colors.Add(Color.FromRgb(theme.Text.R, theme.Text.G, theme.Text.B));
                if (NoteThemeBrushes.Text(theme) is SolidColorBrush brush)
                    colors.Add(brush.Color);
            }
            return colors;
        }
    }
}
