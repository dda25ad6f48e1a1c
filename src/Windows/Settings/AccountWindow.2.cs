/*
 * Account settings window that shows either an email and password sign-in form or the signed-in
 * identity with sync controls, all driven by a `CloudSync` instance. `Refresh` rebuilds every
 * control's visibility, enabled state and text from the session, the `NeedsLogin` flag, incognito
 * storage and the local `working`/`openingProfile` flags. It runs after every action and whenever
 * `sync.Changed` fires, and that event is marshalled onto the dispatcher first. Login, sync and
 * sign-out go through `Run`, which blocks re-entry and suppresses errors that belong to an account
 * lifetime that has since ended. Closing the window cancels `lifetime`, which is linked into every
 * request token.
 */
using VelleTix.Windows.Presentation;
using VelleTix.utils;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf = System.Windows.Controls;

namespace VelleTix.Windows.Settings
{
    sealed class AccountWindow : FeatureWindow
    {
        readonly CloudSync sync;
        /// <summary>
        /// Owned by this window and disposed in the `Closed` handler, so no request may use it
        /// after close.
        /// </summary>
        readonly CloudApi api = new CloudApi();
        /// <summary>
        /// Cancelled on close and linked into each login and profile request, so in-flight calls
        /// stop when the window goes away.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly TextBox email = new TextBox{MaxLength=254};
        readonly PasswordBox password = new PasswordBox{MaxLength=128};
        /// <summary>
        /// Holds the credential only while `reveal` is true. `SetPasswordVisibility` copies the
        /// text between this box and `password` and clears this one when hiding.
        /// </summary>
        readonly TextBox visiblePassword = new TextBox{MaxLength=128,Visibility=Visibility.Collapsed};
        readonly StackPanel fields=new StackPanel();
        readonly TextBlock accountName=Text(""),accountInfo=Text("",Muted),
            status=Text("",Muted),lastSync=Text("",Muted),syncLabel=Text("同步状态");
        readonly Border statusSurface=new Border();
        readonly Button login,synchronize,signOut,profile,register;
        readonly Image avatar=new Image{Stretch=Stretch.UniformToFill};
        readonly TitleLogo fallback=new TitleLogo{Width=30,Height=30};
        /// <summary>
        /// Height is toggled between 0 and 38 by `SetAccountLayout`, which hides the
        /// register/sign-out row once signed in.
        /// </summary>
        readonly RowDefinition secondaryActions=new RowDefinition();
        readonly Button passwordToggle=IconAction("显示密码",
            "M3,10 Q12,20 21,10 M7,14 L5,17 M12,15 V19 M17,14 L19,17");
        const double CardInset=14,ActionHeight=32;
        const string ProfilePencil="M4,20 L5,15 L16,4 L20,8 L9,19 Z M13,7 L17,11";
        const string OpenEye="M2,12 Q6,6 12,6 Q18,6 22,12 Q18,18 12,18 Q6,18 2,12 Z "+
            "M9,12 A3,3 0 1 1 15,12 A3,3 0 1 1 9,12";
        const string ClosedEye="M3,10 Q12,20 21,10 M7,14 L5,17 M12,15 V19 M17,14 L19,17";
        static readonly Style CredentialFrameStyle=CreateCredentialFrameStyle();
        readonly StackPanel accountContent=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        /// <summary>
        /// `working` blocks overlapping actions in `Run` and `Login`. `closed` is checked after
        /// every await because the window may close meanwhile. `reveal` selects which box holds the
        /// password. `openingProfile` keeps the profile button disabled during the browser handoff.
        /// </summary>
        bool working,closed,reveal,openingProfile;
        /// <summary>
        /// `avatarBytes` caches the last array by reference so the image is rebuilt only when
        /// `sync` supplies a different array. `credentialScope` is the account lifetime token that
        /// the current form contents and error messages belong to.
        /// </summary>
        byte[] avatarBytes; CancellationToken credentialScope;

        /// <summary>
        /// The buttons are created before `BuildCard` because `BuildActions` places them in the
        /// grid. `Refresh` runs last so the first layout already matches the session state.
        /// </summary>
        internal AccountWindow(CloudSync sync):base("账号",301,401)
        {
            this.sync=sync??throw new ArgumentNullException(nameof(sync));
            credentialScope=sync.AccountLifetimeToken;
            profile=IconAction("编辑资料",ProfilePencil,async()=>await EditProfile());
            login=Button("登录",async()=>await Login(),true);
            synchronize=Button("立即同步",async()=>await Run(()=>sync.SyncNow(true)),true);
            // Sign-out asks for confirmation first; cancelling the dialog leaves the session
            // untouched.
            signOut=Button("退出账号",async()=>{
                if(MessageBox.Show(this,"退出后会暂停同步，已保存的内容仍留在本机。","退出账号",
                    MessageBoxButton.OKCancel,MessageBoxImage.Question)==MessageBoxResult.OK)
                await Run(sync.SignOut);
            });
            register=Button("注册账号",()=>Open("login/?mode=register"));
            Body.Content=BuildCard();
            sync.Changed+=OnCloudChanged;
            // `closed` is set before cancelling so that callbacks already queued on the dispatcher
            // skip `Refresh`. The token source is disposed only after `Cancel` has notified linked
            // requests.
            Closed+=(_,_)=>{closed=true;sync.Changed-=OnCloudChanged;lifetime.Cancel();api.Dispose();
                lifetime.Dispose();};
            // Focuses the email box only when the sign-in form is showing.
            Loaded+=(_,_)=>{if(fields.Visibility==Visibility.Visible)email.Focus();};
            Refresh();
        }
        void Refresh()
        {
            // A different account lifetime token means the account was switched or signed out, so
            // any typed credentials are wiped.
            var accountScope=sync.AccountLifetimeToken;
            if(credentialScope!=accountScope)
            {
                credentialScope=accountScope;
                email.Clear();
                password.Clear();visiblePassword.Clear();
                // Switching back to masked mode without focus copies the now-empty visible box
                // into `password` and resets the toggle icon.
                if(reveal)SetPasswordVisibility(false,false);
            }
            // A session that still needs login counts as signed out for the form, but `signOut`
            // stays visible because a session exists. Incognito mode disables login, sync and
            // profile editing.
            var s=sync.Session;bool signedIn=s!=null&&!sync.NeedsLogin,local=Storage.Incognito;
            profile.Visibility=signedIn?Visibility.Visible:Visibility.Collapsed;
            profile.IsEnabled=signedIn&&!local&&!working&&!openingProfile;
            fields.Visibility=signedIn?Visibility.Collapsed:Visibility.Visible;
            login.Visibility=signedIn?Visibility.Collapsed:Visibility.Visible;
            signOut.Visibility=s==null?Visibility.Collapsed:Visibility.Visible;
            synchronize.Visibility=signedIn?Visibility.Visible:Visibility.Collapsed;
            syncLabel.Visibility=signedIn?Visibility.Visible:Visibility.Collapsed;
            register.Visibility=signedIn?Visibility.Collapsed:Visibility.Visible;
            SetAccountLayout(signedIn,s!=null);
            login.IsEnabled=!working&&!local;fields.IsEnabled=!working&&!local;
            synchronize.IsEnabled=!working&&!local&&!sync.Busy;
            signOut.IsEnabled=!working;login.IsDefault=!signedIn&&!local;
            synchronize.IsDefault=signedIn&&!local;
            login.Content=working?"登录中…":"登录";
            synchronize.Content=sync.Busy?"同步中…":"立即同步";
            accountName.Text=signedIn
                ?(string.IsNullOrWhiteSpace(s.Nickname)?"小羊用户":s.Nickname)
                :"登录小羊便签";
            accountInfo.Text=signedIn?s.Email:"";
            accountInfo.Visibility=signedIn?Visibility.Visible:Visibility.Collapsed;
            var bytes=signedIn?sync.AvatarImage:null;
            // For example, repeated `Changed` events carrying the same avatar array skip decoding;
            // signing out passes null, which clears the source and shows `fallback`.
            if(!ReferenceEquals(avatarBytes,bytes)){avatarBytes=bytes;avatar.Source=Avatar(bytes);}
            fallback.Visibility=avatar.Source==null?Visibility.Visible:Visibility.Collapsed;
            // The last sync time appears only when signed in outside incognito, converted from UTC
            // to local time.
            var last=signedIn&&!local?sync.LastSyncUtc:null;
            lastSync.Text=last==null?"":"上次同步 "+last.Value.ToLocalTime().ToString("MM-dd HH:mm");
            lastSync.Visibility=last==null?Visibility.Collapsed:Visibility.Visible;
            // `SetStatus` reads `syncLabel.Visibility`, so it must run after the visibility
            // assignments above.
            if(local)SetStatus("无痕模式下已暂停登录和同步。",false);
            else SetStatus(s==null?null:sync.Status,sync.NeedsLogin);
        }
        /// <summary>
        /// `Changed` may be raised off the UI thread. The work is queued rather than run inline,
        /// and `closed` is rechecked inside because the window can close before the queued call
        /// runs.
        /// </summary>
        void OnCloudChanged()
        {
            if(Dispatcher.HasShutdownStarted)return;
            Dispatcher.BeginInvoke(new Action(()=>{if(!closed)Refresh();}));
        }
        /// <summary>
        /// `OpenWebsite` returns null on success or a message, which is shown as an error status.
        /// </summary>
        void Open(string url)
        {var warning=OpenWebsite(url);if(warning!=null)SetStatus(warning,true);}
        async Task EditProfile()
        {
            // Repeats the enablement rule from `Refresh`, so a stale click after the state changed
            // does nothing.
            if(closed||!profile.IsEnabled||sync.Session==null||
                sync.NeedsLogin||Storage.Incognito)return;
            var account=sync.AccountLifetimeToken;
            // The request is cancelled if either the window closes or the account lifetime ends.
            using var request=CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token,account);
            string errorMessage=null;
            openingProfile=true;profile.IsEnabled=false;
            try
            {
                await ProfileBrowserHandoff.Open(DesktopEndpoints.WebsiteRoot,
                    endpoint=>OpenWebsite(endpoint),
                    (endpoint,cancellationToken)=>sync.IssueBrowserProfileCode(
                        endpoint,cancellationToken),request.Token);
            }
            catch(Exception)when(request.IsCancellationRequested){}
            catch(CloudApiException ex){errorMessage=ex.Status==404
                ?"官网暂未支持从便签登录。":ex.Message;}
            catch(Exception ex)when(ex is InvalidOperationException||
                ex is TimeoutException)
                {errorMessage=ex.Message;}
            catch(Exception){errorMessage="无法打开资料页，请稍后重试。";}
            finally
            {
                // Cleared before `Refresh` so the profile button becomes enabled again.
                openingProfile=false;
                if(!closed)
                {
                    Refresh();
                    // The error is dropped if the account this request started under has ended.
                    if(errorMessage!=null&&!account.IsCancellationRequested)
                        SetStatus(errorMessage,true);
                }
            }
        }
        async Task Login()
        {
            if(working||Storage.Incognito)return;
            // Without a configured service address the form stays usable but login reports that
            // only local features work.
            if(!api.IsConfigured){SetStatus("此版本未配置服务地址，仅可使用本地功能。",true);return;}
            // Reads whichever box is currently visible, since only one holds the live text.
            string credential=reveal?visiblePassword.Text:password.Password;
            // The email must contain non-whitespace. The password only has to be non-empty, so a
            // password of spaces is sent as-is.
            if(string.IsNullOrWhiteSpace(email.Text)||string.IsNullOrEmpty(credential))
            {SetStatus("请输入邮箱和密码。",true);return;}
            await Run(async()=>{
                // A new device id is generated per attempt and passed both to the server and to
                // `CloudSession.FromResponse`, so the session matches what was registered.
                var deviceId=Guid.NewGuid().ToString();
                using var request=CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token,sync.AccountLifetimeToken);
                var result=await api.Json("/auth/desktop/login",new{email=email.Text.Trim(),
                    password=credential,deviceName=Environment.MachineName,deviceId},
                    null,null,request.Token);
                // If the window closed or the account changed while the request was in flight, the
                // response is discarded without signing in.
                if(request.IsCancellationRequested)return;
                // Credentials are cleared before `SignIn`, so they are gone even if sign-in
                // throws.
                password.Clear();visiblePassword.Clear();
                await sync.SignIn(CloudSession.FromResponse(result,deviceId));
            });
        }
        async Task Run(Func<Task>action)
        {
            if(working)return;
            // Captured before the action so a later account change can be detected.
            var requestScope=sync.AccountLifetimeToken;
            // `Refresh` runs immediately, which disables the buttons and shows the busy caption
            // before the await.
            working=true;Refresh();string errorMessage=null;
            try{await action();}
            catch(Exception ex){if(!closed)errorMessage=ex is CloudApiException
                ?ex.Message:"操作未完成，请检查网络后重试。";}
            finally
            {
                working=false;
                if(!closed)
                {
                    Refresh();
                    // `Refresh` has just updated `credentialScope` to the current token. If the
                    // account changed during the action, for example by signing out, the tokens
                    // differ and the stale error is hidden.
                    if(errorMessage!=null&&requestScope==credentialScope)SetStatus(errorMessage,true);
                }
            }
        }
        void SetStatus(string value,bool error=false)
        {
            // Null or whitespace hides the line entirely rather than leaving an empty row.
            status.Text=value??"";
            status.Visibility=string.IsNullOrWhiteSpace(value)?Visibility.Collapsed:Visibility.Visible;
            // The status box stays visible while signed in because `syncLabel` is shown, even with
            // no message.
            statusSurface.Visibility=status.Visibility==Visibility.Visible||
                syncLabel.Visibility==Visibility.Visible?Visibility.Visible:Visibility.Collapsed;
            // A resource reference is used so the colour follows theme changes.
            status.SetResourceReference(TextBlock.ForegroundProperty,
                error?"CardTheme.Danger":"CardTheme.Icon");
        }
        ScrollViewer BuildCard()
        {
            // `AddCredentials` fills `fields` before it is added. The child order gives the
            // vertical order: identity, form, status, actions.
            accountContent.Children.Add(BuildIdentity());AddCredentials();
            accountContent.Children.Add(fields);
            accountContent.Children.Add(BuildStatus());accountContent.Children.Add(BuildActions());
            return Scroll(new Grid{Children={accountContent}});
        }
        Wpf.Grid BuildIdentity()
        {
            var grid=new Wpf.Grid{Margin=new Thickness(0,0,0,17)};
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The 46-pixel square is clipped by an ellipse centred at 23,23 with radius 23, giving
            // a circular avatar.
            var disc=new Wpf.Grid{Width=46,Height=46,Margin=new Thickness(0,0,10,0),
                VerticalAlignment=VerticalAlignment.Center,
                Clip=new System.Windows.Media.EllipseGeometry(new Point(23,23),23,23)};
            disc.SetResourceReference(Panel.BackgroundProperty,"CardTheme.Field");
            // `avatar` and `fallback` share the cell; `Refresh` shows `fallback` only when there
            // is no image source.
            disc.Children.Add(avatar);disc.Children.Add(fallback);
            grid.Children.Add(disc);
            var identity=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            Grid.SetColumn(identity,1);
            var nameRow=new DockPanel{HorizontalAlignment=HorizontalAlignment.Left};
            profile.Width=profile.Height=26;
            profile.Margin=new Thickness(3,0,0,0);
            // Docking `profile` to the right before adding the name lets the name take the
            // remaining width and trim with an ellipsis.
            DockPanel.SetDock(profile,Dock.Right);nameRow.Children.Add(profile);
            accountName.FontSize=15;accountName.FontWeight=FontWeights.SemiBold;
            accountName.VerticalAlignment=VerticalAlignment.Center;
            accountName.TextTrimming=TextTrimming.CharacterEllipsis;
            nameRow.Children.Add(accountName);identity.Children.Add(nameRow);
            accountInfo.FontSize=11.5;accountInfo.TextTrimming=TextTrimming.CharacterEllipsis;
            accountInfo.Margin=new Thickness(0,3,0,0);identity.Children.Add(accountInfo);
            grid.Children.Add(identity);
            return grid;
        }
        void AddCredentials()
        {
            StyleCredential(email,"邮箱");
            fields.Children.Add(Text("邮箱",Muted));
            var emailFrame=CredentialFrame(email);
            emailFrame.Margin=new Thickness(0,4,0,11);
            fields.Children.Add(emailFrame);
            fields.Children.Add(Text("密码",Muted));
            var row=new Wpf.Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            passwordToggle.Margin=new Thickness(0,0,3,0);
            // The toggle is created without a click action, so its handler is attached here,
            // exactly once during construction.
            passwordToggle.Click+=(_,_)=>SetPasswordVisibility(!reveal,true);
            var input=new Wpf.Grid();
            StyleCredential(password,"密码");StyleCredential(visiblePassword,"密码");
            // Both password boxes occupy the same grid cell and overlap; visibility decides which
            // one is shown.
            input.Children.Add(password);input.Children.Add(visiblePassword);
            row.Children.Add(input);
            Grid.SetColumn(passwordToggle,1);row.Children.Add(passwordToggle);
            fields.Children.Add(CredentialFrame(row));
        }
        void SetPasswordVisibility(bool visible,bool focus)
        {
            reveal=visible;
            if(reveal)visiblePassword.Text=password.Password;
            else{password.Password=visiblePassword.Text;visiblePassword.Clear();}
            var label=reveal?"隐藏密码":"显示密码";
            passwordToggle.Content=VectorIcon(reveal?OpenEye:ClosedEye,Muted,16);
            ((RoundedToolTip)passwordToggle.ToolTip).Content=label;
            AutomationProperties.SetName(passwordToggle,label);
            visiblePassword.Visibility=reveal?Visibility.Visible:Visibility.Collapsed;
            password.Visibility=reveal?Visibility.Collapsed:Visibility.Visible;
            if(focus)
            {
                // Places the caret at the end so typing continues after the copied text.
                if(reveal){visiblePassword.Focus();visiblePassword.CaretIndex=visiblePassword.Text.Length;}
                else password.Focus();
            }
        }
        static Button IconAction(string label,string glyph,Action click=null)
        {
            // `click` may be null, so a handler can be attached later, as done for
            // `passwordToggle`.
            var button=Button(label,click);
            button.Content=VectorIcon(glyph,Muted,16);button.Width=28;button.Height=26;
            button.Padding=new Thickness(0);button.FocusVisualStyle=null;
            button.BorderBrush=button.Background=Brushes.Transparent;
            AutomationProperties.SetName(button,label);
            var tip=new RoundedToolTip{Content=label};
            tip.SetResourceReference(Control.BackgroundProperty,"CardTheme.Surface");
            tip.SetResourceReference(Control.BorderBrushProperty,"CardTheme.Line");
            tip.SetResourceReference(Control.ForegroundProperty,"CardTheme.Ink");
            button.ToolTip=tip;
            return button;
        }
        static void StyleCredential(Control input,string label)
        {
            input.Padding=new Thickness(9,0,7,0);input.BorderThickness=new Thickness(0);
            input.Background=Brushes.Transparent;input.FocusVisualStyle=null;
            input.VerticalContentAlignment=VerticalAlignment.Center;
            input.SetResourceReference(Control.ForegroundProperty,"CardTheme.Ink");
            AutomationProperties.SetName(input,label);
        }
        /// <summary>
        /// All credential frames share one static style and the fixed action height, so the inputs
        /// line up with the buttons.
        /// </summary>
        static Border CredentialFrame(UIElement input)=>new Border
        {Style=CredentialFrameStyle,Height=ActionHeight,Margin=new Thickness(0,4,0,0),Child=input};
        /// <summary>
        /// Colours use dynamic resources so the frames follow theme changes. The trigger switches
        /// the border to the accent colour while keyboard focus is anywhere inside the frame,
        /// including the inner password boxes.
        /// </summary>
        static Style CreateCredentialFrameStyle()
        {
            var style=new Style(typeof(Border));
            style.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("CardTheme.SearchSurface")));
            style.Setters.Add(new Setter(Border.BorderBrushProperty,
                new DynamicResourceExtension("CardTheme.SearchBorder")));
            style.Setters.Add(new Setter(Border.BorderThicknessProperty,new Thickness(1)));
            style.Setters.Add(new Setter(Border.CornerRadiusProperty,new CornerRadius(6)));
            var focus=new Trigger{Property=IsKeyboardFocusWithinProperty,Value=true};
            focus.Setters.Add(new Setter(Border.BorderBrushProperty,
                new DynamicResourceExtension("CardTheme.Accent")));
            style.Triggers.Add(focus);
            return style;
        }
        Border BuildStatus()
        {
            statusSurface.Padding=new Thickness(11,9,11,10);
            statusSurface.Margin=new Thickness(0,13,0,0);
            statusSurface.CornerRadius=new CornerRadius(8);
            statusSurface.BorderThickness=new Thickness(1);
            statusSurface.SetResourceReference(Border.BackgroundProperty,"CardTheme.Field");
            statusSurface.SetResourceReference(Border.BorderBrushProperty,"CardTheme.Line");
            var stack=new StackPanel();
            syncLabel.FontWeight=FontWeights.SemiBold;
            syncLabel.Margin=new Thickness(0,0,0,5);
            status.TextWrapping=TextWrapping.Wrap;
            lastSync.FontSize=11;
            lastSync.Margin=new Thickness(0,7,0,0);
            stack.Children.Add(syncLabel);stack.Children.Add(status);stack.Children.Add(lastSync);
            statusSurface.Child=stack;
            return statusSurface;
        }
        /// <summary>
        /// Three columns: two equal halves around an 8-pixel gap. `login` spans all three in row 0,
        /// and row 1 holds the secondary actions. The positions of `signOut` and `register` are set
        /// later by `SetAccountLayout`.
        /// </summary>
        Wpf.Grid BuildActions()
        {
            var actions=new Wpf.Grid{Margin=new Thickness(0,13,0,0)};
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.RowDefinitions.Add(new RowDefinition{Height=new GridLength(ActionHeight)});
            actions.RowDefinitions.Add(secondaryActions);
            login.Height=synchronize.Height=signOut.Height=ActionHeight;
            Grid.SetColumnSpan(login,3);
            Grid.SetColumn(synchronize,2);
            Grid.SetRow(register,1);register.Background=Brushes.Transparent;
            register.BorderBrush=Brushes.Transparent;
            register.SetResourceReference(Control.ForegroundProperty,"CardTheme.Accent");
            actions.Children.Add(login);actions.Children.Add(register);
            actions.Children.Add(signOut);actions.Children.Add(synchronize);
            return actions;
        }
        /// <summary>
        /// Places the action buttons for the current state. Signed in: `signOut` sits in row 0,
        /// column 0 beside `synchronize` in column 2, and row 1 collapses to 0. With a session that
        /// needs login, `register` takes column 0 and `signOut` column 2 of row 1, both 32 high.
        /// With no session, `register` spans all three columns at 26 high.
        /// </summary>
        void SetAccountLayout(bool signedIn,bool hasSession)
        {
            // Signed-in layout uses an 8-pixel top and 28-pixel bottom inset; the form uses 18 on
            // both.
            accountContent.Margin=new Thickness(CardInset,signedIn?8:18,
                CardInset,signedIn?28:18);
            secondaryActions.Height=new GridLength(signedIn?0:38);
            Grid.SetRow(signOut,signedIn?0:1);
            Grid.SetColumn(signOut,signedIn?0:2);
            Grid.SetColumnSpan(register,hasSession?1:3);
            register.Height=hasSession?ActionHeight:26;
        }
    }
}
