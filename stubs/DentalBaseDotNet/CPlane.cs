// Stand-in for the host program's DentalBaseDotNet.CPlane; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public Vec3 Normal;
        public Vec3 Position;
        public CPlane(Vec3 normal) : this(normal, Vec3.Zero)
        {
        }
        public CPlane(Vec3 normal, Vec3 position)
        {
            Normal = normal.GetNormalized();
            Position = position;
        }
        public bool isValid()
        {
            return !Normal.isZeroVector && !Normal.isNaN_Or_Infinity && !Position.isNaN_Or_Infinity;
        }
        public Vec3 projectVector(Vec3 v)
        {
            return v - Normal * v.Dot(Normal);
        }
        public Vec3 projectPoint(Vec3 p)
        {
            return p - Normal * (p - Position).Dot(Normal);
        }
        /// <summary>A unit vector in the plane.</summary>
        public Vec3 BasisVector0 => projectVector(System.Math.Abs(Normal.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
        /// <summary>The unit vector in the plane perpendicular to BasisVector0.</summary>
        public Vec3 BasisVector1 => Normal.Cross(BasisVector0);
    }
}
