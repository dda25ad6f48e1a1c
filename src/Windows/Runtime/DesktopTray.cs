/*
 * Shows the app's notification-area icon: a left click closes the menu and runs the recall action,
 * and a right click opens a WPF context menu. The menu is anchored to a hidden 1×1 HwndSource that
 * ShowMenu creates on first use, moves to the cursor and brings to the foreground. A hook on that
 * window queues a close on cancel-mode or deactivation messages, and menuVersion discards closes
 * meant for an earlier opening. DesktopTrayMenu builds the styled menu from grouped commands.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Cursor = System.Windows.Forms.Cursor;
using Keyboard = System.Windows.Input.Keyboard;
using Media = System.Windows.Media;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using WindowsForms = System.Windows.Forms;

namespace VelleTix.Windows.Runtime
{
    internal sealed class DesktopTray : IDisposable
    {
        readonly WindowsForms.NotifyIcon icon;
        readonly Icon image;
        readonly ContextMenu menu;
        HwndSource menuOwner;
        /// <summary>
        /// Incremented on each opening; a queued close runs only if the count still matches.
        /// </summary>
        int menuVersion;
        /// <summary>
        /// Set by Dispose; it blocks new openings and pending closes.
        /// </summary>
        bool disposed;
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr window, IntPtr after,
            int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        static extern bool PostMessage(IntPtr window, int message,
            IntPtr wParam, IntPtr lParam);

        internal DesktopTray(Action recall, params (string Text, Action Run)[] commands)
        {
            // The extracted icon is owned here and disposed with the tray; the stock application
            // icon is used when extraction returns null.
            image = Icon.ExtractAssociatedIcon(WindowsForms.Application.ExecutablePath);
            menu = DesktopTrayMenu.Create(commands);
            menu.Closed += MenuClosed;
            icon = new WindowsForms.NotifyIcon
            {
                Icon = image ?? SystemIcons.Application,
                Text = "小羊便签",
                Visible = true
            };
            icon.MouseClick += (sender, args) =>
            {
                if (args.Button == WindowsForms.MouseButtons.Left)
                {
                    menu.IsOpen = false;
                    recall.Invoke();
                }
                else if (args.Button == WindowsForms.MouseButtons.Right) ShowMenu();
            };
        }

        void ShowMenu()
        {
            // A right click while the menu is open or after disposal does nothing.
            if (disposed || menu.IsOpen) return;
            var point = Cursor.Position;
            // The owner window is built once and reused; its non-hit-testable 1×1 border is the
            // menu's placement target.
            if (menuOwner == null)
            {
                var visual = new Border
                {
                    Width = 1,
                    Height = 1,
                    IsHitTestVisible = false
                };
                var parameters = new HwndSourceParameters(
                    "VelleTix Tray Menu", 1, 1)
                {
                    WindowStyle = unchecked((int)0x80000000),
                    ExtendedWindowStyle = 0x00000080,
                    UsesPerPixelOpacity = true,
                    PositionX = point.X,
                    PositionY = point.Y
                };
                menuOwner = new HwndSource(parameters)
                {
                    RootVisual = visual
                };
                menuOwner.AddHook(MenuOwnerMessage);
                menu.PlacementTarget = visual;
            }
            // Each opening moves the existing owner to the current cursor position before showing
            // it.
            var window = menuOwner.Handle;
            const uint flags = 0x00000001 | 0x00000004 | 0x00000010;
            SetWindowPos(window, IntPtr.Zero, point.X, point.Y, 0, 0, flags);
            ShowWindow(window, 4);
            // If the owner cannot take the foreground, it is hidden again and no menu opens.
            if (GetForegroundWindow() != window && !SetForegroundWindow(window))
            {
                HideMenuOwner();
                return;
            }
            // Bumped before opening so a close queued by the previous opening is ignored.
            menuVersion++;
            try
            {
                menu.IsOpen = true;
            }
            finally
            {
                // If opening failed or threw, the owner is hidden rather than left on screen.
                if (!menu.IsOpen) HideMenuOwner();
            }
        }

        IntPtr MenuOwnerMessage(IntPtr handle, int message, IntPtr wParam,
            IntPtr lParam, ref bool handled)
        {
            // Messages are inspected only while the menu is open; returning zero without setting
            // handled lets normal processing continue.
            if (menu.IsOpen)
            {
                var popupHandle = (PresentationSource.FromVisual(menu) as HwndSource)?.Handle
                    ?? IntPtr.Zero;
                // The close is queued at Input priority and checked against the version captured
                // now, so it skips a menu reopened in the meantime or a disposed tray.
                if (ShouldDismiss(message, wParam, lParam, popupHandle))
                {
                    var version = menuVersion;
                    menu.Dispatcher.BeginInvoke(DispatcherPriority.Input,
                        new Action(() =>
                        {
                            if (!disposed && version == menuVersion)
                                menu.IsOpen = false;
                        }));
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Dismiss on cancel mode, on the app losing activation (activate-app with wParam zero), or
        /// on the owner being deactivated (low word of wParam zero) in favour of a window other
        /// than the popup. Activation moving into the menu's own popup keeps it open; an unknown
        /// popup handle always dismisses.
        /// </summary>
        static bool ShouldDismiss(int message, IntPtr wParam,
            IntPtr nextWindow, IntPtr popup)
        {
            const int cancelModeMessage = 0x001F;
            const int activateApplicationMessage = 0x001C;
            const int activateMessage = 6;
            return message == cancelModeMessage || (message == activateApplicationMessage
                && wParam == IntPtr.Zero)
                || (message == activateMessage && (wParam.ToInt64() & 0xFFFF) == 0
                    && (popup == IntPtr.Zero || popup != nextWindow));
        }

        void MenuClosed(object sender, RoutedEventArgs args)
        {
            // IsOpen is checked again so the owner stays shown if the menu is open by the time
            // this handler runs.
            if (!menu.IsOpen) HideMenuOwner();
        }

        void HideMenuOwner()
        {
            // Does nothing before the owner exists or after it is disposed.
            if (menuOwner == null || menuOwner.IsDisposed) return;
            const int hideWindow = 0;
            const uint nullMessage = 0;
            ShowWindow(menuOwner.Handle, hideWindow);
            PostMessage(menuOwner.Handle, unchecked((int)nullMessage),
                IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Runs once, and later calls return at once. The menu is closed and the icon hidden before
        /// disposal, and the handler and placement target are released before the owner window is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            menu.IsOpen = false;
            icon.Visible = false;
            icon.Dispose();
            image?.Dispose();
            menu.Closed -= MenuClosed;
            menu.PlacementTarget = null;
            menuOwner?.Dispose();
        }
    }

    internal static class DesktopTrayMenu
    {
        /// <summary>
        /// Loaded once and shared by every menu; the popup, separator and command styles are looked
        /// up by key.
        /// </summary>
        static readonly ResourceDictionary Styles =
            new ResourceDictionary
            {
                Source = new Uri(
                    "/VelleTix.WpfPreview;component/Themes/DesktopTrayMenu.xaml",
                    UriKind.Relative)
            };

        /// <summary>
        /// Passes all actions as a single group, so the menu has no separators.
        /// </summary>
        internal static ContextMenu Create(
            params (string Text, Action Run)[] actions)
        {
            return CreateGrouped(actions);
        }

        internal static ContextMenu CreateGrouped(
            params (string Text, Action Run)[][] groups)
        {
            var menu = new ContextMenu
            {
                StaysOpen = false,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
                Style = (Style)Styles["TrayPopup"]
            };
            Presentation.DesktopCardTheme.UseOn(menu);
            // Empty groups are skipped, and a separator goes only between non-empty groups.
            // Example: [A, B], [], [C] gives A, B, separator, C.
            foreach (var group in groups)
            {
                if (group.Length == 0) continue;
                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator
                    {
                        Style = (Style)Styles["TraySeparator"]
                    });
                foreach (var action in group)
                {
                    var item = new MenuItem
                    {
                        Header = action.Text,
                        Style = (Style)Styles["TrayCommand"]
                    };
                    // Each item's handler runs its own action, since the foreach variable is fresh
                    // on every iteration.
                    item.Click += (sender, args) => action.Run();
                    menu.Items.Add(item);
                }
            }
            return menu;
        }
    }
}
