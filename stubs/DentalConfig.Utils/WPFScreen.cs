// Stand-in for the host program's DentalConfig.Utils.WPFScreen; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class WPFScreen
    {
        public System.Windows.DpiScale DpiScaleFactor { get; set; } = new System.Windows.DpiScale(1.0, 1.0);
        public static WPFScreen GetScreenFrom(System.Drawing.Point point) { return null; }
        public static WPFScreen GetScreenFrom(System.Windows.Window window) { return null; }
    }
}
