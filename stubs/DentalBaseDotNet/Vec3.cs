// Stand-in for the host program's DentalBaseDotNet.Vec3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Vec3
    {
        public double x;
        public double y;
        public double z;
        public Vec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 AxisX => new Vec3(1, 0, 0);
        public static Vec3 AxisY => new Vec3(0, 1, 0);
        public static Vec3 AxisZ => new Vec3(0, 0, 1);
        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);
        public bool isNaN => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z);
        public bool isNaN_Or_Infinity => isNaN || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);
        public bool isZeroVector => x == 0 && y == 0 && z == 0;
        public double GetLength()
        {
            return System.Math.Sqrt(x * x + y * y + z * z);
        }
        public Vec3 GetNormalized()
        {
            double l = GetLength();
            return l > 0 ? this / l : this;
        }
        public void Normalize()
        {
            this = GetNormalized();
        }
        public double Dot(Vec3 o)
        {
            return x * o.x + y * o.y + z * o.z;
        }
        public Vec3 Cross(Vec3 o)
        {
            return new Vec3(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);
        }
        public double distanceTo(Vec3 o)
        {
            return (this - o).GetLength();
        }
        public double CalculateInnerAngle(Vec3 o)
        {
            double l = GetLength() * o.GetLength();
            if (l == 0)
            {
                return 0;
            }
            return System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, Dot(o) / l)));
        }
        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator *(double s, Vec3 a) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.x / s, a.y / s, a.z / s);
        public static bool operator ==(Vec3 a, Vec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vec3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919);
        public override string ToString() => $"({x}, {y}, {z})";
        public double Length => GetLength();
    }
}
