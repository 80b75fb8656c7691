// Stand-in for the host program's DentalBaseDotNet.CPlane; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public Vec3 Normal;
        public double D;
        public CPlane(Vec3 normal, double d) { Normal = normal; D = d; }
        public Vec3 projectVector(Vec3 v) { double nn = Normal.GetLengthSqr(); return nn > 0 ? v - Normal * (Normal.Dot(v) / nn) : v; }
    }
}
