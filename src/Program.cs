using System;
using System.IO;
using System.Windows;
using VelleTix.utils;
using VelleTix.Windows;

namespace VelleTix
{
    /// <summary>
    /// The process entry: App.xaml is a plain page, so the application is started here.
    /// </summary>
    internal static class Program
    {
        private static readonly object logLock = new object();

        [STAThread]
        internal static int Main(string[] args)
        {
            var app = new App();
            app.InitializeComponent();
            // The program lives in the tray, so closing its last window must not end it.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            return app.Run();
        }

        /// <summary>
        /// Appends the error with its time to error.log under Storage.Root. Never throws.
        /// </summary>
        internal static void LogError(Exception error)
        {
            if (error == null) return;
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Storage.Root);
                    File.AppendAllText(Path.Combine(Storage.Root, "error.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
