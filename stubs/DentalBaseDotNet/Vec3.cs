// Stand-in for the host program's DentalBaseDotNet.Vec3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Vec3
    {
        public double x;
        public double y;
        public double z;
        public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 AxisZ => new Vec3(0, 0, 1);
        public static Vec3 Axis(int i) => new Vec3(i == 0 ? 1 : 0, i == 1 ? 1 : 0, i == 2 ? 1 : 0);
        public double Length => System.Math.Sqrt(GetLengthSqr());
        public double GetLengthSqr() => x * x + y * y + z * z;
        public bool isNaN_Or_Infinity => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);
        public Vec3 Cross(Vec3 o) => new Vec3(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);
        public double Dot(Vec3 o) => x * o.x + y * o.y + z * o.z;
        public double distanceTo(Vec3 o) => (this - o).Length;
        public Vec3 GetNormalized() { double l = Length; return l > 0 ? this / l : this; }
        public void Normalize() { this = GetNormalized(); }
        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator *(double s, Vec3 a) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.x / s, a.y / s, a.z / s);
        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);
        public double this[int i]
        {
            get { return i == 0 ? x : i == 1 ? y : z; }
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
    }
}
