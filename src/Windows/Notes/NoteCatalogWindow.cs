/*
 * Lists note files as themed cards with incremental search and paging. Reload checks the current
 * directory and identity through UpdateScope, then LoadAsync scans top-level .rtf files newest
 * first on a pool thread. It reads their previews on a dedicated STA thread: the first 50, then
 * the rest with progress batches. Each snapshot is published into entries on the UI thread.
 * ApplySearch filters entries into matches, either directly when the query is empty or in
 * SearchAsync after a 120 ms debounce, and SetMatches and AddPage turn matches into Entry cards 50
 * at a time as the list scrolls. Change events only restart a 160 ms timer, and every background
 * result checks that its own CancellationTokenSource is still the current one before touching UI
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelleTix.utils;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes
{
    /// <summary>
    /// 便签总览界面，提供便签的搜索和卡片视图。
    /// </summary>
    internal sealed class NoteCatalogWindow : CardWindow
    {
        /// <summary>
        /// Used three ways: as the number of cards each page appends, as the size of the first
        /// preview batch in LoadAsync, and as the first progress point in ReadPreviews. For
        /// example, 130 matches fill pages ending at 50, 100 and 130.
        /// </summary>
        private const int PageSize = 50;

        /// <summary>
        /// 卡片列表展示单元，对应每张便签卡片的数据。
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// 便签文件的完整路径。
            /// </summary>
            public string Path { get; set; }
            /// <summary>
            /// 便签标题。
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 便签所属主题。
            /// </summary>
            public NoteTheme Theme { get; set; }
            /// <summary>
            /// 便签内容预览文本。
            /// </summary>
            public string Preview { get; set; }
            /// <summary>
            /// 控制预览区域是否可见。
            /// </summary>
            public Visibility PreviewVisibility
            {
                // A null or empty preview collapses the preview TextBlock, so the card shrinks to
                // its header row.
                get { return string.IsNullOrEmpty(Preview) ? Visibility.Collapsed : Visibility.Visible; }
            }
            /// <summary>
            /// 便签创建时间，若未知则为空。
            /// </summary>
            public DateTime? Created { get; set; }
            /// <summary>
            /// 便签最后修改时间。
            /// </summary>
            public DateTime Modified { get; set; }
            /// <summary>
            /// 便签日期字符串，用于卡片标题行显示。
            /// </summary>
            public string Date { get; set; }
            /// <summary>
            /// 便签详情描述文本。
            /// </summary>
            public string Details { get; set; }
            /// <summary>
            /// 鼠标悬停时间提示，显示便签的创建和更新时间。
            /// </summary>
            public RoundedToolTip TimeTip
            {
                // There is no backing field, so every read builds a new tooltip styled for this
                // entry's theme.
                get
                {
                    RoundedToolTip tip = RecordedTimeTip.Create(new (string, DateTime?)[]
                    {
                        ("创建时间", Created),
                        ("更新时间", Modified)
                    });
                    // Putting these keys in the tooltip's own Resources means that lookups of them
                    // from inside the tooltip find this note's colors instead of the window's.
                    var colors = NoteThemeBrushes.CardColors(Theme);
                    tip.Resources["CardTheme.Surface"] = NoteThemeBrushes.Surface(Theme);
                    tip.Resources["CardTheme.Line"] = colors.Border;
                    tip.Resources["CardTheme.Icon"] = colors.Icon;
                    tip.Resources["CardTheme.Ink"] = colors.Ink;
                    return tip;
                }
            }
            /// <summary>
            /// 卡片背景色画刷。
            /// </summary>
            public Brush Fill { get; set; }
            /// <summary>
            /// 卡片选中或悬停时的背景色画刷。
            /// </summary>
            public Brush SelectedFill { get; set; }
            /// <summary>
            /// 用于标题文字的墨色画刷。
            /// </summary>
            public Brush TitleInk { get; set; }
            /// <summary>
            /// 用于次要文字的半透明墨色画刷。
            /// </summary>
            public Brush MutedInk { get; set; }
            /// <summary>
            /// 标记该便签是否允许显示版本历史。
            /// </summary>
            public bool CanShowHistory { get; set; }
            /// <summary>
            /// 点击卡片时触发的打开操作命令。
            /// </summary>
            public ICommand OpenAction { get; set; }
            /// <summary>
            /// 点击删除按钮时触发的删除操作命令。
            /// </summary>
            public ICommand DeleteAction { get; set; }
            /// <summary>
            /// 点击历史按钮时触发的查看版本操作命令。
            /// </summary>
            public ICommand HistoryAction { get; set; }
        }

        /// <summary>
        /// 卡片操作命令，通过 <see cref="ICommand"/> 的 <see cref="Execute"/> 调用实际操作。
        /// </summary>
        private sealed class EntryAction : ICommand
        {
            /// <summary>
            /// The action runs on the UI thread whenever the bound control or menu item invokes the
            /// command.
            /// </summary>
            private readonly Action action;
            /// <summary>
            /// Fixed at construction, so the command's executability never changes afterwards.
            /// </summary>
            private readonly bool enabled;

            internal EntryAction(Action action, bool enabled = true)
            {
                this.action = action;
                this.enabled = enabled;
            }

            /// <summary>
            /// 命令可执行状态变化事件，本实现不触发此事件。
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                // Because CanExecute cannot change, there is nothing to raise, and the empty
                // accessors keep no references to subscribers.
                add { }
                remove { }
            }

            /// <summary>
            /// 返回当前命令是否允许执行。
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return enabled;
            }

            /// <summary>
            /// 执行绑定的操作。
            /// </summary>
            public void Execute(object parameter)
            {
                // Execute checks the flag again, so a disabled command does nothing even when it
                // is invoked directly rather than through a control that consults CanExecute.
                if (enabled)
                    action();
            }
        }

        /// <summary>
        /// 构建卡片列表项的 XAML 数据模板。
        /// </summary>
        /// <returns>包含卡片背景、菜单触发器、日期、便签名称和预览文本的数据模板。</returns>
        private DataTemplate CardTemplate()
        {
            // Each card's Border takes its background from Fill and switches to SelectedFill while
            // the pointer is over it.
            Style card = new Style(typeof(Border));
            card.Setters.Add(new Setter(Border.BackgroundProperty,
                new Binding("Fill")));
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                new Binding("SelectedFill")));
            card.Triggers.Add(hover);
            // While the pointer is away from the list, this trigger keeps the selected card on
            // SelectedFill. While the pointer is over the list, only the hover trigger highlights,
            // so the selected card looks like the others unless it is hovered.
            MultiDataTrigger inactiveSelection = new MultiDataTrigger();
            // The Entry data item has no IsSelected, so this binding walks up to the ListBoxItem
            // that hosts the card.
            inactiveSelection.Conditions.Add(new System.Windows.Condition(
                new Binding("IsSelected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                        typeof(ListBoxItem), 1)
                },
                true));
            inactiveSelection.Conditions.Add(new System.Windows.Condition(
                new Binding("IsMouseOver")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                        typeof(ListBox), 1)
                },
                false));
            inactiveSelection.Setters.Add(new Setter(Border.BackgroundProperty,
                new Binding("SelectedFill")));
            card.Triggers.Add(inactiveSelection);
            // The Border is the root of the template, and its 4-pixel bottom margin separates
            // consecutive cards.
            FrameworkElementFactory border = NoteCatalogVisuals.Visual<Border>(
                FrameworkElement.StyleProperty, card,
                Border.CornerRadiusProperty, new CornerRadius(6),
                FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4),
                Border.PaddingProperty, new Thickness(14, 8, 11, 9));
            FrameworkElementFactory stack = NoteCatalogVisuals.Visual<StackPanel>();
            border.AppendChild(stack);
            stack.AppendChild(CardHeader());
            // A 16 px line height with a 48 px maximum height caps the preview at three lines (48
            // / 16 = 3); longer text is trimmed with an ellipsis.
            FrameworkElementFactory preview = NoteCatalogVisuals.Visual<TextBlock>(
                TextBlock.TextWrappingProperty, TextWrapping.Wrap,
                TextBlock.FontSizeProperty, 12d,
                TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis,
                TextBlock.LineHeightProperty, 16d,
                TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight,
                FrameworkElement.MaxHeightProperty, 48d,
                FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
            // These bindings resolve against the Entry that is the DataContext of each generated
            // card.
            preview.SetBinding(TextBlock.TextProperty, new Binding("Preview"));
            preview.SetBinding(TextBlock.ForegroundProperty, new Binding("MutedInk"));
            preview.SetBinding(UIElement.VisibilityProperty, new Binding("PreviewVisibility"));
            stack.AppendChild(preview);
            // Each card's tree is built from these factories, so the template holds no shared
            // element instances.
            return new DataTemplate { VisualTree = border };
        }

        /// <summary>
        /// 构建卡片标题行的 XAML 元素工厂，包含日期、菜单按钮和便签名称。
        /// </summary>
        /// <returns>右侧为日期和菜单按钮、其余区域为便签名称的 DockPanel。</returns>
        private FrameworkElementFactory CardHeader()
        {
            // The actions Grid is docked right and appended first, so the title appended last
            // fills the remaining width under DockPanel's default LastChildFill.
            FrameworkElementFactory dock = NoteCatalogVisuals.Visual<DockPanel>(
                FrameworkElement.MinHeightProperty, 18d);
            // The Grid has no rows or columns, so the date and the button share one cell; the
            // button is appended later and aligned right, so it sits on top of the date text.
            FrameworkElementFactory actions = NoteCatalogVisuals.Visual<Grid>(
                DockPanel.DockProperty, Dock.Right,
                FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            FrameworkElementFactory date = NoteCatalogVisuals.Visual<TextBlock>(
                FrameworkElement.StyleProperty, NoteCatalogVisuals.CardDate,
                TextBlock.FontSizeProperty, 10.5,
                FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            date.SetBinding(TextBlock.TextProperty, new Binding("Date"));
            date.SetBinding(TextBlock.ForegroundProperty, new Binding("MutedInk"));
            actions.AppendChild(date);
            FrameworkElementFactory trigger = NoteCatalogVisuals.Visual<Button>(
                FrameworkElement.StyleProperty, NoteCatalogVisuals.CardMenuTrigger,
                FrameworkElement.WidthProperty, 22d,
                FrameworkElement.HeightProperty, 18d,
                FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right,
                FrameworkElement.ToolTipProperty, "便签操作",
                AutomationProperties.NameProperty, "便签操作");
            trigger.SetBinding(Control.ForegroundProperty, new Binding("MutedInk"));
            // OpenEntryMenu recovers the card's Entry from the button's DataContext.
            trigger.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OpenEntryMenu));
            // The name is fully qualified because System.IO is also imported and declares its own
            // Path.
            FrameworkElementFactory dots = NoteCatalogVisuals.Visual<System.Windows.Shapes.Path>(
                System.Windows.Shapes.Path.DataProperty, NoteCatalogVisuals.MoreDots,
                FrameworkElement.WidthProperty, 11d,
                FrameworkElement.HeightProperty, 4d,
                Shape.StretchProperty, Stretch.Uniform,
                UIElement.IsHitTestVisibleProperty, false);
            dots.SetBinding(Shape.FillProperty, new Binding("MutedInk"));
            trigger.AppendChild(dots);
            actions.AppendChild(trigger);
            dock.AppendChild(actions);
            FrameworkElementFactory title = NoteCatalogVisuals.Visual<TextBlock>(
                TextBlock.FontSizeProperty, 13d,
                TextBlock.FontWeightProperty, FontWeights.Normal,
                FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center,
                TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            // The title binds to Name, which CreateEntry may have replaced with a placeholder or a
            // cloud display title.
            title.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            title.SetBinding(TextBlock.ForegroundProperty, new Binding("TitleInk"));
            dock.AppendChild(title);
            return dock;
        }

        /// <summary>
        /// Holds the search box, the status text and the list. It is hidden, not removed, while the
        /// history panel is shown, so its state and scroll position survive.
        /// </summary>
        private readonly DockPanel catalog = new DockPanel();
        private readonly TextBox search = new TextBox();
        private readonly ListBox results = new ListBox();
        private readonly TextBlock status = new TextBlock
        {
            Margin = new Thickness(3, 8, 3, 3),
            TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// Handed to SearchField for display. UpdateResultStatus and ApplySearch set it to a note
        /// count or the searching text.
        /// </summary>
        private readonly TextBlock entryCount = new TextBlock();
        /// <summary>
        /// A coalescing timer: each QueueReload restarts it, so a burst of change events leads to a
        /// single Reload 160 ms after the last one.
        /// </summary>
        private readonly DispatcherTimer refresh = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(160)
        };
        private readonly NoteWorkspace workspace;
        private readonly CloudSync cloud;
        /// <summary>
        /// All previews read so far for the displayed directory, newest first. In this class the
        /// list is only ever replaced, never added to, so a background search can keep enumerating
        /// a snapshot that the UI thread has stopped referencing.
        /// </summary>
        private List<PreviewRecord> entries = new List<PreviewRecord>();
        /// <summary>
        /// The current filtered sequence that AddPage pages through. With an empty query it is the
        /// same list instance as entries.
        /// </summary>
        private List<PreviewRecord> matches = new List<PreviewRecord>();
        private ObservableCollection<Entry> cards = new ObservableCollection<Entry>();
        /// <summary>
        /// How many matches AddPage should cover. It starts at PageSize and grows by PageSize for
        /// each page loaded.
        /// </summary>
        private int pageLimit = PageSize;
        /// <summary>
        /// Index into matches of the next record to turn into a card. Skipped records also advance
        /// it, so it can exceed cards.Count.
        /// </summary>
        private int pageEnd;
        /// <summary>
        /// Set when the user scrolls past the last match before the index is complete, so that the
        /// next publish can extend the page at once.
        /// </summary>
        private bool pageRequested;
        private CancellationTokenSource searchCancellation;
        private Task searchTask = Task.CompletedTask;
        /// <summary>
        /// The card menu that is currently open, or null. Close handlers compare against it to
        /// ignore menus that have been replaced.
        /// </summary>
        private ContextMenu openMenu;
        /// <summary>
        /// Records that a refresh was dropped while a menu was open. The menu's Closed handler
        /// restarts the timer when this is set.
        /// </summary>
        private bool refreshAfterMenu;
        private NoteVersionsPanel history;
        /// <summary>
        /// The directory and identity the list currently shows. displayedDirectory starts null, so
        /// the first UpdateScope with a non-null directory resets state and records it.
        /// </summary>
        private string displayedDirectory;
        private string displayedUserId = CloudStore.UserId;
        private bool displayedIncognito = Storage.Incognito;
        /// <summary>
        /// Set to the directory path when the scan reports it as unusable; the status text then
        /// shows that path.
        /// </summary>
        private string unavailableDirectory;
        /// <summary>
        /// Set once the window has closed. UI-thread callbacks that are still queued check it and
        /// do nothing.
        /// </summary>
        private bool closed;
        /// <summary>
        /// The token source of the running load, or null when idle. CanPresent and LoadAsync's
        /// finally block compare against it by reference.
        /// </summary>
        private CancellationTokenSource loadCancellation;
        private Task loadTask = Task.CompletedTask;
        /// <summary>
        /// Set when a reload is asked for during a load; LoadAsync's finally block turns it into a
        /// timer restart.
        /// </summary>
        private bool reloadRequested;
        /// <summary>
        /// True once every preview of the current scope has been read, or a load failed, or
        /// incognito skipped scanning. Status and count texts depend on it.
        /// </summary>
        private bool indexComplete;
        /// <summary>
        /// The number of visible files from the scan, available before their previews are read, so
        /// the count can be shown early.
        /// </summary>
        private int visibleFileCount;
        private string loadError;

        internal NoteCatalogWindow(NoteWorkspace workspace) : base("便签列表")
        {
            this.workspace = workspace;
            cloud = CloudSync.Current;
            // A resource reference, so the status color follows later changes to the
            // CardTheme.Icon resource.
            status.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            ApplyCatalogHeader();
            AddCatalogContents();
            Body.Children.Add(catalog);

            // 配置便签列表的 ListBox 样式和内容模板
            NoteCatalogVisuals.ConfigureList(results);
            // The new style is based on the one ConfigureList set, so its setters stay and these
            // are added on top.
            results.ItemContainerStyle = new Style(typeof(ListBoxItem), results.ItemContainerStyle)
            {
                Setters =
                {
                    new Setter(FrameworkElement.ToolTipProperty, new Binding("TimeTip")),
                    new Setter(AutomationProperties.HelpTextProperty, new Binding("Details")),
                    new Setter(ToolTipService.InitialShowDelayProperty, 400)
                }
            };
            AutomationProperties.SetName(results, "便签列表");
            results.ItemTemplate = CardTemplate();
            // SetMatches replaces both the collection and this assignment when it rebuilds the
            // cards.
            results.ItemsSource = cards;

            // 监听滚动事件，接近底部时加载下一页
            results.AddHandler(ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler(OnResultsScrolled), true);

            // 搜索框内容变化时延迟刷新搜索结果
            search.TextChanged += (sender, args) =>
            {
                // The card a menu belongs to may disappear from the new results, so any open menu
                // is closed first.
                DismissMenu();
                ApplySearch();
            };

            // 监听结果列表的键盘回车操作
            results.KeyDown += (sender, args) =>
            {
                // Checking Handled lets earlier handlers keep Return for themselves.
                if (!args.Handled && args.Key == Key.Return)
                {
                    Entry entry = results.SelectedItem as Entry;
                    if (entry != null)
                    {
                        args.Handled = true;
                        OpenEntry(entry);
                    }
                }
            };

            // 文件变动事件只标记状态，真正刷新由调度器完成
            Storage.NotesChanged += QueueReload;
            if (cloud != null)
            {
                cloud.Changed += QueueReload;
            }
            
            // 刷新调度器用于合并短时间内多次变化的刷新请求
            refresh.Tick += (sender, args) =>
            {
                // Stopping on each tick makes every restart of the timer produce exactly one tick.
                refresh.Stop();
                if (openMenu?.IsOpen ?? false)
                {
                    // 菜单打开时推迟刷新，避免在菜单活动时刷新列表
                    refreshAfterMenu = true;
                    return;
                }
                // 历史面板显示中跳过刷新，避免干扰版本比较
                if (history == null)
                    Reload();
            };

            // 窗口关闭时取消刷新任务和事件订阅
            Closed += (sender, args) =>
            {
                // Set first, so any callbacks that run after this handler see the window as
                // closed.
                closed = true;
                refresh.Stop();
                CancelLoad();
                searchCancellation?.Cancel();
                DismissMenu();
                Storage.NotesChanged -= QueueReload;
                if (cloud != null)
                    cloud.Changed -= QueueReload;
                // Disposes the history panel if it is still open, because CloseVersions will not
                // run after the window closes.
                history?.Dispose();
            };

            // 窗口加载后加载便签列表并聚焦搜索框
            Loaded += (sender, args) =>
            {
                // The first load starts on Loaded, not in the constructor.
                Reload();
                search.Focus();
            };
        }

        private void ApplyCatalogHeader()
        {
            // Also called from CloseVersions to restore the list header after the history view
            // changes it.
            SetHeaderStyle(false);
        }

        /// <summary>
        /// 向便签列表窗口内容区添加搜索框和便签结果列表。
        /// </summary>
        private void AddCatalogContents()
        {
            Border searchBox =
                VelleTix.Windows.Presentation.SearchField.Create(
                    search, "搜索便签内容", entryCount);
            searchBox.Margin = new Thickness(9, 10, 9, 10);
            // Search box and status are docked to the top. The list is added last without a dock,
            // so it fills the remaining height.
            DockPanel.SetDock(searchBox, Dock.Top);
            catalog.Children.Add(searchBox);
            status.Margin = new Thickness(13, 7, 13, 3);
            DockPanel.SetDock(status, Dock.Top);
            catalog.Children.Add(status);
            results.Margin = new Thickness(9, 0, 9, 6);
            catalog.Children.Add(results);
        }

        /// <summary>
        /// 标记需要刷新列表，实际刷新由延迟定时器统一处理。
        /// </summary>
        private void QueueReload()
        {
            // Calls from other threads are posted back to the UI thread, and dropped once
            // dispatcher shutdown has begun.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(QueueReload));
                return;
            }
            if (closed)
                return;
            // The scope is checked right away, so a changed directory or account clears stale
            // cards before the timer fires.
            UpdateScope();
            // 短时间内合并多次文件变动，避免频繁重绘列表
            refresh.Stop();
            refresh.Start();
        }

        /// <summary>
        /// 更新列表加载范围，保证列表与当前便签目录同步。
        /// </summary>
        private void UpdateScope()
        {
            // Compares the repository's current directory and the current identity with the
            // recorded snapshot.
            string dataDirectory = workspace.Repository.DirectoryPath;
            bool identityChanged = displayedUserId != CloudStore.UserId
                || displayedIncognito != Storage.Incognito;
            // The path comparison ignores case, so a directory change that differs only in casing
            // does not reset the list.
            if (!identityChanged
                && string.Equals(dataDirectory, displayedDirectory,
                    StringComparison.OrdinalIgnoreCase))
                return;
            displayedDirectory = dataDirectory;
            displayedUserId = CloudStore.UserId;
            displayedIncognito = Storage.Incognito;
            // 目录或身份变化后旧的加载、菜单和搜索结果不再代表当前列表
            CancelLoad();
            DismissMenu();
            // indexComplete is reset too, so the status shows the reading text until the next load
            // finishes.
            entries = new List<PreviewRecord>();
            indexComplete = false;
            unavailableDirectory = null;
            // The query is cleared only when the account or incognito state changes; it is kept
            // when only the directory changes.
            if (identityChanged)
                search.Clear();
            CloseVersions();
            // A non-preserving search resets paging and rebuilds the cards from the now empty
            // entries.
            ApplySearch();
        }

        /// <summary>
        /// Loads indexed metadata when possible and parses only missing or changed notes.
        /// </summary>
        private PreviewRecord ReadPreview(NoteIndex index, FileInfo file)
        {
            // A file deleted since the scan yields null, and ReadPreviews skips null records.
            if (!file.Exists)
                return null;
            string path = file.FullName;
            string fileName = file.Name;
            // Together with the length, the local write time decides whether the cached index
            // entry is still valid, and it becomes the record's Modified time.
            DateTime modified = file.LastWriteTime;
            string title, summary, searchText;
            NoteIndex.Entry cached;
            // 缓存条目与当前文件匹配时直接使用缓存，避免重复解析 RTF
            if (index.TryGet(path, modified, file.Length, out cached)
                && cached.IncludesImageMarkers)
            {
                title = cached.Title;
                summary = cached.Summary;
                searchText = cached.SearchText;
            }
            else
            {
                try
                {
                    // 缓存未命中或文件已变化时同时完成摘要和搜索索引，列表不再为每个可见卡片二次解析 RTF
                    searchText = workspace.Repository.ReadPreview(path);
                    NoteIndex.Entry parsed =
                        NoteIndex.FromText(searchText, modified, file.Length, true);
                    title = parsed.Title;
                    summary = parsed.Summary;
                    index.Set(path, parsed);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }
                catch (Exception error)
                {
                    // 记录读取异常但不中断扫描，当前文件以文件名代替标题，搜索文本留空以避免
                    // 二进制数据干扰后续关键词匹配。
                    Program.LogError(error);
                    title = fileName;
                    summary = "";
                    searchText = "";
                }
            }
            // 从索引中移除以文件名记录的条目
            index.Remove(fileName);
            // The record constructor turns a null search text into "", so SearchAsync can call
            // IndexOf without a null check.
            return new PreviewRecord(path, modified, title, summary, searchText);
        }

        /// <summary>
        /// 将便签文件信息转换为卡片展示项。
        /// </summary>
        private Entry CreateEntry(PreviewRecord preview)
        {
            // Runs on the UI thread from AddPage, once for each card added.
            string path = preview.Path;
            string name = System.IO.Path.GetFileName(path);
            string title = preview.Title;
            // The EmptyTitle sentinel gives the card a placeholder name and, further down, a muted
            // title color.
            bool untitled = title == NoteIndex.EmptyTitle;
            if (untitled)
                title = "空便签";
            // The cloud may supply a display title. When there is no cloud or it returns null, the
            // local title is kept.
            title = cloud?.DisplayTitle(name, title) ?? title;
            NoteMetadata metadata = Storage.Metadata(path);
            // When the metadata's theme id matches no theme, the current theme is used.
            NoteTheme theme = NoteTheme.All.FirstOrDefault(item => item.Id == metadata.ThemeId)
                ?? NoteTheme.Current();
            var colors = NoteCatalogVisuals.CardColors(theme);
            DateTime? localCreatedAt = Storage.NoteCreatedAtUtc(path, metadata);
            // A cloud creation time is preferred, with the local one as the fallback.
            DateTime? created = cloud?.NoteCreatedAtUtc(name, localCreatedAt) ?? localCreatedAt;
            string syncStatus = cloud?.NoteStatus(name);
            string source = cloud?.NoteSourceDevice(name) ?? metadata.CreatedOnMachine;
            // Blank parts are filtered out below. For example, with no source device and an empty
            // sync status, the help text is just the two time facts joined by " · ".
            string[] facts = new[]
            {
                "创建时间 " + RecordedTimeTip.Format(created),
                "更新时间 " + RecordedTimeTip.Format(preview.Modified),
                string.IsNullOrWhiteSpace(source) ? null : "来自 " + source,
                syncStatus == "同步失败" ? cloud?.NoteError(name) ?? syncStatus : syncStatus
            };
            string tip = string.Join(" · ", facts.Where(part =>
                !string.IsNullOrWhiteSpace(part)));
            Entry entry = new Entry
            {
                Path = path,
                Name = title,
                Theme = theme,
                Preview = preview.Summary?.Replace("\r\n", "\n")
                    .Replace('\r', '\n').Trim(),
                Created = created,
                Modified = preview.Modified,
                Date = preview.Modified.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture),
                Details = tip,
                Fill = colors.Fill,
                SelectedFill = colors.SelectedFill,
                TitleInk = untitled ? colors.Muted : colors.Ink,
                MutedInk = colors.Muted,
                CanShowHistory = !Storage.Incognito
            };
            // Each lambda captures this Entry object, so its command acts on this note even after
            // the card list is rebuilt.
            entry.OpenAction = new EntryAction(() => OpenEntry(entry));
            entry.DeleteAction = new EntryAction(() => DeleteEntry(entry));
            // Whether history is allowed is fixed when the card is created, from the incognito
            // state at that moment.
            entry.HistoryAction = new EntryAction(() => ShowVersions(entry),
                entry.CanShowHistory);
            return entry;
        }

        /// <summary>
        /// 应用搜索过滤并刷新列表，支持取消上一次搜索任务。
        /// </summary>
        private Task ApplySearch(bool preserveOffset = false)
        {
            // Cancelling the previous search stops its late results from overwriting these ones.
            searchCancellation?.Cancel();
            searchCancellation = null;
            // preserveOffset means a refresh of the same query, such as a load publish, so the
            // page limit and any pending page request are kept.
            if (!preserveOffset)
            {
                // 新搜索从第一页开始，已等待的分页请求不能延续到另一组结果
                pageLimit = PageSize;
                pageRequested = false;
            }
            string query = search.Text.Trim();
            // With an empty query, matching is synchronous and matches becomes the entries list
            // itself.
            if (query.Length == 0)
            {
                SetMatches(entries, preserveOffset);
                return searchTask = Task.CompletedTask;
            }
            CancellationTokenSource cancellation = new CancellationTokenSource();
            searchCancellation = cancellation;
            if (!preserveOffset)
            {
                // 新查询先清空旧结果；刷新时保留旧结果直到匹配完成后由 SetMatches 替换
                SetMatches(new List<PreviewRecord>(), false);
            }
            entryCount.Text = "搜索中…";
            // The current entries list is passed in, so replacing entries later does not change
            // what this search enumerates.
            return searchTask = SearchAsync(
                entries, query, preserveOffset, cancellation);
        }

        /// <summary>
        /// 在后台线程中执行搜索，结果排队发布到 UI 线程。
        /// </summary>
        private async Task SearchAsync(List<PreviewRecord> source, string query,
            bool preserveOffset, CancellationTokenSource cancellation)
        {
            CancellationToken token = cancellation.Token;
            try
            {
                // Only new queries are debounced, so quick typing cancels the wait. A cancelled
                // delay throws and ends quietly in the catch below.
                if (!preserveOffset)
                    await Task.Delay(120, token).ConfigureAwait(false);
                // The filter runs on a pool thread and checks cancellation for every item; both
                // checks ignore case under the current culture.
                List<PreviewRecord> found = await Task.Run(() => source.Where(item =>
                {
                    token.ThrowIfCancellationRequested();
                    // 优先匹配标题，若无匹配则匹配正文
                    return item.Title.IndexOf(query,
                            StringComparison.CurrentCultureIgnoreCase) >= 0
                        || item.SearchText.IndexOf(query,
                            StringComparison.CurrentCultureIgnoreCase) >= 0;
                }).ToList(), token).ConfigureAwait(false);
                if (Dispatcher.HasShutdownStarted)
                    return;
                // Results are published on the UI thread after checking again that no newer search
                // or close happened in the meantime.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (closed || token.IsCancellationRequested)
                        return;
                    // UpdateScope may reset the scope and start a new search, which cancels this
                    // token, so the token is checked once more.
                    UpdateScope();
                    if (token.IsCancellationRequested)
                        return;
                    searchCancellation = null;
                    SetMatches(found, preserveOffset);
                });
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Normally disposal is queued on the UI thread, so clearing the field and
                // disposing stay in order with other UI-thread code; during shutdown it is
                // disposed directly.
                if (Dispatcher.HasShutdownStarted)
                    cancellation.Dispose();
                else
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (ReferenceEquals(searchCancellation, cancellation))
                            searchCancellation = null;
                        cancellation.Dispose();
                    });
            }
        }

        /// <summary>
        /// 设置匹配结果集合并刷新分页，保留滚动位置和选中项。
        /// </summary>
        private void SetMatches(List<PreviewRecord> found, bool preserveOffset)
        {
            // A new search starts at the top; a refresh keeps the current scroll offset.
            double offset = !preserveOffset
                ? 0
                : ResultScroll()?.VerticalOffset ?? 0;
            string selection = (results.SelectedItem as Entry)?.Path;
            // Existing cards are kept only when the first pageEnd records are the same objects;
            // PreviewRecord does not override Equals, so SequenceEqual compares references. For
            // example, with pageEnd 50 and a new list whose first 50 records are the same, the
            // cards are kept and only appended to.
            bool resumedPage = preserveOffset
                && pageEnd > 0 && pageEnd <= found.Count
                && matches.Take(pageEnd).SequenceEqual(found.Take(pageEnd));
            matches = found;
            if (!resumedPage)
            {
                // 查询或数据源替换后重建已显示页，避免旧卡片和新筛选结果混在一起
                pageEnd = 0;
                // A new collection is assigned rather than clearing the old one, so it is bound
                // again through ItemsSource.
                cards = new ObservableCollection<Entry>();
                results.ItemsSource = cards;
            }
            // A page request made before the index finished is honored here. For example, a limit
            // of 50, a pending request and 120 matches raise the limit to 100.
            if (pageRequested && matches.Count > pageLimit)
            {
                pageLimit += PageSize;
                pageRequested = false;
            }
            AddPage();
            if (!resumedPage)
            {
                // The previous selection is found again by path, ignoring case. If that note is no
                // longer shown, nothing is selected.
                results.SelectedItem = cards.FirstOrDefault(item =>
                    string.Equals(item.Path, selection,
                        StringComparison.OrdinalIgnoreCase));
            }
            // Re-applying the saved offset after cards are added keeps a refresh from jumping the
            // view.
            ResultScroll()?.ScrollToVerticalOffset(offset);
            UpdateResultStatus();
        }

        /// <summary>
        /// 更新状态提示文本和数量统计。
        /// </summary>
        private void UpdateResultStatus()
        {
            bool searching = !string.IsNullOrWhiteSpace(search.Text);
            // The conditions are checked in priority order, and only the first that holds sets the
            // text.
            if (Storage.Incognito)
            {
                SetStatus("无痕模式");
            }
            else if (unavailableDirectory != null)
            {
                SetStatus("保存位置暂时不可用，原设置已保留。\n"
                    + unavailableDirectory);
            }
            else if (loadError != null)
            {
                SetStatus(loadError);
            }
            else if (cloud?.NeedsLogin == true && cloud.Session == null)
            {
                SetStatus(cloud.Status);
            }
            else if (matches.Count > 0 || searchCancellation != null)
            {
                SetStatus("");
            }
            else
            {
                SetStatus(indexComplete ? "没有找到便签" : "正在读取便签…");
            }
            // Without a query the larger of the two counts is shown. For example, with 300 visible
            // files and only 50 previews read, it shows 300.
            entryCount.Text = !indexComplete && searching
                ? "搜索中…"
                : string.Format("{0} 条便签",
                    searching ? matches.Count : Math.Max(visibleFileCount, entries.Count));
        }

        /// <summary>
        /// 向结果集合追加便签卡片，直到达到当前分页上限。
        /// </summary>
        private void AddPage()
        {
            // For example, with pageLimit 100, pageEnd 50 and 80 matches, the loop processes
            // indices 50 to 79.
            int target = Math.Min(pageLimit, matches.Count);
            while (pageEnd < target)
            {
                PreviewRecord record = matches[pageEnd];
                // Records that CloudStore hides or whose file has vanished are skipped, but
                // pageEnd still advances, so a page can yield fewer cards than PageSize.
                if (CloudStore.CanShow(record.Path) && File.Exists(record.Path))
                    cards.Add(CreateEntry(record));
                pageEnd++;
            }
        }

        /// <summary>
        /// 处理列表滚动事件，在接近底部时自动加载下一页。
        /// </summary>
        private void OnResultsScrolled(object sender, ScrollChangedEventArgs args)
        {
            // Loads only when scrolling down and within a quarter of the viewport (at least 2 px)
            // of the bottom. For example, with a 400 px viewport the threshold is 100 px; at
            // ScrollableHeight 1000 and offset 910 the 90 px left triggers loading.
            if (args.VerticalChange <= 0
                || !(args.OriginalSource is ScrollViewer scroll)
                || scroll.ScrollableHeight - scroll.VerticalOffset
                    > Math.Max(2, scroll.ViewportHeight / 4))
                return;
            // The scope is checked before paging, so a changed directory is not paged with stale
            // matches.
            UpdateScope();
            if (pageEnd >= matches.Count)
            {
                // 当前可见结果已用完时记录意向，首屏扫描完成后立刻继续加载下一页
                pageRequested = !indexComplete;
                return;
            }
            // Appending items can move the viewer, so the offset is restored after the page is
            // added.
            double offset = scroll.VerticalOffset;
            pageLimit += PageSize;
            AddPage();
            scroll.ScrollToVerticalOffset(offset);
        }

        /// <summary>
        /// 查找结果列表中的滚动查看器。
        /// </summary>
        private ScrollViewer ResultScroll()
        {
            // The viewer is either the template's first child or that child's first child. Before
            // the template has been applied there are no children, and null is returned.
            if (VisualTreeHelper.GetChildrenCount(results) == 0)
                return null;
            DependencyObject child = VisualTreeHelper.GetChild(results, 0);
            ScrollViewer scroll = child as ScrollViewer;
            if (!(child is ScrollViewer))
            {
                if (VisualTreeHelper.GetChildrenCount(child) == 0)
                    return null;
                scroll = VisualTreeHelper.GetChild(child, 0) as ScrollViewer;
            }
            return scroll;
        }

        /// <summary>
        /// 设置状态栏文本，为空时隐藏状态栏。
        /// </summary>
        private void SetStatus(string message)
        {
            status.Text = message;
            status.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// 打开指定便签，并在失败时显示错误对话框。
        /// </summary>
        private void OpenEntry(Entry entry)
        {
            // Failures are shown as a dialog that belongs to this window, and the list stays as it
            // is.
            try
            {
                workspace.Open(entry.Path);
            }
            catch (Exception error)
            {
                DesktopDialog.Show("无法打开便签", error.Message, this);
            }
        }

        /// <summary>
        /// 打开便签操作菜单，设置关闭事件处理延后刷新。
        /// </summary>
        private void OpenEntryMenu(object sender, RoutedEventArgs args)
        {
            // Only menu buttons inside a card carry an Entry as their DataContext.
            if (!(sender is Button button) || !(button.DataContext is Entry entry))
                return;
            // Marking the click handled stops it from bubbling on to the list's handlers.
            args.Handled = true;
            DismissMenu();
            // Selecting the card keeps it highlighted while its menu is open.
            results.SelectedItem = entry;
            ContextMenu menu = NoteCatalogMenu.Create(button, entry.Theme,
                entry.OpenAction, entry.HistoryAction, entry.DeleteAction);
            openMenu = menu;
            menu.Closed += (source, closedArgs) =>
            {
                // A menu replaced by a newer one must not clear openMenu or start a refresh.
                if (!ReferenceEquals(openMenu, menu))
                    return;
                openMenu = null;
                // 菜单关闭后补做菜单打开期间被推迟的刷新
                if (refreshAfterMenu && !closed)
                    refresh.Start();
                refreshAfterMenu = false;
            };
            // Opening is the last step, after Closed has been wired and openMenu recorded.
            menu.IsOpen = true;
        }

        /// <summary>
        /// 关闭当前操作菜单（若已打开）。
        /// </summary>
        private void DismissMenu()
        {
            if (openMenu != null)
                openMenu.IsOpen = false;
        }

        /// <summary>
        /// 删除指定便签，删除前弹出确认对话框。
        /// </summary>
        private void DeleteEntry(Entry entry)
        {
            // The window is checked again after the modal confirmation, because it may have closed
            // while the dialog was open.
            if (!DesktopDialog.Confirm(this, "删除便签", "确定删除这条便签吗？",
                    "删除便签", true) || closed)
                return;
            try
            {
                workspace.Delete(entry.Path);
                // Reloads right away instead of waiting for the change timer. If a load is
                // running, this only flags another one.
                Reload();
            }
            catch (Exception error)
            {
                DesktopDialog.Show("无法删除便签", error.Message, this);
            }
        }

        /// <summary>
        /// 显示指定便签的历史版本面板。
        /// </summary>
        private void ShowVersions(Entry entry)
        {
            // The panel is refused when history is disabled, one is already open, incognito is on,
            // or CloudStore hides the note.
            if (!entry.CanShowHistory || history != null || Storage.Incognito
                || !CloudStore.CanShow(entry.Path))
                return;
            results.SelectedItem = entry;
            // The offset is captured for the close callback, which restores it after reloading.
            double offset = ResultScroll()?.VerticalOffset ?? 0;
            history = new NoteVersionsPanel(cloud,
                System.IO.Path.GetFileName(entry.Path), entry.Name, entry.Theme,
                () =>
                {
                    CloseVersions();
                    Reload();
                    ResultScroll()?.ScrollToVerticalOffset(offset);
                    search.Focus();
                },
                workspace);
            // Hidden keeps the list's layout and scroll state while the panel covers the body.
            catalog.Visibility = Visibility.Hidden;
            Body.Children.Add(history);
            Title = "历史版本";
            SetHeaderStyle(true);
        }

        /// <summary>
        /// 关闭历史版本面板，释放资源并恢复便签列表视图。
        /// </summary>
        private void CloseVersions()
        {
            // Safe to call when no panel is open, as UpdateScope does on every scope change.
            if (history == null)
                return;
            history.Dispose();
            Body.Children.Remove(history);
            history = null;
            catalog.Visibility = Visibility.Visible;
            Title = "便签列表";
            ApplyCatalogHeader();
        }

        /// <summary>
        /// 加载便签文件列表，支持取消和异步扫描。
        /// </summary>
        private Task Reload()
        {
            if (closed)
                return Task.CompletedTask;
            // The scope is synchronized first, so the directory passed to LoadAsync is the current
            // one.
            UpdateScope();
            // Only one load runs at a time. LoadAsync's finally block turns the flag into a timer
            // restart.
            if (loadCancellation != null)
            {
                // 当前加载完成后重新检查目录，避免跳过加载期间产生的新列表
                reloadRequested = true;
                return loadTask;
            }
            // Incognito reads no files: the index is marked complete and the current entries are
            // filtered as they are.
            if (displayedIncognito)
            {
                indexComplete = true;
                return ApplySearch();
            }
            // Clearing the old error before UpdateResultStatus replaces an error message with the
            // reading status.
            loadError = null;
            UpdateResultStatus();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            loadCancellation = cancellation;
            return loadTask = LoadAsync(displayedDirectory, cancellation);
        }

        /// <summary>
        /// 取消当前列表加载任务。
        /// </summary>
        private void CancelLoad()
        {
            // With the field cleared, CanPresent and the finally block no longer recognize the old
            // load's token source, so its callbacks publish nothing.
            loadCancellation?.Cancel();
            loadCancellation = null;
            reloadRequested = false;
            visibleFileCount = 0;
            loadError = null;
        }

        /// <summary>
        /// 异步加载便签列表，从磁盘读取文件预览并更新界面。
        /// </summary>
        private async Task LoadAsync(string directory, CancellationTokenSource request)
        {
            CancellationToken token = request.Token;
            try
            {
                // The directory scan runs on a pool thread. A cancellation throws and ends in the
                // empty catch.
                var scan = await Task.Run(() => ScanDirectory(directory, token), token)
                    .ConfigureAwait(false);
                // The UI step filters out files CloudStore hides. A null result means the load may
                // not present and stops here.
                FileInfo[] files = await Dispatcher.InvokeAsync(() =>
                {
                    if (!CanPresent(request))
                        return null;
                    // The second scan value decides whether the status shows the unusable
                    // directory.
                    unavailableDirectory = scan.Item2 ? null : directory;
                    FileInfo[] visibleFiles = scan.Item1.Where(file =>
                        CloudStore.CanShow(file.FullName)).ToArray();
                    // 列表总数应反映当前账号可见的notes，而不是回收站里的删除项
                    visibleFileCount = visibleFiles.Length;
                    return visibleFiles;
                });
                if (files == null)
                    return;
                NoteIndex index = await Task.Run(() => NoteIndex.Load(), token)
                    .ConfigureAwait(false);
                // The first batch is at most one page. For example, 130 files are read as 50 and
                // then 80.
                int firstCount = Math.Min(PageSize, files.Length);
                List<PreviewRecord> initial = await ReadPreviews(
                    index, files, 0, firstCount, token).ConfigureAwait(false);
                // When every file fits in the first batch, the progressive phase is skipped and
                // the final publish shows them all.
                if (firstCount < files.Length)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The indexComplete check keeps an early publish from overwriting the
                        // results of a finished load.
                        if (!CanPresent(request) || indexComplete)
                            return;
                        entries = initial;
                        ApplySearch(true);
                    });
                    // The first page is captured separately, so each progress snapshot is this
                    // prefix plus the later records.
                    List<PreviewRecord> prefix = initial;
                    List<PreviewRecord> remaining = await ReadPreviews(
                        index, files, firstCount, files.Length, token,
                        partial =>
                        {
                            // Progress 发生在后台线程；只能在接收时复制列表并让 UI 自行获取快照
                            if (Dispatcher.HasShutdownStarted || token.IsCancellationRequested)
                                return;
                            // The list given to the progress callback keeps growing on the worker
                            // thread, so it is copied here before it crosses to the UI thread.
                            List<PreviewRecord> scanned = prefix.Concat(partial).ToList();
                            // Background priority lets input and rendering run ahead of these
                            // intermediate updates.
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                                () =>
                            {
                                if (!CanPresent(request) || indexComplete)
                                    return;
                                entries = scanned;
                                // 搜索中的结果保持稳定，避免每个进度批次重排可见结果
                                if (!string.IsNullOrWhiteSpace(search.Text))
                                    return;
                                // A pending page request triggers a preserving search to extend
                                // the cards. Otherwise matches is swapped without adding cards,
                                // and the next scroll's AddPage picks up the new records.
                                if (pageRequested)
                                    ApplySearch(true);
                                else
                                    matches = entries;
                            }));
                        }).ConfigureAwait(false);
                    initial = initial.Concat(remaining).ToList();
                }
                token.ThrowIfCancellationRequested();
                List<PreviewRecord> final = initial;
                // The outer await returns the ApplySearch task from the UI thread; the inner await
                // waits for that search before the index is saved.
                await (await Dispatcher.InvokeAsync(() =>
                {
                    if (!CanPresent(request))
                        return Task.CompletedTask;
                    entries = final;
                    visibleFileCount = entries.Count;
                    indexComplete = true;
                    return ApplySearch(true);
                })).ConfigureAwait(false);
                // The index is saved after every preview has been read, including entries parsed
                // fresh in ReadPreview.
                await Task.Run(index.Save, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // 加载大型列表或共享目录时可能因权限或文件系统抖动而失败。
                // 日志记录错误后切换到空结果，而非保留之前的序列弹窗或冻结当前窗口。
                Program.LogError(error);
                // On failure the list is emptied and marked complete, so the status shows the
                // error text instead of the reading text.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!CanPresent(request))
                        return;
                    loadError = error.Message;
                    entries = new List<PreviewRecord>();
                    visibleFileCount = 0;
                    indexComplete = true;
                    ApplySearch();
                });
            }
            finally
            {
                if (Dispatcher.HasShutdownStarted)
                {
                    request.Dispose();
                }
                else
                {
                    // 加载期间收到的变化只记录请求，避免多次加载把 UI 和搜索任务排到同一轮
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Only the load that is still current clears the field and turns a queued
                        // request into a timer restart.
                        if (ReferenceEquals(loadCancellation, request))
                        {
                            loadCancellation = null;
                            if (reloadRequested && !closed)
                            {
                                reloadRequested = false;
                                refresh.Stop();
                                refresh.Start();
                            }
                        }
                        // The token source is disposed in every case, whether or not it was still
                        // current.
                        request.Dispose();
                    });
                }
            }
        }

        /// <summary>
        /// 判断当前请求是否可安全写入 UI，并在发布前再次确认身份范围。
        /// </summary>
        private bool CanPresent(CancellationTokenSource request)
        {
            // A request may present only while it is the current, uncancelled load of an open
            // window.
            if (closed || !ReferenceEquals(loadCancellation, request)
                || request.IsCancellationRequested)
                return false;
            // UpdateScope may cancel this load when the scope changed, so the reference is
            // compared again.
            UpdateScope();
            if (!ReferenceEquals(loadCancellation, request))
                return false;
            // Results are dropped while a menu is open. The menu's close restarts the timer, and
            // the reload fetches them again.
            if (openMenu?.IsOpen ?? false)
            {
                refreshAfterMenu = true;
                return false;
            }
            // While the history panel is open nothing is presented; its close callback reloads.
            return history == null;
        }

        /// <summary>
        /// 扫描目录中的 RTF 便签文件并按修改时间倒序返回；第二项表示目录是否可用。
        /// </summary>
        private static (FileInfo[], bool) ScanDirectory(
            string directory, CancellationToken token)
        {
            DirectoryInfo current = new DirectoryInfo(directory);
            if (!current.Exists)
            {
                // A missing directory counts as usable only when it is the default notes folder
                // under Storage.Root; any other missing directory is reported as unusable.
                string defaultDirectory = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(Storage.Root, "notes"));
                return (Array.Empty<FileInfo>(),
                    string.Equals(directory, defaultDirectory,
                        StringComparison.OrdinalIgnoreCase));
            }
            List<FileInfo> snapshot = new List<FileInfo>();
            // 只保留 rtf 顶层文件，跳过目录和回收站子目录
            foreach (FileInfo file in current.EnumerateFiles("*.rtf"))
            {
                token.ThrowIfCancellationRequested();
                if (file.Extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase))
                    snapshot.Add(file);
            }
            // Newest first by UTC write time, with ties ordered by name ignoring case, so the
            // order is stable between scans.
            return (snapshot.OrderByDescending(file =>
                file.LastWriteTimeUtc).ThenBy(file => file.Name,
                    StringComparer.OrdinalIgnoreCase).ToArray(), true);
        }

        /// <summary>
        /// 在 STA 后台线程中解析 RTF 预览，并按批回报累计结果。
        /// </summary>
        private Task<List<PreviewRecord>> ReadPreviews(
            NoteIndex index, FileInfo[] files, int start, int end,
            CancellationToken token, Action<List<PreviewRecord>> progress = null)
        {
            // An empty range returns at once without starting a thread.
            if (start == end)
                return Task.FromResult(new List<PreviewRecord>());
            // Continuations run asynchronously, so awaiting code does not continue on the worker
            // thread.
            TaskCompletionSource<List<PreviewRecord>> result =
                new TaskCompletionSource<List<PreviewRecord>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            Thread worker = new Thread(() =>
            {
                try
                {
                    List<PreviewRecord> accumulated = new List<PreviewRecord>(end - start);
                    for (int i = start; i < end; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        PreviewRecord record = ReadPreview(index, files[i]);
                        if (record != null)
                            accumulated.Add(record);
                        // Progress fires after the 50th item and after every 200th. For example, a
                        // range of 280 files reports after 50 and after 200. The callback receives
                        // the live list, not a copy.
                        int processed = i - start + 1;
                        if (processed == PageSize || processed % 200 == 0)
                            progress?.Invoke(accumulated);
                    }
                    result.TrySetResult(accumulated);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation and other errors reach the awaiting LoadAsync through the task
                    // instead of escaping the thread.
                    result.TrySetCanceled();
                }
                catch (Exception error)
                {
                    result.TrySetException(error);
                }
            })
            {
                // A background thread does not keep the process alive after the window and
                // application close.
                IsBackground = true,
                Name = "VelleTix catalog previews"
            };
            // The apartment state has to be set before Start.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            return result.Task;
        }

        /// <summary>
        /// An immutable snapshot of one note's preview. It is compared by reference, which
        /// SetMatches relies on.
        /// </summary>
        private sealed class PreviewRecord
        {
            internal string Path { get; }
            internal DateTime Modified { get; }
            internal string Title { get; }
            internal string Summary { get; }
            internal string SearchText { get; }

            internal PreviewRecord(string path, DateTime modified, string title,
                string summary, string text)
            {
                Path = path;
                Modified = modified;
                Title = title;
                Summary = summary;
                // A null search text is stored as "", so searches never see null.
                SearchText = text ?? "";
            }
        }
    }
}
