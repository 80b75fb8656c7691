// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
using System;

namespace DentalBaseDotNet
{
    /// <summary>4x4 matrix, row-major, acting on column vectors (translation in m03, m13, m23).</summary>
    public struct Matrix4
    {
        public double m00, m01, m02, m03;
        public double m10, m11, m12, m13;
        public double m20, m21, m22, m23;
        public double m30, m31, m32, m33;
        public Matrix4(double[] m)
        {
            m00 = m[0]; m01 = m[1]; m02 = m[2]; m03 = m[3];
            m10 = m[4]; m11 = m[5]; m12 = m[6]; m13 = m[7];
            m20 = m[8]; m21 = m[9]; m22 = m[10]; m23 = m[11];
            m30 = m[12]; m31 = m[13]; m32 = m[14]; m33 = m[15];
        }
        private double[] ToArray() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        public static Matrix4 Zero => new Matrix4(new double[16]);
        public static Matrix4 Identity => new Matrix4(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public static Matrix4 Translation(Vec3 t) => new Matrix4(new double[] { 1, 0, 0, t.x, 0, 1, 0, t.y, 0, 0, 1, t.z, 0, 0, 0, 1 });
        /// <summary>Rotation about the axis by the angle in radians.</summary>
        public static Matrix4 Rotation(Vec3 axis, double angle)
        {
            Vec3 a = axis.GetNormalized();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new Matrix4(new double[]
            {
                t * a.x * a.x + c, t * a.x * a.y - s * a.z, t * a.x * a.z + s * a.y, 0,
                t * a.x * a.y + s * a.z, t * a.y * a.y + c, t * a.y * a.z - s * a.x, 0,
                t * a.x * a.z - s * a.y, t * a.y * a.z + s * a.x, t * a.z * a.z + c, 0,
                0, 0, 0, 1
            });
        }
        public bool isZero => Array.TrueForAll(ToArray(), v => v == 0);
        public bool isIdentity => this == Identity;
        public bool isNaN_Or_Infinity => Array.Exists(ToArray(), v => double.IsNaN(v) || double.IsInfinity(v));
        public double Det3 => m00 * (m11 * m22 - m12 * m21) - m01 * (m10 * m22 - m12 * m20) + m02 * (m10 * m21 - m11 * m20);
        public Vec3 MultDirMatrix(Vec3 v) => new Vec3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public Matrix4 Inverse()
        {
            double[] a = ToArray();
            double[] inv = new double[16];
            double[,] m = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r * 4 + c];
                m[r, 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                if (m[p, c] == 0)
                    return new Matrix4(new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN });
                for (int k = 0; k < 8; k++) { double tmp = m[c, k]; m[c, k] = m[p, k]; m[p, k] = tmp; }
                double d = m[c, c];
                for (int k = 0; k < 8; k++) m[c, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = m[r, c];
                    for (int k = 0; k < 8; k++) m[r, k] -= f * m[c, k];
                }
            }
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    inv[r * 4 + c] = m[r, 4 + c];
            return new Matrix4(inv);
        }
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            double[] x = a.ToArray(), y = b.ToArray(), r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix4(r);
        }
        public static Vec3 operator *(Matrix4 m, Vec3 v) => m.MultDirMatrix(v) + new Vec3(m.m03, m.m13, m.m23);
        public static bool operator ==(Matrix4 a, Matrix4 b)
        {
            double[] x = a.ToArray(), y = b.ToArray();
            for (int i = 0; i < 16; i++)
                if (x[i] != y[i]) return false;
            return true;
        }
        public static bool operator !=(Matrix4 a, Matrix4 b) => !(a == b);
        public override bool Equals(object obj) => obj is Matrix4 m && m == this;
        public override int GetHashCode() => m00.GetHashCode() ^ m11.GetHashCode() ^ m22.GetHashCode() ^ m03.GetHashCode();
    }
}
