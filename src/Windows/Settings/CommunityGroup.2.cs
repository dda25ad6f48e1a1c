/*
 * Builds a clickable link that shows a themed card holding an embedded QR image in a popup above
 * the link. Each entry gets one popup. Its card is built on the first click and dropped whenever
 * the popup closes, so the image is decoded again on the next open. The popup closes on a click
 * outside, on Escape, or when the owner window is moved, deactivated or closed.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelleTix.Windows.Settings;

static class CommunityGroup
{
    internal static TextBlock CreateEntry(Window owner)
    {
        // StaysOpen false lets a click anywhere outside the popup close it.
        var popup = new Popup
        {
            Placement = PlacementMode.Top, AllowsTransparency = true,
            StaysOpen = false
        };
        var link = FeatureWindow.Link("q群 123456789", () =>
        {
            // The card is created only when missing, because the Closed handler below clears
            // Child.
            popup.Child ??= CreateCard();
            popup.IsOpen = true;
        });
        AutomationProperties.SetHelpText(link, "打开小羊工具箱群二维码");
        var entry = new TextBlock(link)
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        popup.PlacementTarget = entry;
        // Placement Top puts the card above the entry, and the negative offset lifts it 3 more
        // pixels.
        popup.VerticalOffset = -3;
        link.PreviewKeyDown += (_, args) =>
        {
            // Escape is consumed only while the popup is open, so at other times it still reaches
            // the window.
            if (args.Key != Key.Escape || !popup.IsOpen) return;
            args.Handled = true;
            popup.IsOpen = false;
        };
        owner.LocationChanged += (_, _) => popup.IsOpen = false;
        owner.Deactivated += (_, _) => popup.IsOpen = false;
        owner.Closed += (_, _) => popup.IsOpen = false;
        popup.Closed += (_, _) => popup.Child = null;
        return entry;
    }

    private static Border CreateCard()
    {
        var source = new BitmapImage();
        source.BeginInit();
        source.UriSource = new Uri(
            "pack://application:,,,/VelleTix.WpfPreview;component/Resources/CommunityGroupQr.jpg");
        // OnLoad decodes the whole resource during EndInit, and Freeze then makes the bitmap
        // read-only.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.EndInit();
        source.Freeze();
        var image = new Image
        {
            Width = 190, Height = 190, Source = source
        };
        AutomationProperties.SetName(image, "小羊工具箱 QQ 群二维码");
        RenderOptions.SetBitmapScalingMode(image,
            BitmapScalingMode.HighQuality);
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            Child = image
        };
        card.SetResourceReference(Border.BackgroundProperty,
            "CardTheme.Surface");
        card.SetResourceReference(Border.BorderBrushProperty,
            "CardTheme.Line");
        return card;
    }
}
