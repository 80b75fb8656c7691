// Stand-in for the host program's DentalConfig.Utilities.ExoSystemHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utilities
{
    public class ExoSystemHelper
    {
        public static void GetDPISettingsForWindow(out double dpiX, out double dpiY) { dpiX = 96.0; dpiY = 96.0; }
    }
}
