using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelleTix.Windows.Todos {
internal sealed class TodoWindow : Settings.FeatureWindow {
 /// <summary>The completed section initially fits one viewport and grows in stable batches.</summary>
 private const int CompletedPageSize = 30;
 /// <summary>The next batch is staged before the completed section reaches its bottom edge.</summary>
 private const double CompletedLoadAhead = 100;
 /// <summary>
 /// Hosts the cards; its ScrollChanged event drives lazy loading of completed cards.
 /// </summary>
 private readonly ScrollViewer viewport;
 private readonly Action<string> openSourceNote;
 private Windows.Presentation.WindowTitleDrag titleDrag;
 /// <summary>
 /// Non-null only while the window is docked to an edge.
 /// </summary>
 private Notes.NoteEdgeTab edgeTab;
 /// <summary>
 /// Becomes true once the cursor has left the tab, so a tab created under the cursor does not
 /// preview at once.
 /// </summary>
 private bool hoverArmed;
 /// <summary>
 /// Non-null only during a hover preview, and holds the Topmost value that EndPreview restores.
 /// </summary>
 private bool? topmostBeforePreview;
 private readonly System.Windows.Threading.DispatcherTimer dockHideTimer = new() { Interval = System.TimeSpan.FromMilliseconds(350) };
 private readonly System.Windows.Controls.TextBox search = new();
 private readonly System.Windows.Controls.TextBlock entryCount = new();
 private readonly StackPanel cards = new();
 /// <summary>
 /// Rebuilt by every Render; AddCard uses Add, so the same id twice in one render throws.
 /// </summary>
 private readonly Dictionary<int, TodoCard> visibleCards = new();
 /// <summary>
 /// closed stops queued renders, refreshQueued merges store changes, and locatingItem blocks lazy
 /// loading while ShowTodo lays out.
 /// </summary>
 private bool completedExpanded = true, closed, refreshQueued, locatingItem;
 /// <summary>
 /// Filtered completed items for the current render; completedShown is how many of them have cards,
 /// and it indexes the next one.
 /// </summary>
 private IReadOnlyList<utils.TodoItem> completedItems = Array.Empty<utils.TodoItem>();
 /// <summary>
 /// Null means the first page is sized to the viewport; otherwise it holds the number of completed
 /// cards to rebuild.
 /// </summary>
 private int? completedLimit;
 private int completedShown;
 /// <summary>
 /// A completed card added out of order at the end because it is highlighted; later pages are
 /// inserted above it.
 /// </summary>
 private TodoCard linkedCompletedCard;
 private TodoCard hoveredCard;
 /// <summary>
 /// Selected item id, or -1 for none.
 /// </summary>
 private int highlighted = -1;
 /// <summary>
 /// Scope version the cards were built for; a mismatch means a scope switch has not been applied
 /// yet.
 /// </summary>
 private long displayedScope = utils.TodoStore.CurrentScopeVersion();
 internal TodoWindow(Action<string> openSourceNote = null) : base("待办清单", 301, 401, 8, 31) {
  this.openSourceNote = openSourceNote;
  MinHeight = 305;
  var pin = Presentation.TitleBarButtons.CreatePin("置顶待办清单");
  AddCaptionButton(pin);
  System.Windows.Automation.AutomationProperties.SetItemStatus(pin, "未置顶");
  // A preview forces Topmost on, so the pin reads and writes the saved value instead. Example:
  // Topmost false, preview saves false; a click stores true, and EndPreview then sets Topmost
  // true.
  pin.Click += (_, _) => { bool target = !(topmostBeforePreview ?? Topmost); if (topmostBeforePreview.HasValue) topmostBeforePreview = target; else Topmost = target; pin.IsChecked = target; System.Windows.Automation.AutomationProperties.SetItemStatus(pin, target ? "已置顶" : "未置顶"); };
  var grid = new DockPanel { Margin = new Thickness(9) };
  var searchBar = CreateSearchBar();
  DockPanel.SetDock(searchBar, Dock.Top);
  grid.Children.Add(searchBar);
  viewport = Scroll(cards);
  viewport.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
  viewport.ScrollChanged += LoadMoreCompleted;
  grid.Children.Add(viewport);
  Body.Content = grid;
  var submit = new RoutedCommand();
  InputBindings.Add(new KeyBinding(submit, Key.Return, ModifierKeys.Control));
  CommandBindings.Add(new CommandBinding(submit, (_, _) => AddTodo()));
  // A new search restarts completed paging and scrolls to the top.
  search.TextChanged += (_, _) => { completedLimit = null; Render(false); };
  utils.TodoStore.Changed += QueueRefresh;
  utils.TodoStore.ScopeChanged += ResetScope;
  var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
  // Only cards that are built get their time text refreshed.
  timer.Tick += (_, _) => { foreach (var card in visibleCards.Values) card.RefreshTime(); };
  timer.Start();
  ConnectEdgeDock();
  // Unsubscribing the static store events keeps a closed window from rendering again.
  Closed += (_, _) => { closed = true; timer.Stop(); utils.TodoStore.Changed -= QueueRefresh; utils.TodoStore.ScopeChanged -= ResetScope; };
  Render(false);
 }
 private UIElement CreateSearchBar() {
  var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
  var add = Button("", AddTodo, primary: true);
  add.Content = VectorIcon("M12,5 V19 M5,12 H19", null, 17, "CardTheme.PrimaryInk");
  add.Width = add.Height = 32; add.Padding = new Thickness(0); add.Margin = new Thickness(7, 0, 0, 0);
  add.ToolTip = "新增待办（Ctrl + Enter）";
  System.Windows.Automation.AutomationProperties.SetName(add, "新增待办");
  DockPanel.SetDock(add, Dock.Right);
  panel.Children.Add(add);
  panel.Children.Add(Presentation.SearchField.Create(search, "搜索待办", entryCount));
  return panel;
 }
 /// <summary>
 /// Reveals the window, then selects the item. A card that is already built is selected and
 /// scrolled to; otherwise the view is rebuilt with the item highlighted, and RenderCompleted
 /// appends it even when it lies beyond the loaded page.
 /// </summary>
 internal void ShowTodo(int id) {
  Reveal();
  if (id < 0) return;
  if (visibleCards.TryGetValue(id, out var visibleCard)) {
   OnCardSelected(id); visibleCard.BringIntoView();
   return;
  }
  locatingItem = true;
  try {
   highlighted = id;
   if (utils.TodoStore.Find(id) is { Done: true }) completedExpanded = true;
   // Expanding the completed section alone reveals its restored position; a search only filters this view.
   if (search.Text.Length != 0) search.Clear(); else Render(true);
   // The item may no longer exist; highlighted stays set for later renders.
   if (!visibleCards.TryGetValue(id, out var card)) return;
   // Layout must run before BringIntoView can place the new card. The second pass lets the scroll
   // changes it causes happen while locatingItem still blocks loading.
   viewport.UpdateLayout();
   card.BringIntoView();
   viewport.UpdateLayout();
  } finally { locatingItem = false; }
 }
 /// <summary>Selecting a different card closes the previous selection's actions.</summary>
 private void OnCardSelected(int id) {
  // Re-selecting, or selecting an id without a card, does nothing.
  if (id == highlighted || !visibleCards.ContainsKey(id)) return;
  var previous = VisibleHighlight();
  var selected = SelectedCard();
  highlighted = id;
  selected?.CloseActions();
  UpdateHighlight(previous);
 }
 private void OnCardHoverChanged(int id, TodoCard card, bool isHovered) {
  // Ignores events from cards replaced by a re-render, and leave events from a card that is not
  // the hovered one.
  if (!visibleCards.TryGetValue(id, out var current) || !ReferenceEquals(current, card) || (!isHovered && !ReferenceEquals(hoveredCard, card))) return;
  var previous = VisibleHighlight();
  hoveredCard = isHovered ? card : null;
  UpdateHighlight(previous);
 }
 private TodoCard SelectedCard() => visibleCards.TryGetValue(highlighted, out var card) ? card : null;
 /// <summary>
 /// Hover outranks selection in the visual highlight.
 /// </summary>
 private TodoCard VisibleHighlight() => hoveredCard ?? SelectedCard();
 private void UpdateHighlight(TodoCard previous) {
  var current = VisibleHighlight();
  // Only the two cards whose highlight changes are updated.
  if (ReferenceEquals(previous, current)) return;
  previous?.SetSelected(false);
  current?.SetSelected(true);
 }
 private void QueueRefresh() {
  if (closed || refreshQueued) return;
  refreshQueued = true;
  // A burst of store changes yields one render, which keeps the scroll position.
  Dispatcher.BeginInvoke(new Action(() => { refreshQueued = false; if (!closed) Render(true); }));
 }
 /// <summary>A scope change resets the whole window's state and scroll position synchronously — a queued re-render firing after a second switch would snap the scroll to the top.</summary>
 private void ResetScope() {
  // A lifetime-level subscriber can reach another window's owned lists from a background scan.
  if (!Dispatcher.CheckAccess()) { if (!Dispatcher.HasShutdownStarted) _ = Dispatcher.BeginInvoke(new Action(ResetScope)); return; }
  long version = utils.TodoStore.CurrentScopeVersion();
  // Repeated calls for the same version do nothing.
  if (closed || displayedScope == version) return;
  displayedScope = version;
  foreach (var card in visibleCards.Values) card.CloseActions();
  highlighted = -1; completedExpanded = true; completedLimit = null;
  if (search.Text.Length != 0) search.Clear(); else Render(false);
 }
 private void Render(bool preservePosition) {
  // The offset is read before clearing, since clearing shrinks the extent.
  double offset = preservePosition ? viewport.VerticalOffset : 0;
  // The hovered card is about to be discarded.
  hoveredCard = null;
  cards.Children.Clear(); visibleCards.Clear(); completedItems = Array.Empty<utils.TodoItem>(); completedShown = 0; linkedCompletedCard = null;
  string term = search.Text.Trim();
  List<utils.TodoItem> active;
  int completedTotal;
  try {
   // If reading the store fails with an I/O or access error, its message replaces the list.
   active = utils.TodoStore.Active().Where(item => Matches(item, term)).ToList();
   completedTotal = utils.TodoStore.CompletedCount;
  } catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException) { entryCount.Text = ""; AddEmptyState(exception.Message); return; }
  entryCount.Text = active.Count + " 条待办";
  AddGroupHeader("进行中 " + active.Count);
  if (active.Count != 0) AddCards(active); else AddEmptyState(term.Length == 0 ? "暂无进行中的待办" : "没有匹配的进行中待办");
  // With nothing completed in the store, the completed group is left out entirely.
  if (completedTotal != 0) RenderCompleted(term, completedTotal);
  viewport.ScrollToVerticalOffset(offset);
 }
 /// <summary>
 /// An empty term matches everything. Null fields never match, because null compared with 0 is
 /// false.
 /// </summary>
 private static bool Matches(utils.TodoItem item, string term) => term.Length == 0 || Contains(item.Text, term) || Contains(item.Notes, term) || Contains(item.FromNoteTitle, term);
 private static bool Contains(string value, string term) => value?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
 /// <summary>We always use the trusted global count; a non-empty filter intentionally exposes the extra full scan.</summary>
 private void RenderCompleted(string term, int total) {
  if (!completedExpanded) {
   // A collapsed group shows only a count; with a term this means a scan of every item.
   int count = term.Length == 0 ? total : utils.TodoStore.All.Count(item => item.Done && Matches(item, term));
   AddGroupHeader("已完成 " + count, CreateCompletedToggle());
   return;
  }
  // Materialized once per render; cards are then appended from this list in batches.
  completedItems = utils.TodoStore.Done().Where(item => Matches(item, term)).ToList();
  AddGroupHeader("已完成 " + completedItems.Count, CreateCompletedToggle());
  if (completedItems.Count == 0) { AddEmptyState(term.Length == 0 ? "暂无已完成待办" : "没有匹配的已完成待办"); return; }
  if (completedLimit.HasValue) AppendCompletedCards(completedLimit.Value); else FitCompletedCards();
  // A highlighted item past the loaded page still gets a card, at the end, so ShowTodo can reach
  // it.
  var linked = completedItems.Skip(completedShown).FirstOrDefault(item => item.Id == highlighted);
  if (linked != null) linkedCompletedCard = AddCard(linked);
 }
 private void LoadMoreCompleted(object sender, ScrollChangedEventArgs e) {
  // Nested scroll viewers raise bubbling ScrollChanged events, and the source check ignores them.
  if (closed || refreshQueued || locatingItem || !completedExpanded || completedShown >= completedItems.Count || !ReferenceEquals(e.OriginalSource, viewport)) return;
  if (displayedScope != utils.TodoStore.CurrentScopeVersion()) { ResetScope(); return; }
  // Before any scrolled page exists, a taller or wider viewport tops up the fitted page; cards are
  // never removed.
  if (!completedLimit.HasValue && (e.ViewportHeightChange > 0 || e.ViewportWidthChange > 0)) { FitCompletedCards(); return; }
  // Loads only when scrolling down with the bottom within 100 pixels. Example: extent 1200, offset
  // 730 and viewport 380 leave 90, so a batch loads.
  if (e.VerticalChange <= 0 || e.ExtentHeight - e.VerticalOffset - e.ViewportHeight > CompletedLoadAhead) return;
  double offset = viewport.VerticalOffset;
  // The next batch adds 30 cards; the offset is restored so appended content does not jump.
  completedLimit = completedShown + CompletedPageSize;
  AppendCompletedCards(completedLimit.Value);
  viewport.ScrollToVerticalOffset(offset);
 }
 private void FitCompletedCards() {
  // Before the first layout the viewport reports zero, so sizes are estimated from the window.
  double width = viewport.ViewportWidth > 0 ? viewport.ViewportWidth : Width - 20;
  double height = viewport.ViewportHeight > 0 ? viewport.ViewportHeight : Height - 52 - 32;
  var available = new Size(width, double.PositiveInfinity);
  cards.Measure(available);
  // We measure newly generated cards with the headers/current content, then stop at the first page that is no longer safe.
  double measuredHeight = cards.DesiredSize.Height;
  // At least one card is added, and the card that crosses the bottom edge is kept. Example: height
  // 300 with 250 already measured; a 60-pixel card brings it to 310, and filling stops.
  while (completedShown < completedItems.Count && (completedShown == 0 || measuredHeight <= height)) {
   var next = AppendNextCompletedCard();
   // Null means the page reached the linked card and added nothing.
   if (next != null) { next.Measure(available); measuredHeight += next.DesiredSize.Height; }
  }
 }
 private void AppendCompletedCards(int limit) {
  int target = Math.Min(limit, completedItems.Count);
  while (completedShown < target) AppendNextCompletedCard();
 }
 private TodoCard AppendNextCompletedCard() {
  var item = completedItems[completedShown++];
  if (linkedCompletedCard == null) return AddCard(item);
  // While a linked card sits at the end, new cards go just above it so the order is kept.
  if (!visibleCards.ContainsKey(item.Id)) return AddCard(item, cards.Children.IndexOf(linkedCompletedCard));
  // The page has reached the linked item itself; it is counted as shown, and later cards append
  // after it.
  linkedCompletedCard = null; return null;
 }
 private void AddGroupHeader(string label, Button toggle = null) {
  var panel = new DockPanel { Margin = new Thickness(2, toggle == null ? 2 : 7, 2, 3), Height = 19 };
  if (toggle != null) panel.Children.Add(toggle);
  var text = Text(label, Muted); text.FontSize = 10.5; text.FontWeight = FontWeights.SemiBold;
  panel.Children.Add(text);
  cards.Children.Add(panel);
 }
 private void AddEmptyState(string label) {
  var text = Text(label, Muted); text.Margin = new Thickness(0, 8, 0, 8); text.HorizontalAlignment = HorizontalAlignment.Center;
  cards.Children.Add(text);
 }
 private void AddCards(IEnumerable<utils.TodoItem> items) { foreach (var item in items) AddCard(item); }
 private TodoCard AddCard(utils.TodoItem item, int? index = null) {
  var card = new TodoCard(item, item.Id == highlighted, () => EditTodo(item), openSourceNote, OnCardSelected);
  // Passing the card lets OnCardHoverChanged tell a current card from one a re-render replaced.
  card.HoverChanged += isHovered => OnCardHoverChanged(item.Id, card, isHovered);
  visibleCards.Add(item.Id, card);
  if (index is { } position) cards.Children.Insert(position, card); else cards.Children.Add(card);
  return card;
 }
 private Button CreateCompletedToggle() {
  Button button = null;
  // Toggling drops the loaded page count and re-renders in place.
  button = Button("", () => { completedExpanded = !completedExpanded; completedLimit = null; Render(true); }, primary: false);
  string label = completedExpanded ? "收起" : "展开";
  string iconPath = completedExpanded ? "M7,15 L12,10 L17,15" : "M7,10 L12,15 L17,10";
  var content = new StackPanel { Orientation = Orientation.Horizontal };
  content.Children.Add(Text(label, TodoAppearance.Subtle));
  var icon = VectorIcon(iconPath, TodoAppearance.Subtle, 10, null); icon.Margin = new Thickness(3, 0, 0, 0);
  content.Children.Add(icon);
  button.Content = content;
  button.FontSize = 9.5;
  button.Background = button.BorderBrush = System.Windows.Media.Brushes.Transparent;
  button.Height = 19; button.Padding = new Thickness(4, 0, 0, 0);
  System.Windows.Automation.AutomationProperties.SetName(button, label + "已完成待办");
  DockPanel.SetDock(button, Dock.Right);
  return button;
 }
 private void AddTodo() {
  CloseEdgeTab();
  var editor = new TodoEditor("");
  // Selecting the new id lets the next render draw it highlighted.
  editor.Confirmed += (_, _) => { var item = utils.TodoStore.AddDetailed(editor.TodoText, editor.Due, editor.Repeat, editor.Priority); if (!closed) highlighted = item.Id; };
  editor.ShowBeside(this);
 }
 private void EditTodo(utils.TodoItem item) {
  int id = item.Id;
  // Edits from a card whose item is no longer the store's instance are ignored.
  if (!ReferenceEquals(item, utils.TodoStore.Find(id))) return;
  CloseEdgeTab();
  // One editor per item and scope: an open one is restored and focused instead.
  var existing = System.Windows.Application.Current.Windows.OfType<TodoEditor>().FirstOrDefault(editor => editor.EditingId == id && editor.AppliesToCurrentScope);
  if (existing is not null) { if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal; existing.Activate(); return; }
  // Snapshot of the edited fields. If the item is gone or any field changed before confirm, the
  // save is cancelled; notes and pin state come from the current item.
  var original = (item.Created, item.Text, item.Due, item.Repeat, item.Priority);
  var editorWindow = new TodoEditor(item.Text, item.Due, item.Repeat, existing: true, priority: item.Priority, created: item.Created) { EditingId = id };
  editorWindow.Confirmed += (_, args) => { var target = utils.TodoStore.Find(id);
    if (target is null || target.Created != original.Created || target.Text != original.Text || target.Due != original.Due || target.Repeat != original.Repeat || target.Priority != original.Priority) {
     args.Cancel = true; editorWindow.ReportFailure("这条待办已更新，请从清单重新打开。"); return; }
    utils.TodoStore.SaveDetails(target, editorWindow.TodoText, editorWindow.Due, editorWindow.Repeat, editorWindow.Priority, target.Notes, target.Pinned); };
  editorWindow.ShowBeside(this);
 }
 private void ConnectEdgeDock() {
  titleDrag = new Windows.Presentation.WindowTitleDrag(this, (cursor, travel) => DockAtEdge(cursor, travel));
  dockHideTimer.Tick += (_, _) => HideDockedPreview();
  // Hovering the window cancels a pending hide, and leaving it schedules one.
  MouseEnter += (_, _) => dockHideTimer.Stop(); MouseLeave += (_, _) => ScheduleDockHide();
  // Activating a previewed window ends the docking.
  Activated += (_, _) => { if (topmostBeforePreview.HasValue) CloseEdgeTab(); };
  Closed += (_, _) => CloseEdgeTab();
 }
 protected override void OnTitleMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
  if (!e.Handled) titleDrag.Begin((UIElement)sender, e);
 }
 internal bool DockAtEdge(System.Drawing.Point cursor, System.Drawing.Point travel) {
  // Docks only when enabled, visible, not already docked and in normal state; TryCreate may also
  // decline by returning null.
  if (!utils.InitConfig.TodoEdgeDockEnabled || !IsVisible || edgeTab is not null || WindowState != WindowState.Normal) return false;
  var tab = Notes.NoteEdgeTab.TryCreate(this, cursor, travel, Title, Reveal, Presentation.DesktopCardTheme.Current, "展开待办清单");
  if (tab is null) return false;
  edgeTab = tab; tab.FollowCardTheme(); hoverArmed = !tab.PixelBounds.Contains(cursor);
  tab.MouseEnter += (_, _) => PreviewDocked(); tab.MouseLeave += (_, _) => { hoverArmed = true; ScheduleDockHide(); };
  tab.LocationChanged += (_, _) => { if (topmostBeforePreview.HasValue) tab.MoveNoteBeside(this, true); };
  // A tab replaced by a newer one is ignored; otherwise docking state is cleared.
  tab.Closed += (_, _) => { if (!ReferenceEquals(edgeTab, tab)) return; edgeTab = null; dockHideTimer.Stop(); EndPreview(); };
  tab.Show(); Hide(); return true;
 }
 internal void Reveal() {
  RestoreFromEdge();
  // Reveal undocks beside the tab, un-minimizes, shows and activates.
  if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
  if (!IsVisible) Show();
  Activate();
 }
 internal void RestoreFromEdge() {
  if (edgeTab is not { } tab) return;
  tab.ShowWindowBeside(this, false); CloseEdgeTab();
 }
 private void PreviewDocked() {
  dockHideTimer.Stop();
  // Previews only once armed and while hidden, forcing the window above others.
  if (edgeTab is null || !hoverArmed || IsVisible) return;
  topmostBeforePreview = Topmost; Topmost = true; edgeTab.ShowWindowBeside(this, true);
 }
 /// <summary>
 /// Restarting makes the 350 ms delay count from the last leave.
 /// </summary>
 private void ScheduleDockHide() { if (edgeTab is null || !IsVisible) return; dockHideTimer.Stop(); dockHideTimer.Start(); }
 private void HideDockedPreview() {
  // The preview stays while the mouse is over the window or tab, or while the window is active.
  dockHideTimer.Stop(); if (edgeTab is null || !IsVisible || IsMouseOver || edgeTab.IsMouseOver || IsActive) return;
  Hide(); EndPreview();
 }
 /// <summary>
 /// The field is cleared before Close, so the tab's Closed handler sees a different tab and returns
 /// early.
 /// </summary>
 private void CloseEdgeTab() { dockHideTimer.Stop(); var tab = edgeTab; edgeTab = null; tab?.Close(); EndPreview(); }
 private void EndPreview() {
  if (!topmostBeforePreview.HasValue) return;
  bool target = topmostBeforePreview.Value; topmostBeforePreview = null; Topmost = target;
 }
}
}
