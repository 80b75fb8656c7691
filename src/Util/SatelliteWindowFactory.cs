using DentalConfig;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DentalHelperLib.Util
{
    public class SatelliteWindowFactory
    {
        /// <summary>
        /// The same as the overload below, with no style override.
        /// </summary>
        public static DentalToolWindow Create(Window outerWindow, UserControl satelliteControl, string title, AnchorPositon anchorPosition, Visual yPositionRelativeToVisual = null)
        {
            return Create(outerWindow, satelliteControl, title, null, anchorPosition, yPositionRelativeToVisual);
        }

        /// <summary>
        /// Creates a new tool window that acts as a "satellite" to the passed window. The hwnd of the main window is set as the parent hwnd of the tool window and the satellite control is placed in the tool window.
        /// </summary>
        /// <param name="outerWindow">The "main" window the passed tool window will belong to. This will also be the owner window of the tool window instance returned</param>
        /// <param name="satelliteControl">The control that will be placed in the returned tool window</param>
        /// <param name="title">The title of the tool window</param>
        /// <param name="anchorPosition">The anchor position of the window in case the window is not a docking window but the DockManager is used to move the window around with the parent window</param>
        /// <param name="yPositionRelativeToVisual">An optional visual that is a child visual of the outer window where the y position is used to calculate the relative y coordinates of the window in case the window is not a docking window but the DockManager is used to move the window around with the parent window</param>
        /// <returns>A tool window</returns>
        public static DentalToolWindow Create(Window outerWindow, UserControl satelliteControl, string title, Style styleOverride, AnchorPositon anchorPosition, Visual yPositionRelativeToVisual = null)
        {

            // The application's main window opens the tool window and must implement
            // IDentalCADWindow. outerWindow only becomes its owner.
            IDentalCADWindow caW = Application.Current.MainWindow as IDentalCADWindow;
            // A null or empty title means no custom titlebar.
            bool useDentalCADTitlebar = !string.IsNullOrEmpty(title);
            DentalToolWindowParameters toolWindowParameters = new DentalToolWindowParameters(satelliteControl, title, false, false, styleOverride, useDentalCADTitlebar);

            DentalToolWindow toolWindow = caW.OpenToolWindow(toolWindowParameters);
            toolWindow.Owner = outerWindow;
            toolWindow.DockingAllowed = true;
            toolWindow.AnchorPositon = anchorPosition;
            // A visual outside the outer window is ignored. Otherwise YOffset is its top in
            // outer-window coordinates, truncated to int. With the custom titlebar it is raised by
            // the titlebar height so the content, not the titlebar, lines up with the visual.
            if (yPositionRelativeToVisual != null && yPositionRelativeToVisual.IsDescendantOf(outerWindow))
            {
                Point yOffsetPoint = yPositionRelativeToVisual.TransformToAncestor(outerWindow).Transform(new Point(0, 0));
                toolWindow.YOffset = (int)yOffsetPoint.Y;
                if (useDentalCADTitlebar)
                    toolWindow.YOffset -= toolWindow.TitlebarHeight;
            }
            toolWindow.UpdateAnchorFromWindowPosition(false);
            return toolWindow;
        }
    }
}
