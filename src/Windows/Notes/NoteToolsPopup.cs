using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes;

/// <summary>
/// The small panel under a note's tools button; its entry opens the file transfer tools. The
/// note window decides when it opens and closes.
/// </summary>
internal sealed class NoteToolsPopup : Popup
{
    internal NoteToolsPopup(UIElement target, Action openTools)
    {
        PlacementTarget = target;
        Placement = PlacementMode.Bottom;
        StaysOpen = true;
        AllowsTransparency = true;
        FileTransfer = new Button { Content = "文件互传", Padding = new Thickness(12, 6, 12, 6), Focusable = true, BorderThickness = new Thickness(0) };
        FileTransfer.SetResourceReference(Control.BackgroundProperty, DesktopCardTheme.Tint);
        FileTransfer.SetResourceReference(Control.ForegroundProperty, DesktopCardTheme.Ink);
        FileTransfer.Click += (_, _) => openTools();
        var panel = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4), Child = FileTransfer };
        panel.SetResourceReference(Border.BackgroundProperty, DesktopCardTheme.Tint);
        panel.SetResourceReference(Border.BorderBrushProperty, DesktopCardTheme.Line);
        Child = panel;
    }

    internal Button FileTransfer { get; }
}
