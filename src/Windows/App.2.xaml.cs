/*
 * Starts the WPF app. A handler for unhandled UI-thread exceptions logs each one, reports it and
 * keeps the app running. Only the primary process for the data folder continues, and startup is
 * refused while a legacy-profile process is running. The runtime is then built and started. On
 * exit, the runtime is disposed before the instance lock.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using VelleTix.Windows.Runtime;

namespace VelleTix.Windows
{
    public partial class App : Application
    {
        private DesktopRuntime runtime;
        private DesktopInstance instance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (sender, error) =>
            {
                Program.LogError(error.Exception);
                MessageBox.Show(error.Exception.Message, "小羊便签", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                // Marking the exception handled stops the dispatcher from ending the process.
                error.Handled = true;
            };
            try
            {
                instance = new DesktopInstance(Dispatcher);
                // A secondary process has already signalled the primary in the DesktopInstance
                // constructor, so it only has to quit.
                if (!instance.IsPrimary) { Shutdown(); return; }
                if (DesktopInstance.IsLegacyProfileInUse())
                {
                    MessageBox.Show("请先从系统托盘退出旧版小羊便签，再打开 WPF 版。", "小羊便签");
                    Shutdown(1);
                    return;
                }
                runtime = new DesktopRuntime(this);
                // A repeat launch reaches Recall on this dispatcher, because DesktopInstance
                // marshals the event there.
                instance.ActivateRequested += runtime.Recall;
                runtime.Start();
            }
            catch (Exception error)
            {
                Program.LogError(error);
                MessageBox.Show(error.Message, "无法启动小羊便签");
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            runtime?.Dispose();
            instance?.Dispose();
            base.OnExit(e);
        }
    }
}
