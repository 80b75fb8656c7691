// Stand-in for the host program's DentalBaseDotNet.Vec4: a 4D vector (colours are RGBA in 0..1).
using System;
using System.Globalization;

namespace DentalBaseDotNet
{
    /// <summary>
    /// A mutable 4D double vector with component-wise arithmetic and exact equality; a vector
    /// holding NaN, as Vec4.NaN does, never equals itself.
    /// </summary>
    [Serializable]
    public struct Vec4
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public Vec4(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Vec4 NaN => new Vec4(double.NaN, double.NaN, double.NaN, double.NaN);

        public static Vec4 operator +(Vec4 a, Vec4 b) => new Vec4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vec4 operator -(Vec4 a, Vec4 b) => new Vec4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static Vec4 operator *(Vec4 a, double s) => new Vec4(a.x * s, a.y * s, a.z * s, a.w * s);
        public static Vec4 operator *(double s, Vec4 a) => a * s;
        public static Vec4 operator /(Vec4 a, double s) => new Vec4(a.x / s, a.y / s, a.z / s, a.w / s);
        public static bool operator ==(Vec4 a, Vec4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vec4 a, Vec4 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vec4 v && v == this;

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 17) ^ (w.GetHashCode() * 7);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", x, y, z, w);
    }
}
