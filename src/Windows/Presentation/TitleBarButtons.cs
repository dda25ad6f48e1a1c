/*
 * Creates the close and pin title-bar buttons. Their styles and icon geometry come from a XAML
 * resource dictionary that is loaded once per process. Each button gets a tooltip, an accessible
 * name and an automation id.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VelleTix.Windows.Presentation
{
    internal static class TitleBarButtons
    {
        private static readonly ResourceDictionary Styles = new()
        {
            Source = new Uri(
                "/VelleTix.WpfPreview;component/Themes/NoteStyles.xaml",
                UriKind.Relative)
        };

        internal static Geometry PinGeometry => (Geometry)Styles["NoteIcon.Pin"];

        internal static Button CreateClose(Action close)
        {
            var button = new Button
            {
                Style = (Style)Styles["NoteTitleButton"],
                Content = Styles["NoteIcon.Close"]
            };
            Configure(button, "关闭", "WindowCloseButton");
            button.Click += (_, _) => close();
            return button;
        }

        /// <summary>
        /// No click handler is attached here, so the caller wires up the checked state.
        /// </summary>
        internal static ToggleButton CreatePin(string name)
        {
            var button = new ToggleButton
            {
                Style = (Style)Styles["NotePinButton"],
                Content = PinGeometry
            };
            Configure(button, name, "WindowPinButton");
            return button;
        }

        /// <summary>
        /// The name serves as both tooltip text and accessible name; the automation id is fixed per
        /// button kind.
        /// </summary>
        private static void Configure(ButtonBase button, string name, string automationId)
        {
            button.VerticalAlignment = VerticalAlignment.Center;
            button.ToolTip = name;
            AutomationProperties.SetName(button, name);
            AutomationProperties.SetAutomationId(button, automationId);
        }
    }
}
