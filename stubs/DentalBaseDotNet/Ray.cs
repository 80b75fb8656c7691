// Stand-in for the host program's DentalBaseDotNet.Ray; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Ray
    {
        public bool isValid { get; set; }
        public Vec3 Origin;
        public Vec3 Direction;
        public Ray(Vec3 origin, Vec3 direction) : this() { Origin = origin; Direction = direction; }
    }
}
