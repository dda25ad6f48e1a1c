/*
 * Shows a borderless window for sending files or receiving them with a pickup code, driven by one
 * shared TransferSession. The constructor builds every panel once, and Render then sets their
 * visibility and text from the session's state and the window's own flags (receiving, decision,
 * picking, forceClose) each time the session raises Changed or the mode switches. UpdateActions
 * rebuilds the footer's button row only when the chosen ActionLayout or the diagnostics flag
 * changes. ConfirmAsync lets the session await a save folder through a TaskCompletionSource, which
 * the folder picker, the reject button, cancellation, hiding or closing resolves. Closing hides
 * the window instead while the session is busy or holds a legacy connection, unless
 * CloseForSession forced it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using Microsoft.Win32;

namespace VelleTix.Windows.Transfer
{
    internal sealed class TransferWindow : Window
    {
        /// <summary>
        /// Shared transfer state that every guard and Render reads; the constructor subscribes to
        /// its Changed event and the Closed handler unsubscribes.
        /// </summary>
        private readonly TransferSession session;
        /// <summary>
        /// Clipboard reader used only by TakeOrPaste; the one-argument constructor passes
        /// Clipboard.GetText, and this constructor parameter lets another reader be supplied.
        /// </summary>
        private readonly Func<string> readClipboard;
        /// <summary>
        /// Present turns Topmost on and restarts this timer; the first tick, or losing activation,
        /// calls ReleaseAttention, so the window stays on top for at most about three seconds.
        /// </summary>
        private readonly DispatcherTimer attention = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        /// <summary>
        /// Five StackPanels and the chooseFiles grid share one content grid; Render shows or hides
        /// each one from session state instead of adding and removing them.
        /// </summary>
        private readonly StackPanel readCode;
        private readonly StackPanel showCode;
        private readonly StackPanel showProgress;
        private readonly StackPanel showResult;
        private readonly StackPanel chooseDestination;
        private readonly Grid chooseFiles;
        /// <summary>
        /// First child of the drop card, cast to Shape; SetDropHighlight swaps its fill and stroke
        /// resources.
        /// </summary>
        private readonly Shape dropOutline;
        private readonly TextBlock status;
        private readonly TextBlock generatedCode;
        private readonly TextBlock fileLabel;
        private readonly TextBlock progressLabel;
        private readonly TextBlock finalLabel;
        private readonly TextBlock savedPath;
        private readonly TextBlock offerSender;
        private readonly TextBlock offerName;
        private readonly TextBlock offerDetails;
        private readonly TextBlock offerError;
        private readonly TextBox codeInput;
        private readonly ProgressBar progress;
        private readonly Button sendTab;
        private readonly Button receiveTab;
        /// <summary>
        /// Child 0 is always the status text; UpdateActions replaces child 1 with the current
        /// action block.
        /// </summary>
        private readonly StackPanel footer = new StackPanel();
        /// <summary>
        /// Non-null only while ConfirmAsync is awaiting; it resolves to the chosen folder path, or
        /// to null for reject, cancel, hide or close.
        /// </summary>
        private TaskCompletionSource<string> decision;
        /// <summary>
        /// Token from the pending ConfirmAsync call; ConfirmFolder passes it to the folder dialog
        /// and checks it again after the dialog returns.
        /// </summary>
        private CancellationToken decisionToken;
        /// <summary>
        /// Set to the offer's ValidateFolder during ConfirmAsync; ConfirmFolder calls it before
        /// accepting a folder, and an exception it throws keeps the offer pending.
        /// </summary>
        private Action<string> OfferValidator { get; set; }
        /// <summary>
        /// Selected tab; Render overwrites it with session.IsReceiving whenever the session is
        /// busy, so the tab always follows a running transfer.
        /// </summary>
        private bool receiving;
        /// <summary>
        /// Set only by CloseForSession; once true, Render and Present do nothing and OnClosing no
        /// longer hides instead of closing.
        /// </summary>
        private bool forceClose;
        /// <summary>
        /// True while a modal file or folder dialog is open; it blocks mode switches, sending,
        /// taking, a second dialog and CanShowIncoming.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Cached so SetDropHighlight resets the resources only when the state really changes, not
        /// on every DragOver event.
        /// </summary>
        private bool dropHighlighted;
        /// <summary>
        /// Which mode the current status message belongs to; Render shows the status only while the
        /// selected tab matches it.
        /// </summary>
        private bool statusForReceiving;

        /// <summary>
        /// True only when the window is shown, not minimized and not force-closed.
        /// </summary>
        internal bool IsListening
        {
            get { return !forceClose && IsVisible && WindowState != WindowState.Minimized; }
        }
        /// <summary>
        /// False while a dialog is open or after CloseForSession.
        /// </summary>
        internal bool CanShowIncoming
        {
            get { return !forceClose && !picking; }
        }

        /// <summary>
        /// Uses the system clipboard as the source for pasting pickup codes.
        /// </summary>
        internal TransferWindow(TransferSession session)
            : this(session, Clipboard.GetText)
        {
        }

        /// <summary>
        /// Builds the title bar, mode tabs, the content panels and the footer, wires drag-drop and
        /// session events, and ends with one Render so the first frame already reflects the
        /// session.
        /// </summary>
        internal TransferWindow(TransferSession session, Func<string> readClipboard)
        {
            this.session = session;
            this.readClipboard = readClipboard;
            Title = "文件互传";
            Width = 301;
            Height = 401;
            MinWidth = 292;
            MinHeight = 360;
            AllowDrop = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = InitConfig.ShowTaskbarIcons;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 12.5;
            new NoteWindowChrome(this);
            DesktopCardTheme.Ensure();
            // Both the timer tick and deactivation drop Topmost, so focus moving to another window
            // ends the attention state early.
            attention.Tick += delegate { ReleaseAttention(); };
            Deactivated += delegate { ReleaseAttention(); };

            Grid shell = new Grid();
            shell.SetResourceReference(Panel.BackgroundProperty, "CardTheme.Surface");
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(31) });
            shell.RowDefinitions.Add(new RowDefinition());
            // The clip is rebuilt on every resize because a RectangleGeometry has a fixed size;
            // without it the 8px rounded corners would not follow the window.
            shell.SizeChanged += delegate(object sender, SizeChangedEventArgs args)
            {
                shell.Clip = new RectangleGeometry(new Rect(args.NewSize), 8, 8);
            };
            Content = shell;

            DockPanel bar = new DockPanel { LastChildFill = true };
            bar.SetResourceReference(Panel.BackgroundProperty, "CardTheme.Chrome");
            // WindowStyle is None, so the custom bar has to start the window drag itself.
            bar.MouseLeftButtonDown += delegate { DragMove(); };
            bar.Children.Add(TransferAppearance.PlaceDocked(
                new TitleLogo { Width = 18, Height = 18, Margin = new Thickness(10, 0, 7, 0) }, Dock.Left));
            // The close button goes through Close and therefore OnClosing, so during a transfer it
            // hides the window rather than closing it.
            Button close = TitleBarButtons.CreateClose(Close);
            close.Margin = new Thickness(0, 0, 7, 0);
            bar.Children.Add(TransferAppearance.PlaceDocked(close, Dock.Right));
            bar.Children.Add(TransferAppearance.Label(Title, 12.5));
            shell.Children.Add(bar);

            DockPanel panel = new DockPanel { Margin = new Thickness(14, 12, 14, 10), LastChildFill = true };
            Grid.SetRow(panel, 1);
            shell.Children.Add(panel);

            UniformGrid selector = new UniformGrid { Rows = 1, Columns = 2 };
            sendTab = TransferAppearance.ModeButton("发送", delegate { SetMode(false); });
            receiveTab = TransferAppearance.ModeButton("接收", delegate { SetMode(true); });
            sendTab.Margin = new Thickness(0, 0, 4, 0);
            receiveTab.Margin = new Thickness(4, 0, 0, 0);
            // Left and Right on either tab switch modes; see OnTabArrow.
            sendTab.PreviewKeyDown += OnTabArrow;
            receiveTab.PreviewKeyDown += OnTabArrow;
            selector.Children.Add(sendTab);
            selector.Children.Add(receiveTab);
            panel.Children.Add(TransferAppearance.PlaceDocked(selector, Dock.Top));

            status = TransferAppearance.Label("", 12);
            status.Margin = new Thickness(3, 0, 3, 4);
            footer.Children.Add(status);
            // The footer is docked before the content grid is added, so the content grid, as the
            // last child of the DockPanel, fills whatever space is left.
            panel.Children.Add(TransferAppearance.PlaceDocked(footer, Dock.Bottom));
            Grid content = new Grid();
            panel.Children.Add(content);

            StackPanel drop = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
            Border badge = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
                Child = TransferAppearance.Glyph("M12,16 V3 M7,8 L12,3 17,8 M4,17 V21 H20 V17", 18)
            };
            badge.SetResourceReference(Border.BackgroundProperty, "CardTheme.Tint");
            drop.Children.Add(badge);
            drop.Children.Add(TransferAppearance.Label("拖入文件或文件夹", 14, true, true));
            TextBlock or = TransferAppearance.Label("", 11.5, false, true);
            or.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            or.Inlines.Add(new System.Windows.Documents.Run("或 "));
            or.Inlines.Add(TransferAppearance.InlineAction("选择文件夹", delegate { ChooseFiles(true); }));
            drop.Children.Add(or);
            chooseFiles = TransferAppearance.DropCard(drop);
            dropOutline = (Shape)chooseFiles.Children[0];
            chooseFiles.Margin = new Thickness(0, 10, 0, 10);
            content.Children.Add(chooseFiles);

            // The handlers sit on the window's preview events, so they see drags over any part of
            // the window; IsInDropArea decides whether the drop card accepts them.
            PreviewDragEnter += OnDragOver;
            PreviewDragOver += OnDragOver;
            PreviewDragLeave += delegate { SetDropHighlight(false); };
            PreviewDrop += OnDrop;

            // The receive panel: a code text box, where Enter starts a take and the context menu
            // comes from CreateCodeContextMenu.
            readCode = TransferAppearance.ContentGroup(content);
            readCode.Children.Add(TransferAppearance.Label("输入对方给你的取件码", 13, false, true));
            codeInput = new TextBox
            {
                Margin = new Thickness(3, 11, 3, 0),
                Padding = new Thickness(7, 5, 7, 5),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 20,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                MinHeight = 40,
                MaxLength = 2048
            };
            TransferAppearance.StyleCodeInput(codeInput);
            AutomationProperties.SetName(codeInput, string.Format("输入 {0} 位取件码", 8));
            codeInput.ContextMenu = CreateCodeContextMenu();
            // Every edit refreshes the actions so the receive button's label follows whether the
            // box is empty.
            codeInput.TextChanged += delegate { UpdateActions(); };
            codeInput.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.Key != Key.Return)
                    return;
                // Marking Enter handled keeps the text box from processing the key after StartTake
                // has run.
                args.Handled = true;
                StartTake();
            };
            readCode.Children.Add(codeInput);

            // The send-side panel, which shows the file label and the generated code while Render
            // finds a code on the session.
            showCode = TransferAppearance.ContentGroup(content);
            fileLabel = TransferAppearance.Label("", 13, true, true);
            showCode.Children.Add(fileLabel);
            showCode.Children.Add(TransferAppearance.Label("取件码", 12, false, true));
            generatedCode = TransferAppearance.Label("", 29, true, true);
            generatedCode.FontFamily = new FontFamily("Consolas");
            showCode.Children.Add(generatedCode);
            showCode.Children.Add(TransferAppearance.Label("5 分钟内有效，使用一次后失效", 11.5, false, true));

            // Offer confirmation panel; ConfirmAsync fills the sender, name, details and error
            // text blocks.
            chooseDestination = TransferAppearance.ContentGroup(content);
            chooseDestination.Children.Add(TransferAppearance.Label("确认接收", 18, true));
            offerSender = TransferAppearance.Label("");
            chooseDestination.Children.Add(offerSender);
            StackPanel offerContent = new StackPanel();
            offerName = TransferAppearance.Label("", 13, true);
            offerDetails = TransferAppearance.Label("");
            offerContent.Children.Add(offerName);
            offerContent.Children.Add(offerDetails);
            chooseDestination.Children.Add(TransferAppearance.Card(offerContent));
            offerError = TransferAppearance.Label("", 11.5);
            chooseDestination.Children.Add(offerError);

            // Progress panel; Render sets the bar from session.Moved and session.Length on a 0 to
            // 100 scale.
            showProgress = TransferAppearance.ContentGroup(content);
            progressLabel = TransferAppearance.Label("", 16, true, true);
            showProgress.Children.Add(progressLabel);
            progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 7, Margin = new Thickness(1, 8, 1, 7) };
            progress.SetResourceReference(Control.ForegroundProperty, "CardTheme.Accent");
            showProgress.Children.Add(progress);

            showResult = TransferAppearance.ContentGroup(content);
            showResult.Children.Add(TransferAppearance.Glyph("M4,12 L9,17 20,6", 39));
            finalLabel = TransferAppearance.Label("", 16, true, true);
            savedPath = TransferAppearance.Label("", 11.5, false, true);
            showResult.Children.Add(finalLabel);
            showResult.Children.Add(savedPath);
            // The Closed handler removes this subscription and stops the timer, so session changes
            // stop reaching a closed window.
            session.Changed += SessionChanged;
            Closed += delegate
            {
                attention.Stop();
                session.Changed -= SessionChanged;
            };

            // Draws the initial state; without this the panels would keep their default visibility
            // until the first session change.
            Render();
        }

        /// <summary>
        /// Brings the window forward: restores it from minimized, makes it topmost, shows it if
        /// hidden, activates it, and restarts the attention timer so the three seconds count from
        /// now.
        /// </summary>
        internal void Present()
        {
            if (forceClose)
                return;
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Topmost = true;
            if (!IsVisible)
                Show();
            Activate();
            // Stopping before starting resets the interval; Start alone on a running timer would
            // not restart the count.
            attention.Stop();
            attention.Start();
        }

        private void ReleaseAttention()
        {
            attention.Stop();
            Topmost = false;
        }

        /// <summary>
        /// Handles only unmodified Left and Right keys; Right selects receive and Left selects
        /// send, then focus moves to the matching tab button.
        /// </summary>
        private void OnTabArrow(object sender, KeyEventArgs args)
        {
            // sendTab.IsEnabled stands for both tabs because Render always sets the two together.
            if (Keyboard.Modifiers != ModifierKeys.None
                || (args.Key != Key.Left && args.Key != Key.Right) || !sendTab.IsEnabled)
                return;
            bool toReceive = args.Key == Key.Right;
            SetMode(toReceive);
            (toReceive ? receiveTab : sendTab).Focus();
            args.Handled = true;
        }

        /// <summary>
        /// forceClose must be set before Close so OnClosing does not turn the close into a hide,
        /// and any pending offer resolves to null so ConfirmAsync returns.
        /// </summary>
        internal void CloseForSession()
        {
            forceClose = true;
            decision?.TrySetResult(null);
            Close();
        }

        /// <summary>
        /// While ShouldHideOnClose holds, the close is cancelled, the window hides, and a pending
        /// offer is rejected by resolving it to null.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (ShouldHideOnClose)
            {
                e.Cancel = true;
                decision?.TrySetResult(null);
                Hide();
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Hiding instead of closing keeps the window and its session subscription alive while a
        /// transfer runs or a legacy connection is open.
        /// </summary>
        private bool ShouldHideOnClose
        {
            get { return !forceClose && (session.Busy || session.HasLegacyConnection); }
        }

        /// <summary>
        /// Shows the offer on the receive tab and returns the chosen folder, or null when rejected,
        /// cancelled, hidden or closed. It returns null at once if the window was force-closed or
        /// the token is already cancelled. RunContinuationsAsynchronously keeps a button click or
        /// token callback that sets the result from running the caller's continuation inline. The
        /// finally block clears decision and the validator so the other panels and actions come
        /// back.
        /// </summary>
        internal async Task<string> ConfirmAsync(TransferOffer offer, CancellationToken token)
        {
            if (forceClose || token.IsCancellationRequested)
                return null;
            // Switches to the receive tab so Render shows the confirmation inside the receive
            // layout.
            receiving = true;
            TaskCompletionSource<string> current =
                new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            decision = current;
            decisionToken = token;
            offerSender.Text = string.IsNullOrWhiteSpace(offer.Sender) ? "对方发来的内容" : "来自 " + offer.Sender;
            offerName.Text = offer.Name;
            offerDetails.Text = offer.Details;
            offerError.Text = "";
            try
            {
                OfferValidator = offer.ValidateFolder;
                Render();
                Present();
                // Cancelling the token resolves the decision with null; disposing the registration
                // after the await detaches that callback.
                using (token.Register(delegate { current.TrySetResult(null); }))
                    return await current.Task;
            }
            finally
            {
                decision = null;
                OfferValidator = null;
                // Render already returns on forceClose; skipping it here also avoids touching the
                // controls of a window being closed.
                if (!forceClose)
                    Render();
            }
        }

        /// <summary>
        /// Opens the folder picker, starting at the downloads folder, for the pending offer. After
        /// the modal dialog returns, the token and decision are checked again because the offer may
        /// have been cancelled or resolved meanwhile. A missing folder or a validator exception
        /// shows its message in offerError and leaves the offer open; a COMException from the
        /// picker shows a generic retry message. picking blocks reentry and is always cleared in
        /// finally.
        /// </summary>
        private void ConfirmFolder()
        {
            if (decision == null || decision.Task.IsCompleted || picking)
                return;
            picking = true;
            try
            {
                string selected = TransferFolderDialog.Choose(
                    this, TransferFolderDialog.DownloadsFolder(), decisionToken, false);
                if (selected == null || decisionToken.IsCancellationRequested || decision == null)
                    return;
                if (!Directory.Exists(selected))
                    throw new DirectoryNotFoundException("请选一个可用的保存位置。");
                OfferValidator?.Invoke(selected);
                decision.TrySetResult(selected);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                                          error is COMException || error is ArgumentException)
            {
                offerError.Text = error is COMException ? "无法打开文件夹选择器，请重试。" : error.Message;
            }
            finally
            {
                picking = false;
            }
        }

        /// <summary>
        /// Ignored while the session is busy, a dialog is open or a legacy connection exists, so
        /// the tab cannot change under a running transfer; receive mode also focuses the code box.
        /// </summary>
        private void SetMode(bool receive)
        {
            if (session.Busy || picking || session.HasLegacyConnection)
                return;
            receiving = receive;
            Render();
            if (receive)
                codeInput.Focus();
        }

        /// <summary>
        /// Builds the code box's edit menu. Paste is wrapped in an explicit action against
        /// codeInput, and its enabled state is refreshed each time the menu opens. Every item gets
        /// codeInput as CommandTarget so the commands reach the text box even though the menu runs
        /// in its own popup.
        /// </summary>
        private ContextMenu CreateCodeContextMenu()
        {
            ContextMenu menu = CardActionMenu.Create(codeInput, "取件码编辑操作");
            Tuple<string, RoutedUICommand>[] actions =
            {
                Tuple.Create("撤销", ApplicationCommands.Undo),
                Tuple.Create("重做", ApplicationCommands.Redo),
                Tuple.Create("剪切", ApplicationCommands.Cut),
                Tuple.Create("复制", ApplicationCommands.Copy),
                Tuple.Create("粘贴", ApplicationCommands.Paste),
                Tuple.Create("全选", ApplicationCommands.SelectAll)
            };
            foreach (Tuple<string, RoutedUICommand> action in actions)
            {
                MenuItem item = action.Item2 == ApplicationCommands.Paste
                    ? CardActionMenu.Item(action.Item1, null, () =>
                          ApplicationCommands.Paste.Execute(null, codeInput))
                    : CardActionMenu.Item(action.Item1, null, action.Item2);
                if (action.Item2 == ApplicationCommands.Paste)
                {
                    menu.Opened += delegate
                    {
                        item.IsEnabled = ApplicationCommands.Paste.CanExecute(null, codeInput);
                    };
                }
                item.CommandTarget = codeInput;
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Taking a code requires receive mode, no busy session, dialog, legacy connection, pending
        /// offer or shown result, and no forced close.
        /// </summary>
        private bool CanReceiveFromCode
        {
            get
            {
                return receiving && !forceClose && !session.Busy && !picking
                    && !session.HasLegacyConnection && decision == null && !IsResult;
            }
        }

        /// <summary>
        /// With text in the box it starts the take; with an empty box it reads the clipboard and,
        /// when FileTransferInvite.TryRead finds a code, replaces the whole box with it, puts the
        /// caret at the end and clears the status. That edit fires TextChanged, so the button label
        /// switches from paste to take. Clipboard access errors give a retry message, and focus
        /// always returns to the code box.
        /// </summary>
        private void TakeOrPaste()
        {
            if (!CanReceiveFromCode)
                return;
            if (!string.IsNullOrWhiteSpace(codeInput.Text))
            {
                StartTake();
                return;
            }
            try
            {
                string fromClipboard;
                if (FileTransferInvite.TryRead(readClipboard(), out fromClipboard))
                {
                    codeInput.SelectAll();
                    codeInput.SelectedText = fromClipboard;
                    codeInput.CaretIndex = codeInput.Text.Length;
                    session.SetStatus("");
                }
                else
                {
                    session.SetStatus("剪贴板里没有有效的取件码。");
                }
            }
            catch (ExternalException)
            {
                session.SetStatus("剪贴板正忙，请再试一次。");
            }
            finally
            {
                codeInput.Focus();
            }
        }

        /// <summary>
        /// Starts the take without awaiting it; the session reports progress and results through
        /// Changed, which drives Render.
        /// </summary>
        private void StartTake()
        {
            if (!CanReceiveFromCode || string.IsNullOrWhiteSpace(codeInput.Text))
                return;
            session.TakeAsync(codeInput.Text);
        }

        /// <summary>
        /// Like the receive guard, but for send mode, and an ended session also blocks sending.
        /// </summary>
        private bool CanSendFiles
        {
            get
            {
                return !receiving && !forceClose && !picking && !session.Busy && !session.HasEnded
                    && !session.HasLegacyConnection && decision == null && !IsResult;
            }
        }

        /// <summary>
        /// Positions are measured against the drop card's own render size, so a hidden card never
        /// counts as the drop area.
        /// </summary>
        private bool IsInDropArea(DragEventArgs args)
        {
            return chooseFiles.Visibility == Visibility.Visible
                && new Rect(chooseFiles.RenderSize).Contains(args.GetPosition(chooseFiles));
        }

        /// <summary>
        /// Checks only the native FileDrop format without conversion; a clipboard or COM failure
        /// reading the data counts as no files.
        /// </summary>
        private static bool IsFileDrop(DragEventArgs args)
        {
            try
            {
                return args.Data != null && args.Data.GetDataPresent(DataFormats.FileDrop, false);
            }
            catch (ExternalException)
            {
                return false;
            }
        }

        private static bool AllowsCopy(DragEventArgs args)
        {
            return (args.AllowedEffects & DragDropEffects.Copy) != 0;
        }

        private void SetDropHighlight(bool highlight)
        {
            if (dropHighlighted == highlight)
                return;
            dropHighlighted = highlight;
            dropOutline.SetResourceReference(
                Shape.FillProperty, highlight ? "CardTheme.Tint" : "CardTheme.Field");
            dropOutline.SetResourceReference(
                Shape.StrokeProperty, highlight ? "CardTheme.Accent" : "CardTheme.Line");
        }

        /// <summary>
        /// Accepts a copy only over the visible drop card, when sending is possible and files are
        /// carried. A drag over the card or one carrying files is always handled, and its effect
        /// becomes Copy or None. Example: files dragged over the tab bar give inDropArea false and
        /// hasFiles true, so the effect is None with no highlight. Other drags anywhere else pass
        /// through to the controls beneath.
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs args)
        {
            bool inDropArea = IsInDropArea(args);
            bool hasFiles = IsFileDrop(args);
            bool acceptable = inDropArea && CanSendFiles && hasFiles && AllowsCopy(args);
            SetDropHighlight(acceptable);
            if (inDropArea || hasFiles)
            {
                args.Effects = acceptable ? DragDropEffects.Copy : DragDropEffects.None;
                args.Handled = true;
            }
        }

        /// <summary>
        /// Applies the same tests as OnDragOver; the effect is Copy only when SendSelection really
        /// starts a transfer, otherwise the drop reports None.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs args)
        {
            SetDropHighlight(false);
            bool inDropArea = IsInDropArea(args);
            bool hasFiles = IsFileDrop(args);
            if (!inDropArea && !hasFiles)
                return;
            args.Handled = true;
            args.Effects = DragDropEffects.None;
            if (!inDropArea || !CanSendFiles || !hasFiles || !AllowsCopy(args))
                return;
            try
            {
                if (SendSelection(args.Data.GetData(DataFormats.FileDrop, false) as string[]))
                    args.Effects = DragDropEffects.Copy;
            }
            catch (ExternalException)
            {
                session.SetStatus("无法读取拖入的文件，请重试。");
            }
        }

        /// <summary>
        /// CanSendFiles is checked again because ChooseFiles calls this after a modal dialog, when
        /// the state may have changed; null or empty paths start nothing and return false.
        /// </summary>
        private bool SendSelection(string[] paths)
        {
            if (!CanSendFiles || paths == null || paths.Length == 0)
                return false;
            session.SendAsync(paths);
            return true;
        }

        /// <summary>
        /// Opens a folder picker or a multi-select file dialog, with picking and session.SetPicking
        /// set for the dialog's lifetime. chosen stays null on cancel or error, which makes
        /// SendSelection a no-op. Both flags are cleared before SendSelection, because CanSendFiles
        /// fails while picking is true.
        /// </summary>
        private void ChooseFiles(bool folder)
        {
            if (!CanSendFiles)
                return;
            string[] chosen = null;
            picking = true;
            session.SetPicking(true);
            try
            {
                if (folder)
                {
                    string selected = TransferFolderDialog.Choose(this, null, session.Token, true);
                    if (selected != null)
                        chosen = new[] { selected };
                }
                else
                {
                    OpenFileDialog dialog = new OpenFileDialog
                    {
                        Title = "选择要发送的文件",
                        CheckFileExists = true,
                        Multiselect = true,
                    };
                    bool? answer = dialog.ShowDialog(this);
                    if (answer == true)
                        chosen = dialog.FileNames;
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                                          error is COMException)
            {
                session.SetStatus("无法打开选择窗口，请重试。");
            }
            finally
            {
                picking = false;
                session.SetPicking(false);
            }
            SendSelection(chosen);
        }

        /// <summary>
        /// Empty text is not copied; clipboard access errors give a retry message instead of the
        /// success message.
        /// </summary>
        private void Copy(string text, string message)
        {
            if (string.IsNullOrEmpty(text))
                return;
            try
            {
                Clipboard.SetText(text);
                session.SetStatus(message);
            }
            catch (ExternalException)
            {
                session.SetStatus("剪贴板正忙，请再试一次。");
            }
        }

        /// <summary>
        /// Returns false when the folder no longer exists or the shell cannot open it, and the
        /// caller then shows a status message.
        /// </summary>
        internal static bool OpenDirectory(string path)
        {
            if (!Directory.Exists(path))
                return false;
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Comparing receiving with session.IsReceiving keeps a finished send from showing as a
        /// result on the receive tab, and the reverse.
        /// </summary>
        private bool IsResult
        {
            get { return !session.Busy && session.Succeeded && receiving == session.IsReceiving; }
        }

        /// <summary>
        /// While busy, the status belongs to the transfer's direction; otherwise it belongs to the
        /// tab the user is on.
        /// </summary>
        private void SessionChanged()
        {
            statusForReceiving = session.Busy ? session.IsReceiving : receiving;
            Render();
        }

        /// <summary>
        /// One value for each footer arrangement; GetActionLayout picks it and BuildActions turns
        /// it into buttons.
        /// </summary>
        private enum ActionLayout
        {
            None,
            Confirm,
            Cancel,
            PendingCode,
            Progress,
            SendResult,
            ReceiveResult,
            Disconnect,
            Send,
            Receive
        }

        /// <summary>
        /// Set only while the Receive layout is built, and null otherwise; UpdateActions switches
        /// its label between paste and take.
        /// </summary>
        private Button takeButton;
        /// <summary>
        /// The last layout and diagnostics flag that were built, so UpdateActions can skip
        /// rebuilding when neither has changed.
        /// </summary>
        private ActionLayout displayedActions = ActionLayout.None;
        private bool displayedWithDiagnostics;

        /// <summary>
        /// Recomputes every panel, label and the footer from session state. receiving is synced to
        /// the session first because each later visibility test reads it. Progress example: Moved
        /// 512 of Length 2048 gives 25, a Length of zero or less gives 0, and Math.Min caps
        /// overshoot at 100.
        /// </summary>
        private void Render()
        {
            if (forceClose)
                return;
            if (session.Busy)
                receiving = session.IsReceiving;
            TransferAppearance.SetModeAppearance(sendTab, !receiving);
            TransferAppearance.SetModeAppearance(receiveTab, receiving);
            sendTab.IsEnabled = receiveTab.IsEnabled = !session.Busy && !session.HasLegacyConnection;

            chooseFiles.Visibility = TransferAppearance.VisibilityFor(
                !session.Busy && !receiving && !IsResult);
            if (!CanSendFiles)
                SetDropHighlight(false);
            readCode.Visibility = TransferAppearance.VisibilityFor(
                !session.Busy && receiving && !IsResult && !session.HasLegacyConnection);
            showCode.Visibility = TransferAppearance.VisibilityFor(!receiving && session.Code != null);
            chooseDestination.Visibility = TransferAppearance.VisibilityFor(decision != null);
            // Progress is hidden while an offer awaits confirmation, so the confirmation panel is
            // the only one shown then.
            showProgress.Visibility = TransferAppearance.VisibilityFor(session.Busy && session.InProgress && decision == null);
            showResult.Visibility = TransferAppearance.VisibilityFor(IsResult);

            fileLabel.Text = session.FileLabel;
            generatedCode.Text = session.Code;
            progressLabel.Text = session.Route == null ? session.FileLabel : session.FileLabel + " · " + session.Route;
            progress.Value = session.Length <= 0 ? 0 : Math.Min(100, session.Moved * 100d / session.Length);
            finalLabel.Text = receiving ? "文件已接收" : "文件已传输";
            savedPath.Text = receiving ? session.SavedFolder : session.FileLabel;
            status.Text = session.Status;
            status.Visibility = TransferAppearance.VisibilityFor(
                receiving == statusForReceiving && !string.IsNullOrEmpty(session.Status));
            // After a successful receive the used code is cleared so the next receive starts
            // empty.
            if (IsResult && receiving && codeInput.Text.Length != 0)
                codeInput.Clear();
            UpdateActions();
        }

        /// <summary>
        /// Runs on every keystroke and every Render. The footer is rebuilt only when the layout or
        /// diagnostics flag changes, which keeps focus and buttons stable while typing. The
        /// diagnostics link appears only for the idle Send or Receive layout, on the tab matching
        /// the session's direction, and only when the session has a diagnostic.
        /// </summary>
        private void UpdateActions()
        {
            ActionLayout actions = GetActionLayout();
            bool showFooter = (actions == ActionLayout.Receive || actions == ActionLayout.Send)
                && receiving == session.IsReceiving
                && session.Diagnostic != null;
            if (actions != displayedActions || showFooter != displayedWithDiagnostics)
            {
                displayedActions = actions;
                displayedWithDiagnostics = showFooter;
                if (footer.Children.Count > 1)
                    footer.Children.RemoveAt(1);
                footer.Children.Add(BuildActions(actions, showFooter));
            }
            if (takeButton != null)
                takeButton.Content = string.IsNullOrWhiteSpace(codeInput.Text) ? "粘贴取件码" : "接收文件";
        }

        /// <summary>
        /// Picks the layout by priority: a pending offer first, then a busy session (with a code,
        /// in progress, or only cancellable), then a finished result, then a legacy connection, and
        /// last the idle mode. Example: a busy send that has a code but has not moved data yet
        /// gives PendingCode.
        /// </summary>
        private ActionLayout GetActionLayout()
        {
            if (decision != null)
                return ActionLayout.Confirm;
            if (session.Busy)
            {
                if (session.Code != null)
                    return ActionLayout.PendingCode;
                return session.InProgress ? ActionLayout.Progress : ActionLayout.Cancel;
            }
            if (IsResult)
                return receiving ? ActionLayout.ReceiveResult : ActionLayout.SendResult;
            if (session.HasLegacyConnection)
                return ActionLayout.Disconnect;
            return receiving ? ActionLayout.Receive : ActionLayout.Send;
        }

        /// <summary>
        /// Builds the footer's buttons for one layout. With fewer than three buttons the outer
        /// edges get zero margin; for two buttons the margins are (0,0,4,0) and (4,0,0,0), for one
        /// button none, and with three every button gets 4 on both sides. Only the Send and Receive
        /// layouts wrap the row in a block with the optional diagnostics link and the pickup hint.
        /// </summary>
        private FrameworkElement BuildActions(ActionLayout actions, bool withDiagnostics)
        {
            UniformGrid row = new UniformGrid { Rows = 1 };
            takeButton = null;
            switch (actions)
            {
                case ActionLayout.Confirm:
                    row.Children.Add(TransferAppearance.ActionButton("拒绝", delegate { decision?.TrySetResult(null); }));
                    row.Children.Add(TransferAppearance.ActionButton("选择保存位置", ConfirmFolder, true));
                    break;
                case ActionLayout.Cancel:
                case ActionLayout.PendingCode:
                case ActionLayout.Progress:
                    row.Children.Add(TransferAppearance.ActionButton("取消", session.Cancel));
                    // The hide button is emphasized except in PendingCode, where the copy button
                    // added next takes that role.
                    row.Children.Add(TransferAppearance.ActionButton(receiving ? "后台接收" : "后台传输", Hide,
                        actions != ActionLayout.PendingCode));
                    if (actions == ActionLayout.PendingCode)
                    {
                        row.Children.Add(TransferAppearance.ActionButton("复制取件码",
                            delegate { Copy(session.Code, "取件码已复制。"); }, true));
                    }
                    break;
                case ActionLayout.ReceiveResult:
                    row.Children.Add(TransferAppearance.ActionButton("完成", session.ResetResult));
                    row.Children.Add(TransferAppearance.ActionButton("打开文件夹",
                        delegate { if (!OpenDirectory(session.SavedFolder)) session.SetStatus("保存文件夹已不可用。"); }, true));
                    break;
                case ActionLayout.SendResult:
                    row.Children.Add(TransferAppearance.ActionButton("完成", session.ResetResult, true));
                    break;
                case ActionLayout.Disconnect:
                    row.Children.Add(TransferAppearance.ActionButton("断开连接", session.DisconnectLegacy));
                    row.Children.Add(TransferAppearance.ActionButton("后台接收", Hide, true));
                    break;
                case ActionLayout.Receive:
                    takeButton = TransferAppearance.ActionButton("粘贴取件码", TakeOrPaste, true);
                    takeButton.FontWeight = FontWeights.SemiBold;
                    row.Children.Add(takeButton);
                    break;
                case ActionLayout.Send:
                    Button choose = TransferAppearance.ActionButton("选择文件", delegate { ChooseFiles(false); }, true);
                    choose.FontWeight = FontWeights.SemiBold;
                    row.Children.Add(choose);
                    break;
            }
            bool singleButton = row.Children.Count < 3;
            for (int index = 0; index < row.Children.Count; index++)
            {
                Button button = (Button)row.Children[index];
                button.Height = 36;
                button.Margin = new Thickness(singleButton && index == 0 ? 0 : 4, 0,
                    singleButton && index + 1 == row.Children.Count ? 0 : 4, 0);
            }
            bool droppable = actions == ActionLayout.Send || actions == ActionLayout.Receive;
            if (!droppable)
                return row;

            StackPanel block = new StackPanel();
            if (withDiagnostics)
            {
                TextBlock diagnostics = TransferAppearance.Label("", 11.5);
                diagnostics.HorizontalAlignment = HorizontalAlignment.Right;
                diagnostics.Inlines.Add(TransferAppearance.InlineAction("复制诊断",
                    delegate { Copy(session.Diagnostic, "连接诊断已复制。"); }));
                block.Children.Add(diagnostics);
            }
            block.Children.Add(row);
            DockPanel footer = TransferAppearance.PickupHint(string.Format("对方输入 {0} 位取件码即可接收，文件加密传输", 8));
            // Hidden rather than Collapsed on the receive tab, so the footer keeps the same height
            // when switching tabs.
            footer.Visibility = actions == ActionLayout.Send ? Visibility.Visible : Visibility.Hidden;
            block.Children.Add(footer);
            return block;
        }
    }
}
