// Stand-in for the host program's DentalBaseDotNet.ObjectPartInfo; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ObjectPartInfo
    {
        public DentalBaseDotNet.ViewerObject obj { get; set; }
        public DentalData.Vertex Vertex { get; set; }
    }
}
