// Stand-in for the host program's DentalBaseDotNet.CPlane; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public Vec3 Normal;

        public Vec3 Point;

        public CPlane(Vec3 normal, Vec3 point)
        {
            Normal = normal;
            Point = point;
        }
        public CPlane(Vec3 normal, double distanceFromOrigin) { Normal = normal.GetNormalized(); Point = Normal * distanceFromOrigin; }
        public bool IsValid => !Normal.isNaN_Or_Infinity && !Point.isNaN_Or_Infinity && !Normal.isZeroVector;
        public double DistanceToOrigin => Point.Dot(Normal.GetNormalized());
        public Vec3 projectVector(Vec3 v)
        {
            Vec3 n = Normal.GetNormalized();
            return v - n * v.Dot(n);
        }
        // A plane moves with its point; its normal with the inverse transposed linear part.
        public CPlane GetTransformed(Matrix4 m)
        {
            Matrix4 inv = m.Inverse();
            Vec3 n = new Vec3(inv[0, 0] * Normal.x + inv[1, 0] * Normal.y + inv[2, 0] * Normal.z, inv[0, 1] * Normal.x + inv[1, 1] * Normal.y + inv[2, 1] * Normal.z, inv[0, 2] * Normal.x + inv[1, 2] * Normal.y + inv[2, 2] * Normal.z);
            return new CPlane(n.GetNormalized(), m.Mult(Point));
        }
        public bool isValid()
        {
            return !Normal.isZeroVector && !Normal.isNaN_Or_Infinity && !Point.isNaN_Or_Infinity;
        }
        public Vec3 projectPoint(Vec3 p)
        {
            Vec3 n = Normal.GetNormalized();
            return p - n * (p - Point).Dot(n);
        }
        public static CPlane NaN => new CPlane { Normal = Vec3.NaN, Point = Vec3.NaN };
        public static CPlane Zero => new CPlane { Normal = Vec3.Zero, Point = Vec3.Zero };
        public CPlane GetTranslated(Vec3 t) { return new CPlane { Normal = Normal, Point = Point + t }; }
        /// <summary>Signed distance of the point from the plane (positive on the normal's side).</summary>
        public double distanceTo(Vec3 p) { return (p - Point).Dot(Normal.GetNormalized()); }
        public CPlane(Vec3 normal) : this(normal, Vec3.Zero)
        {
        }
        /// <summary>A unit vector in the plane.</summary>
        public Vec3 BasisVector0 => projectVector(System.Math.Abs(Normal.GetNormalized().x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
        /// <summary>The unit vector in the plane perpendicular to BasisVector0.</summary>
        public Vec3 BasisVector1 => Normal.GetNormalized().Cross(BasisVector0);
        public double D;
    }
}
