/*
 * Builds a settings window whose controls edit a set of string-valued configuration keys, and
 * hands the result to a caller-supplied apply function. The constructor assembles the layout and
 * then `LoadValues` fills the controls from stored config, or from a defaults dictionary on reset.
 * Hotkeys are recorded by a small state machine: a keycap click starts capture, `CaptureKey` takes
 * the next real key from the window's preview key events, and `EndCapture` ends it. Throughout
 * capture the `captureHotkeys` callback is notified once on entry and once on exit. `SaveSettings`
 * checks for duplicate hotkeys, reads every control back into a dictionary and closes the window
 * only when the apply function returns no message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VelleTix.Windows.Settings {
    internal sealed class SettingsWindow : FeatureWindow {
        /// <summary>
        /// Index-aligned with `HotkeyKeys`, `keyButtons` and `keyValues`: slot i everywhere refers
        /// to the same hotkey, so these arrays must be reordered together.
        /// </summary>
        private static readonly string[] HotkeyNames = { "快速截屏", "最近便签", "唤回贴图", "上一张", "下一张" };
        private static readonly string[] HotkeyKeys = { "shortcutKey", "latestNoteKey", "recallKey", "previousImageKey", "nextImageKey" };
        /// <summary>
        /// Index-aligned with `ToggleLabels` and `toggles`; each key is stored as "True" or
        /// "False".
        /// </summary>
        private static readonly string[] ToggleKeys = { "checkBox1", "checkBox3", "showInTaskbar" };
        private static readonly string[] ToggleLabels = { "开机启动", "无痕模式", "显示任务栏" };

        /// <summary>
        /// Receives the finished settings dictionary and returns null or empty on success, or a
        /// message that is shown in the status line.
        /// </summary>
        private readonly Func<Dictionary<string, string>, string> applySettings;
        private readonly Action<bool> captureHotkeys;
        private readonly CheckBox[] toggles = new CheckBox[ToggleKeys.Length];
        private readonly Button[] keyButtons = new Button[HotkeyKeys.Length];
        /// <summary>
        /// Stored key names per hotkey slot, with "None" meaning disabled; a value holds only the
        /// key, because the captions always render it with a "Ctrl + " prefix.
        /// </summary>
        private readonly string[] keyValues = new string[HotkeyKeys.Length];
        private readonly TextBox notesPath = new TextBox();
        private readonly TextBox imagesPath = new TextBox();
        private readonly RadioButton popup = new RadioButton { Content = "仅弹窗", GroupName = "ReminderMode" };
        private readonly RadioButton sound = new RadioButton { Content = "弹窗+铃声", GroupName = "ReminderMode" };
        private readonly TextBlock status = Text("", Warning);
        /// <summary>
        /// Index of the hotkey slot currently being recorded, or -1 when no capture is active; it
        /// also decides which keycap shows the placeholder caption.
        /// </summary>
        private int capture = -1;
        /// <summary>
        /// Shared by every instance; these initializers run in textual order, after the string
        /// arrays above.
        /// </summary>
        private static readonly ControlTemplate PathInputTemplate = CreatePathInputTemplate();
        private static readonly ControlTemplate OptionTemplate = CreateOptionTemplate();
        private static readonly ControlTemplate ReminderTemplate = CreateOptionTemplate(true);

        internal SettingsWindow(Func<Dictionary<string, string>, string> applySettings, Action openAccount = null,
            Action<bool> captureHotkeys = null) : base("设置", 301, 401) {
            // Only `applySettings` is required; the account entry and the capture notification are
            // skipped when their arguments are null.
            this.applySettings = applySettings ?? throw new ArgumentNullException("applySettings");
            this.captureHotkeys = captureHotkeys;
            var root = new DockPanel { Margin = new Thickness(12, 7, 12, 8) };
            var footer = new StackPanel();
            status.TextWrapping = TextWrapping.Wrap;
            footer.Children.Add(status);
            // The footer is added before the scrolling body so the body, as the DockPanel's last
            // child, fills whatever height the bottom-docked footer leaves.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 5, 0, 0) };
            // Reset does not merely reload the form: it saves the defaults straight away through
            // the same path as the save button.
            var reset = Button("恢复默认", () => { SaveSettings(true); });
            reset.Margin = new Thickness(0, 0, 4, 0);
            actions.Children.Add(reset);
            var save = Button("保存配置", () => { SaveSettings(false); }, true);
            save.Margin = new Thickness(4, 0, 0, 0);
            actions.Children.Add(save);
            footer.Children.Add(actions);
            var content = new StackPanel();
            var body = Scroll(content);
            body.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            root.Children.Add(body);
            var account = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The account button docks right, so it must be added before the toggle grid, which is
            // added last and fills the remaining width.
            if (openAccount != null) AddAccountEntry(account, openAccount);
            content.Children.Add(account);
            var toggleGrid = new UniformGrid {
                Columns = 2, VerticalAlignment = VerticalAlignment.Center
            };
            for (int i = 0; i < toggles.Length; i++) {
                toggles[i] = new CheckBox {
                    Content = ToggleLabels[i], Template = OptionTemplate,
                    FocusVisualStyle = null, Margin = new Thickness(0, 3, 0, 3)
                };
                toggles[i].SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
                toggleGrid.Children.Add(toggles[i]);
            }
            account.Children.Add(toggleGrid);
            var reminderRow = new UniformGrid {
                Columns = 3, Margin = new Thickness(0, 2, 0, 5)
            };
            popup.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            sound.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            // One template serves both radio buttons; they share `GroupName`, so checking one
            // clears the other.
            popup.Template = sound.Template = ReminderTemplate;
            reminderRow.Children.Add(Text("待办提醒", Muted));
            reminderRow.Children.Add(popup);
            reminderRow.Children.Add(sound);
            content.Children.Add(reminderRow);
            content.Children.Add(Text("点快捷键后按键，Delete 停用", Muted));
            for (int i = 0; i < keyButtons.Length; i++) {
                // A `for` loop has a single loop variable shared by all iterations, so without
                // this copy every lambda would see the final value, 5, and index past the arrays.
                int index = i;
                var key = Button("", () => { BeginCapture(index); });
                key.Width = 111; key.Height = 22;
                AutomationProperties.SetName(key, HotkeyNames[i]);
                keyButtons[i] = key;
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
                DockPanel.SetDock(key, Dock.Right);
                row.Children.Add(key);
                row.Children.Add(Text(HotkeyNames[i], Muted));
                content.Children.Add(row);
            }
            content.Children.Add(PathField("笔记", notesPath));
            content.Children.Add(PathField("图片", imagesPath));
            // `ToString(3)` keeps only major, minor and build, for example 2.4.1 out of 2.4.1.0.
            var versionText = typeof(SettingsWindow).Assembly.GetName().Version.ToString(3);
            var info = new Grid { MinHeight = 22, Margin = new Thickness(0, 4, 0, 0) };
            info.ColumnDefinitions.Add(new ColumnDefinition());
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            info.ColumnDefinitions.Add(new ColumnDefinition());
            info.Children.Add(Text("版本 " + versionText, Muted));
            var group = CommunityGroup.CreateEntry(this);
            Grid.SetColumn(group, 1);
            info.Children.Add(group);
            var site = new TextBlock(Link("官网", () => { SetStatus(OpenWebsite("")); })) {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(site, 2);
            info.Children.Add(site);
            content.Children.Add(info);
            Body.Content = root;
            // Preview (tunneling) key events reach the window before the focused keycap button, so
            // a key such as Space or Enter is recorded instead of clicking the button once
            // `Handled` is set.
            PreviewKeyDown += CaptureKey;
            // Losing activation or closing ends capture, so the `captureHotkeys(false)`
            // notification is still sent when the user leaves mid-capture.
            Deactivated += (sender, args) => { EndCapture(); };
            Closed += (sender, args) => { EndCapture(); };
            // Runs last because it writes into controls that must already exist; its `EndCapture`
            // call also draws the first keycap captions.
            LoadValues();
        }

        /// <summary>
        /// Adds a right-docked account button whose caption and avatar follow the cloud sync state;
        /// with no sync instance it stays in the logged-out form.
        /// </summary>
        private void AddAccountEntry(DockPanel content, Action openAccount) {
            var sync = VelleTix.utils.CloudSync.Current;
            var account = Button("未登录", openAccount);
            account.Width = 61; account.Height = 59; account.Padding = new Thickness(0);
            account.Margin = new Thickness(5, 0, 0, 0);
            account.Background = Brushes.Transparent;
            account.BorderBrush = Brushes.Transparent;
            account.SetResourceReference(Control.ForegroundProperty, "CardTheme.Accent");
            // Clipped to a circle matching its 34×34 size; added after the badge so that it covers
            // the badge whenever it is visible.
            var avatar = new Image {
                Width = 34, Height = 34, Stretch = Stretch.UniformToFill,
                Visibility = Visibility.Collapsed,
                Clip = new EllipseGeometry(new Point(17, 17), 17, 17)
            };
            var badge = new Presentation.TitleLogo { Width = 24, Height = 24 };
            var art = new Grid { Width = 34, Height = 34 };
            var field = new Border { CornerRadius = new CornerRadius(17), Child = badge };
            field.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
            art.Children.Add(field);
            art.Children.Add(avatar);
            var status = Text("未登录", Accent); status.HorizontalAlignment = HorizontalAlignment.Center;
            var stack = new StackPanel(); stack.Children.Add(art); stack.Children.Add(status);
            account.Content = stack;
            AutomationProperties.SetName(account, "登录账号");
            DockPanel.SetDock(account, Dock.Right);
            content.Children.Add(account);
            // With no sync object, nothing subscribes and the logged-out caption set above stays.
            if (sync == null) return;
            Action refresh = () => {
                // Counts as logged in only when a session exists and no new login is required;
                // otherwise the caption, automation name and avatar all revert.
                bool active = sync.Session != null && !sync.NeedsLogin;
                status.Text = active ? "已登录" : "未登录";
                AutomationProperties.SetName(account, active ? "已登录，打开账号" : "登录账号");
                avatar.Source = active ? Avatar(sync.AvatarImage) : null;
                avatar.Visibility = avatar.Source == null ? Visibility.Collapsed : Visibility.Visible;
            };
            // `Changed` may be raised from any thread, so the refresh is queued on this window's
            // dispatcher.
            Action changed = () => { Dispatcher.BeginInvoke(refresh); };
            sync.Changed += changed;
            // Unsubscribing on close stops the sync object from holding this window and refreshing
            // controls after it has closed.
            Closed += (sender, args) => { sync.Changed -= changed; };
            refresh();
        }

        /// <summary>
        /// Builds one labelled path row: an editable text box plus a folder-picker button inside a
        /// rounded frame whose border turns to the accent colour while either control has keyboard
        /// focus.
        /// </summary>
        private static FrameworkElement PathField(string label, TextBox field) {
            var panel = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var title = Text(label, Muted); title.Width = 34;
            panel.Children.Add(title);
            var choose = Button("", () => {
                // The dialog opens at the current text and writes back only when OK is pressed;
                // cancelling leaves the field unchanged.
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = field.Text, Description = "选择" + label + "目录" }) {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) field.Text = dialog.SelectedPath;
                }
            });
            choose.Content = VectorIcon("M3,7 H9 L11,9 H21 V19 H3 Z M3,11 H21", Accent, 16, null);
            choose.Width = 27; choose.Height = 20; choose.Margin = new Thickness(1, 0, 1, 0); choose.Padding = new Thickness(0);
            choose.Background = Brushes.Transparent; choose.BorderBrush = Brushes.Transparent;
            choose.ToolTip = "选择" + label + "目录";
            AutomationProperties.SetName(choose, choose.ToolTip.ToString());
            AutomationProperties.SetName(field, label + "目录");
            field.Template = PathInputTemplate;
            field.Padding = new Thickness(0);
            field.SetResourceReference(Control.ForegroundProperty, "CardTheme.Ink");
            // The tooltip is bound to the box's own text, so a path cut short by the ellipsis
            // preview can still be read in full.
            field.SetBinding(ToolTipProperty, new Binding("Text") { RelativeSource = RelativeSource.Self });
            var inputGrid = new Grid();
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition());
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inputGrid.Children.Add(field);
            Grid.SetColumn(choose, 1);
            inputGrid.Children.Add(choose);
            var frameStyle = new Style(typeof(Border));
            frameStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Line")));
            var focusedTrigger = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
            focusedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent")));
            frameStyle.Triggers.Add(focusedTrigger);
            var frame = new Border {
                Height = 24, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Style = frameStyle, Child = inputGrid
            };
            frame.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
            panel.Children.Add(frame);
            return panel;
        }

        /// <summary>
        /// Keeps an unfocused path box as a one-line preview trimmed with an ellipsis, and shows
        /// the real editor only while the box holds keyboard focus.
        /// </summary>
        private static ControlTemplate CreatePathInputTemplate() {
            var tree = new FrameworkElementFactory(typeof(Grid));
            tree.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var inset = new Thickness(6, 0, 5, 0);
            // `PART_ContentHost` is the element name a TextBox template must use for its editing
            // host; it stays transparent rather than collapsed so it keeps its layout and can
            // still receive the click that focuses it.
            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(UIElement.FocusableProperty, false);
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            host.SetValue(FrameworkElement.MarginProperty, inset);
            host.SetValue(UIElement.OpacityProperty, 0d);
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            tree.AppendChild(host);
            var preview = new FrameworkElementFactory(typeof(TextBlock), "PathPreview");
            preview.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TextBox.TextProperty));
            preview.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            preview.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            preview.SetValue(FrameworkElement.MarginProperty, inset);
            // The preview ignores hit testing, so clicks pass through to the editor lying beneath
            // it.
            preview.SetValue(UIElement.IsHitTestVisibleProperty, false);
            tree.AppendChild(preview);
            var template = new ControlTemplate(typeof(TextBox)) { VisualTree = tree };
            var trigger = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
            trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1d, "PART_ContentHost"));
            // Hidden rather than Collapsed, so the row height does not change when focus moves in
            // or out.
            trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Hidden, "PathPreview"));
            template.Triggers.Add(trigger);
            return template;
        }

        /// <summary>
        /// Builds a shared template for check boxes, or for radio buttons when `radio` is true; for
        /// a radio the 14×14 mark gets a corner radius of 7, which makes it a circle, and its tick
        /// becomes a filled dot instead of a stroked check.
        /// </summary>
        private static ControlTemplate CreateOptionTemplate(bool radio = false) {
            var tree = new FrameworkElementFactory(typeof(DockPanel));
            tree.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var mark = new FrameworkElementFactory(typeof(Border), "Mark");
            mark.SetValue(DockPanel.DockProperty, Dock.Left);
            mark.SetValue(WidthProperty, 14.0);
            mark.SetValue(HeightProperty, 14.0);
            mark.SetValue(Border.CornerRadiusProperty, new CornerRadius(radio ? 7 : 3));
            mark.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            mark.SetResourceReference(Border.BorderBrushProperty, "CardTheme.Line");
            mark.SetResourceReference(Border.BackgroundProperty, "CardTheme.Field");
            mark.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
            mark.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            tree.AppendChild(mark);
            var tick = new FrameworkElementFactory(typeof(Path), "Tick");
            tick.SetValue(Path.DataProperty, radio ? (Geometry)new EllipseGeometry(new Point(3, 3), 3, 3)
                : Geometry.Parse("M1,4 L3.5,6.5 L8,2"));
            if (radio) tick.SetResourceReference(Path.FillProperty, "CardTheme.Accent");
            else {
                tick.SetResourceReference(Path.StrokeProperty, "CardTheme.Accent");
                tick.SetValue(Path.StrokeThicknessProperty, 1.5);
            }
            tick.SetValue(Path.StrokeStartLineCapProperty, PenLineCap.Round);
            tick.SetValue(Path.StrokeEndLineCapProperty, PenLineCap.Round);
            tick.SetValue(Path.StrokeLineJoinProperty, PenLineJoin.Round);
            tick.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tick.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // The tick starts hidden, and only the checked trigger below makes it visible.
            tick.SetValue(VisibilityProperty, Visibility.Hidden);
            mark.AppendChild(tick);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            // Lets an underscore in the content act as an access key, as the default templates
            // allow.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            tree.AppendChild(content);
            var template = new ControlTemplate(radio ? typeof(RadioButton) : typeof(CheckBox)) { VisualTree = tree };
            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Tint"), "Mark"));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent"), "Mark"));
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Tick"));
            template.Triggers.Add(checkedTrigger);
            // Hover and keyboard focus both give the mark the accent border, the same brush the
            // checked state uses, so the cues agree when they overlap.
            foreach (DependencyProperty property in new[] { IsMouseOverProperty, IsKeyboardFocusedProperty }) {
                var focused = new Trigger { Property = property, Value = true };
                focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent"), "Mark"));
                template.Triggers.Add(focused);
            }
            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>
        /// Values found in `defaults` win, and any key not in it falls back to the stored config; a
        /// missing or unparsable toggle reads as false, a missing path as empty, and a missing
        /// hotkey as "None".
        /// </summary>
        private void LoadValues(Dictionary<string, string> defaults = null) {
            Func<string, string> value = key => defaults != null && defaults.TryGetValue(key, out string v)
                ? v : VelleTix.utils.InitConfig.GetConfigValue(key);
            for (int i = 0; i < toggles.Length; i++) {
                toggles[i].IsChecked = bool.TryParse(value(ToggleKeys[i]), out bool enabled) && enabled;
            }
            // Any `remindMode` other than "1", including a missing one, selects popup-only.
            sound.IsChecked = value("remindMode") == "1";
            popup.IsChecked = !sound.IsChecked.GetValueOrDefault();
            notesPath.Text = value("notesPath") ?? "";
            imagesPath.Text = value("imagesPath") ?? "";
            for (int i = 0; i < keyValues.Length; i++) keyValues[i] = value(HotkeyKeys[i]) ?? "None";
            // Ends any capture in progress and redraws every keycap from the freshly loaded
            // values.
            EndCapture();
        }

        private void BeginCapture(int index) {
            // The entry notification is sent only when no capture was active, so moving from one
            // keycap to another does not send it twice.
            if (this.capture < 0) captureHotkeys?.Invoke(true);
            this.capture = index;
            UpdateKeycaps();
        }

        private void EndCapture() {
            // The exit notification is paired with the entry one and is skipped when no capture
            // was running, while the captions are refreshed in every case.
            if (this.capture >= 0) {
                this.capture = -1;
                captureHotkeys?.Invoke(false);
            }
            UpdateKeycaps();
        }

        /// <summary>
        /// Does nothing outside capture; during capture every key press is consumed, so no control
        /// in the window reacts to it.
        /// </summary>
        private void CaptureKey(object sender, System.Windows.Input.KeyEventArgs args) {
            if (this.capture < 0) return;
            args.Handled = true;
            // With Alt held, WPF reports `Key.System` and puts the real key in `SystemKey`, so
            // Alt+F is read here as F.
            System.Windows.Input.Key wpf = args.Key == System.Windows.Input.Key.System ? args.SystemKey : args.Key;
            // Escape cancels and leaves the slot's previous value unchanged.
            if (wpf == System.Windows.Input.Key.Escape) {
                EndCapture();
                return;
            }
            // A modifier pressed on its own is ignored, so capture keeps waiting for a real key.
            if (wpf == System.Windows.Input.Key.LeftCtrl || wpf == System.Windows.Input.Key.RightCtrl ||
                wpf == System.Windows.Input.Key.LeftAlt || wpf == System.Windows.Input.Key.RightAlt ||
                wpf == System.Windows.Input.Key.LeftShift || wpf == System.Windows.Input.Key.RightShift ||
                wpf == System.Windows.Input.Key.LWin || wpf == System.Windows.Input.Key.RWin) return;
            int virtualKey = System.Windows.Input.KeyInterop.VirtualKeyFromKey(wpf);
            // Keys with no virtual-key code are ignored and capture goes on.
            if (virtualKey == 0) return;
            // Backspace and Delete disable the slot; any other key is stored under its Windows
            // Forms `Keys` name, for example the 5 key becomes "D5" and F2 becomes "F2".
            string key = wpf == System.Windows.Input.Key.Back || wpf == System.Windows.Input.Key.Delete ?
                "None" : ((System.Windows.Forms.Keys)virtualKey).ToString();
            int duplicate = Array.FindIndex(keyValues, existing => string.Equals(existing, key, StringComparison.OrdinalIgnoreCase));
            // Assigning a key already used by another slot is refused with a message and capture
            // stays open; reusing the slot's own key, or setting "None", is allowed.
            if (key != "None" && duplicate >= 0 && duplicate != this.capture) {
                SetStatus("与“" + HotkeyNames[duplicate] + "”重复。");
                return;
            }
            keyValues[this.capture] = key;
            SetStatus(null);
            EndCapture();
        }

        private void UpdateKeycaps() {
            for (int i = 0; i < keyButtons.Length; i++) {
                // The slot being recorded shows a placeholder caption; the others show their
                // formatted stored value. The null check covers calls made before every button
                // exists.
                if (keyButtons[i] != null) keyButtons[i].Content = this.capture == i ? "Ctrl + …" : FormatKey(keyValues[i]);
            }
        }

        /// <summary>
        /// Turns a stored key name into caption text: "None" or null reads as disabled, arrow names
        /// become arrow symbols, and a digit name loses its leading D, so "D5" becomes "Ctrl + 5"
        /// while "F5" stays "Ctrl + F5".
        /// </summary>
        private static string FormatKey(string key) {
            if (key == null || key == "None") return "已停用";
            if (key == "Left") return "Ctrl + ←";
            if (key == "Right") return "Ctrl + →";
            if (key == "Up") return "Ctrl + ↑";
            if (key == "Down") return "Ctrl + ↓";
            return "Ctrl + " + (key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) ? key.Substring(1) : key);
        }

        private void SaveSettings(bool restoreDefaults) {
            // Any capture in progress is ended first, so a half-recorded key is never saved.
            EndCapture();
            Dictionary<string, string> settings = restoreDefaults ? VelleTix.utils.InitConfig.DefaultValues() : null;
            if (settings != null) {
                // On reset this key is removed before the reload, so it is neither written back
                // into the form nor included in the dictionary that is applied.
                settings.Remove("fileTransferBackgroundReceive");
                LoadValues(settings);
            }
            // Checked again at save time, because reset values can also bring clashes; the check
            // ignores case and skips "None", so several disabled slots are allowed.
            if (keyValues.Where(key => key != "None").GroupBy(key => key, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1)) {
                SetStatus("快捷键重复，请选择不同的键位。");
                return;
            }
            // A normal save sends only the keys written below, while a reset sends the whole
            // defaults dictionary with the form's values overlaid on it.
            var values = settings ?? new Dictionary<string, string>();
            values["remindMode"] = sound.IsChecked == true ? "1" : "0";
            values["pasteShortcutVersion"] = "3";
            try {
                // Whitespace is trimmed and a relative path is resolved against the current
                // directory; an empty or malformed path throws and ends up in the catch below.
                values["notesPath"] = System.IO.Path.GetFullPath(notesPath.Text.Trim());
                values["imagesPath"] = System.IO.Path.GetFullPath(imagesPath.Text.Trim());
                for (int i = 0; i < keyValues.Length; i++) values[HotkeyKeys[i]] = keyValues[i];
                // Written as "True" or "False", which `bool.TryParse` in `LoadValues` reads back.
                for (int i = 0; i < toggles.Length; i++) values[ToggleKeys[i]] = (toggles[i].IsChecked == true).ToString();
                string result = applySettings(values);
                // The window closes only when the apply function returns no message; otherwise it
                // stays open and shows the returned text.
                if (string.IsNullOrEmpty(result)) Close();
                else SetStatus(result);
            } catch (Exception error) when (error is IOException || error is ArgumentException ||
                error is UnauthorizedAccessException || error is NotSupportedException) {
                // The try also covers `applySettings`, so these four exception types from either
                // the path handling or the apply call produce this message, and any other
                // exception type is not caught here.
                SetStatus("无法保存设置，请检查目录是否有效和可写。");
            }
        }

        /// <summary>
        /// A null value clears the status line.
        /// </summary>
        private void SetStatus(string value) { status.Text = value ?? ""; }
    }
}
