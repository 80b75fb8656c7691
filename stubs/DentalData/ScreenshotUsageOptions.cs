// Stand-in for the host program's DentalData.ScreenshotUsageOptions; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ScreenshotUsageOptions
    {
        Report
    }
}
