using VelleTix.utils;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelleTix.Windows.Todos
{
    internal sealed class TodoWindow : FeatureWindow
    {
        private readonly TextBox search = new();
        private readonly TextBlock entryCount = new();
        private readonly StackPanel cards = new();
        private readonly ScrollViewer viewport;
        /// <summary>
        /// Maps item id to the card built for it in the current render only. Items in a collapsed
        /// completed group have no entry.
        /// </summary>
        private readonly Dictionary<int, TodoCard> visibleCards = new();
        private readonly Action<string> openSourceNote;
        private readonly DispatcherTimer statusTimer;
        /// <summary>
        /// Set when the window closes, so renders already queued do nothing afterwards.
        /// </summary>
        private bool closed;
        private bool refreshQueued;
        private bool completedExpanded = true;
        /// <summary>
        /// -1 means no selection. Selection is kept as an id so it carries over when cards are
        /// rebuilt.
        /// </summary>
        private int highlighted = -1;
        /// <summary>
        /// Holds a card instance, so every render clears it because the old instances are thrown
        /// away.
        /// </summary>
        private TodoCard hoveredCard;
        /// <summary>
        /// Compared with the store's scope version in ResetScope to spot a real scope change.
        /// </summary>
        private long displayedScope = TodoStore.CurrentScopeVersion();

        internal TodoWindow(Action<string> openSourceNote = null) : base("待办清单", 301, 401)
        {
            this.openSourceNote = openSourceNote;
            MinHeight = 305;
            var pin = AddCaptionButton("", "置顶待办清单", () => Topmost = !Topmost);
            pin.Content = VectorIcon("M9,4 H15 V10 L17,13 H7 L9,10 Z M12,13 V21", Muted);
            // Restyles the pin from the current Topmost value, and sets its accessible status to
            // match.
            pin.Click += (sender, args) =>
            {
                pin.Content = VectorIcon("M9,4 H15 V10 L17,13 H7 L9,10 Z M12,13 V21", Topmost ? Accent : Muted);
                AutomationProperties.SetItemStatus(pin, Topmost ? "已置顶" : "未置顶");
                if (Topmost) pin.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Accent");
                else pin.BorderBrush = System.Windows.Media.Brushes.Transparent;
            };
            var panel = new DockPanel { Margin = new Thickness(9) };
            var searchBar = CreateSearchBar();
            DockPanel.SetDock(searchBar, Dock.Top);
            panel.Children.Add(searchBar);
            viewport = Scroll(cards);
            viewport.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            panel.Children.Add(viewport);
            Body.Content = panel;
            var addCommand = new RoutedCommand();
            // Ctrl+Enter opens the add editor, the same as the add button.
            InputBindings.Add(new KeyBinding(addCommand, Key.Return, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(addCommand, (sender, args) => AddTodo()));
            // Editing the search text re-renders from the top, without keeping the scroll
            // position.
            search.TextChanged += (sender, args) => Render(false);
            TodoStore.Changed += QueueRefresh;
            TodoStore.ScopeChanged += ResetScope;
            statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // Every 20 seconds refreshes the time text on the cards that are built.
            statusTimer.Tick += (sender, args) =>
            {
                foreach (var card in visibleCards.Values) card.RefreshTime();
            };
            statusTimer.Start();
            Closed += (sender, args) =>
            {
                closed = true;
                statusTimer.Stop();
                TodoStore.Changed -= QueueRefresh;
                TodoStore.ScopeChanged -= ResetScope;
            };
            Render(false);
        }

        private UIElement CreateSearchBar()
        {
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var add = Button("", AddTodo, true);
            add.Content = VectorIcon("M12,5 V19 M5,12 H19", null, 17, "CardTheme.PrimaryInk");
            add.Width = 32;
            add.Height = 32;
            add.Padding = new Thickness(0);
            add.Margin = new Thickness(7, 0, 0, 0);
            add.ToolTip = "新增待办（Ctrl + Enter）";
            AutomationProperties.SetName(add, "新增待办");
            DockPanel.SetDock(add, Dock.Right);
            bar.Children.Add(add);
            bar.Children.Add(SearchField.Create(search, "搜索待办", entryCount));
            return bar;
        }

        internal void ShowTodo(int id)
        {
            // Restores and activates the window first. A negative id only brings the window
            // forward.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            if (id < 0) return;
            // If the card is already built, it is selected and scrolled into view without
            // rebuilding.
            if (visibleCards.TryGetValue(id, out var knownCard))
            {
                OnCardSelected(id);
                knownCard.BringIntoView();
                return;
            }
            highlighted = id;
            // A done target forces the completed group open, so that its card is built.
            if (TodoStore.Find(id)?.Done == true) completedExpanded = true;
            // Clearing the search raises TextChanged, which renders with highlighted already set;
            // otherwise a render keeps the scroll position. In both cases the card exists by the
            // lookup below.
            if (search.Text.Length > 0) search.Clear();
            else Render(true);
            if (visibleCards.TryGetValue(id, out var card)) card.BringIntoView();
        }

        private void OnCardSelected(int id)
        {
            // Reselecting the same id, or an id with no built card, changes nothing.
            if (id == highlighted || !visibleCards.ContainsKey(id)) return;
            var previous = VisibleHighlight();
            // Read before highlighted changes, so this is the card that was selected before. Its
            // actions are closed as selection moves away.
            var selected = SelectedCard();
            highlighted = id;
            selected?.CloseActions();
            UpdateHighlight(previous);
        }

        private void OnCardHoverChanged(int id, TodoCard card, bool isHovered)
        {
            // Ignores events from cards left over from an earlier render. A leave event from a
            // card that is not the hovered one is also ignored, so it cannot clear another card's
            // hover.
            if (!visibleCards.TryGetValue(id, out var current) || !ReferenceEquals(current, card) || !isHovered && !ReferenceEquals(hoveredCard, card)) return;
            var previous = VisibleHighlight();
            hoveredCard = isHovered ? card : null;
            UpdateHighlight(previous);
        }

        private TodoCard SelectedCard() => visibleCards.TryGetValue(highlighted, out var card) ? card : null;
        /// <summary>
        /// A hovered card takes precedence over the selection for the visible highlight.
        /// </summary>
        private TodoCard VisibleHighlight() => hoveredCard ?? SelectedCard();

        /// <summary>
        /// Callers capture the previous highlight before changing state. Cards are restyled only
        /// when the visible highlight actually moves.
        /// </summary>
        private void UpdateHighlight(TodoCard previous)
        {
            var current = VisibleHighlight();
            if (ReferenceEquals(previous, current)) return;
            previous?.SetSelected(false);
            current?.SetSelected(true);
        }

        private void QueueRefresh()
        {
            if (closed || refreshQueued) return;
            refreshQueued = true;
            // The flag is cleared inside the queued call, so several Changed events before the
            // dispatcher runs produce one Render that keeps the scroll position.
            Dispatcher.BeginInvoke(new Action(() => { refreshQueued = false; if (!closed) Render(true); }));
        }

        private void ResetScope()
        {
            // ScopeChanged may arrive on another thread, so the call is re-posted to this window's
            // dispatcher unless it is shutting down.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(ResetScope));
                return;
            }
            var current = TodoStore.CurrentScopeVersion();
            // Comparing versions makes repeated notifications for the same scope harmless.
            if (closed || displayedScope == current) return;
            displayedScope = current;
            foreach (var card in visibleCards.Values) card.CloseActions();
            highlighted = -1;
            // Clearing the search already renders through TextChanged, so Render is called
            // directly only when the search is already empty.
            if (search.Text.Length > 0) search.Clear();
            else Render(false);
        }

        private void Render(bool preservePosition)
        {
            // The offset is read before the cards are cleared. It is kept for store refreshes and
            // reset to 0 for search and scope changes.
            var offset = preservePosition ? viewport.VerticalOffset : 0;
            hoveredCard = null;
            cards.Children.Clear();
            visibleCards.Clear();
            var term = search.Text.Trim();
            var open = TodoStore.Active().Where(item => Matches(item, term)).ToList();
            var done = TodoStore.Done().Where(item => Matches(item, term)).ToList();
            // The count covers open items only, after filtering.
            entryCount.Text = open.Count + " 条待办";
            RenderGroup("进行中", open, false);
            RenderGroup("已完成", done, true);
            if (open.Count + done.Count == 0)
            {
                // The message depends on whether any search text is entered.
                var empty = Text(term.Length == 0 ? "暂无待办" : "没有匹配的待办", Muted);
                empty.Margin = new Thickness(0, 14, 0, 0);
                empty.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                cards.Children.Add(empty);
            }
            viewport.ScrollToVerticalOffset(offset);
        }

        private static bool Matches(TodoItem item, string term)
            => term.Length == 0 || Contains(item.Text, term) || Contains(item.Notes, term) || Contains(item.FromNoteTitle, term);

        private static bool Contains(string value, string term)
            => value?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private void RenderGroup(string name, IList<TodoItem> items, bool completed)
        {
            // A group with no items gets no header.
            if (items.Count == 0) return;
            var header = new DockPanel { Margin = new Thickness(2, completed ? 7 : 2, 2, 3), Height = 19 };
            if (completed) header.Children.Add(CreateCompletedToggle());
            var title = Text(name + " " + items.Count, Muted);
            title.FontSize = 10.5;
            title.FontWeight = FontWeights.SemiBold;
            header.Children.Add(title);
            cards.Children.Add(header);
            // A collapsed completed group shows only its header, so none of its items get cards or
            // visibleCards entries.
            if (completed && !completedExpanded) return;
            foreach (var item in items)
            {
                var card = new TodoCard(item, item.Id == highlighted, () => EditTodo(item), openSourceNote, OnCardSelected);
                // Passes the id and this card instance so the hover handler can tell whether the
                // card is stale.
                card.HoverChanged += isHovered => OnCardHoverChanged(item.Id, card, isHovered);
                // Dictionary.Add throws on a repeated key, so ids must be unique across the open
                // and done lists.
                visibleCards.Add(item.Id, card);
                cards.Children.Add(card);
            }
        }

        private Button CreateCompletedToggle()
        {
            // The label and chevron show the current state. Clicking flips it and re-renders while
            // keeping the scroll position.
            var label = completedExpanded ? "收起" : "展开";
            var path = completedExpanded ? "M7,15 L12,10 L17,15" : "M7,10 L12,15 L17,10";
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(Text(label, TodoAppearance.Subtle));
            var chevron = VectorIcon(path, TodoAppearance.Subtle, 10);
            chevron.Margin = new Thickness(3, 0, 0, 0);
            content.Children.Add(chevron);
            var toggle = Button("", () => { completedExpanded = !completedExpanded; Render(true); }, false);
            toggle.Content = content;
            toggle.FontSize = 9.5;
            toggle.BorderBrush = Brushes.Transparent;
            toggle.Background = Brushes.Transparent;
            toggle.Height = 19;
            toggle.Padding = new Thickness(4, 0, 0, 0);
            AutomationProperties.SetName(toggle, label + "已完成待办");
            DockPanel.SetDock(toggle, Dock.Right);
            return toggle;
        }

        private void AddTodo()
        {
            var editor = new TodoEditor("", null, RepeatRule.None, false, false);
            editor.Confirmed += (sender, args) =>
            {
                var item = TodoStore.AddDetailed(editor.TodoText, editor.Due, editor.Repeat, editor.Priority);
                // AddDetailed's change notification renders through the dispatcher queue, so
                // setting highlighted here still happens before that render and selects the new
                // card.
                if (!closed) highlighted = item.Id;
            };
            editor.ShowBeside(this);
        }

        private void EditTodo(TodoItem item)
        {
            var id = item.Id;
            // A card built before the last refresh holds an outdated instance, and editing it is
            // ignored.
            if (!ReferenceEquals(item, TodoStore.Find(id))) return;
            // An editor already open for this id in the current scope is brought forward instead
            // of opening a second one.
            var existing = Application.Current.Windows.OfType<TodoEditor>()
                .FirstOrDefault(editor => editor.EditingId == id && editor.AppliesToCurrentScope);
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }

            // A snapshot of the edited fields, compared again on confirm.
            var original = (item.Created, item.Text, item.Due, item.Repeat, item.Priority);
            var editorWindow = new TodoEditor(item.Text, item.Due, item.Repeat, true, false, item.Priority) { EditingId = id };
            editorWindow.Confirmed += (sender, args) =>
            {
                var current = TodoStore.Find(id);
                // If the item is gone or any field in the snapshot changed after the editor
                // opened, confirmation is cancelled and the editor stays open with a message. This
                // keeps changes made elsewhere from being overwritten.
                if (current == null || current.Created != original.Created || current.Text != original.Text || current.Due != original.Due || current.Repeat != original.Repeat || current.Priority != original.Priority)
                {
                    args.Cancel = true;
                    editorWindow.ReportFailure("这条待办已更新，请从清单重新打开。");
                    return;
                }
                // Notes and Pinned are not edited here, so their current values are passed through
                // unchanged.
                TodoStore.SaveDetails(current, editorWindow.TodoText, editorWindow.Due, editorWindow.Repeat, editorWindow.Priority, current.Notes, current.Pinned);
            };
            editorWindow.ShowBeside(this);
        }
    }
}
