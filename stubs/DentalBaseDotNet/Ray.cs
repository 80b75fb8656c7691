// Stand-in for the host program's DentalBaseDotNet.Ray; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Ray
    {
        public bool isValid { get; set; }
        public Vec3 Origin;
        public Vec3 Direction;
        public Ray(Vec3 origin, Vec3 direction) : this() { Origin = origin; Direction = direction; }
        /// <summary>Where the ray's line meets the plane; false when it runs parallel to it.</summary>
        public bool Intersect(CPlane plane, ref Vec3 result)
        {
        double den = Direction.Dot(plane.Normal);
        if (System.Math.Abs(den) < 1e-12) return false;
        result = Origin + Direction * ((plane.Point - Origin).Dot(plane.Normal) / den);
        return true;
        }
        /// <summary>The ray parameter of the point's projection onto the ray (in lengths of Direction, or in world units when normalized).</summary>
        public double GetParameter(Vec3 p, bool normalized)
        {
            double d = (p - Origin).Dot(Direction);
            return normalized ? d / Direction.GetLength() : d / Direction.Dot(Direction);
        }
    }
}
