/*
 * Builds a themed tooltip that lists labelled times. Create lays out one grid row per (symbol,
 * value) pair and passes each value through Format. Format turns a missing or default time into a
 * fixed placeholder string; otherwise it renders local month, day and 24-hour time, adding the
 * year only outside the current year. Colours are resource references, so a theme change repaints
 * an open tip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VelleTix.Windows.Presentation
{
    internal static class RecordedTimeTip
    {
        internal static RoundedToolTip Create(IEnumerable<(string Symbol, DateTime? Value)> rows)
        {
            // Two auto-width columns hold the symbol and then the value; MaxWidth 320 together
            // with wrapping in each cell keeps long values from widening the tip.
            var grid = new Grid { MaxWidth = 320 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foreach (var row in rows)
            {
                int index = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Every row after the first gets 3 units of top margin, so the spacing appears
                // only between rows.
                double top = index == 0 ? 0 : 3;
                var symbol = Cell(row.Symbol, "CardTheme.Icon", new Thickness(0, top, 10, 0));
                var value = Cell(Format(row.Value), "CardTheme.Ink", new Thickness(0, top, 0, 0));
                Grid.SetRow(symbol, index);
                Grid.SetRow(value, index);
                Grid.SetColumn(value, 1);
                grid.Children.Add(symbol);
                grid.Children.Add(value);
            }
            var tip = new RoundedToolTip
            {
                Content = grid,
                Padding = new Thickness(10, 7, 10, 7)
            };
            DesktopCardTheme.UseOn(tip);
            tip.SetResourceReference(Control.BackgroundProperty, "CardTheme.Surface");
            tip.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
            tip.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            return tip;
        }

        internal static string Format(DateTime? value)
        {
            // Null and default(DateTime) both land here, because GetValueOrDefault turns null into
            // the default.
            if (value.GetValueOrDefault() == default(DateTime))
            {
                return "未记录";
            }
            // UTC values are converted to local time; Local and Unspecified kinds are shown
            // unchanged.
            var local = (value.Value.Kind == DateTimeKind.Utc ? value.Value.ToLocalTime() : value.Value);
            string format = local.Year == DateTime.Today.Year ? "M'月'd'日' HH:mm" : "yyyy'年'M'月'd'日' HH:mm";
            // Invariant culture keeps digits and separators independent of the user's culture, and
            // the quoted characters in the format are literals.
            return local.ToString(format, CultureInfo.InvariantCulture);
        }

        private static TextBlock Cell(string value, string inkResource, Thickness margin)
        {
            var cell = new TextBlock
            {
                Text = value,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin
            };
            cell.SetResourceReference(TextBlock.ForegroundProperty, inkResource);
            return cell;
        }
    }
}
