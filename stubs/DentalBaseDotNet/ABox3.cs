// Stand-in for the host program's DentalBaseDotNet.ABox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct ABox3
    {
        public Vec3 Min { get; set; }
        public Vec3 Max { get; set; }
        public Vec3 Extends => Max - Min;
    }
}
