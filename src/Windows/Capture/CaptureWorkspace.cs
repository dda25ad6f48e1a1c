/*
 * Runs the screen-capture workflow and the pinned image windows it leaves behind. StartCapture
 * reads the screen on a background task while the selection overlay prepares, then shows the
 * snapshot on the UI dispatcher. CompleteSelection sends the chosen tool to copying, note
 * insertion, text recognition, pinning or an editor window opened inside the selection. The fields
 * selection, captureEditor and finishHandoff describe one active capture, and FinishSelection
 * clears them together. Open viewers are tracked in a set, the last active one is remembered for
 * history navigation, and edits are saved to the screenshot archive. A floating toolbar window
 * places itself beside a captured area in physical pixels.
 */
namespace VelleTix.Windows.Capture;

using VelleTix.utils;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Settings;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point = System.Drawing.Point;
using Brushes = System.Windows.Media.Brushes;

/// <summary>
/// Must be built and used on a UI thread. The dispatcher is taken from the constructing thread, and
/// background results are posted back to it.
/// </summary>
internal sealed class CaptureWorkspace : IDisposable
{
    private readonly Action<BitmapSource> insertIntoNote;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Holds every open viewer. Open adds each one, and its Closed handler removes it. Destroy and
    /// Dispose scan this set.
    /// </summary>
    private readonly HashSet<PinnedImageWindow> viewers = [];
    private readonly CaptureArchiveWrites archiveWrites = new();
    private readonly CaptureClipboard clipboard = new();

    /// <summary>
    /// Non-null only while a selection overlay is active. StartCapture and Navigate do nothing
    /// while it is set, and the callbacks compare it by reference to drop stale work.
    /// </summary>
    private CaptureSelection selection;
    /// <summary>
    /// The overlay's finish callback, handed in through CompleteSelection. FinishSelection is the
    /// only place that invokes it.
    /// </summary>
    private Action finishHandoff;
    /// <summary>
    /// The viewer opened inside the live selection. Its Closing handler and Execute treat it
    /// differently from ordinary pinned viewers.
    /// </summary>
    private PinnedImageWindow captureEditor;
    /// <summary>
    /// Navigation start point. Closed clears only recent, so recentId and recentIncognito survive
    /// the window and still let Recall, Previous and Next continue from that entry.
    /// </summary>
    private PinnedImageWindow recent;
    private string recentId;
    private bool recentIncognito;
    private bool disposing;
    private bool privateMode;
    /// <summary>
    /// Non-null while a recognition or translation is running. ProcessText uses it to allow one
    /// request at a time.
    /// </summary>
    private CancellationTokenSource textRequest;
    private CaptureNotice notice;

    internal CaptureWorkspace(Action<BitmapSource> insertIntoNote)
    {
        this.insertIntoNote = insertIntoNote ?? throw new ArgumentNullException(nameof(insertIntoNote));
        // Snapshot of the privacy setting, so ApplyPrivacyMode reacts only when the setting really
        // changes.
        privateMode = Storage.Incognito;
    }

    internal void StartCapture()
    {
        // Ignores re-entry while a capture is already open.
        if (disposing || selection is not null)
            return;

        try
        {
            var displays = CaptureScreen.GetDisplays();
            var prepared = new CaptureSelection(displays, CompleteSelection);
            // Assigned before the screen read starts, so OpenSelection can tell by reference
            // whether this capture is still the current one when the snapshot arrives.
            selection = prepared;
            // The screenshot is taken on the thread pool while Prepare builds the overlay on this
            // thread. The result returns through AcquireAsync, which is not awaited here.
            AcquireAsync(Task.Run(() => CaptureScreen.Take(displays)), prepared);
            prepared.Prepare();
        }
        catch (Exception ex)
        {
            // If display enumeration or construction threw, selection is still null; if Prepare
            // threw, the prepared overlay is disposed.
            selection?.Dispose();
            Warn(null, ex.Message, "无法截图");
        }
    }

    private async Task AcquireAsync(Task<ScreenSnapshot> readScreen, CaptureSelection prepared)
    {
        ScreenSnapshot snapshot = null;
        Exception failure = null;
        // Failures are captured rather than thrown, so they can be reported on the UI thread
        // together with the result.
        try { snapshot = await readScreen.ConfigureAwait(false); }
        catch (Exception ex) { failure = ex; }
        // After dispatcher shutdown nothing can be posted, so the result is dropped.
        if (dispatcher.HasShutdownStarted)
            return;

        dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => OpenSelection(prepared, snapshot, failure)));
    }

    private void OpenSelection(CaptureSelection prepared, ScreenSnapshot snapshot, Exception failure)
    {
        // Drops the snapshot if the workspace is disposing or this capture was finished or
        // replaced while the screen was being read.
        if (disposing || selection != prepared)
            return;

        if (failure is not null)
        {
            prepared.Dispose();
            Warn(null, failure.Message, "无法截图");
            return;
        }

        try { prepared.Show(snapshot); }
        catch (Exception ex)
        {
            prepared.Dispose();
            Warn(null, ex.Message, "无法截图");
        }
    }

    /// <summary>
    /// Recall jumps to index 0 of the archive list. Previous and Next add +1 and -1 to the current
    /// entry's index in that list.
    /// </summary>
    internal void Recall() => Navigate(null, 0, true);
    internal void Previous() => Navigate(null, 1, false);
    internal void Next() => Navigate(null, -1, false);

    /// <summary>
    /// Any change cancels pending clipboard work and closes an open selection. Only entering
    /// private mode also cancels text work, moves open viewers into private history and forgets the
    /// last normal entry.
    /// </summary>
    internal void ApplyPrivacyMode()
    {
        bool next = Storage.Incognito;
        if (next == privateMode)
            return;

        privateMode = next;
        clipboard.CancelPending();
        selection?.Dispose();
        if (!next)
            return;

        textRequest?.Cancel();
        foreach (PinnedImageWindow viewer in viewers)
            viewer.MoveToPrivateHistory();
        recentId = null;
    }

    internal void ShowPreview(BitmapSource image)
    {
        if (disposing || image is null)
            return;

        // Opens a preview-only viewer near the cursor. Preview-only viewers get no Activated or
        // Closing hooks and are never saved to history.
        Safely(null, "无法打开图片", () => Open(image, NearCursor(), Storage.Incognito, true));
    }

    /// <summary>
    /// Callback given to CaptureSelection. A null image means the selection ended without a
    /// capture.
    /// </summary>
    private void CompleteSelection(BitmapSource image, Rectangle area, CaptureTool choice, Action finish)
    {
        // Stored first, so whichever path calls FinishSelection also runs the overlay's finish
        // callback.
        finishHandoff = finish;
        if (disposing || image is null)
        {
            // History is suppressed before FinishSelection clears captureEditor, so the editor's
            // Closing handler takes the flush path and saves nothing.
            var staleEditor = captureEditor;
            staleEditor?.SuppressHistory();
            FinishSelection();
            staleEditor?.Close();
            return;
        }

        // Kept so FinishAfterRender can check later that this same capture is still active.
        CaptureSelection current = selection;
        try
        {
            if (choice is CaptureTool.Copy or CaptureTool.Confirm)
            {
                FinishSelection();
                CopyCapture(image);
                return;
            }
            if (choice == CaptureTool.Insert)
            {
                FinishSelection();
                insertIntoNote(image);
                return;
            }
            if (choice == CaptureTool.Ocr)
            {
                FinishSelection();
                ProcessText(image, null, false);
                return;
            }
            // The overlay stays up until the pinned window has had a chance to render, which
            // avoids a gap on screen, and only then is history saved.
            if (choice == CaptureTool.Pin)
            {
                CopyCapture(image);
                var pin = Open(image, area.Location, Storage.Incognito, false);
                FinishAfterRender(current, () => SaveHistory(pin));
                return;
            }

            // When the overlay can host an editor, the viewer opens in place, reusing the
            // overlay's toolbar. The selection stays open until that editor closes or a tool ends
            // it.
            if (current.AttachEditor(RunCaptureEditorTool, out var toolbar, out var toolbarBounds, out var owner))
            {
                captureEditor = Open(image, area.Location, Storage.Incognito, false, null, isCaptureEditor: true, show: viewer =>
                    viewer.OpenInSelection(area, toolbar, toolbarBounds, owner));
                // Cancel means open the editor with no tool already active.
                if (choice != CaptureTool.Cancel)
                    RunCaptureEditorTool(choice);
                return;
            }

            // Fallback when no in-place editor is possible: a separate viewer opened with its edit
            // tool already invoked.
            var fallback = Open(image, area.Location, Storage.Incognito, false, null, true, true);
            FinishAfterRender(current, () =>
            {
                if (choice == CaptureTool.Cancel)
                    SaveHistory(fallback);
                else
                    fallback.InvokeTool(choice);
            });
        }
        catch (Exception ex)
        {
            // Any failure still ends the overlay and runs its finish callback before warning.
            FinishSelection();
            Warn(null, ex.Message, "截图操作未完成");
        }
    }

    /// <summary>
    /// Loaded priority lets work already queued at higher priority, such as layout and rendering,
    /// run first. The action is skipped if disposing or another capture has replaced this one.
    /// </summary>
    private void FinishAfterRender(CaptureSelection current, Action after) =>
        dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (disposing || selection != current) return;
            FinishSelection();
            Safely(null, "截图操作未完成", after);
        }));

    /// <summary>
    /// Toolbar callback used by the overlay while the in-place editor is open.
    /// </summary>
    private void RunCaptureEditorTool(CaptureTool choice)
    {
        var viewer = captureEditor;
        if (viewer is null) return;
        Safely(viewer, "截图操作未完成", () =>
        {
            if (choice == CaptureTool.Cancel) viewer.Close();
            else viewer.InvokeTool(choice);
        });
    }

    /// <summary>
    /// The fields are cleared before anything is called out, so re-entrant calls see no active
    /// selection. The finally block runs the finish callback even if detaching the toolbar throws.
    /// </summary>
    private void FinishSelection()
    {
        var editor = captureEditor;
        var finish = finishHandoff;
        captureEditor = null;
        selection = null;
        finishHandoff = null;
        try { editor?.DetachSelectionToolbar(); }
        finally { finish?.Invoke(); }
    }

    /// <summary>
    /// Builds a viewer, wires its events, registers it and shows it. Only non-preview viewers get
    /// history hooks and become the remembered viewer.
    /// </summary>
    private PinnedImageWindow Open(
        BitmapSource image,
        Point anchor,
        bool incognito,
        bool previewOnly,
        string id = null,
        bool showEditor = false,
        bool isCaptureEditor = false,
        Action<PinnedImageWindow> show = null)
    {
        var viewer = new PinnedImageWindow(image, incognito, previewOnly, Execute) { IsCaptureEditor = isCaptureEditor };
        viewer.ColorPicked += CopyColor;
        // With an id, Replace binds the viewer to that archive entry, so later saves overwrite it
        // instead of creating a new entry.
        if (id is not null)
            viewer.Replace(image, id);
        if (showEditor)
            viewer.InvokeTool(CaptureTool.Edit);
        // Registered before showing, so if showing fails, the Close in the catch block lets Closed
        // remove the viewer again.
        viewers.Add(viewer);

        if (!previewOnly)
        {
            viewer.Activated += (sender, args) => Remember(viewer);
            // The in-place editor ends the selection without saving. Other viewers flush their
            // history. If the flush fails, the user may cancel the close; during Dispose the close
            // always proceeds.
            viewer.Closing += (sender, args) =>
            {
                if (captureEditor == viewer)
                {
                    viewer.SuppressHistory();
                    FinishSelection();
                    return;
                }
                try { FlushHistory(viewer); }
                catch (Exception)
                {
                    if (!disposing)
                        args.Cancel = !DesktopDialog.Confirm(viewer, "贴图未保存", "贴图历史未能保存。仍要关闭这张贴图吗？", "仍要关闭", destructive: true);
                }
            };
        }
        viewer.Closed += (sender, args) =>
        {
            viewers.Remove(viewer);
            if (viewer == recent)
                recent = null;
        };

        try
        {
            // A show callback lets the caller place the viewer, for example inside the selection,
            // instead of at the anchor.
            if (show is null)
                viewer.Open(anchor);
            else
                show(viewer);
            if (!previewOnly)
                Remember(viewer);
            return viewer;
        }
        catch
        {
            // Suppressing history first stops the Closing handler from saving a window that never
            // finished opening.
            viewer.SuppressHistory();
            viewer.Close();
            throw;
        }
    }

    private void Remember(PinnedImageWindow viewer)
    {
        recent = viewer;
        recentId = viewer.HistoryId;
        recentIncognito = viewer.Incognito;
    }

    /// <summary>
    /// Saves only when the viewer has unsaved changes. The pending annotation is committed first so
    /// it counts as a change. Incognito images are written at once; normal ones are queued. Storing
    /// the id makes later saves overwrite the same entry.
    /// </summary>
    private void SaveHistory(PinnedImageWindow viewer)
    {
        if (viewer.PreviewOnly || viewer.HistorySuppressed)
            return;
        viewer.CommitPendingAnnotation();
        if (!viewer.HistoryChanged)
            return;

        BitmapSource image = viewer.ImageForAction();
        string id = viewer.HistoryId ?? ScreenshotArchive.NewId();
        if (viewer.Incognito)
        {
            using var bitmap = CaptureBitmap.ToDrawing(image);
            ScreenshotArchive.Save(bitmap, true, id);
        }
        else
        {
            archiveWrites.Queue(id, image);
        }
        viewer.HistoryId = id;
        viewer.HistoryChanged = false;
        Remember(viewer);
    }

    /// <summary>
    /// Makes a viewer's history durable. Incognito saves are already synchronous; normal ones wait
    /// for this id's queued write. On failure the viewer is marked changed again, so the next save
    /// retries, and the exception reaches the Closing prompt.
    /// </summary>
    private void FlushHistory(PinnedImageWindow viewer)
    {
        SaveHistory(viewer);
        if (viewer.Incognito || viewer.HistorySuppressed || viewer.HistoryId is null)
            return;

        var failure = archiveWrites.Wait(viewer.HistoryId);
        if (failure is null)
            return;
        viewer.HistoryChanged = true;
        throw failure;
    }

    /// <summary>
    /// Shows an archive entry chosen relative to the current one. It reuses the source or
    /// remembered viewer if it matches the current privacy mode, otherwise it opens a new one.
    /// </summary>
    private void Navigate(PinnedImageWindow source, int direction, bool latest)
    {
        if (disposing || selection is not null) return;
        Safely(source, "贴图历史未能打开", () =>
        {
            bool incognito = Storage.Incognito;
            PinnedImageWindow viewer = source ?? recent;
            // A viewer from the other privacy mode, or a preview-only one, is not reused.
            if (viewer?.Incognito != incognito || viewer?.PreviewOnly == true)
                viewer = null;
            if (viewer is not null)
            {
                // A viewer in the middle of editing is brought forward, not replaced.
                if (viewer.BusyEditing)
                {
                    viewer.Activate();
                    return;
                }
                // Flushes first so the current edits are in the archive before it is listed.
                FlushHistory(viewer);
            }
            // Drains queued writes so the list includes entries that are still being saved.
            if (!incognito)
                archiveWrites.Drain();
            string[] ids = ScreenshotArchive.List(incognito);
            if (ids.Length is 0)
                return;

            // Uses the viewer's own entry, otherwise the remembered id, but only if that id came
            // from the same privacy mode.
            string current = viewer?.HistoryId ?? (recentIncognito == incognito ? recentId : null);
            int index = Array.IndexOf(ids, current);
            // Example with 5 ids: index 3 with direction +1 gives 4, index 4 with +1 stays clamped
            // at 4, and an id not found (-1) counts as 0, so -1 also gives 0.
            int value = latest ? 0 : Math.Max(0, Math.Min(ids.Length - 1, (index < 0 ? 0 : index) + direction));
            // The target is already showing, so the viewer is only activated.
            if (viewer?.HistoryId == ids[value])
            {
                viewer.Activate();
                return;
            }
            // A missing entry makes Load return null and nothing happens. The drawing bitmap is
            // disposed after conversion.
            using var bitmap = ScreenshotArchive.Load(ids[value], incognito);
            if (bitmap is null)
                return;

            BitmapSource loaded = CaptureBitmap.FromDrawing(bitmap);
            if (viewer is null)
                viewer = Open(loaded, NearCursor(), incognito, false, ids[value]);
            else
                viewer.Replace(loaded, ids[value]);
            // The title shows the 1-based position, for example index 0 of 5 gives 1 / 5.
            viewer.Title = $"贴图 {value + 1} / {ids.Length}";
            Remember(viewer);
            viewer.Activate();
        });
    }

    /// <summary>
    /// Offsets 24 pixels right and down from the top-left corner of the work area on the display
    /// nearest the cursor.
    /// </summary>
    private static Point NearCursor()
    {
        var area = CaptureScreen.DisplayNear(CaptureScreen.Cursor, CaptureScreen.GetDisplays()).WorkArea;
        return new Point(area.Left + 24, area.Top + 24);
    }

    /// <summary>
    /// Handles toolbar actions raised by viewers. Each action runs under Safely, so a failure shows
    /// a warning instead of propagating.
    /// </summary>
    private void Execute(PinnedImageWindow viewer, CaptureTool tool)
    {
        if (disposing) return;
        Safely(viewer, "截图操作未完成", () =>
        {
            // These tools end the in-place selection first, so the overlay is gone before the
            // result is used.
            if (captureEditor == viewer &&
                (tool is CaptureTool.Pin or CaptureTool.Insert or CaptureTool.Ocr or CaptureTool.Translate))
                FinishSelection();
            switch (tool)
            {
                case CaptureTool.Copy:
                    CopyCapture(viewer.ImageForAction(), viewer);
                    break;
                // The image is taken before closing. History is suppressed so closing doesn't
                // archive it, and the copy runs after the window closes.
                case CaptureTool.Confirm:
                    BitmapSource confirmed = viewer.ImageForAction();
                    viewer.SuppressHistory();
                    if (captureEditor == viewer) FinishSelection();
                    viewer.Close();
                    CopyCapture(confirmed);
                    break;
                // Turns an in-place editor into an ordinary pinned viewer: it saves history, drops
                // the editor flag and copies the image.
                case CaptureTool.Pin:
                    SaveHistory(viewer);
                    viewer.IsCaptureEditor = false;
                    CopyCapture(viewer.ImageForAction(), viewer);
                    break;
                // Export returns null when the dialog is cancelled, and then nothing is copied.
                case CaptureTool.Save:
                    var exported = Export(viewer);
                    if (exported is not null && viewer.IsCaptureEditor)
                        CopyCapture(exported, viewer);
                    break;
                // If SaveToImages throws, for example when no folder is set, Close is never
                // reached and the viewer stays open behind the warning.
                case CaptureTool.SaveDefault:
                    var image = viewer.ImageForAction();
                    SaveToImages(image);
                    if (viewer.IsCaptureEditor)
                        CopyCapture(image);
                    viewer.Close();
                    break;
                case CaptureTool.Insert:
                    insertIntoNote(viewer.ImageForAction());
                    viewer.Close();
                    break;
                case CaptureTool.Ocr:
                case CaptureTool.Translate:
                    ProcessText(viewer.ImageForAction(), viewer, tool == CaptureTool.Translate);
                    break;
                case CaptureTool.Previous:
                    Navigate(viewer, 1, false);
                    break;
                case CaptureTool.Next:
                    Navigate(viewer, -1, false);
                    break;
                case CaptureTool.Destroy:
                    Destroy(viewer);
                    break;
            }
        });
    }

    /// <summary>
    /// Fire-and-forget. With ConfigureAwait(false) the catch may run off the UI thread, so the
    /// warning is posted back to the dispatcher.
    /// </summary>
    private async void CopyCapture(BitmapSource image, Window owner = null)
    {
        try { await clipboard.CopyAsync(image).ConfigureAwait(false); }
        catch (Exception ex)
        {
            if (dispatcher.HasShutdownStarted)
                return;
            _ = dispatcher.BeginInvoke(new Action(() => { if (!disposing) Warn(owner, ex.Message, "截图未能复制"); }));
        }
    }

    /// <summary>
    /// Without ConfigureAwait(false) the continuation resumes on the UI thread, so the notice can
    /// be shown directly.
    /// </summary>
    private async void CopyColor(PinnedImageWindow viewer, string color)
    {
        bool copied = await clipboard.CopyTextAsync(color, CancellationToken.None);
        if (!disposing)
            ShowNotice(copied ? $"{color} 已复制" : "颜色未复制，请重试。", viewer);
    }

    /// <summary>
    /// Keeps at most one notice window. The Closed handler clears the field only if this notice is
    /// still the current one, so a late close of an older notice can't drop a newer one.
    /// </summary>
    private void ShowNotice(string message, Window owner = null)
    {
        if (disposing || dispatcher.HasShutdownStarted)
            return;
        notice?.Close();
        var next = new CaptureNotice(message, owner);
        notice = next;
        next.Closed += (sender, args) =>
        {
            if (notice == next)
                notice = null;
        };
        next.Show();
    }

    /// <summary>
    /// Waits for this entry's queued write before deleting, so the write cannot finish after the
    /// delete. Then every viewer showing the same entry in the same mode is closed without saving.
    /// </summary>
    private void Destroy(PinnedImageWindow viewer)
    {
        string id = viewer.HistoryId;
        if (id is not null)
        {
            if (!viewer.Incognito)
                archiveWrites.Wait(id);
            ScreenshotArchive.Delete(id, viewer.Incognito);
        }

        // Collected first because closing a viewer removes it from the set through its Closed
        // handler.
        var stale = new List<PinnedImageWindow>();
        foreach (var item in viewers)
            if (item == viewer || (id is not null && item.HistoryId == id && item.Incognito == viewer.Incognito))
                stale.Add(item);
        // If the viewer has no id and recentId is also null, this still clears the remembered
        // viewer.
        if (recentId == id)
        {
            recentId = null;
            recent = null;
        }
        foreach (var item in stale)
        {
            item.SuppressHistory();
            item.Close();
        }
    }

    /// <summary>
    /// The timestamp, down to milliseconds, orders the files by time, and the GUID keeps names
    /// distinct within the same millisecond.
    /// </summary>
    private static void SaveToImages(BitmapSource image)
    {
        string folder = InitConfig.GetConfigValue("imagesPath");
        if (string.IsNullOrWhiteSpace(folder))
            throw new InvalidOperationException("请先在设置中选择图片保存目录。");
        string path = Path.Combine(
            folder,
            DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".png");
        WriteImage(path, image);
    }

    /// <summary>
    /// Returns null when the dialog is cancelled. The configured folder is the starting directory
    /// only if it exists, and the image is read after the dialog closes.
    /// </summary>
    private static BitmapSource Export(PinnedImageWindow viewer)
    {
        var dialog = new SaveFileDialog
        {
            Title = "保存截图",
            Filter = "PNG 图片 (*.png)|*.png|JPEG 图片 (*.jpg)|*.jpg",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = "截图 " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"),
        };
        string folder = InitConfig.GetConfigValue("imagesPath");
        if (Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(viewer) != true) return null;
        BitmapSource exported = viewer.ImageForAction();
        WriteImage(dialog.FileName, exported);
        return exported;
    }

    /// <summary>
    /// The format follows the extension: .jpg or .jpeg in any case gives JPEG, anything else gives
    /// PNG. The bytes go to a temporary path supplied by Storage.Write.
    /// </summary>
    private static void WriteImage(string path, BitmapSource source)
    {
        string extension = Path.GetExtension(path);
        bool jpeg = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        Storage.Write(path, temporary =>
        {
            using var stream = File.Create(temporary);
            CaptureBitmap.Write(stream, source, jpeg);
        }, true);
    }

    /// <summary>
    /// Runs one recognition or translation at a time behind a wait card. For recognition, the
    /// clipboard copy is started before the work begins. Results are dropped after a cancel or
    /// dispose, and the warning or notice is shown only once the card has closed.
    /// </summary>
    private async void ProcessText(BitmapSource source, PinnedImageWindow viewer = null, bool translate = false)
    {
        if (textRequest is not null)
        {
            ShowNotice("正在处理文字，请稍等。", viewer);
            return;
        }

        // Translation replaces text in the viewer instead of publishing to the clipboard, so no
        // text copy is started for it.
        var publish = translate ? null : clipboard.BeginTextCopy();
        string title = translate ? "翻译图片" : "文字识别";
        string result = null;
        string failure = null;
        using (var request = new CancellationTokenSource())
        {
            textRequest = request;
            var wait = new CaptureTextWaitCard(
                viewer, title, translate ? "正在翻译图片…" : "正在识别文字…");
            bool finished = false;
            wait.Closed += (sender, args) =>
            {
                // Closing the wait card abandons the request.
                if (!finished) request.Cancel(); // Closing the wait card abandons the request.
            };
            try
            {
                wait.Show();
                if (translate)
                {
                    var translated = await CaptureTranslation.TranslateAsync(source, request.Token);
                    if (disposing || request.IsCancellationRequested) return;
                    // Translate is reached only from Execute, so a viewer is always present here.
                    result = translated is null
                        ? "图片中未识别到文字。"
                        : viewer.TryApplyTranslation(source, translated)
                            ? "译文已替换，可撤销。"
                            : "图片已变更，请重新翻译。";
                }
                else
                {
                    string text = await CaptureOcr.RecognizeAsync(source, request.Token);
                    if (disposing || request.IsCancellationRequested) return;
                    result = await CopyRecognizedText(text, publish, request.Token);
                }
                // A cancel during the last await discards the result, so no notice is shown.
                if (disposing || request.IsCancellationRequested)
                    result = null;
            }
            catch (OperationCanceledException)
            {
                // A cancellation that this request did not ask for is reported as a timeout.
                if (!request.IsCancellationRequested && !disposing)
                    failure = "请求超时，请重试。";
            }
            catch (Exception ex)
            {
                if (!disposing && !request.IsCancellationRequested)
                    failure = ex.Message;
            }
            finally
            {
                // Set before Close, so the card's Closed handler doesn't cancel a request that has
                // already completed.
                finished = true;
                if (wait.IsLoaded) wait.Close();
                // Cleared so the next request can start.
                textRequest = null;
            }
        }

        if (failure is not null)
            Warn(viewer, failure, title);
        else if (result is not null)
            ShowNotice(result, viewer);
    }

    /// <summary>
    /// Blank text reports that no text was found. Otherwise the publish delegate's result chooses
    /// between the copied and not-copied messages.
    /// </summary>
    private static async Task<string> CopyRecognizedText(
        string text, Func<string, CancellationToken, Task<bool>> publish, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "图片中未识别到文字。";
        return await publish(text, token).ConfigureAwait(false)
            ? "识别文字已复制"
            : "文字已识别，复制未完成。";
    }

    /// <summary>
    /// Catches any exception and shows its message, using the label as the dialog title.
    /// </summary>
    private static void Safely(Window owner, string label, Action action)
    {
        try { action(); }
        catch (Exception ex) { Warn(owner, ex.Message, label); }
    }

    /// <summary>
    /// The dialog is owned by the window only if that window is loaded; otherwise it has no owner.
    /// </summary>
    private static void Warn(Window owner, string message, string title) =>
        DesktopDialog.Show(title, message, owner is not null && owner.IsLoaded ? owner : null);

    /// <summary>
    /// Idempotent. The flag is set first, so close handlers, clipboard callbacks and pending
    /// dispatcher work stand down. Viewers are closed from a copy of the set, and queued archive
    /// writes are drained last.
    /// </summary>
    public void Dispose()
    {
        if (disposing)
            return;
        disposing = true;
        notice?.Close();
        clipboard.CancelPending();
        textRequest?.Cancel();
        selection?.Dispose();
        foreach (var viewer in new List<PinnedImageWindow>(viewers))
            viewer.Close();
        archiveWrites.Drain();
    }

    /// <summary>
    /// Small topmost card with an indeterminate progress bar, centered on its owner or on the
    /// screen. Colors are resource references, so they follow theme changes.
    /// </summary>
    private sealed class CaptureTextWaitCard : FeatureWindow
    {
        internal CaptureTextWaitCard(Window owner, string title, string message)
            : base(title, width: 238, height: 102, radius: 8, titleHeight: 31)
        {
            Owner = owner;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(16),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var text = new System.Windows.Controls.TextBlock
            {
                Text = message,
                Margin = new Thickness(0, 0, 0, 12),
                FontSize = 14,
            };
            text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "CardTheme.Ink");
            panel.Children.Add(text);

            var progress = new System.Windows.Controls.ProgressBar
            {
                Height = 4,
                IsIndeterminate = true,
            };
            progress.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CardTheme.Field");
            progress.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "CardTheme.Accent");
            panel.Children.Add(progress);
            Body.Content = panel;
        }
    }
}

/// <summary>
/// Borderless, transparent, topmost window that never takes focus and hosts a CaptureToolbar. Its
/// placement and size are worked out in device pixels for the display under the captured area.
/// </summary>
internal sealed class FloatingCaptureToolbar : Window
{
    private System.Windows.Interop.HwndSource source;
    private IReadOnlyList<CaptureDisplay> displays;
    private Rectangle positioned;
    private System.Drawing.Size cardSize;
    private int measuredWidth;
    private bool closed;

    internal FloatingCaptureToolbar(Action<CaptureTool> use, bool canUndo)
    {
        Title = "截图工具栏";
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        // A placeholder size until Follow measures the toolbar.
        Width = Height = 1;
        Tools = new CaptureToolbar(use, canUndo);
        Content = Tools;
        // Once closed, Follow and CloseWithOwner do nothing.
        Closed += (sender, args) => closed = true;
    }

    internal CaptureToolbar Tools { get; }

    /// <summary>
    /// Keeps the toolbar beside a captured rectangle. Example at DPI scale 1.5 with a
    /// 1920-pixel-wide work area: the toolbar is measured 1280 DIPs wide, a desired width of 400
    /// becomes 600 pixels, and the gap is 12 pixels.
    /// </summary>
    internal void Follow(Window owner, Rectangle image)
    {
        if (closed) return;
        if (Owner is null) Owner = owner;
        // The display list is reused while the toolbar is visible and re-read before it is shown
        // again.
        if (!IsVisible || displays is null) displays = CaptureScreen.GetDisplays();
        var area = CaptureScreen.DisplayNear(new Point(image.Left + image.Width / 2, image.Top + image.Height / 2), displays).WorkArea;
        if (source is null)
        {
            // Create the real native window before measuring its per-monitor DPI.
            CaptureScreen.Position(this, new Rectangle(area.Left, area.Top, 1, 1));
            source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // Handling DpiChanged stops WPF from rescaling the window when it crosses monitors,
            // because the size is computed here in pixels.
            source.DpiChanged += (sender, args) => args.Handled = true;
            source.AddHook(HandleMessage);
        }
        var dpi = source.CompositionTarget.TransformToDevice;
        // The measured size is cached until the work-area width changes.
        if (cardSize.IsEmpty || measuredWidth != area.Width)
        {
            measuredWidth = area.Width;
            Tools.Measure(new System.Windows.Size(measuredWidth / dpi.M11, double.PositiveInfinity));
            cardSize = new System.Drawing.Size(
                Math.Min(area.Width, (int)Math.Ceiling(Tools.DesiredSize.Width * dpi.M11)),
                Math.Min(area.Height, (int)Math.Ceiling(Tools.DesiredSize.Height * dpi.M22)));
        }
        var target = Place(image, cardSize, area, (int)Math.Round(8 * dpi.M22));
        if (!IsVisible)
        {
            Width = target.Width / dpi.M11;
            Height = target.Height / dpi.M22;
            CaptureScreen.Position(this, target);
            Show();
        }
        else
        {
            // Repositions only when something changed. If Move fails, positioned keeps its old
            // value so the next call tries again.
            if (target == positioned) return;
            if (target.Size != positioned.Size)
                CaptureScreen.Position(this, target);
            else if (!CaptureScreen.Move(source.Handle, target.Location))
                return;
        }
        positioned = target;
    }

    internal void CloseWithOwner() { if (!closed) Close(); }

    /// <summary>
    /// Right-aligns the toolbar with the image and puts it a gap below, or above if it would cross
    /// the bottom, then clamps it into the work area. Example: image (100,100,500,300), toolbar
    /// 200x40, work area 1920x1040, gap 12 gives (400,412,200,40).
    /// </summary>
    internal static Rectangle Place(Rectangle image, System.Drawing.Size toolbar, Rectangle workArea, int gap)
    {
        int left = Math.Max(workArea.Left, Math.Min(image.Right - toolbar.Width, workArea.Right - toolbar.Width));
        int top = image.Bottom + gap;
        if (top + toolbar.Height > workArea.Bottom)
            top = image.Top - gap - toolbar.Height;
        top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - toolbar.Height));
        return new Rectangle(left, top, toolbar.Width, toolbar.Height);
    }

    /// <summary>
    /// Answers mouse activation with NoActivate, so clicking the toolbar doesn't take focus from
    /// the editor. Claims the DPI-scaled-size message so Windows doesn't rescale the window.
    /// </summary>
    internal static IntPtr HandleMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int MouseActivate = 0x21, NoActivate = 3, GetDpiScaledSize = 0x2E4;
        if (message == MouseActivate) { handled = true; return new IntPtr(NoActivate); }
        if (message == GetDpiScaledSize) { handled = true; return new IntPtr(1); }
        return IntPtr.Zero;
    }
}
