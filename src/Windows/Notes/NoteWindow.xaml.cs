using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Drawing = System.Drawing;
using IO = System.IO;
using VelleTix.Windows.Capture;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Runtime;
using VelleTix.Windows.Todos;
using VelleTix.utils;
using Microsoft.Win32;

namespace VelleTix.Windows.Notes {
/// <summary>The editable body of a desktop note.</summary>
internal partial class NoteWindow : Window, ICloudNote {
    /// <summary>
    /// Each tuple becomes one row of the body menu and of every image menu, in this order.
    /// CreateEditorMenu and RefreshEditorMenu look up menu items by the same index into this array.
    /// </summary>
    static readonly (string Header, string Gesture, RoutedCommand Command)[] EditorMenuActions = {
        ("复制", "Ctrl+C", ApplicationCommands.Copy),
        ("粘贴", "Ctrl+V", ApplicationCommands.Paste),
        ("剪切", "Ctrl+X", ApplicationCommands.Cut),
        ("删除", "Delete", EditingCommands.Delete),
    };
    /// <summary>
    /// Compared case-insensitively, so "photo.PNG" matches. Only file-drop paths with one of these
    /// extensions are treated as image files.
    /// </summary>
    static readonly HashSet<string> ImageFileExtensions = new(StringComparer.OrdinalIgnoreCase) {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp",
    };
    /// <summary>
    /// Holds one context menu per image without keeping the image alive. GetValue builds a menu
    /// bound to that image the first time it is asked for.
    /// </summary>
    readonly ConditionalWeakTable<Image, ContextMenu> imageMenus = new();
    /// <summary>
    /// The image that currently shows resize handles, or null when none does.
    /// </summary>
    Image selectedImage;
    NoteImageAdorner imageResize;
    /// <summary>
    /// Holds the element that captured the mouse during a title-bar drag. It is non-null exactly
    /// while a drag is active, which is what IsMovingNote reports.
    /// </summary>
    UIElement dragSurface;
    IntPtr dragHandle;
    /// <summary>
    /// Screen cursor position when the drag started.
    /// </summary>
    Drawing.Point dragStart;
    /// <summary>
    /// Window top-left at the start of the drag. dragPosition below holds the last position that
    /// CaptureScreen.Move actually applied.
    /// </summary>
    Drawing.Point dragOrigin;
    Drawing.Point dragPosition;
    /// <summary>
    /// Null in standalone mode, where the workspace buttons stay disabled and Open and Save fall
    /// back to file dialogs.
    /// </summary>
    NoteWorkspace workspace;
    DispatcherTimer autoSave;
    NoteEdgeTab edgeTab;
    string path;
    /// <summary>
    /// Set by MarkEdited and cleared after a successful save or a document load. The autosave tick
    /// writes only while this is true.
    /// </summary>
    bool dirty;
    /// <summary>
    /// True only while LoadSavedDocument swaps the document in, so the resulting TextChanged does
    /// not mark the note edited.
    /// </summary>
    bool replacingDocument;
    bool discarding;
    /// <summary>
    /// True from the start of an IME composition until its final text input. Saving and custom
    /// wheel scrolling both wait while it is set.
    /// </summary>
    bool composing;
    int themeId;
    /// <summary>
    /// Once true, UpdateDefaultTheme stops making this note follow the workspace default theme.
    /// </summary>
    bool independentTheme;
    /// <summary>
    /// The earliest UTC time at which the autosave tick may write. Edits, IME commits, scrolling
    /// and failed saves all push it later.
    /// </summary>
    DateTime saveAfterUtc;
    /// <summary>
    /// The saved label stays visible until this time, and then the tick clears it.
    /// </summary>
    DateTime savedStatusUntilUtc;
    /// <summary>
    /// Marks the start of the current idle stretch used to hide the chrome. It is null while the
    /// window is engaged.
    /// </summary>
    DateTime? inactiveSinceUtc;
    /// <summary>
    /// Hover delay before the tools popup opens, paired with the grace delay below before a
    /// hover-opened popup closes.
    /// </summary>
    readonly DispatcherTimer toolsHover = new() { Interval = TimeSpan.FromMilliseconds(180) };
    readonly DispatcherTimer toolsLeave = new() { Interval = TimeSpan.FromMilliseconds(240) };
    NoteToolsPopup toolsPopup;
    bool toolsOpenedByClick;

    /// <summary>
    /// Standalone setup. Toolbar tooltips use the first theme until Connect or a load applies the
    /// real one.
    /// </summary>
    public NoteWindow() {
        InitializeComponent();
        ApplyToolbarToolTips(NoteTheme.All[0]);
        // The body menu, built with no image, so its commands act on the text selection.
        Editor.ContextMenu = CreateEditorMenu();
        new NoteWindowChrome(this);
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenSample));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCopy));
        // Any selection change removes the resize adorner, so the adorner never outlives the image
        // selection it belongs to.
        Editor.SelectionChanged += (_, _) => {
            DismissImageResize();
            RefreshFormattingSelection();
        };
        Editor.TextChanged += (_, _) => RefreshFormattingSelection();
        // Registered with handledEventsToo so the bold button refreshes even after the editor has
        // already handled Ctrl+B itself.
        Editor.AddHandler(CommandManager.ExecutedEvent, new ExecutedRoutedEventHandler((_, args) => {
            if (ReferenceEquals(args.Command, EditingCommands.ToggleBold))
                RefreshFormattingSelection();
        }), true);
        // The caret is focused once the window is loaded, so typing can start at once.
        Loaded += (_, _) => Editor.Focus();
    }

    void CloseClick(object sender, RoutedEventArgs e) {
        Close();
    }

    void NewNoteClick(object sender, RoutedEventArgs e) {
        // A connected note lets the workspace create and register the new note. A standalone note
        // just opens another bare window.
        if (workspace != null) { workspace.New(null); return; }
        new NoteWindow().Show();
    }

    void TogglePinClick(object sender, RoutedEventArgs e) {
        Topmost = !Topmost;
        // The pin is toggled in memory in every case. It is stored only for a note that already
        // has a file, and not in incognito mode.
        if (workspace == null || path == null || Storage.Incognito) return;
        try {
            workspace.Repository.SaveMetadata(path, NotePlacement.Capture(this, themeId));
            Storage.NotifyNotesChanged();
        } catch (IO.IOException error) {
            // A failed write leaves the window pinned or unpinned as toggled and reports the
            // problem on the status line.
            Program.LogError(error);
            SaveStatus.Text = "置顶状态未保存";
        }
    }

    void ToggleStrikeClick(object sender, RoutedEventArgs e) {
        // Focus goes back to the editor afterwards so typing continues where the selection was.
        NoteFormatting.ToggleStrikethrough(Editor);
        Editor.Focus();
        RefreshFormattingSelection();
    }

    void ToggleBoldClick(object sender, RoutedEventArgs e) {
        Editor.Focus();
        var command = EditingCommands.ToggleBold;
        // CanExecute is checked first, so the command is skipped when the editor refuses it, and
        // the button state is still refreshed.
        if (command.CanExecute(null, Editor))
            command.Execute(null, Editor);
        RefreshFormattingSelection();
    }

    void ToggleBulletsClick(object sender, RoutedEventArgs e) {
        Editor.Focus();
        EditingCommands.ToggleBullets.Execute(null, Editor);
        RefreshFormattingSelection();
    }

    void RefreshFormattingSelection() {
        // The bullet button is checked only when the caret paragraph sits in a ListItem of a List
        // whose marker is a bullet style from Disc to Box. A numbered list leaves it unchecked.
        var bullet =
            Editor.CaretPosition.Paragraph?.Parent as ListItem is { } item
            && item.Parent as List is { } list
            && list.MarkerStyle is >= TextMarkerStyle.Disc and <= TextMarkerStyle.Box;
        BulletButton.IsChecked = bullet;
        // A selection with mixed weights returns a non-FontWeight value here, so the bold button
        // shows unchecked.
        BoldButton.IsChecked = Editor.Selection.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight weight
                               && weight == FontWeights.Bold;
        StrikeButton.IsChecked = NoteFormatting.IsStrikethrough(Editor.Selection);
    }

    /// <summary>
    /// Handles ApplicationCommands.Open. With a workspace it shows the note catalog instead of a
    /// file dialog.
    /// </summary>
    void OpenSample(object sender, ExecutedRoutedEventArgs e) {
        if (workspace != null) {
            ApplyCardTheme();
            workspace.ShowCatalog();
            return;
        }
        var picker = new OpenFileDialog {
            Title = "打开测试便签",
            Filter = "RTF 便签 (*.rtf)|*.rtf",
            CheckFileExists = true,
        };
        if (picker.ShowDialog(this) != true) return;
        try {
            using IO.FileStream stream = IO.File.OpenRead(picker.FileName);
            var document = NoteDocumentRtf.Read(stream);
            // The editor's page padding is kept, because a document read from a file would
            // otherwise bring its own.
            document.PagePadding = Editor.Document.PagePadding;
            Editor.Document = document;
            Editor.Focus();
        } catch (Exception error) when (IsFileError(error)) {
            MessageBox.Show(this, "无法打开这份便签。请检查文件是否为有效的 RTF。",
                "打开测试便签", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Handles ApplicationCommands.Save. A connected note saves to its repository, and a standalone
    /// one writes an RTF copy to a new file.
    /// </summary>
    void SaveCopy(object sender, ExecutedRoutedEventArgs e) {
        if (workspace != null) {
            SaveCurrentNoteSafe();
            return;
        }
        var picker = new SaveFileDialog {
            Title = "保存测试副本",
            Filter = "RTF 便签 (*.rtf)|*.rtf",
            DefaultExt = ".rtf",
            FileName = "便签副本.rtf",
            InitialDirectory = IO.Path.GetTempPath(),
            // A copy must never overwrite the user's original note.
            OverwritePrompt = false,
        };
        if (picker.ShowDialog(this) != true) return;
        try {
            // The document is serialized to memory first, so a serialization failure never creates
            // or truncates the chosen file.
            using var serialized = new IO.MemoryStream();
            NoteDocumentRtf.Write(Editor.Document, serialized);
            serialized.Position = 0;
            using IO.FileStream destination = new(
                picker.FileName, IO.FileMode.CreateNew, IO.FileAccess.Write);
            // FileMode.CreateNew throws an IOException when the file already exists. The catch
            // reports that, and the existing file is left as it was.
            serialized.CopyTo(destination);
        } catch (Exception error) when (IsFileError(error)) {
            MessageBox.Show(this, "请另选可写入的位置或文件名。原文件会保留。",
                "无法保存测试副本", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// These exception types count as expected results of reading or writing a user-chosen file.
    /// All other types are not caught by the two dialog handlers.
    /// </summary>
    static bool IsFileError(Exception error) =>
        error is IO.IOException or UnauthorizedAccessException
            or ArgumentException or FormatException;

    void CaptureClick(object sender, RoutedEventArgs e) {
        if (workspace == null) return;
        ApplyCardTheme();
        workspace.Capture();
    }

    /// <summary>
    /// The network call runs on a thread-pool thread. After the await, the code continues on the UI
    /// thread, so the editor is touched only there.
    /// </summary>
    async void TranslateClick(object sender, RoutedEventArgs e) {
        string source = Editor.Selection.Text;
        // At least one letter is required, so a selection of only digits, punctuation or spaces is
        // never sent.
        if (string.IsNullOrWhiteSpace(source) || !source.Any(char.IsLetter)) {
            SaveStatus.Text = "请选中文字";
            return;
        }
        // Chinese text is translated to English; everything else to Chinese.
        bool chinese = source.Any(c => c is >= '\u3400' and <= '\u9fff');
        // The end of the selection is remembered. The translation is inserted there only if the
        // same selection still exists when the result arrives. For example, "hello" contains no
        // character in U+3400..U+9FFF, so it is sent with target "zh".
        var end = Editor.Selection.End;
        TranslateButton.IsEnabled = false;
        SaveStatus.Text = "翻译中";
        try {
            string translation = await Task.Run(() => new Translator().Translate(
                source, "auto", chinese ? "en" : "zh"));
            // If the window was closed while waiting, the result is dropped.
            if (!IsLoaded) return;
            if (string.IsNullOrWhiteSpace(translation)) {
                SaveStatus.Text = "翻译失败";
            } else if (Editor.Selection.Text != source || end.CompareTo(Editor.Selection.End) != 0) {
                SaveStatus.Text = "选区已变化";
            } else {
                InsertTranslation(end, translation);
            }
        } catch (Exception error) {
            Program.LogError(error);
            SaveStatus.Text = "翻译失败";
        } finally {
            TranslateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Appends each translated line after its own line break at the old selection end, and leaves
    /// the caret after the last line. BeginChange and EndChange group all of it into one undo step.
    /// </summary>
    void InsertTranslation(TextPointer end, string translation) {
        var status = end.GetInsertionPosition(LogicalDirection.Backward);
        // CRLF and lone CR become LF, and Trim removes outer blank lines. For example,
        // "a\r\n\r\nb" gives three entries: "a", an empty one and "b". The empty entry adds only a
        // line break.
        string[] lines = translation.Trim().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        Editor.BeginChange();
        try {
            foreach (string line in lines) {
                // Every line begins with a fresh line break, so the first translated line starts
                // below the selected text.
                status = status.InsertLineBreak().GetPositionAtOffset(0, LogicalDirection.Forward);
                if (line.Length != 0) status.InsertTextInRun(line);
            }
            Editor.Selection.Select(status, status);
        } finally {
            Editor.EndChange();
        }
    }

    void TodoClick(object sender, RoutedEventArgs e) {
        if (workspace == null) return;
        ApplyCardTheme();
        string content = GetTodoSelection();
        if (content is null) {
            workspace.ShowTodos();
            return;
        }
        var editor = new TodoEditor(content);
        editor.Confirmed += (_, args) => {
            if (!discarding && !SaveCurrentNoteSafe()) { args.Cancel = true; return; }
            var todo = TodoStore.AddDetailed(editor.TodoText, editor.Due, editor.Repeat,
                editor.Priority, source: discarding ? null : path, content: content.Trim());
            ApplyCardTheme();
            workspace.OnTodoCreated(todo);
        };
        editor.ShowBeside(this);
    }

    string GetTodoSelection() {
        if (Editor.Selection.IsEmpty) return null;
        string selection = Editor.Selection.Text;
        return string.IsNullOrWhiteSpace(selection) ? null : selection;
    }

    /// <summary>
    /// Only absolute http and https links are handled, by launching them through the shell. Other
    /// links are not marked handled.
    /// </summary>
    static void OpenNoteLink(object sender, RequestNavigateEventArgs e) {
        if (!e.Uri.IsAbsoluteUri || e.Uri.Scheme is not ("https" or "http"))
            return;
        e.Handled = true;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception error) { Program.LogError(error); }
    }

    /// <summary>
    /// After a document swap, walks every content position and gives each embedded Image its
    /// context menu, since images loaded from a file have none.
    /// </summary>
    void AttachDocumentImageCommands() {
        DismissImageResize();
        for (var position = Editor.Document.ContentStart; position != null;
             position = position.GetNextContextPosition(LogicalDirection.Forward)) {
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.EmbeddedElement)
                continue;
            if (position.GetAdjacentElement(LogicalDirection.Forward) is Image embedded)
                AddImageCommands(embedded);
        }
    }

    void AddImageCommands(Image image) {
        // Images without a BitmapSource get no image menu, and CopyImage and SelectImage also
        // reject them.
        if (image.Source is not BitmapSource) return;
        // The menu is created once per image, with that image captured, so its commands act on the
        // image that was right-clicked.
        ContextMenu menu = imageMenus.GetValue(image, CreateEditorMenu);
        // The property is only assigned when it differs, so repeated calls cause no property
        // change.
        if (!ReferenceEquals(image.ContextMenu, menu)) image.ContextMenu = menu;
    }

    /// <summary>
    /// image null builds the body menu; otherwise the menu acts on that image. Each row puts the
    /// header on the left and the gesture text docked on the right.
    /// </summary>
    ContextMenu CreateEditorMenu(Image image = null) {
        // The loop below casts the first menu items to MenuItem by the same index as
        // EditorMenuActions.
        var menu = DesktopTrayMenu.Create(EditorMenuActions.Select(action =>
            (action.Header, (Action)(() => RunEditorMenuCommand(action.Command, image)))).ToArray());
        AutomationProperties.SetName(menu, image == null ? "正文菜单" : "图片菜单");
        for (var index = 0; index < EditorMenuActions.Length; index++) {
            var item = (MenuItem)menu.Items[index];
            (string header, string gesture, RoutedCommand _) = EditorMenuActions[index];
            var row = new DockPanel();
            var shortcut = new TextBlock { Text = gesture, FontSize = 11, Margin = new Thickness(15, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // A resource reference is used, so the gesture colour follows later changes to the
            // card theme.
            shortcut.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            DockPanel.SetDock(shortcut, Dock.Right);
            row.Children.Add(shortcut);
            row.Children.Add(new TextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center });
            item.Header = row;
            item.MinHeight = 23;
            item.InputGestureText = gesture;
            AutomationProperties.SetName(item, header);
            AutomationProperties.SetAcceleratorKey(item, gesture);
        }
        // Enablement is computed each time the menu opens, from the selection and clipboard at
        // that moment.
        menu.Opened += (_, _) => RefreshEditorMenu(menu);
        return menu;
    }

    void RefreshEditorMenu(ContextMenu menu) {
        // The card theme is applied first so the menu uses this note's colours.
        if (workspace != null) ApplyCardTheme();
        for (var index = 0; index < EditorMenuActions.Length; index++) {
            var item = (MenuItem)menu.Items[index];
            // CanExecute for Paste may read the clipboard, which throws ExternalException while
            // another process holds it. The item is then disabled rather than failing.
            try {
                item.IsEnabled = CanRunEditorMenuCommand(EditorMenuActions[index].Command);
            } catch (ExternalException) {
                item.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Copy, Cut and Delete need a non-empty selection, while Paste is also allowed at an empty
    /// caret.
    /// </summary>
    bool CanRunEditorMenuCommand(RoutedCommand command) =>
        (ReferenceEquals(command, ApplicationCommands.Paste) || !Editor.Selection.IsEmpty)
        && command.CanExecute(null, Editor);

    void RunEditorMenuCommand(RoutedCommand command, Image image) {
        // An image menu acts only if its image is still in this document and is, or can become,
        // the selected image. Otherwise the click does nothing.
        if (image != null && (ImageContainer(image) == null
                || !ReferenceEquals(image, selectedImage) && !SelectImage(image)))
            return;
        try {
            if (CanRunEditorMenuCommand(command)) command.Execute(null, Editor);
        } catch (ExternalException error) {
            ReportClipboardUnavailable(error);
        }
    }

    /// <summary>
    /// Clicks on the resize adorner or its children are left alone, so dragging a handle does not
    /// deselect the image.
    /// </summary>
    void EditorImageClick(object sender, MouseButtonEventArgs args) {
        if (imageResize is not null && args.OriginalSource is Visual visual
            && (ReferenceEquals(visual, imageResize) || imageResize.IsAncestorOf(visual)))
            return;
        // Clicking a bitmap image selects it as an element. Any other click dismisses the resize
        // handles.
        if (args.OriginalSource is Image image && SelectImage(image)) {
            args.Handled = true;
        } else {
            DismissImageResize();
        }
    }

    /// <summary>
    /// On right-click, an image is selected and gets its own menu at the pointer. Otherwise, when
    /// there is no text selection or an image was selected, the caret moves to the click so Paste
    /// lands there. An existing text selection is kept.
    /// </summary>
    void PrepareImageMenu(object sender, MouseButtonEventArgs args) {
        FrameworkElement target = Editor;
        if (args.OriginalSource is Image image && SelectImage(image)) {
            target = image;
        } else if (Editor.Selection.IsEmpty || selectedImage != null) {
            // The true argument snaps to the nearest position. Past the end of the text it falls
            // back to the current caret.
            var caret = Editor.GetPositionFromPoint(args.GetPosition(Editor), true) ?? Editor.CaretPosition;
            DismissImageResize();
            Editor.Selection.Select(caret, caret);
        }
        // The handler opens nothing itself; marking it handled leaves the opening of the prepared
        // menu to the ContextMenu service.
        PrepareEditorMenu(target, PlacementMode.MousePoint);
        args.Handled = true;
    }

    /// <summary>
    /// Points the target's own context menu at the target and returns it for the caller to open.
    /// </summary>
    ContextMenu PrepareEditorMenu(FrameworkElement target,
        PlacementMode placement = PlacementMode.Bottom) {
        var menu = target.ContextMenu;
        menu.PlacementTarget = target;
        menu.Placement = placement;
        // A keyboard-opened body menu appears below the caret's character rectangle. Mouse
        // placement and image targets use no rectangle.
        menu.PlacementRectangle = ReferenceEquals(target, Editor) && placement == PlacementMode.Bottom
            ? Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward) : Rect.Empty;
        return menu;
    }

    /// <summary>
    /// Returns the UI container of an image only while that container is in the current editor
    /// document. After a deletion or a document swap, the old image yields null.
    /// </summary>
    TextElement ImageContainer(Image image) =>
        image?.Parent is TextElement container
        && container is InlineUIContainer or BlockUIContainer
        && container.ElementStart.IsInSameDocument(Editor.Document.ContentStart)
            ? container : null;

    /// <summary>
    /// Returns false for an image that is detached or not a bitmap, and leaves the current
    /// selection untouched in that case.
    /// </summary>
    bool SelectImage(Image image) {
        TextElement container = ImageContainer(image);
        if (container == null || image.Source is not BitmapSource) return false;
        AddImageCommands(image);
        Editor.Focus();
        DismissImageResize();
        // Keep the embedded element selected so Delete and size changes still work.
        Editor.Selection.Select(container.ElementStart, container.ElementEnd);
        // This assignment comes after DismissImageResize, which clears selectedImage.
        selectedImage = image;
        // The adorner reports a new width, and ResizeImageTo clamps it and marks the note edited.
        imageResize = NoteImageAdorner.ShowOn(image, width => ResizeImageTo(image, width));
        return true;
    }

    /// <summary>
    /// A plain Delete key removes a selected image. The Apps key or Shift+F10 opens a menu, for the
    /// selected image or otherwise for the editor at the caret.
    /// </summary>
    void DeleteSelectedImage(object sender, KeyEventArgs args) {
        if (selectedImage is not null && args is { Key: Key.Delete, KeyboardDevice.Modifiers: ModifierKeys.None }) {
            // The key counts as handled only when the image was actually removed; otherwise the
            // editor deletes as usual.
            args.Handled = DeleteImage(selectedImage);
            return;
        }
        if (!(args.Key == Key.Apps
            || (args.Key == Key.F10 && Keyboard.Modifiers is ModifierKeys.Shift))) return;
        // When selectedImage is null, ImageContainer returns null, so the editor menu is used.
        FrameworkElement target = ImageContainer(selectedImage) != null
            ? selectedImage : Editor;
        PrepareEditorMenu(target).IsOpen = true;
        args.Handled = true;
    }

    /// <summary>
    /// Returns false when the image is no longer in the document. Otherwise it removes the image
    /// and marks the note edited.
    /// </summary>
    bool DeleteImage(Image image) {
        TextElement container = ImageContainer(image);
        if (container == null) return false;
        if (ReferenceEquals(selectedImage, image)) DismissImageResize();
        // Setting the text of the range spanning the container to empty deletes the container
        // element itself.
        new TextRange(container.ElementStart, container.ElementEnd).Text = "";
        MarkEdited();
        return true;
    }

    /// <summary>
    /// For Paste, image files on the clipboard are handled here. For Copy, Cut and Delete, a
    /// selected image is handled as a bitmap. Everything else falls through to the editor.
    /// </summary>
    void ExecuteImageClipboardCommand(object sender, ExecutedRoutedEventArgs args) {
        if (ReferenceEquals(args.Command, ApplicationCommands.Paste)) {
            try {
                // Handled stays false when there are no image files, so the editor pastes normally
                // and PasteImage still gets its DataObject pasting event.
                args.Handled = !Editor.IsReadOnly && TryInsertImageFiles(Clipboard.GetDataObject());
            } catch (ExternalException error) {
                args.Handled = true;
                ReportClipboardUnavailable(error);
            }
            return;
        }
        if (!ReferenceEquals(args.Command, ApplicationCommands.Copy)
            && !ReferenceEquals(args.Command, ApplicationCommands.Cut)
            && !ReferenceEquals(args.Command, EditingCommands.Delete)) return;
        Image image = selectedImage;
        // Without a selected image in the document, the command continues with the default text
        // handling.
        if (ImageContainer(image) == null) return;
        args.Handled = true;
        if (ReferenceEquals(args.Command, EditingCommands.Delete))
            DeleteImage(image);
        else if (ReferenceEquals(args.Command, ApplicationCommands.Cut)) CutImage(image);
        else CopyImage(image);
    }

    /// <summary>
    /// Enables Paste when the clipboard holds image files that this window can insert, and leaves
    /// all other commands and states alone.
    /// </summary>
    void CanExecuteImageFilePaste(object sender, CanExecuteRoutedEventArgs args) {
        if (!ReferenceEquals(args.Command, ApplicationCommands.Paste) || Editor.IsReadOnly)
            return;
        try {
            // With no image files, CanExecute is left to the editor's own check.
            if (!HasImageFiles(Clipboard.GetDataObject())) return;
            args.CanExecute = true;
            args.Handled = true;
        } catch (ExternalException) {
            // The Paste command still runs its handler and reports the lock then.
        }
    }

    /// <summary>
    /// The image is deleted only after the clipboard write succeeded, so a busy clipboard never
    /// loses it.
    /// </summary>
    bool CutImage(Image image) => CopyImage(image) && DeleteImage(image);

    /// <summary>
    /// Copies the pixels to the clipboard. Returns false when the image is gone, is not a bitmap,
    /// or the clipboard is locked.
    /// </summary>
    bool CopyImage(Image image) {
        if (ImageContainer(image) == null || image.Source is not BitmapSource bitmap)
            return false;
        try {
            Clipboard.SetImage(bitmap);
            return true;
        } catch (ExternalException error) {
            ReportClipboardUnavailable(error);
            return false;
        }
    }

    /// <summary>
    /// A busy clipboard is logged and shown as a hint to retry, rather than failing the command.
    /// </summary>
    void ReportClipboardUnavailable(ExternalException error) {
        Program.LogError(error);
        SaveStatus.Text = "剪贴板忙，请重试";
    }

    /// <summary>
    /// A NaN Width means automatic size, so the rendered width becomes the base. For example, 200 ×
    /// 1.12 requests 224.
    /// </summary>
    void ResizeImage(Image image, double factor) {
        double current = double.IsNaN(image.Width)
            ? image.ActualWidth : image.Width;
        ResizeImageTo(image, current * factor);
    }

    void ResizeImageTo(Image image, double width) {
        // The width is clamped to at least 24 and at most the editor width minus 12. With an
        // editor 300 wide, a request of 400 gives 288 and a request of 10 gives 24. Below 36
        // editor width the floor of 24 wins.
        double current = System.Math.Max(24, System.Math.Min(
            Editor.ActualWidth - 12, width));
        // When nothing changes, the note is not marked edited.
        if (image.Width == current && double.IsNaN(image.Height)) return;
        image.Width = current;
        // A NaN height lets Stretch.Uniform keep the aspect ratio at the new width.
        image.Height = double.NaN;
        MarkEdited();
    }

    /// <summary>
    /// Clears the adorner and the selected image together. When nothing is selected, both simply
    /// stay null.
    /// </summary>
    void DismissImageResize() {
        imageResize?.Dismiss();
        imageResize = null;
        selectedImage = null;
    }

    /// <summary>
    /// File lists and plain bitmaps become inline images here. All other formats are left to the
    /// editor's normal paste.
    /// </summary>
    void PasteImage(object sender, DataObjectPastingEventArgs e) {
        BitmapSource pasted;
        try {
            // TryInsertImageFiles also returns true for a locked clipboard, so the paste is
            // cancelled in that case too.
            if (TryInsertImageFiles(e.DataObject)) {
                e.CancelCommand();
                return;
            }
            // Word places an image bitmap beside its RTF. Let the RTF payload retain
            // its native position and only handle a plain image paste here.
            if (e.DataObject.GetDataPresent(DataFormats.Rtf)) return;
            pasted = e.DataObject.GetData(DataFormats.Bitmap) as BitmapSource;
        } catch (ExternalException error) {
            // The paste is cancelled so the editor does not try to paste again from a busy
            // clipboard.
            e.CancelCommand();
            ReportClipboardUnavailable(error);
            return;
        }
        // Without a bitmap, the default paste continues.
        if (pasted is null) return;
        e.CancelCommand();
        PasteBitmaps([pasted]);
    }

    /// <summary>
    /// Inserts the bitmaps in order at the drop point or at the selection end. When pasting over a
    /// selection, it then removes what was replaced, all inside one change block.
    /// </summary>
    void PasteBitmaps(IReadOnlyList<BitmapSource> bitmaps, TextPointer dropPosition = null) {
        if (bitmaps.Count == 0) return;
        var selection = Editor.Selection;
        // Pasting over a selection replaces it. A selected image is removed as an
        // element; other selected content is deleted up to the inserted image.
        bool replacedImage = dropPosition == null && !selection.IsEmpty;
        // Backward-direction pointers are used so that content inserted at the same spot goes
        // after them, and they keep marking the original range.
        var deleteStart = replacedImage ? selection.Start.GetPositionAtOffset(0, LogicalDirection.Backward) : null;
        // A drop position wins over the selection and never deletes anything.
        var deleteEnd = (dropPosition ?? selection.End).GetPositionAtOffset(0, LogicalDirection.Backward);
        // A selected image is removed as an element. Selected text is removed by the range
        // deletion below.
        Image oldImage = replacedImage ? selectedImage : null;
        Editor.BeginChange();
        try {
            // When there is no insertion position, nothing is inserted and nothing is deleted.
            var insertion = deleteEnd.GetInsertionPosition(LogicalDirection.Forward);
            if (insertion is null) return;
            InlineUIContainer last = InsertBitmap(bitmaps[0], insertion);
            // InsertBitmap moves the caret after each image, so later bitmaps follow the earlier
            // ones in list order.
            for (int index = 1; index < bitmaps.Count; index++)
                InsertBitmap(bitmaps[index], Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
            if (oldImage != null) {
                DeleteImage(oldImage);
            } else if (replacedImage) {
                var insertStart = last.ElementStart;
                // The deleted range ends at whichever comes first, the old selection end or the
                // first inserted image, so the new images survive.
                new TextRange(deleteStart, deleteEnd.CompareTo(insertStart) < 0 ? deleteEnd : insertStart).Text = "";
            }
        } finally {
            Editor.EndChange();
        }
    }

    /// <summary>
    /// Initial width is min(natural width, max(80, editor width − 16)). With an editor 400 wide, a
    /// 1000-wide bitmap gets 384 and a 50-wide bitmap keeps 50.
    /// </summary>
    InlineUIContainer InsertBitmap(BitmapSource source, TextPointer placement) {
        var image = new Image {
            Source = source,
            Width = Math.Min(Math.Max(80d, Editor.ActualWidth - 16), source.Width),
            Stretch = Stretch.Uniform,
        };
        // The menu is attached before insertion so the image works at once.
        AddImageCommands(image);
        var container = new InlineUIContainer(image, placement);
        // The caret is placed after the image so typing or the next image follows it.
        Editor.CaretPosition = container.ElementEnd.GetInsertionPosition(LogicalDirection.Forward);
        MarkEdited();
        return container;
    }

    void UpdateImageDragEffect(object sender, DragEventArgs e) => SetImageDropEffect(e);

    /// <summary>
    /// Returns true only when the data contains image files and a copy is allowed. Non-image drags
    /// are not marked handled and go to the editor.
    /// </summary>
    bool SetImageDropEffect(DragEventArgs e) {
        if (!HasImageFiles(e.Data)) return false;
        // A read-only editor or a move-only source gets None, which refuses the drop.
        e.Effects = !Editor.IsReadOnly && (e.AllowedEffects & DragDropEffects.Copy) != 0
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        // Report explicit refusal for disabled editors or move-only drag sources.
        return e.Effects == DragDropEffects.Copy;
    }

    void DropImages(object sender, DragEventArgs e) {
        // Images are always inserted as copies, never moved away from the
        // user's source folder.
        if (!SetImageDropEffect(e)) return;
        // The drop point snaps to the nearest text position, falling back to the caret.
        var dropPosition = Editor.GetPositionFromPoint(e.GetPosition(Editor), true)
            ?? Editor.CaretPosition;
        // Partial failures are reported on the status line, so the return value is not needed.
        TryInsertImageFiles(e.Data, dropPosition);
        Editor.Focus();
    }

    bool IsMovingNote => dragSurface != null;

    /// <summary>
    /// Starts a manual title-bar drag using mouse capture. It requires a normal window state, a
    /// single press, no drag in progress and no title button under the pointer.
    /// </summary>
    void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs args) {
        if (IsMovingNote || WindowState != WindowState.Normal || args.ClickCount != 1
            || args.ButtonState != MouseButtonState.Pressed
            || IsTitleButton(args.OriginalSource as DependencyObject, (UIElement)sender)) return;
        var title = (UIElement)sender;
        // The handle is zero before the window has a native window, and then no drag starts.
        IntPtr handle = new WindowInteropHelper(this).Handle;
        Drawing.Point cursor;
        if (handle == IntPtr.Zero || !TryReadCursor(out cursor)
            || !NotePlacement.GetWindowRect(handle, out NotePlacement.NativeRect bounds)
            || !title.CaptureMouse()) return;
        // The drag state is set only after capture succeeded, so a failed start leaves nothing
        // half set.
        dragSurface = title;
        dragHandle = handle;
        dragStart = cursor;
        // dragPosition starts at the origin, so the travel stays zero until a move succeeds.
        dragOrigin = dragPosition = new Drawing.Point(bounds.Left, bounds.Top);
        title.MouseMove += MoveNoteFromTitle;
        title.MouseLeftButtonUp += ReleaseNoteFromTitle;
        title.LostMouseCapture += CancelNoteDrag;
        args.Handled = true;
    }

    void MoveNoteFromTitle(object sender, MouseEventArgs args) {
        // The drag ends as soon as the left button is seen released.
        if (args.LeftButton != MouseButtonState.Pressed) {
            // External focus changes/capture loss can skip a mouse-up event.
            EndNoteDrag();
            return;
        }
        // A cursor read that fails just skips this move.
        if (TryReadCursor(out Drawing.Point cursor)) UpdateNoteDragPosition(cursor);
        args.Handled = true;
    }

    /// <summary>
    /// The travel is measured between applied window positions. A click without movement gives
    /// (0,0) and never docks.
    /// </summary>
    void ReleaseNoteFromTitle(object sender, MouseButtonEventArgs args) {
        bool readCursor = TryReadCursor(out Drawing.Point cursor);
        if (readCursor) UpdateNoteDragPosition(cursor);
        Drawing.Point travel = new(dragPosition.X - dragOrigin.X, dragPosition.Y - dragOrigin.Y);
        EndNoteDrag();
        args.Handled = true;
        // Docking is attempted only after the drag has been torn down and the capture released.
        if (readCursor && !travel.IsEmpty) DockAtEdge(cursor, travel);
    }

    void CancelNoteDrag(object sender, MouseEventArgs args) => EndNoteDrag();

    /// <summary>
    /// With origin (100,100), start (150,110) and cursor (170,140), the next position is (120,130).
    /// It is stored only if the move succeeded.
    /// </summary>
    void UpdateNoteDragPosition(Drawing.Point cursor) {
        Drawing.Point next = DragOriginForCursor(dragOrigin, dragStart, cursor);
        if (next != dragPosition && CaptureScreen.Move(dragHandle, next)) dragPosition = next;
    }

    /// <summary>
    /// Returns early when no drag is active, so a second call does nothing. Handlers are removed
    /// before the capture is released, so the resulting LostMouseCapture does not call back in.
    /// </summary>
    void EndNoteDrag() {
        var surface = dragSurface;
        if (surface == null) return;
        dragSurface = null;
        dragHandle = IntPtr.Zero;
        surface.MouseMove -= MoveNoteFromTitle;
        surface.MouseLeftButtonUp -= ReleaseNoteFromTitle;
        surface.LostMouseCapture -= CancelNoteDrag;
        if (surface.IsMouseCaptured) surface.ReleaseMouseCapture();
    }

    static Drawing.Point DragOriginForCursor(Drawing.Point origin, Drawing.Point start, Drawing.Point cursor) =>
        new(origin.X + cursor.X - start.X, origin.Y + cursor.Y - start.Y);

    /// <summary>
    /// Walks up from the click source to the title element, using visual parents for visuals and
    /// logical parents for content elements. Returns true if any ButtonBase is passed.
    /// </summary>
    static bool IsTitleButton(DependencyObject source, UIElement title) {
        for (var item = source; item != null && !ReferenceEquals(item, title);
             item = item is Visual ? VisualTreeHelper.GetParent(item)
                 : LogicalTreeHelper.GetParent(item)) {
            if (item is ButtonBase) return true;
        }
        return false;
    }

    /// <summary>
    /// Turns an InvalidOperationException from CaptureScreen.Cursor into false with a default
    /// point.
    /// </summary>
    static bool TryReadCursor(out Drawing.Point cursor) {
        try {
            cursor = CaptureScreen.Cursor;
            return true;
        } catch (InvalidOperationException) {
            cursor = default;
            return false;
        }
    }

    /// <summary>
    /// True when at least one accepted image path is present. A locked clipboard counts as false.
    /// </summary>
    static bool HasImageFiles(IDataObject data) {
        try { return ImageFilePaths(data).Length != 0; }
        catch (ExternalException) { return false; }
    }

    /// <summary>
    /// Returns false only when the data holds no image files. It returns true when some or all
    /// files fail to open, or the clipboard is locked, so callers treat the input as consumed.
    /// </summary>
    bool TryInsertImageFiles(IDataObject data, TextPointer dropPosition = null) {
        string[] files;
        try { files = ImageFilePaths(data); }
        catch (ExternalException error) {
            ReportClipboardUnavailable(error);
            return true;
        }
        if (files.Length == 0) return false;

        // A file drop must not replace the whole note. Import every supported
        // bitmap separately and leave individually unreadable files untouched.
        var bitmaps = new List<BitmapSource>(files.Length);
        // Each file is read on its own, so one bad file does not stop the rest.
        foreach (string file in files) {
            try { bitmaps.Add(OpenImageFile(file)); }
            catch (Exception error) when (error is IO.IOException or UnauthorizedAccessException or
                FormatException or NotSupportedException or InvalidOperationException
                or ArgumentException or System.Security.SecurityException or ExternalException)
            { Program.LogError(error); }
        }
        // All readable bitmaps go in one call. For example, with 3 files and 1 unreadable, two are
        // inserted and the status says 1 image could not be opened.
        if (bitmaps.Count != 0) PasteBitmaps(bitmaps, dropPosition);
        if (bitmaps.Count == 0) SaveStatus.Text = "图片无法打开";
        else if (bitmaps.Count != files.Length) SaveStatus.Text = $"{files.Length - bitmaps.Count} 张图片无法打开";
        return true;
    }

    /// <summary>
    /// FileDrop is read without format conversion. Missing data, or data that is not a string
    /// array, yields an empty array.
    /// </summary>
    static string[] ImageFilePaths(IDataObject data) =>
        (data?.GetData(DataFormats.FileDrop, false) as string[])?.Where(IsImageFilePath).ToArray() ?? [];

    /// <summary>
    /// Accepts only non-blank paths with a listed extension and a full root.
    /// </summary>
    static bool IsImageFilePath(string path) {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try {
            // Path APIs that throw ArgumentException cause the path to be rejected.
            if (!ImageFileExtensions.Contains(IO.Path.GetExtension(path))) return false;
            // "C:\a.png" has root "C:\" and passes. "C:a.png" has root "C:", ending in a colon,
            // and fails. "\a.png" has the one-character root "\" and fails. A UNC root such as
            // "\\host\share" passes.
            var root = IO.Path.GetPathRoot(path);
            // Rooted absolute paths only.
            return root is { Length: > 1 } && root[root.Length - 1] != ':';
        } catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// OnLoad decodes fully, so the file stream can close at once. The first frame is copied into a
    /// frozen WriteableBitmap, which no longer depends on the file.
    /// </summary>
    static BitmapSource OpenImageFile(string path) {
        using IO.FileStream stream = IO.File.OpenRead(path);
        BitmapDecoder decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // WPF can retain multiple ICO frames. Use the first frame for deterministic
        // one-image insertion and avoid embedding a multi-resolution icon stack.
        if (decoder.Frames.Count == 0)
            throw new IO.FileFormatException("图片没有可导入的画面。");
        var source = new WriteableBitmap(decoder.Frames[0]);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// The quick panel counts as open exactly while its host is visible.
    /// </summary>
    bool IsMoreOpen => MorePanelHost.Visibility == Visibility.Visible;

    /// <summary>
    /// Applies this note's theme id to the desktop card theme.
    /// </summary>
    internal void ApplyCardTheme() => DesktopCardTheme.Apply(themeId);

    /// <summary>
    /// The quick panel closes on a click outside it, Escape, deactivation, hiding and closing.
    /// </summary>
    void ConnectMorePanel() {
        // Every activation reapplies this note's card theme.
        Activated += (_, _) => ApplyCardTheme();
        PreviewMouseDown += (_, args) => {
            if (IsMoreOpen && !MorePanelHost.IsMouseOver) HideMorePanel();
        };
        PreviewKeyDown += (_, args) => {
            if (!IsMoreOpen || args.Key != Key.Escape) return;
            args.Handled = true;
            HideMorePanel();
            Editor.Focus();
        };
        Deactivated += (_, _) => HideMorePanel();
        IsVisibleChanged += (_, _) => {
            if (!IsVisible) HideMorePanel();
        };
        Closed += (_, _) => HideMorePanel();
    }

    /// <summary>
    /// The panel is created once, on first use. Its theme choice and its catalog and settings
    /// actions all come back through this window.
    /// </summary>
    void MoreClick(object sender, RoutedEventArgs e) {
        if (workspace == null) return;
        if (IsMoreOpen) { HideMorePanel(); return; }
        MorePanelHost.Child ??= new NoteQuickPanel(
            SelectTheme,
            () => RunMoreAction(workspace.ShowCatalog),
            () => RunMoreAction(workspace.ShowSettings));
        MorePanelHost.Visibility = Visibility.Visible;
        // The chrome is shown while the panel is open.
        SetChromeVisible(true);
        RefreshMorePanel();
        // When opened from the keyboard, focus moves into the panel.
        if (MoreButton.IsKeyboardFocused) MorePanelHost.Focus();
    }

    void RefreshMorePanel() {
        if (IsMoreOpen && MorePanelHost.Child is NoteQuickPanel panel)
            panel.ApplyTheme(themeId);
    }

    void HideMorePanel() {
        if (!IsMoreOpen) return;
        MorePanelHost.Visibility = Visibility.Collapsed;
        // SetChromeVisible hides the title bar while the panel is open. After the panel closes,
        // the title bar returns in step with the tools bar.
        SetChromeVisible(ToolsChrome.Visibility == Visibility.Visible);
    }

    /// <summary>
    /// Closes the panel and applies the card theme before the workspace action runs.
    /// </summary>
    void RunMoreAction(Action action) {
        HideMorePanel();
        ApplyCardTheme();
        action();
    }

    /// <summary>
    /// Picking the current theme does nothing. Otherwise the note keeps its own theme from now on.
    /// Explicit document colours are restored to inheritance so the text follows the new theme, and
    /// the change is saved like an edit.
    /// </summary>
    void SelectTheme(int id) {
        if (id == themeId) return;
        independentTheme = true;
        NoteDocumentColors.RestoreThemeInheritance(Editor.Document);
        ApplyNoteTheme(id);
        ApplyCardTheme();
        MarkEdited();
    }

    /// <summary>
    /// Custom wheel handling. It is skipped during IME composition or with modifier keys. Over a
    /// selected image, the wheel resizes the image instead of scrolling.
    /// </summary>
    void ScrollEditorWithWheel(object sender, MouseWheelEventArgs e) {
        if (e.Delta == 0 || composing || Keyboard.Modifiers != ModifierKeys.None) return;
        if (selectedImage is not null && TryResizeSelectedImageWithWheel(e.GetPosition(Editor), e.Delta)) {
            e.Handled = true;
            return;
        }

        // Scrolls only when the content host's IScrollInfo belongs to that ScrollViewer and can
        // scroll vertically. Otherwise the default handling runs.
        if (Editor.Template?.FindName("PART_ContentHost", Editor) is not ScrollViewer viewer
            || viewer.Content is not IScrollInfo { ScrollOwner: var owner } scroll
            || !ReferenceEquals(owner, viewer) || !scroll.CanVerticallyScroll) return;
        // With 3 lines per notch the distance is 48 px, so a Delta of +120 scrolls 48 px up.
        var lines = SystemParameters.WheelScrollLines;
        // A negative setting scrolls one full page per notch.
        double distance = lines < 0 ? scroll.ViewportHeight : lines * 16;
        double previous = scroll.VerticalOffset;
        // A Delta of −240 with 48 px per notch scrolls 96 px down.
        scroll.SetVerticalOffset(previous - e.Delta / 120d * distance);
        // Hold a pending save back briefly while the note is scrolling.
        if (dirty && scroll.VerticalOffset != previous) {
            // The deadline only moves later; an existing later deadline is kept.
            DateTime later = DateTime.UtcNow.AddMilliseconds(250);
            if (saveAfterUtc < later) saveAfterUtc = later;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Works only when the pointer is inside the selected image. One notch up (120) multiplies the
    /// width by 1.12, so 200 becomes 224. One notch down divides by 1.12, so 200 becomes about
    /// 178.6. A wheel with smaller deltas scales in proportion.
    /// </summary>
    bool TryResizeSelectedImageWithWheel(Point editorPoint, int delta) {
        Image image = selectedImage;
        if (delta == 0 || ImageContainer(image) == null || !image.IsDescendantOf(Editor)) return false;

        // Ignore wheel input over surrounding paragraph space, not just the bitmap.
        var imageRect = new Rect(image.RenderSize);
        if (imageRect.Width <= 0 || imageRect.Height <= 0
            || !imageRect.Contains(Editor.TranslatePoint(editorPoint, image)))
            return false;

        // 120 units is one ordinary mouse-wheel notch: about a 12 percent change.
        ResizeImage(image, Math.Pow(1.12, delta / 120d));
        return true;
    }

    /// <summary>
    /// Null until the note has been saved or was opened from a file.
    /// </summary>
    public string FilePath => path;
    public bool IsImeComposing => composing;
    internal NoteEdgeTab DockedTab => edgeTab;

    /// <summary>
    /// Switches the window to workspace mode. A non-null path must exist; it loads the body, theme,
    /// placement and pin state. A null path starts a note with the default theme, and optional text
    /// is marked edited so it gets saved.
    /// </summary>
    internal void Connect(NoteWorkspace owner, string filePath, string text) {
        workspace = owner;
        // The workspace-only buttons are enabled here, since they all need the workspace.
        MoreButton.IsEnabled = TranslateButton.IsEnabled = CaptureButton.IsEnabled
            = TodoButton.IsEnabled = DesktopToolsButton.IsEnabled = true;
        ShowInTaskbar = InitConfig.ShowTaskbarIcons;
        path = filePath;
        if (path != null) {
            // A missing file throws before any handler or timer is attached.
            if (!IO.File.Exists(path)) throw new IO.FileNotFoundException("找不到这张便签。", path);
            var metadata = LoadSavedDocument();
            NotePlacement.Restore(this, metadata);
            // A missing Pinned value counts as not pinned.
            Topmost = metadata.Pinned == true;
        } else {
            ApplyNoteTheme(NoteTheme.Current().Id);
            if (!string.IsNullOrWhiteSpace(text)) {
                Editor.Document.Blocks.Clear();
                // Initial text becomes one paragraph with zero margin, replacing the default
                // content.
                Editor.Document.Blocks.Add(new Paragraph(new Run(text)) { Margin = new (0) });
                MarkEdited();
            }
        }
        // Edits mark the note dirty, except while LoadSavedDocument replaces the document.
        Editor.TextChanged += (_, _) => { if (!replacingDocument) MarkEdited(); };
        // Composition start and update set the flag. The final input clears it and gives a 700 ms
        // grace before a pending save.
        TextCompositionManager.AddPreviewTextInputStartHandler(Editor, (_, _) => composing = true);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(Editor, (_, _) => composing = true);
        TextCompositionManager.AddPreviewTextInputHandler(Editor, (_, _) => {
            if (!composing) return;
            composing = false;
            if (dirty) saveAfterUtc = DateTime.UtcNow.AddMilliseconds(700);
        });
        // A composition ends when the editor loses focus.
        Editor.LostKeyboardFocus += (_, _) => composing = false;
        // Pasting is intercepted so image files and plain bitmaps are inserted as images.
        DataObject.AddPastingHandler(Editor, PasteImage);
        ConnectMorePanel();
        ConnectToolsPopup();
        MouseEnter += (_, _) => RevealChrome();
        Activated += (_, _) => RevealChrome();
        AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OpenNoteLink));
        // Closing saves first and is cancelled when that save fails.
        Closing += SaveBeforeClosing;
        // The autosave timer is stopped on close, and any edge tab and resize adorner are removed
        // with the window.
        Closed += (_, _) => { autoSave.Stop(); CloseEdgeTab(); DismissImageResize(); };
        // Every 500 ms the tick updates chrome visibility, runs a due save and clears an expired
        // saved label.
        autoSave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        autoSave.Tick += (_, _) => {
            UpdateChromeVisibility();
            var now = DateTime.UtcNow;
            // A save needs dirty content, no composition, no drag and a passed deadline. After
            // typing at time t, the save runs at the first tick at or after t + 2 s.
            if (dirty && !composing && !IsMovingNote && now >= saveAfterUtc) SaveCurrentNoteSafe();
            // The label is cleared only while it still shows the saved text, so other messages
            // stay.
            if (SaveStatus.Text == "已保存" && now >= savedStatusUntilUtc) SaveStatus.Text = "";
        };
        autoSave.Start();
    }

    /// <summary>
    /// Each edit pushes the deadline 2 s out, so saving waits for a 2-second pause in typing.
    /// </summary>
    void MarkEdited() {
        dirty = true;
        SaveStatus.Text = Storage.Incognito ? "仅本次保留" : "未保存";
        saveAfterUtc = DateTime.UtcNow.AddSeconds(2);
    }

    /// <summary>
    /// Discarding and incognito mode skip saving. A metadata failure is logged, but the window
    /// still closes.
    /// </summary>
    void SaveBeforeClosing(object sender, System.ComponentModel.CancelEventArgs e) {
        if (discarding) return;
        if (Storage.Incognito) return;
        // Cancelling keeps the window open, with its content, when the body cannot be saved.
        if (!SaveCurrentNoteSafe()) { e.Cancel = true; return; }
        try {
            if (path != null) workspace.Repository.SaveMetadata(path, NotePlacement.Capture(this, themeId));
        } catch (Exception error) {
            Program.LogError(error);
            if (path != null) SaveStatus.Text = "窗口位置未保存";
        }
    }

    public bool SaveCurrentNoteSafe() {
        if (workspace == null || Storage.Incognito || !dirty) return true;
        // Do not persist an in-progress candidate into formatted notebook text.
        if (composing) return false;
        string preview = NoteDocumentRtf.PreviewText(Editor.Document);
        // A new note with only whitespace and no embedded element is treated as clean and is never
        // written.
        if (path == null && string.IsNullOrWhiteSpace(preview) && !ContainsEmbeddedContent()) {
            // An unchanged blank note is not a recoverable document.
            dirty = false;
            SaveStatus.Text = "";
            return true;
        }

        // Assign an identity only after a save has actually succeeded.
        string target = path ?? workspace.Repository.NewPath();
        // A new note gets a repository path here, but the field is set only on success.
        try {
            workspace.Repository.Save(target, Editor.Document, preview,
                NotePlacement.Capture(this, themeId));
            path = target;
            // After a save, the note keeps its theme instead of following the default.
            independentTheme = true;
            dirty = false;
            savedStatusUntilUtc = DateTime.UtcNow.AddSeconds(4);
            SaveStatus.Text = "已保存";
            // The workspace is told to remember its notes after each successful save.
            workspace.Remember();
            return true;
        } catch (Exception error) {
            // A write failure does not invalidate a result moved into storage.
            if (IO.File.Exists(target)) path = target;
            // dirty stays true, so the tick retries after a 5-second back-off.
            saveAfterUtc = DateTime.UtcNow.AddSeconds(5);
            Program.LogError(error);
            SaveStatus.Text = "保存失败";
            return false;
        }
    }

    /// <summary>
    /// Detects any embedded element anywhere, so a note holding only an image is not dropped as
    /// blank.
    /// </summary>
    bool ContainsEmbeddedContent() {
        for (var position = Editor.Document.ContentStart; position != null;
             position = position.GetNextContextPosition(LogicalDirection.Forward)) {
            if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.EmbeddedElement)
                return true;
        }
        return false;
    }

    /// <summary>Refresh only the body after a new cloud snapshot; title and window state authority remain untouched.</summary>
    public void ReloadCloud() {
        // Does nothing for unsaved notes or files that no longer exist.
        if (workspace == null || path == null || !IO.File.Exists(path)) return;
        LoadSavedDocument();
    }

    /// <summary>
    /// Loads the body from the repository and the metadata from Storage, swaps the document in
    /// without marking it edited, and returns the metadata for placement.
    /// </summary>
    NoteMetadata LoadSavedDocument() {
        var document = workspace.Repository.Load(path, true);
        var metadata = Storage.Metadata(path);
        replacingDocument = true;
        try {
            // Preserve the editor's page padding when swapping the content model.
            document.PagePadding = Editor.Document.PagePadding;
            Editor.Document = document;
            // Images read from the file need their context menus attached again.
            AttachDocumentImageCommands();
            ApplyNoteTheme(metadata.ThemeId);
            independentTheme = true;
            // The freshly loaded content counts as saved.
            dirty = false;
        } finally {
            replacingDocument = false;
        }
        return metadata;
    }

    /// <summary>
    /// The flag is set first so SaveBeforeClosing skips the save.
    /// </summary>
    public void DiscardAndClose() {
        discarding = true;
        Close();
    }

    /// <summary>
    /// Updates the path when the notes folder moves. Only files directly inside the old folder
    /// change, compared case-insensitively.
    /// </summary>
    internal void Relocate(string oldDirectory, string newDirectory) {
        if (path != null && string.Equals(IO.Path.GetDirectoryName(path), oldDirectory, StringComparison.OrdinalIgnoreCase))
            path = IO.Path.Combine(newDirectory, IO.Path.GetFileName(path));
    }

    /// <summary>A note without an explicit choice follows the workspace default.</summary>
    internal void UpdateDefaultTheme() {
        // A note with its own theme keeps it.
        if (!independentTheme) ApplyNoteTheme(NoteTheme.Current().Id);
    }

    /// <summary>
    /// An unknown id falls back to the current default theme, and themeId stores the resolved
    /// theme's id.
    /// </summary>
    void ApplyNoteTheme(int id) {
        NoteTheme theme = NoteTheme.All.FirstOrDefault(item => item.Id == id) ?? NoteTheme.Current();
        themeId = theme.Id;
        (Brush title, Brush tools, Brush titleRule, Brush toolsRule)
            = NoteThemeBrushes.NoteBars(theme);
        (Brush logoTint, Brush logoOutline) = NoteThemeBrushes.LogoColors(theme);
        (Brush hover, Brush selected, Brush pressed, Brush focus, Brush disabled)
            = NoteThemeBrushes.ToolStates(theme);
        // These keys are replaced in this window's resources. Resource references, such as the
        // tools button's NoteToolSelectedBrush, pick up the new brushes.
        Resources["NoteBodyBrush"] = NoteThemeBrushes.Body(theme);
        Resources["NoteLogoTintBrush"] = logoTint;
        Resources["NoteLogoOutlineBrush"] = logoOutline;
        Resources["NoteTextBrush"] = NoteThemeBrushes.Text(theme);
        Resources["NoteTitleBrush"] = title;
        Resources["NoteTitleRuleBrush"] = titleRule;
        Resources["NoteToolsBrush"] = tools;
        Resources["NoteToolsRuleBrush"] = toolsRule;
        Resources["NoteTitleTextBrush"] = NoteThemeBrushes.ChromeText(theme);
        Resources["NoteIconBrush"] = NoteThemeBrushes.Icon(theme);
        Resources["NoteIconHoverBrush"] = NoteThemeBrushes.Accent(theme);
        Resources["NoteIconDisabledBrush"] = disabled;
        Resources["NoteToolHoverBrush"] = hover;
        Resources["NoteToolSelectedBrush"] = selected;
        Resources["NoteToolPressedBrush"] = pressed;
        Resources["NoteToolFocusBrush"] = focus;
        Resources["NoteDividerBrush"] = NoteThemeBrushes.Divider(theme);
        ApplyToolbarToolTips(theme);
        // A docked edge tab is recoloured too.
        edgeTab?.ApplyTheme(theme);
        RefreshMorePanel();
        // The card theme is applied here only while the window is active. Otherwise Activated
        // applies it later.
        if (IsActive) ApplyCardTheme();
    }

    /// <summary>
    /// Plain tooltips are wrapped in a RoundedToolTip on the first call. Later calls only recolour
    /// them.
    /// </summary>
    void ApplyToolbarToolTips(NoteTheme theme) {
        foreach (var button in ToolbarButtons.Children.OfType<ButtonBase>()) {
            if (button.ToolTip is not RoundedToolTip tip) {
                tip = new RoundedToolTip { Content = button.ToolTip };
                button.ToolTip = tip;
            }
            tip.Background = NoteThemeBrushes.Surface(theme);
            tip.BorderBrush = NoteThemeBrushes.Divider(theme);
            tip.Foreground = NoteThemeBrushes.ChromeText(theme);
        }
    }

    /// <summary>Inserts a bitmap at the caret and keeps the caret after it.</summary>
    internal void InsertImage(BitmapSource source) {
        // A null bitmap is ignored. Otherwise the note is revealed first so the image lands in a
        // visible editor.
        if (source is null) return;
        Reveal();
        InsertBitmap(source, Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
    }

    /// <summary>Shows a docked note. The complete note remains unchanged.</summary>
    internal void Reveal() {
        // A docked note is moved beside its tab before it is shown, and the tab is closed below.
        if (edgeTab != null) {
            edgeTab.MoveNoteBeside(this);
            RevealChrome();
        }
        if (!IsVisible) Show();
        // A minimized note is restored before activation.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        CloseEdgeTab();
        Activate();
        Editor.Focus();
    }

    /// <summary>
    /// The field is cleared before Close, so code running while the tab closes already sees no tab.
    /// </summary>
    void CloseEdgeTab() {
        var tab = edgeTab;
        edgeTab = null;
        tab?.Close();
    }

    /// <summary>Docking hides the editor behind an edge tab, keeping its current document.</summary>
    internal bool DockAtEdge(Drawing.Point cursor, Drawing.Point travel) {
        // Docks only a visible, normal, undocked note in workspace mode. CreateEdgeTab decides
        // from the cursor and travel whether to dock, and null means no docking.
        if (workspace == null || !IsVisible || edgeTab != null || WindowState != WindowState.Normal) return false;
        NoteTheme colors = NoteTheme.All.FirstOrDefault(item => item.Id == themeId)
            ?? NoteTheme.Current();
        // The caption comes from the plain text of the whole document.
        string caption = NoteEdgeTab.FirstLineCaption(
            new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd).Text);
        edgeTab = workspace.CreateEdgeTab(this, cursor, travel, caption, colors);
        if (edgeTab == null) return false;
        edgeTab.Show();
        // The window is hidden, not closed, so the document and its unsaved state remain.
        Hide();
        return true;
    }

    /// <summary>
    /// While a capture is active, the chrome is left alone. Any engaged state shows the chrome and
    /// resets the idle timer. Otherwise it hides after 5 s idle, at the first tick at or after t0 +
    /// 5 s.
    /// </summary>
    void UpdateChromeVisibility() {
        if (workspace?.IsCaptureActive?.Invoke() ?? false) return;
        if (!IsVisible || IsActive || IsMouseOver || IsMovingNote || IsMoreOpen || IsToolsPopupOpen) {
            RevealChrome();
            return;
        }
        DateTime now = DateTime.UtcNow;
        // The first idle tick records when the idle stretch began.
        inactiveSinceUtc ??= now;
        if (now - inactiveSinceUtc.Value >= TimeSpan.FromSeconds(5))
            SetChromeVisible(false);
    }

    void RevealChrome() {
        inactiveSinceUtc = null;
        SetChromeVisible(true);
    }

    /// <summary>
    /// Hidden keeps the bars' layout space, so the editor does not shift. Values are compared
    /// before assignment, so unchanged bars are not set again.
    /// </summary>
    void SetChromeVisible(bool visible) {
        var state = visible ? Visibility.Visible : Visibility.Hidden;
        // The open more panel covers the title bar.
        Visibility titleState = IsMoreOpen ? Visibility.Hidden : state;
        if (TitleChrome.Visibility != titleState) TitleChrome.Visibility = titleState;
        if (ToolsChrome.Visibility != state) ToolsChrome.Visibility = state;
    }

    /// <summary>
    /// False when the popup has never been created.
    /// </summary>
    bool IsToolsPopupOpen => toolsPopup?.IsOpen == true;

    /// <summary>
    /// Hovering opens the popup after 180 ms, and leaving closes it after 240 ms unless it was
    /// opened by click. Outside clicks, Escape, deactivation, hiding, moving and closing close it
    /// in either case.
    /// </summary>
    void ConnectToolsPopup() {
        DesktopToolsButton.MouseEnter += (_, _) => {
            toolsLeave.Stop();
            // When the workspace cannot open tools, hovering does nothing, and a click opens the
            // tools window instead.
            if (workspace.CanOpenTools && !IsToolsPopupOpen)
                toolsHover.Start();
        };
        DesktopToolsButton.MouseLeave += (_, _) => {
            toolsHover.Stop();
            if (IsToolsPopupOpen && !toolsOpenedByClick)
                toolsLeave.Start();
        };
        toolsHover.Tick += (_, _) => {
            toolsHover.Stop();
            // The hover is checked again when the timer fires, so a brief pass over the button
            // opens nothing.
            if (IsVisible && DesktopToolsButton.IsMouseOver && workspace.CanOpenTools)
                OpenToolsPopup(false);
        };
        toolsLeave.Tick += (_, _) => {
            toolsLeave.Stop();
            // A pointer that moved into the popup keeps it open.
            if (!toolsOpenedByClick && !DesktopToolsButton.IsMouseOver
                && toolsPopup?.Child.IsMouseOver != true)
                CloseToolsPopup();
        };
        // A press on the tools button itself is left to DesktopToolsClick.
        PreviewMouseDown += (_, _) => {
            // Clicking elsewhere dismisses the popup, like a normal desktop flyout.
            if (!DesktopToolsButton.IsMouseOver) CloseToolsPopup();
        };
        PreviewKeyDown += CloseToolsOnEscape;
        Deactivated += (_, _) => CloseToolsPopup();
        IsVisibleChanged += (_, _) => {
            if (!IsVisible) CloseToolsPopup();
        };
        // Moving the window closes the popup instead of repositioning it.
        LocationChanged += (_, _) => CloseToolsPopup();
        Closed += (_, _) => CloseToolsPopup();
    }

    void DesktopToolsClick(object sender, RoutedEventArgs args) {
        if (workspace == null) return;
        // Without popup support, the click opens the tools window directly.
        if (!workspace.CanOpenTools) {
            CloseToolsPopup();
            ApplyCardTheme();
            workspace.ShowTools();
            return;
        }
        // A click closes only a click-opened popup. A hover-opened one becomes click-opened
        // through OpenToolsPopup(true).
        if (IsToolsPopupOpen && toolsOpenedByClick) {
            CloseToolsPopup();
            return;
        }
        OpenToolsPopup(true);
    }

    void OpenToolsPopup(bool byClick) {
        toolsHover.Stop();
        if (!IsVisible) return;
        ApplyCardTheme();
        // Records whether a click opened the popup, which decides if leaving the button closes it.
        toolsOpenedByClick = byClick;
        HideMorePanel();
        RevealChrome();
        NoteToolsPopup popup = GetToolsPopup();
        // The button stays highlighted through resource references that follow the theme, and its
        // tooltip is turned off while the popup is open.
        DesktopToolsButton.SetResourceReference(Control.BackgroundProperty, "NoteToolSelectedBrush");
        DesktopToolsButton.SetResourceReference(Control.ForegroundProperty, "NoteIconHoverBrush");
        ToolTipService.SetIsEnabled(DesktopToolsButton, false);
        popup.IsOpen = true;
        // A click with the pointer away from the button means keyboard activation. Focus then
        // moves to the first entry after input-priority work, if the popup is still open.
        if (byClick && !DesktopToolsButton.IsMouseOver) {
            // A keyboard-opened popup moves focus to its first entry.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                if (popup.IsOpen) popup.FileTransfer.Focus();
            }));
        }
    }

    /// <summary>
    /// Created once and reused. Its action closes the popup and opens the tools window.
    /// </summary>
    NoteToolsPopup GetToolsPopup() {
        if (toolsPopup != null) return toolsPopup;
        toolsPopup = new NoteToolsPopup(DesktopToolsButton, () => {
            CloseToolsPopup();
            ApplyCardTheme();
            workspace.ShowTools();
        });
        // Entering the popup cancels a pending close, and leaving it restarts the close timer for
        // a hover-opened popup.
        toolsPopup.Child.MouseEnter += (_, _) => toolsLeave.Stop();
        toolsPopup.Child.MouseLeave += (_, _) => {
            if (!toolsOpenedByClick) toolsLeave.Start();
        };
        toolsPopup.Child.PreviewKeyDown += CloseToolsOnEscape;
        return toolsPopup;
    }

    void CloseToolsOnEscape(object sender, KeyEventArgs args) {
        if (!IsToolsPopupOpen || args.Key != Key.Escape) return;
        CloseToolsPopup();
        DesktopToolsButton.Focus();
        args.Handled = true;
    }

    /// <summary>
    /// Closes the popup and returns the button to its normal look.
    /// </summary>
    void CloseToolsPopup() {
        toolsHover.Stop();
        toolsLeave.Stop();
        // Both timers are stopped even when the popup is closed, so a pending hover cannot reopen
        // it.
        if (!IsToolsPopupOpen) return;
        toolsPopup.IsOpen = false;
        toolsOpenedByClick = false;
        DesktopToolsButton.ClearValue(Control.BackgroundProperty);
        DesktopToolsButton.ClearValue(Control.ForegroundProperty);
        ToolTipService.SetIsEnabled(DesktopToolsButton, true);
    }
}
}
