// Stand-in for the host program's DentalBaseDotNet.Vec3; it declares what DentalHelperLib uses of it.
using System;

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
        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);
        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 AxisX => new Vec3(1, 0, 0);
        public static Vec3 AxisY => new Vec3(0, 1, 0);
        public static Vec3 AxisZ => new Vec3(0, 0, 1);
        public bool isNaN_Or_Infinity => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);
        public bool isZeroVector => x == 0 && y == 0 && z == 0;
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double Dot(Vec3 v) => x * v.x + y * v.y + z * v.z;
        public Vec3 Cross(Vec3 v) => new Vec3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        public Vec3 GetNormalized()
        {
            double l = Length;
            return l > 0 ? this / l : this;
        }
        public double distanceTo(Vec3 v) => (this - v).Length;
        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator *(double s, Vec3 a) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.x / s, a.y / s, a.z / s);
        public static bool operator ==(Vec3 a, Vec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vec3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 1) ^ (z.GetHashCode() << 2);
        public override string ToString() => x + " " + y + " " + z;
        public bool isEqual(Vec3 v, double tolerance) => distanceTo(v) <= tolerance;
        public double GetX() => x;
        public double GetY() => y;
        public double GetZ() => z;
    }
}
