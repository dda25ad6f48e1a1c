/*
 * Builds and drives the account card for cloud sync: either a sign-in form with email, password
 * and a remembered-login dropdown, or a signed-in summary with sync status and actions. Refresh is
 * the single place that derives visibility, enabled state and text from CloudSync's session,
 * NeedsLogin, Busy and status, from Storage.Incognito, and from the panel's own working and
 * registration flags. Login, sync, sign-out, registration and profile editing run as guarded async
 * flows that set a flag, call Refresh, await the work, then Refresh again and show any error in
 * the status row. Requests are cancelled through the panel's lifetime source linked with the sync
 * account-lifetime token, and closing the owner window unhooks every handler and disposes both.
 */
using VelleTix.utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VelleTix.Windows.Presentation;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using ComboBox = System.Windows.Controls.ComboBox;
using MediaColor = System.Windows.Media.Color;

namespace VelleTix.Windows.Settings;

/// <summary>
/// The embedded flag is fixed at construction and switches between two layouts throughout. When
/// false, the card is standalone, with an avatar badge, default buttons and load focus. When true,
/// it sits in a settings page, with a bordered summary, an extra sync-content row and Enter handled
/// in code.
/// </summary>
internal sealed class AccountPanel : ContentControl
{
    private const double CardInset = 14;
    private const double ActionHeight = 32;
    private const string ProfilePencil = "M4,20 L5,15 L16,4 L20,8 L9,19 Z M13,7 L17,11";
    private const string OpenEye = "M2,12 Q6,6 12,6 Q18,6 22,12 Q18,18 12,18 Q6,18 2,12 Z M9,12 A3,3 0 1 1 15,12 A3,3 0 1 1 9,12";
    private const string ClosedEye = "M3,10 Q12,20 21,10 M7,14 L5,17 M12,15 V19 M17,14 L19,17";
    private const string ForgetIcon = "M6,6 L18,18 M18,6 L6,18";
    /// <summary>
    /// Built once for the type and shared by every credential frame this class creates.
    /// </summary>
    private static readonly Style CredentialFrameStyle = CreateCredentialFrameStyle();
    private readonly Window owner;
    private readonly bool embedded;
    private readonly CloudSync sync;
    /// <summary>
    /// Owned by this panel and disposed when the owner window closes.
    /// </summary>
    private readonly CloudApi api = new(null);
    /// <summary>
    /// Cancelled when the owner window closes. Each request links it with the account-lifetime
    /// token, so either event ends the request.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBox email = new() { MaxLength = 254 };
    private readonly PasswordBox password = new() { MaxLength = 128 };
    /// <summary>
    /// Plain-text twin of the password box. Only one of the two is visible at a time, and both
    /// share the same MaxLength, so a value survives switching between them.
    /// </summary>
    private readonly TextBox visiblePassword = new() { MaxLength = 128, Visibility = Visibility.Collapsed };
    private readonly Button login;
    private readonly Button synchronize;
    private readonly Button signOut;
    private readonly Button profile;
    private readonly Button register;
    private readonly StackPanel fields = new();
    private readonly TextBlock accountName = FeatureWindow.Text();
    private readonly TextBlock accountInfo = FeatureWindow.Text(foreground: FeatureWindow.Muted);
    private readonly TextBlock status = FeatureWindow.Text(foreground: FeatureWindow.Muted);
    private readonly TextBlock lastSync = FeatureWindow.Text(foreground: FeatureWindow.Muted);
    private readonly TextBlock syncLabel = FeatureWindow.Text("同步状态：");
    private readonly TextBlock syncTimeLabel = FeatureWindow.Text("同步时间：");
    private readonly Border statusSurface = new();
    private readonly Image avatar = new() { Stretch = Stretch.UniformToFill };
    private readonly TitleLogo fallback = new() { Width = 30, Height = 30 };
    /// <summary>
    /// Second row of the action grid. SetAccountLayout sets its height to 0 or 38.
    /// </summary>
    private readonly RowDefinition secondaryActions = new();
    private readonly Button passwordToggle = IconAction("显示密码", "M3,10 Q12,20 21,10 M7,14 L5,17 M12,15 V19 M17,14 L19,17");
    /// <summary>
    /// True while Run executes an action. Run returns early while it is set, so actions never
    /// overlap.
    /// </summary>
    private bool working;
    /// <summary>
    /// Set once the owner window closes. Pending async flows check it and skip touching the UI.
    /// </summary>
    private bool closed;
    /// <summary>
    /// True while the plain-text password box is shown instead of the masked one.
    /// </summary>
    private bool reveal;
    private bool openingProfile;
    /// <summary>
    /// Non-null while a registration handoff runs. It is both the "registering" flag read by
    /// Refresh and the handle the register button uses to cancel.
    /// </summary>
    private CancellationTokenSource? registrationRequest;
    /// <summary>
    /// The avatar array last handed to the image. It is compared by reference, so the image is
    /// rebuilt only when sync supplies a different array instance.
    /// </summary>
    private byte[]? avatarBytes;
    /// <summary>
    /// The account-lifetime token seen by the last Refresh. A change means the account scope
    /// changed: typed credentials are wiped, and Run discards errors from requests started under
    /// the old token.
    /// </summary>
    private CancellationToken credentialScope;
    private readonly StackPanel accountContent = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Border accountSummary = new() { CornerRadius = new CornerRadius(8) };
    private readonly Border summaryDivider = new() { Height = 1, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBlock syncContentLabel = FeatureWindow.Text("同步内容：");
    private readonly TextBlock syncContent = FeatureWindow.Text("便签（含附图）、待办", foreground: FeatureWindow.Muted);
    private readonly CheckBox rememberPassword = new()
    {
        Content = "记住密码",
        IsChecked = false,
        Margin = new Thickness(0, 9, 0, 0)
    };
    private readonly Popup rememberedLoginMenu = new()
    {
        Placement = PlacementMode.Bottom,
        VerticalOffset = 3,
        StaysOpen = true,
        AllowsTransparency = true
    };
    private readonly StackPanel rememberedLoginRows = new();
    /// <summary>
    /// Index into rememberedLoginRows of the highlighted row, or -1 for none. It is reset whenever
    /// the rows are cleared.
    /// </summary>
    private int highlightedLogin = -1;
    /// <summary>
    /// Suppresses the email TextChanged handler while a remembered entry is being filled in, so the
    /// password just filled is not cleared again.
    /// </summary>
    private bool fillingRememberedLogin;
    /// <summary>
    /// True when the current password came from the remembered store. Editing the email afterwards
    /// clears such a password.
    /// </summary>
    private bool hasRememberedPassword;

    internal AccountPanel(CloudSync sync, Window owner, bool embedded)
    {
        // The buttons must exist before BuildCard places them. Event hookups follow, and the final
        // Refresh sets the initial state.
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.embedded = embedded;
        this.sync = sync ?? throw new ArgumentNullException(nameof(sync));
        Focusable = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        if (embedded) VerticalAlignment = VerticalAlignment.Center;
        // Captured before the first Refresh, so that call sees no scope change and does not wipe
        // the fields.
        credentialScope = sync.AccountLifetimeToken;
        profile = IconAction("编辑资料", ProfilePencil, async () => await EditProfile());
        login = FeatureWindow.Button("登录", async () => await Login(), true);
        synchronize = FeatureWindow.Button("立即同步", async () => await Run(() => sync.SyncNow(true)), true);
        signOut = FeatureWindow.Button("退出账号", async () =>
        {
            // The token is captured before the modal confirm. If the account scope ends or the
            // window closes while the dialog is open, sign-out is skipped.
            var cancellationToken = sync.AccountLifetimeToken;
            if (DesktopDialog.Confirm(owner, "退出账号", "退出后会暂停同步，已保存的内容仍留在本机。", "退出账号", true)
                && !closed && !cancellationToken.IsCancellationRequested)
                await Run(sync.SignOut);
        });
        register = FeatureWindow.Button("注册账号", async () =>
        {
            // While registering, this button acts as cancel. It is disabled after the cancel
            // request, and Refresh keeps it disabled until Register's finally block clears
            // registrationRequest.
            if (registrationRequest is not null)
            {
                register.IsEnabled = false;
                registrationRequest.Cancel();
                return;
            }
            await Register(FeatureWindow.OpenWebsite);
        });
        Content = BuildCard();
        if (embedded)
        {
            // Embedded cards never set IsDefault (see Refresh), so Enter in the credential inputs
            // is caught here instead.
            fields.KeyDown += OnCredentialKeyDown;
            rememberPassword.SetResourceReference(StyleProperty, "Settings.CheckBox");
            rememberPassword.MinHeight = 24;
            rememberPassword.Padding = new Thickness(0);
            rememberPassword.HorizontalAlignment = HorizontalAlignment.Left;
        }
        sync.Changed += OnCloudChanged;
        owner.Closed += OnOwnerClosed;
        owner.Deactivated += OnOwnerDeactivated;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) CloseRememberedLoginMenu();
        };
        // Only the standalone card moves focus into the email box on load, and only when the form
        // is showing.
        if (!embedded) Loaded += (_, _) =>
        {
            if (fields.Visibility == Visibility.Visible) email.Focus();
        };
        Refresh();
    }

    private async void OnCredentialKeyDown(object sender, KeyEventArgs args)
    {
        // && binds tighter than ||, so this returns unless the key is Enter, login is enabled, and
        // one of the three credential inputs has keyboard focus.
        if (args.Key != Key.Return || !login.IsEnabled
            || !email.IsKeyboardFocused && !password.IsKeyboardFocused && !visiblePassword.IsKeyboardFocused) return;
        args.Handled = true;
        await Login();
    }

    private void OnOwnerDeactivated(object? sender, EventArgs args) => CloseRememberedLoginMenu();

    private void OnOwnerClosed(object? sender, EventArgs args)
    {
        // Set first so that async flows finishing later skip the UI. Handlers are then removed,
        // and lifetime is cancelled before api and the source are disposed, so linked requests see
        // cancellation.
        closed = true;
        CloseRememberedLoginMenu();
        sync.Changed -= OnCloudChanged;
        owner.Closed -= OnOwnerClosed;
        owner.Deactivated -= OnOwnerDeactivated;
        owner.PreviewMouseDown -= OnOwnerMouseDown;
        lifetime.Cancel();
        api.Dispose();
        lifetime.Dispose();
    }

    private void Refresh()
    {
        var accountScope = sync.AccountLifetimeToken;
        // A new account-lifetime token means sign-out or an account switch happened elsewhere.
        // Remembered state, email and both password boxes are cleared, and a revealed password is
        // masked again without moving focus.
        if (credentialScope != accountScope)
        {
            credentialScope = accountScope;
            ResetRememberedLogin();
            email.Clear();
            password.Clear();
            visiblePassword.Clear();
            if (reveal) SetPasswordVisibility(false, false);
        }
        var session = sync.Session;
        // A session that still needs login counts as not signed in. In that case the form shows
        // again, but sign-out stays visible because it depends only on the session existing.
        var signedIn = session is not null && !sync.NeedsLogin;
        var incognito = Storage.Incognito;
        // In incognito mode the remember checkbox, a remembered password and the dropdown are
        // dropped on every refresh.
        if (incognito) ResetRememberedLogin();
        var registering = registrationRequest is not null;
        profile.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        profile.IsEnabled = signedIn && !incognito && !working && !openingProfile;
        fields.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        login.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        signOut.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
        synchronize.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        syncLabel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        register.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SetAccountLayout(signedIn, session is not null);
        // Login and the whole form are disabled while an action runs, in incognito mode, or during
        // registration. The dropdown closes whenever the form is disabled or hidden.
        login.IsEnabled = !working && !incognito && !registering;
        fields.IsEnabled = login.IsEnabled;
        if (signedIn || !fields.IsEnabled) CloseRememberedLoginMenu();
        register.Content = registering ? "取消自动登录" : "注册账号";
        // Stays disabled after a cancel request until Register's finally block clears
        // registrationRequest.
        register.IsEnabled = !working && !incognito
            && registrationRequest is not { IsCancellationRequested: true };
        synchronize.IsEnabled = !working && !incognito && !sync.Busy;
        signOut.IsEnabled = !working;
        // Default buttons apply only to the standalone card, so Enter there triggers login when
        // signed out and sync when signed in.
        login.IsDefault = !embedded && !signedIn && login.IsEnabled;
        synchronize.IsDefault = !embedded && signedIn && !incognito;
        login.Content = working ? "登录中…" : "登录";
        synchronize.Content = sync.Busy ? "同步中…" : "立即同步";
        accountName.Text = signedIn
            ? (string.IsNullOrWhiteSpace(session!.Nickname) ? "小羊用户" : session.Nickname)
            : "登录小羊便签";
        accountInfo.Text = signedIn ? session!.Email : "";
        accountInfo.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // The avatar badge is built only for the standalone card (see BuildIdentity).
        if (!embedded)
        {
            // When signed out, bytes is null, which clears the image and lets the fallback logo
            // show.
            var bytes = signedIn ? sync.AvatarImage : null;
            if (!ReferenceEquals(avatarBytes, bytes))
            {
                avatarBytes = bytes;
                avatar.Source = FeatureWindow.Avatar(bytes);
            }
            fallback.Visibility = avatar.Source is null ? Visibility.Visible : Visibility.Collapsed;
        }
        // Stored in UTC and shown in local time as month-day hour:minute. "暂无" is shown when there
        // is no value.
        DateTime? syncedAt = signedIn && !incognito ? sync.LastSyncUtc : null;
        lastSync.Text = syncedAt is null ? "暂无" : syncedAt.Value.ToLocalTime().ToString("MM-dd HH:mm");
        lastSync.Visibility = syncTimeLabel.Visibility = signedIn && !incognito ? Visibility.Visible : Visibility.Collapsed;
        // Status priority: the incognito notice first, then nothing when there is no session and
        // no login is needed, then the sync status. The sync status is shown in the danger color
        // when NeedsLogin, and as "等待同步" when signed in with a blank status.
        if (incognito)
        {
            SetStatus("无痕模式下已暂停登录和同步。");
            return;
        }
        if (session is null && !sync.NeedsLogin)
        {
            SetStatus(null);
            return;
        }
        SetStatus(signedIn && string.IsNullOrWhiteSpace(sync.Status) ? "等待同步" : sync.Status, sync.NeedsLogin);
    }

    private void OnCloudChanged()
    {
        // The Changed event is not tied to this thread, so the update is posted to the dispatcher.
        // closed is rechecked when the posted call runs, because the window may close in between.
        if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(() =>
        {
            if (!closed) Refresh();
        });
    }

    private async Task Register(Func<string, string?> openWebsite)
    {
        // Ignored while closed, busy, already registering, in incognito mode, or already signed
        // in. A session that still needs login may register.
        if (closed || working || registrationRequest is not null || Storage.Incognito
            || sync.Session is not null && !sync.NeedsLogin) return;
        var accountScope = sync.AccountLifetimeToken;
        // Cancelled by the register button, by the window closing, or by the account scope ending.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, accountScope);
        registrationRequest = request;
        // Refresh now sees registrationRequest, so login is disabled and the register button turns
        // into a cancel button.
        Refresh();
        string? errorMessage = null;
        var completed = false;
        try
        {
            await DesktopRegistrationHandoff.Open(DesktopEndpoints.WebsiteRoot, path =>
            {
                var route = openWebsite(path);
                // When openWebsite returns null, the standalone window is hidden while the handoff
                // continues.
                if (route is null && !embedded) owner.Hide();
                return route;
            }, api, sync, request.Token);
            completed = true;
        }
        catch (Exception) when (request.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Only InvalidOperationException and TimeoutException carry a message shown to the
            // user. Every other failure gets a generic hint to sign in manually.
            errorMessage = exception is InvalidOperationException or TimeoutException
                ? exception.Message
                : "自动登录未完成。注册成功后，可在这里用新账号登录。";
        }
        finally
        {
            // Cleared before Refresh, so the register button returns to its normal text and state.
            registrationRequest = null;
            if (!closed)
            {
                Refresh();
                // After a completed handoff that left a valid session, the standalone window,
                // hidden earlier, is shown, restored and activated.
                if (!embedded && completed && sync.Session is not null && !sync.NeedsLogin && !Storage.Incognito)
                {
                    if (!owner.IsVisible) owner.Show();
                    if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal;
                    owner.Activate();
                }
                else if (!accountScope.IsCancellationRequested)
                {
                    if (errorMessage is not null) SetStatus(errorMessage, true);
                    if (!embedded && owner.IsActive) email.Focus();
                }
            }
        }
    }

    private async Task EditProfile()
    {
        // profile.IsEnabled already folds in the working and openingProfile flags, so a second
        // click while opening is ignored.
        if (closed || !profile.IsEnabled || sync.Session is null || sync.NeedsLogin || Storage.Incognito) return;
        var accountScope = sync.AccountLifetimeToken;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, accountScope);
        string? errorMessage = null;
        openingProfile = true;
        // Disabled immediately rather than waiting for a Refresh, to block repeated clicks during
        // the await.
        profile.IsEnabled = false;
        try
        {
            await ProfileBrowserHandoff.Open(
                DesktopEndpoints.WebsiteRoot,
                FeatureWindow.OpenWebsite,
                (path, cancellationToken) => sync.IssueBrowserProfileCode(path, cancellationToken),
                request.Token);
        }
        catch (Exception) when (request.IsCancellationRequested) { }
        catch (CloudApiException exception)
        {
            // A 404 from the code-issuing call gets a dedicated message. Other API errors show the
            // server's message.
            errorMessage = exception.Status == 404 ? "官网暂未支持从便签登录。" : exception.Message;
        }
        catch (Exception exception)
        {
            errorMessage = exception is InvalidOperationException or TimeoutException
                ? exception.Message
                : "无法打开资料页，请稍后重试。";
        }
        finally
        {
            // Cleared before Refresh so the profile button can be enabled again.
            openingProfile = false;
            if (!closed)
            {
                Refresh();
                if (errorMessage is not null && !accountScope.IsCancellationRequested) SetStatus(errorMessage, true);
            }
        }
    }

    private async Task Login()
    {
        // registrationRequest blocks login during registration, even if Enter reaches here through
        // the key handler.
        if (working || registrationRequest is not null || Storage.Incognito) return;
        if (!api.IsConfigured)
        {
            SetStatus("此版本未配置服务地址，仅可使用本地功能。", true);
            return;
        }
        var address = email.Text.Trim();
        // Read from whichever password box is visible. The email is trimmed; the password is not,
        // and only an empty password is rejected.
        var credential = reveal ? visiblePassword.Text : password.Password;
        if (address.Length == 0 || string.IsNullOrEmpty(credential))
        {
            SetStatus("请输入邮箱和密码。", true);
            return;
        }
        // Read before the await, so toggling the checkbox during the request has no effect.
        var remember = rememberPassword.IsChecked == true;
        await Run(async () =>
        {
            // A fresh device id for each attempt. It is sent with the login and given to
            // CloudSession.FromResponse.
            var deviceId = Guid.NewGuid().ToString();
            using var request = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token, sync.AccountLifetimeToken);
            var json = await api.Json("/auth/desktop/login", new
            {
                email = address,
                password = credential,
                deviceName = Environment.MachineName,
                deviceId
            }, cancel: request.Token);
            // If the window closed or the account scope ended during the request, the response is
            // dropped without signing in.
            if (request.IsCancellationRequested) return;
            // The password boxes are cleared before SignIn, so no typed password lingers in them.
            password.Clear();
            visiblePassword.Clear();
            var signedInSession = CloudSession.FromResponse(json, deviceId);
            await sync.SignIn(signedInSession, request.Token, true);
            // Saved only if the session now held by sync is still the one just created. A sign-in
            // replaced or rejected meanwhile does not save the credentials.
            if (remember && !closed && !Storage.Incognito && !sync.NeedsLogin
                && sync.Session?.SessionId == signedInSession.SessionId)
                RememberedLogins.Save(address, credential);
        });
    }

    private async Task Run(Func<Task> action)
    {
        // Single-flight: a second action started while one runs is dropped, not queued.
        if (working) return;
        var requestScope = sync.AccountLifetimeToken;
        working = true;
        Refresh();
        string? errorMessage = null;
        try
        {
            // Exceptions from the action are caught here, so callers never see them. Only
            // CloudApiException messages reach the user; every other failure shows a network hint.
            await action();
        }
        catch (Exception exception)
        {
            if (!closed)
                errorMessage = exception is CloudApiException ? exception.Message : "操作未完成，请检查网络后重试。";
        }
        finally
        {
            working = false;
            if (!closed)
            {
                Refresh();
                // The Refresh above updates credentialScope. If the account changed during the
                // action, the captured requestScope no longer matches and the stale error is
                // discarded.
                if (errorMessage is not null && requestScope == credentialScope) SetStatus(errorMessage, true);
            }
        }
    }

    private void SetStatus(string? value, bool error = false)
    {
        status.Text = value ?? "";
        status.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        // The surface stays visible when there is status text or the sync label is shown. Refresh
        // sets syncLabel's visibility before calling this.
        statusSurface.Visibility = status.Visibility == Visibility.Visible || syncLabel.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        // A resource reference, so the color follows theme changes.
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "CardTheme.Danger" : "CardTheme.Icon");
    }

    private Grid BuildCard()
    {
        var content = accountContent;
        // When embedded, identity, form, divider and status sit in a bordered summary, with the
        // actions below it. Standalone puts everything directly in accountContent.
        if (embedded)
        {
            content = new StackPanel();
            accountSummary.Child = content;
            accountSummary.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            summaryDivider.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Line");
            accountContent.Children.Add(accountSummary);
        }
        content.Children.Add(BuildIdentity());
        // Fills fields, so it must run before fields is added.
        AddCredentials();
        content.Children.Add(fields);
        if (embedded) content.Children.Add(summaryDivider);
        content.Children.Add(BuildStatus());
        accountContent.Children.Add(BuildActions());
        var card = new Grid();
        if (embedded) accountContent.MaxWidth = 360;
        card.Children.Add(accountContent);
        return card;
    }

    private Grid BuildIdentity()
    {
        var identity = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (!embedded)
        {
            identity.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            identity.ColumnDefinitions.Add(new ColumnDefinition());
            // A 46-unit circle: the clip is centered at (23, 23) with radius 23.
            var badge = new Grid
            {
                Width = 46,
                Height = 46,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Clip = new EllipseGeometry(new Point(23, 23), 23, 23)
            };
            badge.SetResourceReference(Panel.BackgroundProperty, "CardTheme.Field");
            // Avatar and fallback logo share one cell. Refresh shows the fallback whenever the
            // avatar has no source.
            badge.Children.Add(avatar);
            badge.Children.Add(fallback);
            identity.Children.Add(badge);
            Grid.SetColumn(details, 1);
        }
        var nameRow = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        profile.Width = profile.Height = 26;
        profile.Margin = new Thickness(3, 0, 0, 0);
        // Docked right and added before the name, so the pencil sits just after the name and the
        // name takes the remaining width and trims.
        DockPanel.SetDock(profile, Dock.Right);
        nameRow.Children.Add(profile);
        accountName.FontSize = 15;
        accountName.FontWeight = FontWeights.SemiBold;
        accountName.VerticalAlignment = VerticalAlignment.Center;
        accountName.TextTrimming = TextTrimming.CharacterEllipsis;
        nameRow.Children.Add(accountName);
        details.Children.Add(nameRow);
        accountInfo.FontSize = 11.5;
        accountInfo.TextTrimming = TextTrimming.CharacterEllipsis;
        accountInfo.Margin = new Thickness(0, 3, 0, 0);
        details.Children.Add(accountInfo);
        identity.Children.Add(details);
        return identity;
    }

    private void AddCredentials()
    {
        StyleCredential(email, "邮箱");
        fields.Children.Add(FeatureWindow.Text("邮箱", foreground: FeatureWindow.Muted));
        var emailFrame = CredentialFrame(email);
        emailFrame.Margin = new Thickness(0, 4, 0, 8);
        fields.Children.Add(emailFrame);
        fields.Children.Add(FeatureWindow.Text("密码", foreground: FeatureWindow.Muted));
        // Column 0 holds both password boxes overlapping in one cell, and the auto-width column 1
        // holds the eye toggle.
        var credential = new Grid();
        credential.ColumnDefinitions.Add(new ColumnDefinition());
        credential.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        passwordToggle.Margin = new Thickness(0, 0, 3, 0);
        passwordToggle.Click += (_, _) => SetPasswordVisibility(!reveal, true);
        var masked = new Grid();
        StyleCredential(password, "密码");
        StyleCredential(visiblePassword, "密码");
        masked.Children.Add(password);
        masked.Children.Add(visiblePassword);
        credential.Children.Add(masked);
        Grid.SetColumn(passwordToggle, 1);
        credential.Children.Add(passwordToggle);
        fields.Children.Add(CredentialFrame(credential));
        fields.Children.Add(rememberPassword);
        // The dropdown is anchored to the email frame so it opens below it at the same width.
        AttachRememberedLoginMenu(emailFrame);
    }

    private void SetPasswordVisibility(bool visible, bool focus)
    {
        // The value is copied across so it survives the switch. Hiding clears the plain-text box,
        // so the password then lives only in the PasswordBox.
        reveal = visible;
        if (reveal) visiblePassword.Text = password.Password;
        else
        {
            password.Password = visiblePassword.Text;
            visiblePassword.Clear();
        }
        var label = reveal ? "隐藏密码" : "显示密码";
        passwordToggle.Content = FeatureWindow.VectorIcon(reveal ? OpenEye : ClosedEye, FeatureWindow.Muted, 16);
        ((RoundedToolTip)passwordToggle.ToolTip).Content = label;
        AutomationProperties.SetName(passwordToggle, label);
        visiblePassword.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
        password.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
        if (!focus) return;
        // Focus follows the visible box, with the caret placed at the end of the revealed text.
        if (reveal)
        {
            visiblePassword.Focus();
            visiblePassword.CaretIndex = visiblePassword.Text.Length;
        }
        else password.Focus();
    }

    /// <summary>
    /// Borderless icon button with an accessible name and a themed tooltip carrying the same label.
    /// click may be null; passwordToggle wires its Click separately.
    /// </summary>
    private static Button IconAction(string label, string glyph, Action? click = null)
    {
        var action = FeatureWindow.Button(label, click);
        action.Content = FeatureWindow.VectorIcon(glyph, FeatureWindow.Muted, 16);
        action.Width = 28;
        action.Height = 26;
        action.Padding = new Thickness(0);
        action.FocusVisualStyle = null;
        action.BorderBrush = action.Background = Brushes.Transparent;
        AutomationProperties.SetName(action, label);
        var tip = new RoundedToolTip { Content = label };
        tip.SetResourceReference(Control.BackgroundProperty, "CardTheme.Surface");
        tip.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
        tip.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        action.ToolTip = tip;
        return action;
    }

    private static void StyleCredential(Control input, string label)
    {
        // The input itself draws no border or background; the surrounding CredentialFrame does.
        input.Padding = new Thickness(9, 0, 7, 0);
        input.BorderThickness = new Thickness(0);
        input.Background = Brushes.Transparent;
        input.FocusVisualStyle = null;
        input.VerticalContentAlignment = VerticalAlignment.Center;
        input.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        AutomationProperties.SetName(input, label);
    }

    private static Border CredentialFrame(UIElement input) => new()
    {
        Style = CredentialFrameStyle,
        Height = ActionHeight,
        Margin = new Thickness(0, 4, 0, 0),
        Child = input
    };

    private static Style CreateCredentialFrameStyle()
    {
        var style = new Style(typeof(Border));
        style.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.SearchSurface")));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.SearchBorder")));
        style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(6)));
        // IsKeyboardFocusWithin also matches focus inside the frame, such as the eye toggle next
        // to the password.
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent")));
        style.Triggers.Add(focused);
        return style;
    }

    private Border BuildStatus()
    {
        statusSurface.Padding = new Thickness(11, 7, 11, 8);
        statusSurface.Margin = new Thickness(0, 10, 0, 0);
        statusSurface.CornerRadius = new CornerRadius(8);
        statusSurface.BorderThickness = new Thickness(1);
        statusSurface.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
        statusSurface.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
        var details = new Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.ColumnDefinitions.Add(new ColumnDefinition());

        // Appends one auto-height row per call, using the row count before the add as the index.
        // Label and value share that row's margin.
        void AddSyncRow(TextBlock label, TextBlock value, Thickness margin)
        {
            var row = details.RowDefinitions.Count;
            details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            label.FontWeight = FontWeights.SemiBold;
            label.Margin = value.Margin = margin;
            Grid.SetRow(label, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            details.Children.Add(label);
            details.Children.Add(value);
        }

        syncLabel.VerticalAlignment = VerticalAlignment.Top;
        syncLabel.LineHeight = status.LineHeight = 16;
        syncLabel.LineStackingStrategy = status.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        status.TextWrapping = TextWrapping.Wrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        // Caps the status at three 16-unit lines, a height of 48; the tooltip below binds to the
        // full text.
        status.MaxHeight = status.LineHeight * 3;
        var statusTooltip = FeatureWindow.Text(foreground: FeatureWindow.Muted);
        statusTooltip.MaxWidth = 290;
        statusTooltip.TextWrapping = TextWrapping.Wrap;
        statusTooltip.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text") { Source = status });
        var statusToolTip = new RoundedToolTip { Content = statusTooltip };
        statusToolTip.SetResourceReference(Control.BackgroundProperty, "CardTheme.Surface");
        statusToolTip.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
        statusToolTip.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
        status.ToolTip = statusToolTip;
        // The sync-content row exists only in the embedded layout and comes first, then status,
        // then sync time.
        if (embedded)
        {
            syncContent.TextWrapping = TextWrapping.Wrap;
            AddSyncRow(syncContentLabel, syncContent, new Thickness(0, 0, 0, 4));
        }
        AddSyncRow(syncLabel, status, new Thickness(0));
        AddSyncRow(syncTimeLabel, lastSync, new Thickness(0, 4, 0, 0));
        statusSurface.Child = details;
        return statusSurface;
    }

    private Grid BuildActions()
    {
        // Three columns: two equal star columns with an 8-unit gap column between them.
        var actions = new Grid { Margin = new Thickness(0, 10, 0, 0), ColumnDefinitions = { new ColumnDefinition() } };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ActionHeight) });
        actions.RowDefinitions.Add(secondaryActions);
        login.Height = synchronize.Height = signOut.Height = ActionHeight;
        // Login spans the whole first row. signOut's row and column are set later by
        // SetAccountLayout.
        Grid.SetColumnSpan(login, 3);
        Grid.SetColumn(synchronize, 2);
        Grid.SetRow(register, 1);
        register.Background = register.BorderBrush = Brushes.Transparent;
        register.SetResourceReference(Control.ForegroundProperty, "CardTheme.Accent");
        actions.Children.Add(login);
        actions.Children.Add(register);
        actions.Children.Add(signOut);
        actions.Children.Add(synchronize);
        return actions;
    }

    private void SetAccountLayout(bool signedIn, bool hasSession)
    {
        accountContent.Margin = embedded
            ? new Thickness(0, 0, 0, signedIn ? 36 : 0) : new Thickness(CardInset, signedIn ? 8 : 11, CardInset, signedIn ? 28 : 11);
        if (embedded)
        {
            var sync = signedIn ? Visibility.Visible : Visibility.Collapsed;
            syncContentLabel.Visibility = syncContent.Visibility = summaryDivider.Visibility = sync;
            accountSummary.Padding = signedIn ? new Thickness(12, 10, 12, 11) : new Thickness(0);
            accountSummary.BorderThickness = new Thickness(signedIn ? 1 : 0);
            // When signed in, the status merges into the summary border without its own padding,
            // margin, border or background. When signed out, it gets its own framed box again.
            statusSurface.Padding = signedIn ? new Thickness(0) : new Thickness(11, 7, 11, 8);
            statusSurface.Margin = signedIn ? new Thickness(0) : new Thickness(0, 10, 0, 0);
            statusSurface.BorderThickness = new Thickness(signedIn ? 0 : 1);
            if (signedIn)
            {
                accountSummary.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Group");
                statusSurface.ClearValue(Border.BackgroundProperty);
            }
            else
            {
                accountSummary.ClearValue(Border.BackgroundProperty);
                statusSurface.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
            }
        }
        // Signed in: the second row collapses and signOut moves to row 0, column 0, beside
        // synchronize.
        secondaryActions.Height = new GridLength(signedIn ? 0 : 38);
        // Signed out: signOut goes to row 1, column 2. It is visible only when a session that
        // needs login exists.
        Grid.SetRow(signOut, signedIn ? 0 : 1);
        Grid.SetColumn(signOut, signedIn ? 0 : 2);
        // With such a session, register shares row 1 with signOut at full button height. Without a
        // session, it spans the row as a shorter 26-unit link.
        Grid.SetColumnSpan(register, hasSession ? 1 : 3);
        register.Height = hasSession ? ActionHeight : 26;
    }

    private void AttachRememberedLoginMenu(Border anchor)
    {
        rememberPassword.SetResourceReference(Control.ForegroundProperty, "CardTheme.Icon");
        var rows = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            Child = rememberedLoginRows,
            SnapsToDevicePixels = true
        };
        // The popup's font family and size are set from the owner window.
        TextElement.SetFontFamily(rows, owner.FontFamily);
        TextElement.SetFontSize(rows, owner.FontSize);
        DesktopCardTheme.UseOn(rows);
        rows.SetResourceReference(Border.BackgroundProperty, "CardTheme.Surface");
        rows.SetResourceReference(Border.BorderBrushProperty, "CardTheme.SearchBorder");
        rememberedLoginMenu.PlacementTarget = anchor;
        rememberedLoginMenu.Child = rows;
        // Typing in the email box (not a remembered fill) drops a remembered password and
        // refilters the dropdown.
        email.TextChanged += (_, _) =>
        {
            if (fillingRememberedLogin) return;
            ClearRememberedPassword();
            RefreshRememberedLoginMenu();
        };
        email.GotKeyboardFocus += (_, _) => RefreshRememberedLoginMenu();
        // Leaving the email box closes the dropdown. Row actions avoid taking focus so they don't
        // trigger this.
        email.LostKeyboardFocus += (_, _) => CloseRememberedLoginMenu();
        email.PreviewKeyDown += OnRememberedLoginKeyDown;
        // Clicks anywhere in the window are watched, so the dropdown can close on an outside
        // click.
        owner.PreviewMouseDown += OnOwnerMouseDown;
    }

    private void OnOwnerMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Clicks on the email frame or on the rows keep the dropdown open.
        if (rememberedLoginMenu.IsOpen && !rememberedLoginMenu.PlacementTarget.IsMouseOver
            && !rememberedLoginRows.IsMouseOver) CloseRememberedLoginMenu();
    }

    private void RefreshRememberedLoginMenu()
    {
        var prefix = email.Text.Trim();
        // Closing first also clears old rows, so the rebuild starts from an empty list and no
        // highlight.
        CloseRememberedLoginMenu();
        if (closed || Storage.Incognito || !email.IsEnabled || !email.IsKeyboardFocusWithin
            || prefix.Length == 0) return;
        // Case-insensitive prefix match on the trimmed text; for example, "ab" matches a stored
        // address beginning "AB". A blank email shows no dropdown.
        foreach (var login in RememberedLogins.Read().Where(candidate => candidate.Email
            .StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) AddRememberedLoginRow(login.Email);
        if (rememberedLoginRows.Children.Count == 0) return;
        // Width matches the email frame's current rendered width.
        rememberedLoginMenu.Width = ((FrameworkElement)rememberedLoginMenu.PlacementTarget).ActualWidth;
        rememberedLoginMenu.IsOpen = true;
    }

    private void AddRememberedLoginRow(string address)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = FeatureWindow.Text(address);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        var select = new Border
        {
            Height = 28,
            Padding = new Thickness(7, 0, 3, 0),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Child = text
        };
        select.MouseLeftButtonUp += (_, _) => SelectRememberedLogin(address);
        var forget = IconAction("删除记住的密码", ForgetIcon, () => ForgetRememberedLogin(address));
        // Not focusable, so clicking it leaves keyboard focus in the email box and the dropdown is
        // not closed by LostKeyboardFocus.
        forget.Focusable = false;
        AutomationProperties.SetName(forget, $"删除 {address} 的记住密码");
        Grid.SetColumn(forget, 1);
        row.Children.Add(select);
        row.Children.Add(forget);
        // Tag holds the address for HighlightedAddress. The index is looked up at hover time
        // because rows are rebuilt.
        var frame = new Border { Child = row, CornerRadius = new CornerRadius(4), Tag = address };
        frame.MouseEnter += (_, _) => HighlightRememberedLogin(rememberedLoginRows.Children.IndexOf(frame));
        rememberedLoginRows.Children.Add(frame);
    }

    private void OnRememberedLoginKeyDown(object sender, KeyEventArgs args)
    {
        // Down on a closed dropdown tries to open it. When open, the dropdown always has at least
        // one row, so count is never zero below.
        if (!rememberedLoginMenu.IsOpen && args.Key == Key.Down) RefreshRememberedLoginMenu();
        if (!rememberedLoginMenu.IsOpen) return;
        var count = rememberedLoginRows.Children.Count;
        switch (args.Key)
        {
            case Key.Down:
                // Wraps around: with 3 rows, -1 goes to 0 and 2 goes to 0.
                HighlightRememberedLogin((highlightedLogin + 1) % count);
                break;
            case Key.Up:
                // With nothing highlighted, or the first row highlighted, Up jumps to the last
                // row; with 3 rows, that is index 2.
                HighlightRememberedLogin(highlightedLogin <= 0 ? count - 1 : highlightedLogin - 1);
                break;
            case Key.Return:
                // Returns without marking the key handled, so Enter can still reach login
                // handling.
                if (highlightedLogin < 0) return;
                SelectRememberedLogin(HighlightedAddress());
                break;
            case Key.Delete:
                // Deleting a remembered entry needs Shift+Delete on a highlighted row. A plain
                // Delete edits the text as usual.
                if (highlightedLogin < 0 || Keyboard.Modifiers != ModifierKeys.Shift) return;
                ForgetRememberedLogin(HighlightedAddress());
                break;
            case Key.Escape:
                CloseRememberedLoginMenu();
                break;
            default:
                return;
        }
        // Set only for the keys handled above. Other keys reach the text box normally.
        args.Handled = true;
    }

    private void HighlightRememberedLogin(int index)
    {
        // Only one row is tinted at a time: the previous row's background is cleared first.
        if (highlightedLogin >= 0)
            ((Border)rememberedLoginRows.Children[highlightedLogin]).ClearValue(Border.BackgroundProperty);
        highlightedLogin = index;
        if (index >= 0)
            ((Border)rememberedLoginRows.Children[index]).SetResourceReference(Border.BackgroundProperty, "CardTheme.Tint");
    }

    private string HighlightedAddress() => (string)((Border)rememberedLoginRows.Children[highlightedLogin]).Tag;

    private void SelectRememberedLogin(string address)
    {
        CloseRememberedLoginMenu();
        if (Storage.Incognito || closed || !email.IsEnabled) return;
        // Looked up again from the store, case-insensitively, in case the entry changed while the
        // dropdown was open.
        var login = RememberedLogins.Read().FirstOrDefault(candidate =>
            string.Equals(candidate.Email, address, StringComparison.OrdinalIgnoreCase));
        if (login is null) return;
        // Keeps the TextChanged handler from clearing the password being filled in.
        fillingRememberedLogin = true;
        try
        {
            email.Text = login.Email;
            email.CaretIndex = email.Text.Length;
            // Switching back to the masked box first puts the remembered password into the
            // PasswordBox. The value SetPasswordVisibility copies is then overwritten below.
            if (reveal) SetPasswordVisibility(false, false);
            password.Password = login.Password;
            // Set after filling, so a later email edit clears this password but not one the user
            // typed.
            hasRememberedPassword = true;
            password.Focus();
        }
        finally
        {
            fillingRememberedLogin = false;
        }
    }

    private void ForgetRememberedLogin(string address)
    {
        if (Storage.Incognito || closed || !email.IsEnabled) return;
        RememberedLogins.Remove(address);
        // Rebuilding removes the forgotten row, and the dropdown closes if no entries remain.
        RefreshRememberedLoginMenu();
    }

    private void ClearRememberedPassword()
    {
        // Only a password from the remembered store is cleared; typed passwords survive email
        // edits.
        if (!hasRememberedPassword) return;
        hasRememberedPassword = false;
        password.Clear();
        visiblePassword.Clear();
        if (reveal) SetPasswordVisibility(false, false);
    }

    private void CloseRememberedLoginMenu()
    {
        rememberedLoginMenu.IsOpen = false;
        highlightedLogin = -1;
        // Clearing the rows makes old indices invalid, which is why the highlight is reset
        // alongside.
        rememberedLoginRows.Children.Clear();
    }

    private void ResetRememberedLogin()
    {
        rememberPassword.IsChecked = false;
        ClearRememberedPassword();
        CloseRememberedLoginMenu();
    }
}
