// Stand-in for the host program's DentalConfig.ScreenshotsSettings; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    [System.Serializable]
    public class ScreenshotsSettings
    {
        public System.Collections.Generic.List<DentalData.ScreenshotItemInformation> Screenshots { get; set; } = new System.Collections.Generic.List<DentalData.ScreenshotItemInformation>();
        public bool HasScreenshotsForGivenExportTarget(DentalData.ScreenshotItemInformation.ScreenshotExportTargets target) { return Screenshots.Exists(x => (x.ExportTargets & target) == target); }
    }
}
