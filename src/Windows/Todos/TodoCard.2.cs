using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Settings;

namespace VelleTix.Windows.Todos {
internal sealed class TodoCard : Border {
private const string Checkmark = "M5,12 L10,17 L19,8";
private const string Pencil = "M4,20 L5,15 L16,4 L20,8 L9,19 Z M13,7 L17,11";
private const string Trash = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7.5,20 H16.5 L18,7 M10,10.5 L10.5,16.5 M14,10.5 L13.5,16.5";
private const string Link = "M9,15 L15,9 M8,17 L6,19 A4.2,4.2 0 0 1 0,13 L6,7 A4.2,4.2 0 0 1 12,7 M12,17 A4.2,4.2 0 0 0 18,17 L24,11 A4.2,4.2 0 0 0 18,5 L16,7";
private const string Ellipsis = "M5,12 h0.12 M12,12 h0.12 M19,12 h0.12";
/// <summary>
/// The two limits together give the label's MaxHeight: 16 × 4 = 64, so the text is cut after four
/// lines.
/// </summary>
private const double BodyLineHeight = 16;
private const int BodyLineLimit = 4;
private static readonly ControlTemplate QuietButtonTemplate = CreateQuietButtonTemplate();
private readonly VelleTix.utils.TodoItem item;
private readonly Button more;
private readonly TextBlock timestamp;
private readonly string bodyTipText;
/// <summary>
/// Holds the full text, the notes and the time line. It gets its text in RefreshTime, so it has to
/// exist before that call.
/// </summary>
private readonly TextBlock bodyTip = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
/// <summary>
/// Raised with true on mouse enter and false on mouse leave, even while the menu keeps the actions
/// shown.
/// </summary>
internal event Action<bool> HoverChanged;
internal TodoCard(VelleTix.utils.TodoItem item, bool highlighted, Action edit,
Action<string> openNote, Action<int> select) {
this.item = item;
Focusable = true;
FocusVisualStyle = null;
BorderThickness = new Thickness(1);
SetResourceReference(BorderBrushProperty, "CardTheme.Line");
CornerRadius = new CornerRadius(7);
UseLayoutRounding = true;
MinHeight = 31;
Margin = new Thickness(0, 0, 0, 4);
Padding = new Thickness(4, 4, 7, 4);
var root = new DockPanel();
Child = root;
Button checkButton = CreateCompletionButton(item);
checkButton.VerticalAlignment = VerticalAlignment.Top;
DockPanel.SetDock(checkButton, Dock.Left);
root.Children.Add(checkButton);
var content = new DockPanel { MinHeight = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
root.Children.Add(content);
var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Height = 18 };
DockPanel.SetDock(trailing, Dock.Right);
content.Children.Add(trailing);
// Completed items show no priority badge or repeat icon.
if (!item.Done) AddPriorityAndRepeat(trailing, item);
// The timestamp and the more button sit in the same Grid cell and overlap. SetActionsVisible shows
// only one of them at a time.
var overlay = new Grid { Margin = new Thickness(3, 0, 0, 0) };
trailing.Children.Add(overlay);
timestamp = FeatureWindow.Text("", TodoAppearance.Subtle);
timestamp.FontSize = 10.67;
timestamp.HorizontalAlignment = HorizontalAlignment.Right;
overlay.Children.Add(timestamp);
more = CompactButton(FeatureWindow.VectorIcon(Ellipsis, FeatureWindow.Muted, 15), "待办操作", null);
more.Width = 20;
more.Height = 17;
more.HorizontalAlignment = HorizontalAlignment.Right;
ContextMenu menu = CardActionMenu.Create(more, "待办操作", true);
menu.Items.Add(CardActionMenu.Item("编辑待办",
FeatureWindow.VectorIcon(Pencil, FeatureWindow.Muted, 14), edit));
// The source-note entry needs both a callback and a non-blank FromNote; otherwise it is left out.
if (openNote != null && !string.IsNullOrWhiteSpace(item.FromNote)) {
menu.Items.Add(CardActionMenu.Item("打开来源便签",
FeatureWindow.VectorIcon("M6,4 H15 L19,8 V20 H6 Z M14,4 V9 H19 M9,12 H15 M9,16 H15", FeatureWindow.Muted, 14),
() => openNote(item.FromNote)));
}
AddNoteLink(menu, item.Notes);
menu.Items.Add(CardActionMenu.Item("删除待办",
FeatureWindow.VectorIcon(Trash, CardActionMenu.DeleteInk, 14),
() => VelleTix.utils.TodoStore.Delete(item), CardActionMenu.DeleteInk));
more.ContextMenu = menu;
overlay.Children.Add(more);
string text = item.Text ?? "";
if (item.Pinned && !item.Done) {
Viewbox pin = FeatureWindow.VectorIcon(
"M9,4 H15 V10 L17,13 H7 L9,10 Z M12,13 V21", FeatureWindow.Accent, 11);
pin.VerticalAlignment = VerticalAlignment.Top;
pin.Margin = new Thickness(0, 3, 3, 0);
DockPanel.SetDock(pin, Dock.Left);
content.Children.Add(pin);
AutomationProperties.SetHelpText(this, "已置顶");
}
TextBlock label = FeatureWindow.Text(text, item.Done ? TodoAppearance.Subtle : FeatureWindow.Ink);
label.FontSize = 12.67;
label.TextWrapping = TextWrapping.Wrap;
label.TextTrimming = TextTrimming.CharacterEllipsis;
// BlockLineHeight makes every line exactly BodyLineHeight tall, so four lines fill MaxHeight
// exactly. The fifth line is clipped and trimmed with an ellipsis.
label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
label.LineHeight = BodyLineHeight;
label.MaxHeight = 64;
label.ClipToBounds = true;
label.Margin = new Thickness(0, 0, 4, 0);
// The tooltip shows the untrimmed text. Notes are added under a heading only when they are not
// blank.
bodyTipText = string.IsNullOrWhiteSpace(item.Notes) ? text : text + "\n\n备注\n" + item.Notes;
label.ToolTip = bodyTip;
if (item.Done) label.TextDecorations = TextDecorations.Strikethrough;
content.Children.Add(label);
MouseEnter += (sender, args) => {
SetActionsVisible(true);
HoverChanged?.Invoke(true);
};
MouseLeave += (sender, args) => {
// While the menu is open the actions stay shown after the mouse leaves, and menu.Closed restores
// the state later.
SetActionsVisible(menu.IsOpen);
HoverChanged?.Invoke(false);
};
// The preview event tunnels, so a press on a child button still selects this item.
PreviewMouseLeftButtonDown += (sender, args) => select?.Invoke(item.Id);
// Button marks its own mouse-down handled, so clicking a child button does not pull focus onto the
// card.
MouseLeftButtonDown += (sender, args) => Focus();
GotKeyboardFocus += (sender, args) => select?.Invoke(item.Id);
more.Click += (sender, args) => OpenActions();
menu.Opened += (sender, args) => {
select?.Invoke(item.Id);
SetActionsVisible(true);
};
menu.Closed += (sender, args) => SetActionsVisible(IsMouseOver);
KeyDown += (sender, args) => {
// IsKeyboardFocused is true only for the card itself, not for a focused child button, so Enter
// opens the menu only when the card has focus.
if (!IsKeyboardFocused || (args.Key != Key.Return && args.Key != Key.Apps)) return;
args.Handled = true;
OpenActions();
};
void OpenActions() {
select?.Invoke(item.Id);
SetActionsVisible(true);
menu.IsOpen = true;
}
// The initial state is set only after all handlers and children exist: background, time text, then
// the timestamp shown and the actions hidden.
SetSelected(highlighted);
RefreshTime();
SetActionsVisible(false);
}
internal void SetSelected(bool value) {
// Selection wins over completion. An unselected done item uses Surface, and an open one uses
// Field.
SetResourceReference(BackgroundProperty, value ? "CardTheme.Tint" : item.Done ? "CardTheme.Surface" : "CardTheme.Field");
}
internal void CloseActions() {
more.ContextMenu.IsOpen = false;
}
private void SetActionsVisible(bool visible) {
// Hidden, unlike Collapsed, keeps the element's space, so swapping the two does not change the
// trailing strip's width.
timestamp.Visibility = visible ? Visibility.Hidden : Visibility.Visible;
more.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
}
internal void RefreshTime() {
// Done items show their completion time, or their creation time if DoneAt is null. Open items show
// their due time.
DateTime? displayed = item.Done ? item.DoneAt ?? item.Created : item.Due;
// Precedence for the text: a done item shows its date; an overdue one shows "过期"; one with a due
// time shows Format's text; otherwise the text is empty.
timestamp.Text = item.Done ? displayed.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
: item.IsOverdue ? "过期"
: displayed.HasValue ? Format(displayed.Value) : "";
timestamp.SetResourceReference(TextBlock.ForegroundProperty,
item.IsOverdue ? "CardTheme.Danger" : "CardTheme.Icon");
string tipLine = displayed.HasValue
? (item.Done ? "完成时间 " : "提醒时间 ") + FormatFull(displayed.Value) : null;
// The card's own tooltip shows only the time line. It is null when there is no time, so no tooltip
// appears.
ToolTip = tipLine;
bodyTip.Text = tipLine == null ? bodyTipText : bodyTipText + "\n\n" + tipLine;
}
private static void AddPriorityAndRepeat(Panel trailing, VelleTix.utils.TodoItem item) {
if (item.Priority != VelleTix.utils.TodoPriority.None) {
Viewbox glyph = FeatureWindow.VectorIcon(TodoAppearance.PriorityGlyph(item.Priority), TodoAppearance.PriorityTone(item.Priority), 12,
TodoAppearance.PriorityInkResource(item.Priority));
var badge = new Border {
Child = glyph,
CornerRadius = new CornerRadius(4),
Padding = new Thickness(1, 0, 1, 0),
Margin = new Thickness(0, 0, 3, 0),
ToolTip = TodoAppearance.PriorityName(item.Priority),
VerticalAlignment = VerticalAlignment.Center
};
AutomationProperties.SetName(badge, TodoAppearance.PriorityName(item.Priority));
trailing.Children.Add(badge);
}
if (item.Repeat != VelleTix.utils.TodoRepeat.None) {
var repeat = new Border {
Child = FeatureWindow.VectorIcon(
"M19,5 L22,8 L19,11 M22,8 H6 A3,3 0 0 0 3,11 M5,19 L2,16 L5,13 M2,16 H18 A3,3 0 0 0 21,13",
TodoAppearance.Subtle, 11),
Margin = new Thickness(0, 0, 3, 0),
ToolTip = VelleTix.utils.TodoStore.RepeatLabel(item.Repeat),
VerticalAlignment = VerticalAlignment.Center
};
trailing.Children.Add(repeat);
}
}
private static Button CreateCompletionButton(VelleTix.utils.TodoItem item) {
// The state is captured when the card is built.
bool wasDone = item.Done;
DateTime? previousDue = item.Due;
string accent = item.Done ? "CardTheme.Icon" : TodoAppearance.PriorityInkResource(item.Priority);
var dot = new Border {
Width = 12, Height = 12, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
Background = Brushes.Transparent
};
dot.SetResourceReference(Border.BorderBrushProperty, accent);
if (wasDone) {
dot.SetResourceReference(Border.BackgroundProperty, accent);
dot.Child = FeatureWindow.VectorIcon(Checkmark, null, 9, "CardTheme.Surface");
}
Button button = CompactButton(dot, wasDone ? "恢复待办" : "完成待办", () => {
// The click acts only if Done and Due still match what this card was built from. A stale card left
// over after the item changed therefore does nothing instead of toggling again.
if (item.Done == wasDone && item.Due == previousDue) VelleTix.utils.TodoStore.SetDone(item, !wasDone);
});
button.Width = 18;
return button;
}
private static void AddNoteLink(ContextMenu menu, string notes) {
// Splitting with an empty separator array splits on whitespace. Each token is parsed as an
// absolute URI, and the first one using http or https is kept; for example, an ftp token is
// skipped.
Uri link = (notes ?? "").Split(new char[0], StringSplitOptions.RemoveEmptyEntries)
.Select(text => Uri.TryCreate(text, UriKind.Absolute, out Uri uri) ? uri : null)
.FirstOrDefault(uri => uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
// With no web link in the notes, the menu gets no link entry.
if (link == null) return;
menu.Items.Add(CardActionMenu.Item("打开备注链接",
FeatureWindow.VectorIcon(Link, FeatureWindow.Muted, 14), () => {
// With shell execute, the default handler for the URI opens it. A Win32Exception from the launch
// is logged instead of reaching the UI.
try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); }
catch (Win32Exception error) { Program.LogError(error); }
}));
}
private static Button CompactButton(UIElement content, string name, Action action) {
var button = new Button {
Content = content, Height = 18, Padding = new Thickness(0), Template = QuietButtonTemplate,
FocusVisualStyle = null, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
ToolTip = name
};
// A null action adds no Click handler. The more button relies on this and wires its own Click in
// the constructor.
if (action != null) button.Click += (sender, args) => action();
AutomationProperties.SetName(button, name);
return button;
}
private static ControlTemplate CreateQuietButtonTemplate() {
var hitArea = new FrameworkElementFactory(typeof(Border), "HitArea");
// A transparent, non-null background makes the whole button area respond to the mouse, not only
// the drawn icon.
hitArea.SetValue(Border.BackgroundProperty, Brushes.Transparent);
var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
hitArea.AppendChild(presenter);
var template = new ControlTemplate(typeof(Button)) { VisualTree = hitArea };
var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
// While the button is pressed, the HitArea drops to 75% opacity. This is the template's only
// feedback.
pressed.Setters.Add(new Setter(OpacityProperty, 0.75, "HitArea"));
template.Triggers.Add(pressed);
return template;
}
private static string FormatFull(DateTime value) {
return value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
private static string Format(DateTime value) {
DateTime today = DateTime.Today;
// The cases are checked in order: today, then tomorrow, then later days within a week, then the
// full date.
if (value.Date == today) return "今天 " + value.ToString("HH:mm", CultureInfo.InvariantCulture);
if (value.Date == today.AddDays(1)) return "明天 " + value.ToString("HH:mm", CultureInfo.InvariantCulture);
// Only dates 2 to 6 days ahead reach here. They show an abbreviated Chinese weekday, so with today
// Monday, a Thursday 09:05 shows that weekday plus 09:05.
if (value.Date > today && value.Date < today.AddDays(7))
return value.ToString("ddd HH:mm", CultureInfo.GetCultureInfo("zh-CN"));
// Past dates and dates a week or more ahead fall through to the full yyyy-MM-dd HH:mm form.
return FormatFull(value);
}
}
}
