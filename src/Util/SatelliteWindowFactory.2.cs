/*
 * Opens a tool window through the main window's IDentalCADWindow, makes it owned by and dockable
 * to the outer window, and anchors it. When a reference visual inside that window is given, the
 * tool window's vertical offset is aligned to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DentalGUIHelper;

namespace DentalHelperLib.Util
{
    public class SatelliteWindowFactory
    {
        public static DentalToolWindow Create(Window outerWindow, UserControl satelliteControl, string title, DentalConfig.AnchorPositon anchorPosition, Visual yPositionRelativeToVisual = null)
        {
            // If the main window doesn't implement this interface, dCAD is null and the next call
            // throws.
            var dCAD = Application.Current.MainWindow as DentalHelperLib.IDentalCADWindow;
            var hasTitle = !String.IsNullOrEmpty(title);
            var param = new DentalToolWindowParameters(satelliteControl, title, false, false, null, hasTitle);

            DentalToolWindow toolWindow = dCAD.OpenToolWindow(param);
            toolWindow.Owner = outerWindow;
            toolWindow.DockingAllowed = true;
            toolWindow.AnchorPositon = anchorPosition;

            // The offset is the visual's top in outer-window coordinates, less the titlebar when a
            // title is shown; for example, y = 120 with a 24-unit titlebar gives 96.
            if (yPositionRelativeToVisual != null && yPositionRelativeToVisual.IsDescendantOf(outerWindow))
            {
                var childPoint = yPositionRelativeToVisual.TransformToAncestor(outerWindow).Transform(new Point(0, 0));
                toolWindow.YOffset = (int)childPoint.Y;
                if (hasTitle)
                    toolWindow.YOffset -= toolWindow.TitlebarHeight;
            }
            toolWindow.UpdateAnchorFromWindowPosition(false);

            return toolWindow;
        }
    }
}
