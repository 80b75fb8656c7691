// Stand-in for the host program's DentalBaseDotNet.ObjectPartInfo; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ObjectPartInfo
    {
        public ViewerObject obj { get; set; }
        public object Tag { get; set; }
    }
}
