/*
 * Supplies shared WPF visuals for the note catalog: icon path data, button and list-item styles
 * built in code, list configuration and per-theme card brushes. Styles are built once into static
 * fields from control templates that the Visual helper assembles. Several of them react to the
 * selection, hover or focus state of the enclosing ListBoxItem through relative-source bindings.
 * Icons and accent borders look up their brushes by resource key, so any host must provide
 * CardTheme.Icon and CardTheme.Accent in its resources.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using VelleTix.Windows.Presentation;
using Binding = System.Windows.Data.Binding;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RelativeSource = System.Windows.Data.RelativeSource;
using RelativeSourceMode = System.Windows.Data.RelativeSourceMode;
using TextBox = System.Windows.Controls.TextBox;
using Control = System.Windows.Controls.Control;
using ContentControl = System.Windows.Controls.ContentControl;
using ContentPresenter = System.Windows.Controls.ContentPresenter;
using Orientation = System.Windows.Controls.Orientation;
using VirtualizationMode = System.Windows.Controls.VirtualizationMode;
using RadioButton = System.Windows.Controls.RadioButton;
using Panel = System.Windows.Controls.Panel;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using Cursors = System.Windows.Input.Cursors;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Style = System.Windows.Style;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace VelleTix.Windows.Notes
{
	internal static class NoteCatalogVisuals
	{
		internal const string History = "M20,12 A8,8 0 1 1 4,12 A8,8 0 1 1 20,12 M12,7 V12 L15,14";
		internal const string Open = "M19,13 V20 H4 V5 H11 M10,14 L20,4 M14,4 H20 V10";
		internal const string Delete = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7.5,20 H16.5 L18,7 M10,10.5 L10.5,16.5 M14,10.5 L13.5,16.5";
		internal const string Copy = "M9,9 H20 V20 H9 Z M15,9 V4 H4 V15 H9";
		/// <summary>
		/// Three circles of radius 1 centred at x = 2, 6 and 10 on y = 2, each drawn as two
		/// half-arcs, form a horizontal "more" glyph.
		/// </summary>
		internal static readonly Geometry MoreDots = Geometry.Parse("M3,2 A1,1 0 1 0 1,2 A1,1 0 1 0 3,2 Z M7,2 A1,1 0 1 0 5,2 A1,1 0 1 0 7,2 Z M11,2 A1,1 0 1 0 9,2 A1,1 0 1 0 11,2 Z");
		internal static readonly Style IconButton = ButtonStyle(true, 5);
		static readonly Style ActionButton = ButtonStyle(false, 5);
		internal static readonly Style ListItem = ListItemStyle();
		/// <summary>
		/// The menu trigger is based on the quiet icon-button style, and the date uses plain
		/// TextBlock styling. Each gets opposite visibility rules, so on an active card the trigger
		/// appears where the date is hidden.
		/// </summary>
		internal static readonly Style CardMenuTrigger = CardHeaderVisibility(new Style(typeof(Button), ButtonStyle(true, 5, true)), true);
		internal static readonly Style CardDate = CardHeaderVisibility(new Style(typeof(TextBlock)), false);
		/// <summary>
		/// Built once from every theme and keyed by Id. ToDictionary throws if two themes share an
		/// Id.
		/// </summary>
		static readonly Dictionary<int, (Brush Body, Brush SelectedBody, Brush Text, Brush Icon)> CardPalettes =
			NoteTheme.All.ToDictionary(theme => theme.Id, theme => (NoteThemeBrushes.Body(theme), NoteThemeBrushes.SelectedBody(theme), NoteThemeBrushes.Text(theme), NoteThemeBrushes.Icon(theme)));
		
		/// <summary>
		/// Throws KeyNotFoundException for a theme whose Id is not in NoteTheme.All.
		/// </summary>
		internal static (Brush Fill, Brush SelectedFill, Brush Ink, Brush Muted) CardColors(NoteTheme theme) => CardPalettes[theme.Id];

		/// <summary>
		/// Uniform stretch scales the geometry into a size-by-size box. Hit testing is off so
		/// clicks reach the button that contains the icon.
		/// </summary>
		internal static System.Windows.Shapes.Path Icon(string geometry, Brush brush = null, int size = 13)
		{
			var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometry), Width = size, Height = size, Stretch = Stretch.Uniform, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
			// A resource reference keeps the stroke in step when the nearest "CardTheme.Icon"
			// resource changes.
			if (brush == null) path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CardTheme.Icon");
			else path.Stroke = brush;
			return path;
		}

		internal static Button Action(string label, double width = double.NaN)
		{
			var button = CardWindow.ActionButton(label, null);
			button.Style = ActionButton;
			button.HorizontalAlignment = HorizontalAlignment.Stretch;
			// The default NaN leaves the width automatic, so the stretched button fills its
			// column.
			button.Width = width;
			button.Height = 25;
			return button;
		}

		/// <summary>
		/// The horizontal scrollbar is disabled, which keeps items at the list's width. The
		/// vertical bar is hidden, but wheel scrolling still works. Content scrolling with pixel
		/// scroll units keeps virtualization active while scrolling smoothly, and recycling reuses
		/// item containers instead of creating new ones.
		/// </summary>
		internal static void ConfigureList(ListBox list)
		{
			list.Background = Brushes.Transparent;
			list.BorderThickness = new Thickness(0);
			list.Padding = new Thickness(0);
			list.ItemContainerStyle = ListItem;
			ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
			ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Hidden);
			ScrollViewer.SetCanContentScroll(list, true);
			VirtualizingPanel.SetIsVirtualizing(list, true);
			VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
			VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
		}

		/// <summary>
		/// For use inside item templates. The binding finds the nearest ListBoxItem ancestor and
		/// applies the setter while that item is selected.
		/// </summary>
		internal static DataTrigger Selected(DependencyProperty property, object value) => new DataTrigger { Binding = new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) }, Value = true, Setters = { new Setter(property, value) } };

		/// <summary>
		/// The base setter gives the default state: collapsed when showWhenActive is true, visible
		/// otherwise. One trigger each for selected, mouse-over and keyboard-focus-within on the
		/// ancestor item flips the state when any of them is true. An active card therefore shows
		/// its menu trigger and hides its date.
		/// </summary>
		static Style CardHeaderVisibility(Style style, bool showWhenActive)
		{
			style.Setters.Add(new Setter(UIElement.VisibilityProperty, showWhenActive ? Visibility.Collapsed : Visibility.Visible));
			foreach (var property in new[] { ListBoxItem.IsSelectedProperty.Name, UIElement.IsMouseOverProperty.Name, UIElement.IsKeyboardFocusWithinProperty.Name })
				style.Triggers.Add(new DataTrigger { Binding = new Binding(property) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) }, Value = true, Setters = { new Setter(UIElement.VisibilityProperty, showWhenActive ? Visibility.Visible : Visibility.Collapsed) } });
			return style;
		}

		/// <summary>
		/// Arguments come in property/value pairs: even positions must be DependencyProperty
		/// instances, and an odd count throws on the missing value. For example,
		/// Visual&lt;Border&gt;(Border.CornerRadiusProperty, new CornerRadius(5)) sets one value.
		/// </summary>
		internal static FrameworkElementFactory Visual<T>(params object[] properties) where T : DependencyObject
		{
			var element = new FrameworkElementFactory(typeof(T));
			for (var i = 0; i < properties.Length; i += 2) element.SetValue((DependencyProperty)properties[i], properties[i + 1]);
			return element;
		}

		static Style ListItemStyle()
		{
			var style = new Style(typeof(ListBoxItem));
			style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
			style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
			// Replacing the template with a bare ContentPresenter drops the default item chrome
			// and selection highlight. Selection visuals must then come from the content itself,
			// for example through Selected triggers.
			style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = Visual<ContentPresenter>(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty), ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentControl.ContentTemplateProperty)) }));
			return style;
		}

		static Style ButtonStyle(bool icon, double radius, bool quiet = false)
		{
			var style = new Style(typeof(Button));
			// The border is named "Plate" so template triggers below can target it with setters.
			var plate = Visual<Border>(Border.CornerRadiusProperty, new CornerRadius(radius), Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty), Border.BorderThicknessProperty, new Thickness(1), Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty), Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
			plate.Name = "Plate";
			plate.AppendChild(Visual<ContentPresenter>(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty), FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center, FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
			var template = new ControlTemplate(typeof(Button)) { VisualTree = plate };
			foreach (var flag in quiet ? new[] { UIElement.IsKeyboardFocusedProperty } : new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusedProperty })
			{
				var trigger = new Trigger { Property = flag, Value = true };
				object value;
				// Normal buttons outline in the themed accent on hover or keyboard focus. Quiet
				// buttons react only to keyboard focus and borrow the button's own Foreground for
				// the outline.
				if (!quiet)
					value = new DynamicResourceExtension("CardTheme.Accent");
				else
					value = new System.Windows.Data.Binding("Foreground") { RelativeSource = RelativeSource.TemplatedParent };
				trigger.Setters.Add(new Setter(Border.BorderBrushProperty, value, "Plate"));
				template.Triggers.Add(trigger);
			}
			var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
			// A disabled button dims only its plate, to 0.55 opacity.
			disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "Plate"));
			template.Triggers.Add(disabled);
			style.Setters.Add(new Setter(Control.TemplateProperty, template));
			style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
			style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
			if (icon)
			{
				// Width and Height are double properties, and a Setter value must match that type,
				// so an int literal here would throw. Transparent fill and border leave icon
				// buttons invisible until a trigger draws the outline.
				style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 22.0));
				style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 22.0));
				style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
				style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
			}
			return style;
		}
	}
}
