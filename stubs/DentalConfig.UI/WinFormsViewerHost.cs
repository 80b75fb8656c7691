// Stand-in for the host program's DentalConfig.UI.WinFormsViewerHost; it declares what DentalHelperLib uses of it.
namespace DentalConfig.UI
{
    public class WinFormsViewerHost : System.Windows.Forms.Integration.WindowsFormsHost
    {
    }
}
