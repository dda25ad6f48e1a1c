/*
 * Keeps one process per data folder. The full path of Storage.Root is hashed to name a
 * session-local mutex and an auto-reset event. The process that creates the mutex becomes primary
 * and waits on the event on the thread pool, posting ActivateRequested to the UI dispatcher. Any
 * later process only sets the event. IsLegacyProfileInUse separately looks for another VelleTix
 * process when the data folder is the legacy AppData profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using VelleTix.utils;
using Microsoft.Win32;

namespace VelleTix.Windows.Runtime
{
    /// <summary>按数据文件夹区分进程，并把重复启动唤醒运行中的实例。</summary>
    internal sealed class DesktopInstance : IDisposable
    {
        private readonly Mutex mutex;
        private readonly EventWaitHandle activation;
        private readonly RegisteredWaitHandle listener;

        internal bool IsPrimary { get; }
        internal event Action ActivateRequested;

        internal DesktopInstance(Dispatcher dispatcher)
        {
            // The path is trimmed of a trailing backslash and upper-cased before hashing, so paths
            // differing only in case or that backslash share one mutex name.
            string normalized = Path.GetFullPath(Storage.Root).TrimEnd('\\').ToUpperInvariant();
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "");

            // The Local\ prefix scopes both kernel object names to the current login session.
            string scope = "Local\\VelleTixWpf-" + hash;
            activation = new EventWaitHandle(false, EventResetMode.AutoReset, scope + "-show");
            mutex = new Mutex(true, scope, out bool owned);
            IsPrimary = owned;
            if (owned)
            {
                // Because executeOnlyOnce is false, the wait re-arms after each signal, so every
                // later launch raises ActivateRequested again.
                listener = ThreadPool.RegisterWaitForSingleObject(activation, (state, timedOut) =>
                    dispatcher.BeginInvoke(new Action(() => ActivateRequested?.Invoke())), null,
                    Timeout.Infinite, false);
            }
            else activation.Set();
        }

        internal static bool UsesLegacyProfile(string root)
        {
            string legacyRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "VelleTix");
            // The folder counts as legacy only when it equals %AppData%\VelleTix, ignoring case and
            // a trailing backslash.
            return string.Equals(Path.GetFullPath(root).TrimEnd('\\'), legacyRoot,
                StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsLegacyProfileInUse()
        {
            if (!UsesLegacyProfile(Storage.Root)) return false;
            using (Process current = Process.GetCurrentProcess())
            {
                Process[] items = Process.GetProcessesByName("VelleTix");
                try
                {
                    foreach (Process item in items)
                        if (item.Id != current.Id && item.SessionId == current.SessionId && !item.HasExited)
                            return true;
                    return false;
                }
                finally
                {
                    foreach (Process item in items) item.Dispose();
                }
            }
        }

        public void Dispose()
        {
            listener?.Unregister(null);
            activation.Dispose();
            // Only the owner releases, since calling ReleaseMutex on a mutex this thread does not
            // own throws.
            if (IsPrimary) mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
