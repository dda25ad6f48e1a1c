/*
 * Hosts one rich-text note card: the editor with formatting toggles, checklists, image import and
 * resize, translation, to-do creation, theme switching, and the More and Tools popups. The
 * constructor wires editor behaviour that works without a workspace; in that standalone mode,
 * Ctrl+O and Ctrl+S use RTF file dialogs. Connect binds the window to a NoteWorkspace, loads or
 * seeds the note, adds the save-on-close and IME tracking handlers, and starts a 500 ms autosave
 * timer. Edits go through MarkEdited, which sets dirty and the idle and deadline times that
 * CheckAutoSave polls, and SaveCurrentNoteSafe writes through the workspace repository. The
 * composing flag gates saving, checklist keys and wheel scrolling, and the title chrome fades with
 * window activation while the tools row collapses when the frame is too narrow.
 */
using System;
using System.Collections.Generic;
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Runtime;
using VelleTix.Windows.Todos;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace VelleTix.Windows.Notes
{
/// <summary>
/// A note card window.
/// </summary>
internal partial class NoteWindow : Window, ICloudNote
{
    /// <summary>
    /// Each entry is (menu label, shortcut text, command). CreateEditorMenu and RefreshEditorMenu
    /// index menu.Items by this array's order and cast each item back to MenuItem, so entries and
    /// menu items must stay one-to-one.
    /// </summary>
    private static readonly (string, string, RoutedCommand)[] EditorMenuActions =
    {
        ("复制", "Ctrl+C", ApplicationCommands.Copy),
        ("粘贴", "Ctrl+V", ApplicationCommands.Paste),
        ("剪切", "Ctrl+X", ApplicationCommands.Cut),
        ("删除", "Delete", EditingCommands.Delete)
    };
    /// <summary>
    /// Compared case-insensitively, so ".PNG" and ".png" both match. The entries keep the leading
    /// dot because Path.GetExtension returns it.
    /// </summary>
    private static readonly HashSet<string> ImageFileExtensions = new HashSet<string>(
        new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Result of the previous colour-emphasis toggle, handed back to NoteFormatting.ToggleEmphasis
    /// on the next one. It is cleared when the theme-bold path is used and when another document is
    /// loaded.
    /// </summary>
    private NoteFormatting.EmphasisChange lastEmphasis;
    /// <summary>
    /// Caret position recorded when bold was switched on with an empty selection. While the caret
    /// stays there, PrepareContinuingText leaves the typing formatting alone, so the next typed
    /// characters keep the bold.
    /// </summary>
    private TextPointer boldTypingEnd;
    /// <summary>
    /// Document and theme id that RefreshFormattingTheme last applied emphasis colours to; the work
    /// is redone only when either one changes.
    /// </summary>
    private FlowDocument formattingDocument;
    /// <summary>
    /// Starts at -1 so the first RefreshFormattingTheme call always applies the theme.
    /// </summary>
    private int formattingTheme = -1;
    /// <summary>
    /// Authored height of the tools row. It is captured before UpdateToolsWidth can set the row to
    /// zero, so the row can be restored later.
    /// </summary>
    private readonly GridLength toolsRowHeight;
    /// <summary>
    /// Image currently selected for resizing. DismissImageResize clears this together with the
    /// adorner field below.
    /// </summary>
    private Image selectedImage;
    private NoteImageAdorner imageResize;
    /// <summary>
    /// Batch and size limits enforced by TryInsertImageFiles and OpenImageFile for file imports
    /// from paste or drop.
    /// </summary>
    private const int MaxImportFiles = 16;
    private const int MaxImportFrames = 256;
    /// <summary>
    /// 24 MiB per file and 64 MiB for the whole batch, so at most two files of the full per-file
    /// size fit in one import.
    /// </summary>
    private const long MaxImportFileBytes = 24L * 1024 * 1024;
    private const long MaxImportBatchBytes = 64L * 1024 * 1024;
    /// <summary>
    /// 16,000,000 pixels per image (a 4000×4000 image is exactly at the limit). The 32,000,000
    /// batch limit allows two such images.
    /// </summary>
    private const long MaxImportImagePixels = 16000000;
    private const long MaxImportBatchPixels = 32000000;
    /// <summary>
    /// Gives each Image its own menu, kept alive only as long as the image itself, without this
    /// window holding removed images alive.
    /// </summary>
    private readonly ConditionalWeakTable<Image, ContextMenu> imageMenus =
        new ConditionalWeakTable<Image, ContextMenu>();
    private Popup morePopup;
    private NoteWorkspace workspace;
    /// <summary>
    /// Created and started by Connect, so it is null in a standalone window.
    /// </summary>
    private DispatcherTimer autoSave;
    /// <summary>
    /// Non-null while the window is hidden behind an edge tab; DockAtEdge refuses to create a
    /// second tab.
    /// </summary>
    private NoteEdgeTab edgeTab;
    private WindowTitleDrag titleDrag;
    /// <summary>
    /// Null for a new note until its first successful save allocates a file path.
    /// </summary>
    private string path;
    private bool dirty;
    /// <summary>
    /// True while LoadSavedDocument swaps the editor's document, so the TextChanged handler does
    /// not count the swap as an edit.
    /// </summary>
    private bool replacingDocument;
    /// <summary>
    /// Set by DiscardAndClose. It skips the save in SaveBeforeClosing, and it makes a new to-do
    /// carry no note path.
    /// </summary>
    private bool discarding;
    /// <summary>
    /// True between an IME composition's start or update and its committed text or the editor
    /// losing focus.
    /// </summary>
    private bool composing;
    private int themeId;
    /// <summary>
    /// Once true, UpdateDefaultTheme leaves the note's theme alone and only refreshes body
    /// formatting.
    /// </summary>
    private bool independentTheme;
    /// <summary>
    /// Idle save time: two seconds after the latest edit. Scrolling and IME commits move it later
    /// or earlier.
    /// </summary>
    private DateTime saveAfterUtc;
    /// <summary>
    /// Latest save time: fifteen seconds after the first edit since the last save, so continuous
    /// typing still gets saved.
    /// </summary>
    private DateTime saveDeadlineUtc;
    /// <summary>
    /// Earliest retry time after a failed save; MinValue means no wait.
    /// </summary>
    private DateTime retrySaveAfterUtc;
    /// <summary>
    /// When CheckAutoSave clears the saved status text.
    /// </summary>
    private DateTime savedStatusUntilUtc;
    /// <summary>
    /// Used as the new note's creation time and as the input for its file path on first save.
    /// </summary>
    private readonly DateTime createdAtUtc = DateTime.UtcNow;
    // Title chrome slides 5 px while it fades in and out.
    private const double TitleSlideDistance = 5;
    /// <summary>
    /// Generation counter for chrome fades. Each transition or direct set increments it, so a
    /// finished animation only applies its end state if no later change has started.
    /// </summary>
    private int chromeTransition;
    private bool chromeVisible = true;

    // The tools row is collapsed when the toolbar does not fit.
    private bool toolsFit = true;
    /// <summary>
    /// Created lazily by GetToolsPopup.
    /// </summary>
    private NoteToolsPopup toolsPopup;
    /// <summary>
    /// True when a click opened the tools popup. Such a popup ignores hover-leave closing and stays
    /// open until it is closed explicitly.
    /// </summary>
    private bool toolsOpenedByClick;
    private readonly DispatcherTimer toolsHover = new DispatcherTimer
    {
        // Open after a preview intent without making the control feel sticky.
        Interval = TimeSpan.FromMilliseconds(180)
    };
    private readonly DispatcherTimer toolsLeave = new DispatcherTimer
    {
        // Gives the pointer time to cross from gear to popup without a gap.
        Interval = TimeSpan.FromMilliseconds(240)
    };

    public NoteWindow()
    {
        // Set up here is only editor behaviour that needs no workspace. Connect later adds saving,
        // IME tracking and the popups.
        InitializeComponent();
        Editor.FontFamily = NoteFormatting.BodyFontFamily;
        ApplyBodyFormatting(NoteTheme.Current());
        // Captured after InitializeComponent and before the SizeChanged handler below can collapse
        // the row to zero.
        toolsRowHeight = ToolsRow.Height;
        NoteFrame.SizeChanged += delegate(object sender, SizeChangedEventArgs args)
        {
            UpdateToolsWidth(args.NewSize.Width);
        };
        // Tooltips start with the first theme's colours; ApplyNoteTheme recolours them once the
        // note's own theme is known.
        ApplyToolbarToolTips(NoteTheme.All[0]);
        Editor.ContextMenu = CreateEditorMenu();
        NoteChecklist.Attach(Editor);
        new NoteWindowChrome(this);

        // With a workspace these commands open the catalog and save the note. Without one, they
        // open and save RTF files through dialogs.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenSample));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCopy));
        // Any selection change drops the image resize adorner. This is why SelectImage changes the
        // selection first and creates the adorner only afterwards.
        Editor.SelectionChanged += delegate(object sender, RoutedEventArgs args)
        {
            DismissImageResize();
            RefreshFormattingSelection();
        };
        Editor.TextChanged += delegate(object sender, TextChangedEventArgs args)
        {
            RefreshFormattingSelection();
        };
        // These are added before Connect's composing handlers on the same events. They therefore
        // run while composing still holds its earlier value: false at composition start, true at
        // the commit.
        TextCompositionManager.AddPreviewTextInputStartHandler(Editor, PrepareEmphasisInput);
        TextCompositionManager.AddPreviewTextInputHandler(Editor, PrepareEmphasisInput);
        Editor.PreviewKeyDown += delegate(object sender, KeyEventArgs args)
        {
            // An unmodified Space at a checklist marker toggles the box instead of typing a space.
            // It is not checked during IME composition.
            if (!composing && args.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None
                && NoteChecklist.TryToggleAtCaret(Editor))
            {
                args.Handled = true;
            }
            else if (args.Key == Key.ImeProcessed ||
                     args.Key == Key.Space
                     && (Keyboard.Modifiers == ModifierKeys.None ||
                         Keyboard.Modifiers == ModifierKeys.Shift))
            {
                PrepareContinuingText();
            }
        };
        // Copy and cut of scaled bullet lists run without the scaling;
        // checklist Enter and Backspace are handled before the editor.
        CommandManager.AddPreviewExecutedHandler(Editor, delegate(object sender, ExecutedRoutedEventArgs args)
        {
            // Copy or cut of a selection containing bullets, in a document that scales bullets, is
            // marked handled and run again inside WithoutBulletScaling, so the editor does not run
            // it a second time.
            if ((args.Command == ApplicationCommands.Copy || args.Command == ApplicationCommands.Cut) &&
                NoteListLayout.GetScaleBullets(Editor.Document) &&
                NoteChecklist.SelectionContainsBullets(Editor))
            {
                args.Handled = true;
                NoteListLayout.WithoutBulletScaling(
                    Editor.Document,
                    delegate { ((RoutedCommand)args.Command).Execute(args.Parameter, Editor); });
                return;
            }
            // Because && binds tighter than ||, TryEnter runs only for a paragraph break and
            // TryBackspace only for Backspace. Neither runs while composing.
            if (!composing && (args.Command == EditingCommands.EnterParagraphBreak
                    && NoteChecklist.TryEnter(Editor)
                || args.Command == EditingCommands.Backspace
                    && NoteChecklist.TryBackspace(Editor)))
            {
                args.Handled = true;
            }
            else if (args.Command == EditingCommands.EnterParagraphBreak ||
                     args.Command == EditingCommands.EnterLineBreak)
            {
                PrepareContinuingText();
            }
        });
        // The final true asks for events that are already handled, so bold and list toggles the
        // editor completed itself still refresh the buttons.
        Editor.AddHandler(
            CommandManager.ExecutedEvent,
            new ExecutedRoutedEventHandler(delegate(object sender, ExecutedRoutedEventArgs args)
            {
                if (args.Command == EditingCommands.ToggleBold)
                {
                    // Only when bold was just turned on at an empty selection. An offset-0 pointer
                    // with forward gravity stays after text typed at it, so it tracks the end of
                    // the bold run being typed.
                    boldTypingEnd = Editor.Selection.IsEmpty
                        && FontWeights.Bold.Equals(
                            Editor.Selection.GetPropertyValue(TextElement.FontWeightProperty))
                        ? Editor.CaretPosition.GetPositionAtOffset(0, LogicalDirection.Forward)
                        : null;
                }
                if (args.Command == EditingCommands.ToggleBold ||
                    args.Command == EditingCommands.ToggleBullets ||
                    args.Command == EditingCommands.ToggleNumbering)
                {
                    RefreshFormattingSelection();
                }
            }),
            true);
        // Sets the button states once before any selection or text event has fired.
        RefreshFormattingSelection();

        Loaded += delegate
        {
            Editor.Focus();
            // Sets the chrome to match the current activation directly, without animating.
            SetChromeVisible(IsActive);
        };
        Activated += delegate { TransitionChrome(true); };
        Deactivated += delegate { TransitionChrome(false); };
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void NewNoteClick(object sender, RoutedEventArgs e)
    {
        // A standalone window opens another unconnected window; a connected one lets the workspace
        // create the note.
        if (workspace != null) workspace.New(null);
        else new NoteWindow().Show();
    }

    private void TogglePinClick(object sender, RoutedEventArgs e)
    {
        // The pin applies at once. Only a saved note outside incognito mode records it, and a
        // write failure leaves the window pinned with a status message.
        Topmost = !Topmost;
        if (workspace != null && path != null && !Storage.Incognito)
        {
            try
            {
                workspace.Repository.SaveMetadata(path, NotePlacement.Capture(this, themeId));
                Storage.NotifyNotesChanged();
            }
            catch (IOException error)
            {
                Program.LogError(error);
                SaveStatus.Text = "置顶状态未保存";
            }
        }
    }

    private void ToggleStrikeClick(object sender, RoutedEventArgs e)
    {
        NoteFormatting.ToggleStrikethrough(Editor);
        Editor.Focus();
        RefreshFormattingSelection();
    }

    private void ToggleEmphasisClick(object sender, RoutedEventArgs e)
    {
        // A read-only editor ignores the emphasis button entirely.
        if (Editor.IsReadOnly)
        {
            return;
        }
        Editor.Focus();
        // NoteFormatting.EmphasisTarget supplies the range to emphasise. Null means there is no
        // text to act on, and the status line says so.
        TextRange target = NoteFormatting.EmphasisTarget(Editor);
        if (target == null)
        {
            SaveStatus.Text = "本行无文字";
            RefreshFormattingSelection();
            return;
        }
        TextSelection selection = Editor.Selection;
        // A caret with no selection is remembered, the target range is selected temporarily, and
        // the finally block puts the caret back. The toggle therefore acts on the target range
        // without leaving it selected.
        TextPointer caret = selection.IsEmpty ? Editor.CaretPosition : null;
        boldTypingEnd = null;
        try
        {
            if (caret != null)
            {
                selection.Select(target.Start, target.End);
            }
            // The setting "theme" uses the editor's native bold command and forgets any colour
            // state. Any other value goes through NoteFormatting with the previous change so it
            // can be toggled back.
            string color = InitConfig.GetConfigValue("editorEmphasisColor");
            if (color == "theme")
            {
                lastEmphasis = null;
                RoutedUICommand emphasis = EditingCommands.ToggleBold;
                if (emphasis.CanExecute(null, Editor)) emphasis.Execute(null, Editor);
            }
            else
            {
                lastEmphasis = NoteFormatting.ToggleEmphasis(
                    Editor,
                    NoteTheme.All[themeId],
                    color,
                    true,
                    lastEmphasis);
            }
        }
        finally
        {
            if (caret != null)
            {
                Editor.CaretPosition = caret;
            }
            RefreshFormattingSelection();
        }
    }

    private void PrepareEmphasisInput(object sender, TextCompositionEventArgs args)
    {
        PrepareContinuingText();
    }

    private void PrepareContinuingText()
    {
        // Nothing is reset during IME composition; the commit is handled when composing is false
        // again.
        if (composing)
        {
            return;
        }
        if (boldTypingEnd != null && Editor.Selection.IsEmpty)
        {
            TextPointer caret = Editor.CaretPosition;
            // Both positions are normalised to their backward insertion positions before
            // comparing. Pointers that differ only across element boundaries therefore still count
            // as the same caret spot.
            if (caret.IsInSameDocument(boldTypingEnd) &&
                caret.GetInsertionPosition(LogicalDirection.Backward)
                    .CompareTo(boldTypingEnd.GetInsertionPosition(LogicalDirection.Backward)) == 0)
            {
                return;
            }
        }
        // Once the caret has left the bold typing point, or no bold was pending, the marker is
        // dropped and the body continuation formatting is applied.
        boldTypingEnd = null;
        NoteFormatting.PrepareBodyContinuation(Editor);
    }

    private void ToggleListClick(object sender, RoutedEventArgs e)
    {
        Editor.Focus();
        // The setting "checklist" uses the checklist toggle. Other values use the native list,
        // numbered only for "number", so any unknown value gives bullets.
        string style = InitConfig.GetConfigValue("editorListStyle");
        if (style == "checklist")
        {
            NoteChecklist.Toggle(Editor);
        }
        else
        {
            NoteChecklist.ToggleNative(Editor, style == "number");
        }
        RefreshFormattingSelection();
    }

    private void RefreshFormattingSelection()
    {
        // Settings are read on every refresh, so a changed list or emphasis setting shows on the
        // next selection or text change without a reload.
        string listStyle = InitConfig.GetConfigValue("editorListStyle");
        bool numbered = listStyle == "number";
        bool checklist = listStyle == "checklist";
        SetFormattingLabel(BulletButton, checklist ? "项目符号（勾选清单）" :
            numbered ? "项目符号（自动编号）" : "项目符号（圆点）");
        string emphasisColor = InitConfig.GetConfigValue("editorEmphasisColor");
        bool dynamicEmphasis = emphasisColor == "theme";
        BulletButton.IsChecked = checklist
            ? NoteChecklist.IsActive(Editor)
            : NoteChecklist.IsNativeActive(Editor, numbered);
        BoldButton.IsEnabled = !Editor.IsReadOnly;
        // The emphasis target is looked up only when the editor is editable, so a read-only editor
        // always shows Bold unchecked.
        TextRange emphasis = BoldButton.IsEnabled ? NoteFormatting.EmphasisTarget(Editor) : null;
        // In theme mode the button reflects bold weight on the target; otherwise it reflects
        // NoteFormatting's check of the configured emphasis colour.
        BoldButton.IsChecked = emphasis != null && (dynamicEmphasis
            ? FontWeights.Bold.Equals(emphasis.GetPropertyValue(TextElement.FontWeightProperty))
            : NoteFormatting.IsEmphasisActive(emphasis, emphasisColor, true));
        StrikeButton.IsChecked = NoteFormatting.IsStrikethrough(Editor.Selection);
    }

    private static void SetFormattingLabel(ToggleButton button, string label)
    {
        // Returns early when the label is unchanged, so the automation name and tooltip are not
        // rewritten on every caret move.
        if (AutomationProperties.GetName(button) == label)
        {
            return;
        }
        AutomationProperties.SetName(button, label);
        RoundedToolTip tip = button.ToolTip as RoundedToolTip;
        if (tip != null)
        {
            tip.Content = label;
        }
    }

    private void RefreshFormattingTheme(NoteTheme theme)
    {
        // Inheritance and emphasis colours are reapplied only on a new document or theme.
        // Switching theme 2 to 3 on the same document reapplies them but keeps lastEmphasis;
        // loading another document resets it.
        if (!object.ReferenceEquals(formattingDocument, Editor.Document) ||
            formattingTheme != theme.Id)
        {
            if (!object.ReferenceEquals(formattingDocument, Editor.Document))
            {
                // A different document starts without the previous emphasis state.
                lastEmphasis = null;
                boldTypingEnd = null;
            }
            formattingDocument = Editor.Document;
            formattingTheme = theme.Id;
            NoteDocumentColors.RestoreThemeInheritance(Editor.Document);
            NoteFormatting.ApplyEmphasisTheme(Editor.Document, theme);
        }
        RefreshFormattingSelection();
    }

    private void OpenSample(object sender, ExecutedRoutedEventArgs e)
    {
        if (workspace != null)
        {
            // With a workspace, Ctrl+O shows the catalog under this note's card theme instead of a
            // file dialog.
            ApplyCardTheme();
            workspace.ShowCatalog();
            return;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Title = "打开测试便签";
        dialog.Filter = "RTF 便签 (*.rtf)|*.rtf";
        dialog.CheckFileExists = true;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using (FileStream stream = File.OpenRead(dialog.FileName))
            {
                var document = NoteDocumentRtf.Read(stream);
                // Keep the editor's page padding.
                document.PagePadding = Editor.Document.PagePadding;
                Editor.Document = document;
                // The document was replaced, so this resets the emphasis state and reapplies theme
                // colours to the loaded content.
                RefreshFormattingTheme(NoteTheme.All[themeId]);
            }
            Editor.Focus();
        }
        catch (Exception error) when (IsFileError(error))
        {
            DesktopDialog.Show("打开测试便签", "无法打开这份便签。请检查文件是否为有效的 RTF。", this);
        }
    }

    private void SaveCopy(object sender, ExecutedRoutedEventArgs e)
    {
        if (workspace != null)
        {
            // A connected window treats Ctrl+S as an immediate note save.
            SaveCurrentNoteSafe();
            return;
        }
        SaveFileDialog dialog = new SaveFileDialog();
        dialog.Title = "保存测试副本";
        dialog.Filter = "RTF 便签 (*.rtf)|*.rtf";
        dialog.DefaultExt = ".rtf";
        dialog.FileName = "便签副本.rtf";
        dialog.InitialDirectory = Path.GetTempPath();
        dialog.OverwritePrompt = false;
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The RTF is written to memory first, so a serialisation failure never leaves a
            // partial file on disk.
            using (MemoryStream buffer = new MemoryStream())
            {
                NoteDocumentRtf.Write(Editor.Document, buffer);
                buffer.Position = 0;
                // CreateNew fails with an IOException when the file exists. That exception is
                // caught below, so an existing file is never overwritten, which matches
                // OverwritePrompt being off.
                using (FileStream stream = new FileStream(dialog.FileName, FileMode.CreateNew,
                    FileAccess.Write))
                {
                    buffer.CopyTo(stream);
                }
            }
        }
        catch (Exception error) when (IsFileError(error))
        {
            DesktopDialog.Show("无法保存测试副本", "请另选可写入的位置或文件名。原文件会保留。", this);
        }
    }

    private static bool IsFileError(Exception error)
    {
        // These exception types count as expected file-format or access failures and show a
        // dialog; any other exception propagates to the caller.
        return error is IOException || error is InvalidDataException ||
               error is UnauthorizedAccessException || error is ArgumentException ||
               error is FormatException;
    }

    private void CaptureClick(object sender, RoutedEventArgs e)
    {
        if (workspace == null)
        {
            return;
        }
        ApplyCardTheme();
        workspace.Capture();
    }

    private async void TranslateClick(object sender, RoutedEventArgs e)
    {
        // Text without any letter, such as only digits or punctuation, is not sent for
        // translation.
        string source = Editor.Selection.Text;
        if (string.IsNullOrWhiteSpace(source) || !source.Any(char.IsLetter))
        {
            SaveStatus.Text = "请选中文字";
            return;
        }
        // Any character in U+3400 to U+9FFF sends the text to English, otherwise to Chinese. For
        // example, "Hello 世界" is translated to English.
        bool chinese = source.Any(delegate(char c) { return c >= '\u3400' && c <= '\u9FFF'; });
        // The selection end is captured to detect, after the await, whether the user moved the
        // selection during translation.
        TextPointer end = Editor.Selection.End;
        TranslateButton.IsEnabled = false;
        SaveStatus.Text = "翻译中";
        try
        {
            // The translator runs on a worker thread. The awaiting handler resumes on the UI
            // thread, where the editor can be touched again.
            string translation = await Task.Run(delegate
            {
                Translator translator = new Translator();
                return translator.Translate(source, "auto", chinese ? "en" : "zh");
            });
            // The window may have closed while waiting; its editor is then left untouched.
            if (!IsLoaded)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(translation))
            {
                SaveStatus.Text = "翻译失败";
                return;
            }
            // The result is inserted only if both the selected text and its end position are
            // unchanged. Otherwise it is dropped with a status message.
            if (Editor.Selection.Text != source || Editor.Selection.End.CompareTo(end) != 0)
            {
                SaveStatus.Text = "选区已变化";
                return;
            }
            InsertTranslation(end, translation);
        }
        catch (Exception error)
        {
            Program.LogError(error);
            SaveStatus.Text = "翻译失败";
        }
        finally
        {
            TranslateButton.IsEnabled = true;
        }
    }

    private void InsertTranslation(TextPointer end, string translation)
    {
        TextPointer position = end.GetInsertionPosition(LogicalDirection.Backward);
        // Trims the result and normalises CRLF and lone CR to LF before splitting. For example,
        // "a\r\nb" gives two lines, and a blank line in the middle gives an empty entry.
        string[] lines = translation.Trim().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Begin and End change wrap all inserted lines into one change, so a single undo removes
        // the whole translation.
        Editor.BeginChange();
        try
        {
            foreach (string line in lines)
            {
                // Each line starts after a new line break placed at the running position. An empty
                // line still adds its break, so blank lines in the translation survive.
                position = position.InsertLineBreak().GetPositionAtOffset(0, LogicalDirection.Forward);
                if (line.Length > 0)
                {
                    position.InsertTextInRun(line);
                }
            }
            Editor.Selection.Select(position, position);
        }
        finally
        {
            Editor.EndChange();
        }
    }

    private void TodoClick(object sender, RoutedEventArgs e)
    {
        if (workspace == null)
        {
            return;
        }
        ApplyCardTheme();
        // Without a usable selection the button opens the to-do list instead of the editor.
        string content = GetTodoSelection();
        if (content == null)
        {
            workspace.ShowTodos();
            return;
        }
        TodoEditor editor = new TodoEditor(content, default(DateTime?), RepeatRule.None, false, false);
        editor.Confirmed += delegate(object confirmSender, CancelEventArgs args)
        {
            // The note is saved first so the to-do can reference its path. If the save fails, the
            // dialog's confirmation is cancelled and it stays open.
            if (!discarding && !SaveCurrentNoteSafe())
            {
                args.Cancel = true;
                return;
            }
            // A discarded note passes no path, so the to-do is not tied to a file that is about to
            // be dropped.
            TodoItem item = TodoStore.AddDetailed(
                editor.TodoText,
                editor.Due,
                editor.Repeat,
                editor.Priority,
                null,
                false,
                discarding ? null : path,
                content.Trim());
            ApplyCardTheme();
            workspace.OnTodoCreated(item);
        };
        editor.ShowBeside(this);
    }

    // Make-to-do accepts only a real note selection. An empty or
    // whitespace-only selection must not become todo text.
    private string GetTodoSelection()
    {
        if (Editor.Selection.IsEmpty)
        {
            return null;
        }
        string selected = Editor.Selection.Text;
        return string.IsNullOrWhiteSpace(selected) ? null : selected;
    }

    private static void OpenNoteLink(object sender, RequestNavigateEventArgs e)
    {
        // Only absolute http and https links are opened. Other schemes return with Handled still
        // false, leaving the event to other handlers.
        if (!e.Uri.IsAbsoluteUri ||
            (e.Uri.Scheme != Uri.UriSchemeHttps && e.Uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }
        e.Handled = true;
        try
        {
            // UseShellExecute hands the URL to the system's default handler; start failures are
            // only logged.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            Program.LogError(error);
        }
    }

    // Give every embedded image of a loaded document its image menu.
    private void AttachDocumentImageCommands()
    {
        // The resize adorner and selected image belong to the previous document and are dropped
        // before the walk.
        DismissImageResize();
        // Walks every context position of the document. Each embedded element that is an Image
        // gets its per-image menu.
        for (TextPointer position = Editor.Document.ContentStart; position != null;
             position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.EmbeddedElement)
            {
                continue;
            }
            Image image = position.GetAdjacentElement(LogicalDirection.Forward) as Image;
            if (image != null) AddImageCommands(image);
        }
    }

    private void AddImageCommands(Image image)
    {
        // Only bitmap-backed images get menus; images with other sources keep whatever menu they
        // had.
        if (!(image.Source is BitmapSource))
        {
            return;
        }
        // Each image keeps one menu of its own that targets that image.
        ContextMenu menu = imageMenus.GetValue(image, CreateEditorMenu);
        if (!ReferenceEquals(image.ContextMenu, menu))
        {
            image.ContextMenu = menu;
        }
    }

    private ContextMenu CreateEditorMenu(Image image = null)
    {
        // DesktopTrayMenu.Create gets (label, action) pairs. Each action captures the command and
        // the optional image, so menus made for an image act on that image.
        ContextMenu menu = DesktopTrayMenu.Create(EditorMenuActions.Select(
            delegate((string, string, RoutedCommand) action)
            {
            return (action.Item1, new Action(delegate
            {
                RunEditorMenuCommand(action.Item3, image);
            }));
            }).ToArray());
        AutomationProperties.SetName(menu, image == null ? "正文菜单" : "图片菜单");
        // Each item's header is replaced by a row with the shortcut docked right. This relies on
        // Create returning one MenuItem per action in array order.
        for (int i = 0; i < EditorMenuActions.Length; i++)
        {
            MenuItem item = (MenuItem)menu.Items[i];
            (string, string, RoutedCommand) action = EditorMenuActions[i];
            DockPanel row = new DockPanel();
            TextBlock shortcut = new TextBlock();
            shortcut.Text = action.Item2;
            shortcut.FontSize = 11;
            shortcut.Margin = new Thickness(15, 0, 0, 0);
            shortcut.VerticalAlignment = VerticalAlignment.Center;
            shortcut.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            DockPanel.SetDock(shortcut, Dock.Right);
            row.Children.Add(shortcut);
            TextBlock label = new TextBlock();
            label.Text = action.Item1;
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            item.Header = row;
            item.MinHeight = 23;
            item.InputGestureText = action.Item2;
            AutomationProperties.SetName(item, action.Item1);
            AutomationProperties.SetAcceleratorKey(item, action.Item2);
        }
        // Enablement is recomputed every time the menu opens, because selection and clipboard
        // state change between openings.
        menu.Opened += delegate { RefreshEditorMenu(menu); };
        return menu;
    }

    private void RefreshEditorMenu(ContextMenu menu)
    {
        if (workspace != null)
        {
            // A connected note applies its card theme first so the shared menu style matches it.
            ApplyCardTheme();
        }
        for (int i = 0; i < EditorMenuActions.Length; i++)
        {
            MenuItem item = (MenuItem)menu.Items[i];
            try
            {
                // Asking Paste whether it can run may touch the clipboard. A clipboard
                // ExternalException disables that item instead of breaking the menu.
                item.IsEnabled = CanRunEditorMenuCommand(EditorMenuActions[i].Item3);
            }
            catch (ExternalException)
            {
                item.IsEnabled = false;
            }
        }
    }

    private bool CanRunEditorMenuCommand(RoutedCommand command)
    {
        // Copy, cut and delete need a non-empty selection; paste needs only the editor's own
        // CanExecute.
        return (command == ApplicationCommands.Paste || !Editor.Selection.IsEmpty) &&
               command.CanExecute(null, Editor);
    }

    private void RunEditorMenuCommand(RoutedCommand command, Image image)
    {
        // An image menu does nothing if its image has left the document. If another image is
        // selected, it selects its own image first.
        if (image != null)
        {
            // Re-select the menu's image so the command targets it.
            if (ImageContainer(image) == null || (!ReferenceEquals(image, selectedImage) && !SelectImage(image)))
            {
                return;
            }
        }
        try
        {
            if (CanRunEditorMenuCommand(command))
            {
                command.Execute(null, Editor);
            }
        }
        catch (ExternalException error)
        {
            ReportClipboardUnavailable(error);
        }
    }

    private void EditorImageClick(object sender, MouseButtonEventArgs args)
    {
        Visual clickTarget;
        // Presses on the resize adorner or its children are left entirely to the adorner.
        if (imageResize != null && (clickTarget = args.OriginalSource as Visual) != null &&
            (ReferenceEquals(clickTarget, imageResize) || imageResize.IsAncestorOf(clickTarget)))
        {
            // Presses on the resize adorner belong to the adorner.
            return;
        }
        // A single click on a checklist marker toggles it. Double clicks fall through to normal
        // selection.
        if (args.ClickCount == 1 && NoteChecklist.TryToggleAt(Editor, args.GetPosition(Editor)))
        {
            args.Handled = true;
            return;
        }
        Image image = args.OriginalSource as Image;
        if (image != null && SelectImage(image))
        {
            args.Handled = true;
            return;
        }
        // A click that neither toggled nor selected an image ends image selection.
        DismissImageResize();
    }

    private void PrepareImageMenu(object sender, MouseButtonEventArgs args)
    {
        FrameworkElement target = Editor;
        Image image = args.OriginalSource as Image;
        // A right-click on an image selects it and opens that image's own menu.
        if (image != null && SelectImage(image))
        {
            target = image;
        }
        else if (Editor.Selection.IsEmpty || selectedImage != null)
        {
            TextPointer caret = Editor.GetPositionFromPoint(args.GetPosition(Editor), true) ??
                                Editor.CaretPosition;
            DismissImageResize();
            Editor.Selection.Select(caret, caret);
        }
        PrepareEditorMenu(target, PlacementMode.MousePoint);
        args.Handled = true;
    }

    // A body menu opened from the keyboard drops below the current caret.
    private ContextMenu PrepareEditorMenu(FrameworkElement target, PlacementMode placement)
    {
        // Placement is set each time because the same menu opens both at the pointer and below the
        // caret.
        ContextMenu menu = target.ContextMenu;
        menu.PlacementTarget = target;
        menu.Placement = placement;
        // Only a keyboard-opened body menu uses the caret's character rectangle. All other cases
        // clear the rectangle so the placement mode alone decides.
        menu.PlacementRectangle = target == Editor && placement == PlacementMode.Bottom
            ? Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward)
            : Rect.Empty;
        return menu;
    }

    private TextElement ImageContainer(Image image)
    {
        // Returns the image's inline or block container only if it lies in the editor's current
        // document. A null image, another parent, or an image left in a replaced document gives
        // null.
        TextElement container = image?.Parent as TextElement;
        if (container is InlineUIContainer || container is BlockUIContainer)
        {
            if (container.ElementStart.IsInSameDocument(Editor.Document.ContentStart))
            {
                return container;
            }
        }
        return null;
    }

    private bool SelectImage(Image image)
    {
        TextElement container = ImageContainer(image);
        // Non-bitmap images and images outside the document cannot be selected.
        if (container == null || !(image.Source is BitmapSource))
        {
            return false;
        }
        // Give the editor focus before selecting the image.
        AddImageCommands(image);
        Editor.Focus();
        DismissImageResize();
        // The whole container is selected, so editor commands treat the image as one unit of
        // content.
        Editor.Selection.Select(container.ElementStart, container.ElementEnd);
        selectedImage = image;
        // The adorner's callback resizes this specific image, so a later selection change cannot
        // redirect it.
        imageResize = NoteImageAdorner.ShowOn(image, delegate(double width) { ResizeImageTo(image, width); });
        return true;
    }

    private void DeleteSelectedImage(object sender, KeyEventArgs args)
    {
        // Unmodified Delete removes the selected image. The handler is marked handled only when
        // the image was still in the document.
        if (selectedImage != null && args.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
        {
            args.Handled = DeleteImage(selectedImage);
        }
        else if (args.Key == Key.Apps ||
                 args.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            // The menu key opens the image menu for a selected image, and
            // otherwise the body menu below the caret.
            FrameworkElement placementTarget = ImageContainer(selectedImage) != null
                ? (FrameworkElement)selectedImage
                : Editor;
            ContextMenu menu = PrepareEditorMenu(placementTarget, PlacementMode.Bottom);
            menu.IsOpen = true;
            args.Handled = true;
        }
    }

    private bool DeleteImage(Image image)
    {
        TextElement container = ImageContainer(image);
        if (container == null)
        {
            return false;
        }
        if (ReferenceEquals(selectedImage, image))
        {
            DismissImageResize();
        }
        // Clearing the text of the range from the container's start to its end removes the
        // container itself.
        new TextRange(container.ElementStart, container.ElementEnd).Text = "";
        MarkEdited();
        return true;
    }

    private void ExecuteImageClipboardCommand(object sender, ExecutedRoutedEventArgs args)
    {
        if (args.Command == ApplicationCommands.Paste)
        {
            try
            {
                // Image files on the clipboard go through the import limits.
                args.Handled = !Editor.IsReadOnly && TryInsertImageFiles(Clipboard.GetDataObject());
            }
            catch (ExternalException error)
            {
                args.Handled = true;
                ReportClipboardUnavailable(error);
            }
            return;
        }
        if (args.Command != ApplicationCommands.Copy && args.Command != ApplicationCommands.Cut && args.Command != EditingCommands.Delete)
        {
            return;
        }
        // Copy, cut and delete go to the image only while a selected image is still in the
        // document; otherwise the editor handles them.
        Image image = selectedImage;
        if (ImageContainer(image) == null)
        {
            return;
        }
        // A selected image takes its own copy, cut and delete.
        args.Handled = true;
        if (args.Command == EditingCommands.Delete)
        {
            DeleteImage(image);
        }
        else if (args.Command == ApplicationCommands.Cut)
        {
            CutImage(image);
        }
        else
        {
            CopyImage(image);
        }
    }

    // Paste is enabled while the clipboard holds image files.
    private void CanExecuteImageFilePaste(object sender, CanExecuteRoutedEventArgs args)
    {
        // Only paste on an editable editor is affected. Other commands keep the editor's own
        // CanExecute answer.
        if (args.Command != ApplicationCommands.Paste || Editor.IsReadOnly)
        {
            return;
        }
        try
        {
            // A clipboard access failure leaves CanExecute unchanged rather than forcing it on.
            if (!HasImageFiles(Clipboard.GetDataObject())) return;
            args.CanExecute = true;
            args.Handled = true;
        }
        catch (ExternalException)
        {
        }
    }

    private bool CutImage(Image image)
    {
        // The image is deleted only after the copy succeeded, so a busy clipboard never loses the
        // image.
        return CopyImage(image) && DeleteImage(image);
    }

    // Copy the decoded image to the clipboard as a bitmap.
    private bool CopyImage(Image image)
    {
        if (ImageContainer(image) == null || !(image.Source is BitmapSource source))
        {
            return false;
        }
        try
        {
            // Puts the decoded bitmap on the clipboard rather than the original file bytes.
            Clipboard.SetImage(source);
            return true;
        }
        catch (ExternalException error)
        {
            ReportClipboardUnavailable(error);
            return false;
        }
    }

    private void ReportClipboardUnavailable(ExternalException error)
    {
        Program.LogError(error);
        SaveStatus.Text = "剪贴板忙，请重试";
    }

    private void ResizeImage(Image image, double factor)
    {
        // A NaN Width means automatic size, so the rendered width is the base. For example, a
        // 200-wide image at factor 1.12 becomes 224.
        double current = double.IsNaN(image.Width) ? image.ActualWidth : image.Width;
        ResizeImageTo(image, current * factor);
    }

    private void ResizeImageTo(Image image, double width)
    {
        // Clamps to between 24 and the editor width minus 12. With a 300-wide editor, a request of
        // 400 becomes 288 and 10 becomes 24. Below a 36-wide editor, the 24 minimum wins.
        double clamped = Math.Max(24, Math.Min(Editor.ActualWidth - 12, width));
        // An unchanged width with automatic height returns early, so repeated wheel notches at a
        // limit do not mark the note edited.
        if (image.Width == clamped && double.IsNaN(image.Height)) return;
        image.Width = clamped;
        // The height goes back to automatic so it follows the new width.
        image.Height = double.NaN;
        MarkEdited();
    }

    private void DismissImageResize()
    {
        // Both fields are cleared even when no adorner exists, so this is safe to call at any
        // time.
        if (imageResize != null) imageResize.Dismiss();
        imageResize = null;
        selectedImage = null;
    }

    // Pasted image files and bitmaps are inserted as images; RTF is left to
    // the editor.
    private void PasteImage(object sender, DataObjectPastingEventArgs e)
    {
        BitmapSource source;
        try
        {
            // Image files are tried first. If the data holds image paths, the editor's paste is
            // cancelled even when every file was rejected.
            if (TryInsertImageFiles(e.DataObject))
            {
                e.CancelCommand();
                return;
            }
            // RTF content is left to the editor even when a bitmap is also present, so formatted
            // text pastes keep their formatting.
            if (e.DataObject.GetDataPresent(DataFormats.Rtf))
            {
                return;
            }
            source = e.DataObject.GetData(DataFormats.Bitmap) as BitmapSource;
        }
        catch (ExternalException error)
        {
            e.CancelCommand();
            ReportClipboardUnavailable(error);
            return;
        }
        if (source == null)
        {
            return;
        }
        e.CancelCommand();
        // A single pasted bitmap goes through the same insertion as imported files.
        PasteBitmaps(new[] { source }, null);
    }

    private void PasteBitmaps(IReadOnlyList<BitmapSource> bitmaps, TextPointer dropPosition)
    {
        if (bitmaps.Count == 0) return;
        TextSelection selection = Editor.Selection;
        // Only a keyboard or menu paste over a selection replaces it; a drop inserts at the drop
        // point and keeps the selection.
        bool replaceSelection = dropPosition == null && !selection.IsEmpty;
        // Offset-0 pointers with backward gravity stay before content inserted at them.
        // selectedStart and position therefore still mark the old selection's start and end after
        // the images are inserted.
        TextPointer selectedStart = replaceSelection
            ? selection.Start.GetPositionAtOffset(0, LogicalDirection.Backward) : null;
        TextPointer position = (dropPosition ?? selection.End)
            .GetPositionAtOffset(0, LogicalDirection.Backward);
        Image oldImage = replaceSelection ? selectedImage : null;
        Editor.BeginChange();
        try
        {
            TextPointer insertion = position.GetInsertionPosition(LogicalDirection.Forward);
            // No insertion position means nothing is inserted; the finally block still closes the
            // change.
            if (insertion == null) return;
            InlineUIContainer inserted = InsertBitmap(bitmaps[0], insertion);
            for (int i = 1; i < bitmaps.Count; i++)
            {
                // InsertBitmap moves the caret after each image, so later bitmaps follow the first
                // in order.
                InsertBitmap(bitmaps[i], Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
            }
            // A replaced image is deleted as a unit. Replaced text is cleared from the old start
            // up to the earlier of the saved end and the first inserted image.
            if (oldImage != null)
            {
                DeleteImage(oldImage);
            }
            else if (replaceSelection)
            {
                // Remove the replaced text selection.
                TextPointer end = inserted.ElementStart;
                new TextRange(selectedStart,
                    position.CompareTo(end) < 0 ? position : end).Text = "";
            }
        }
        finally
        {
            Editor.EndChange();
        }
    }

    private InlineUIContainer InsertBitmap(BitmapSource source, TextPointer placement)
    {
        // Width is the smaller of the bitmap's own width and the editor width minus 16, but at
        // least 80. With a 400-wide editor, a 1000-wide bitmap gets 384 and a 50-wide one keeps
        // 50.
        Image image = new Image
        {
            Source = source,
            Width = Math.Min(Math.Max(80, Editor.ActualWidth - 16), source.Width),
            Stretch = Stretch.Uniform
        };
        AddImageCommands(image);
        InlineUIContainer container = new InlineUIContainer(image, placement);
        // The caret moves after the new image so typing or the next inserted bitmap continues
        // after it.
        Editor.CaretPosition = container.ElementEnd.GetInsertionPosition(LogicalDirection.Forward);
        MarkEdited();
        return container;
    }

    // Set the drop effect on DragEnter and DragOver as well as on drop.
    private void UpdateImageDragEffect(object sender, DragEventArgs e)
    {
        SetImageDropEffect(e);
    }

    private bool SetImageDropEffect(DragEventArgs e)
    {
        // Non-image data returns false without touching Effects, so WPF's default drag handling
        // still applies.
        if (!HasImageFiles(e.Data))
        {
            return false;
        }
        // Copy is offered only to an editable editor and only if the source allows copying;
        // otherwise the drop is refused.
        e.Effects = !Editor.IsReadOnly && e.AllowedEffects.HasFlag(DragDropEffects.Copy)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
        return e.Effects == DragDropEffects.Copy;
    }

    private void DropImages(object sender, DragEventArgs e)
    {
        if (!SetImageDropEffect(e))
        {
            // Not an image drop. Leave ordinary RTF/text/path behavior to WPF.
            return;
        }
        // Snapping finds the nearest text position to the drop point; the caret is the fallback
        // when none is found.
        TextPointer position = Editor.GetPositionFromPoint(e.GetPosition(Editor), true) ??
                               Editor.CaretPosition;
        TryInsertImageFiles(e.Data, position);
        Editor.Focus();
    }

    private static bool HasImageFiles(System.Windows.IDataObject data)
    {
        try
        {
            // Any clipboard access failure counts as no image files.
            return ImageFilePaths(data).Length != 0;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    // Return false only when no image-file path is present, leaving WPF to
    // handle text and RTF. If paths exist, an unreadable or unsupported
    // selection is reported but consumed without changing the document.
    private bool TryInsertImageFiles(System.Windows.IDataObject data,
        TextPointer dropPosition = null)
    {
        string[] paths;
        try
        {
            // A failure reading the data is reported and consumed, so the editor does not try the
            // same data again.
            paths = ImageFilePaths(data);
        }
        catch (ExternalException error)
        {
            ReportClipboardUnavailable(error);
            return true;
        }
        if (paths.Length == 0)
        {
            return false;
        }
        // More than 16 image paths rejects the whole batch without opening any file.
        if (paths.Length > MaxImportFiles)
        {
            SaveStatus.Text = string.Format("一次最多导入 {0} 张图片", MaxImportFiles);
            return true;
        }
        List<BitmapSource> bitmaps = new List<BitmapSource>(paths.Length);
        long bytesLeft = MaxImportBatchBytes;
        long pixelsLeft = MaxImportBatchPixels;
        bool rejectedProcessingLimit = false;
        // Byte and pixel budgets are passed by reference and shrink with each file. For example,
        // two 20 MiB files leave 24 MiB, so a third 20 MiB file still fits but a fourth does not.
        foreach (string imagePath in paths)
        {
            try
            {
                bitmaps.Add(OpenImageFile(imagePath, ref bytesLeft, ref pixelsLeft));
            }
            catch (InvalidDataException)
            {
                rejectedProcessingLimit = true;
            }
            catch (Exception error) when (
                error is IOException || error is UnauthorizedAccessException ||
                error is FormatException || error is NotSupportedException ||
                error is InvalidOperationException || error is ArgumentException ||
                error is System.Security.SecurityException || error is ExternalException)
            {
                // The file may have disappeared or be unreadable.
                Program.LogError(error);
            }
        }
        if (bitmaps.Count != 0)
        {
            PasteBitmaps(bitmaps, dropPosition);
        }
        if (bitmaps.Count != paths.Length)
        {
            // For example, 5 paths with 3 loaded reports 2 rejected images; the accepted ones are
            // still inserted.
            int rejected = paths.Length - bitmaps.Count;
            SaveStatus.Text = rejectedProcessingLimit
                ? string.Format("{0} 张图片超出导入限制或无法打开", rejected)
                : string.Format("{0} 张图片无法打开", rejected);
        }
        return true;
    }

    private static string[] ImageFilePaths(System.Windows.IDataObject data)
    {
        // Reads file-drop paths without format conversion. Null data or any other data type gives
        // an empty list.
        if (data?.GetData(DataFormats.FileDrop, false) is string[] paths)
        {
            return paths.Where(IsImageFilePath).ToArray();
        }
        return Array.Empty<string>();
    }

    private static bool IsImageFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            // Only rooted paths with a known image extension are accepted.
            if (!ImageFileExtensions.Contains(Path.GetExtension(path)))
                return false;
            // Requires a full root. "C:\a.png" has root "C:\" and passes; "C:a.png" ends in ':'
            // and "\a.png" has a one-character root, so both fail. A relative "a.png" has an empty
            // root and fails.
            string root = Path.GetPathRoot(path);
            return root != null && root.Length > 1 && root[root.Length - 1] != ':';
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static BitmapSource OpenImageFile(string path, ref long bytesLeft, ref long pixelsLeft)
    {
        using (FileStream stream = File.OpenRead(path))
        {
            long bytes = stream.Length;
            // Bytes are charged to the batch before decoding. A file rejected later for frames or
            // pixels still uses up its share of the byte budget.
            if (bytes > MaxImportFileBytes || bytes > bytesLeft)
                throw new InvalidDataException("图片文件超过导入大小限制。");
            bytesLeft -= bytes;
            // Metadata inspection does not full-decode a pixel buffer.
            var frames = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat |
                BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames;
            // DelayCreation and no caching read the frame list and sizes without decoding pixels
            // until the conversion below.
            if (frames.Count == 0) throw new FileFormatException("图片没有可导入的画面。");
            if (frames.Count > MaxImportFrames)
                throw new InvalidDataException("图片的帧数超过导入限制。");
            BitmapFrame frame = frames[0];
            // The long cast keeps large sizes from overflowing; 50000 × 50000 is 2.5 billion,
            // beyond int range, and is rejected. A zero dimension gives 0 and is rejected too.
            long pixels = (long)frame.PixelWidth * frame.PixelHeight;
            if (pixels <= 0 || pixels > MaxImportImagePixels || pixels > pixelsLeft)
                throw new InvalidDataException("图片像素数超过导入限制。");
            pixelsLeft -= pixels;
            // Only the first frame is imported, as BGRA.
            BitmapSource source = frame.Format == PixelFormats.Bgra32
                ? (BitmapSource)frame
                : new FormatConvertedBitmap((BitmapSource)frame, PixelFormats.Bgra32, null, 0);
            // Copy the pixels so the file stream can be closed.
            var writable = new WriteableBitmap(source);
            // Freezing makes the bitmap read-only, so it can be shared with the clipboard and the
            // document.
            writable.Freeze();
            return writable;
        }
    }

    private bool IsMoreOpen
    {
        // Reads false until GetMorePopup has created the popup.
        get { return morePopup?.IsOpen ?? false; }
    }

    internal void ApplyCardTheme()
    {
        // The card theme is shared across windows, so this is called before opening any shared
        // window or menu from this note.
        DesktopCardTheme.Apply(themeId);
    }

    private void ConnectMorePanel()
    {
        // Every event that moves, resizes, hides, deactivates or closes the window also hides the
        // More panel. Because the popup stays open by itself, these handlers are what close it.
        Activated += delegate
        {
            ApplyCardTheme();
        };
        PreviewMouseDown += delegate(object sender, MouseButtonEventArgs args)
        {
            // A press outside both the More button and the panel hides the panel; the press itself
            // still continues.
            if (IsMoreOpen && !MoreButton.IsMouseOver && !morePopup.Child.IsMouseOver)
            {
                HideMorePanel();
            }
        };
        PreviewKeyDown += CloseMoreOnEscape;
        Deactivated += delegate { HideMorePanel(); };
        IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (!IsVisible)
            {
                HideMorePanel();
            }
        };
        LocationChanged += delegate { HideMorePanel(); };
        SizeChanged += delegate { HideMorePanel(); };
        Closed += delegate { HideMorePanel(); };
    }

    private void MoreClick(object sender, RoutedEventArgs e)
    {
        if (workspace == null)
        {
            return;
        }
        if (IsMoreOpen)
        {
            HideMorePanel();
            return;
        }
        // The More and Tools popups are never open together.
        CloseToolsPopup();
        Popup popup = GetMorePopup();
        NoteQuickPanel panel = (NoteQuickPanel)popup.Child;
        // The panel is rethemed on each opening because the note's theme may have changed since
        // the last one.
        panel.ApplyTheme(themeId);
        SetPopupButtonSelected(MoreButton, true);
        popup.IsOpen = true;
        // Focused but not hovered means keyboard activation. Focus then moves to the current
        // swatch after the popup has opened, at input priority, and only if it is still open.
        if (MoreButton.IsKeyboardFocused && !MoreButton.IsMouseOver)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (IsMoreOpen)
                {
                    panel.FocusCurrentSwatch();
                }
            }), DispatcherPriority.Input);
        }
    }

    private Popup GetMorePopup()
    {
        if (morePopup != null)
        {
            return morePopup;
        }
        // The catalog and settings callbacks read workspace when run, after the popup has been
        // created.
        NoteQuickPanel panel = new NoteQuickPanel(
            SelectTheme,
            delegate { RunMoreAction(workspace.ShowCatalog); },
            delegate { RunMoreAction(workspace.ShowSettings); });
        panel.PreviewKeyDown += CloseMoreOnEscape;
        morePopup = new Popup
        {
            Child = panel,
            PlacementTarget = TitleChrome,
            Placement = PlacementMode.Custom,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            CustomPopupPlacementCallback = PlaceMorePanel
        };
        return morePopup;
    }

    // First try below the title chrome with the panel's right edge aligned to
    // the button, then above it:
    //   TopLeft.x = titleWidth - panelWidth - 7 + offset.X
    //   TopLeft.y = titleHeight + 4 + offset.Y
    //   TopLeft.y = -panelHeight - 4 + offset.Y
    private static CustomPopupPlacement[] PlaceMorePanel(
        Size panel, Size title, Point offset)
    {
        // For example, with a 300×32 title, a 200×150 panel and zero offset, x is 93. The first
        // candidate is at y 36 below the title, the fallback at y -154 above it.
        double x = title.Width - panel.Width - 7 + offset.X;
        return new[]
        {
            new CustomPopupPlacement(new Point(x, title.Height + 4 + offset.Y),
                PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(x, -panel.Height - 4 + offset.Y),
                PopupPrimaryAxis.Horizontal)
        };
    }

    private void CloseMoreOnEscape(object sender, KeyEventArgs args)
    {
        // Attached to both the window and the panel, so Escape works wherever focus is. Focus
        // returns to the More button.
        if (!IsMoreOpen || args.Key != Key.Escape)
        {
            return;
        }
        args.Handled = true;
        HideMorePanel();
        MoreButton.Focus();
    }

    private void RefreshMorePanel()
    {
        // Only an open panel is rethemed; a closed one is rethemed when it next opens.
        if (IsMoreOpen)
        {
            NoteQuickPanel panel = morePopup.Child as NoteQuickPanel;
            if (panel != null)
            {
                panel.ApplyTheme(themeId);
            }
        }
    }

    private void HideMorePanel()
    {
        if (!IsMoreOpen)
        {
            return;
        }
        morePopup.IsOpen = false;
        SetPopupButtonSelected(MoreButton, false);
    }

    private void RunMoreAction(Action action)
    {
        // The panel is hidden before the action so it is not left over the window the action
        // opens.
        HideMorePanel();
        ApplyCardTheme();
        action();
    }

    private void SelectTheme(int id)
    {
        // The picked id is mapped to the id that is stored as the default. The default is written
        // only if it differs, and a write failure is only logged.
        int durableId = NoteThemeBrushes.DisplayThemeId(id);
        // The pick also becomes the default theme; save it only when it changes.
        if (NoteTheme.Current().Id != durableId)
        {
            try
            {
                NoteTheme.Save(durableId);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Program.LogError(error);
            }
        }
        // Picking the note's current theme still updates the default but leaves the note and its
        // edited state alone.
        if (id == themeId)
        {
            return;
        }
        // The note now keeps its own theme; document colors follow it again.
        independentTheme = true;
        NoteDocumentColors.RestoreThemeInheritance(Editor.Document);
        ApplyNoteTheme(id);
        ApplyCardTheme();
        MarkEdited();
    }

    private void ScrollEditorWithWheel(object sender, MouseWheelEventArgs e)
    {
        // Only an unmodified wheel is handled here, and not during composition. Modified wheels
        // keep their usual meaning, such as zoom.
        if (e.Delta == 0 || composing || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }
        if (selectedImage != null && TryResizeSelectedImageWithWheel(e.GetPosition(Editor), e.Delta))
        {
            e.Handled = true;
            return;
        }
        ScrollViewer scroller = Editor.Template?.FindName("PART_ContentHost", Editor) as ScrollViewer;
        IScrollInfo scrolling = scroller?.Content as IScrollInfo;
        // Only the editor's own ScrollViewer is scrolled here.
        if (scrolling == null || scrolling.ScrollOwner != scroller ||
            !scrolling.CanVerticallyScroll)
        {
            return;
        }
        int lines = SystemParameters.WheelScrollLines;
        // A negative line count means page scrolling and uses the viewport height; otherwise each
        // line is 16 units. With 3 lines, one 120-delta notch moves 48 units.
        double viewport = lines < 0 ? scrolling.ViewportHeight : lines * 16;
        double before = scrolling.VerticalOffset;
        scrolling.SetVerticalOffset(before - e.Delta / 120.0 * viewport);
        // An actual scroll of a dirty note pushes the idle save at least 250 ms ahead, so a save
        // does not land in the middle of scrolling.
        if (dirty && scrolling.VerticalOffset != before)
        {
            DateTime deferred = DateTime.UtcNow.AddMilliseconds(250);
            if (saveAfterUtc < deferred) saveAfterUtc = deferred;
        }
        // Prevent a parent from also scrolling.
        e.Handled = true;
    }

    private bool TryResizeSelectedImageWithWheel(Point editorPoint, int delta)
    {
        Image image = selectedImage;
        if (delta == 0 || ImageContainer(image) == null || !image.IsDescendantOf(Editor))
        {
            return false;
        }
        // The wheel resizes only when the pointer is inside the image's rendered bounds; elsewhere
        // it scrolls normally.
        Rect bounds = new Rect(image.RenderSize);
        if (bounds.Width <= 0 || bounds.Height <= 0 ||
            !bounds.Contains(Editor.TranslatePoint(editorPoint, image)))
        {
            return false;
        }
        // Each wheel notch over the selected image scales it by 12 %; the
        // width stays bounded to the editor by ResizeImageTo.
        ResizeImage(image, Math.Pow(1.12, delta / 120.0));
        return true;
    }

    public string FilePath { get { return path; } }
    public bool IsImeComposing { get { return composing; } }
    /// <summary>
    /// True while the title-bar drag helper is moving the window; autosave waits until it ends.
    /// </summary>
    private bool IsMovingNote { get { return titleDrag?.IsActive ?? false; } }

    internal void Connect(NoteWorkspace owner, string filePath, string text)
    {
        // Intended for one call after construction. A second call would add every handler below
        // again.
        workspace = owner;
        bool desktopReady = true;
        DesktopToolsButton.IsEnabled = TodoButton.IsEnabled = CaptureButton.IsEnabled = TranslateButton.IsEnabled = MoreButton.IsEnabled = desktopReady;
        // Taskbar presence is an application preference.
        ShowInTaskbar = InitConfig.ShowTaskbarIcons;
        path = filePath;
        if (path != null)
        {
            if (!File.Exists(path))
            {
                // A missing file throws before any handler is attached or the timer starts.
                throw new FileNotFoundException("找不到这张便签。", path);
            }
            NoteMetadata saved = LoadSavedDocument();
            NotePlacement.Restore(this, saved);
            // Pinned is nullable, and only an explicit true pins the window.
            PinButton.IsChecked = Topmost = saved.Pinned == true;
        }
        else
        {
            // A new note takes the current theme. Supplied text stays unsaved
            // until autosave writes it.
            ApplyNoteTheme(NoteThemeBrushes.DisplayThemeId(NoteTheme.Current().Id));
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Seed text replaces the default blocks in one zero-margin paragraph. The
                // TextChanged handler that marks edits is added only below, so this edit is marked
                // here.
                Editor.Document.Blocks.Clear();
                Editor.Document.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0) });
                MarkEdited();
            }
        }
        Editor.TextChanged += delegate(object sender, TextChangedEventArgs args)
        {
            // Restoring the RTF document is an editor reset, not user input.
            // Only a real edit makes the note dirty and opens the short
            // autosave window.
            if (!replacingDocument) MarkEdited();
        };
        // IME state is tracked per window.
        TextCompositionManager.AddPreviewTextInputStartHandler(Editor, delegate(object sender, TextCompositionEventArgs args)
        {
            composing = true;
        });
        TextCompositionManager.AddPreviewTextInputUpdateHandler(Editor, delegate(object sender, TextCompositionEventArgs args)
        {
            composing = true;
        });
        TextCompositionManager.AddPreviewTextInputHandler(Editor, delegate(object sender, TextCompositionEventArgs args)
        {
            // Committed composition text arrives here. Re-arm the edit-idle
            // timer without changing text.
            if (!composing)
            {
                return;
            }
            // Only an active composition is ended here. A pending save then moves to 700 ms after
            // the commit.
            composing = false;
            if (dirty)
            {
                saveAfterUtc = DateTime.UtcNow.AddMilliseconds(700);
            }
        });
        Editor.LostKeyboardFocus += delegate
        {
            // Focus loss can end a composition without a terminal text event.
            composing = false;
        };
        // Pasted image files and bitmaps are intercepted before the editor inserts the data.
        DataObject.AddPastingHandler(Editor, PasteImage);
        ConnectMorePanel();
        ConnectToolsPopup();
        AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OpenNoteLink));
        Closing += SaveBeforeClosing;
        // Stopping the timer keeps it from saving a closed window. Closing the edge tab and
        // adorner removes UI that outlives the window.
        Closed += delegate
        {
            autoSave.Stop();
            CloseEdgeTab();
            DismissImageResize();
        };
        // The 500 ms poll means a due save can happen up to about half a second after its time.
        autoSave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        autoSave.Tick += delegate { CheckAutoSave(DateTime.UtcNow); };
        autoSave.Start();
    }

    private void CheckAutoSave(DateTime now)
    {
        // Save when idle or past the deadline, but not during composition,
        // while the note is being moved, or before a failed save may retry.
        if (dirty && !composing && !IsMovingNote && now >= retrySaveAfterUtc &&
            (now >= saveAfterUtc || now >= saveDeadlineUtc))
        {
            SaveCurrentNoteSafe();
        }
        // The saved status clears four seconds after the save; any other status text stays.
        if (SaveStatus.Text == "已保存" && now >= savedStatusUntilUtc)
        {
            SaveStatus.Text = "";
        }
    }

    // Autosave waits two seconds after the last edit and at most fifteen
    // seconds after the first unsaved edit.
    private void MarkEdited()
    {
        DateTime now = DateTime.UtcNow;
        // Only the first edit since the last save sets the deadline and clears any retry wait;
        // later edits only move the idle time.
        if (!dirty)
        {
            saveDeadlineUtc = now.AddSeconds(15);
            retrySaveAfterUtc = DateTime.MinValue;
        }
        dirty = true;
        SaveStatus.Text = Storage.Incognito ? "仅本次保留" : "未保存";
        saveAfterUtc = now.AddSeconds(2);
    }

    private void SaveBeforeClosing(object sender, CancelEventArgs e)
    {
        // Discarded notes and incognito sessions close without saving.
        if (discarding || Storage.Incognito) return;
        // A failed or deferred save, including one during composition, cancels the close, so
        // unsaved text is not lost.
        if (!SaveCurrentNoteSafe())
        {
            e.Cancel = true;
            return;
        }
        try
        {
            // Save geometry only after a successful text save.
            if (path != null) workspace.Repository.SaveMetadata(path, NotePlacement.Capture(this, themeId));
        }
        catch (Exception error)
        {
            Program.LogError(error);
            if (path != null) SaveStatus.Text = "窗口位置未保存";
        }
    }

    public bool SaveCurrentNoteSafe()
    {
        // True means nothing is left to save. False means the save was deferred by composition or
        // failed, and callers such as closing and to-do creation stop on it.
        if (workspace == null || Storage.Incognito || !dirty)
        {
            return true;
        }
        if (composing)
        {
            // Do not save while an IME composition is in progress.
            return false;
        }
        string savedPath = path;
        try
        {
            string preview = NoteDocumentRtf.PreviewText(Editor.Document);
            // A new note with no text and no embedded element is treated as saved without creating
            // a file.
            if (savedPath == null && string.IsNullOrWhiteSpace(preview) &&
                !ContainsEmbeddedContent())
            {
                dirty = false;
                SaveStatus.Text = "";
                return true;
            }
            NoteMetadata metadata = NotePlacement.Capture(this, themeId);
            if (savedPath == null)
            {
                // The first save allocates the file path from the creation time and records that
                // time in the metadata.
                savedPath = workspace.Repository.NewPath(createdAtUtc);
                metadata.CreatedAtUtc = createdAtUtc;
            }
            workspace.Repository.Save(savedPath, Editor.Document, preview, metadata);
            path = savedPath;
            // A saved note keeps its own theme from now on and no longer follows default theme
            // changes.
            independentTheme = true;
            dirty = false;
            savedStatusUntilUtc = DateTime.UtcNow.AddSeconds(4);
            SaveStatus.Text = "已保存";
            workspace.Remember();
            return true;
        }
        catch (Exception error)
        {
            // A failed save may still have created the file; keep it bound.
            if (File.Exists(savedPath))
            {
                path = savedPath;
            }
            retrySaveAfterUtc = DateTime.UtcNow.AddSeconds(5);
            Program.LogError(error);
            SaveStatus.Text = "保存失败";
            return false;
        }
    }

    private bool ContainsEmbeddedContent()
    {
        // For example, a note holding only an image has empty preview text but still counts as
        // content here.
        for (TextPointer position = Editor.Document.ContentStart; position != null;
             position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (position.GetPointerContext(LogicalDirection.Forward) ==
                TextPointerContext.EmbeddedElement)
            {
                return true;
            }
        }
        return false;
    }

    public void ReloadCloud()
    {
        // A note without a file, an unsaved new note, or a standalone window is left alone.
        if (workspace == null || path == null || !File.Exists(path)) return;
        // The reload replaces the editor content and clears dirty, so unsaved local edits are
        // replaced by the file's content.
        LoadSavedDocument();
    }

    private NoteMetadata LoadSavedDocument()
    {
        // Document and metadata are both read before replacingDocument is set, so a read failure
        // leaves the editor unchanged.
        FlowDocument document = workspace.Repository.Load(path, true);
        NoteMetadata metadata = Storage.Metadata(path);
        replacingDocument = true;
        try
        {
            // Keep the editor's page padding.
            document.PagePadding = Editor.Document.PagePadding;
            Editor.Document = document;
            // Images in the loaded document get their menus, and the old adorner is dropped.
            AttachDocumentImageCommands();
            ApplyNoteTheme(metadata.ThemeId);
            independentTheme = true;
            dirty = false;
        }
        finally
        {
            replacingDocument = false;
        }
        return metadata;
    }

    public void DiscardAndClose()
    {
        // The flag must be set before Close so the Closing handler skips the save.
        discarding = true;
        Close();
    }

    // Follow a note moved to another folder once its file exists there.
    internal void Relocate(string oldDirectory, string newDirectory)
    {
        // Only a note in oldDirectory (case-insensitive) that CloudStore.CanShow accepts is
        // followed. The path changes only once the file exists at the destination.
        if (path == null ||
            !string.Equals(Path.GetDirectoryName(path), oldDirectory, StringComparison.OrdinalIgnoreCase) ||
            !CloudStore.CanShow(path))
        {
            return;
        }
        string destination = Path.Combine(newDirectory, Path.GetFileName(path));
        if (File.Exists(destination))
        {
            path = destination;
        }
    }

    internal void UpdateDefaultTheme()
    {
        // Notes with a theme of their own keep it; the others follow the default.
        if (!independentTheme)
        {
            // A note without its own theme takes the current default. An own-theme note only
            // refreshes font size, ink and button labels from the settings.
            ApplyNoteTheme(NoteThemeBrushes.DisplayThemeId(NoteTheme.Current().Id));
        }
        else
        {
            ApplyBodyFormatting(NoteTheme.All[themeId]);
            RefreshFormattingSelection();
        }
    }

    private void ApplyBodyFormatting(NoteTheme theme)
    {
        // Derived resources scale from the font size. A size of 14 gives a 16 bullet glyph and a
        // 10 bullet indent; a size of 21 gives 23 and 15.
        Editor.FontSize = NoteFormatting.BodyFontSize(
            InitConfig.GetConfigValue("editorFontSize"));
        Resources["NoteBulletGlyphSize"] = Editor.FontSize + 2;
        Resources["NoteBulletIndent"] = new Thickness(10 * Editor.FontSize / 14, 0, 0, 0);
        Resources["NoteListIndent"] = NoteChecklist.ListIndent(Editor.FontSize);
        Resources["NoteTextBrush"] = NoteFormatting.BodyInk(
            InitConfig.GetConfigValue("editorFontColor"), theme);
    }

    private void ApplyNoteTheme(int id)
    {
        // An unknown id falls back to the current theme, and themeId stores the resolved id, not
        // the requested one.
        NoteTheme theme = NoteTheme.All.FirstOrDefault(item => item.Id == id) ?? NoteTheme.Current();
        themeId = theme.Id;
        // The tuples are read by position: bars give title, tools, title rule and tools rule; logo
        // gives tint and outline; tool states give hover, pressed, focus and disabled.
        var chrome = NoteThemeBrushes.NoteBars(theme);
        var logo = NoteThemeBrushes.LogoColors(theme);
        var toolStates = NoteThemeBrushes.ToolStates(theme);
        Resources["NoteBodyBrush"] = NoteThemeBrushes.Body(theme);
        Resources["NoteLogoTintBrush"] = logo.Item1;
        Resources["NoteLogoOutlineBrush"] = logo.Item2;
        ApplyBodyFormatting(theme);
        Resources["NoteTitleBrush"] = chrome.Item1;
        Resources["NoteTitleRuleBrush"] = chrome.Item3;
        Resources["NoteToolsBrush"] = chrome.Item2;
        Resources["NoteToolsRuleBrush"] = chrome.Item4;
        Resources["NoteTitleTextBrush"] = NoteThemeBrushes.ChromeText(theme);
        Resources["NoteIconBrush"] = NoteThemeBrushes.Icon(theme);
        Resources["NoteIconHoverBrush"] = NoteThemeBrushes.Accent(theme);
        Resources["NoteIconDisabledBrush"] = toolStates.Item4;
        Resources["NoteToolHoverBrush"] = toolStates.Item1;
        Resources["NoteToolPressedBrush"] = toolStates.Item2;
        Resources["NoteToolFocusBrush"] = toolStates.Item3;
        Resources["NoteDividerBrush"] = NoteThemeBrushes.Divider(theme);
        NoteChecklist.RefreshAppearance(Editor);
        ApplyToolbarToolTips(theme);
        // Run after the resources are set, so emphasis colours follow the new theme, then the edge
        // tab and an open More panel are rethemed.
        RefreshFormattingTheme(theme);
        edgeTab?.ApplyTheme(theme);
        RefreshMorePanel();
        // Only the active note pushes its theme into the shared card theme.
        if (IsActive)
        {
            // Keep the shared card theme in step with the active note.
            ApplyCardTheme();
        }
    }

    private static void SetPopupButtonSelected(ButtonBase button, bool selected)
    {
        if (selected)
        {
            // Use the same theme token as hovered title-bar glyphs.
            button.SetResourceReference(Control.BackgroundProperty, "NoteIconHoverBrush");
            button.SetResourceReference(Control.ForegroundProperty, "NoteIconHoverBrush");
        }
        else
        {
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
        }
    }

    private void ApplyToolbarToolTips(NoteTheme theme)
    {
        // Applies to the toolbar's buttons plus the four title-bar buttons.
        foreach (ButtonBase button in ToolbarButtons.Children.OfType<ButtonBase>()
            .Concat(new ButtonBase[] { PinButton, NewButton, MoreButton, CloseButton }))
        {
            RoundedToolTip tip = button.ToolTip as RoundedToolTip;
            // A plain tooltip value is wrapped in a RoundedToolTip once; later calls only recolour
            // the existing tooltip.
            if (tip == null)
            {
                tip = new RoundedToolTip { Content = button.ToolTip };
                button.ToolTip = tip;
            }
            // Keep these note buttons on their per-note title-bar palette.
            tip.Background = NoteThemeBrushes.Surface(theme);
            tip.BorderBrush = NoteThemeBrushes.Divider(theme);
            tip.Foreground = NoteThemeBrushes.ChromeText(theme);
        }
    }

    internal void InsertImage(BitmapSource source)
    {
        if (source == null)
        {
            return;
        }
        // The note is revealed and focused first, so the caret position used is the current one in
        // a visible window.
        Reveal();
        InsertBitmap(source, Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
    }

    internal void Reveal()
    {
        // Brings the window back from an edge tab, shows and unminimises it, then activates and
        // focuses the editor.
        RestoreFromEdge();
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        Editor.Focus();
    }

    internal void RestoreFromEdge()
    {
        if (edgeTab == null)
        {
            return;
        }
        // The window is placed beside the tab before the tab closes.
        edgeTab.ShowWindowBeside(this, false);
        CloseEdgeTab();
    }

    private void CloseEdgeTab()
    {
        NoteEdgeTab tab = edgeTab;
        // The field is cleared before Close, so re-entrant calls during the tab's closing see no
        // tab.
        edgeTab = null;
        if (tab == null)
        {
            return;
        }
        tab.Close();
    }

    // Dragging the note against a screen edge hides it behind a small tab.
    internal bool DockAtEdge(System.Drawing.Point cursor, System.Drawing.Point travel)
    {
        // Docking needs the setting on, a workspace, a visible and normal (not maximised or
        // minimised) window, and no existing tab.
        if (!InitConfig.NoteEdgeDockEnabled || workspace == null ||
            !IsVisible || edgeTab != null || WindowState != WindowState.Normal)
        {
            return false;
        }
        NoteTheme theme = NoteTheme.All.FirstOrDefault(item => item.Id == themeId) ??
                          NoteTheme.Current();
        TextRange content = new TextRange(Editor.Document.ContentStart,
            Editor.Document.ContentEnd);
        string display = NoteEdgeTab.FirstLineCaption(content.Text);
        // TryCreate may decline and return null, leaving the window as it was. Clicking the tab
        // runs Reveal.
        edgeTab = NoteEdgeTab.TryCreate(this, cursor, travel, display,
            Reveal, theme, null);
        if (edgeTab == null)
        {
            return false;
        }
        // The tab is shown before the window hides, so the note never has no visible handle.
        edgeTab.Show();
        Hide();
        return true;
    }

    private void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        if (titleDrag == null)
        {
            // Created once on the first press and reused; an edge dock is attempted from its
            // callback.
            titleDrag = new WindowTitleDrag(this,
                delegate(System.Drawing.Point cursor, System.Drawing.Point travel)
                {
                    DockAtEdge(cursor, travel);
                });
        }
        titleDrag.Begin((UIElement)sender, args);
    }

    private void TransitionChrome(bool visible)
    {
        if (chromeVisible == visible) return;
        // An unloaded or hidden window, or system animations turned off, sets the end state
        // directly.
        if (!IsLoaded || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            SetChromeVisible(visible);
            return;
        }

        // Capture both endpoints up front so a mid-flight retarget snaps to a
        // clean state instead of seeking from a frozen point.
        double fromOpacity = TitleChrome.Visibility == Visibility.Visible
            ? TitleLayer.Opacity : 0;
        double fromSlide = TitleChrome.Visibility == Visibility.Visible
            ? TitleSlide.Y : -TitleSlideDistance;

        // The new generation lets this animation's Completed handler tell whether a later
        // transition has started since.
        int transition = ++chromeTransition;
        chromeVisible = visible;
        TitleChrome.Visibility = Visibility.Visible;
        // The chrome stays visible while fading out, but stops taking clicks as soon as the
        // fade-out starts.
        TitleChrome.IsHitTestVisible = visible;
        UpdateToolsVisibility();

        // Fade-in takes 140 ms easing out and fade-out 110 ms easing in; slide and opacity share
        // the same timing.
        TimeSpan duration = TimeSpan.FromMilliseconds(visible ? 140 : 110);
        var ease = new QuadraticEase { EasingMode = visible ? EasingMode.EaseOut : EasingMode.EaseIn };
        var opacity = new DoubleAnimation(fromOpacity, visible ? 1 : 0, duration) { EasingFunction = ease };
        opacity.Completed += delegate(object sender, EventArgs args)
        {
            // Only the latest transition settles the final state, so a quick activate–deactivate
            // sequence ends in the right visibility.
            if (transition == chromeTransition) SetChromeVisible(visible);
        };
        TitleSlide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(fromSlide, visible ? 0 : -TitleSlideDistance, duration)
            { EasingFunction = ease });
        TitleLayer.BeginAnimation(OpacityProperty, opacity);
    }

    private void SetChromeVisible(bool visible)
    {
        // Incrementing the generation makes any running transition's Completed handler do nothing.
        ++chromeTransition;
        chromeVisible = visible;
        // Hidden rather than Collapsed, so the title row keeps its space and the editor does not
        // shift.
        TitleChrome.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        TitleChrome.IsHitTestVisible = visible;
        // Passing null removes the running animations so both properties return to their base
        // values.
        TitleLayer.BeginAnimation(OpacityProperty, null);
        TitleSlide.BeginAnimation(TranslateTransform.YProperty, null);
        UpdateToolsVisibility();
    }

    private void UpdateToolsVisibility()
    {
        Visibility desired = chromeVisible ? Visibility.Visible : Visibility.Hidden;
        // A tools row that does not fit is collapsed whatever the chrome state; otherwise it
        // follows the chrome as visible or hidden.
        Visibility effective = toolsFit ? desired : Visibility.Collapsed;
        if (ToolsChrome.Visibility != effective) ToolsChrome.Visibility = effective;
    }
    private double ResponsiveToolsReserve
    {
        get
        {
            // Keep the authored ToolbarButtons.Width as the single geometry
            // source.
            return ToolbarButtons.Width + NoteFrame.Padding.Left +
                NoteFrame.Padding.Right + ToolsChrome.Padding.Left +
                ToolsChrome.Padding.Right + ToolsChrome.BorderThickness.Left +
                ToolsChrome.BorderThickness.Right;
        }
    }

    private void UpdateToolsWidth(double width)
    {
        // Acts only when the fit state flips, so ordinary resizes do nothing.
        bool fits = width >= ResponsiveToolsReserve;
        if (toolsFit == fits) return;
        toolsFit = fits;
        ToolsRow.Height = fits ? toolsRowHeight : new GridLength(0);
        // Shrinking below the reserve closes an open tools popup along with the row.
        if (!fits) CloseToolsPopup();
        UpdateToolsVisibility();
    }

    private bool IsToolsPopupOpen { get { return toolsPopup?.IsOpen ?? false; } }

    private void ConnectToolsPopup()
    {
        // A short hover is preview intent. A click is an explicit choice and
        // takes ownership of the lifetime, so moving/leaving cannot cancel it.
        DesktopToolsButton.MouseEnter += delegate
        {
            // Entering the button cancels a pending close. The hover timer starts only if the
            // popup can open and is not already open.
            toolsLeave.Stop();
            if (workspace.CanOpenTools && !IsToolsPopupOpen) toolsHover.Start();
        };
        DesktopToolsButton.MouseLeave += delegate
        {
            toolsHover.Stop();
            // Leaving starts the close delay only for a hover-opened popup.
            if (IsToolsPopupOpen && !toolsOpenedByClick) toolsLeave.Start();
        };
        toolsHover.Tick += delegate
        {
            toolsHover.Stop();
            // The popup opens after the hover delay only if the window is visible, the pointer is
            // still over the button, and opening is still allowed.
            if (IsVisible && DesktopToolsButton.IsMouseOver && workspace.CanOpenTools)
                OpenToolsPopup(false);
        };
        toolsLeave.Tick += delegate
        {
            toolsLeave.Stop();
            // The delayed close is skipped if a click has since taken over or the pointer is over
            // the button or popup.
            if (!toolsOpenedByClick && !DesktopToolsButton.IsMouseOver &&
                toolsPopup?.Child.IsMouseOver != true) CloseToolsPopup();
        };
        PreviewMouseDown += delegate(object sender, MouseButtonEventArgs args)
        {
            // A press anywhere except the tools button closes the popup. Presses on the button are
            // left to DesktopToolsClick.
            if (!DesktopToolsButton.IsMouseOver) CloseToolsPopup();
        };
        PreviewKeyDown += CloseToolsOnEscape;
        Deactivated += delegate { CloseToolsPopup(); };
        IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (!IsVisible) CloseToolsPopup();
        };
        LocationChanged += delegate { CloseToolsPopup(); };
        Closed += delegate { CloseToolsPopup(); };
    }

    // The tooltip stays closed while the popup is open or can open.
    private void DesktopToolsToolTipOpening(object sender, ToolTipEventArgs args)
    {
        // The tooltip is suppressed whenever the popup is open or could open on hover, so the two
        // never overlap.
        if (IsToolsPopupOpen || (workspace?.CanOpenTools ?? false)) args.Handled = true;
    }

    private void DesktopToolsClick(object sender, RoutedEventArgs args)
    {
        if (workspace == null) return;
        // When the popup cannot be used, the click opens the full tools window instead.
        if (!workspace.CanOpenTools)
        {
            CloseToolsPopup();
            ApplyCardTheme();
            workspace.ShowTools();
            return;
        }
        // A click closes a click-opened popup. On a hover-opened popup, the click falls through
        // and reopens it as click-owned.
        if (IsToolsPopupOpen && toolsOpenedByClick)
        {
            CloseToolsPopup();
            return;
        }
        OpenToolsPopup(true);
    }

    private void OpenToolsPopup(bool byClick)
    {
        toolsHover.Stop();
        // Clears the hover timer, closes the tooltip, themes the card, records who opened the
        // popup and hides the More panel, so only one popup is open at a time.
        if (!IsVisible) return;
        ToolTip tooltip = DesktopToolsButton.ToolTip as ToolTip;
        if (tooltip != null) tooltip.IsOpen = false;
        ApplyCardTheme();
        toolsOpenedByClick = byClick;
        HideMorePanel();
        NoteToolsPopup popup = GetToolsPopup();
        SetPopupButtonSelected(DesktopToolsButton, true);
        popup.IsOpen = true;
        // A click while the pointer is not over the button is taken as keyboard activation, and
        // focus moves into the panel once it has opened.
        if (byClick && !DesktopToolsButton.IsMouseOver)
        {
            // Only explicit keyboard activation moves focus into the panel.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (popup.IsOpen) popup.FileTransfer.Focus();
            }), DispatcherPriority.Input);
        }
    }

    private NoteToolsPopup GetToolsPopup()
    {
        if (toolsPopup != null) return toolsPopup;
        // The popup's own button opens the full tools window, closing the popup first.
        toolsPopup = new NoteToolsPopup(DesktopToolsButton, delegate
        {
            // Close the popup before the full tools window opens.
            CloseToolsPopup();
            ApplyCardTheme();
            workspace.ShowTools();
        });
        // The popup's child shares the leave timer with the button, so crossing between them does
        // not close a hover-opened popup.
        toolsPopup.Child.MouseEnter += delegate { toolsLeave.Stop(); };
        toolsPopup.Child.MouseLeave += delegate
        {
            if (!toolsOpenedByClick) toolsLeave.Start();
        };
        toolsPopup.Child.PreviewKeyDown += CloseToolsOnEscape;
        return toolsPopup;
    }

    private void CloseToolsOnEscape(object sender, KeyEventArgs args)
    {
        if (!IsToolsPopupOpen || args.Key != Key.Escape) return;
        CloseToolsPopup();
        // Focus returns to the tools button, so the keyboard user lands where they opened the
        // popup.
        DesktopToolsButton.Focus();
        args.Handled = true;
    }

    private void CloseToolsPopup()
    {
        // Both timers stop even when no popup is open, so a pending hover cannot reopen a popup
        // that was just dismissed.
        toolsHover.Stop();
        toolsLeave.Stop();
        if (!IsToolsPopupOpen) return;
        toolsPopup.IsOpen = false;
        toolsOpenedByClick = false;
        SetPopupButtonSelected(DesktopToolsButton, false);
    }
}
}
