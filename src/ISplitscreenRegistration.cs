/*
 * Contract for adding a registration screen beside a primary viewer, split vertically or
 * horizontally with an option to swap sides, and for removing that screen or unsplitting an
 * element again.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib;

public interface ISplitscreenRegistration
{
    void AddVerticalRegistrationScreen(FrameworkElement primaryViewer, Panel sceneContainerPanel, bool switchScreens);
    void AddHorizontalRegistrationScreen(FrameworkElement primaryViewer, Panel sceneContainerPanel, bool switchScreens);

    void RemoveRegistrationScreen(FrameworkElement sceneContainer, Panel viewerPanel);
    void UnsplitScreen(FrameworkElement fe);

}
