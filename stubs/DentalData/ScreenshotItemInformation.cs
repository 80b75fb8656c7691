// Stand-in for the host program's DentalData.ScreenshotItemInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ScreenshotItemInformation
    {
        public enum ScreenshotExportTargets
        {
            None,
            PDFUserScreenshotTab,
            Scene,
            SurgicalGuide,
            Undefined,
            Report
        }

        public string Caption { get; set; }

        public byte[] ScreenshotData { get; set; }

        public ScreenshotExportTargets ExportTargets { get; set; }
        public string UserDefinedCommentForCaption { get; set; }
        public System.Drawing.Image GetScreenshotAsImage() { if (ScreenshotData == null) return null; return System.Drawing.Image.FromStream(new System.IO.MemoryStream(ScreenshotData)); }
    }
}
