// Stand-in for the host program's DentalBaseDotNet.Vec3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Vec3
    {
        public double x;
        public double y;
        public double z;
        public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);
        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 AxisX => new Vec3(1, 0, 0);
        public static Vec3 AxisY => new Vec3(0, 1, 0);
        public static Vec3 AxisZ => new Vec3(0, 0, 1);
        [System.Xml.Serialization.XmlIgnore] public bool isNaN_Or_Infinity => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);
        [System.Xml.Serialization.XmlIgnore] public bool isZeroVector => x == 0 && y == 0 && z == 0;
        [System.Xml.Serialization.XmlIgnore] public double Length => System.Math.Sqrt(x * x + y * y + z * z);
        public bool isAlmostEqual_SinglePrecision(Vec3 o) => System.Math.Abs(x - o.x) <= 1e-5 * System.Math.Max(1, System.Math.Abs(x)) && System.Math.Abs(y - o.y) <= 1e-5 * System.Math.Max(1, System.Math.Abs(y)) && System.Math.Abs(z - o.z) <= 1e-5 * System.Math.Max(1, System.Math.Abs(z));
        public void Normalize() { double l = Length; if (l > 0) { x /= l; y /= l; z /= l; } }
        public Vec3 GetNormalized() { Vec3 v = this; v.Normalize(); return v; }
        public double Dot(Vec3 o) => x * o.x + y * o.y + z * o.z;
        public Vec3 Cross(Vec3 o) => new Vec3(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);
        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator *(double s, Vec3 a) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.x / s, a.y / s, a.z / s);
        public override string ToString() => $"({x}, {y}, {z})";
        public static bool operator ==(Vec3 a, Vec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);
        public override bool Equals(object o) => o is Vec3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919);
    }
}
