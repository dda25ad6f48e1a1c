/*
 * Shows a note's saved versions as a scrolling timeline, with a themed preview pane and buttons to
 * copy or restore the selected version. LoadMore pages versions into the list, either from the
 * workspace repository (local) or from CloudSync (cloud). A selection change runs PreviewVersion,
 * which shows plain text at once and, for cloud snapshots with rich content, swaps in RTF fetched
 * from the cloud. RestoreVersion asks for confirmation, restores, then resets and reloads the
 * timeline. The listing and loading token sources are compared by reference so late results are
 * dropped, IsInScope guards every step, and UpdateActions recomputes button state after each
 * change.
 */
using VelleTix.Windows.Presentation;
using VelleTix.utils;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelleTix.Windows.Notes {
    /// <summary>
    /// A Grid with five rows: header (title, load-more button, optional source tabs), status text,
    /// timeline list, preview surface and action buttons. It owns the lifetime token source, and
    /// Dispose cancels every linked request through it.
    /// </summary>
    internal sealed class NoteVersionsPanel : Grid, IDisposable {
        private const double TimelineRowHeight = 28;
        /// <summary>
        /// The preview height is line height times visible lines, 18 × 4 = 72 px. SetPreview gives
        /// each document the same fixed line height, so exactly four lines fit.
        /// </summary>
        private const double PreviewLineHeight = 18, PreviewVisibleLines = 4;
        private readonly CloudSync cloud;
        private readonly NoteWorkspace workspace;
        /// <summary>
        /// The owner and directory are captured at construction so IsInScope can tell when the
        /// signed-in user or the workspace repository has changed since the panel opened.
        /// </summary>
        private readonly string filename, ownerAtOpen, directoryAtOpen;
        private readonly NoteTheme originalTheme;
        private readonly string originalTitle;
        private readonly Border previewSurface;

        private readonly ListBox versions = new ListBox();
        private readonly TextBlock heading = new TextBlock {
            FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        private readonly TextBlock status = new TextBlock {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(3, 0, 3, 5), TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 35
        };
        private readonly RichTextBox preview = new RichTextBox {
            IsReadOnly = true, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Brushes.Transparent, FontSize = 12.67, Height = PreviewLineHeight * PreviewVisibleLines
        };
        private readonly TextBlock previewCaption = new TextBlock {
            Text = "版本内容", FontSize = 11, VerticalAlignment = VerticalAlignment.Center
        };
        private readonly Button restore = NoteCatalogVisuals.Action("恢复此版本"), back = NoteCatalogVisuals.Action("返回列表");
        private readonly Button copy = new Button {
            Style = NoteCatalogVisuals.IconButton, Content = NoteCatalogVisuals.Icon("M9,9 H20 V20 H9 Z M15,9 V4 H4 V15 H9"),
            ToolTip = "复制全文"
        };
        private readonly Button more = NoteCatalogVisuals.Action("加载更早版本", 100);
        private readonly Button localTab = NoteCatalogVisuals.Action("本机历史"), cloudTab = NoteCatalogVisuals.Action("云端历史");
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Token sources of the in-flight list request and preview request. Completion code
        /// compares its own source against these by reference to decide whether it is still the
        /// current request.
        /// </summary>
        private CancellationTokenSource listing, loading;
        private bool hasMore = true;
        /// <summary>
        /// The highest-revision cloud snapshot from the first non-empty page. Its row is marked
        /// current, and its revision is sent as the base revision when restoring.
        /// </summary>
        private JObject latest;
        private TimelineRow rendered;
        /// <summary>
        /// The cloud paging cursor: the lowest revision seen so far. It is null before the first
        /// page, and localBefore plays the same role for local pages.
        /// </summary>
        private long? before;
        private string localBefore;
        /// <summary>
        /// local selects the source and starts true only when a workspace is given. previewStatus
        /// records that the status text came from a preview error, so the next selection can clear
        /// it.
        /// </summary>
        private bool local, initialized, fetching, restoring, disposed, previewStatus;
        /// <summary>
        /// Id created on the first cloud restore attempt and kept if that attempt fails, so a retry
        /// sends the same id and the button shows its retry caption. ResetTimeline clears it after
        /// a completed restore.
        /// </summary>
        private string operation;

        /// <summary>
        /// A null workspace makes the panel cloud-only: no source tabs are built and local stays
        /// false.
        /// </summary>
        internal NoteVersionsPanel(CloudSync cloud, string filename, string title, NoteTheme theme, Action goBack, NoteWorkspace workspace = null) {
            this.cloud = cloud;
            this.workspace = workspace;
            this.filename = filename;
            ownerAtOpen = CloudStore.UserId;
            directoryAtOpen = workspace?.Repository.DirectoryPath;
            local = workspace != null;
            originalTheme = theme ?? NoteTheme.Current();
            originalTitle = string.IsNullOrWhiteSpace(title) ? "未命名便签" : title;
            heading.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
            status.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
            heading.Text = originalTitle;
            // Binding the tooltip to the element's own Text shows the full title when the heading
            // is trimmed with an ellipsis.
            heading.SetBinding(ToolTipProperty, new Binding("Text") { Source = heading });
            status.SetBinding(ToolTipProperty, new Binding("Text") { Source = status });
            Margin = new Thickness(10);
            // Rows are header, status, timeline (the only star row, taking the leftover height),
            // preview and actions.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            more.Height = 22;
            more.Margin = new Thickness(8, 0, 0, 0);
            // The load-more button is docked right and added before the heading, so the heading,
            // as the last child, fills the remaining width.
            DockPanel.SetDock(more, Dock.Right);
            titleRow.Children.Add(more);
            titleRow.Children.Add(heading);
            var header = new StackPanel();
            header.Children.Add(titleRow);
            if(workspace != null) {
                var sources = new UniformGrid { Columns = 2, Margin = new Thickness(1, 0, 1, 6) };
                localTab.Margin = new Thickness(0, 0, 3, 0);
                cloudTab.Margin = new Thickness(3, 0, 0, 0);
                sources.Children.Add(localTab);
                sources.Children.Add(cloudTab);
                header.Children.Add(sources);
                localTab.Click += async (_, _) => await SelectSource(true);
                cloudTab.Click += async (_, _) => await SelectSource(false);
            }
            Children.Add(header);
            Grid.SetRow(status, 1);
            Children.Add(status);
            NoteCatalogVisuals.ConfigureList(versions);
            versions.ItemTemplate = TimelineTemplate();
            AutomationProperties.SetName(versions, "版本时间轴");
            Grid.SetRow(versions, 2);
            Children.Add(versions);

            var previewPanel = new DockPanel();
            var previewHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            AutomationProperties.SetName(copy, "复制全文");
            DockPanel.SetDock(copy, Dock.Right);
            previewHeader.Children.Add(copy);
            previewHeader.Children.Add(previewCaption);
            DockPanel.SetDock(previewHeader, Dock.Top);
            previewPanel.Children.Add(previewHeader);
            AutomationProperties.SetName(preview, "版本预览");
            previewPanel.Children.Add(preview);
            previewSurface = new Border {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 4, 7, 5), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 6, 0, 0), Child = previewPanel
            };
            Grid.SetRow(previewSurface, 3);
            Children.Add(previewSurface);

            var actions = new UniformGrid {
                Columns = 2, Margin = new Thickness(0, 8, 0, 0)
            };
            back.Height = restore.Height = 29;
            back.Margin = new Thickness(0, 0, 4, 0);
            restore.Margin = new Thickness(4, 0, 0, 0);
            actions.Children.Add(back);
            actions.Children.Add(restore);
            Grid.SetRow(actions, 4);
            Children.Add(actions);
            // The preview surface gets the original theme and an empty, formatted document before
            // any version is selected.
            ApplyPreviewTheme(originalTheme);
            SetPreview(new FlowDocument());

            back.Click += (_, _) => goBack();
            copy.Click += (_, _) => CopyVersion();
            restore.Click += async (_, _) => await RestoreVersion();
            more.Click += async (_, _) => await LoadMore();
            versions.SelectionChanged += async (_, _) => await PreviewVersion();
            // Loaded can fire again when the panel is re-attached. The initialized flag limits the
            // automatic first load to one run.
            Loaded += async (_, _) => {
                if(initialized) return;
                initialized = true;
                if(versions.Items.Count == 0) await LoadMore();
            };
            SetStatus(null);
            UpdateActions();
        }

        /// <summary>
        /// Returns without work while a fetch or restore runs, after the last page, after disposal
        /// or when out of scope. This makes repeated clicks and Loaded events harmless.
        /// </summary>
        private async Task LoadMore() {
            if(fetching || restoring || !hasMore || disposed) return;
            if(!IsInScope()) return;
            // Without a cloud session, hasMore is set to false, which hides the load-more button,
            // and a sign-in hint is shown instead of a request.
            if(!local && (cloud?.Session == null || cloud.NeedsLogin)) {
                hasMore = false;
                SetStatus("登录后查看云端历史。");
                UpdateActions();
                return;
            }

            // Linked to lifetime, so Dispose cancels it. The using disposes it when the method
            // exits, after the finally block has compared it with listing.
            using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            listing = request;
            fetching = true;
            UpdateActions();
            SetStatus("正在读取历史版本…");
            try {
                if(local) {
                    var cursor = localBefore;
                    // The cursor is copied into a local before the background read, so the lambda
                    // reads the value this call started with.
                    var page = await Task.Run(() => workspace.Repository.ReadLocalVersions(filename, cursor), request.Token).ConfigureAwait(true);
                    // After the await, the page is discarded if ResetTimeline replaced listing,
                    // the request was cancelled, or the user or directory changed meanwhile.
                    if(!ReferenceEquals(request, listing) || request.IsCancellationRequested || !IsInScope()) return;
                    foreach(var item in page) versions.Items.Add(new LocalVersionRow(item));
                    if(page.Length > 0) localBefore = page[page.Length - 1].Key;
                    // Only a full page of 25 keeps the load-more button. For example, 25 items
                    // leave it visible, while 12 items hide it.
                    hasMore = page.Length == 25;
                }
                else {
                    var page = await cloud.ReadNoteVersions(filename, before, request.Token).ConfigureAwait(true);
                    if(!ReferenceEquals(request, listing) || request.IsCancellationRequested || !IsInScope()) return;
                    // Sorting newest first makes items[0] the newest snapshot and the last item
                    // the next cursor, whatever order the server returns.
                    var items = page.OfType<JObject>().OrderByDescending(item => item.Value<long>("revision")).ToArray();
                    if(items.Length > 0) {
                        // Only the first non-empty page sets latest. The heading then switches to
                        // that snapshot's title, or keeps the original title if the snapshot's
                        // title is blank.
                        if(latest == null) {
                            latest = items[0];
                            var title = latest["document"]?.Value<string>("title");
                            heading.Text = string.IsNullOrWhiteSpace(title) ? originalTitle : title;
                        }
                        before = items[items.Length - 1].Value<long>("revision");
                        foreach(var item in items)
                            if(item["deletedAt"] == null || item["deletedAt"].Type == JTokenType.Null) versions.Items.Add(new VersionRow(item, item == latest));
                    }
                    // Paging continues while the lowest revision is above 1. A page of revisions
                    // 40 to 21 leaves before = 21 and more to load, and a page reaching revision 1
                    // ends paging.
                    hasMore = items.Length > 0 && before > 1;
                }
                more.Content = "加载更早版本";
                SetStatus(versions.Items.Count == 0 ? "暂无历史版本。" : null);
                // Selecting the first row raises SelectionChanged, which starts PreviewVersion for
                // it.
                if(versions.SelectedIndex < 0 && versions.Items.Count > 0) versions.SelectedIndex = 0;
            } catch(OperationCanceledException) when(request.IsCancellationRequested) {
            } catch(Exception ex) {
                // The error text and retry caption appear only if this request is still current
                // and in scope.
                if(ReferenceEquals(request, listing) && IsInScope()) {
                    more.Content = "重试加载";
                    SetStatus(RequestError(ex));
                }
            } finally {
                // Only the current request clears fetching. A request that finishes after
                // ResetTimeline has replaced it leaves the newer request's state alone.
                if(ReferenceEquals(request, listing)) {
                    listing = null;
                    fetching = false;
                    if(!disposed) UpdateActions();
                }
            }
        }

        /// <summary>
        /// Switching to the source already shown, or switching during a restore, does nothing.
        /// Otherwise the timeline is cleared and the first page of the other source is loaded.
        /// </summary>
        private async Task SelectSource(bool useLocal) {
            if(local == useLocal || restoring || !IsInScope()) return;
            local = useLocal;
            ResetTimeline();
            await LoadMore();
        }

        /// <summary>
        /// Out of scope means disposed, incognito storage, a different CloudStore.UserId than at
        /// open, or a workspace directory that differs (case-insensitively) from the one at open.
        /// </summary>
        private bool IsInScope() {
            return !disposed && !Storage.Incognito && ownerAtOpen == CloudStore.UserId
                && (workspace == null || string.Equals(directoryAtOpen, workspace.Repository.DirectoryPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both in-flight requests are cancelled and all cursors cleared, so the next LoadMore
        /// starts from the newest version. fetching is reset here because the cancelled request's
        /// finally block no longer matches listing and will not clear it.
        /// </summary>
        private void ResetTimeline() {
            listing?.Cancel();
            listing = null;
            fetching = false;
            loading?.Cancel();
            loading = null;
            rendered = null;
            operation = null;
            before = null;
            localBefore = null;
            latest = null;
            hasMore = true;
            versions.Items.Clear();
            heading.Text = originalTitle;
            more.Content = "加载更早版本";
            ApplyPreviewTheme(originalTheme);
            SetPreview(new FlowDocument());
            SetStatus(null);
            UpdateActions();
        }

        /// <summary>
        /// The previous preview request is cancelled and rendered cleared first, so copy and
        /// restore stay disabled until the new selection is rendered.
        /// </summary>
        private async Task PreviewVersion() {
            loading?.Cancel();
            loading = null;
            rendered = null;
            operation = null;
            // Status text is cleared only if it came from a preview error. List and restore
            // messages stay visible.
            if(previewStatus) SetStatus(null);
            UpdateActions();
            if(!IsInScope()) return;
            // Local versions render synchronously from the repository. If that fails, the preview
            // is emptied and the error is shown as a preview-only status.
            if(versions.SelectedItem is LocalVersionRow localRow) {
                try {
                    ApplyPreviewTheme(originalTheme);
                    SetPreview(workspace.Repository.PreviewLocalVersion(filename, localRow.Version.Key));
                    rendered = localRow;
                    UpdateActions();
                } catch(Exception ex) {
                    SetPreview(new FlowDocument());
                    SetStatus(RequestError(ex), true);
                }
                return;
            }
            // With no selection, for example after the list is cleared, the preview is emptied and
            // nothing is rendered.
            if(!(versions.SelectedItem is VersionRow row)) {
                SetPreview(new FlowDocument());
                return;
            }
            var document = (JObject)row.Snapshot["document"];
            var documentTitle = document.Value<string>("title");
            var body = document.Value<string>("text") ?? "";
            // The snapshot's themeId picks the preview theme. An unknown id falls back to the
            // theme the panel opened with.
            var theme = NoteTheme.All.FirstOrDefault(item => item.Id == document.Value<int>("themeId")) ?? originalTheme;
            ApplyPreviewTheme(theme);
            // The title is prepended only when it is non-blank, differs from the heading and is
            // not already the start of the body. For example, with title "A", heading "B" and body
            // "xyz" the preview shows "A", a blank line, then "xyz"; with an empty body it shows
            // "A" alone.
            SetPreview(new FlowDocument(new Paragraph(new Run(
                string.IsNullOrWhiteSpace(documentTitle) || documentTitle == heading.Text || body.StartsWith(documentTitle, StringComparison.Ordinal) ? body
                : string.IsNullOrEmpty(body) ? documentTitle : documentTitle + "\n\n" + body))));
            rendered = row;
            UpdateActions();
            // The cloud preview fetch runs only if the snapshot carries RTF, gzipped RTF, images
            // or attachments. Otherwise the plain-text preview is final.
            var hasRtf = !string.IsNullOrEmpty(document.Value<string>("rtf")) || !string.IsNullOrEmpty(document.Value<string>("rtfGzip"));
            var images = document["rtfImages"] as JArray;
            var attachments = document["attachments"] as JArray;
            if(!hasRtf && (images == null || images.Count == 0) && (attachments == null || attachments.Count == 0)) return;
            using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            loading = request;
            try {
                var payload = await cloud.PreviewNoteVersion(filename, row.Snapshot, request.Token).ConfigureAwait(true);
                if(!ReferenceEquals(request, loading) || request.IsCancellationRequested || !IsInScope()) return;
                // The payload is turned into bytes as ASCII and parsed by NoteDocumentRtf.Read.
                // rendered already points at this row, so copy reads the richer document.
                using var stream = new MemoryStream(Encoding.ASCII.GetBytes(payload));
                SetPreview(NoteDocumentRtf.Read(stream));
            } catch(OperationCanceledException) when(request.IsCancellationRequested) {
            } catch(Exception ex) {
                // Errors are shown only for a current, uncancelled request that is still in scope,
                // and they are flagged preview-only.
                if(ReferenceEquals(request, loading) && !request.IsCancellationRequested && IsInScope()) SetStatus(RequestError(ex), true);
            } finally {
                if(ReferenceEquals(request, loading)) {
                    loading = null;
                    if(!disposed) UpdateActions();
                }
            }
        }

        /// <summary>
        /// The scrollbar is hidden, so ScrollToHome makes every new document start at its top.
        /// </summary>
        private void SetPreview(FlowDocument document) {
            document.PagePadding = new Thickness(0);
            document.LineHeight = PreviewLineHeight;
            document.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            preview.Document = document;
            preview.ScrollToHome();
        }

        /// <summary>
        /// The cast assumes the copy button's content is a Path; any other content would make the
        /// cast throw.
        /// </summary>
        private void ApplyPreviewTheme(NoteTheme theme) {
            previewSurface.Background = NoteThemeBrushes.Surface(theme);
            var colors = NoteThemeBrushes.CardColors(theme);
            previewSurface.BorderBrush = colors.Border;
            previewCaption.Foreground = colors.Icon;
            ((System.Windows.Shapes.Path)copy.Content).Stroke = colors.Icon;
            preview.Foreground = colors.Ink;
        }

        /// <summary>
        /// The text comes from the rendered preview with trailing line breaks trimmed. For cloud
        /// rows the title is prepended when the first line is not the title, as happens when the
        /// plain preview left it out because it matched the heading.
        /// </summary>
        private void CopyVersion() {
            if(!IsInScope()) return;
            if(rendered == null) return;
            var text = new TextRange(preview.Document.ContentStart, preview.Document.ContentEnd).Text.TrimEnd('\r', '\n');
            var documentTitle = (rendered as VersionRow)?.Snapshot["document"]?.Value<string>("title");
            var firstLine = text.Split('\n')[0].TrimEnd('\r');
            if(!string.IsNullOrWhiteSpace(documentTitle) && firstLine != documentTitle)
                text = text.Length == 0 ? documentTitle : documentTitle + "\n\n" + text;
            // An empty preview with no title copies nothing and shows no message.
            if(text.Length == 0) return;
            try {
                Clipboard.SetText(text);
                SetStatus("已复制。");
            } catch(ExternalException) {
                SetStatus("暂时无法复制，请重试。");
            }
        }

        /// <summary>
        /// Nothing is restored while out of scope, with nothing rendered, while fetching or
        /// restoring, for the current version, or for cloud rows before latest has been loaded (its
        /// revision is the base revision).
        /// </summary>
        private async Task RestoreVersion() {
            if(!IsInScope() || rendered == null || fetching || restoring || rendered.Current || (!local && latest == null)) return;
            var restored = rendered;
            // Confirmation is asked only on the first attempt. A retry, marked by a non-null
            // operation, skips the dialog.
            var explicitAction = operation == null;
            if(explicitAction && !DesktopDialog.Confirm(Window.GetWindow(this), "恢复此版本", "恢复这个版本？当前内容仍会保留在历史里。", "恢复此版本", false)) return;
            // The modal dialog lets other events run, so scope, the rendered row and latest are
            // checked again afterwards.
            if(!IsInScope() || !ReferenceEquals(restored, rendered) || (!local && latest == null)) return;
            restoring = true;
            UpdateActions();
            SetStatus("正在恢复…");
            var wasLocal = local;
            try {
                bool didRestore;
                // A local restore is synchronous through the workspace. Its result tells whether
                // the content changed.
                if(restored is LocalVersionRow localRow) didRestore = workspace.RestoreLocalVersion(filename, localRow.Version.Key);
                else {
                    var snapshot = ((VersionRow)restored).Snapshot;
                    // Only the first cloud attempt saves local content through the workspace and
                    // creates the operation id. Retries skip both and send the same id.
                    if(operation == null) {
                        workspace?.PreserveLocalBeforeRestore(filename);
                        operation = Guid.NewGuid().ToString();
                    }
                    // Arguments are the snapshot id, latest's revision as the base, the target
                    // snapshot's revision and the operation id.
                    didRestore = await cloud.RestoreNoteVersion(filename, snapshot.Value<string>("id"), latest.Value<long>("revision"), snapshot.Value<long>("revision"), operation, lifetime.Token).ConfigureAwait(true);
                }
                if(!IsInScope()) return;
                // Resetting clears operation and the timeline so the new version appears on top.
                // restoring is cleared before LoadMore because LoadMore returns early while it is
                // set.
                ResetTimeline();
                restoring = false;
                await LoadMore().ConfigureAwait(true);
                // A message appears only if the source has not changed during the reload and, for
                // cloud, latest was loaded again. A false result means identical content for local
                // rows, and for cloud that the note had changed in the meantime.
                if(IsInScope() && local == wasLocal && (local || latest != null)) SetStatus(didRestore ? "已恢复为新版本。" : local ? "当前内容与此版本相同。" : "便签已有新改动，已重新加载历史。");
            } catch(OperationCanceledException) when(lifetime.IsCancellationRequested) {
            } catch(Exception ex) {
                if(!disposed) SetStatus(RequestError(ex));
            } finally {
                restoring = false;
                if(!disposed) UpdateActions();
            }
        }

        /// <summary>
        /// TaskCanceledException that did not come from this panel's own tokens is reported as a
        /// timeout. Any other exception shows its own message.
        /// </summary>
        private static string RequestError(Exception error) => error is TaskCanceledException ? "请求超时，请重试。" : error.Message;

        /// <summary>
        /// An empty or null message collapses the status row so it takes no height.
        /// </summary>
        private void SetStatus(string message, bool previewOnly = false) {
            previewStatus = previewOnly;
            status.Text = message;
            status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Restore's condition starts with copy.IsEnabled, which already requires rendered to be
        /// non-null, so rendered.Current is never read on null.
        /// </summary>
        private void UpdateActions() {
            copy.IsEnabled = !disposed && rendered != null;
            restore.IsEnabled = copy.IsEnabled && !fetching && !restoring && !rendered.Current;
            // The retry caption shows while a failed cloud restore's operation id is pending and
            // no restore is running.
            restore.Content = operation != null && !restoring ? "重试恢复" : "恢复此版本";
            restore.SetResourceReference(Control.BackgroundProperty, restore.IsEnabled ? "CardTheme.Accent" : "CardTheme.Tint");
            restore.SetResourceReference(Control.ForegroundProperty, restore.IsEnabled ? "CardTheme.PrimaryInk" : "CardTheme.Icon");
            restore.SetResourceReference(Control.BorderBrushProperty, restore.IsEnabled ? "CardTheme.Accent" : "CardTheme.Line");
            more.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
            more.IsEnabled = !disposed && !fetching && !restoring;
            // During a restore, going back, changing the selection and switching source are all
            // blocked, so rendered and local stay fixed.
            back.IsEnabled = versions.IsEnabled = localTab.IsEnabled = cloudTab.IsEnabled = !disposed && !restoring;
            UpdateSourceStyle(localTab, local);
            UpdateSourceStyle(cloudTab, !local);
        }
        private static void UpdateSourceStyle(Button tab, bool selected) {
            tab.SetResourceReference(Control.BackgroundProperty, selected ? "CardTheme.Accent" : "CardTheme.Tint");
            tab.SetResourceReference(Control.ForegroundProperty, selected ? "CardTheme.PrimaryInk" : "CardTheme.Ink");
            tab.SetResourceReference(Control.BorderBrushProperty, selected ? "CardTheme.Accent" : "CardTheme.Line");
            AutomationProperties.SetItemStatus(tab, selected ? "已选中" : "未选中");
        }

        /// <summary>
        /// Dispose can be called more than once. Cancelling lifetime ends every linked request, and
        /// the disposed flag stops their continuations from updating the UI.
        /// </summary>
        public void Dispose() {
            if(disposed) return;
            disposed = true;
            lifetime.Cancel();
            lifetime.Dispose();
        }

        /// <summary>
        /// Each row is a fixed-height dock: a left rail with a vertical line and a dot, then a
        /// rounded body. Selection triggers recolor both, and bindings read CurrentVisibility, Date
        /// and ExactDate from the row.
        /// </summary>
        private static DataTemplate TimelineTemplate() {
            var row = NoteCatalogVisuals.Visual<DockPanel>(HeightProperty, TimelineRowHeight);
            var rail = NoteCatalogVisuals.Visual<Grid>(WidthProperty, 14.0, DockPanel.DockProperty, Dock.Left);
            rail.AppendChild(NoteCatalogVisuals.Visual<Border>(WidthProperty, 1.0, Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Line"), HorizontalAlignmentProperty, HorizontalAlignment.Center));
            var dotStyle = new Style(typeof(Border));
            dotStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Field")));
            dotStyle.Triggers.Add(NoteCatalogVisuals.Selected(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Accent")));
            rail.AppendChild(NoteCatalogVisuals.Visual<Border>(StyleProperty, dotStyle, WidthProperty, 7.0, HeightProperty, 7.0, Border.CornerRadiusProperty, new CornerRadius(4), Border.BorderThicknessProperty, new Thickness(1), Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent"), HorizontalAlignmentProperty, HorizontalAlignment.Center, VerticalAlignmentProperty, VerticalAlignment.Center));
            row.AppendChild(rail);
            var bodyStyle = new Style(typeof(Border));
            bodyStyle.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
            bodyStyle.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
            bodyStyle.Triggers.Add(NoteCatalogVisuals.Selected(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Tint")));
            bodyStyle.Triggers.Add(NoteCatalogVisuals.Selected(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Line")));
            var body = NoteCatalogVisuals.Visual<Border>(StyleProperty, bodyStyle, Border.CornerRadiusProperty, new CornerRadius(6), Border.BorderThicknessProperty, new Thickness(1), MarginProperty, new Thickness(2, 2, 1, 2), Border.PaddingProperty, new Thickness(7, 0, 7, 0));
            var content = NoteCatalogVisuals.Visual<DockPanel>();
            var current = NoteCatalogVisuals.Visual<TextBlock>(DockPanel.DockProperty, Dock.Right, VerticalAlignmentProperty, VerticalAlignment.Center, TextBlock.FontSizeProperty, 11.0, TextBlock.TextProperty, "当前版本", TextBlock.ForegroundProperty, new DynamicResourceExtension("CardTheme.Icon"), MarginProperty, new Thickness(7, 0, 0, 0));
            current.SetBinding(UIElement.VisibilityProperty, new Binding("CurrentVisibility"));
            content.AppendChild(current);
            var label = NoteCatalogVisuals.Visual<TextBlock>(VerticalAlignmentProperty, VerticalAlignment.Center, TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            label.SetBinding(TextBlock.TextProperty, new Binding("Date"));
            label.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
            label.SetBinding(ToolTipProperty, new Binding("ExactDate"));
            content.AppendChild(label);
            body.AppendChild(content);
            row.AppendChild(body);
            return new DataTemplate { VisualTree = row };
        }
        /// <summary>
        /// Rows show local time to the minute, with seconds in the tooltip. Without a timestamp,
        /// both fields use the fallback text.
        /// </summary>
        private abstract class TimelineRow {
            internal bool Current { get; }
            public Visibility CurrentVisibility => Current ? Visibility.Visible : Visibility.Collapsed;
            public string Date { get; }
            public string ExactDate { get; }
            protected TimelineRow(bool current, DateTimeOffset? recorded, string fallback) {
                Current = current;
                if(recorded.HasValue) {
                    Date = recorded.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                    ExactDate = recorded.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                } else Date = ExactDate = fallback;
            }
        }
        private sealed class VersionRow : TimelineRow {
            internal JObject Snapshot { get; }
            /// <summary>
            /// The fallback text is built from the revision number, so rows whose time cannot be
            /// parsed can still be told apart.
            /// </summary>
            internal VersionRow(JObject snapshot, bool current) : base(current, RecordedAt(snapshot), "版本 " + snapshot.Value<long>("revision")) { Snapshot = snapshot; }
            private static DateTimeOffset? RecordedAt(JObject snapshot) {
                // updatedAt is preferred over createdAt. A missing or unparseable value gives
                // null, which selects the fallback text.
                return DateTimeOffset.TryParse(snapshot.Value<string>("updatedAt") ?? snapshot.Value<string>("createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var value) ? value : (DateTimeOffset?)null;
            }
        }
        private sealed class LocalVersionRow : TimelineRow {
            internal NoteLocalVersion Version { get; }
            /// <summary>
            /// Local rows are never marked current, so restore stays available for every local
            /// version.
            /// </summary>
            internal LocalVersionRow(NoteLocalVersion version) : base(false, version.SavedAt, null) { Version = version; }
        }
    }
}
