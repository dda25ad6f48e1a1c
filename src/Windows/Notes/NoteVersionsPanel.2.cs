/*
 * Pages a note's retained versions from the cloud into a newest-first timeline, previews the
 * selected snapshot, and lets the user copy it or restore it as a new version. The flags fetching,
 * restoring and disposed are checked at the start of every async entry point and again after each
 * await, and UpdateActions recomputes all button states from them after each change. Paging
 * remembers the lowest revision seen in before and passes it to the next read. The first page's
 * highest revision becomes latest, which marks the current row and is the base revision sent on
 * restore. Dispose cancels the lifetime token that every request uses.
 */
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Media;

namespace VelleTix.Windows.Notes;

/// <summary>Compact retained history with a document-level RTF preview.</summary>
internal sealed class NoteVersionsPanel : Grid, IDisposable
{
    private const double TimelineRowHeight = 28, PreviewLineHeight = 18;
    private const int PreviewVisibleLines = 4;
    private readonly CloudSync cloud;
    private readonly string filename;
    private readonly NoteTheme originalTheme;
    private readonly string originalTitle;
    private readonly ListBox versions = new();
    private readonly Border previewSurface;
    private readonly TextBlock heading = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(3, 0, 3, 5), TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 35 };
    /// <summary>
    /// Height is 18 × 4 = 72 px, so about four preview lines show; SetPreview gives every document
    /// the same 18 px line height to match.
    /// </summary>
    private readonly RichTextBox preview = new() { IsReadOnly = true, BorderThickness = new(0), Padding = new(0), VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Brushes.Transparent, FontSize = 12.67, Height = PreviewLineHeight * PreviewVisibleLines };
    private readonly TextBlock previewCaption = new() { Text = "版本内容", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button restore = NoteCatalogVisuals.Action("恢复此版本", double.NaN), back = NoteCatalogVisuals.Action("返回列表", double.NaN);
    private readonly Button copy = new() { Style = NoteCatalogVisuals.IconButton, Content = NoteCatalogVisuals.Icon("M9,9 H20 V20 H9 Z M15,9 V4 H4 V15 H9", null, 13), ToolTip = "复制全文" };
    private readonly Button more = NoteCatalogVisuals.Action("加载更早版本", 100);
    /// <summary>
    /// Cancelled once by Dispose; passed to every cloud call and linked into each preview request,
    /// so disposal stops all outstanding work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token of the RTF preview request in flight; a newer selection replaces it, so a stale result
    /// sees a different reference and is dropped.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Null until a page has loaded; the Loaded handler uses it to load only once, and
    /// RestoreVersion needs its revision as the base.
    /// </summary>
    private JObject? latest;
    /// <summary>
    /// Row whose preview is shown; kept null while switching so copy and restore stay disabled
    /// until a preview exists.
    /// </summary>
    private VersionRow? rendered;
    private long? before;
    /// <summary>
    /// previewStatus is true when the status text came from a preview failure, so only that message
    /// is cleared on the next selection.
    /// </summary>
    private bool hasMore = true, fetching, restoring, disposed, previewStatus;
    /// <summary>
    /// Identifier of a pending restore; it is kept after a failure so a retry reuses the same id
    /// and skips the confirmation.
    /// </summary>
    private string? operation;

    /// <summary>
    /// Builds a five-row grid: heading with the load-more button, status, the timeline in the star
    /// row that takes the spare height, the preview card, and the back/restore buttons. Loading
    /// waits for Loaded and runs only while latest is null, so reattaching the panel does not fetch
    /// again after a page has arrived.
    /// </summary>
    internal NoteVersionsPanel(CloudSync cloud, string filename, string title, NoteTheme theme, Action goBack)
    {
        this.cloud = cloud;
        this.filename = filename;
        originalTheme = theme ?? NoteTheme.Current();
        originalTitle = string.IsNullOrWhiteSpace(title) ? "未命名便签" : title;
        heading.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
        status.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Icon");
        heading.Text = originalTitle;
        // Tooltips bind to each block's own text, so titles and messages cut by ellipsis can still
        // be read in full.
        heading.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(heading.Text)) { Source = heading });
        status.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(status.Text)) { Source = status });
        Margin = new(10);
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new());
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        DockPanel heading_panel = new() { Margin = new(0, 0, 0, 6) };
        more.Height = 22;
        more.Margin = new(8, 0, 0, 0);
        DockPanel.SetDock(more, Dock.Right);
        heading_panel.Children.Add(more);
        // more is added first and docked right, so the heading, as the last child, fills the
        // remaining width.
        heading_panel.Children.Add(heading);
        Children.Add(heading_panel);
        Grid.SetRow(status, 1);
        Children.Add(status);
        NoteCatalogVisuals.ConfigureList(versions);
        versions.ItemTemplate = TimelineTemplate();
        AutomationProperties.SetName(versions, "版本时间轴");
        Grid.SetRow(versions, 2);
        Children.Add(versions);
        DockPanel preview_panel = new();
        DockPanel preview_header = new() { Margin = new(0, 0, 0, 3) };
        AutomationProperties.SetName(copy, "复制全文");
        DockPanel.SetDock(copy, Dock.Right);
        preview_header.Children.Add(copy);
        preview_header.Children.Add(previewCaption);
        DockPanel.SetDock(preview_header, Dock.Top);
        preview_panel.Children.Add(preview_header);
        AutomationProperties.SetName(preview, "版本预览");
        preview_panel.Children.Add(preview);
        previewSurface = new() { CornerRadius = new(8), Padding = new(9, 4, 7, 5), BorderThickness = new(1), Margin = new(0, 6, 0, 0), Child = preview_panel };
        Grid.SetRow(previewSurface, 3);
        Children.Add(previewSurface);
        UniformGrid actions = new() { Columns = 2, Margin = new(0, 8, 0, 0) };
        back.Height = restore.Height = 29;
        back.Margin = new(0, 0, 4, 0);
        restore.Margin = new(4, 0, 0, 0);
        actions.Children.Add(back);
        actions.Children.Add(restore);
        Grid.SetRow(actions, 4);
        Children.Add(actions);
        ApplyPreviewTheme(originalTheme);
        // An empty document applies the preview line settings before any version is selected.
        SetPreview(new());
        back.Click += (_, _) => goBack();
        copy.Click += (_, _) => CopyVersion();
        restore.Click += async (_, _) => await RestoreVersion();
        more.Click += async (_, _) => await LoadMore();
        versions.SelectionChanged += async (_, _) => await PreviewVersion();
        Loaded += async (_, _) => { if (latest == null) await LoadMore(); };
        SetStatus();
        UpdateActions();
    }

    private async Task LoadMore()
    {
        // Overlapping reads would add duplicate rows and move the cursor twice, so a call during a
        // fetch or restore does nothing.
        if (fetching || restoring || !hasMore || disposed) return;
        fetching = true;
        UpdateActions();
        SetStatus("正在读取历史版本…");
        try
        {
            JArray page = await cloud.ReadNoteVersions(filename, before, lifetime.Token);
            if (disposed) return;
            // Sorting descending by revision, whatever the server's order, makes index 0 the
            // newest and the last entry the lowest.
            JObject[] snapshots = page.OfType<JObject>().OrderByDescending(item => item.Value<long>("revision")).ToArray();
            if (snapshots.Length > 0)
            {
                // Only the first page sets latest and the heading; later pages hold older
                // revisions.
                if (latest == null)
                {
                    latest = snapshots[0];
                    string title = latest["document"]?["title"]?.Value<string>() ?? "";
                    heading.Text = string.IsNullOrWhiteSpace(title) ? originalTitle : title;
                }
                // For a page with revisions 40 down to 21, before becomes 21 and the next read
                // passes 21.
                before = snapshots[snapshots.Length - 1].Value<long>("revision");
                // Deleted snapshots are hidden, but they still move the cursor, and a deleted
                // newest snapshot still becomes latest without any row marked current.
                foreach (JObject snapshot in snapshots)
                    if (snapshot["deletedAt"] == null || snapshot["deletedAt"]!.Type == JTokenType.Null)
                        versions.Items.Add(new VersionRow(snapshot, snapshot == latest));
            }
            // Stops on an empty page or once the cursor is at revision 1 or below, e.g. before = 1
            // means nothing older can exist.
            hasMore = snapshots.Length != 0 && before > 1;
            more.Content = "加载更早版本";
            SetStatus(versions.Items.Count == 0 ? "暂无历史版本。" : null);
            // Selects the first row only if nothing is selected, so loading older pages keeps the
            // user's choice; the selection change starts PreviewVersion.
            if (versions.SelectedIndex < 0 && versions.Items.Count > 0) versions.SelectedIndex = 0;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            // The button becomes a retry; before is unchanged, so the retry asks for the same page
            // again.
            if (!disposed) { more.Content = "重试加载"; SetStatus(RequestError(error)); }
        }
        finally
        {
            fetching = false;
            if (!disposed) UpdateActions();
        }
    }

    /// <summary>
    /// Two stages: plain text from the snapshot is shown at once, then RTF is fetched from the
    /// cloud when the snapshot has rich content. Clearing rendered and operation first disables
    /// copy and restore during the switch, and a pending restore id never carries over to another
    /// version.
    /// </summary>
    private async Task PreviewVersion()
    {
        loading?.Cancel();
        loading = null;
        rendered = null;
        operation = null;
        if (previewStatus) SetStatus();
        UpdateActions();
        if (disposed) return;
        VersionRow? row = versions.SelectedItem as VersionRow;
        if (row == null) { SetPreview(new()); return; }
        JObject document = (JObject)row.Snapshot["document"]!;
        string title = document.Value<string>("title") ?? "";
        string note = document.Value<string>("text") ?? "";
        // A themeId that matches no known theme falls back to the theme the panel opened with.
        NoteTheme theme = NoteTheme.All.FirstOrDefault(item => item.Id == document.Value<int>("themeId")) ?? originalTheme;
        ApplyPreviewTheme(theme);
        // The title is prepended unless it is blank, equals the heading, or the text already
        // starts with it. Title "Plan" with text "Plan\nmilk" shows the text alone; with text
        // "milk" it shows "Plan\n\nmilk"; with empty text it shows "Plan".
        SetPreview(new(new Paragraph(new Run(string.IsNullOrWhiteSpace(title) || title == heading.Text || note.StartsWith(title, StringComparison.Ordinal) ? note : string.IsNullOrEmpty(note) ? title : title + "\n\n" + note))));
        rendered = row;
        UpdateActions();
        // With no rtf, no rtfGzip and no attachments, the plain text is the final preview and no
        // request is made.
        if (string.IsNullOrEmpty(document.Value<string>("rtf")) && string.IsNullOrEmpty(document.Value<string>("rtfGzip")) && document["attachments"] as JArray is not { Count: > 0 }) return;
        using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        loading = request;
        try
        {
            string rtf = await cloud.PreviewNoteVersion(filename, row.Snapshot, request.Token);
            // A request that is no longer loading was replaced by a newer selection, so its result
            // must not overwrite that preview.
            if (disposed || request != loading || request.IsCancellationRequested) return;
            using MemoryStream stream = new(Encoding.ASCII.GetBytes(rtf));
            SetPreview(NoteDocumentRtf.Read(stream));
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Marked preview-only so the next selection clears this error but leaves other status
            // messages.
            if (!disposed && request == loading && !request.IsCancellationRequested) SetStatus(RequestError(error), true);
        }
        finally
        {
            // Only the request that is still current resets loading; an older one leaves its
            // replacement's token in place.
            if (request == loading) { loading = null; if (!disposed) UpdateActions(); }
        }
    }

    private void SetPreview(FlowDocument document)
    {
        // Zero padding and a fixed line height keep any RTF or plain document aligned with the 72
        // px preview box.
        document.PagePadding = new(0);
        document.LineHeight = PreviewLineHeight;
        document.LineStackingStrategy = LineStackingStrategy.MaxHeight;
        preview.Document = document;
        preview.ScrollToHome();
    }

    private void ApplyPreviewTheme(NoteTheme theme)
    {
        // Colours the preview card with the snapshot's own theme, while the rest of the panel
        // keeps the card's theme resources.
        previewSurface.Background = NoteThemeBrushes.Surface(theme);
        (_, Brush ink, Brush caption, _, Brush line) = NoteThemeBrushes.CardColors(theme);
        previewSurface.BorderBrush = line;
        previewCaption.Foreground = caption;
        ((System.Windows.Shapes.Path)copy.Content).Stroke = caption;
        preview.Foreground = ink;
    }

    private void CopyVersion()
    {
        if (disposed || rendered == null) return;
        // Copies whatever the preview now shows, either the plain fallback or the parsed RTF.
        string text = new TextRange(preview.Document.ContentStart, preview.Document.ContentEnd).Text.TrimEnd('\r', '\n');
        string? title = rendered.Snapshot["document"]?["title"]?.Value<string>();
        string first = text.Split('\n')[0].TrimEnd('\r');
        // Adds the title when the first line differs: title "Plan" with first line "milk" copies
        // "Plan\n\nmilk".
        if (!string.IsNullOrWhiteSpace(title) && first != title) text = text.Length == 0 ? title : title + "\n\n" + text;
        if (text.Length == 0) return;
        try
        {
            Clipboard.SetText(text);
            SetStatus("已复制。");
        }
        catch (ExternalException)
        {
            SetStatus("暂时无法复制，请重试。");
        }
    }

    private async Task RestoreVersion()
    {
        // The current version cannot be restored, and latest must be known because its revision is
        // sent as the base.
        if (disposed || rendered == null || fetching || restoring || rendered.Current || latest == null) return;
        VersionRow source = rendered;
        // The confirmation appears only on a first attempt; with an operation id pending, the
        // click is treated as a retry.
        if (operation == null && MessageBox.Show(Window.GetWindow(this), "恢复这个版本？当前内容仍会保留在历史里。", "恢复此版本", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        restoring = true;
        UpdateActions();
        SetStatus("正在恢复…");
        try
        {
            // operation ??= creates the id once and reuses it on every retry of this restore.
            bool restored = await cloud.RestoreNoteVersion(filename, source.Snapshot.Value<string>("id")!, latest.Value<long>("revision"), source.Snapshot.Value<long>("revision"), operation ??= Guid.NewGuid().ToString(), lifetime.Token);
            if (disposed) return;
            operation = null;
            before = null;
            latest = null;
            hasMore = true;
            // Clearing the list resets the selection, which starts PreviewVersion; the list is
            // then reloaded from the newest revision.
            versions.Items.Clear();
            // restoring must be cleared before LoadMore, because LoadMore returns early while a
            // restore is in progress.
            restoring = false;
            await LoadMore();
            // The success message is set only if the reload produced a page; otherwise the
            // reload's own error stays visible.
            if (!disposed && latest != null) SetStatus(restored ? "已恢复为一个新版本。" : "便签已有新改动，已重新加载历史。");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            // operation is still set here, so UpdateActions labels the button as a retry.
            if (!disposed) SetStatus(RequestError(error));
        }
        finally
        {
            restoring = false;
            if (!disposed) UpdateActions();
        }
    }

    /// <summary>
    /// A cancellation not caused by disposal is reported as a timeout; any other error shows its
    /// own message.
    /// </summary>
    private static string RequestError(Exception error) => error is TaskCanceledException ? "请求超时，请重试。" : error.Message;

    private void SetStatus(string? message = null, bool previewOnly = false)
    {
        // A null or empty message hides the status row entirely.
        previewStatus = previewOnly;
        status.Text = message;
        status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateActions()
    {
        copy.IsEnabled = !disposed && rendered != null;
        // rendered! is reached only when copy is enabled, which already requires rendered to be
        // non-null.
        restore.IsEnabled = copy.IsEnabled && !fetching && !restoring && !rendered!.Current;
        restore.Content = operation != null && !restoring ? "重试恢复" : "恢复此版本";
        restore.SetResourceReference(Control.BackgroundProperty, restore.IsEnabled ? "CardTheme.Accent" : "CardTheme.Tint");
        restore.SetResourceReference(Control.ForegroundProperty, restore.IsEnabled ? "CardTheme.PrimaryInk" : "CardTheme.Icon");
        restore.SetResourceReference(Control.BorderBrushProperty, restore.IsEnabled ? "CardTheme.Accent" : "CardTheme.Line");
        more.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
        more.IsEnabled = !disposed && !fetching && !restoring;
        // The list and back button are locked during a restore so the selection and page cannot
        // change under it.
        back.IsEnabled = versions.IsEnabled = !disposed && !restoring;
    }

    public void Dispose()
    {
        // Repeated calls do nothing; handlers that resume after an await check disposed before
        // touching the UI.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Binding source for one timeline row; Current is fixed when the row is created from the page
    /// that set latest.
    /// </summary>
    private sealed class VersionRow(JObject snapshot, bool current)
    {
        internal JObject Snapshot { get; } = snapshot;
        internal bool Current { get; } = current;
        public Visibility CurrentVisibility => Current ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// updatedAt is preferred over createdAt, parsed invariantly and shown in local time to the
        /// minute; if it cannot be parsed, revision 12 shows as "版本 12".
        /// </summary>
        public string Date { get; } = DateTimeOffset.TryParse(snapshot.Value<string>("updatedAt") ?? snapshot.Value<string>("createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset value)
            ? value.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "版本 " + snapshot.Value<long>("revision");
        /// <summary>
        /// Same value with seconds, used as the row's tooltip.
        /// </summary>
        public string ExactDate { get; } = DateTimeOffset.TryParse(snapshot.Value<string>("updatedAt") ?? snapshot.Value<string>("createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset value)
            ? value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "版本 " + snapshot.Value<long>("revision");
    }

    /// <summary>
    /// Each row is 28 px tall: a 14 px rail with a 1 px line and a 7 px dot that fills with the
    /// accent when selected, then a bordered label area with the date and a current-version tag
    /// docked right. Dynamic resources let theme changes restyle existing rows.
    /// </summary>
    private static DataTemplate TimelineTemplate()
    {
        System.Windows.FrameworkElementFactory root = NoteCatalogVisuals.Visual<DockPanel>(FrameworkElement.HeightProperty, TimelineRowHeight);
        System.Windows.FrameworkElementFactory rail = NoteCatalogVisuals.Visual<Grid>(FrameworkElement.WidthProperty, 14d, DockPanel.DockProperty, Dock.Left);
        rail.AppendChild(NoteCatalogVisuals.Visual<Border>(FrameworkElement.WidthProperty, 1d, Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Line"), FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        Style dot = new(typeof(Border));
        dot.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Field")));
        dot.Triggers.Add(NoteCatalogVisuals.Selected(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Accent")));
        rail.AppendChild(NoteCatalogVisuals.Visual<Border>(FrameworkElement.StyleProperty, dot, FrameworkElement.WidthProperty, 7d, FrameworkElement.HeightProperty, 7d, Border.CornerRadiusProperty, new CornerRadius(4), Border.BorderThicknessProperty, new Thickness(1), Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Accent"), FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center, FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        root.AppendChild(rail);
        Style content = new(typeof(Border));
        content.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
        // Selection remains perceptible in monochrome themes; the accent still
        // owns the timeline node, but the row does not disappear as colour.
        content.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
        content.Triggers.Add(NoteCatalogVisuals.Selected(Border.BackgroundProperty, new DynamicResourceExtension("CardTheme.Tint")));
        content.Triggers.Add(NoteCatalogVisuals.Selected(Border.BorderBrushProperty, new DynamicResourceExtension("CardTheme.Line")));
        System.Windows.FrameworkElementFactory selected = NoteCatalogVisuals.Visual<Border>(FrameworkElement.StyleProperty, content, Border.CornerRadiusProperty, new CornerRadius(6), Border.BorderThicknessProperty, new Thickness(1), FrameworkElement.MarginProperty, new Thickness(2, 2, 1, 2), Border.PaddingProperty, new Thickness(7, 0, 7, 0));
        System.Windows.FrameworkElementFactory labels = NoteCatalogVisuals.Visual<DockPanel>();
        System.Windows.FrameworkElementFactory current = NoteCatalogVisuals.Visual<TextBlock>(DockPanel.DockProperty, Dock.Right, FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center, TextBlock.FontSizeProperty, 11d, TextBlock.TextProperty, "当前版本", TextBlock.ForegroundProperty, new DynamicResourceExtension("CardTheme.Icon"), FrameworkElement.MarginProperty, new Thickness(7, 0, 0, 0));
        // The tag is shown only for the row built from latest.
        current.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(VersionRow.CurrentVisibility)));
        labels.AppendChild(current);
        System.Windows.FrameworkElementFactory date = NoteCatalogVisuals.Visual<TextBlock>(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center, TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        date.SetBinding(TextBlock.TextProperty, new Binding(nameof(VersionRow.Date)));
        date.SetResourceReference(TextBlock.ForegroundProperty, "CardTheme.Ink");
        date.SetBinding(ToolTipProperty, new Binding(nameof(VersionRow.ExactDate)));
        labels.AppendChild(date);
        selected.AppendChild(labels);
        root.AppendChild(selected);
        return new() { VisualTree = root };
    }
}
