// Stand-in for the host program's DentalBaseDotNet.ViewerMouseEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ViewerMouseEventArgs
    {
        public ViewerObject ViewerObject { get; set; }
        public bool IgnoreFurtherEvents { get; set; }
        public System.Windows.Forms.MouseButtons Button { get; set; }
        public System.Windows.Forms.Keys ModifierKeys { get; set; }
        public System.Windows.Forms.MouseEventArgs MouseEventArgs { get; set; }
        public ObjectPartInfo ObjectPartInfo { get; set; }
    }
}
