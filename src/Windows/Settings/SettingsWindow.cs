/*
 * Builds the settings window: a sidebar of page buttons and a right pane that shows one page at a
 * time, with a footer for saving. The four editable pages (general, keys, format, paths) are
 * edited as a draft. ReadDraft turns the controls into a key/value map, DirtyPages compares it
 * with the `saved` snapshot, and DraftErrors checks it, while RefreshDraft turns the result into
 * badges, status text and the save button's state. SaveSettings passes only the changed keys, plus
 * folder-migration flags, to the applySettings callback. The notification, changelog and about
 * pages are rebuilt from SettingsActivity whenever ConnectInformation's events fire or the page is
 * selected.
 */
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Notes;
using VelleTix.Windows.Runtime;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelleTix.Windows.Settings {
    /// <summary>
    /// Every control is built in code. Fields hold the controls that ReadDraft and LoadDraftValues
    /// read and write, so BuildLayout must have created them before any draft is loaded.
    /// </summary>
    internal sealed class SettingsWindow : FeatureWindow {
        /// <summary>
        /// One template instance is built when the class first loads and is assigned to all three
        /// path text boxes.
        /// </summary>
        private static readonly ControlTemplate PathInputTemplate = CreatePathInputTemplate();
        /// <summary>
        /// Config keys, used both as draft dictionary keys and in the Fields table; the migration
        /// flags and the other keys appear only as literals.
        /// </summary>
        private const string ReminderMode = "remindMode", ListStyle = "editorListStyle", EmphasisColor = "editorEmphasisColor";
        private const string NotesPath = "notesPath", TodosPath = "todosPath", ImagesPath = "imagesPath";
        /// <summary>
        /// Index into the parallel ToggleKeys/ToggleLabels/ToggleDescriptions arrays; RefreshDraft
        /// swaps the hint text for this entry based on its saved value.
        /// </summary>
        private const int PrivacyToggleIndex = 2;
        /// <summary>
        /// Side and top margins for the scrolled page content; SelectPage uses the top inset only
        /// when the section header is hidden.
        /// </summary>
        private const double PageInset = 16, PageTopInset = 14;
        /// <summary>
        /// Parallel to HotkeyKeys, keyButtons and keyValues by index; DraftErrors quotes these
        /// names in its duplicate-key message, and BuildHotkeys groups indexes 0 and 2 apart from
        /// 1, 3 and 4.
        /// </summary>
        private static readonly string[] HotkeyNames = { "快速截屏", "唤回贴图", "最近便签", "上一张贴图", "下一张贴图" };
        /// <summary>
        /// Config keys of the five hotkeys, in the same order as HotkeyNames.
        /// </summary>
        private static readonly string[] HotkeyKeys = { "shortcutKey", "recallKey", "latestNoteKey", "previousImageKey", "nextImageKey" };
        /// <summary>
        /// Config keys of the five general checkboxes; index i matches toggles[i], ToggleLabels[i]
        /// and ToggleDescriptions[i].
        /// </summary>
        private static readonly string[] ToggleKeys = { "checkBox1", "showInTaskbar", "checkBox3", "noteEdgeDock", "todoEdgeDock" };
        private static readonly string[] ToggleLabels = { "开机启动", "显示任务栏图标", "无痕模式", "便签贴边", "待办贴边" };
        private static readonly string[] ToggleDescriptions = { "登录 Windows 后自动启动", "在任务栏显示应用窗口", "仅临时保留内容，暂停同步", "将便签拖到屏幕边缘时收起", "将待办拖到屏幕边缘时收起" };
        /// <summary>
        /// Order matters: it sets the sidebar order, the order DirtyPages returns, and which page
        /// SaveSettings opens first when several have errors.
        /// </summary>
        private static readonly string[] EditablePages = { "general", "keys", "format", "paths" };
        /// <summary>
        /// Maps each editable page to the config keys it owns. ReadDraft must produce every key
        /// listed here, because DirtyPages indexes both the draft and `saved` directly, and the
        /// constructor loads exactly the union of these keys.
        /// </summary>
        private static readonly Dictionary<string, string[]> Fields = new Dictionary<string, string[]> {
            ["general"] = ToggleKeys.Concat(new[] { ReminderMode, "reminderPopup" }).ToArray(), ["format"] = new[] { "editorFontSize", "editorFontColor", ListStyle, EmphasisColor },
            ["keys"] = HotkeyKeys, ["paths"] = new[] { NotesPath, TodosPath, ImagesPath }
        };
        /// <summary>
        /// Font used only for the checklist box markers in the style preview.
        /// </summary>
        private static readonly FontFamily ChecklistGlyphs = new FontFamily("Segoe UI Symbol");
        /// <summary>
        /// Body text colours: Value is stored in config and used as the swatch Tag, Label becomes
        /// the tooltip and automation name; "theme" renders as a lettered swatch.
        /// </summary>
        private static readonly (string Value, string Label)[] BodyInkChoices = {
            ("theme", "跟随主题"), ("black", "黑色"), ("red", "红色"), ("blue", "蓝色"), ("green", "绿色"), ("gray", "灰色"), ("orange", "橙色"), ("purple", "紫色")
        };
        /// <summary>
        /// Emphasis colours for marked text; the first entry is the fallback when a stored value
        /// matches no swatch.
        /// </summary>
        private static readonly (string Value, string Label)[] MarkInkChoices = {
            ("theme", "跟随主题"), ("red", "红色"), ("orange", "橙色"), ("yellow", "黄色"), ("green", "绿色"), ("blue", "蓝色"), ("purple", "紫色")
        };
        /// <summary>
        /// Rendered in this order by BuildChangelog; an entry whose Version equals
        /// SettingsActivity.InstalledVersion gets the current-version mark.
        /// </summary>
        private static readonly (string Version, string Date, string[] Items)[] ReleaseNotes = {
            ("1.4.26", "2026-12-08", new[] {
                "安装版可在应用内下载并安装更新。",
                "设置页支持调整主题和待办保存目录，升级后保留已选目录。",
                "改进便签历史版本的恢复，以及多设备之间的同步。"
            }),
            ("1.4.25", "2026-12-01", new[] {
                "新版启动时会先尝试让旧版保存并退出，首次启动会提示登录。",
                "在网页完成桌面发起的注册后会自动登录，也可记住账号和密码。",
                "便签贴边后可以拖动页签，确认和错误提示会随当前主题显示。",
                "安装包内附启动检测脚本。"
            }),
            ("1.4.24", "2026-11-26", new[] {
                "新增主题，便签贴边页签显示正文开头四个字。",
                "便签图片支持滚轮缩放，截图新增画笔、文字与箭头样式。",
                "新增待办独立窗口和优先级标记，支持在官网编辑账号资料。"
            }),
            ("1.4.23", "2026-11-24", new[] {
                "文件互传支持 8 位取件码、多文件与文件夹，发送和接收可在后台进行。",
                "便签支持贴边收起，便签列表可查看和恢复历史版本。"
            })
        };
        /// <summary>
        /// Display names for every page key. Nav automation names, the reset prompt title and the
        /// close prompt message all look up this table.
        /// </summary>
        private static readonly Dictionary<string, string> PageNames = new Dictionary<string, string> {
            ["account"] = "账号", ["general"] = "常规", ["format"] = "编辑样式", ["keys"] = "快捷键",
            ["paths"] = "保存位置", ["notify"] = "通知中心", ["changelog"] = "更新记录", ["about"] = "关于"
        };
        /// <summary>
        /// Sidebar icon path data per page. The account entry uses an avatar instead, so it has no
        /// entry here, but every page passed to BuildNav needs one.
        /// </summary>
        private static readonly Dictionary<string, string> PageIcons = new Dictionary<string, string> {
            ["general"] = "M10,3 H14 L15,6 L19,7 L21,10 L19,12 L21,14 L19,17 L15,18 L14,21 H10 L9,18 L5,17 L3,14 L5,12 L3,10 L5,7 L9,6 Z M15,12 A3,3 0 1 0 9,12 A3,3 0 1 0 15,12",
            ["format"] = "M4,6 V4 H15 V6 M9.5,4 V19 M7,19 H12 M14,12 V10 H21 V12 M17.5,10 V20 M16,20 H19",
            ["keys"] = "M3,6 H21 V18 H3 Z M6,10 H7 M10,10 H11 M14,10 H15 M17,10 H18 M7,14 H17",
            ["paths"] = "M3,7 H9 L11,9 H21 V19 H3 Z",
            ["notify"] = "M6,16 V11 A6,6 0 0 1 18,11 V16 L20,19 H4 Z M10,21 Q12,23 14,21",
            ["changelog"] = "M4,5 V11 H10 M4,11 A8,8 0 1 1 5,17 M12,8 V12 L15,14",
            ["about"] = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 M12,11 V17 M12,7 H12.1"
        };
        /// <summary>
        /// Receives only the changed keys and migration flags; a null or empty return means
        /// success, and any other string is shown as the save error.
        /// </summary>
        private readonly Func<Dictionary<string, string>, string> applySettings;
        /// <summary>
        /// Called with true when hotkey recording starts and false when it ends; BeginCapture and
        /// EndCapture make the calls pair up.
        /// </summary>
        private readonly Action<bool> captureHotkeys;
        /// <summary>
        /// Filled by BuildGeneral, indexed like ToggleKeys.
        /// </summary>
        private readonly CheckBox[] toggles = new CheckBox[ToggleKeys.Length];
        /// <summary>
        /// Filled by BuildHotkeys; UpdateKeycaps skips entries that are still null.
        /// </summary>
        private readonly Button[] keyButtons = new Button[HotkeyKeys.Length];
        /// <summary>
        /// Stored key names per hotkey; "None" means the hotkey is switched off.
        /// </summary>
        private readonly string[] keyValues = new string[HotkeyKeys.Length];
        private readonly TextBox notesPath = new TextBox();
        private readonly TextBox todosPath = new TextBox();
        private readonly TextBox imagesPath = new TextBox();
        /// <summary>
        /// Validation messages keyed by path config key. SaveSettings fills it, editing that field
        /// removes its entry, and loading the paths page clears it.
        /// </summary>
        private readonly Dictionary<string, string> pathErrors = new Dictionary<string, string>();
        /// <summary>
        /// Folder and migrate flag confirmed in the migration prompt, per path key. SaveSettings
        /// uses a choice only while the field still points at that same folder, and clears them
        /// after a successful save.
        /// </summary>
        private readonly Dictionary<string, (string Folder, bool Migrate)> pathMigrationChoices = new Dictionary<string, (string Folder, bool Migrate)>();
        /// <summary>
        /// Clears the post-save message after two seconds; the Tick handler stops the timer so it
        /// fires once.
        /// </summary>
        private readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Per-page snapshot taken before "restore defaults" so UndoDefaults can put the draft
        /// back. Any edit on that page drops it, and a save clears all of them.
        /// </summary>
        private readonly Dictionary<string, (
            Dictionary<string, string> Values,
            Dictionary<string, string> PathErrors,
            double FontPreviewSize)> beforeReset = new Dictionary<string, (Dictionary<string, string>, Dictionary<string, string>, double)>();
        /// <summary>
        /// Index of the hotkey being recorded, or -1 when no key is being captured.
        /// </summary>
        private int capture = -1;
        /// <summary>
        /// Snapshot of ReadDraft after the last load or save. It stays null until the constructor
        /// has loaded values, and DraftChanged and NavButton ignore events until then.
        /// </summary>
        private Dictionary<string, string> saved;
        /// <summary>
        /// Free-form font size entry; it drives both the preview and the editorFontSize draft
        /// value.
        /// </summary>
        private readonly TextBox sizeInput = new TextBox { Width = 42, Height = 27, Text = InitConfig.DefaultEditorFontSizeValue };
        /// <summary>
        /// Two-line preview whose inlines are the marker and sample runs below, kept as fields so
        /// UpdateStylePreview can restyle them in place.
        /// </summary>
        private readonly TextBlock bodySample = Text();
        private readonly Run firstMarker = new Run();
        private readonly Run secondMarker = new Run();
        private readonly Run firstSample = new Run("整理本周计划");
        private readonly Run markedSample = new Run("周五前发出初稿");
        private readonly UniformGrid bodyColors = new UniformGrid { Rows = 1, HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Notice Id to row button; rebuilt by every BuildNotifications call and used to put focus
        /// back on a row after a rebuild.
        /// </summary>
        private readonly Dictionary<string, Button> noticeRows = new Dictionary<string, Button>();
        /// <summary>
        /// Pages built once (the editable pages and the account page); the information pages are
        /// not stored and are rebuilt on each SelectPage.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> pages = new Dictionary<string, FrameworkElement>();
        private readonly Dictionary<string, RadioButton> nav = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, TextBlock> badges = new Dictionary<string, TextBlock>();
        /// <summary>
        /// Inline error text per config key, registered by SettingLabel and BuildFontSizeControl
        /// and filled by RefreshDraft.
        /// </summary>
        private readonly Dictionary<string, TextBlock> fieldNotes = new Dictionary<string, TextBlock>();
        /// <summary>
        /// Child 0 is the main shell grid. Modal prompts are added as a second child on top, and
        /// child 0 is disabled while they show.
        /// </summary>
        private readonly Grid settingsSurface = new Grid();
        /// <summary>
        /// loading suppresses DraftChanged while LoadDraftValues writes to controls; allowClose
        /// lets HandleClosing close without asking.
        /// </summary>
        private bool loading, allowClose;
        private string activePage;
        /// <summary>
        /// Explicit status message; while set it takes priority over the computed error or undo
        /// text in RefreshDraft.
        /// </summary>
        private string feedback;
        private bool feedbackIsError;
        private UniformGrid listStyle, fontSizes;
        private readonly List<RadioButton> colorOptions = new List<RadioButton>();
        private CheckBox reminder, reminderPopup;
        private StackPanel colorStrip;
        private ScrollViewer scroll;
        private Border footer;
        private Button saveButton, undoButton, resetButton, decreaseSize, increaseSize;
        private TextBlock privacyHint;
        /// <summary>
        /// At most one of each: the reset popup anchored above the reset button, and the
        /// full-window overlay used for the migration and close prompts.
        /// </summary>
        private Popup resetPrompt;
        private Border modalPrompt;
        private readonly DockPanel sectionHeader = new DockPanel { Margin = new Thickness(16, 14, 16, 6) };
        private readonly TextBlock sectionTitle = FormatHeading("");
        private readonly Border pageActions = new Border { HorizontalAlignment = HorizontalAlignment.Right };
        private readonly Border sectionDivider = new Border { Height = 1, Margin = new Thickness(16, 0, 16, 8), IsHitTestVisible = false };
        private readonly TextBlock status = Text(brush: Muted);
        private SettingsActivity settingsActivity;
        private Action checkForUpdates;
        /// <summary>
        /// Pending background refresh; QueueInformationRefresh skips new requests while this is
        /// still pending, so bursts of Changed events collapse into one rebuild.
        /// </summary>
        private DispatcherOperation informationRefresh;
        /// <summary>
        /// When set, the notify page shows this notice's detail instead of the list.
        /// </summary>
        private SettingsActivity.Notice readingNotice;
        /// <summary>
        /// List scroll position saved when a notice is opened, restored by ReturnToNotices.
        /// </summary>
        private double noticeListOffset;

        /// <summary>
        /// Construction order matters. BuildLayout creates every control, LoadDraft fills them
        /// while `saved` is still null so no change handling runs, the snapshot is then read back
        /// from the controls, and only then is the first page selected.
        /// </summary>
        internal SettingsWindow(
            Func<Dictionary<string, string>, string> applySettings,
            CloudSync accountSync = null,
            Action<bool> captureHotkeys = null) : base("设置", 640, 420, 12, 32) {
            this.applySettings = applySettings ?? throw new ArgumentNullException(nameof(applySettings));
            this.captureHotkeys = captureHotkeys;
            MinWidth = 520;
            MinHeight = 360;
            BuildLayout(accountSync);
            // Reads the current config value for every key owned by an editable page.
            LoadDraft(Fields.Values.SelectMany(keys => keys).ToDictionary(key => key, InitConfig.GetConfigValue));
            // The snapshot comes from the controls rather than the raw config, so values are in
            // the same form ReadDraft produces (for example "True"/"False" and trimmed paths) and
            // a freshly opened window is never dirty.
            saved = ReadDraft();
            SelectPage("general");
            PreviewKeyDown += HandleKey;
            // Leaving the window stops hotkey recording, so the captureHotkeys(true) call is not
            // left pending.
            Deactivated += (_, _) => EndCapture();
            Closing += HandleClosing;
            Closed += (_, _) => { EndCapture(); statusTimer.Stop(); };
            // One-shot: after two seconds the "saved" message is dropped and the status falls back
            // to the computed text.
            statusTimer.Tick += (_, _) => { statusTimer.Stop(); feedback = null; RefreshDraft(); };
        }

        /// <summary>
        /// The 10–36 range matches the clamp in StepFontSize and the step button limits in
        /// UpdateSizeInput.
        /// </summary>
        private static string SizeHint => string.Format("请输入 {0}–{1} 的整数", 10, 36);

        private FrameworkElement BuildPaths() {
            return Group(PathRow("便签", NotesPath, notesPath), PathRow("待办", TodosPath, todosPath), PathRow("贴图与截屏", ImagesPath, imagesPath));
        }

        /// <summary>
        /// Builds one folder row. The field shows the path with an ellipsis until focused, its
        /// tooltip is bound to the live text, and the two icon buttons pick or open the folder.
        /// </summary>
        private Grid PathRow(string name, string key, TextBox field) {
            StackPanel label = SettingLabel(name, key);
            field.Template = PathInputTemplate;
            field.FontSize = 10.5;
            field.MaxLength = 32767;
            field.SetResourceReference(ForegroundProperty, "SettingsTheme.Muted");
            TextBlock fullPath = Text();
            fullPath.TextWrapping = TextWrapping.Wrap;
            fullPath.MaxWidth = 400;
            // Binding rather than a copied string, so the tooltip follows later edits and loads.
            fullPath.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = field });
            field.ToolTip = SettingTip(fullPath);
            // Passing the key lets DraftChanged drop a stale validation message for this field
            // once the user edits it.
            field.TextChanged += (_, _) => DraftChanged(key);
            AutomationProperties.SetName(field, name + "目录");
            // SettingLabel has put the title at 0 and this key's error note at 1, so inserting
            // here places the field between the title and the error.
            label.Children.Insert(1, field);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            Button change = PathAction("更改" + name + "目录", "M4,20 L5,15 L16,4 L20,8 L9,19 Z M13,7 L17,11", () => {
                // The dialog starts at the current field text; cancelling it leaves the draft
                // untouched.
                using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = field.Text, Description = "选择" + name + "目录" }) {
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    StagePathChange(key, field, dialog.SelectedPath);
                }
            });
            actions.Children.Add(change);
            Button open = PathAction("在资源管理器中打开" + name + "目录", "M3,7 H9 L11,9 H21 V11 M3,7 V20 H19 L22,12 H7 L3,20", () => OpenFolder(field.Text));
            open.Margin = new Thickness(5, 0, 0, 0);
            actions.Children.Add(open);
            return SettingRow(label, actions, 46);
        }

        /// <summary>
        /// Validates the picked folder, then either snaps back to the saved text or asks about
        /// migration before changing the field. Example: saved "D:\Notes" and picked "d:\notes\"
        /// normalise to the same folder, so the field is set to "D:\Notes" and no prompt appears.
        /// </summary>
        private void StagePathChange(string key, TextBox field, string proposed) {
            if (!TryDirectoryPath(proposed, out string selected)) { SetFeedback("请选择有效的文件夹", true); return; }
            if (SameDirectory(saved[key], selected)) { field.Text = saved[key]; return; }
            // The field changes only after the prompt is confirmed; its TextChanged then marks the
            // draft dirty.
            ShowPathMigrationPrompt(key, selected, () => field.Text = selected);
        }

        /// <summary>
        /// Shows the migration choice for one path key, with the checkbox defaulting to migrate.
        /// Nothing is shown if another modal prompt is already open.
        /// </summary>
        private void ShowPathMigrationPrompt(string key, string path, Action accepted) {
            if (modalPrompt != null) return;
            (string name, string detail) = key switch {
                NotesPath => ("便签", "勾选后，将复制原目录的全部便签和备份，包括其他账号的便签。原文件会保留，目标同名文件会被覆盖。请选择私人目录。\n取消勾选后，已打开的旧便签会先保存再关闭。切回原目录可查看旧便签。"),
                TodosPath => ("待办", "勾选后，将复制待办、备份和提醒记录，原文件会保留。\n取消勾选后，将使用新目录的待办，原文件留在原目录。"),
                _ => ("贴图与截屏", "勾选后，将复制已保存的图片。原文件会保留，目标同名文件会被覆盖。\n取消勾选后，旧图片留在原目录，新保存的图片使用新目录。")
            };
            // The message notes that the change only takes effect on save, because confirming
            // merely records the choice.
            Border frame = PromptContents("更改" + name + "保存位置", detail + "\n\n点击设置中的「保存」后生效。", out StackPanel buttons);
            frame.Width = 384;
            CheckBox migration = new CheckBox { Content = Text("迁移数据"), IsChecked = true, Style = (Style)Resources["Settings.CheckBox"], HorizontalAlignment = HorizontalAlignment.Left,
                MinHeight = 28, Padding = new Thickness(0), Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetName(migration, "迁移数据");
            ((StackPanel)frame.Child).Children.Insert(1, migration);
            Button cancel = PromptButton("取消", () => DismissPrompt());
            buttons.Children.Add(cancel);
            buttons.Children.Add(PromptButton("确认", () => {
                // The overlay is removed before running `accepted`, because `accepted` may be
                // SaveSettings, which can open another prompt and would be blocked while
                // modalPrompt is still set.
                DismissPrompt();
                pathMigrationChoices[key] = (path, migration.IsChecked == true);
                accepted();
            }, true));
            ShowModalPrompt(frame, cancel);
        }

        /// <summary>
        /// Icon-only button; the label is given as tooltip and automation name because there is no
        /// visible text.
        /// </summary>
        private static Button PathAction(string label, string icon, Action click) {
            Button button = Button("", click);
            button.Content = VectorIcon(icon, null, 16, "SettingsTheme.Accent");
            button.Padding = new Thickness(0); button.Height = 26; button.Width = 28;
            button.ToolTip = SettingTip(label);
            AutomationProperties.SetName(button, label);
            return button;
        }

        /// <summary>
        /// Opens the folder in the shell. A missing folder gets a message instead, and the listed
        /// IO, argument, Win32 and access errors are reported as feedback rather than thrown.
        /// </summary>
        private void OpenFolder(string path) {
            try {
                if (!Directory.Exists(path)) { SetFeedback("该目录尚未创建。", true); return; }
                // GetFullPath turns a relative field text into an absolute path before handing it
                // to the shell.
                Process.Start(new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true });
            } catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is Win32Exception || exception is UnauthorizedAccessException) {
                SetFeedback("无法打开目录。", true);
            }
        }

        /// <summary>
        /// Template with two layers: the real editor host (named PART_ContentHost so the TextBox
        /// attaches its editing surface) is fully transparent, and a trimmed TextBlock copy of the
        /// text sits over it. While keyboard focus is inside, the trigger shows the host and hides
        /// the preview.
        /// </summary>
        private static ControlTemplate CreatePathInputTemplate() {
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(UIElement.FocusableProperty, false);
            host.SetValue(UIElement.OpacityProperty, 0d);
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            root.AppendChild(host);
            FrameworkElementFactory preview = new FrameworkElementFactory(typeof(TextBlock), "PathPreview");
            preview.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TextBox.TextProperty));
            preview.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            preview.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            // The preview ignores hit testing so clicks fall through to the host and focus the
            // box.
            preview.SetValue(UIElement.IsHitTestVisibleProperty, false);
            root.AppendChild(preview);
            ControlTemplate template = new ControlTemplate(typeof(TextBox)) { VisualTree = root };
            Trigger editing = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            editing.Setters.Add(new Setter(UIElement.OpacityProperty, 1d, "PART_ContentHost"));
            editing.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Hidden, "PathPreview"));
            template.Triggers.Add(editing);
            return template;
        }

        /// <summary>
        /// Builds the sidebar account entry and registers the account page. The avatar, guest
        /// badge, tooltip and automation status are kept in step with the sync object's Changed
        /// event until the window closes.
        /// </summary>
        private FrameworkElement BuildAccount(CloudSync sync) {
            TitleLogo logo = new TitleLogo { Width = 36, Height = 36 };
            Image portrait = new Image { Stretch = Stretch.UniformToFill, Clip = new EllipseGeometry(new Point(26, 26), 26, 26) };
            Grid avatar = new Grid { Width = 52, Height = 52 };
            Border circle = new Border { CornerRadius = new CornerRadius(26), Child = logo };
            avatar.Children.Add(circle);
            avatar.Children.Add(portrait);
            Border loginBadge = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -1, -1), BorderThickness = new Thickness(1), IsHitTestVisible = false,
                Child = VectorIcon("M10,11 A4,4 0 1 1 2,11 A4,4 0 1 1 10,11 M10,11 H22 M17,11 V15 M21,11 V14", null, 14, "SettingsTheme.Accent") };
            loginBadge.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Popup");
            loginBadge.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            avatar.Children.Add(loginBadge);
            RadioButton entry = NavButton("account", avatar);
            entry.Style = (Style)Resources["Settings.AccountNav"];
            RoundedToolTip hint = SettingTip();
            entry.ToolTip = hint;
            // Stored in `pages`, so SelectPage reuses this instance rather than rebuilding it.
            pages["account"] = new AccountPanel(sync, this, true);
            byte[] sidebarAvatar = null;
            bool closed = false;
            void RefreshAccount() {
                CloudSession session = sync.Session;
                // Three states: signed in (session and no login needed), no session, or a session
                // that needs login again; the labels below follow the same split.
                bool signedIn = session != null && !sync.NeedsLogin;
                byte[] image = signedIn ? sync.AvatarImage : null;
                // Compared by reference, so the image source is rebuilt only when sync hands back
                // a different byte array.
                if (sidebarAvatar != image) { sidebarAvatar = image; portrait.Source = Avatar(image); }
                logo.IsMonochrome = !signedIn;
                // The logo shows only when there is no portrait; it turns monochrome while signed
                // out.
                logo.Visibility = portrait.Source == null ? Visibility.Visible : Visibility.Collapsed;
                loginBadge.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
                circle.SetResourceReference(Border.BackgroundProperty, signedIn ? "SettingsTheme.Selected" : "SettingsTheme.GuestAvatar");
                string label = signedIn ? "账号与同步" : session == null ? "登录账号" : "重新登录";
                hint.Content = label;
                AutomationProperties.SetName(entry, label);
                AutomationProperties.SetItemStatus(entry, signedIn ? "已登录" : session == null ? "未登录" : "登录已失效");
            }
            void AccountChanged() {
                // Changed may arrive from any thread, so the refresh is posted to the UI
                // dispatcher; the `closed` flag stops posts that run after the window has closed.
                if (Dispatcher.HasShutdownStarted) return;
                Dispatcher.BeginInvoke((Action)(() => { if (!closed) RefreshAccount(); }));
            }
            sync.Changed += AccountChanged;
            // Unsubscribing on close keeps the sync object from holding this window alive.
            Closed += (_, _) => { closed = true; sync.Changed -= AccountChanged; };
            RefreshAccount();
            return entry;
        }

        /// <summary>
        /// Asks before staging defaults for the current editable page. The popup closes on an
        /// outside click (StaysOpen false), nulls its field when closed, and Escape closes it and
        /// returns focus to the reset button.
        /// </summary>
        private void ShowResetPrompt() {
            if (resetPrompt?.IsOpen == true || activePage == null || !Fields.ContainsKey(activePage)) return;
            Border frame = PromptContents("恢复「" + PageNames[activePage] + "」的默认设置？", "点击「保存」后生效。", out StackPanel buttons);
            Button cancel = Button("取消", () => DismissPrompt());
            buttons.Children.Add(cancel);
            // Confirming only stages defaults into the draft; nothing is applied until the user
            // saves.
            buttons.Children.Add(PromptButton("恢复默认", () => { DismissPrompt(); StageDefaults(); }, true));
            resetPrompt = new Popup { Placement = PlacementMode.Top, PlacementTarget = resetButton, VerticalOffset = -5, AllowsTransparency = true, StaysOpen = false, Child = frame };
            resetPrompt.Closed += (_, _) => resetPrompt = null;
            frame.PreviewKeyDown += (_, keyArgs) => {
                if (keyArgs.Key != Key.Escape) return;
                keyArgs.Handled = true; DismissPrompt(); resetButton.Focus();
            };
            resetPrompt.IsOpen = true;
            cancel.Focus();
        }

        /// <summary>
        /// Offers discard, cancel or save when closing with unsaved pages. Any open reset popup is
        /// closed first so only one prompt is visible, and Cancel gets the initial focus.
        /// </summary>
        private void ShowClosePrompt(string message, Action discard, Action save) {
            if (modalPrompt != null) return;
            if (resetPrompt?.IsOpen == true) resetPrompt.IsOpen = false;
            Border frame = PromptContents("要保存修改吗？", message, out StackPanel buttons);
            Button cancel = PromptButton("取消", () => DismissPrompt());
            buttons.Children.Add(PromptButton("不保存", () => { DismissPrompt(); discard(); }));
            buttons.Children.Add(cancel);
            buttons.Children.Add(PromptButton("保存", () => { DismissPrompt(); save(); }, true));
            ShowModalPrompt(frame, cancel);
        }

        /// <summary>
        /// Shows a centred prompt over a scrim. The shell underneath is disabled so neither mouse
        /// nor keyboard reaches it, and Tab cycles inside the prompt.
        /// </summary>
        private void ShowModalPrompt(Border frame, Button initialFocus) {
            frame.HorizontalAlignment = HorizontalAlignment.Center;
            frame.VerticalAlignment = VerticalAlignment.Center;
            modalPrompt = new Border { Child = frame };
            modalPrompt.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Scrim");
            settingsSurface.Children[0].IsEnabled = false;
            settingsSurface.Children.Add(modalPrompt);
            KeyboardNavigation.SetTabNavigation(modalPrompt, KeyboardNavigationMode.Cycle);
            initialFocus.Focus();
        }

        /// <summary>
        /// Closes whichever prompt is open, the reset popup first. It returns false when nothing
        /// was open, which lets HandleKey leave Escape unhandled. After a modal, focus goes to the
        /// active page's nav button.
        /// </summary>
        private bool DismissPrompt() {
            if (resetPrompt?.IsOpen == true) { resetPrompt.IsOpen = false; return true; }
            if (modalPrompt == null) return false;
            settingsSurface.Children.Remove(modalPrompt);
            settingsSurface.Children[0].IsEnabled = true;
            modalPrompt = null;
            nav[activePage].Focus();
            return true;
        }

        /// <summary>
        /// Builds a prompt card of heading, wrapped message and a right-aligned button row; the row
        /// is handed back through `buttons` for the caller to fill.
        /// </summary>
        private static Border PromptContents(string title, string message, out StackPanel buttons) {
            StackPanel content = new StackPanel();
            TextBlock heading = Text(title); heading.FontSize = 14; heading.FontWeight = FontWeights.SemiBold;
            content.Children.Add(heading);
            TextBlock body = Text(message, Muted); body.TextWrapping = TextWrapping.Wrap; body.Margin = new Thickness(0, 6, 0, 12);
            content.Children.Add(body);
            buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            content.Children.Add(buttons);
            Border frame = new Border { Width = 300, Padding = new Thickness(12), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Child = content };
            DesktopCardTheme.UseOn(frame);
            frame.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Popup");
            frame.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            return frame;
        }

        private static Button PromptButton(string label, Action action, bool primary = false) {
            Button button = Button(label, action, primary);
            button.Margin = new Thickness(6, 0, 0, 0);
            button.MinWidth = 72;
            return button;
        }

        /// <summary>
        /// Reads every draft key from the controls, in the same string form that SaveSettings sends
        /// and `saved` stores (checkboxes as "True"/"False", paths trimmed).
        /// </summary>
        private Dictionary<string, string> ReadDraft() {
            Dictionary<string, string> values = new Dictionary<string, string> {
                [ReminderMode] = reminder.IsChecked == true ? "1" : "0",
                ["reminderPopup"] = (reminderPopup.IsChecked == true || reminder.IsChecked != true).ToString(),
                ["editorFontSize"] = FontSizeSetting(), ["editorFontColor"] = ChoiceValue(bodyColors, "theme"),
                [ListStyle] = ChoiceValue(listStyle, "bullet"), [EmphasisColor] = colorOptions.First(option => option.IsChecked == true).Tag.ToString(),
                [NotesPath] = notesPath.Text.Trim(), [TodosPath] = todosPath.Text.Trim(), [ImagesPath] = imagesPath.Text.Trim()
            };
            for (int index = 0; index < toggles.Length; index++) values[ToggleKeys[index]] = (toggles[index].IsChecked == true).ToString();
            for (int index = 0; index < keyValues.Length; index++) values[HotkeyKeys[index]] = keyValues[index];
            return values;
        }

        /// <summary>
        /// Loads every page's controls from the given values.
        /// </summary>
        private void LoadDraft(IReadOnlyDictionary<string, string> values) {
            LoadDraftValues(values);
        }

        /// <summary>
        /// Writes values into the controls of one page, or of all pages when page is null. The
        /// `loading` flag keeps the change events fired by these writes from reaching DraftChanged,
        /// and finally clears it even if a lookup throws.
        /// </summary>
        private void LoadDraftValues(IReadOnlyDictionary<string, string> values, string page = null,
                double? fontPreviewSize = null) {
            // Missing keys read as null, and each field below maps null to its own default.
            string Lookup(string name) => values.TryGetValue(name, out string found) ? found : null;
            loading = true;
            try {
                if (page == null || page == "general") {
                    for (int index = 0; index < toggles.Length; index++) {
                        string key = ToggleKeys[index], value = Lookup(key);
                        // Edge-dock toggles are interpreted by InitConfig.IsEdgeDockEnabled; the
                        // others are on only when the value parses as a true boolean.
                        toggles[index].IsChecked = key == "noteEdgeDock" || key == "todoEdgeDock"
                            ? InitConfig.IsEdgeDockEnabled(value) : bool.TryParse(value, out bool enabled) && enabled;
                    }
                    // Sound is on only for "1". The popup flag is derived from the stored value
                    // together with the sound setting.
                    reminder.IsChecked = Lookup(ReminderMode) == "1"; reminderPopup.IsChecked = InitConfig.UsesReminderPopup(Lookup("reminderPopup"), reminder.IsChecked == true);
                }
                if (page == null || page == "format") {
                    string fontSize = Lookup("editorFontSize");
                    LoadBodyFont(fontSize, Lookup("editorFontColor"));
                    // Only UndoDefaults passes a preview size. It then puts back the exact custom
                    // text and preview size, so an invalid entry such as "abc" reappears as typed
                    // instead of going through LoadBodyFont's conversion.
                    if (fontPreviewSize != null && fontSize?.StartsWith(NoteFormatting.CustomSizePrefix, StringComparison.Ordinal) == true) {
                        bodySample.FontSize = fontPreviewSize.Value;
                        sizeInput.Text = fontSize.Substring(NoteFormatting.CustomSizePrefix.Length);
                    }
                    // An unknown emphasis value falls back to the first swatch, keeping exactly
                    // one checked for ReadDraft.
                    PickChoice(listStyle, Lookup(ListStyle)); (colorOptions.FirstOrDefault(option => object.Equals(option.Tag, Lookup(EmphasisColor))) ?? colorOptions[0]).IsChecked = true;
                }
                if (page == null || page == "paths") { notesPath.Text = Lookup(NotesPath) ?? ""; todosPath.Text = Lookup(TodosPath) ?? Storage.Root; imagesPath.Text = Lookup(ImagesPath) ?? ""; pathErrors.Clear(); }
                if (page == null || page == "keys") for (int index = 0; index < keyValues.Length; index++) keyValues[index] = Lookup(HotkeyKeys[index]) ?? "None";
                // Also repaints the keycaps with the freshly loaded key values.
                EndCapture();
            } finally { loading = false; }
        }

        /// <summary>
        /// A page is dirty when any of its keys differs from the snapshot by exact ordinal
        /// comparison; pages come back in EditablePages order.
        /// </summary>
        private string[] DirtyPages(Dictionary<string, string> current) {
            return EditablePages.Where(page => Fields[page].Any(key => !string.Equals(current[key], saved[key], StringComparison.Ordinal))).ToArray();
        }

        /// <summary>
        /// Collects all current validation messages keyed by config key: path errors, an invalid
        /// font size, and duplicate hotkeys.
        /// </summary>
        private Dictionary<string, string> DraftErrors() {
            Dictionary<string, string> errors = new Dictionary<string, string>(pathErrors);
            if (!NoteFormatting.TryBodySize(sizeInput.Text, out _)) errors["editorFontSize"] = SizeHint;
            // Case-insensitive and keyed by stored key name only; every hotkey is shown with Ctrl,
            // so the key name alone tells two hotkeys apart. "None" is skipped, so any number of
            // hotkeys can be off.
            Dictionary<string, int> keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < keyValues.Length; index++) {
                string key = keyValues[index];
                if (key == "None") continue;
                // The first use keeps its key and later ones are flagged. Example: "A" on hotkeys
                // 0 and 3 flags previousImageKey with a duplicate of 快速截屏.
                if (keys.TryGetValue(key, out int first)) errors[HotkeyKeys[index]] = $"与「{HotkeyNames[first]}」重复";
                else keys.Add(key, index);
            }
            return errors;
        }

        /// <summary>
        /// Common handler for user edits. It skips loads and the construction phase, drops the path
        /// error for an edited path, discards the active page's undo snapshot, and clears any
        /// explicit message.
        /// </summary>
        private void DraftChanged(string path = null) {
            if (loading || saved == null) return;
            statusTimer.Stop();
            if (path != null) pathErrors.Remove(path);
            // An edit after "restore defaults" means undo would throw away that edit, so the undo
            // offer is withdrawn.
            if (activePage != null) beforeReset.Remove(activePage);
            feedback = null;
            RefreshDraft();
        }

        /// <summary>
        /// Recomputes all draft-derived UI from the controls: reminder enabling, privacy hint,
        /// inline errors, page badges, save button, status text and undo visibility.
        /// </summary>
        private void RefreshDraft() {
            RefreshReminderChoices();
            Dictionary<string, string> draft = ReadDraft(); string[] dirty = DirtyPages(draft); Dictionary<string, string> errors = DraftErrors();
            // The hint follows the saved privacy value, not the draft, so it describes the mode
            // that is in effect.
            privacyHint.Text = saved[ToggleKeys[PrivacyToggleIndex]] == bool.TrueString ? "仅临时保留内容，同步已暂停" : ToggleDescriptions[PrivacyToggleIndex];
            AutomationProperties.SetHelpText(toggles[PrivacyToggleIndex], privacyHint.Text);
            foreach (KeyValuePair<string, TextBlock> marker in fieldNotes) {
                errors.TryGetValue(marker.Key, out string error);
                marker.Value.Text = error ?? ""; marker.Value.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            }
            foreach (string page in EditablePages) {
                // Each page badge counts only the errors on that page's keys.
                int issues = Fields[page].Count(errors.ContainsKey); UpdateBadge(page, issues > 0 ? issues.ToString() : null, issues > 0);
            }
            // Saving needs at least one dirty page and no errors at all.
            saveButton.IsEnabled = dirty.Length > 0 && errors.Count == 0;
            bool canUndo = activePage != null && beforeReset.ContainsKey(activePage);
            // Status priority is the explicit message, then the error count, then the pending-undo
            // notice.
            status.Text = feedback ?? (errors.Count > 0 ? errors.Count + " 项需要处理" : canUndo ? "已恢复默认，保存后生效" : "");
            status.SetResourceReference(TextBlock.ForegroundProperty, feedbackIsError && feedback != null || errors.Count > 0 ? "CardTheme.Danger" : "SettingsTheme.Muted");
            undoButton.Visibility = canUndo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Notifies captureHotkeys only on the move from idle to recording; moving to another key
        /// button while already recording does not notify again.
        /// </summary>
        private void BeginCapture(int index) {
            if (capture < 0) captureHotkeys?.Invoke(true);
            capture = index;
            UpdateKeycaps();
        }

        /// <summary>
        /// Always repaints the keycaps, but notifies captureHotkeys only when a capture was
        /// actually running.
        /// </summary>
        private void EndCapture() {
            if (capture >= 0) { capture = -1; captureHotkeys?.Invoke(false); }
            UpdateKeycaps();
        }

        /// <summary>
        /// Window-level key preview. When not recording, only Escape is handled, and only if it
        /// closed a prompt. While recording, every key is swallowed and the first non-modifier key
        /// is stored.
        /// </summary>
        private void HandleKey(object sender, KeyEventArgs args) {
            if (capture < 0) {
                if (args.Key == Key.Escape && DismissPrompt()) args.Handled = true;
                return;
            }
            args.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = args.Key == Key.System ? args.SystemKey : args.Key;
            if (key == Key.Escape) { EndCapture(); return; }
            // Modifier keys alone are ignored so the user can hold them while choosing the key.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin) return;
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            if (virtualKey == 0) return;
            // Back and Delete switch the hotkey off; other keys are stored as the Windows Forms
            // Keys name of their virtual key. Example: the top-row 1 key gives "D1", which
            // KeyLabel shows as "1".
            keyValues[capture] = key == Key.Back || key == Key.Delete ? "None" : ((System.Windows.Forms.Keys)virtualKey).ToString();
            // Recording ends before DraftChanged, so the refreshed keycaps and validation see the
            // final state.
            EndCapture(); DraftChanged();
        }

        /// <summary>
        /// Loads the config defaults into the active page only. It keeps one undo snapshot of the
        /// earlier draft, the path errors (paths page only) and the preview font size, but only if
        /// no snapshot exists yet and the defaults change something.
        /// </summary>
        private void StageDefaults() {
            if (activePage == null || !Fields.TryGetValue(activePage, out string[] keys)) return;
            Dictionary<string, string> previous = ReadDraft();
            Dictionary<string, string> errors = activePage == "paths" ? new Dictionary<string, string>(pathErrors) : null;
            double previousSize = bodySample.FontSize;
            // LoadDraftValues sets `loading`, so DraftChanged does not fire and delete the
            // snapshot recorded just below.
            LoadDraftValues(InitConfig.DefaultValues(), activePage);
            Dictionary<string, string> current = ReadDraft();
            // Repeated resets keep the earliest snapshot, and resetting a page that already
            // matches the defaults offers no undo.
            if (!beforeReset.ContainsKey(activePage) && keys.Any(key => current[key] != previous[key]))
                beforeReset.Add(activePage, (previous, errors, previousSize));
            SetFeedback();
        }

        /// <summary>
        /// Restores the page from its reset snapshot and then removes the snapshot.
        /// </summary>
        private void UndoDefaults() {
            string page = activePage;
            if (page == null || !beforeReset.TryGetValue(page, out var reset)) return;
            beforeReset.Remove(page);
            LoadDraftValues(reset.Values, page, reset.FontPreviewSize);
            // Path errors are re-added after the load because loading the paths page clears
            // pathErrors.
            if (reset.PathErrors != null) foreach (KeyValuePair<string, string> error in reset.PathErrors) pathErrors.Add(error.Key, error.Value);
            SetFeedback();
        }

        /// <summary>
        /// Validates, normalises and applies the draft. Path fields are normalised to full paths,
        /// all errors block the save, every changed path needs a confirmed migration choice, and
        /// the callback receives only changed keys.
        /// </summary>
        private void SaveSettings(bool closeAfter = false) {
            EndCapture();
            Dictionary<string, string> draft = ReadDraft();
            // Path errors are rebuilt from scratch, so errors for fields that now pass disappear.
            pathErrors.Clear();
            foreach (string key in Fields["paths"]) {
                // The normalised path goes into `draft` only; the fields keep their typed text
                // until the successful reload below.
                if (TryDirectoryPath(draft[key], out string folder)) draft[key] = folder;
                else pathErrors[key] = "请选择有效的文件夹";
            }
            Dictionary<string, string> errors = DraftErrors();
            if (errors.Count > 0) {
                // Jumps to the first page, in EditablePages order, that has an error.
                SelectPage(EditablePages.First(page => Fields[page].Any(errors.ContainsKey)));
                SetFeedback($"{errors.Count} 项有问题，未保存任何修改", isError: true);
                return;
            }
            // Read again to get the typed field text. Dirtiness is judged on that text, while the
            // values sent come from the normalised draft.
            Dictionary<string, string> reviewed = ReadDraft();
            string[] dirtyPages = DirtyPages(reviewed);
            if (dirtyPages.Length > 0) {
                // Example: "C:\Data\Notes\" typed over a saved "C:\Data\Notes" differs as text, so
                // it enters here; the path loop then drops it because both are the same folder.
                Dictionary<string, string> overrides = draft.Where(pair => !string.Equals(reviewed[pair.Key], saved[pair.Key], StringComparison.Ordinal))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                foreach (string key in Fields["paths"]) {
                    if (!overrides.TryGetValue(key, out string selectedPath)) continue;
                    // Pointing back at the saved folder is not a change.
                    if (SameDirectory(saved[key], selectedPath)) overrides.Remove(key);
                    else if (pathMigrationChoices.TryGetValue(key, out var choice) && SameDirectory(choice.Folder, selectedPath))
                        overrides[key == NotesPath ? "migrateNotesPath" : key == TodosPath ? "migrateTodosPath" : "migrateImagesPath"] = choice.Migrate.ToString();
                    else {
                        SelectPage("paths");
                        // A path typed by hand has no recorded choice yet, so the save stops here
                        // and reruns after the user confirms.
                        ShowPathMigrationPrompt(key, selectedPath, () => SaveSettings(closeAfter));
                        return;
                    }
                }
                // When only same-folder path edits remained, nothing is sent and the save succeeds
                // locally.
                string error = overrides.Count == 0 ? null : applySettings(overrides);
                // On error nothing is reloaded; the first dirty page is shown with the message and
                // the draft is kept.
                if (!string.IsNullOrEmpty(error)) { SelectPage(dirtyPages[0]); SetFeedback(error, isError: true); return; }
                // Reloading from the normalised draft rewrites the path fields to their full form,
                // and the new snapshot matches the controls exactly.
                LoadDraft(draft);
                saved = ReadDraft();
                pathMigrationChoices.Clear();
            }
            // Undo snapshots are cleared even when nothing was dirty, so a reset-then-save leaves
            // no undo behind.
            beforeReset.Clear();
            if (closeAfter) { allowClose = true; Close(); return; }
            SetFeedback("已保存");
            statusTimer.Start();
        }

        /// <summary>
        /// Accepts a rooted path whose drive root exists and which is not an existing file; the
        /// folder itself need not exist. Combining with "." and calling GetFullPath removes
        /// trailing separators and resolves dot segments. Malformed paths make the listed
        /// exceptions, which return false.
        /// </summary>
        private static bool TryDirectoryPath(string path, out string folder) {
            folder = null;
            try {
                if (!Path.IsPathRooted(path) || !Directory.Exists(Path.GetPathRoot(path)) || File.Exists(path)) return false;
                folder = Path.GetFullPath(Path.Combine(path, "."));
                return true;
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException) { return false; }
        }

        /// <summary>
        /// The second argument must already be normalised. A raw case-insensitive match
        /// short-circuits, otherwise the first path is normalised too; comparison ignores case as
        /// Windows paths do.
        /// </summary>
        private static bool SameDirectory(string current, string fullPath) {
            return string.Equals(current, fullPath, StringComparison.OrdinalIgnoreCase)
                || TryDirectoryPath(current, out string currentFullPath)
                && string.Equals(currentFullPath, fullPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stops the status timer so a pending two-second clear cannot wipe this new message.
        /// </summary>
        private void SetFeedback(string message = null, bool isError = false) {
            statusTimer.Stop(); feedback = message; feedbackIsError = isError; RefreshDraft();
        }

        /// <summary>
        /// Asks before closing with unsaved changes. It closes without asking when allowClose is
        /// set, when the window is hidden, or during dispatcher shutdown. An open modal is
        /// dismissed instead of closing.
        /// </summary>
        private void HandleClosing(object sender, CancelEventArgs args) {
            EndCapture();
            if (allowClose || !IsVisible || Dispatcher.HasShutdownStarted) return;
            if (modalPrompt != null) { args.Cancel = true; DismissPrompt(); return; }
            string[] dirty = DirtyPages(ReadDraft());
            if (dirty.Length == 0) return; args.Cancel = true;
            ShowClosePrompt(
                string.Join("、", dirty.Select(page => "「" + PageNames[page] + "」")) + "有未保存的修改。",
                () => { allowClose = true; Close(); }, () => SaveSettings(closeAfter: true));
        }

        /// <summary>
        /// Preset size segments, a step button on each side of the text box, and an inline error
        /// line below registered under editorFontSize.
        /// </summary>
        private FrameworkElement BuildFontSizeControl() {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(ChoiceTray(fontSizes));
            decreaseSize = SizeStepButton("−", "减小字号", -1);
            decreaseSize.Margin = new Thickness(8, 0, 2, 0);
            row.Children.Add(decreaseSize);
            sizeInput.Style = (Style)Resources["Settings.FontSizeInput"];
            sizeInput.ToolTip = SettingTip(SizeHint);
            AutomationProperties.SetName(sizeInput, "自定义字号");
            AutomationProperties.SetHelpText(sizeInput, SizeHint);
            sizeInput.GotKeyboardFocus += (_, _) => sizeInput.SelectAll();
            sizeInput.PreviewKeyDown += (_, keyArgs) => {
                // Plain Up/Down in the box steps the size; modified arrows keep their usual
                // text-box behaviour.
                if (Keyboard.Modifiers != ModifierKeys.None || keyArgs.Key != Key.Up && keyArgs.Key != Key.Down) return;
                StepFontSize(keyArgs.Key == Key.Up ? 1 : -1);
                keyArgs.Handled = true;
            };
            sizeInput.TextChanged += (_, _) => UpdateSizeInput();
            row.Children.Add(sizeInput);
            increaseSize = SizeStepButton("+", "增大字号", 1);
            increaseSize.Margin = new Thickness(2, 0, 0, 0);
            row.Children.Add(increaseSize);
            StackPanel panel = new StackPanel { Children = { row } };
            TextBlock note = Text(); note.FontSize = 11; note.Visibility = Visibility.Collapsed;
            note.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Danger");
            fieldNotes["editorFontSize"] = note;
            panel.Children.Add(note);
            return panel;
        }

        /// <summary>
        /// Step buttons match the text box height so the row lines up.
        /// </summary>
        private Button SizeStepButton(string symbol, string label, int step) {
            Button button = Button(symbol, () => StepFontSize(step)); button.Width = 22; button.Height = sizeInput.Height; button.Padding = new Thickness(0); button.FontSize = 15;
            AutomationProperties.SetName(button, label); button.ToolTip = SettingTip(label);
            return button;
        }

        /// <summary>
        /// Steps from the preview size, the last valid size, so stepping also recovers from invalid
        /// text. The result is clamped to 10–36. Example: 36 plus 1 stays 36.
        /// </summary>
        private void StepFontSize(int step) {
            int size = Math.Max(10, Math.Min(36, (int)bodySample.FontSize + step));
            sizeInput.Text = size.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs on every size text change. It checks the preset that matches the parsed size,
        /// updates the preview, disables the step button at either bound, and reports the edit.
        /// </summary>
        private void UpdateSizeInput() {
            NoteFormatting.TryBodySize(sizeInput.Text, out int size);
            foreach (RadioButton option in fontSizes.Children) option.IsChecked = object.Equals(option.Tag, size.ToString(CultureInfo.InvariantCulture));
            UpdateStylePreview();
            decreaseSize.IsEnabled = bodySample.FontSize > 10;
            increaseSize.IsEnabled = bodySample.FontSize < 36;
            DraftChanged();
        }

        /// <summary>
        /// Preset sizes are stored as the bare number and anything else gets CustomSizePrefix.
        /// Invalid text is kept too, so the draft stays dirty while DraftErrors blocks the save.
        /// </summary>
        private string FontSizeSetting() {
            if (!NoteFormatting.TryBodySize(sizeInput.Text, out int size)) return NoteFormatting.CustomSizePrefix + sizeInput.Text;
            string value = size.ToString(CultureInfo.InvariantCulture);
            if (!NoteFormatting.BodyFontSizes.Contains(size)) return NoteFormatting.CustomSizePrefix + value;
            return value;
        }

        /// <summary>
        /// Sets up the two preview lines once; UpdateStylePreview only changes the runs' text and
        /// resources afterwards.
        /// </summary>
        private Border BuildStylePreview() {
            bodySample.FontFamily = NoteFormatting.BodyFontFamily;
            TextOptions.SetTextFormattingMode(bodySample, TextFormattingMode.Ideal);
            bodySample.Inlines.Add(firstMarker);
            bodySample.Inlines.Add(firstSample);
            bodySample.Inlines.Add(new LineBreak());
            bodySample.Inlines.Add(secondMarker);
            bodySample.Inlines.Add(markedSample);
            bodySample.TextTrimming = TextTrimming.CharacterEllipsis;
            Border border = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(14, 8, 12, 8), MinHeight = 64, Child = bodySample };
            border.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Group");
            border.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            return border;
        }

        /// <summary>
        /// Re-renders the preview from the current choices. The size changes only when the text is
        /// valid, so invalid input keeps the last good size.
        /// </summary>
        private void UpdateStylePreview() {
            if (NoteFormatting.TryBodySize(sizeInput.Text, out int size)) bodySample.FontSize = size;
            string style = ChoiceValue(listStyle, "bullet"); bool checklist = style == "checklist";
            (firstMarker.Text, secondMarker.Text) = style switch { "number" => ("1. ", "2. "), "checklist" => ("☑ ", "☐ "), _ => ("• ", "• ") };
            // Checklist boxes need the symbol font; the other styles clear it back to the
            // inherited body font.
            if (checklist) firstMarker.FontFamily = secondMarker.FontFamily = ChecklistGlyphs;
            else { firstMarker.ClearValue(TextElement.FontFamilyProperty); secondMarker.ClearValue(TextElement.FontFamilyProperty); }
            string body = DesktopCardTheme.BodyInk(ChoiceValue(bodyColors, "theme")); bodySample.SetResourceReference(TextBlock.ForegroundProperty, body);
            // In checklist mode the first, ticked box uses the accent colour; the other markers
            // follow the body colour.
            firstMarker.SetResourceReference(TextElement.ForegroundProperty, checklist ? "SettingsTheme.Accent" : body);
            secondMarker.SetResourceReference(TextElement.ForegroundProperty, body);
            // FirstOrDefault because during LoadDraftValues this runs from LoadBodyFont before the
            // emphasis swatch is picked.
            string emphasis = colorOptions.FirstOrDefault(option => option.IsChecked == true)?.Tag as string ?? "theme";
            // Marked text is always bold; the "theme" emphasis reuses the body colour.
            markedSample.FontWeight = FontWeights.Bold; markedSample.SetResourceReference(TextElement.ForegroundProperty, emphasis == "theme" ? body : DesktopCardTheme.EditorInk(emphasis));
        }

        /// <summary>
        /// Builds a colour swatch tagged with its config value. "theme" shows a lettered swatch on
        /// the input background, yellow uses a fixed brush, and the rest reference their theme
        /// resource.
        /// </summary>
        private RadioButton InkSwatch(string key, string name, string resource) {
            RadioButton swatch = new RadioButton { Tag = key, Style = (Style)Resources["Settings.Swatch"] };
            if (key == "theme") { swatch.SetResourceReference(BackgroundProperty, "SettingsTheme.Input"); swatch.SetResourceReference(ForegroundProperty, "SettingsTheme.Accent"); swatch.Content = "A"; swatch.FontSize = 11; swatch.FontWeight = FontWeights.SemiBold; }
            else if (key == "yellow") swatch.Background = Brushes.Goldenrod;
            else swatch.SetResourceReference(BackgroundProperty, resource);
            swatch.ToolTip = SettingTip(name); AutomationProperties.SetName(swatch, name); swatch.Checked += FormatChoiceChanged; return swatch;
        }

        /// <summary>
        /// A checked preset size writes its value into the size box, whose TextChanged then updates
        /// the preset marks and draft. Every choice also refreshes the preview and draft.
        /// </summary>
        private void FormatChoiceChanged(object sender, RoutedEventArgs args) {
            if (sender is RadioButton option && option.Parent == fontSizes && option.IsChecked == true) sizeInput.Text = (string)option.Tag;
            UpdateStylePreview(); DraftChanged();
        }

        /// <summary>
        /// Loads size and body colour. The orange and purple body swatches are shown only when the
        /// stored colour is that value, and an unknown colour falls back to the first swatch.
        /// </summary>
        private void LoadBodyFont(string savedSize, string savedColor) {
            int size = NoteFormatting.BodyFontSize(savedSize);
            // UpdateSizeInput is called directly, because assigning the same text as before raises
            // no TextChanged and the preview and step buttons would stay stale.
            sizeInput.Text = size.ToString(CultureInfo.InvariantCulture); UpdateSizeInput();
            foreach (RadioButton option in bodyColors.Children.OfType<RadioButton>())
                if (object.Equals(option.Tag, "orange") || object.Equals(option.Tag, "purple"))
                    option.Visibility = object.Equals(option.Tag, savedColor) ? Visibility.Visible : Visibility.Collapsed;
            PickChoice(bodyColors, savedColor);
        }

        /// <summary>
        /// Website root from DesktopEndpoints, with a fixed fallback when none is configured.
        /// </summary>
        private static Uri InformationWebsite => DesktopEndpoints.WebsiteRoot ?? new Uri("https://notes.example/");

        /// <summary>
        /// Connects the information pages to an activity source. Until this is called, the notify
        /// page is empty and the about page's update button is disabled.
        /// </summary>
        internal void ConnectInformation(SettingsActivity activity, Action checkUpdates) {
            settingsActivity = activity; checkForUpdates = checkUpdates;
            settingsActivity.Changed += QueueInformationRefresh;
            // Leaving the notify page drops the open notice, so returning shows the list.
            nav["notify"].Unchecked += (_, _) => readingNotice = null;
            // Registered after HandleKey, so an Escape that closed a prompt arrives already
            // handled and is skipped here.
            PreviewKeyDown += (_, keyArgs) => {
                if (activePage != "notify" || readingNotice == null || keyArgs.Key != Key.Escape || keyArgs.Handled) return;
                keyArgs.Handled = true; ReturnToNotices();
            };
            // Unhooks from the activity and cancels a queued refresh so nothing runs against a
            // closed window.
            Closed += (_, _) => { settingsActivity.Changed -= QueueInformationRefresh; informationRefresh?.Abort(); };
            RefreshInformation();
        }

        /// <summary>
        /// Coalesces activity changes into one background-priority refresh. Off the notify page it
        /// rebuilds or re-badges through RefreshInformation; on a notice detail it only updates
        /// badges; on the list it rebuilds while keeping scroll position and the focused row.
        /// </summary>
        private void QueueInformationRefresh() {
            if (Dispatcher.HasShutdownStarted || informationRefresh?.Status == DispatcherOperationStatus.Pending) return;
            informationRefresh = Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                if (activePage != "notify") { RefreshInformation(); return; }
                if (readingNotice != null) { RefreshInformationBadges(); return; }
                double offset = scroll.VerticalOffset;
                // Notice rows carry their Id in Tag, which lets focus be put back on the same
                // notice after the rebuild.
                string focusedNotice = (Keyboard.FocusedElement as Button)?.Tag as string;
                RefreshInformation();
                if (focusedNotice != null && noticeRows.TryGetValue(focusedNotice, out Button focusedRow)) focusedRow.Focus();
                scroll.ScrollToVerticalOffset(offset);
            }));
        }

        /// <summary>
        /// Unread count for notify, "新" for an unseen update on changelog, otherwise null;
        /// UpdateBadge styles digit-only labels as counts.
        /// </summary>
        private string InformationBadge(string page) {
            if (page == "notify" && settingsActivity?.UnreadCount > 0) return settingsActivity.UnreadCount.ToString(CultureInfo.CurrentCulture);
            return page == "changelog" && settingsActivity?.HasUnseenUpdate == true ? "新" : null;
        }

        /// <summary>
        /// Only for pages missing from `pages`; any other key throws.
        /// </summary>
        private FrameworkElement BuildInformationPage(string page) {
            return page switch {
                "notify" when readingNotice != null => BuildNoticeDetail(readingNotice),
                "notify" => BuildNotifications(),
                "changelog" => BuildChangelog(),
                "about" => BuildAbout(),
                _ => throw new ArgumentOutOfRangeException(nameof(page))
            };
        }

        /// <summary>
        /// Header actions exist only on the notify page: a back link in the detail view, otherwise
        /// "mark all read" when anything is unread and "clear", and nothing for an empty list.
        /// </summary>
        private FrameworkElement BuildInformationActions(string page) {
            if (page != "notify" || settingsActivity == null) return null;
            if (readingNotice != null) return InformationLink("返回列表", ReturnToNotices);
            if (settingsActivity.Notices.Count == 0) return null;
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            if (settingsActivity.UnreadCount > 0) {
                TextBlock markAll = InformationLink("全部已读", settingsActivity.MarkRead);
                markAll.Margin = new Thickness(0, 0, 12, 0);
                panel.Children.Add(markAll);
            }
            panel.Children.Add(InformationLink("清空", settingsActivity.Clear, muted: true));
            return panel;
        }

        /// <summary>
        /// Rebuilds the notice list from the activity, registering each row for focus restore.
        /// Unread rows get a dot, bold title and tinted card.
        /// </summary>
        private FrameworkElement BuildNotifications() {
            noticeRows.Clear();
            if (settingsActivity == null || settingsActivity.Notices.Count == 0) {
                StackPanel empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 65, 0, 0), Children = {
                    VectorIcon("M5,16 L7,14 V10 A5,5 0 0 1 17,10 V14 L19,16 Z M9,19 Q12,22 15,19", Muted, 24)
                } };
                TextBlock text = Text("暂无通知", Muted); text.Margin = new Thickness(0, 7, 0, 0);
                empty.Children.Add(text); return empty;
            }
            StackPanel list = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            DateTime today = DateTime.Now.Date;
            for (int i = 0; i < settingsActivity.Notices.Count; i++) {
                SettingsActivity.Notice notice = settingsActivity.Notices[i];
                Grid content = new Grid();
                // Columns: unread dot, title, time, chevron.
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(13) });
                content.ColumnDefinitions.Add(new ColumnDefinition());
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(23) });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Border dot = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center, Visibility = notice.Unread ? Visibility.Visible : Visibility.Hidden };
                dot.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Accent"); content.Children.Add(dot);
                TextBlock title = Text(notice.Title, notice.Unread ? null : Muted);
                title.FontSize = 13.5; title.FontWeight = notice.Unread ? FontWeights.SemiBold : FontWeights.Normal; title.TextTrimming = TextTrimming.CharacterEllipsis; title.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetItemStatus(title, notice.Unread ? "未读" : "已读");
                Grid.SetColumn(title, 1); content.Children.Add(title);
                TextBlock time = Text(NoticeTime(notice.LocalTime, today), Muted); time.FontSize = 11; time.Margin = new Thickness(12, 0, 0, 0); time.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(time, 2); content.Children.Add(time);
                // Line breaks are flattened into spaces for the preview.
                TextBlock detail = Text(string.Join(" ", notice.Detail.Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim())), Muted);
                // MaxHeight 34 equals two lines of 17 with block line height, so the preview is
                // clipped to two lines.
                detail.FontSize = 12; detail.Margin = new Thickness(0, 5, 0, 0); detail.TextWrapping = TextWrapping.Wrap; detail.ClipToBounds = true; detail.LineHeight = 17; detail.LineStackingStrategy = LineStackingStrategy.BlockLineHeight; detail.MaxHeight = 34;
                Grid.SetColumn(detail, 1); Grid.SetColumnSpan(detail, 2); Grid.SetRow(detail, 1); content.Children.Add(detail);
                Viewbox chevron = VectorIcon("M9,5 L16,12 L9,19", Muted, 12);
                chevron.HorizontalAlignment = HorizontalAlignment.Right; chevron.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(chevron, 3); Grid.SetRowSpan(chevron, 2); content.Children.Add(chevron);
                Button row = new Button { Content = content, Tag = notice.Id, Style = (Style)Resources["Settings.NoticeRow"] };
                AutomationProperties.SetName(row, notice.Title); AutomationProperties.SetItemStatus(row, notice.Unread ? "未读" : "已读");
                AutomationProperties.SetAutomationId(row, "NoticeRow_" + notice.Id);
                row.Click += (_, _) => OpenNotice(notice);
                noticeRows[notice.Id] = row;
                // A 7-pixel gap below every card except the last.
                Border card = new Border { Child = row, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, i + 1 < settingsActivity.Notices.Count ? 7 : 0) };
                card.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
                card.SetResourceReference(Border.BackgroundProperty, notice.Unread ? "SettingsTheme.NoticeUnread" : "SettingsTheme.Group");
                list.Children.Add(card);
            }
            return list;
        }

        /// <summary>
        /// Opens a notice in place. The scroll offset is saved, the notice is marked read, and
        /// setting readingNotice before SelectPage makes the rebuild show the detail; focus goes to
        /// the focusable detail card.
        /// </summary>
        private void OpenNotice(SettingsActivity.Notice notice) {
            noticeListOffset = scroll.VerticalOffset;
            readingNotice = notice; settingsActivity.MarkRead(notice.Id); SelectPage("notify"); ((FrameworkElement)scroll.Content).Focus();
        }

        /// <summary>
        /// readingNotice is cleared before SelectPage so the list is rebuilt. Focus goes back to
        /// the notice's row if it still exists, otherwise to the nav button, and the saved offset
        /// is restored.
        /// </summary>
        private void ReturnToNotices() {
            SettingsActivity.Notice notice = readingNotice; readingNotice = null;
            SelectPage("notify");
            if (notice != null && noticeRows.TryGetValue(notice.Id, out Button row)) row.Focus(); else nav["notify"].Focus();
            scroll.ScrollToVerticalOffset(noticeListOffset);
        }

        /// <summary>
        /// Full detail with its line breaks kept, unlike the flattened list preview; the card is
        /// focusable so keyboard focus can land on it.
        /// </summary>
        private static FrameworkElement BuildNoticeDetail(SettingsActivity.Notice notice) {
            StackPanel content = new StackPanel();
            TextBlock title = Text(notice.Title); title.FontSize = 16; title.FontWeight = FontWeights.SemiBold; title.TextWrapping = TextWrapping.Wrap; content.Children.Add(title);
            TextBlock time = Text(notice.LocalTime.ToString("yyyy-MM-dd HH:mm"), Muted); time.FontSize = 11.5; time.Margin = new Thickness(0, 5, 0, 0); content.Children.Add(time);
            if (!string.IsNullOrWhiteSpace(notice.Detail)) {
                TextBlock body = Text(notice.Detail); body.TextWrapping = TextWrapping.Wrap; body.LineHeight = 22; body.Margin = new Thickness(0, 14, 0, 0);
                AutomationProperties.SetAutomationId(body, "NoticeDetail"); content.Children.Add(body);
            }
            Border card = new Border { Child = content, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), Focusable = true, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top };
            card.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Group");
            card.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            AutomationProperties.SetName(card, notice.Title); return card;
        }

        private FrameworkElement BuildChangelog() {
            // Building this page marks the update as seen, so the badge refresh at the end of
            // SelectPage clears the "new" mark.
            settingsActivity?.SeeUpdate();
            StackPanel content = new StackPanel();
            if (settingsActivity?.AvailableVersion is string availableVersion) {
                DockPanel headline = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                TextBlock openWebsite = InformationLink("查看官网更新", () => OpenInformationWebsite("changelog/"));
                DockPanel.SetDock(openWebsite, Dock.Right);
                headline.Children.Add(openWebsite);
                TextBlock title = Text("发现新版本 " + availableVersion, Accent);
                title.FontWeight = FontWeights.SemiBold; headline.Children.Add(title); content.Children.Add(headline);
            }
            foreach ((string version, string date, string[] items) in ReleaseNotes) {
                StackPanel release = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                DockPanel heading = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                TextBlock releaseDate = Text(date, Muted); releaseDate.FontSize = 10.5;
                DockPanel.SetDock(releaseDate, Dock.Right); heading.Children.Add(releaseDate);
                TextBlock releaseVersion = Text(version);
                releaseVersion.FontSize = 14; releaseVersion.FontWeight = FontWeights.SemiBold;
                // Docking the version left lets the current-version mark follow it, while the date
                // stays docked right.
                if (version == SettingsActivity.InstalledVersion) {
                    DockPanel.SetDock(releaseVersion, Dock.Left);
                    heading.Children.Add(releaseVersion);
                    TextBlock currentText = Text("当前版本", Accent); currentText.FontSize = 10;
                    Border currentMark = new Border { Child = currentText, CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(7, 0, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                    currentMark.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Selected");
                    heading.Children.Add(currentMark);
                } else heading.Children.Add(releaseVersion);
                release.Children.Add(heading);
                foreach (string item in items) {
                    TextBlock line = Text("•  " + item, Muted);
                    line.TextWrapping = TextWrapping.Wrap; line.FontSize = 11.5; line.Margin = new Thickness(0, 0, 0, 3); release.Children.Add(line);
                }
                Border section = new Border { Child = release, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 7) };
                section.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
                content.Children.Add(section);
            }
            Button more = Button("查看更多", () => OpenInformationWebsite("changelog/")); more.HorizontalAlignment = HorizontalAlignment.Left; content.Children.Add(more);
            return content;
        }

        /// <summary>
        /// Builds the about page: a name header, then rows for website, community group number and
        /// version. The update-state tag shows only after a version check, and the check button is
        /// disabled without a callback.
        /// </summary>
        private FrameworkElement BuildAbout() {
            StackPanel content = new StackPanel();
            TextBlock name = Text("小羊便签"); name.FontSize = 20; name.FontWeight = FontWeights.SemiBold;
            TextBlock tagline = Text("随手落笔的此刻，便是未来的浮木", Muted); tagline.FontSize = 12.5; tagline.TextWrapping = TextWrapping.Wrap; tagline.Margin = new Thickness(0, 3, 0, 0);
            StackPanel titleBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleBlock.Children.Add(name); titleBlock.Children.Add(tagline);
            Border logo = new Border { Width = 54, Height = 54, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0), Child = new TitleLogo { Width = 38, Height = 38 } };
            logo.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Selected");
            DockPanel.SetDock(logo, Dock.Left);
            DockPanel header = new DockPanel { Margin = new Thickness(0, 10, 0, 18) }; header.Children.Add(logo); header.Children.Add(titleBlock);
            TextBlock version = Text(SettingsActivity.InstalledVersion);
            StackPanel versionLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            versionLine.Children.Add(version);
            if (settingsActivity?.HasCheckedVersion == true) {
                TextBlock updateState = Text(settingsActivity.AvailableVersion == null ? "已是最新" : "有新版本", Accent); updateState.FontSize = 10.5;
                Border state = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Child = updateState };
                state.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Selected");
                versionLine.Children.Add(state);
            }
            Button versionAction = AboutAction("检查更新", "AboutCheckUpdates", "M20,4 V10 H14 M20,10 A8,8 0 1 0 19,17",
                () => checkForUpdates?.Invoke());
            versionAction.IsEnabled = checkForUpdates != null;
            Grid versionRow = AboutRow("版本", versionLine, versionAction);
            TextBlock website = Text(InformationWebsite.GetLeftPart(UriPartial.Authority));
            website.TextWrapping = TextWrapping.Wrap;
            website.HorizontalAlignment = HorizontalAlignment.Left;
            Button forum = AboutAction("打开", "AboutOpenWebsite", "M13,5 H19 V11 M19,5 L11,13 M11,7 H5 V19 H17 V13",
                () => OpenInformationWebsite(""));
            AutomationProperties.SetName(forum, "打开官网");
            // CommunityGroup.CreateEntry supplies the number text; the elements passed in are
            // handed to it as they are.
            TextBlock qqNumber = CommunityGroup.CreateEntry(this, website, header, versionRow);
            qqNumber.FontSize = 12.5;
            TextBlock qqConfirmation = Text("", Muted);
            qqConfirmation.FontSize = 10.5; qqConfirmation.TextWrapping = TextWrapping.Wrap; qqConfirmation.Visibility = Visibility.Collapsed;
            StackPanel qqPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            qqPanel.Children.Add(qqNumber); qqPanel.Children.Add(qqConfirmation);
            Button copyQQGroup = AboutAction("复制", "AboutCopyGroup", "M8,8 H20 V20 H8 Z M16,5 V4 H4 V16 H5", () => {
                // The clipboard can be held by another process, which Clipboard.SetText reports as
                // ExternalException; the note below then shows a retry message instead.
                try { Clipboard.SetText(CommunityGroup.Number); qqConfirmation.Text = "已复制群号"; }
                catch (ExternalException) { qqConfirmation.Text = "剪贴板正忙，请稍后重试。"; }
                qqConfirmation.Visibility = Visibility.Visible;
            });
            AutomationProperties.SetName(copyQQGroup, "复制群号");
            ContextMenu qqMenu = CardActionMenu.Create(qqNumber, "QQ群操作", false);
            qqMenu.Items.Add(CardActionMenu.Item("复制群号", VectorIcon("M8,8 H20 V20 H8 Z M16,5 V4 H4 V16 H5", Muted, 14),
                () => { try { Clipboard.SetText(CommunityGroup.Number); qqConfirmation.Text = "已复制群号"; }
                    catch (ExternalException) { qqConfirmation.Text = "剪贴板正忙，请稍后重试。"; }
                    qqConfirmation.Visibility = Visibility.Visible; }, null));
            qqNumber.ContextMenu = qqMenu;
            // Ctrl+C on the focused number copies it the same way as the button and context menu.
            qqNumber.PreviewKeyDown += (_, keyArgs) => { if (keyArgs.Key != Key.C || Keyboard.Modifiers != ModifierKeys.Control) return;
                keyArgs.Handled = true;
                try { Clipboard.SetText(CommunityGroup.Number); qqConfirmation.Text = "已复制群号"; }
                catch (ExternalException) { qqConfirmation.Text = "剪贴板正忙，请稍后重试。"; }
                qqConfirmation.Visibility = Visibility.Visible; };
            TextBlock credit = Text("小羊便签 · 倾听与共创，感谢朋友们的每一份建议", Muted);
            credit.FontSize = 10.5; credit.TextWrapping = TextWrapping.Wrap; credit.Margin = new Thickness(2, 13, 0, 0);
            content.Children.Add(header);
            content.Children.Add(Group(AboutRow("官网", website, forum), AboutRow("QQ群", qqPanel, copyQQGroup), versionRow));
            content.Children.Add(credit);
            return content;
        }

        /// <summary>
        /// Link-styled action button (icon plus accent text) reusing the notice row style, with a
        /// fixed automation id.
        /// </summary>
        private Button AboutAction(string label, string id, string path, Action action) {
            Viewbox icon = VectorIcon(path, null, 12, "SettingsTheme.Accent");
            icon.Margin = new Thickness(0, 0, 5, 0); icon.VerticalAlignment = VerticalAlignment.Center;
            TextBlock text = Text(label, Accent); text.FontSize = 11.5;
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal }; content.Children.Add(icon); content.Children.Add(text);
            Button button = new Button { Content = content, Style = (Style)Resources["Settings.NoticeRow"], HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(button, label); AutomationProperties.SetAutomationId(button, id);
            button.Click += (_, _) => action(); return button;
        }

        /// <summary>
        /// Row of label (58 wide), value and trailing action.
        /// </summary>
        private static Grid AboutRow(string label, FrameworkElement value, Button action) {
            Grid row = new Grid { MinHeight = 44, Margin = new Thickness(12, 0, 5, 0),
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(58) }, new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            row.Children.Add(Text(label, Muted)); value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(value, 1); row.Children.Add(value); Grid.SetColumn(action, 2); row.Children.Add(action);
            return row;
        }

        /// <summary>
        /// Wraps a Hyperlink in a TextBlock; the muted form is used for the less prominent clear
        /// action.
        /// </summary>
        private static TextBlock InformationLink(string caption, Action action, bool muted = false) {
            Hyperlink link = Link(caption, action);
            link.SetResourceReference(TextElement.ForegroundProperty, muted ? "SettingsTheme.Muted" : "SettingsTheme.Accent");
            return new TextBlock(link) { VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 };
        }

        /// <summary>
        /// The relative page resolves against the website root by standard URI rules, so
        /// "changelog/" lands under the root's path. A non-null result from OpenBrowser is shown as
        /// an error dialog.
        /// </summary>
        private void OpenInformationWebsite(string page) {
            string error = OpenBrowser(new Uri(InformationWebsite, page));
            if (error != null) DesktopDialog.Show("无法打开官网", error, this);
        }

        /// <summary>
        /// Same-day and previous-day times get a word prefix, other years a full date, and the rest
        /// month and day. Example: a notice from yesterday at 09:05 shows 昨天 09:05.
        /// </summary>
        private static string NoticeTime(DateTime time, DateTime today) {
            if (time.Date == today) return time.ToString("今天 HH:mm");
            if (time.Date == today.AddDays(-1)) return time.ToString("昨天 HH:mm");
            if (time.Year != today.Year) return time.ToString("yyyy-MM-dd HH:mm");
            return time.ToString("M月d日 HH:mm");
        }

        /// <summary>
        /// Assembles the window: merges the style dictionary first (every later
        /// Resources["Settings..."] lookup depends on it), then builds the sidebar, the right pane
        /// and the four editable pages.
        /// </summary>
        private void BuildLayout(CloudSync accountSync) {
            ((Border)Content).SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Surface");
            ((Border)Content).SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            CloseControl.SetResourceReference(ForegroundProperty, "SettingsTheme.Muted");
            CloseControl.ToolTip = SettingTip("关闭");
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(
                "/VelleTix.WpfPreview;component/Themes/SettingsStyles.xaml", UriKind.Relative) });
            Grid shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(164) });
            shell.ColumnDefinitions.Add(new ColumnDefinition());
            // The shell must stay child 0 of settingsSurface, because the modal prompt code
            // disables and re-enables that child by index.
            settingsSurface.Children.Add(shell);
            Body.Content = settingsSurface;
            Border sidebar = new Border { CornerRadius = new CornerRadius(0, 0, 0, 11), BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 7, 0, 7) };
            sidebar.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Sidebar");
            sidebar.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            StackPanel navigation = new StackPanel();
            // The account entry exists only when a sync object was supplied.
            if (accountSync != null) navigation.Children.Add(BuildAccount(accountSync));
            foreach (string page in EditablePages.Concat(new[] { "notify", "changelog", "about" })) navigation.Children.Add(BuildNav(page));
            ScrollViewer navScroll = Scroll(navigation);
            navScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            sidebar.Child = navScroll;
            shell.Children.Add(sidebar);
            DockPanel pane = new DockPanel();
            Grid.SetColumn(pane, 1);
            shell.Children.Add(pane);
            // In a DockPanel the footer is added first so it spans the bottom, header and divider
            // dock top, and the scroll viewer, added last, fills the rest.
            footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            pane.Children.Add(footer);
            DockPanel.SetDock(pageActions, Dock.Right);
            sectionHeader.Children.Add(pageActions);
            sectionTitle.Margin = new Thickness(0);
            sectionTitle.VerticalAlignment = VerticalAlignment.Center;
            sectionHeader.Children.Add(sectionTitle);
            DockPanel.SetDock(sectionHeader, Dock.Top);
            pane.Children.Add(sectionHeader);
            sectionDivider.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Line");
            DockPanel.SetDock(sectionDivider, Dock.Top);
            pane.Children.Add(sectionDivider);
            scroll = Scroll(null);
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            pane.Children.Add(scroll);
            // Building these pages creates the toggles, reminder boxes, size, colour and key
            // controls that the constructor's LoadDraft writes into.
            pages["general"] = BuildGeneral(); pages["format"] = BuildFormat(); pages["keys"] = BuildHotkeys(); pages["paths"] = BuildPaths();
        }

        /// <summary>
        /// Creates a sidebar button with icon, name and a right-docked badge whose TextBlock is
        /// registered for UpdateBadge; the extra gap after "paths" separates the editable pages
        /// from the information pages.
        /// </summary>
        private FrameworkElement BuildNav(string page) {
            DockPanel content = new DockPanel();
            TextBlock marker = Text(brush: Accent); marker.FontSize = 10.5; marker.FontWeight = FontWeights.SemiBold; marker.HorizontalAlignment = HorizontalAlignment.Center;
            Border badge = new Border { CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center, Child = marker };
            DockPanel.SetDock(badge, Dock.Right); content.Children.Add(badge);
            Viewbox icon = VectorIcon(PageIcons[page], null, 16, "SettingsTheme.Muted");
            icon.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(icon, Dock.Left); content.Children.Add(icon);
            content.Children.Add(Text(PageNames[page]));
            badges.Add(page, marker);
            RadioButton button = NavButton(page, content);
            button.Margin = new Thickness(8, 0, 8, page == "paths" ? 6 : 0);
            return button;
        }

        /// <summary>
        /// All nav buttons share one radio group. Checked opens the page only after construction
        /// and only when it is not already active, which stops SelectPage's own IsChecked write
        /// from looping.
        /// </summary>
        private RadioButton NavButton(string page, FrameworkElement content) {
            RadioButton button = new RadioButton { Style = (Style)Resources["Settings.Nav"], GroupName = "SettingsPages", Content = content };
            AutomationProperties.SetName(button, PageNames[page]); button.Checked += (_, _) => { if (saved != null && activePage != page) SelectPage(page); }; nav.Add(page, button); return button;
        }

        /// <summary>
        /// Shows a page: ends key capture and closes the reset popup when the page changes,
        /// rebuilds header actions, title, divider, margins and footer, sets the content, then
        /// refreshes draft status and badges.
        /// </summary>
        private void SelectPage(string page) {
            if (activePage != page) { EndCapture(); if (resetPrompt?.IsOpen == true) resetPrompt.IsOpen = false; }
            activePage = page; nav[page].IsChecked = true;
            pageActions.Child = BuildInformationActions(page);
            bool hasActions = pageActions.Child != null;
            pageActions.Visibility = hasActions ? Visibility.Visible : Visibility.Collapsed;
            // The format and keys pages have no title, so their header is hidden unless actions
            // exist.
            sectionTitle.Text = page switch {
                "account" => "账号与同步",
                "general" => "应用行为",
                "paths" => "本地目录",
                "notify" => "通知",
                "changelog" => "版本迭代",
                "about" => "关于",
                _ => ""
            };
            bool showSectionTitle = sectionTitle.Text.Length > 0 || hasActions;
            sectionHeader.Visibility = showSectionTitle ? Visibility.Visible : Visibility.Collapsed;
            sectionDivider.Visibility = page == "changelog" || page == "notify" ? Visibility.Visible : Visibility.Collapsed;
            bool accountPage = page == "account";
            // Only the account page is centred vertically and has no bottom margin.
            scroll.VerticalContentAlignment = accountPage ? VerticalAlignment.Center : VerticalAlignment.Top;
            scroll.Margin = new Thickness(PageInset, showSectionTitle ? 0 : PageTopInset, PageInset, accountPage ? 0 : 7);
            AutomationProperties.SetName(scroll, PageNames[page]);
            footer.Visibility = Fields.ContainsKey(page) ? Visibility.Visible : Visibility.Collapsed;
            // Cached pages are reused; information pages are built fresh each time, which is how
            // they pick up activity changes.
            scroll.Content = pages.TryGetValue(page, out FrameworkElement content) ? content : BuildInformationPage(page);
            scroll.ScrollToTop(); RefreshDraft(); RefreshInformationBadges();
        }

        /// <summary>
        /// If an information page is showing, it is rebuilt by reselecting it; otherwise only the
        /// sidebar badges change.
        /// </summary>
        private void RefreshInformation() {
            if (activePage == "notify" || activePage == "changelog" || activePage == "about") SelectPage(activePage);
            else RefreshInformationBadges();
        }

        private void RefreshInformationBadges() {
            UpdateBadge("notify", InformationBadge("notify"));
            UpdateBadge("changelog", InformationBadge("changelog"));
        }

        /// <summary>
        /// Sets a nav badge and its help text. Digit-only labels become a tinted count pill,
        /// validation counts use the danger colour, and other labels such as "新" use the accent
        /// colour.
        /// </summary>
        private void UpdateBadge(string page, string label, bool isError = false) {
            TextBlock tag = badges[page];
            tag.Text = label ?? "";
            Border badge = (Border)tag.Parent;
            bool count = !string.IsNullOrEmpty(label) && label.All(char.IsDigit);
            badge.MinWidth = count ? 16 : 0; badge.Padding = count ? new Thickness(4, 0, 4, 0) : new Thickness(0);
            if (count) badge.SetResourceReference(Border.BackgroundProperty, "CardTheme.DangerTint");
            else badge.ClearValue(Border.BackgroundProperty);
            tag.SetResourceReference(TextBlock.ForegroundProperty, count || isError ? "CardTheme.Danger" : "SettingsTheme.Accent");
            AutomationProperties.SetHelpText(nav[page], isError ? label + " 项需要处理" : label ?? "");
        }

        /// <summary>
        /// Footer with save and reset on the right and the undo link plus status text filling the
        /// left.
        /// </summary>
        private Border BuildFooter() {
            DockPanel footer = new DockPanel();
            resetButton = Button("恢复默认", ShowResetPrompt);
            // The primary colours are swapped for input colours while save is disabled, and back
            // again when it becomes enabled.
            saveButton = Button("保存", () => SaveSettings(), true); saveButton.IsEnabledChanged += (_, _) => {
                bool ready = saveButton.IsEnabled;
                saveButton.SetResourceReference(BackgroundProperty, ready ? "SettingsTheme.Accent" : "SettingsTheme.Input");
                saveButton.SetResourceReference(BorderBrushProperty, ready ? "SettingsTheme.Accent" : "SettingsTheme.Line");
                saveButton.SetResourceReference(ForegroundProperty, ready ? "CardTheme.PrimaryInk" : "SettingsTheme.Muted");
            };
            // Save is docked right first, so it sits rightmost with reset to its left.
            foreach (Button button in new[] { saveButton, resetButton}) { button.MinWidth = 80; button.Height = 28; button.Margin = new Thickness(8, 0, 0, 0); DockPanel.SetDock(button, Dock.Right); footer.Children.Add(button); }
            DockPanel summary = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            undoButton = Button("撤销", UndoDefaults); undoButton.Background = Brushes.Transparent; undoButton.BorderBrush = Brushes.Transparent; undoButton.SetResourceReference(ForegroundProperty, "SettingsTheme.Accent"); DockPanel.SetDock(undoButton, Dock.Right); summary.Children.Add(undoButton);
            status.TextWrapping = TextWrapping.Wrap; status.FontSize = 11; summary.Children.Add(status);
            footer.Children.Add(summary);
            Border border = new Border { Height = 46, Padding = new Thickness(16, 0, 16, 0), BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
            border.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line"); border.CornerRadius = new CornerRadius(0, 0, 11, 0);
            return border;
        }

        /// <summary>
        /// Builds the general page: each toggle's label is moved into a grid with its description
        /// right-aligned and trimmed, and the two reminder-kind boxes follow.
        /// </summary>
        private FrameworkElement BuildGeneral() {
            for (int i = 0; i < toggles.Length; i++) {
                CheckBox toggle = GeneralCheckBox(ToggleLabels[i]);
                TextBlock description = Text(ToggleDescriptions[i], Muted);
                description.FontSize = 11.5; description.HorizontalAlignment = HorizontalAlignment.Right;
                description.Margin = new Thickness(10, 0, 0, 0); description.TextAlignment = TextAlignment.Right;
                description.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid line = new Grid { ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
                FrameworkElement itemContent = (FrameworkElement)toggle.Content;
                toggle.Content = line;
                line.Children.Add(itemContent);
                Grid.SetColumn(description, 1); line.Children.Add(description);
                AutomationProperties.SetHelpText(toggle, description.Text);
                // Kept so RefreshDraft can swap this description according to the saved privacy
                // setting.
                if (i == PrivacyToggleIndex) privacyHint = description;
                toggles[i] = toggle;
            }
            reminderPopup = GeneralCheckBox("弹窗");
            reminder = GeneralCheckBox("铃声");
            TextBlock reminderTitle = FormatHeading("待办提醒");
            reminderTitle.Margin = new Thickness(0, 14, 0, 6);
            StackPanel reminderOptions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 12, 0) };
            AutomationProperties.SetLabeledBy(reminderOptions, reminderTitle);
            foreach (CheckBox item in new[] { reminderPopup, reminder }) {
                item.MinHeight = 42; item.Padding = new Thickness(0, 3, 4, 3);
                item.ToolTip = SettingTip("至少选择一种提醒");
                AutomationProperties.SetHelpText(item, "待办提醒，至少选择一种");
                // The tooltip also shows on disabled boxes, so the "choose at least one" hint
                // explains why a box cannot be unchecked.
                ToolTipService.SetShowOnDisabled(item, true); reminderOptions.Children.Add(item);
            }
            reminder.Margin = new Thickness(16, 0, 0, 0);
            StackPanel panel = new StackPanel();
            panel.Children.Add(Group(toggles.Select(toggle => Wrap(toggle)).ToArray()));
            panel.Children.Add(reminderTitle);
            panel.Children.Add(Group(Wrap(reminderOptions)));
            return panel;
        }

        /// <summary>
        /// Group only takes Grid rows, so other elements are wrapped in a one-child grid.
        /// </summary>
        internal static Grid Wrap(FrameworkElement content) { return new Grid { Children = { content } }; }

        /// <summary>
        /// Each reminder box is enabled only while the other is checked, so the last checked one
        /// cannot be turned off. Example: popup on and sound off leaves the popup box disabled.
        /// </summary>
        private void RefreshReminderChoices() {
            reminder.IsEnabled = reminderPopup.IsChecked == true;
            reminderPopup.IsEnabled = reminder.IsChecked == true;
        }

        /// <summary>
        /// Checkbox whose check and uncheck both report a draft edit.
        /// </summary>
        private CheckBox GeneralCheckBox(string name) {
            CheckBox option = new CheckBox { Content = SettingLabel(name), Style = (Style)Resources["Settings.CheckBox"] };
            AutomationProperties.SetName(option, name); option.Checked += (_, _) => DraftChanged(); option.Unchecked += (_, _) => DraftChanged();
            return option;
        }

        /// <summary>
        /// Builds the format page: preview on top, then size, body colour, list style and emphasis
        /// colour rows; every choice control routes to FormatChoiceChanged.
        /// </summary>
        private FrameworkElement BuildFormat() {
            // Middle preset uses the config default, so a fresh setup shows it selected.
            fontSizes = FormatChoices("字号", "Settings.Segment", ("12", "小"), (InitConfig.DefaultEditorFontSizeValue, "中"), ("18", "大"));
            listStyle = FormatChoices("项目符号", "Settings.FormatRadio", ("bullet", "圆点"), ("number", "编号"), ("checklist", "勾选清单"));
            AutomationProperties.SetName(bodyColors, "文字颜色");
            foreach ((string value, string name) in BodyInkChoices) bodyColors.Children.Add(InkSwatch(value, name, DesktopCardTheme.BodyInk(value)));
            colorStrip = new StackPanel { Orientation = Orientation.Horizontal };
            AutomationProperties.SetName(colorStrip, "标注颜色");
            foreach ((string value, string name) in MarkInkChoices) { RadioButton swatch = InkSwatch(value, name, DesktopCardTheme.EditorInk(value)); colorOptions.Add(swatch); colorStrip.Children.Add(swatch); }
            StackPanel panel = new StackPanel();
            TextBlock previewTitle = FormatHeading("预览"); previewTitle.Margin = new Thickness(0, 0, 0, 6);
            Border preview = BuildStylePreview(); AutomationProperties.SetLabeledBy(preview, previewTitle);
            panel.Children.Add(previewTitle); panel.Children.Add(preview);
            TextBlock styleTitle = FormatHeading("文字与标注"); styleTitle.Margin = new Thickness(0, 14, 0, 6);
            Border styles = Group(FormatRow("字号", BuildFontSizeControl()), FormatRow("文字颜色", bodyColors), FormatRow("项目符号", listStyle), FormatRow("标注颜色", colorStrip));
            AutomationProperties.SetLabeledBy(styles, styleTitle);
            panel.Children.Add(styleTitle); panel.Children.Add(styles);
            return panel;
        }

        /// <summary>
        /// Label column 70 wide, with the control left-aligned in the remaining space.
        /// </summary>
        private static Grid FormatRow(string label, FrameworkElement control) {
            Grid row = new Grid { MinHeight = 39, Margin = new Thickness(12, 0, 12, 0),
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(70) }, new ColumnDefinition() } };
            row.Children.Add(Text(label));
            Grid.SetColumn(control, 1); control.HorizontalAlignment = HorizontalAlignment.Left;
            control.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(control);
            return row;
        }

        private static Border ChoiceTray(FrameworkElement choices) {
            Border tray = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(2), Child = choices };
            tray.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Input");
            return tray;
        }

        private static TextBlock FormatHeading(string title) { TextBlock heading = Text(title); heading.FontWeight = FontWeights.SemiBold; heading.FontSize = 13; heading.Margin = new Thickness(0, 0, 0, 8); return heading; }

        /// <summary>
        /// One-row grid of radio options tagged with their config values; "number" gets a longer
        /// tooltip and automation name than its button text.
        /// </summary>
        private UniformGrid FormatChoices(string name, string styleKey, params (string Value, string Label)[] choices) {
            UniformGrid grid = new UniformGrid { Rows = 1, Columns = choices.Length }; AutomationProperties.SetName(grid, name);
            foreach ((string value, string label) in choices) {
                string text = value == "number" ? "自动编号" : label;
                RadioButton option = new RadioButton { Style = (Style)Resources[styleKey], Content = label, Tag = value, ToolTip = SettingTip(text) };
                AutomationProperties.SetName(option, text);
                option.Checked += FormatChoiceChanged; grid.Children.Add(option);
            }
            return grid;
        }

        /// <summary>
        /// Builds the hotkey page in two groups; the Shortcut local function, declared after the
        /// return, creates each key button and registers it in keyButtons.
        /// </summary>
        private FrameworkElement BuildHotkeys() {
            StackPanel panel = new StackPanel();
            DockPanel title = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            TextBlock name = FormatHeading("常用"); name.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(name, Dock.Left); title.Children.Add(name);
            TextBlock caption = Text("点击键位修改，Delete 停用，Esc 取消", Muted);
            caption.FontSize = 11.5; caption.HorizontalAlignment = HorizontalAlignment.Right;
            caption.VerticalAlignment = VerticalAlignment.Center; caption.TextWrapping = TextWrapping.Wrap;
            title.Children.Add(caption); panel.Children.Add(title);
            panel.Children.Add(Group(Shortcut(0), Shortcut(2)));
            TextBlock image = FormatHeading("贴图"); image.Margin = new Thickness(0, 12, 0, 6); panel.Children.Add(image);
            panel.Children.Add(Group(Shortcut(1), Shortcut(3), Shortcut(4)));
            return panel;
            Grid Shortcut(int index) {
                // Clicking a key button starts recording for that index; HandleKey then stores the
                // next key pressed.
                Button button = Button("", () => BeginCapture(index)); button.Height = 33; button.MinWidth = 90; button.Padding = new Thickness(4, 0, 4, 0);
                button.Background = Brushes.Transparent; button.BorderBrush = Brushes.Transparent;
                button.Template = (ControlTemplate)Resources["Settings.KeyButtonContent"];
                button.FocusVisualStyle = (Style)Resources["Settings.KeyFocus"];
                AutomationProperties.SetName(button, HotkeyNames[index]); AutomationProperties.SetHelpText(button, "按新键修改，Delete 停用，Esc 取消。");
                keyButtons[index] = button; return SettingRow(SettingLabel(HotkeyNames[index], HotkeyKeys[index]), button, 38);
            }
        }

        /// <summary>
        /// Rebuilds every keycap's content from keyValues and capture state: a fixed Ctrl cap, then
        /// the key, "请按键" while recording, or a muted "未设置" when off.
        /// </summary>
        private void UpdateKeycaps() {
            for (int index = 0; index < keyButtons.Length; index++) {
                Button button = keyButtons[index]; if (button == null) continue;
                bool recording = capture == index, enabled = !string.IsNullOrEmpty(keyValues[index]) && keyValues[index] != "None";
                string label = recording ? "请按键" : enabled ? KeyLabel(keyValues[index]) : "未设置";
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(Keycap("Ctrl", minWidth: 30));
                TextBlock plus = Text("+", Muted); plus.Margin = new Thickness(4, 0, 4, 0); content.Children.Add(plus);
                Border value = Keycap(label, recording, 52);
                if (!recording && !enabled) ((TextBlock)value.Child).SetResourceReference(TextBlock.ForegroundProperty, "SettingsTheme.Muted");
                content.Children.Add(value);
                button.Content = content; AutomationProperties.SetItemStatus(button, recording ? "等待输入" : enabled ? "Ctrl + " + label : "已停用");
            }
        }

        /// <summary>
        /// Shows arrow names as arrows and the digit names "D0"–"D9" as the bare digit. Example:
        /// "D7" becomes "7"; other names pass through.
        /// </summary>
        private static string KeyLabel(string key) => key switch { "Left" => "←", "Right" => "→", "Up" => "↑", "Down" => "↓", _ => key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) ? key.Substring(1) : key };

        /// <summary>
        /// Keycap box; the listening variant uses the recording colours and a heavier weight.
        /// </summary>
        private static Border Keycap(string value, bool listening = false, double minWidth = 30) {
            TextBlock text = Text(value); text.FontSize = 12; text.HorizontalAlignment = HorizontalAlignment.Center;
            if (listening) text.FontWeight = FontWeights.Medium;
            Border key = new Border { MinWidth = minWidth, Height = 24, Padding = new Thickness(6, 0, 6, 0), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Child = text };
            key.SetResourceReference(Border.BackgroundProperty, listening ? "SettingsTheme.KeycapRecording" : "SettingsTheme.Popup");
            key.SetResourceReference(Border.BorderBrushProperty, listening ? "SettingsTheme.KeycapRecordingEdge" : "SettingsTheme.Line");
            return key;
        }

        /// <summary>
        /// Stacks rows into a rounded card with a 1-pixel rule between rows, indented 12 from the
        /// left.
        /// </summary>
        private static Border Group(params Grid[] rows) {
            StackPanel panel = new StackPanel();
            foreach (Grid row in rows) {
                if (panel.Children.Count > 0) { Border rule = new Border { Height = 1, Margin = new Thickness(12, 0, 0, 0) }; rule.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Line"); panel.Children.Add(rule); }
                panel.Children.Add(row);
            }
            Border border = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = panel, VerticalAlignment = VerticalAlignment.Top };
            border.SetResourceReference(Border.BackgroundProperty, "SettingsTheme.Group"); border.SetResourceReference(Border.BorderBrushProperty, "SettingsTheme.Line");
            return border;
        }

        /// <summary>
        /// Muted and Accent are swapped for dynamic settings-theme references so the text follows
        /// theme changes; other brushes are kept as given.
        /// </summary>
        private static TextBlock Text(string value = "", Brush brush = null) { TextBlock text = FeatureWindow.Text(value, brush); if (brush == Muted) text.SetResourceReference(TextBlock.ForegroundProperty, "SettingsTheme.Muted"); if (brush == Accent) text.SetResourceReference(TextBlock.ForegroundProperty, "SettingsTheme.Accent"); return text; }
        /// <summary>
        /// Base button with settings-theme colours: accent for primary, input colours otherwise.
        /// </summary>
        private static Button Button(string label, Action click, bool primary = false) { Button button = FeatureWindow.Button(label, click, primary); button.SetResourceReference(BackgroundProperty, primary ? "SettingsTheme.Accent" : "SettingsTheme.Input"); button.SetResourceReference(BorderBrushProperty, primary ? "SettingsTheme.Accent" : "SettingsTheme.Line"); return button; }
        /// <summary>
        /// Themed tooltip shared by all settings controls.
        /// </summary>
        internal static RoundedToolTip SettingTip(object content = null) {
            RoundedToolTip tip = new RoundedToolTip { Content = content }; DesktopCardTheme.UseOn(tip);
            tip.SetResourceReference(BackgroundProperty, "SettingsTheme.Popup"); tip.SetResourceReference(BorderBrushProperty, "SettingsTheme.Line");
            tip.SetResourceReference(ForegroundProperty, "CardTheme.Ink"); return tip;
        }
        /// <summary>
        /// Title plus, when errorKey is given, an error line registered in fieldNotes under that
        /// key; registering the same key twice would throw from Dictionary.Add.
        /// </summary>
        private StackPanel SettingLabel(string title, string errorKey = null) {
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            panel.Children.Add(Text(title));
            if (errorKey != null) { TextBlock error = Text(brush: Warning); error.FontSize = 10.5; error.TextWrapping = TextWrapping.Wrap; fieldNotes.Add(errorKey, error); panel.Children.Add(error); }
            return panel;
        }
        /// <summary>
        /// Label fills column 0 and the control sits in an auto-sized right column.
        /// </summary>
        private static Grid SettingRow(FrameworkElement label, FrameworkElement control, double height = 38) {
            Grid row = new Grid { MinHeight = height, Margin = new Thickness(12, 0, 12, 0), ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            control.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(control, 1); row.Children.Add(control); row.Children.Add(label); return row;
        }
        /// <summary>
        /// Tag of the checked option, or the fallback when none is checked yet.
        /// </summary>
        private static string ChoiceValue(UniformGrid choice, string fallback) { return choice.Children.OfType<RadioButton>().FirstOrDefault(option => option.IsChecked == true)?.Tag as string ?? (fallback); }
        /// <summary>
        /// Checks the option whose Tag equals value, or the first option when none match.
        /// </summary>
        private static void PickChoice(UniformGrid choice, string value) { IEnumerable<RadioButton> options = choice.Children.OfType<RadioButton>(); (options.FirstOrDefault(option => object.Equals(option.Tag, value)) ?? options.First()).IsChecked = true; }
    }
}
