// Stand-in for the host program's DentalBaseDotNet.Vec3: a 3D vector with the arithmetic its members name.
using System;
using System.Globalization;

namespace DentalBaseDotNet
{
    /// <summary>
    /// A mutable 3D double vector with exact value equality, so a vector holding NaN never equals
    /// itself. GetNormalized hands a zero vector back as it is. CalculateInnerAngleCos gives 1 when
    /// either length is zero and clamps the cosine to -1..1, so Acos never sees a value out of
    /// range. The indexer and Axis treat every index other than 0 or 1 as z.
    /// </summary>
    [Serializable]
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
        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);
        public static Vec3 AxisX => new Vec3(1, 0, 0);
        public static Vec3 AxisY => new Vec3(0, 1, 0);
        public static Vec3 AxisZ => new Vec3(0, 0, 1);

        public static Vec3 Axis(int index)
        {
            return index == 0 ? AxisX : index == 1 ? AxisY : AxisZ;
        }

        public double this[int index]
        {
            get { return index == 0 ? x : index == 1 ? y : z; }
            set { if (index == 0) x = value; else if (index == 1) y = value; else z = value; }
        }

        public double Length => Math.Sqrt(SquareLength);
        public double SquareLength => x * x + y * y + z * z;
        public bool isNaN => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z);
        public bool isNaN_Or_Infinity => isNaN || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);
        public bool isZeroVector => x == 0 && y == 0 && z == 0;

        public double GetLength() => Length;
        public double GetLengthSqr() => SquareLength;
        public double GetZ() => z;

        public Vec3 GetNormalized()
        {
            double l = Length;
            return l == 0 ? this : this / l;
        }

        /// <summary>Normalises in place; false when the vector has no length (it is then left unchanged).</summary>
        public bool Normalize()
        {
            double l = Length;
            if (l != 0)
            {
                x /= l;
                y /= l;
                z /= l;
            }
            return l != 0;
        }

        public double Dot(Vec3 o) => x * o.x + y * o.y + z * o.z;

        public Vec3 Cross(Vec3 o) => new Vec3(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);

        public double distanceTo(Vec3 o) => (this - o).Length;

        public double CalculateInnerAngleCos(Vec3 o)
        {
            double l = Length * o.Length;
            return l == 0 ? 1 : Math.Max(-1, Math.Min(1, Dot(o) / l));
        }

        /// <summary>The angle to o in radians, 0 to pi.</summary>
        public double CalculateInnerAngle(Vec3 o) => Math.Acos(CalculateInnerAngleCos(o));

        public double CalculateInnerAngleInDegree(Vec3 o) => CalculateInnerAngle(o) * 180.0 / Math.PI;

        /// <summary>The angle in radians, 0 to 2 pi, that turns this onto o, right-handed about normal.</summary>
        public double CalculateInnerAngleRightHandedUnsigned(Vec3 o, Vec3 normal)
        {
            double angle = CalculateInnerAngle(o);
            return Cross(o).Dot(normal) < 0 ? 2 * Math.PI - angle : angle;
        }

        public bool isAlmostEqual_SinglePrecision(Vec3 o)
        {
            const double eps = 1e-5;
            return Math.Abs(x - o.x) <= eps && Math.Abs(y - o.y) <= eps && Math.Abs(z - o.z) <= eps;
        }

        public bool isEqual(Vec3 o, double epsilon)
        {
            return Math.Abs(x - o.x) <= epsilon && Math.Abs(y - o.y) <= epsilon && Math.Abs(z - o.z) <= epsilon;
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

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 17);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", x, y, z);

        public double GetX() => x;
        public double GetY() => y;
    }
}
