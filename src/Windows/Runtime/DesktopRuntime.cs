using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VelleTix.Windows.Capture;
using VelleTix.Windows.Notes;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Settings;
using VelleTix.Windows.Todos;
using VelleTix.Windows.Transfer;
using VelleTix.utils;

namespace VelleTix.Windows.Runtime
{
	internal sealed class DesktopRuntime : IDisposable
	{
		private readonly Application app;
		private SettingsActivity activity;
		private CloudSync cloud;
		private CaptureWorkspace capture;
		private TransferWorkspace transfer;
		private TodoReminderService reminders;
		private DesktopUpdates updates;
		private GlobalHotkeys hotkeys;
		private DesktopTray tray;
		private DesktopSettings settings;
		private readonly NoteWorkspace notes = new NoteWorkspace();
		private StartupLoginNotice loginNotice;
		internal DesktopRuntime(Application app) { this.app = app; }

		internal void Start(bool manualLaunch)
		{
			InitConfig.InitSettings();
			CloudStore.MigrateLegacyLocalNotes();
			activity = new SettingsActivity();
			DesktopCardTheme.Ensure();
			// CloudSync receives a callback that reads the open notes each time, not a fixed list.
			cloud = new CloudSync(null, true, () => notes.OpenNotes);
			capture = new CaptureWorkspace(notes.InsertImage);
			transfer = new TransferWorkspace(cloud, ShowAccount);
			reminders = new TodoReminderService(ShowTodo);
			updates = new DesktopUpdates(TryExit);
			updates.Checking += () => activity.RefreshAnnouncementsAsync();
			updates.VersionChecked += activity.RecordUpdateCheck;
			hotkeys = new GlobalHotkeys(capture.StartCapture, capture.Recall, capture.Previous, capture.Next, Recall);
			settings = new DesktopSettings(notes, hotkeys, cloud, ApplyTaskbar,
				() =>
				{
					capture.ApplyPrivacyMode();
					activity.ApplyPrivacyMode();
					transfer.ApplyBackgroundPreference();
				});
			notes.CaptureRequested += capture.StartCapture;
			notes.ToolsRequested += transfer.Show;
			notes.ToolsAvailable = () => transfer.CanOpenToolbox;
			notes.TodoRequested += () => ShowTodo(-1);
			notes.SettingsRequested += ShowSettings;
			notes.TodoCreated += todo => ShowTodo(todo.Id);
			notes.PinImageRequested += capture.ShowPreview;
			// A failure while restoring saved hotkeys is logged and does not stop startup.
			try { hotkeys.Restore(GlobalHotkeys.Read()); }
			catch (InvalidOperationException ex) { Program.LogError(ex); }
			tray = new DesktopTray(Recall,
				("新建便签", () => notes.New()),
				("便签列表", () => OpenFromTray(notes.ShowCatalog)),
				("待办清单", () => OpenFromTray(() => ShowTodo(-1))),
				("检查更新", () => OpenFromTray(() => updates.Check(true))),
				("设置", () => OpenFromTray(ShowSettings)),
				("退出", Exit));
			notes.Restore();
			// Subscribed after the first restore; every later storage change retries the notes
			// still pending.
			Storage.NotesChanged += RetryNoteRestoration;
			reminders.Start();
			transfer.ApplyBackgroundPreference();
			updates.Start();
			DesktopSettings.RefreshStartupCommand(manualLaunch);
			if (manualLaunch) ShowStartupLogin();
		}

		internal void Recall() => notes.Recall();

		private void RetryNoteRestoration()
		{
			// The retry is always queued on the dispatcher and is dropped once shutdown has
			// started.
			if (!app.Dispatcher.HasShutdownStarted) app.Dispatcher.BeginInvoke(new Action(notes.RestorePending));
		}

		internal void RecallFromLaunch()
		{
			Recall();
			// 若已经弹出启动引导，新启动的动作只把顶层唤回，不制造第二个提示。
			if (loginNotice?.IsVisible == true) loginNotice.Activate();
			else ShowStartupLogin();
		}

		private void OpenFromTray(Action open)
		{
			notes.ApplyRecentCardTheme();
			open();
		}
		/// <summary>
		/// Returns the first open window of type T, showing it if hidden, restoring it if minimized
		/// and activating it; create runs only when none is open.
		/// </summary>
		private T Show<T>(Func<T> create) where T : Window
		{
			var open = app.Windows.OfType<T>().FirstOrDefault();
			if (open == null)
			{
				open = create();
				open.Show();
			}
			else
			{
				if (!open.IsVisible) open.Show();
				if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
				open.Activate();
			}
			return open;
		}
		private void ShowSettings()
		{
			activity.RefreshAnnouncementsAsync();
			Show(() =>
			{
				// The callback passes the window's active flag to SetSuspended and logs an
				// InvalidOperationException instead of throwing.
				var window = new SettingsWindow(ApplySettings, cloud, active =>
				{
					try { hotkeys.SetSuspended(active); }
					catch (InvalidOperationException ex) { Program.LogError(ex); }
				});
				window.ConnectInformation(activity, () => updates.Check(true));
				return window;
			});
		}
		private string ApplySettings(Dictionary<string, string> changes)
		{
			var error = settings.Apply(changes);
			if (!string.IsNullOrEmpty(error)) return error;
			if (changes.ContainsKey("noteEdgeDock") && !InitConfig.NoteEdgeDockEnabled)
				foreach (var window in app.Windows.OfType<NoteWindow>().ToArray()) window.RestoreFromEdge();
			if (changes.ContainsKey("todoEdgeDock") && !InitConfig.TodoEdgeDockEnabled)
				foreach (var window in app.Windows.OfType<TodoWindow>().ToArray()) window.RestoreFromEdge();
			return null;
		}
		private void ShowAccount() => Show(() => new AccountWindow(cloud));

		private void ShowStartupLogin()
		{
			// At most one notice at a time, and only when ShouldShowOnFirstLaunch allows it.
			if (loginNotice != null || !StartupLoginNotice.ShouldShowOnFirstLaunch(cloud)) return;
			loginNotice = new StartupLoginNotice(() =>
			{
				if (StartupLoginNotice.ShouldShow(cloud)) ShowAccount();
			});
			var notesOnScreen = app.Windows.OfType<NoteWindow>()
				.Where(window => window.IsVisible && window.WindowState != WindowState.Minimized)
				.ToArray();
			// Centers on the active visible note, or else the last one listed; with no note on
			// screen the default placement stays.
			var owner = notesOnScreen.FirstOrDefault(window => window.IsActive) ?? notesOnScreen.LastOrDefault();
			if (owner != null)
			{
				loginNotice.Owner = owner;
				loginNotice.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			// Closing removes the cloud handler and clears the field, so a later call can show the
			// notice again.
			loginNotice.Closed += (sender, args) =>
			{
				cloud.Changed -= UpdateStartupLogin;
				loginNotice = null;
			};
			cloud.Changed += UpdateStartupLogin;
			loginNotice.Show();
		}

		private void UpdateStartupLogin()
		{
			// Called off the UI thread, it requeues itself on the dispatcher before touching the
			// window.
			if (!app.Dispatcher.CheckAccess())
			{
				app.Dispatcher.BeginInvoke(new Action(UpdateStartupLogin));
				return;
			}
			if (!StartupLoginNotice.ShouldShow(cloud)) loginNotice?.Close();
		}
		private void ShowTodo(int id)
		{
			var window = app.Windows.OfType<TodoWindow>().FirstOrDefault() ?? new TodoWindow(file =>
			{
				try { notes.Open(file); }
				catch (Exception ex) { DesktopDialog.Show("无法打开便签", ex.Message); }
			});
			window.ShowTodo(id);
		}
		private void ApplyTaskbar(bool show)
		{
			foreach (var window in app.Windows.OfType<Window>().Where(window => window is SettingsWindow ||
					window is AccountWindow || window is TodoWindow || window is TodoEditor || window is NoteCatalogWindow).ToArray())
				window.ShowInTaskbar = show;
			notes.ChangeTaskbarVisibility(show);
		}
		private void Exit()
		{
			if (!TryExit()) DesktopDialog.Show("内容尚未保存", "仍有内容未保存，请处理后再退出。");
		}

		internal bool Replace(Func<bool> authorize) => TryExit(authorize);

		/// <summary>
		/// Returns false with no side effects if exit is already under way or either flush fails.
		/// The layout is remembered before authorize runs, so a refused replacement still leaves it
		/// recorded; Exiting is set only after authorization, just before Shutdown.
		/// </summary>
		private bool TryExit(Func<bool> authorize = null)
		{
			// 退出是替换本地内容前的最后写入边界，待办乐观缓存也必须留在无进度处。
			if (DesktopSession.Exiting || !CloudSync.FlushOpen() || !TodoStore.TryFlush()) return false;
			notes.Remember();
			if (authorize != null && !authorize()) return false;
			DesktopSession.Exiting = true;
			app.Shutdown();
			return true;
		}
		/// <summary>
		/// Windows ends the session or a trial start is abandoned: the snapshot is taken before the
		/// windows close, as TryExit does, and their closing records nothing.
		/// </summary>
		internal void KeepSession()
		{
			if (DesktopSession.Exiting) return;
			notes.Remember();
			DesktopSession.Exiting = true;
		}
		public void Dispose()
		{
			// Events are unhooked first; null checks let Dispose run when Start never ran or
			// stopped partway.
			Storage.NotesChanged -= RetryNoteRestoration;
			if (cloud != null) cloud.Changed -= UpdateStartupLogin;
			tray?.Dispose();
			hotkeys?.Dispose();
			updates?.Dispose();
			activity?.Dispose();
			reminders?.Dispose();
			transfer?.Dispose();
			capture?.Dispose();
			cloud?.Dispose();
		}
	}
}
