using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VelleTix.utils;
using VelleTix.Windows.Settings;
using Microsoft.Win32;

namespace VelleTix.Windows.Todos
{
    // Foreground-only reminder engine: checks the todo store on the UI dispatcher
    // every 30s (clamped to the nearest due/repeat boundary, re-armed by
    // TodoStore.Changed and on session unlock / resume), plays at most one sound per
    // coalesced batch and shows a non-activating popup.
    internal sealed class TodoReminderService : IDisposable
    {
        private readonly Action<int> showTodo;
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private readonly DispatcherTimer timer;
        private readonly HashSet<ReminderWindow> popups = new HashSet<ReminderWindow>();
        private MemoryStream soundData;
        // The player reads from soundData, so the stream must outlive every play.
        private SoundPlayer player;
        private bool started;
        private bool checking;
        private bool disposed;
        private int queued;

        internal TodoReminderService(Action<int> showTodo)
        {
            this.showTodo = showTodo ?? throw new ArgumentNullException(nameof(showTodo));
            this.timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(30),
            };
            this.timer.Tick += delegate { Check(); };
        }

        internal void Start()
        {
            // Start runs only once, and never after Dispose.
            if (started || disposed) return;
            started = true;

            TodoStore.Changed += AfterStoreChange;
            SystemEvents.PowerModeChanged += OnPowerMode;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            
            timer.Start();

            // Catch anything that became due while the app was closed.
            QueueCheck();
        }

        // Sleep shifts a DispatcherTimer by the suspension span, so a due item
        // would be skipped; resume and session unlock trigger an immediate check.
        private void OnPowerMode(object sender, PowerModeChangedEventArgs args)
        {
            if (args.Mode == PowerModes.Resume) QueueCheck();
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs args)
        {
            if (args.Reason == SessionSwitchReason.SessionUnlock) QueueCheck();
        }

        // TodoStore.Changed may be raised off the UI thread; reminder windows may
        // only be touched on the UI dispatcher, and the timer must be re-armed for
        // the freshly read store.
        private void AfterStoreChange()
        {
            // Off the UI thread the windows are left open here. The queued Check closes
            // stale-scope windows first thing.
            if (dispatcher.CheckAccess()) CloseOtherScopeReminders();
            // A change during a running pass is not queued. That pass re-arms the timer in its
            // finally.
            if (!checking) QueueCheck();
        }

        private void CloseOtherScopeReminders()
        {
            // ToArray is needed because Close raises Closed, which removes the window from popups
            // while the loop is still running.
            foreach (var window in popups.Where(window => !window.AppliesToCurrentScope).ToArray())
            {
                window.Close();
            }
        }

        // At most one recheck is ever queued: a burst of edits must not pile up
        // check passes.
        private void QueueCheck()
        {
            // Once shutdown has begun, a queued callback would never run, and queued would stay
            // set.
            if (dispatcher.HasShutdownStarted
                || Interlocked.Exchange(ref queued, 1) != 0) return;
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
            {
                // Cleared before Check runs, so a change that arrives during this pass can queue
                // the next one.
                Interlocked.Exchange(ref queued, 0);
                Check();
            }));
        }

        private void Check()
        {
            // The timer tick and queued callbacks both end up here. This guard keeps two passes
            // from running at once.
            if (!started || checking || disposed) return;
            checking = true;
            try
            {
                CloseOtherScopeReminders();
                // One coalesced batch regardless of backlog size.
                var due = TodoStore.TakeDue();
                if (due.Count == 0) return;
                bool sound = InitConfig.GetConfigValue("remindMode") == "1";
                bool popupSent = InitConfig.UsesReminderPopup(
                    InitConfig.GetConfigValue("reminderPopup"),
                    sound) && TryDeliver(delegate { ShowPopup(due); });
                // Sound is tried even when the popup failed, so either channel alone can claim the
                // batch.
                bool soundPlayed = sound && TryDeliver(PlaySound);
                if (!popupSent && !soundPlayed) return;
                // Claim the batch only after at least one channel delivered it.
                TodoStore.MarkReminded(due);
            }
            catch (Exception)
            {
                // Reminding is best-effort; an unreadable store must not surface.
            }
            finally
            {
                checking = false;
                try
                {
                    // The store decides the next wake-up. If computing it fails, the interval
                    // falls back to the 30s backstop.
                    timer.Interval = TimeSpan.FromMilliseconds(
                        TodoStore.NextCheckInterval(DateTime.Now));
                }
                catch (Exception)
                {
                    timer.Interval = TimeSpan.FromSeconds(30);
                }
            }
        }

        // A throwing deliverer (popup/window creation, audio device open) must
        // not wedge the batch: each channel is attempted independently so a sound
        // failure cannot drop the popup's mark and vice versa, and
        // `checking` / the backstop timer always run through Check's finally.
        private static bool TryDeliver(Action deliver)
        {
            try
            {
                deliver();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowPopup(System.Collections.Generic.IReadOnlyList<TodoItem> due)
        {
            var popup = new ReminderWindow(due, showTodo);
            popups.Add(popup);
            popup.Closed += delegate { popups.Remove(popup); };
            // A window that never showed is dropped from the set. The rethrow lets TryDeliver
            // report the popup channel as failed.
            try { popup.Show(); }
            catch
            {
                popups.Remove(popup);
                throw;
            }
        }

        private void PlaySound()
        {
            try
            {
                if (player == null)
                {
                    // Copy the embedded WAVE into a MemoryStream that the player
                    // reads for its whole lifetime; it is disposed only with the
                    // service.
                    using (var resource = typeof(TodoReminderService).Assembly.GetManifestResourceStream("VelleTix.remind.wav"))
                    {
                        // With no resource the player stays null, so the next batch tries loading
                        // again.
                        if (resource == null) { SystemSounds.Exclamation.Play(); return; }
                        soundData = new MemoryStream();
                        resource.CopyTo(soundData);
                        // Rewound after CopyTo left the position at the end, so the player reads
                        // the WAVE from its start.
                        soundData.Position = 0;
                        player = new SoundPlayer(soundData);
                    }
                }

                player.Play();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException)
            {
                // Fallback for stream/device issues; unexpected bugs should not
                // be masked as a system beep or as a handled reminder.
                SystemSounds.Exclamation.Play();
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            timer.Stop();

            // SystemEvents events are static and keep a reference to this instance, so handlers
            // are removed only when Start added them.
            if (started)
            {
                TodoStore.Changed -= AfterStoreChange;
                SystemEvents.PowerModeChanged -= OnPowerMode;
                SystemEvents.SessionSwitch -= OnSessionSwitch;
            }

            // Copied first because each Close removes its window from popups through the Closed
            // handler.
            foreach (var popup in popups.ToArray()) popup.Close();
            popups.Clear();
            player?.Dispose();
            soundData?.Dispose();
        }

        private sealed class ReminderWindow : FeatureWindow
        {
            private readonly long scopeAtOpen = TodoStore.CurrentScopeVersion();
            internal bool AppliesToCurrentScope => scopeAtOpen == TodoStore.CurrentScopeVersion();

            internal ReminderWindow(System.Collections.Generic.IReadOnlyList<TodoItem> due, Action<int> showTodo)
                : base("待办提醒", 336, 176, 8, 31)
            {
                // Full occurrence identity: id plus creation instant, and the due
                // time the popup was raised for.
                var occurrences = due.Select(item => (item.Id, item.Created, item.Due)).ToArray();

                MinHeight = 0;
                MaxHeight = 448;
                SizeToContent = SizeToContent.Height;
                // Not activated, so the popup does not take focus away from the user's current
                // window.
                ShowActivated = false;
                ShowInTaskbar = false;
                Topmost = true;
                WindowStartupLocation = WindowStartupLocation.Manual;

                var root = new DockPanel { Margin = new Thickness(13) };
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0),
                };
                DockPanel.SetDock(actions, Dock.Bottom);
                root.Children.Add(actions);
                actions.Children.Add(Button("完成", delegate
                {
                    foreach (var reminder in occurrences)
                    {
                        // Once the scope version moves on, the stored ids may refer to another
                        // list, so marking stops.
                        if (!AppliesToCurrentScope) break;

                        var item = FindTask(reminder.Id, reminder.Created);
                        // Only the exact occurrence is completed. A task that is already done or
                        // has a new due time is skipped. A failed SetDone leaves the popup open so
                        // it can be retried.
                        if (item != null && !item.Done && item.Due == reminder.Due && !TodoStore.SetDone(item, true)) return;
                    }

                    Close();
                }, false));

                var view = Button("查看", delegate
                {
                    // The popup closes even when its scope is stale. In that case nothing is
                    // opened.
                    Close();
                    if (!AppliesToCurrentScope) return;

                    // Opens the first task from the batch that still exists. Its due time is not
                    // compared here.
                    var item = occurrences
                        .Select(reminder => FindTask(reminder.Id, reminder.Created))
                        .FirstOrDefault(found => found != null);
                    if (item != null) showTodo(item.Id);
                }, true);

                view.Margin = new Thickness(6, 0, 0, 0);
                actions.Children.Add(view);

                var body = Text(string.Join("\n", due.Select(item => "· " + item.Text)), null);
                body.TextWrapping = TextWrapping.Wrap;
                body.FontSize = 13;

                var scroll = Scroll(body);
                scroll.MaxHeight = 337;
                root.Children.Add(scroll);

                Body.Content = root;
                // ActualWidth and ActualHeight are known only after SizeToContent has laid the
                // window out.
                Loaded += delegate
                {
                    var workArea = SystemParameters.WorkArea;
                    // Sits 12px in from the bottom-right corner, so a 336-wide popup on a work
                    // area ending at 1920 gets Left 1572. Max keeps it inside the work area when
                    // the popup is larger.
                    Left = Math.Max(workArea.Left, workArea.Right - ActualWidth - 12);
                    Top = Math.Max(workArea.Top, workArea.Bottom - ActualHeight - 12);
                };
            }

            private static TodoItem FindTask(int id, DateTime created)
            {
                var item = TodoStore.Find(id);
                return item != null && item.Created == created ? item : null;
            }
        }
    }
}
