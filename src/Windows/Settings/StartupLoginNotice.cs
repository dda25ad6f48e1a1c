/*
 * Shows a small sign-in prompt once, on first launch, when a sign-in endpoint exists, the app is
 * not incognito and there is no usable session. The "later" button only closes the window. The
 * login button closes it and then calls the supplied sign-in action. After the window first
 * renders, a config flag is written so ShouldShowOnFirstLaunch returns false from then on.
 */
using System;
using System.IO;
using System.Windows;
using VelleTix.utils;
using VelleTix.Windows.Presentation;
using UnauthorizedAccessException = System.UnauthorizedAccessException;

namespace VelleTix.Windows.Settings
{
    // A lightweight first-launch cue that offers sign-in.
    internal sealed class StartupLoginNotice : CardWindow
    {
        const string PresentedKey = "startupLoginPromptPresented";

        static bool IsAvailable =>
            DesktopEndpoints.ApiBase != null && !Storage.Incognito;

        /// <summary>
        /// False for a null cloud, otherwise true when there is no session or the session needs
        /// login.
        /// </summary>
        internal static bool ShouldShow(CloudSync cloud) =>
            cloud != null && IsAvailable && (cloud.Session == null || cloud.NeedsLogin);

        /// <summary>
        /// Only a stored "True" (any case) suppresses the prompt. A missing or different value
        /// counts as not yet shown.
        /// </summary>
        internal static bool ShouldShowOnFirstLaunch(CloudSync cloud) =>
            ShouldShow(cloud) &&
            !string.Equals(InitConfig.GetConfigValue(PresentedKey),
                bool.TrueString, StringComparison.OrdinalIgnoreCase);

        internal StartupLoginNotice(Action signIn)
            : base("登录小羊便签")
        {
            // Clears the base window's size floor so SizeToContent can shrink the height to fit
            // the message and buttons.
            MinWidth = 0;
            MinHeight = 0;
            Width = 274;
            Height = double.NaN;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var content = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(13, 11, 13, 13),
            };
            var message = FeatureWindow.Text("登录后可同步便签、图片和待办。", FeatureWindow.Muted);
            message.FontSize = 13;
            message.TextWrapping = TextWrapping.Wrap;
            System.Windows.Automation.AutomationProperties.SetLiveSetting(message,
                System.Windows.Automation.AutomationLiveSetting.Polite);
            content.Children.Add(message);

            var actions = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2,
                Margin = new Thickness(0, 11, 0, 0),
            };
            var later = FeatureWindow.Button("稍后", Close, false);
            later.Margin = new Thickness(0, 0, 4, 0);
            actions.Children.Add(later);
            var login = FeatureWindow.Button("登录", () =>
            {
                // The prompt closes before signIn runs, so it is gone before the sign-in flow
                // starts.
                Close();
                signIn();
            }, true);
            login.Margin = new Thickness(4, 0, 0, 0);
            actions.Children.Add(login);
            content.Children.Add(actions);

            Body.Children.Add(content);
            // The flag is written on first render, not on construction, so a window that is never
            // shown does not mark the prompt as presented.
            ContentRendered += RememberPresentation;
        }

        void RememberPresentation(object sender, EventArgs args)
        {
            // Unsubscribing first makes the flag get written only once.
            ContentRendered -= RememberPresentation;
            try
            {
                InitConfig.SetConfigValue(PresentedKey, bool.TrueString);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // File and permission errors are logged and swallowed, so the prompt may appear
                // again next launch. Other exceptions propagate.
                Program.LogError(error);
            }
        }
    }
}
