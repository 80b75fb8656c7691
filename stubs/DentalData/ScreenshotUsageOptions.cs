// Stand-in for the host program's DentalData.ScreenshotUsageOptions; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public static class ScreenshotUsageOptions
    {
        public const ScreenshotItemInformation.ScreenshotExportTargets Report = ScreenshotItemInformation.ScreenshotExportTargets.Report;
    }
}
