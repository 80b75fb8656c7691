// Stand-in for the host program's DentalBaseDotNet.SphereObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class SphereObject
    {
        public SphereObject(DentalData.Scene scene, Vec3 center, double radius) { }
        public double RadiusRelativeToViewMaximum { get; set; }
        public void Dispose() { }
    }
}
