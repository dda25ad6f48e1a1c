/*
 * Starts the app by first handling install-preparation and update command lines, then claiming the
 * primary instance and closing older versions, and only then creating and starting the runtime.
 * The instance is wired to the runtime through its activate and replace events. OnExit disposes
 * the two in reverse order. A launch with a trial id from the update arguments shows no error
 * dialogs and exits with code 1 when the update cannot confirm startup.
 */
using System;
using System.Linq;
using VelleTix.Windows.Presentation;
using VelleTix.Windows.Runtime;
using Application = System.Windows.Application;
using DispatcherUnhandledExceptionEventArgs = System.Windows.Threading.DispatcherUnhandledExceptionEventArgs;
using StartupEventArgs = System.Windows.StartupEventArgs;
using ExitEventArgs = System.Windows.ExitEventArgs;
using SessionEndingCancelEventArgs = System.Windows.SessionEndingCancelEventArgs;
using DesktopSession = VelleTix.utils.DesktopSession;

namespace VelleTix.Windows {
    /// <summary>Owns process-wide desktop services and shuts them down in dependency order.</summary>
    public partial class App : Application {
        private DesktopRuntime runtime;
        private DesktopInstance instance;

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            // Exits with 0 only when there are exactly two arguments and TryCloseForInstall
            // succeeds for the second one. Any other form exits with 1.
            if (e.Args.Length != 0 && String.Equals(e.Args[0], "--prepare-install", StringComparison.Ordinal)) { Shutdown(e.Args.Length == 2 && DesktopInstance.TryCloseForInstall(e.Args[1]) ? 0 : 1); return; }
            int updateExit;
            if (InstalledUpdate.TryRun(e.Args, out updateExit)) { Shutdown(updateExit); return; }
            string trialId = InstalledUpdate.TrialId(e.Args);
            DispatcherUnhandledException += (sender, error) => { Program.LogError(error.Exception); error.Handled = true; DesktopDialog.Show("小羊便签发生错误", error.Exception.Message); };
            try {
                // The name is inverted: startup is true when --startup is absent, and it is passed
                // on as true only when there is no trial id.
                bool startup = !e.Args.Contains("--startup", StringComparer.OrdinalIgnoreCase);
                instance = new DesktopInstance(Dispatcher, startup && trialId == null);
                if (!instance.IsPrimary) {
                    if (instance.StartupMessage != null) { DesktopDialog.Show("无法切换到此版本", instance.StartupMessage); }
                    Shutdown(); return;
                }
                if (!NotesProcess.CloseLegacyVersions(startup && trialId == null)) {
                    if (startup && trialId == null) { DesktopDialog.Show("无法切换到此版本", "旧版小羊便签尚未确认保存并退出。请在旧版完成输入、处理保存提示，从托盘退出后再打开新版。"); }
                    Shutdown(startup ? 1 : 0); return;
                }
                runtime = new DesktopRuntime(this); instance.ActivateRequested += runtime.RecallFromLaunch;
                instance.ReplaceRequested += runtime.Replace; runtime.Start(startup);
                // When trial confirmation fails, the session is kept before the app exits with
                // code 1.
                if (trialId != null && !InstalledUpdate.ConfirmStartup(trialId)) { runtime.KeepSession(); Shutdown(1); }
            } catch (Exception error) { Program.LogError(error); if (trialId == null) { DesktopDialog.Show("无法启动小羊便签", error.Message); } DesktopSession.Exiting = true; Shutdown(1); }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e) {
            base.OnSessionEnding(e);
            if (!e.Cancel && runtime != null) runtime.KeepSession();
        }

        protected override void OnExit(ExitEventArgs e) {
            // The finally block disposes the instance even if disposing the runtime throws. Both
            // fields stay null when OnStartup returned before creating them.
            try { if (runtime != null) runtime.Dispose(); } finally { if (instance != null) instance.Dispose(); }
            base.OnExit(e);
        }
    }
}
