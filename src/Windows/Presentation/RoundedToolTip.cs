/*
 * A ToolTip subclass whose instances all share one rounded Border template and place themselves
 * centred under their target, falling back to above it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VelleTix.Windows.Presentation
{
    internal sealed class RoundedToolTip : ToolTip
    {
        private const double Gap = 4;
        /// <summary>
        /// Built once by CreateTemplate; the border template-binds Background, BorderBrush,
        /// BorderThickness and Padding, so each tip's own settings of those properties still show.
        /// </summary>
        private static readonly ControlTemplate RoundedTemplate = CreateTemplate();

        public RoundedToolTip()
        {
            Template = RoundedTemplate;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 12;
            Padding = new Thickness(8, 4, 8, 4);
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;
            Placement = PlacementMode.Custom;
            CustomPopupPlacementCallback = PlaceBelow;
        }

        /// <summary>
        /// Offers WPF two placements in priority order: below the target with a 4-unit gap, then
        /// above it. Both are centred horizontally, e.g. a target 100 wide and a popup 60 wide with
        /// zero offset give x = 20.
        /// </summary>
        private static CustomPopupPlacement[] PlaceBelow(Size popup, Size target, Point offset)
        {
            double x = (target.Width - popup.Width) / 2 + offset.X;
            return new[]
            {
                new CustomPopupPlacement(
                    new Point(x, target.Height + Gap + offset.Y),
                    PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(
                    new Point(x, -popup.Height - Gap + offset.Y),
                    PopupPrimaryAxis.Horizontal)
            };
        }

        private static ControlTemplate CreateTemplate()
        {
            var surface = new FrameworkElementFactory(typeof(Border), "TipSurface");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // A ContentPresenter inside a control template picks up the tooltip's Content without
            // an explicit binding.
            surface.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            return new ControlTemplate(typeof(ToolTip)) { VisualTree = surface };
        }
    }
}
