/*
 * Connects incoming and outgoing file transfers to the cloud account through a single transfer
 * window paired with its session. The constructor subscribes to account changes, applies
 * preferences and starts reception; incoming offers may arrive on any thread and are marshalled
 * onto the dispatcher captured at construction. There, an offer goes either to the session or
 * straight to FileTransferProtocol.ReceiveAsync when the window cannot show it. The window and
 * session are created together on demand and cleared together when that window closes. A finished
 * session raises a bottom-right notice card if the window is hidden or minimized; the card closes
 * itself after seven seconds, and most methods return early once the workspace is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VelleTix.utils;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Transfer;

internal sealed class TransferWorkspace : IDisposable
{
    private readonly Action showAccount;
    private readonly CloudSync cloud;
    private readonly FileTransferReception reception;
    /// <summary>
    /// The dispatcher of the constructing thread; windows and notices are created on it, so the
    /// workspace should be built on the UI thread.
    /// </summary>
    private readonly Dispatcher dispatcher;
    private TransferWindow? window;
    private TransferSession? session;
    private Window? notice;
    private bool disposed;

    internal bool CanOpenToolbox => !disposed && this.reception.IsSignedIn;

    internal TransferWorkspace(CloudSync cloud, Action showAccount)
    {
        this.cloud = cloud;
        this.showAccount = showAccount;
        this.dispatcher = Dispatcher.CurrentDispatcher;
        this.reception = new FileTransferReception(cloud, PresentIncomingAsync);
        cloud.Changed += this.AccountChanged;
        // Preferences are applied before Start, so reception begins with its enabled and
        // background flags already set.
        this.ApplyBackgroundPreference();
        this.reception.Start();
    }

    internal void Show()
    {
        if (this.disposed)
        {
            return;
        }
        if (this.CanOpenToolbox)
        {
            this.EnsureWindow().Present();
        }
        else
        {
            this.showAccount?.Invoke();
        }
    }

    internal void ApplyBackgroundPreference()
    {
        if (this.disposed)
        {
            return;
        }
        // Incognito turns reception off entirely; background receiving is a separate flag.
        this.reception.SetEnabled(!Storage.Incognito);
        this.reception.SetBackgroundEnabled(InitConfig.FileTransferBackgroundReceive);
        if (!this.reception.IsSignedIn)
        {
            this.AccountChanged();
        }
        else if (this.window is not null)
        {
            this.window.ShowInTaskbar = InitConfig.ShowTaskbarIcons;
        }
    }

    private TransferWindow EnsureWindow()
    {
        // The window of an ended session is asked to close first; if its Closed handler has
        // cleared the field by the next check, a fresh window and session are built.
        if (this.session?.HasEnded == true)
        {
            this.window?.CloseForSession();
        }
        if (this.window is not null)
        {
            return this.window;
        }
        // Declared before the session because the session's confirm callback needs the window,
        // which in turn needs the session; the lambda reads the variable when called, after it has
        // been assigned.
        TransferWindow? currentWindow = null;
        var currentSession = new TransferSession(this.reception, (offer, token) => currentWindow!.ConfirmAsync(offer, token));
        currentWindow = new TransferWindow(currentSession);
        this.window = currentWindow;
        this.session = currentSession;
        currentSession.Finished += this.NotifyBackground;
        currentWindow.IsVisibleChanged += (_, _) => this.UpdateListener();
        currentWindow.StateChanged += (_, _) => this.UpdateListener();
        // Every close unhooks and disposes its own session, but fields are cleared and reception
        // resumed only if this window is still the current one, so a late close of a replaced
        // window cannot wipe its successor.
        currentWindow.Closed += (_, _) =>
        {
            currentSession.Finished -= this.NotifyBackground;
            currentSession.Dispose();
            if (!ReferenceEquals(this.window, currentWindow))
            {
                return;
            }
            this.window = null;
            this.session = null;
            if (!this.disposed)
            {
                this.reception.SetSuspended(false);
                this.UpdateListener();
            }
        };
        return currentWindow;
    }

    private void UpdateListener()
    {
        if (!this.disposed)
        {
            // The tool counts as active only while a window exists and reports it is listening;
            // visibility and window-state changes rerun this.
            this.reception.SetToolActive(this.window?.IsListening == true);
        }
    }

    private Task PresentIncomingAsync(IFileTransferConnection connection, IncomingTransfer offer, CancellationToken token)
    {
        if (!this.dispatcher.CheckAccess())
        {
            // Unwrap returns the inner receive task, so the caller waits for the whole transfer
            // rather than just the dispatch.
            return this.dispatcher.InvokeAsync(() => this.PresentIncomingAsync(connection, offer, token)).Task.Unwrap();
        }
        if (this.disposed || token.IsCancellationRequested || !this.reception.IsSignedIn)
        {
            return Task.CompletedTask;
        }
        // This may create the window just to ask whether it can show the offer; if it cannot, the
        // session is bypassed.
        if (!this.EnsureWindow().CanShowIncoming)
        {
            return FileTransferProtocol.ReceiveAsync(connection, offer, _ => null!, token: token);
        }
        // The session is non-null here because EnsureWindow sets it together with the window.
        return this.session!.ReceiveIncomingAsync(connection, offer, token);
    }

    private void AccountChanged()
    {
        if (!this.dispatcher.CheckAccess())
        {
            this.dispatcher.BeginInvoke(this.AccountChanged);
            return;
        }
        // && binds before ||: this returns when disposed, or when signed in with no session or an
        // unfinished one; signing out or an ended session closes the notice and the window.
        if (this.disposed || this.reception.IsSignedIn && this.session?.HasEnded != true)
        {
            return;
        }
        this.notice?.Close();
        this.window?.CloseForSession();
    }

    private void NotifyBackground()
    {
        // Notices appear only when a window exists but is hidden or minimized, and the account is
        // still signed in.
        if (this.disposed || this.window is null || (this.window.IsVisible && this.window.WindowState != WindowState.Minimized) || !this.reception.IsSignedIn)
        {
            return;
        }
        if (this.session!.Succeeded)
        {
            var folder = this.session.SavedFolder;
            // The folder button is offered only when a saved folder is known; if opening it fails,
            // the window is reopened with a status message instead.
            ShowNotice(this.session.IsReceiving ? "文件已接收" : "文件已传输", this.session.FileLabel, folder is null ? null : "打开文件夹",
                folder is null ? null : () =>
                {
                    if (TransferWindow.OpenDirectory(folder))
                    {
                        return;
                    }
                    this.Show();
                    this.session?.SetStatus("保存文件夹已不可用。");
                });
        }
        else if (this.session.Failed)
        {
            ShowNotice(this.session.IsReceiving ? "接收失败" : "传输失败", this.session.Status, "查看", this.Show);
        }
        else if (this.session.Declined)
        {
            ShowNotice("对方没有接收", this.session.FileLabel, "查看", this.Show);
        }
    }

    private void ShowNotice(string title, string? details, string? button, Action? action)
    {
        this.notice?.Close();
        // Theme resources are ensured before the resource references below are set.
        DesktopCardTheme.Ensure();
        var notification = new Window
        {
            Title = title,
            Width = 286,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            ShowActivated = false,
            ShowInTaskbar = false,
            Topmost = true,
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Microsoft YaHei UI")
        };
        var stack = new StackPanel();
        var heading = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14 };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
        stack.Children.Add(heading);
        if (!string.IsNullOrWhiteSpace(details))
        {
            // MaxHeight cuts long details off at about three lines.
            var text = new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, MaxHeight = 54, Margin = new Thickness(0, 4, 0, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
            stack.Children.Add(text);
        }
        if (action is not null)
        {
            var actionButton = new Button { Content = button, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5, 0, 0), MinHeight = 26 };
            actionButton.SetResourceReference(Control.BackgroundProperty, "CardTheme.Field");
            actionButton.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            actionButton.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
            actionButton.Click += (_, _) =>
            {
                // The card closes before the action runs, so an action that opens another notice
                // does not find this one still open.
                notification.Close();
                action();
            };
            stack.Children.Add(actionButton);
        }
        var border = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(11, 9, 11, 9),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        border.SetResourceReference(Border.BackgroundProperty, "CardTheme.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
        notification.Content = border;
        // Measuring with unbounded height gives DesiredSize before Show, so the card can be placed
        // 14 pixels in from the bottom-right corner of the work area, which excludes the taskbar.
        notification.Measure(new Size(notification.Width, double.PositiveInfinity));
        var area = SystemParameters.WorkArea;
        notification.Left = area.Right - notification.Width - 14;
        notification.Top = area.Bottom - notification.DesiredSize.Height - 14;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        timer.Tick += (_, _) => notification.Close();
        // Stops the timer however the card closes (timeout, button or replacement), and clears the
        // field only if no newer card has taken its place.
        notification.Closed += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(this.notice, notification))
            {
                this.notice = null;
            }
        };
        this.notice = notification;
        notification.Show();
        timer.Start();
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }
        // Set before closing anything, so Closed handlers triggered below see the flag and skip
        // resuming reception; a second Dispose returns at the check above.
        this.disposed = true;
        this.cloud.Changed -= this.AccountChanged;
        this.reception.Dispose();
        this.notice?.Close();
        this.window?.CloseForSession();
    }
}
