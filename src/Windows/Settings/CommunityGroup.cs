/*
 * Builds a link that opens a popup card holding a bundled image, and places that card beside the
 * link without covering nearby settings content. CreateEntry wires the link, the popup and a
 * custom placement callback. The callback maps the website link, introduction and version row into
 * the popup's coordinate space and offers eight candidate positions. These are filtered to those
 * inside the screen's working area, then to those clear of the version row. The card is built on
 * each open and dropped on close; Escape, or the owner moving, resizing, deactivating or closing,
 * closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelleTix.Windows.Presentation;
using DrawingPoint=System.Drawing.Point;
using DrawingRectangle=System.Drawing.Rectangle;
using DrawingScreen=System.Windows.Forms.Screen;

namespace VelleTix.Windows.Settings;

static class CommunityGroup {
    /// <summary>
    /// Used as the link's text.
    /// </summary>
    internal const string Number="100000001";

    /// <summary>
    /// website, introduction and versionRow serve only as layout references for placing the card,
    /// measured with TranslatePoint relative to the returned entry.
    /// </summary>
    internal static TextBlock CreateEntry(Window owner,TextBlock website,FrameworkElement introduction,
        FrameworkElement versionRow) {
        var popup=new Popup{Placement=PlacementMode.Custom,AllowsTransparency=true,StaysOpen=false};
        var action=FeatureWindow.Link(Number,()=>{
            // Built again on the first open after each close, because the Closed handler clears
            // Child.
            if(popup.Child==null)popup.Child=CreateCard();
            popup.IsOpen=true;
        });
        action.SetResourceReference(TextElement.ForegroundProperty,"SettingsTheme.Accent");
        AutomationProperties.SetName(action,"QQ群 100000001");
        AutomationProperties.SetHelpText(action,"打开小羊工具箱群二维码");
        var entry=new TextBlock(action){HorizontalAlignment=HorizontalAlignment.Left,
            VerticalAlignment=VerticalAlignment.Center};
        popup.PlacementTarget=entry;
        // Offsets here are in the units of target and card, so positions measured in entry's
        // layout units are multiplied by these scales. For example, entry.ActualWidth 100 with
        // target.Width 150 gives targetScale 1.5.
        popup.CustomPopupPlacementCallback=(card,target,_)=>{
            double targetScale=entry.ActualWidth>0?target.Width/entry.ActualWidth:1;
            double verticalScale=entry.ActualHeight>0?target.Height/entry.ActualHeight:1;
            var versionOrigin=versionRow.TranslatePoint(new Point(),entry);
            var versionEnd=versionRow.TranslatePoint(new Point(versionRow.ActualWidth,
                versionRow.ActualHeight),entry);
            var versionBounds=new Rect(new Point(versionOrigin.X*targetScale,versionOrigin.Y*verticalScale),
                new Point(versionEnd.X*targetScale,versionEnd.Y*verticalScale));
            // Distance from entry's top down to 4 units above the owner's bottom edge, scaled.
            double ownerBottom=(owner.ActualHeight-entry.TranslatePoint(new Point(),owner).Y-4)*verticalScale;
            const double Gap=8;
            double gap=Gap*targetScale;
            // Right of whichever ends further right, the entry or the website link, plus the gap.
            double right=Math.Max(target.Width,website.TranslatePoint(new Point(website.ActualWidth,0),
                entry).X*targetScale)+gap;
            // The card starts 6 units below the introduction, or at entry's top if that is lower,
            // shifted up only when it would pass ownerBottom. With introduction giving -34,
            // ownerBottom 100 and card.Height 190: Min(0,-90) is -90, so top is -34. With
            // ownerBottom 300, top is 0.
            double top=Math.Max(introduction.TranslatePoint(new Point(0,introduction.ActualHeight),
                entry).Y*verticalScale+6*verticalScale,Math.Min(0,ownerBottom-card.Height));
            // The order is the preference: right of the website link, right of the version row,
            // below the version row, below the entry, left of the entry, then three fallbacks.
            var placements=new[]{
                new CustomPopupPlacement(new Point(right,top),PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(new Point(versionBounds.Right+gap,top),PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(new Point(0,versionBounds.Bottom+gap),PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(0,target.Height+gap),PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(-card.Width-gap,top),PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(new Point(introduction.TranslatePoint(new Point(0,introduction.ActualHeight),
                    entry).X*targetScale-card.Width-gap,target.Height-card.Height),PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(new Point(right,target.Height-card.Height),PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(new Point(0,-card.Height-gap),PopupPrimaryAxis.Horizontal)
            };
            var center=entry.PointToScreen(new Point(entry.ActualWidth/2,entry.ActualHeight/2));
            // The working area of the monitor holding entry's centre, converted into entry
            // coordinates and scaled like the candidates.
            DrawingRectangle screenArea=DrawingScreen.FromPoint(new DrawingPoint(
                (int)center.X,(int)center.Y)).WorkingArea;
            var areaOrigin=entry.PointFromScreen(new Point(screenArea.Left,screenArea.Top));
            var areaEnd=entry.PointFromScreen(new Point(screenArea.Right,screenArea.Bottom));
            var bounds=new Rect(new Point(areaOrigin.X*targetScale,areaOrigin.Y*verticalScale),
                new Point(areaEnd.X*targetScale,areaEnd.Y*verticalScale));
            var convenient=Array.FindAll(placements,choice=>bounds.Contains(
                new Rect(choice.Point,card)));
            var nonOverlapping=Array.FindAll(convenient,choice=>!versionBounds.IntersectsWith(
                new Rect(choice.Point,card)));
            // Narrowing falls back step by step, so the callback never returns an empty array.
            return nonOverlapping.Length!=0?nonOverlapping:convenient.Length!=0?convenient:placements;
        };
        // Handled only while open, so Escape otherwise still reaches the window.
        action.PreviewKeyDown+=(_,args)=>{if(args.Key==Key.Escape&&popup.IsOpen){args.Handled=true;popup.IsOpen=false;}};
        void close(object sender,EventArgs args)=>popup.IsOpen=false;
        // Owner handlers are added on Loaded and removed on Unloaded, so each load and unload pair
        // adds and removes exactly one set.
        entry.Loaded+=(_,_)=>{owner.LocationChanged+=close;owner.SizeChanged+=close;owner.Deactivated+=close;owner.Closed+=close;};
        entry.Unloaded+=(_,_)=>{owner.LocationChanged-=close;owner.SizeChanged-=close;owner.Deactivated-=close;owner.Closed-=close;popup.IsOpen=false;};
        // Releases the card and its bitmap after every close.
        popup.Closed+=(_,_)=>popup.Child=null;
        return entry;
    }

    /// <summary>
    /// OnLoad decodes the image during EndInit, and Freeze makes the bitmap immutable before it is
    /// shared with the Image.
    /// </summary>
    static Border CreateCard() {
        var bitmap=new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource=new Uri("pack://application:,,,/VelleTix.WpfPreview;component/Resources/CommunityGroupQr.jpg");
        bitmap.CacheOption=BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        var image=new Image{Width=190,Height=190,Source=bitmap};
        AutomationProperties.SetName(image,"小羊工具箱 QQ 群二维码");
        RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.HighQuality);
        var border=new Border{CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(1),
            Padding=new Thickness(4),Child=image};
        DesktopCardTheme.UseOn(border);
        border.SetResourceReference(Border.BackgroundProperty,"SettingsTheme.Popup");
        border.SetResourceReference(Border.BorderBrushProperty,"SettingsTheme.Line");
        return border;
    }
}
