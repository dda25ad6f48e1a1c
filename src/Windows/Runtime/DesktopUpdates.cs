/*
 * Polls an update feed on a dispatcher timer and shows a single update window when a newer version
 * should be announced. Start schedules a first check after 15 seconds and then an hourly one.
 * Check fetches the release and compares it with the assembly version. For automatic checks it
 * also consults the saved skip and last-notice settings before showing anything. The nested window
 * offers to skip the version, open the download page or, for an installed copy on the official
 * feed, download a package and hand a restart action to the owner's exitForUpdate callback.
 * Dispose stops the timer and makes pending checks return quietly.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using VelleTix.utils;

namespace VelleTix.Windows.Runtime;

/// <summary>
/// exitForUpdate receives an action that starts the installer, and its bool result is treated as
/// whether the upgrade actually began.
/// </summary>
internal sealed class DesktopUpdates(Func<Func<bool>, bool> exitForUpdate) : IDisposable
{
    internal event Action? Checking;
    internal event Action<string>? VersionChecked;
    /// <summary>
    /// The first tick fires after 15 seconds; CheckScheduledUpdate then sets the interval to one
    /// hour, so every later tick is hourly.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly Func<Func<bool>, bool> exitForUpdate = exitForUpdate;
    /// <summary>
    /// Guards against overlapping checks, since Check is async void and can be started by both the
    /// timer and a manual request while a fetch is pending.
    /// </summary>
    private bool checking;
    private bool disposed;
    /// <summary>
    /// The open update window, reused while open and cleared by its Closed handler so a later check
    /// can open a fresh one.
    /// </summary>
    private UpdateWindow? shown;
    internal void Start()
    {
        // Without a configured version URL the timer is never started, so automatic checks never
        // run.
        if (UpdateNotice.VersionUrl == null) return;
        clock.Tick += CheckScheduledUpdate;
        clock.Start();
    }

    private void CheckScheduledUpdate(object? sender, EventArgs args)
    {
        clock.Interval = TimeSpan.FromHours(1);
        Check(false);
    }

    /// <summary>
    /// manual marks a user request: it shows dialogs for a missing URL, an up-to-date version and
    /// failure, and it bypasses notice throttling. Automatic checks stay silent in those cases.
    /// Being async void, it must catch every exception itself.
    /// </summary>
    internal async void Check(bool manual)
    {
        if (checking || disposed) return;
        if (UpdateNotice.VersionUrl == null)
        {
            if (manual)
                Presentation.DesktopDialog.Show("检查更新", "此版本未配置更新地址。", null);
            return;
        }
        checking = true;
        try
        {
            Checking?.Invoke();
            // ConfigureAwait(true) resumes on the dispatcher thread, which the events, config
            // calls and window creation below rely on.
            var (version, summary) = await UpdateNotice.FetchReleaseAsync().ConfigureAwait(true);
            // The owner may have disposed this object during the fetch, and then nothing is raised
            // or shown.
            if (disposed) return;
            VersionChecked?.Invoke(version);
            var current = typeof(App).Assembly.GetName().Version!.ToString(3);
            if (!UpdateNotice.IsNewer(version, current))
            {
                if (manual)
                    Presentation.DesktopDialog.Show("检查更新", "当前已是最新版本。", null);
                return;
            }
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var skipped = InitConfig.GetConfigValue("skippedUpdateVersion");
            // Automatic checks consult the skipped version and the last notice version and date,
            // while manual checks always go on to the window.
            if (!manual && !UpdateNotice.ShouldNotify(version, current, skipped,
                InitConfig.GetConfigValue("lastUpdateNoticeVersion"),
                InitConfig.GetConfigValue("lastUpdateNoticeDate"), today))
                return;
            // An already open window is only brought forward, even if the fetched version differs
            // from the one it shows.
            if (shown != null)
            {
                shown.Activate();
                return;
            }
            // The in-place upgrade is offered only for an installed copy using the official feed;
            // otherwise null makes the window offer the download page.
            shown = new(version, current, UpdateNotice.IsSkipped(version, skipped), summary,
                InstalledUpdatePackage.UsesOfficialFeed && InstalledUpdate.IsInstalled ? exitForUpdate : null);
            shown.Closed += (_, _) => shown = null;
            shown.Show();
            // Only automatic notices record the version and date, so manual checks do not affect
            // the throttling of later automatic ones.
            if (!manual)
                InitConfig.SetConfigValues(new Dictionary<string, string>
                {
                    ["lastUpdateNoticeVersion"] = version,
                    ["lastUpdateNoticeDate"] = today
                });
        }
        catch (Exception exception)
        {
            Program.LogError(exception);
            // Failures are always logged, but only manual checks on an undisposed instance report
            // them to the user.
            if (manual && !disposed)
                Presentation.DesktopDialog.Show("检查更新失败", "请稍后重试。", null);
        }
        finally { checking = false; }
    }

    /// <summary>
    /// Does not close an open update window; it only stops the timer and flags pending checks.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        clock.Stop();
    }

    private sealed class UpdateWindow : Presentation.CardWindow
    {
        /// <summary>
        /// Non-null only while UpgradeAsync runs; it blocks a second concurrent upgrade and lets
        /// Close cancel the download.
        /// </summary>
        private CancellationTokenSource? updateCancellation;
        internal UpdateWindow(string version, string current, bool skipped, IReadOnlyList<string> summary,
            Func<Func<bool>, bool>? exitForUpdate) : base("小羊便签更新")
        {
            MinHeight = 0;
            // NaN height with SizeToContent.Height lets the window grow to fit the summary and,
            // later, the progress text.
            Height = double.NaN;
            SizeToContent = System.Windows.SizeToContent.Height;
            Topmost = true;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            ShowInTaskbar = false;
            var content = new System.Windows.Controls.StackPanel { Margin = new(14, 13, 14, 14) };
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"发现新版本 {version}",
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            var versions = new System.Windows.Controls.TextBlock
            {
                Text = $"当前版本 {current}",
                FontSize = 12,
                Margin = new(0, 4, 0, 0)
            };
            // SetResourceReference is a dynamic resource lookup, so the colour follows theme
            // resource changes while the window is open.
            versions.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "CardTheme.Icon");
            content.Children.Add(versions);
            if (summary.Count > 0) content.Children.Add(CreateSummary(summary));
            var progress = new System.Windows.Controls.TextBlock
            {
                Visibility = System.Windows.Visibility.Collapsed,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new(0, 10, 0, 0)
            };
            progress.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "CardTheme.Icon");
            content.Children.Add(progress);
            var actions = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2,
                Margin = new(0, 13, 0, 0)
            };
            // Toggles the setting: for an already skipped version it clears the stored value,
            // otherwise it stores this version, and either way the window closes.
            var skip = Settings.FeatureWindow.Button(skipped ? "取消跳过" : "跳过此版本", () =>
            {
                InitConfig.SetConfigValue("skippedUpdateVersion", skipped ? "" : version);
                Close();
            });
            skip.Margin = new(0, 0, 4, 0);
            actions.Children.Add(skip);
            var download = Settings.FeatureWindow.Button(exitForUpdate == null ? "前往下载" : "升级", null, primary: true);
            // Click is wired here so the async handler can pass this same button to UpgradeAsync
            // for disabling.
            download.Click += async (_, _) =>
            {
                if (exitForUpdate == null)
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(UpdateNotice.DownloadPage) { UseShellExecute = true });
                    Close();
                }
                else await UpgradeAsync(version, exitForUpdate, progress, skip, download);
            };
            download.Margin = new(4, 0, 0, 0);
            actions.Children.Add(download);
            content.Children.Add(actions);
            Body.Children.Add(content);
            // Closing during a download cancels it; UpgradeAsync then swallows the cancellation
            // and discards the staging directory.
            Closed += (_, _) => updateCancellation?.Cancel();
        }

        private async Task UpgradeAsync(string version, Func<Func<bool>, bool> exitForUpdate,
            System.Windows.Controls.TextBlock progress, System.Windows.Controls.Button skip,
            System.Windows.Controls.Button upgrade)
        {
            // A second click while a download runs does nothing.
            if (updateCancellation != null) return;
            // The field and the local share one source. The using disposes it when the method
            // ends, and finally resets the field so a retry can create a new one.
            using var cancellation = updateCancellation = new CancellationTokenSource();
            string? staging = null;
            var started = false;
            skip.IsEnabled = upgrade.IsEnabled = false;
            progress.Visibility = System.Windows.Visibility.Visible;
            progress.Text = "正在下载并校验更新…";
            try
            {
                staging = InstalledUpdate.CreateStagingDirectory();
                await InstalledUpdatePackage.DownloadAsync(version, staging, cancellation.Token);
                // Re-checks in case the window closed just as the download finished, so the owner
                // is not asked to exit for a closed window.
                cancellation.Token.ThrowIfCancellationRequested();
                progress.Text = "正在保存便签并升级…";
                // On false, finally discards the staged files and re-enables the buttons for a
                // retry.
                started = exitForUpdate(() => InstalledUpdate.Start(staging));
                if (!started) progress.Text = "升级未开始。请确认内容已保存，再重试。";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                Program.LogError(exception);
                progress.Text = "更新未完成，请稍后重试。";
            }
            finally
            {
                // Staging is kept only once the upgrade has started, since InstalledUpdate.Start
                // was given that directory.
                if (!started && staging != null) InstalledUpdate.DiscardStagingDirectory(staging);
                updateCancellation = null;
                // After cancellation the buttons stay disabled; after a failure or a refused start
                // they are enabled again.
                if (!started && !cancellation.IsCancellationRequested)
                    skip.IsEnabled = upgrade.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a themed, bordered block with a heading, then one row per item, each a fixed
        /// bullet marker beside wrapping text.
        /// </summary>
        private static System.Windows.Controls.Border CreateSummary(IReadOnlyList<string> summary)
        {
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "更新简要",
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            foreach (var item in summary)
            {
                var row = new System.Windows.Controls.DockPanel { Margin = new(0, 5, 0, 0) };
                var marker = new System.Windows.Controls.TextBlock
                {
                    Text = "•",
                    FontSize = 12,
                    Margin = new(0, 0, 7, 0)
                };
                marker.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "CardTheme.Icon");
                row.Children.Add(marker);
                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = item,
                    FontSize = 12,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
                content.Children.Add(row);
            }
            var border = new System.Windows.Controls.Border
            {
                Child = content,
                Margin = new(0, 11, 0, 0),
                Padding = new(10, 8, 10, 9),
                CornerRadius = new(8),
                BorderThickness = new(1)
            };
            border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardTheme.Field");
            border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "CardTheme.Line");
            return border;
        }
    }
}
