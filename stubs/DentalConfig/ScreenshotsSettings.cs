// Stand-in for the host program's DentalConfig.ScreenshotsSettings; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ScreenshotsSettings
    {
    }
}
