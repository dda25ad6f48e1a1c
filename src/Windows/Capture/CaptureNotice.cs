/*
 * Shows a short, non-activating, topmost message window that closes itself 2.5 seconds after it
 * loads. It centers on its owner when that owner is visible, and on the screen otherwise. Its card
 * colors come from dynamically referenced theme resources.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Capture;

internal sealed class CaptureNotice : Window
{
    internal CaptureNotice(string message, Window? owner)
    {
        DesktopCardTheme.Ensure();
        // An owner that is not visible is dropped, so the notice centers on the screen instead.
        Owner = owner?.IsVisible == true ? owner : null;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowActivated = ShowInTaskbar = false;
        Topmost = true;
        Title = message;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        var text = new TextBlock { Text = message, FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 270 };
        // Resource references let theme changes apply while the notice is open;
        // DesktopCardTheme.Ensure runs before any reference is set.
        text.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
        var surface = new Border
        {
            Child = text,
            Padding = new Thickness(15, 9, 15, 9),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1)
        };
        surface.SetResourceReference(Border.BackgroundProperty, "CardTheme.Surface");
        surface.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
        // The polite live setting lets screen readers announce the message without interrupting.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        Content = surface;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5d) };
        timer.Tick += (_, _) => Close();
        // The countdown starts at Loaded; stopping it on Closed ends the ticks once the window is
        // gone.
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }
}
