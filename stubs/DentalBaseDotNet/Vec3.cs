// Stand-in for the host program's DentalBaseDotNet.Vec3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    [System.Serializable]
    public struct Vec3
    {
        public double x;
        public double y;
        public double z;
        public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator *(Vec3 a, double f) => new Vec3(a.x * f, a.y * f, a.z * f);
        public bool isNaN_Or_Infinity => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);
        public bool isAlmostEqual_SinglePrecision(Vec3 other) => System.Math.Abs(x - other.x) <= 1e-5 && System.Math.Abs(y - other.y) <= 1e-5 && System.Math.Abs(z - other.z) <= 1e-5;
    }
}
