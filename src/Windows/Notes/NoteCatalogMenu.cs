/*
 * Builds a note card's context menu with open, version-history and delete entries bound to the
 * given commands. Theme brushes go into the menu's own resources under the keys its items and
 * icons look up, so the popup follows the card's theme.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelleTix.Windows.Presentation;

namespace VelleTix.Windows.Notes
{
	internal static class NoteCatalogMenu
	{
		internal static ContextMenu Create(Button anchor, NoteTheme theme, ICommand open, ICommand versions, ICommand delete)
		{
			var menu = CardActionMenu.Create(anchor, "便签操作", true);
			var colors = NoteThemeBrushes.CardColors(theme);
			var dark = NoteThemeBrushes.IsDark(theme);
			// The hover fill reuses the fourth card colour at 0.28 opacity on dark themes or 0.25
			// on light ones. The cast requires that colour to be a SolidColorBrush, and freezing
			// makes the new brush read-only.
			var hover = new SolidColorBrush(((SolidColorBrush)colors.Item4).Color) { Opacity = dark ? 0.28 : 0.25 };
			hover.Freeze();

			menu.MinWidth = 116;
			menu.Resources["TraySurface"] = NoteThemeBrushes.Surface(theme);
			menu.Resources["TrayText"] = colors.Item2;
			menu.Resources["TrayBorder"] = colors.Item5;
			menu.Resources["TrayHover"] = hover;
			menu.Resources["CardTheme.Icon"] = colors.Item3;
			menu.Resources["CardTheme.Danger"] = CardWindow.Brush(dark ? "#FFB7B0" : "#8D2727");
			// A null brush makes the icon stroke resolve "CardTheme.Icon" from the resources set
			// above.
			menu.Items.Add(CardActionMenu.Item("打开便签", NoteCatalogVisuals.Icon("M19,13 V20 H4 V5 H11 M10,14 L20,4 M14,4 H20 V10", null, 12), open, null));
			menu.Items.Add(CardActionMenu.Item("历史版本", NoteCatalogVisuals.Icon("M20,12 A8,8 0 1 1 4,12 A8,8 0 1 1 20,12 M12,7 V12 L15,14", null, 12), versions, null));
			var danger = CardActionMenu.DeleteInk;
			menu.Items.Add(CardActionMenu.Item("删除便签", NoteCatalogVisuals.Icon("M4,7 H20 M9,7 V4 H15 V7 M6,7 L7.5,20 H16.5 L18,7 M10,10.5 L10.5,16.5 M14,10.5 L13.5,16.5", danger, 12), delete, danger));
			// The cast relies on every entry added above being a MenuItem.
			foreach (var child in menu.Items)
				((MenuItem)child).MinHeight = 26;
			return menu;
		}
	}
}
