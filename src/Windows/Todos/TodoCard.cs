using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VelleTix.utils;
using VelleTix.Windows;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Settings;

namespace VelleTix.Windows.Todos
{
    internal sealed class TodoCard : Border
    {
        /// <summary>
        /// Path markup strings that FeatureWindow.VectorIcon draws as this card's icons.
        /// </summary>
        private const string Checkmark = "M5,12 L10,17 L19,8";
        private const string Pencil = "M4,20 L5,15 L16,4 L20,8 L9,19 Z M13,7 L17,11";
        private const string Trash = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7.5,20 H16.5 L18,7 M10,10.5 L10.5,16.5 M14,10.5 L13.5,16.5";
        private const string Link = "M9,15 L15,9 M8,17 L6,19 A4.2,4.2 0 0 1 0,13 L6,7 A4.2,4.2 0 0 1 12,7 M12,17 A4.2,4.2 0 0 0 18,17 L24,11 A4.2,4.2 0 0 0 18,5 L16,7";
        private const string Ellipsis = "M5,12 h0.12 M12,12 h0.12 M19,12 h0.12";
        /// <summary>
        /// Each title line is 16 units tall and at most 4 lines fit, so the title is capped at 64
        /// units.
        /// </summary>
        private const double BodyLineHeight = 16;
        private const int BodyLineLimit = 4;
        /// <summary>
        /// One template is built when the class is first used and is shared by every compact button
        /// on every card.
        /// </summary>
        private static readonly ControlTemplate QuietButtonTemplate = CreateQuietButtonTemplate();
        private readonly TodoItem item;
        private readonly Button more;
        private readonly TextBlock timestamp;
        /// <summary>
        /// Raised with true on mouse enter and false on mouse leave; it is invoked with ?. so
        /// having no subscriber is fine.
        /// </summary>
        internal event Action<bool> HoverChanged;

        /// <summary>
        /// edit is always offered in the menu; openNote and select may be null, and the lambdas
        /// below capture item for the card's lifetime.
        /// </summary>
        internal TodoCard(
            TodoItem item,
            bool highlighted,
            Action edit,
            Action<string> openNote,
            Action<int> select)
        {
            this.item = item;
            Focusable = true;
            FocusVisualStyle = null;
            BorderThickness = new Thickness(1);
            // A resource reference rather than a fixed brush, so the border follows the theme
            // dictionary when it changes.
            SetResourceReference(BorderBrushProperty, "CardTheme.Line");
            CornerRadius = new CornerRadius(7);
            UseLayoutRounding = true;
            MinHeight = 31;
            Margin = new Thickness(0, 0, 0, 4);
            Padding = new Thickness(4, 4, 7, 4);
            // complete docks left and primary, added last, fills the rest of the row.
            var row = new DockPanel();
            Child = row;

            var complete = CreateCompletionButton(item);
            // 左上角：圆环对齐第一行
            complete.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(complete, Dock.Left);
            row.Children.Add(complete);

            // trailing docks right and the optional pin docks left; the title is added last so it
            // takes the remaining width.
            var primary = new DockPanel { MinHeight = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
            row.Children.Add(primary);
            // 右侧一行：状态 + 操作
            var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Height = 18 };
            DockPanel.SetDock(trailing, Dock.Right);
            primary.Children.Add(trailing);

            // Finished items show no priority or repeat badges.
            if (!item.Done)
            {
                AddPriorityAndRepeat(trailing, item);
            }

            // 日期与 ⋯ 共用格子、右端对齐：闲时是日期，悬停时 ⋯ 就位
            var stamps = new Grid { Margin = new Thickness(3, 0, 0, 0) };
            trailing.Children.Add(stamps);
            // Starts empty; RefreshTime fills it at the end of the constructor.
            timestamp = FeatureWindow.Text("", TodoAppearance.Subtle);
            timestamp.FontSize = 10.67;
            timestamp.HorizontalAlignment = HorizontalAlignment.Right;
            stamps.Children.Add(timestamp);
            // No action here: the click handler is attached later through OpenActions, so
            // selection happens before the menu opens.
            more = CompactButton(FeatureWindow.VectorIcon(Ellipsis, FeatureWindow.Muted, 15), "待办操作", null);
            more.Width = 20;
            more.Height = 17;
            more.HorizontalAlignment = HorizontalAlignment.Right;
            ContextMenu menu = CardActionMenu.Create(more, "待办操作", anchorBelow: true);
            menu.Items.Add(CardActionMenu.Item("编辑待办", FeatureWindow.VectorIcon(Pencil, FeatureWindow.Muted, 14), edit));
            // Shown only when a callback exists and FromNote is not blank; the lambda reads
            // FromNote when clicked.
            if (openNote != null && !string.IsNullOrWhiteSpace(item.FromNote))
            {
                menu.Items.Add(CardActionMenu.Item("打开来源便签", FeatureWindow.VectorIcon("M6,4 H15 L19,8 V20 H6 Z M14,4 V9 H19 M9,12 H15 M9,16 H15", FeatureWindow.Muted, 14), () => openNote(item.FromNote)));
            }

            // Adds nothing unless Notes holds an http or https URL, so the menu order is edit,
            // source note, link, delete.
            AddNoteLink(menu, item.Notes);
            // Deletion goes to the store directly; the card does not remove itself from the list.
            menu.Items.Add(CardActionMenu.Item("删除待办", FeatureWindow.VectorIcon(Trash, CardActionMenu.DeleteInk, 14), () => TodoStore.Delete(item), CardActionMenu.DeleteInk));
            more.ContextMenu = menu;
            stamps.Children.Add(more);

            var text = item.Text ?? "";
            // Only pinned items that are not finished get the pin icon and the automation help
            // text.
            if (item.Pinned && !item.Done)
            {
                var pin = FeatureWindow.VectorIcon(TitleBarButtons.PinGeometry, FeatureWindow.Accent, 11);
                pin.VerticalAlignment = VerticalAlignment.Top;
                pin.Margin = new Thickness(0, 3, 3, 0);
                DockPanel.SetDock(pin, Dock.Left);
                primary.Children.Add(pin);
                AutomationProperties.SetHelpText(this, "已置顶");
            }

            var title = FeatureWindow.Text(text, item.Done ? TodoAppearance.Subtle : FeatureWindow.Ink);
            // 标题最多 4 行再截断，别吃掉列表一半
            title.FontSize = 12.67;
            title.TextWrapping = TextWrapping.Wrap;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // Block line height keeps every line exactly 16 tall, so the 64-unit cap falls on a
            // line boundary and clipping hides a fifth line.
            title.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            title.LineHeight = BodyLineHeight;
            title.MaxHeight = BodyLineHeight * BodyLineLimit;
            title.ClipToBounds = true;
            title.Margin = new Thickness(0, 0, 4, 0);
            if (item.Done)
            {
                title.TextDecorations = TextDecorations.Strikethrough;
            }

            primary.Children.Add(title);
            // The card-wide tooltip lists the recorded times and appears after 400 ms.
            ToolTip = CreateDetailsTip(item);
            ToolTipService.SetInitialShowDelay(this, 400);
            MouseEnter += (sender, args) =>
            {
                SetActionsVisible(true);
                HoverChanged?.Invoke(true);
            };
            MouseLeave += (sender, args) =>
            {
                // If the pointer leaves while the ⋯ menu is open, ⋯ stays visible under the menu
                // instead of switching back to the date.
                SetActionsVisible(more.ContextMenu.IsOpen);
                HoverChanged?.Invoke(false);
            };
            // Tunnel 阶段先选中，再拿焦点
            PreviewMouseLeftButtonDown += (sender, args) => select?.Invoke(item.Id);
            MouseLeftButtonDown += (sender, args) => Focus();
            GotKeyboardFocus += (sender, args) => select?.Invoke(item.Id);
            more.Click += (sender, args) => OpenActions();
            menu.Opened += (sender, args) =>
            {
                select?.Invoke(item.Id);
                SetActionsVisible(true);
            };
            // After the menu closes, ⋯ stays only while the pointer is still over the card.
            menu.Closed += (sender, args) => SetActionsVisible(IsMouseOver);

            // Shared by the ⋯ click and the keyboard: select the item, show ⋯, then open its menu.
            void OpenActions()
            {
                select?.Invoke(item.Id);
                SetActionsVisible(true);
                menu.IsOpen = true;
            }

            KeyDown += (sender, args) =>
            {
                // Only when the card itself has focus, not a child such as the completion button;
                // Handled stops the key from going further.
                if (IsKeyboardFocused && (args.Key == Key.Return || args.Key == Key.Apps))
                {
                    args.Handled = true;
                    OpenActions();
                }
            };
            // Initial state: background matches the highlight, the time is filled in, and the
            // timestamp shows instead of ⋯.
            SetSelected(highlighted);
            RefreshTime();
            SetActionsVisible(false);
        }

        internal void SetSelected(bool value)
        {
            // Selection wins over completion: selected uses Tint, finished uses Surface, open uses
            // Field.
            SetResourceReference(BackgroundProperty, value ? "CardTheme.Tint" : (item.Done ? "CardTheme.Surface" : "CardTheme.Field"));
        }

        internal void CloseActions()
        {
            // Closing the menu fires its Closed handler, which resets ⋯ according to IsMouseOver.
            more.ContextMenu.IsOpen = false;
        }

        private void SetActionsVisible(bool visible)
        {
            // 时间与 ⋯ 共用一格：占位在 Hidden/Visible 间切换
            timestamp.Visibility = visible ? Visibility.Hidden : Visibility.Visible;
            // Exactly one of the two is visible; because Hidden still takes layout, the shared
            // cell keeps the width of the wider one and the row does not shift.
            more.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        internal void RefreshTime()
        {
            // Finished with DoneAt null or MinValue gives empty text, otherwise the date as
            // yyyy-MM-dd; open and overdue gives 过期; open without Due gives empty; otherwise
            // Format. The colour depends only on IsOverdue.
            timestamp.Text = item.Done ? (item.DoneAt ?? DateTime.MinValue) == DateTime.MinValue ? "" : item.DoneAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : item.IsOverdue ? "过期" : item.Due == null ? "" : Format(item.Due.Value);
            timestamp.SetResourceReference(TextBlock.ForegroundProperty, item.IsOverdue ? "CardTheme.Danger" : "CardTheme.Icon");
        }

        /// <summary>
        /// Creation time always comes first; finished items add the completion time; open items add
        /// the due time if set, and repeating items add the last completion when DoneAt holds a
        /// real value.
        /// </summary>
        private static RoundedToolTip CreateDetailsTip(TodoItem item)
        {
            var rows = new System.Collections.Generic.List<(string, DateTime?)> { ("创建时间", item.Created) };
            if (item.Done)
            {
                rows.Add(("完成时间", item.DoneAt));
            }
            else
            {
                if (item.Due != null)
                {
                    rows.Add(("提醒时间", item.Due));
                }

                if (item.Repeat != RepeatRule.None && item.DoneAt != null && item.DoneAt != DateTime.MinValue)
                {
                    rows.Add(("上次完成", item.DoneAt));
                }
            }

            return RecordedTimeTip.Create(rows);
        }

        /// <summary>文字 tip 统一套桌面主题</summary>
        private static RoundedToolTip CardTip(object content)
        {
            // The tip takes the desktop theme first, then references the card brushes so it
            // follows theme changes.
            var tip = new RoundedToolTip { Content = content };
            DesktopCardTheme.UseOn(tip);
            tip.SetResourceReference(Control.BackgroundProperty, "CardTheme.Surface");
            tip.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Line");
            tip.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            return tip;
        }

        // 优先级/重复是"元信息"：图标无文字、tip 解释
        private static void AddPriorityAndRepeat(Panel trailing, TodoItem item)
        {
            if (item.Priority != TodoPriority.Normal)
            {
                var flagView = FeatureWindow.VectorIcon(
                    TodoAppearance.PriorityGlyph(item.Priority),
                    TodoAppearance.PriorityTone(item.Priority),
                    12,
                    TodoAppearance.PriorityInkResource(item.Priority));
                var badge = new Border
                {
                    Child = flagView,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(1, 0, 1, 0),
                    Margin = new Thickness(0, 0, 3, 0),
                    ToolTip = CardTip(TodoAppearance.PriorityName(item.Priority)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetName(badge, TodoAppearance.PriorityName(item.Priority));
                trailing.Children.Add(badge);
            }

            if (item.Repeat != RepeatRule.None)
            {
                var loop = new Border
                {
                    Child = FeatureWindow.VectorIcon("M19,5 L22,8 L19,11 M22,8 H6 A3,3 0 0 0 3,11 M5,19 L2,16 L5,13 M2,16 H18 A3,3 0 0 0 21,13", TodoAppearance.Subtle, 11),
                    Margin = new Thickness(0, 0, 3, 0),
                    ToolTip = CardTip(TodoStore.RepeatLabel(item.Repeat)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                trailing.Children.Add(loop);
            }
        }

        private static Button CreateCompletionButton(TodoItem item)
        {
            // Done and Due are snapshotted when the card is built; a click toggles only if the
            // item still matches. For example, if a first click changed Done or Due before the
            // list rebuilt, a second click on this card does nothing.
            var wasDone = item.Done;
            var previousDue = item.Due;
            // 未完成时圆环用优先级颜色
            var ring = item.Done ? "CardTheme.Icon" : TodoAppearance.PriorityInkResource(item.Priority);
            var visual = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Background = Brushes.Transparent };
            visual.SetResourceReference(Border.BorderBrushProperty, ring);
            // A finished item gets a filled disc with the check drawn in the surface colour.
            if (wasDone)
            {
                visual.SetResourceReference(Border.BackgroundProperty, ring);
                visual.Child = FeatureWindow.VectorIcon(Checkmark, null, 9, "CardTheme.Surface");
            }

            var button = CompactButton(visual, wasDone ? "恢复待办" : "完成待办", () =>
            {
                if (item.Done == wasDone && item.Due == previousDue)
                {
                    TodoStore.SetDone(item, !wasDone);
                }
            });
            button.Width = 18;
            return button;
        }

        private static void AddNoteLink(ContextMenu menu, string notes)
        {
            var link = (notes ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => Uri.TryCreate(item, UriKind.Absolute, out var uri) ? uri : null)
                .FirstOrDefault(uri => uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
            if (link == null)
            {
                return;
            }

            menu.Items.Add(CardActionMenu.Item("打开备注链接", FeatureWindow.VectorIcon(Link, FeatureWindow.Muted, 14), () =>
            {
                try
                {
                    // UseShellExecute hands the URL to the shell so the default browser opens it;
                    // a failure is only logged.
                    Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Win32Exception e)
                {
                    // 打不开的原因多半是没有默认浏览器，记日志即可
                    Program.LogError(e);
                }
            }));
        }

        private static Button CompactButton(UIElement content, string name, Action action)
        {
            // Every compact button gets the quiet template, a hand cursor and a themed tooltip;
            // its automation name is the same text.
            var button = new Button { Content = content, Height = 18, Padding = new Thickness(0), Template = QuietButtonTemplate, FocusVisualStyle = null, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = CardTip(name) };
            if (action != null) button.Click += (sender, args) => action();
            AutomationProperties.SetName(button, name);
            return button;
        }

        private static ControlTemplate CreateQuietButtonTemplate()
        {
            // 透明底作热点；图标随内容盒居中
            var hit = new FrameworkElementFactory(typeof(Border), "HitArea");
            hit.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            hit.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = hit };
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(OpacityProperty, 0.75, "HitArea"));
            template.Triggers.Add(pressed);
            return template;
        }

        private static string FormatFull(DateTime value)
        {
            // Invariant culture with a 24-hour clock, so the output does not depend on the user's
            // locale.
            return value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static string Format(DateTime value)
        {
            // Relative to today: the same day gives 今天 HH:mm and the next day gives 明天 HH:mm. Days
            // 2 to 6 ahead give the zh-CN short weekday, and past dates or 7 or more days ahead
            // give the full form.
            var today = DateTime.Today;
            if (value.Date == today) return "今天 " + value.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (value.Date == today.AddDays(1)) return "明天 " + value.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (value.Date > today && value.Date < today.AddDays(7)) return value.ToString("ddd HH:mm", CultureInfo.GetCultureInfo("zh-CN"));
            return FormatFull(value);
        }
    }
}
