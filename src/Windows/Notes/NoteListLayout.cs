/*
 * Supplies the decorator padding for WPF List elements through a multi-binding converter. It also
 * defines an inheritable attached flag that WithoutBulletScaling switches off for a document while
 * an action runs, then puts back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;

namespace VelleTix.Windows.Notes;

internal sealed class NoteListLayout : IMultiValueConverter {
    public static readonly DependencyProperty ScaleBulletsProperty = DependencyProperty.RegisterAttached(
        "ScaleBullets", typeof(bool), typeof(NoteListLayout),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetScaleBullets(DependencyObject element) => (bool)element.GetValue(ScaleBulletsProperty);
    public static void SetScaleBullets(DependencyObject element, bool value) => element.SetValue(ScaleBulletsProperty, value);

    // Turns bullet scaling off while action runs, then restores the document's previous local value
    internal static void WithoutBulletScaling(FlowDocument document, Action action) {
        // The local value is read so that the finally block can tell a value that was never set,
        // which it clears, from one that was set, which it restores.
        var old = document.ReadLocalValue(ScaleBulletsProperty);
        SetScaleBullets(document, false);
        try {
            action();
        }
        finally {
            if (ReferenceEquals(old, DependencyProperty.UnsetValue)) {
                document.ClearValue(ScaleBulletsProperty);
            }
            else {
                document.SetValue(ScaleBulletsProperty, old);
            }
        }
    }

    /// <summary>
    /// Expects the list, its padding, a font size, a flag and a marker style. The font size
    /// replaces the padding only when the flag is true, the marker is Disc and the list has no
    /// local font size. For example, size 18 and padding 24 give 18, while a square marker gives
    /// 24.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
        if (values[0] is not List list || values[1] is not double padding) {
            return DependencyProperty.UnsetValue;
        }
        var decoratorPadding =
            values[2] is double fontSize && values[3] is true && values[4] is TextMarkerStyle.Disc &&
                list.ReadLocalValue(TextElement.FontSizeProperty) == DependencyProperty.UnsetValue
                ? fontSize
                : padding;
        return decoratorPadding;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
        throw new NotSupportedException();
    }
}
