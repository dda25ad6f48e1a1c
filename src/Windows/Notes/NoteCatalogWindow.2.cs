/*
 * Builds a searchable list of note cards from the repository's visible files, and runs open,
 * delete and version-history actions from each card's menu. Reload reads each file through
 * ReadEntry, which reuses a NoteIndex entry when the file's modification time and length still
 * match and otherwise re-parses the note. It then saves the index and passes the entries to
 * ApplySearch, which filters them, sorts them newest first and restores selection and scroll.
 * Storage and cloud change events go through QueueReload, which moves to the UI thread and
 * restarts a 160 ms timer. Timed reloads are deferred while a card menu is open and do nothing
 * while the history panel replaces the list.
 */
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InputKey = System.Windows.Input.Key;

namespace VelleTix.Windows.Notes
{
    internal sealed class NoteCatalogWindow : CardWindow
    {
        readonly NoteWorkspace workspace;
        readonly CloudSync cloud;
        readonly DockPanel catalog = new DockPanel();
        readonly TextBox search = new TextBox();
        readonly ListBox results = new ListBox();
        readonly TextBlock status = new TextBlock { Margin = new Thickness(3, 8, 3, 3), TextWrapping = TextWrapping.Wrap };
        readonly TextBlock entryCount = new TextBlock();
        /// <summary>
        /// One-shot debounce: the Tick handler stops the timer, and QueueReload restarts it on
        /// every change event.
        /// </summary>
        readonly DispatcherTimer refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
        /// <summary>
        /// The card menu currently open, or null; refreshAfterMenu records a reload that was
        /// deferred until this menu closes.
        /// </summary>
        ContextMenu openMenu;
        bool refreshAfterMenu;
        List<Entry> entries = new List<Entry>();
        NoteVersionsPanel history;
        bool closed;
        /// <summary>
        /// The account and incognito state the shown list was built for; QueueReload compares these
        /// against the live values to detect a switch.
        /// </summary>
        string displayedUserId = CloudStore.UserId;
        bool displayedIncognito = Storage.Incognito;

        /// <summary>
        /// Binding source for the card template; CardTemplate and CardHeader bind these properties
        /// by string name, so a renamed property stops binding without any compile error.
        /// </summary>
        sealed class Entry
        {
            public string Path { get; set; }
            public string Name { get; set; }
            public NoteTheme Theme { get; set; }
            public string SearchText { get; set; }
            public string Preview { get; set; }
            /// <summary>
            /// Hides the preview line when the note has no summary, so such a card shows only its
            /// header.
            /// </summary>
            public Visibility PreviewVisibility =>
                string.IsNullOrEmpty(Preview) ? Visibility.Collapsed : Visibility.Visible;
            public DateTime Modified { get; set; }
            public string Date { get; set; }
            public string Details { get; set; }
            public System.Windows.Media.Brush Fill { get; set; }
            public System.Windows.Media.Brush SelectedFill { get; set; }
            public System.Windows.Media.Brush TitleInk { get; set; }
            public System.Windows.Media.Brush MutedInk { get; set; }
            public bool CanShowHistory { get; set; }
            public System.Windows.Input.ICommand OpenAction { get; set; }
            public System.Windows.Input.ICommand DeleteAction { get; set; }
            public System.Windows.Input.ICommand HistoryAction { get; set; }
        }

        /// <summary>
        /// Wraps a delegate in an ICommand whose enabled state is fixed at construction, so
        /// CanExecuteChanged never needs to fire.
        /// </summary>
        sealed class EntryAction : System.Windows.Input.ICommand
        {
            readonly Action action;
            readonly bool enabled;

            internal EntryAction(Action action, bool enabled = true)
            {
                this.action = action;
                this.enabled = enabled;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => enabled;

            public void Execute(object parameter)
            {
                // Checks the flag again so a disabled history command does nothing even when it is
                // invoked directly.
                if (enabled)
                    action();
            }
        }

        /// <summary>
        /// Card background comes from Fill; hovering switches to SelectedFill, and the selected
        /// card keeps SelectedFill only while the pointer is outside the list, so with the mouse
        /// inside the list only the hovered card is highlighted.
        /// </summary>
        DataTemplate CardTemplate()
        {
            Style cardStyle = new Style(typeof(Border));
            cardStyle.Setters.Add(new Setter(Border.BackgroundProperty, new Binding("Fill")));
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new Binding("SelectedFill")));
            cardStyle.Triggers.Add(hover);
            MultiDataTrigger focused = new MultiDataTrigger();
            focused.Conditions.Add(new Condition(new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1)
            }, true));
            focused.Conditions.Add(new Condition(new Binding("IsMouseOver")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBox), 1)
            }, false));
            focused.Setters.Add(new Setter(Border.BackgroundProperty, new Binding("SelectedFill")));
            cardStyle.Triggers.Add(focused);

            FrameworkElementFactory card = NoteCatalogVisuals.Visual<Border>(
                FrameworkElement.StyleProperty, cardStyle,
                Border.CornerRadiusProperty, new CornerRadius(6),
                FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4),
                Border.PaddingProperty, new Thickness(14, 8, 11, 9));
            // The tooltip shows the timestamp, source and sync line composed in ReadEntry.
            card.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Details"));
            FrameworkElementFactory content = NoteCatalogVisuals.Visual<StackPanel>();
            card.AppendChild(content);
            content.AppendChild(CardHeader());
            // A 48 px cap with 16 px block line height allows at most three preview lines, and the
            // cut-off text ends in an ellipsis.
            FrameworkElementFactory preview = NoteCatalogVisuals.Visual<TextBlock>(
                TextBlock.TextWrappingProperty, TextWrapping.Wrap,
                TextBlock.FontSizeProperty, 12.0,
                TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis,
                TextBlock.LineHeightProperty, 16.0,
                TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight,
                FrameworkElement.MaxHeightProperty, 48.0,
                FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
            preview.SetBinding(TextBlock.TextProperty, new Binding("Preview"));
            preview.SetBinding(TextBlock.ForegroundProperty, new Binding("MutedInk"));
            preview.SetBinding(UIElement.VisibilityProperty, new Binding("PreviewVisibility"));
            content.AppendChild(preview);
            return new DataTemplate { VisualTree = card };
        }

        /// <summary>
        /// The right-docked grid has no rows or columns, so the date and the menu button share one
        /// cell; the title fills the remaining width and is trimmed.
        /// </summary>
        FrameworkElementFactory CardHeader()
        {
            FrameworkElementFactory header = NoteCatalogVisuals.Visual<DockPanel>(
                FrameworkElement.MinHeightProperty, 18.0);
            FrameworkElementFactory metadata = NoteCatalogVisuals.Visual<Grid>(
                DockPanel.DockProperty, Dock.Right,
                FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            FrameworkElementFactory date = NoteCatalogVisuals.Visual<TextBlock>(
                FrameworkElement.StyleProperty, NoteCatalogVisuals.CardDate,
                TextBlock.FontSizeProperty, 10.5,
                FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            date.SetBinding(TextBlock.TextProperty, new Binding("Date"));
            date.SetBinding(TextBlock.ForegroundProperty, new Binding("MutedInk"));
            metadata.AppendChild(date);
            FrameworkElementFactory trigger = NoteCatalogVisuals.Visual<Button>(
                FrameworkElement.StyleProperty, NoteCatalogVisuals.CardMenuTrigger,
                FrameworkElement.WidthProperty, 22.0,
                FrameworkElement.HeightProperty, 18.0,
                FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right,
                FrameworkElement.ToolTipProperty, "便签操作",
                System.Windows.Automation.AutomationProperties.NameProperty, "便签操作");
            trigger.SetBinding(Control.ForegroundProperty, new Binding("MutedInk"));
            // Each generated button routes its click to OpenEntryMenu, which finds the card's
            // Entry through the button's DataContext.
            trigger.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                new RoutedEventHandler(OpenEntryMenu));
            FrameworkElementFactory dots = NoteCatalogVisuals.Visual<System.Windows.Shapes.Path>(
                System.Windows.Shapes.Path.DataProperty, NoteCatalogVisuals.MoreDots,
                FrameworkElement.WidthProperty, 11.0,
                FrameworkElement.HeightProperty, 4.0,
                System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform,
                UIElement.IsHitTestVisibleProperty, false);
            dots.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("MutedInk"));
            trigger.AppendChild(dots);
            metadata.AppendChild(trigger);
            header.AppendChild(metadata);
            FrameworkElementFactory title = NoteCatalogVisuals.Visual<TextBlock>(
                TextBlock.FontSizeProperty, 13.0,
                TextBlock.FontWeightProperty, FontWeights.Normal,
                FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center,
                TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            title.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            title.SetBinding(TextBlock.ForegroundProperty, new Binding("TitleInk"));
            header.AppendChild(title);
            return header;
        }

        /// <summary>
        /// Builds the layout and item template, wires events, then calls ApplySearch with no
        /// entries yet; files are first read when Loaded fires.
        /// </summary>
        internal NoteCatalogWindow(NoteWorkspace workspace) : base("便签列表")
        {
            this.workspace = workspace;
            cloud = CloudSync.Current;
            status.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            ApplyCatalogHeader();
            AddCatalogContents();
            Body.Children.Add(catalog);
            NoteCatalogVisuals.ConfigureList(results);
            System.Windows.Automation.AutomationProperties.SetName(results, "便签列表");
            results.ItemTemplate = CardTemplate();

            // Typing closes any open card menu and refilters the cached entries without reading
            // files again.
            search.TextChanged += delegate { DismissMenu(); ApplySearch(false); };
            results.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // Enter opens the selected card unless another handler already consumed the key.
                if (args.Handled || args.Key != InputKey.Enter) return;
                if (results.SelectedItem is Entry entry) { args.Handled = true; OpenEntry(entry); }
            };
            // These subscriptions are removed again in the Closed handler.
            Storage.NotesChanged += QueueReload;
            if (cloud != null) cloud.Changed += QueueReload;
            refresh.Tick += delegate
            {
                refresh.Stop();
                // With a menu open, the reload waits and is restarted by that menu's Closed
                // handler; while the history panel is shown, the tick does nothing and the panel's
                // close callback reloads instead.
                if (openMenu?.IsOpen == true)
                    refreshAfterMenu = true;
                else if (history == null)
                    Reload();
            };
            Closed += delegate
            {
                // The flag makes QueueReload calls still waiting on the dispatcher return early,
                // and stops a closing menu from restarting the timer after the window has gone.
                closed = true;
                refresh.Stop(); DismissMenu(); Storage.NotesChanged -= QueueReload;
                if (cloud != null) cloud.Changed -= QueueReload;
                history?.Dispose();
            };
            Loaded += delegate { Reload(); search.Focus(); };
            ApplySearch(false);
        }

        void ApplyCatalogHeader()
        {
            SetHeaderStyle(false);
        }

        void AddCatalogContents()
        {
            Border searchField = SearchField.Create(search, "搜索便签内容", entryCount);
            searchField.Margin = new Thickness(9, 10, 9, 10);
            DockPanel.SetDock(searchField, Dock.Top);
            catalog.Children.Add(searchField);
            status.Margin = new Thickness(13, 7, 13, 3);
            DockPanel.SetDock(status, Dock.Top);
            catalog.Children.Add(status);
            results.Margin = new Thickness(9, 0, 9, 6);
            catalog.Children.Add(results);
        }

        /// <summary>
        /// Change events may arrive on any thread; calls off the UI thread are re-posted to the
        /// dispatcher unless it is shutting down.
        /// </summary>
        void QueueReload()
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(QueueReload));
                return;
            }
            if (closed) return;
            // After an account or incognito switch, the old list, query and history panel are
            // cleared at once rather than staying visible until the debounced reload.
            if (displayedUserId != CloudStore.UserId || displayedIncognito != Storage.Incognito)
            {
                displayedUserId = CloudStore.UserId;
                displayedIncognito = Storage.Incognito;
                DismissMenu();
                entries.Clear();
                search.Clear();
                CloseVersions();
                ApplySearch(false);
            }
            // Stopping and starting resets the interval: three events 50 ms apart produce one
            // reload 160 ms after the last.
            refresh.Stop(); refresh.Start();
        }

        void Reload()
        {
            try
            {
                NoteIndex index = NoteIndex.Load();
                // ReadEntry returns null for files that vanished, and those are dropped here.
                entries = workspace.Repository.VisibleFiles()
                    .Select(path => ReadEntry(index, path))
                    .Where(entry => entry != null)
                    .ToList();
                // Saving after each pass keeps the entries parsed in this pass available to the
                // next pass.
                index.Save();
                ApplySearch(true);
            }
            catch (Exception ex)
            {
                // ApplySearch clears the status, so the error message is set after it.
                entries.Clear();
                ApplySearch(false);
                SetStatus(ex.Message);
                Program.LogError(ex);
            }
        }

        /// <summary>
        /// Returns null when the file no longer exists; any other read failure still yields a card
        /// titled with the file name.
        /// </summary>
        Entry ReadEntry(NoteIndex index, string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return null;
            string fallback = info.Name;
            DateTime modified = info.LastWriteTime;
            string title;
            string preview;
            string searchText;
            // The cache is used only if the stored time and length match and the entry was built
            // with image markers; older entries are rebuilt here with that flag set.
            if (index.TryGet(path, modified, info.Length, out NoteIndex.Entry cached)
                && cached.IncludesImageMarkers)
            {
                title = cached.Title;
                preview = cached.Summary;
                searchText = cached.SearchText;
            }
            else
            {
                try
                {
                    searchText = NoteDocumentRtf.PreviewText(workspace.Repository.Load(path, false));
                    NoteIndex.Entry indexed = NoteIndex.FromText(searchText, modified, info.Length, true);
                    title = indexed.Title; preview = indexed.Summary;
                    index.Set(path, indexed);
                }
                catch (FileNotFoundException)
                {
                    // The file was removed between listing and loading, so it gets no card.
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }
                catch (Exception caught)
                {
                    // Any other failure is logged, and the note stays listed with empty preview
                    // and search text.
                    Program.LogError(caught);
                    title = fallback; preview = ""; searchText = "";
                }
            }
            // Drops any index record kept under the bare file name, leaving only the record keyed
            // by the full path.
            index.Remove(fallback);

            // The full-width-bracket title is replaced by the bare form and flagged so the title
            // is drawn in muted ink.
            bool emptyOriginal = title == "（空便签）";
            if (emptyOriginal) title = "空便签";
            // The cloud may supply a display title; without a cloud, or when it returns null, the
            // parsed title stays.
            title = cloud?.DisplayTitle(fallback, title) ?? title;
            NoteMetadata noteMetadata = Storage.Metadata(path);
            // A theme id that matches no known theme falls back to the current theme.
            NoteTheme theme = NoteTheme.All.FirstOrDefault(item => item.Id == noteMetadata.ThemeId)
                ?? NoteTheme.Current();
            var palette = NoteCatalogVisuals.CardColors(theme);
            string syncStatus = cloud?.NoteStatus(fallback);
            string source = cloud?.NoteSourceDevice(fallback) ?? noteMetadata.CreatedOnMachine;
            // Blank parts are dropped before joining with " · ", so a note with no source and no
            // sync status shows only its timestamp; a failed sync is replaced by the cloud's error
            // for that note when one exists.
            string details = string.Join(" · ", new[]
            {
                modified.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(source) ? null : "来自 " + source,
                syncStatus == "同步失败" ? (cloud?.NoteError(fallback) ?? syncStatus) : syncStatus
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
            Entry entry = new Entry
            {
                Path = path,
                Name = title,
                Theme = theme,
                SearchText = title + "\n" + searchText,
                Preview = preview?.Replace("\r\n", "\n").Replace('\r', '\n').Trim(),
                Modified = modified,
                Date = modified.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Details = details,
                Fill = palette.Item1,
                SelectedFill = palette.Item2,
                TitleInk = emptyOriginal ? palette.Item4 : palette.Item3,
                MutedInk = palette.Item4,
                CanShowHistory = cloud?.Session != null && !cloud.NeedsLogin
            };
            // The commands capture this Entry, so opening, deleting or showing history acts on its
            // path even after the list is refiltered.
            entry.OpenAction = new EntryAction(() => OpenEntry(entry));
            entry.DeleteAction = new EntryAction(() => DeleteEntry(entry));
            entry.HistoryAction = new EntryAction(() => ShowVersions(entry), entry.CanShowHistory);
            return entry;
        }

        /// <summary>
        /// Only Reload passes true; search edits and resets jump back to the top.
        /// </summary>
        void ApplySearch(bool preserveOffset)
        {
            double offset = preserveOffset ? ResultScroll()?.VerticalOffset ?? 0 : 0;
            string selection = (results.SelectedItem as Entry)?.Path;
            string query = search.Text.Trim();
            // An empty query shows every entry; otherwise the match is a case-insensitive
            // substring search in the current culture over the title and body.
            List<Entry> shown = entries
                .Where(item => query.Length == 0 || item.SearchText.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .OrderByDescending(item => item.Modified).ToList();
            results.ItemsSource = shown;
            // Entries are rebuilt on each reload, so the selection is restored by path, ignoring
            // case; if that note is gone, nothing is selected.
            results.SelectedItem = shown.FirstOrDefault(item =>
                string.Equals(item.Path, selection, StringComparison.OrdinalIgnoreCase));
            ResultScroll()?.ScrollToVerticalOffset(offset);
            // The status shows only for an empty result, with a different message in incognito
            // mode.
            SetStatus(shown.Count == 0 ? (Storage.Incognito ? "无痕模式" : "没有找到便签") : "");
            entryCount.Text = string.Format("{0} 条便签", shown.Count);
        }

        /// <summary>
        /// Looks for the ScrollViewer as the list's first visual child or that child's first child;
        /// returns null before the template is applied, so callers skip scrolling.
        /// </summary>
        ScrollViewer ResultScroll()
        {
            if (VisualTreeHelper.GetChildrenCount(results) == 0)
                return null;
            System.Windows.DependencyObject border = VisualTreeHelper.GetChild(results, 0);
            ScrollViewer scroller = border as ScrollViewer;
            if (!(border is ScrollViewer))
                scroller = VisualTreeHelper.GetChildrenCount(border) > 0
                    ? VisualTreeHelper.GetChild(border, 0) as ScrollViewer
                    : null;
            return scroller;
        }

        void SetStatus(string message)
        {
            status.Text = message;
            status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        void OpenEntry(Entry entry)
        {
            try { workspace.Open(entry.Path); }
            catch (Exception caught) { MessageBox.Show(this, caught.Message, "无法打开便签"); }
        }


        void OpenEntryMenu(object sender, RoutedEventArgs args)
        {
            if (!(sender is Button button) || !(button.DataContext is Entry entry))
                return;
            // Marks the click handled, closes any earlier menu and selects the card so the menu's
            // target stays highlighted.
            args.Handled = true;
            DismissMenu();
            results.SelectedItem = entry;
            ContextMenu menu = NoteCatalogMenu.Create(button, entry.OpenAction,
                entry.HistoryAction, entry.DeleteAction);
            openMenu = menu;
            // Closed from an earlier menu can fire after a newer one is stored, so only the
            // current menu clears the reference and runs the deferred reload.
            menu.Closed += delegate(object source, RoutedEventArgs closedArgs)
            {
                if (openMenu != menu)
                    return;
                openMenu = null;
                if (refreshAfterMenu && !closed)
                    refresh.Start();
                refreshAfterMenu = false;
            };
            menu.IsOpen = true;
        }

        void DismissMenu()
        {
            if (openMenu != null)
                openMenu.IsOpen = false;
        }

        void DeleteEntry(Entry entry)
        {
            // No is the default answer, so pressing Enter in the prompt keeps the note.
            if (MessageBox.Show(this, "确定删除这条便签吗？", "删除便签",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                != MessageBoxResult.Yes) return;
            // Reloads right away instead of waiting for the debounced change event.
            try { workspace.Delete(entry.Path); Reload(); }
            catch (Exception caught) { MessageBox.Show(this, caught.Message, "无法删除便签"); }
        }

        void ShowVersions(Entry entry)
        {
            // Only one panel at a time. The list is hidden, not removed, so its query and items
            // survive; the scroll offset is captured so the close callback can restore it after
            // reloading.
            if (!entry.CanShowHistory || history != null) return;
            results.SelectedItem = entry;
            double offset = ResultScroll()?.VerticalOffset ?? 0;
            // The panel receives the file name, not the full path, together with the card's title
            // and theme.
            history = new NoteVersionsPanel(cloud, Path.GetFileName(entry.Path), entry.Name, entry.Theme, delegate
            {
                CloseVersions(); Reload(); ResultScroll()?.ScrollToVerticalOffset(offset); search.Focus();
            });
            catalog.Visibility = Visibility.Collapsed;
            Body.Children.Add(history);
            Title = "历史版本";
            SetHeaderStyle(true);
        }

        void CloseVersions()
        {
            // Safe to call when no panel is shown, as QueueReload does on an account switch.
            if (history == null) return;
            history.Dispose();
            Body.Children.Remove(history);
            history = null;
            catalog.Visibility = Visibility.Visible;
            Title = "便签列表";
            ApplyCatalogHeader();
        }

    }
}
