/*
 * Shows a single user screenshot as a page, headed by the project name and the screenshot caption,
 * with the overlay from the settings.
 */
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using DentalData;
using Settings = DentalHelperLib.PDFWriter.Settings;

namespace DentalHelperLib
{
    public partial class PDFWriterUserScreenshotControl : UserControl
    {
        public PDFWriterUserScreenshotControl(Jaw jaw, ScreenshotItemInformation screenshotInfo, Settings settings)
        {
            InitializeComponent();

            lHeader.Content = jaw.ProjectName + ": " + screenshotInfo.Caption;

            userScreenshot.Source = DentalConfig.ImageHelper.ConvertToWpfImage(screenshotInfo.ScreenshotData);

            // Without settings, the overlay text and logo keep whatever the XAML sets.
            if (settings != null)
            {
                lBuildInfo.Content = settings.OverlayImageText;
                iBackgroundLogo.Source = settings.OverlayImage;
            }
        }
    }
}
