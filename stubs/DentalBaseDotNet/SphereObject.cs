// Stand-in for the host program's DentalBaseDotNet.SphereObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class SphereObject : ViewerObject
    {
        public SphereObject(Viewer viewer, Vec3 center, double radius) { Location = center; }
        public double RadiusRelativeToViewMaximum { get; set; }
        public SphereObject(Viewer viewer, Vec3 center, double radius, bool addToViewer) { Location = center; }
    }
}
