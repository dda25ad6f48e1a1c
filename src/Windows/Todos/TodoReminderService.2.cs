using VelleTix.utils;
using VelleTix.Windows.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace VelleTix.Windows.Todos
{
    internal sealed class TodoReminderService : IDisposable
    {
        /// <summary>
        /// The creating thread's dispatcher owns the timer and the popups, and every Check runs on
        /// it.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private readonly Action<int> showTodo;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Kept so that scope changes and Dispose can close open popups. Each popup removes itself
        /// from the set when it closes.
        /// </summary>
        private readonly HashSet<ReminderWindow> popups = new HashSet<ReminderWindow>();
        /// <summary>
        /// Set to 0 or 1 only through Interlocked, so events raised on any thread leave at most one
        /// pending check.
        /// </summary>
        private int queued;
        private MemoryStream soundData;
        private SoundPlayer player;
        private bool started;
        private bool checking;
        private bool disposed;

        internal TodoReminderService(Action<int> showTodo)
        {
            this.showTodo = showTodo ?? throw new ArgumentNullException(nameof(showTodo));
            // The 30-second interval only holds until the first check, which replaces it with the
            // store's own next interval.
            timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                { Interval = TimeSpan.FromSeconds(30) };
            timer.Tick += (sender, args) => Check();
        }

        internal void Start()
        {
            // Repeated calls and calls after Dispose do nothing, so each event handler is
            // subscribed at most once.
            if (started || disposed) return;
            started = true;
            TodoStore.Changed += AfterStoreChange;
            SystemEvents.PowerModeChanged += OnPowerMode;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            timer.Start();
            // Checks at once so items that are already due show without waiting a full interval.
            QueueCheck();
        }

        private void OnPowerMode(object sender, PowerModeChangedEventArgs args)
        {
            // Checks on resume instead of waiting for the next tick.
            if (args.Mode == PowerModes.Resume) QueueCheck();
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs args)
        {
            if (args.Reason == SessionSwitchReason.SessionUnlock) QueueCheck();
        }

        private void AfterStoreChange()
        {
            // Changed may be raised on another thread. Popups are closed directly only on the
            // dispatcher thread; otherwise the queued Check closes them first.
            if (dispatcher.CheckAccess()) CloseOtherScopeReminders();
            // Skipped during a check, since Check itself changes the store through MarkReminded.
            if (!checking) QueueCheck();
        }

        private void CloseOtherScopeReminders()
        {
            // Copied to an array because Close raises Closed, which removes the window from popups
            // during the loop.
            foreach (var window in popups.Where(window => !window.AppliesToCurrentScope).ToArray()) window.Close();
        }

        private void QueueCheck()
        {
            // Exchange returns the old flag, so a 1 means a check is already pending. Three
            // Changed events before the dispatcher runs therefore produce one Check.
            if (dispatcher.HasShutdownStarted || Interlocked.Exchange(ref queued, 1) != 0) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before Check runs, so changes made during this check can queue another
                // pass.
                Interlocked.Exchange(ref queued, 0);
                Check();
            }), DispatcherPriority.Background);
        }

        private void Check()
        {
            if (!started || checking || disposed) return;
            checking = true;
            try
            {
                CloseOtherScopeReminders();
                var due = TodoStore.TakeDue();
                // An empty result returns early, but the finally block below still resets the
                // timer interval.
                if (due.Count == 0) return;
                var popup = new ReminderWindow(due, showTodo);
                popups.Add(popup);
                popup.Closed += (sender, args) => popups.Remove(popup);
                // If Show throws, the window is removed and the error is rethrown to the outer
                // catch, so the items are never marked reminded.
                try { popup.Show(); }
                catch { popups.Remove(popup); throw; }
                // Items are marked only after their popup has been shown.
                TodoStore.MarkReminded(due);
                PlaySound();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path, including the early return and the swallowed exception. It
                // always clears the flag and resets the interval.
                checking = false;
                // The DispatcherTimer.Interval setter rejects negative or oversized spans, and the
                // store call can fail, so any exception falls back to 30 seconds.
                try { timer.Interval = TimeSpan.FromMilliseconds(TodoStore.NextCheckInterval(DateTime.Now)); }
                catch (Exception)
                {
                    timer.Interval = TimeSpan.FromSeconds(30);
                }
            }
        }

        private void PlaySound()
        {
            // The sound plays only when the remindMode setting is exactly "1"; any other value is
            // silent.
            if (InitConfig.GetConfigValue("remindMode") != "1") return;
            try
            {
                // The WAV resource is copied into memory once and reused. The stream must stay
                // open for as long as the player uses it.
                if (player == null)
                {
                    using var stream = typeof(TodoReminderService).Assembly.GetManifestResourceStream("VelleTix.remind.wav");
                    // A missing resource plays the system sound and leaves player null, so the
                    // lookup is tried again on the next reminder.
                    if (stream == null) { SystemSounds.Exclamation.Play(); return; }
                    soundData = new MemoryStream();
                    stream.CopyTo(soundData);
                    // Rewinds the stream after CopyTo so the player reads it from the start.
                    soundData.Position = 0;
                    player = new SoundPlayer(soundData);
                }
                player.Play();
            }
            catch (Exception error) when (error is IOException || error is InvalidOperationException || error is TimeoutException)
            {
                // IO, state and timeout failures fall back to the system sound. Other exceptions
                // reach Check's catch.
                SystemSounds.Exclamation.Play();
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            timer.Stop();
            // Unsubscribes only when Start has subscribed.
            if (started)
            {
                TodoStore.Changed -= AfterStoreChange;
                SystemEvents.PowerModeChanged -= OnPowerMode;
                SystemEvents.SessionSwitch -= OnSessionSwitch;
            }
            // Copied first because each Close removes its window from popups.
            foreach (var popup in popups.ToArray()) popup.Close();
            popups.Clear();
            player?.Dispose();
            soundData?.Dispose();
        }

        private sealed class ReminderWindow : FeatureWindow
        {
            /// <summary>
            /// The scope version is captured when the window is constructed. AppliesToCurrentScope
            /// turns false as soon as the store moves on.
            /// </summary>
            private readonly long scopeAtOpen = TodoStore.CurrentScopeVersion();
            internal bool AppliesToCurrentScope => scopeAtOpen == TodoStore.CurrentScopeVersion();

            internal ReminderWindow(IReadOnlyList<TodoItem> due, Action<int> showTodo) : base("待办提醒", 336, 176)
            {
                // Records id, creation time and due time, so the buttons act only on the exact
                // occurrence shown, not on an item that was rescheduled later.
                var occurrences = due.Select(item => (item.Id, item.Created, item.Due)).ToArray();
                MinHeight = 0;
                MaxHeight = 448;
                SizeToContent = SizeToContent.Height;
                // Shown topmost without taking focus or a taskbar entry.
                ShowActivated = false;
                ShowInTaskbar = false;
                Topmost = true;
                WindowStartupLocation = WindowStartupLocation.Manual;
                var panel = new DockPanel { Margin = new Thickness(13) };
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0)
                };
                DockPanel.SetDock(actions, Dock.Bottom);
                panel.Children.Add(actions);
                actions.Children.Add(Button("完成", () =>
                {
                    Close();
                    foreach (var occurrence in occurrences)
                    {
                        // Checked on every pass because each SetDone changes the store. The loop
                        // stops as soon as the scope differs.
                        if (!AppliesToCurrentScope) break;
                        var task = FindTask(occurrence.Id, occurrence.Created);
                        // Skips items already done or whose due time has moved. A repeating item
                        // that has since advanced is therefore left as it is.
                        if (task != null && !task.Done && task.Due == occurrence.Due) TodoStore.SetDone(task, true);
                    }
                }, false));
                var view = Button("查看", () =>
                {
                    Close();
                    if (!AppliesToCurrentScope) return;
                    // Opens the first shown occurrence that still exists with the same id and
                    // creation time.
                    var task = occurrences.Select(item => FindTask(item.Id, item.Created)).FirstOrDefault(item => item != null);
                    if (task != null) showTodo(task.Id);
                }, true);
                view.Margin = new Thickness(6, 0, 0, 0);
                actions.Children.Add(view);
                var body = Text(string.Join("\n", due.Select(item => "· " + item.Text)));
                body.TextWrapping = TextWrapping.Wrap;
                body.FontSize = 13;
                var scroll = Scroll(body);
                scroll.MaxHeight = 337;
                panel.Children.Add(scroll);
                Body.Content = panel;
                // Positioned on Loaded, once the actual size is known: bottom-right of the work
                // area with a 12-pixel gap, never past its top-left. With a work area 1920 wide
                // and a width of 336, Left is 1572.
                Loaded += (sender, args) =>
                {
                    var area = SystemParameters.WorkArea;
                    Left = Math.Max(area.Left, area.Right - ActualWidth - 12);
                    Top = Math.Max(area.Top, area.Bottom - ActualHeight - 12);
                };
            }

            /// <summary>
            /// A matching id alone is not enough. The creation time must also match, so a different
            /// item that has the same id is not used.
            /// </summary>
            private static TodoItem FindTask(int id, DateTime created)
                => TodoStore.Find(id) is TodoItem item && item.Created == created ? item : null;
        }
    }
}
