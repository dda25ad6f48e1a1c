/*
 * Builds and shows a fixed-width message card with one or two buttons, run as a modal-like window
 * on a dispatcher. Show posts a one-button notice without waiting, while Confirm blocks its caller
 * and returns true only when the confirm button closed the card. Both first resolve a dispatcher,
 * preferring the owner's, and return quietly when it is missing or shutting down. Both then route
 * into Present, which disables the owner and pumps a nested frame until the card closes, then
 * reads the flag that Accept sets.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelleTix.Windows.Settings;

namespace VelleTix.Windows.Presentation
{
    /// <summary>A small native confirmation card for desktop-only mutations.</summary>
    internal sealed class DesktopDialog : CardWindow
    {
        /// <summary>
        /// Set only by Accept, so Cancel, Escape, the title bar close or any other close leaves it
        /// false and Present reports a refusal.
        /// </summary>
        private bool accepted;

        /// <summary>
        /// A null confirmLabel builds a one-button notice with the default label, and any other
        /// value adds a cancel button to the left of the confirm button.
        /// </summary>
        private DesktopDialog(string title, string message, string confirmLabel, bool destructive)
            : base(title)
        {
            Width = 348;
            // MinHeight is reset so the card can shrink to its text, and SizeToContent.Height lets
            // only the height follow the content while the width stays fixed.
            MinHeight = 0;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var layout = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 21,
            };
            // A long backend message becomes scrollable inside the card
            // instead of growing until it leaves the screen.
            layout.Children.Add(new ScrollViewer
            {
                Content = text,
                MaxHeight = 210,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            var confirm = FeatureWindow.Button(confirmLabel ?? "确定", Accept, !destructive);
            confirm.MinWidth = 76;
            Button initialFocus = confirm;
            if (confirmLabel != null)
            {
                var cancel = FeatureWindow.Button("取消", Close, false);
                cancel.MinWidth = 76;
                cancel.Margin = new Thickness(0, 0, 8, 0);
                buttons.Children.Add(cancel);
                // Focus and IsDefault move to cancel whenever it exists, so pressing Enter in a
                // confirmation dismisses it rather than running the mutation.
                initialFocus = cancel;
            }

            if (destructive)
            {
                // Resource references rather than fixed brushes, so the danger look follows theme
                // changes.
                confirm.SetResourceReference(Control.BackgroundProperty, "CardTheme.DangerTint");
                confirm.SetResourceReference(Control.ForegroundProperty, "CardTheme.Danger");
                confirm.SetResourceReference(Control.BorderBrushProperty, "CardTheme.Danger");
            }
            buttons.Children.Add(confirm);
            layout.Children.Add(buttons);
            Body.Children.Add(layout);

            initialFocus.IsDefault = true;
            Loaded += (_, _) => initialFocus.Focus();
            // Escape closes without Accept, so it always counts as a refusal, and marking it
            // handled keeps it from other key handlers.
            PreviewKeyDown += (_, args) =>
            {
                if (args.Key != Key.Escape) return;
                args.Handled = true;
                Close();
            };
        }

        internal static void Show(string title, string message, Window owner = null)
        {
            Dispatcher dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
            if (!CanPresent(dispatcher))
            {
                return;
            }
            Action present = () =>
            {
                // Checked again because shutdown can begin between queuing this and running it.
                if (CanPresent(dispatcher))
                {
                    new DesktopDialog(title, message, null, false).Present(owner);
                }
            };

            if (dispatcher.CheckAccess())
            {
                present();
            }
            else
            {
                // Asynchronous, so callers on other threads return at once and never learn the
                // outcome.
                dispatcher.BeginInvoke(present);
            }
        }

        /// <summary>Shows a confirmation and waits for a choice.</summary>
        internal static bool Confirm(
            Window owner,
            string title,
            string message,
            string confirmLabel,
            bool destructive = false)
        {
            Dispatcher dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
            if (!CanPresent(dispatcher))
            {
                return false;
            }
            Func<bool> present = () =>
                CanPresent(dispatcher)
                && new DesktopDialog(title, message, confirmLabel, destructive).Present(owner);

            // Invoke blocks the calling thread until the card closes. A cancellation is turned
            // into false only when the dispatcher is already shutting down, and otherwise it
            // propagates.
            try
            {
                return dispatcher.CheckAccess() ? present() : dispatcher.Invoke(present);
            }
            catch (OperationCanceledException) when (!CanPresent(dispatcher))
            {
                return false;
            }
        }

        private bool Present(Window requestedOwner)
        {
            // Without an owner, the active window that is not itself one of these cards is
            // borrowed so the card can centre over it.
            Window owner = requestedOwner ?? Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(window => window.IsActive && window is not DesktopDialog);
            bool modelOwner = owner is not null
                && owner.IsLoaded
                && owner.IsVisible
                && owner.IsEnabled
                && owner.WindowState != WindowState.Minimized;
            if (modelOwner)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // Instead of ShowDialog, the owner is disabled and a nested frame keeps pumping
            // messages until Closed clears Continue, so Present returns only after the card has
            // closed.
            var frame = new DispatcherFrame();
            Closed += (_, _) => frame.Continue = false;
            try
            {
                if (modelOwner)
                {
                    owner.SetCurrentValue(IsEnabledProperty, false);
                }
                Show();
                if (IsVisible)
                {
                    Dispatcher.PushFrame(frame);
                }
                return accepted;
            }
            finally
            {
                // Running in finally restores the owner even when Show or the nested frame throws.
                if (modelOwner)
                {
                    owner.SetCurrentValue(IsEnabledProperty, true);
                }
                // Do not mutate a window while its shutdown tears it down.
                if (IsVisible && CanPresent(Dispatcher))
                {
                    Close();
                }
            }
        }

        private void Accept()
        {
            accepted = true;
            Close();
        }

        private static bool CanPresent(Dispatcher dispatcher)
        {
            return dispatcher is not null
                && !dispatcher.HasShutdownStarted
                && !dispatcher.HasShutdownFinished;
        }
    }
}
