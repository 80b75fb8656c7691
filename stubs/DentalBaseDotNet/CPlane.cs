// Stand-in for the host program's DentalBaseDotNet.CPlane; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public Vec3 Normal;
        public Vec3 Point;
        public CPlane(Vec3 normal, Vec3 point) { Normal = normal.GetNormalized(); Point = point; }
        public CPlane(Vec3 normal, double distanceFromOrigin) { Normal = normal.GetNormalized(); Point = Normal * distanceFromOrigin; }
        public bool IsValid => !Normal.isNaN_Or_Infinity && !Point.isNaN_Or_Infinity && !Normal.isZeroVector;
        public Vec3 projectVector(Vec3 v) => v - Normal * v.Dot(Normal);
        public CPlane GetTransformed(Matrix4 m) => new CPlane(m.Inverse().MultDirTransposed(Normal), m.Mult(Point));
        public double DistanceToOrigin => Point.Dot(Normal);
    }
}
