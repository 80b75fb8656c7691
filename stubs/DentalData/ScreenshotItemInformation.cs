// Stand-in for the host program's DentalData.ScreenshotItemInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ScreenshotItemInformation
    {
        // The tree combines these with & and HasFlag: a set of flags.
        [System.Flags]
        public enum ScreenshotExportTargets
        {
            None = 0,
            PDFUserScreenshotTab = 1,
            Scene = 2,
            SurgicalGuide = 4,
            Undefined = 8,
            Report = 16
        }

        public string Caption { get; set; }

        public byte[] ScreenshotData { get; set; }

        public ScreenshotExportTargets ExportTargets { get; set; }
        public string UserDefinedCommentForCaption { get; set; }
        public System.Drawing.Image GetScreenshotAsImage() { if (ScreenshotData == null) return null; return System.Drawing.Image.FromStream(new System.IO.MemoryStream(ScreenshotData)); }
    }
}
