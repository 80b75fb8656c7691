// Stand-in for the host program's DentalBaseDotNet.CPlane; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public bool IsValid { get; set; }
        public Vec3 Normal;

        public Vec3 Point;

        public CPlane(Vec3 normal, Vec3 point)
        {
            Normal = normal;
            Point = point;
        }
    }
}
