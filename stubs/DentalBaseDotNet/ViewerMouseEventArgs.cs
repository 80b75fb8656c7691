// Stand-in for the host program's DentalBaseDotNet.ViewerMouseEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Plain holder; ViewerObject is read through ObjectPartInfo and is null when that is null.
    /// </summary>
    public class ViewerMouseEventArgs
    {
        public ViewerMouseEventArgs(ObjectPartInfo objectPartInfo) { ObjectPartInfo = objectPartInfo; }
        public ViewerMouseEventArgs(ObjectPartInfo objectPartInfo, System.Windows.Forms.MouseEventArgs mouseEventArgs) { ObjectPartInfo = objectPartInfo; MouseEventArgs = mouseEventArgs; }
        public ObjectPartInfo ObjectPartInfo { get; set; }
        public System.Windows.Forms.MouseEventArgs MouseEventArgs { get; set; }
        public System.Windows.Forms.Keys ModifierKeys { get; set; }
        public bool IgnoreFurtherEvents { get; set; }
        public ViewerObject ViewerObject { get { return ObjectPartInfo?.ViewerObject; } }
        public System.Windows.Forms.MouseButtons Button { get; set; }
    }
}
