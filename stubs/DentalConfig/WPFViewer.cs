// Stand-in for the host program's DentalConfig.WPFViewer; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class WPFViewer : System.Windows.Controls.UserControl
    {
        public void SetHandle(System.IntPtr windowHandle) { }
        public void SetScene(DentalData.Scene scene, bool initializeWPFControl) { }
        public void Initialize() { }
        public void SetCursorToCrosshair() { }
    }
}
