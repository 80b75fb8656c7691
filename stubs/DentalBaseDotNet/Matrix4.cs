// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Matrix4
    {
        // Row-vector convention: a point p is transformed as p * M, so A * B applies A first. The translation is in the last row.
        public double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public Matrix4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
        {
            this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m03 = m03;
            this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m13 = m13;
            this.m20 = m20; this.m21 = m21; this.m22 = m22; this.m23 = m23;
            this.m30 = m30; this.m31 = m31; this.m32 = m32; this.m33 = m33;
        }
        public double this[int row, int col]
        {
            get { return ToArray()[row * 4 + col]; }
        }
        private double[] ToArray()
        {
            return new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }
        private static Matrix4 FromArray(double[] a)
        {
            return new Matrix4(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);
        }
        public static Matrix4 Identity => new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
        public static Matrix4 Zero => new Matrix4();
        public static Matrix4 Translation(Vec3 t)
        {
            return new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, t.x, t.y, t.z, 1);
        }
        /// <summary>The rotation that turns direction from into direction to.</summary>
        public static Matrix4 Rotation(Vec3 from, Vec3 to)
        {
            Vec3 a = from.GetNormalized();
            Vec3 b = to.GetNormalized();
            Vec3 axis = a.Cross(b);
            double c = a.Dot(b);
            if (axis.GetLength() < 1e-12)
            {
                if (c > 0)
                {
                    return Identity;
                }
                // Opposite directions: half turn around any axis perpendicular to from.
                axis = a.Cross(System.Math.Abs(a.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY);
            }
            return Rotation(axis, System.Math.Atan2(a.Cross(b).GetLength(), c));
        }
        /// <summary>Rotation by angle (radians) around axis.</summary>
        public static Matrix4 Rotation(Vec3 axis, double angle)
        {
            Vec3 u = axis.GetNormalized();
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle), t = 1 - c;
            // column-vector rotation transposed into the row-vector convention
            return new Matrix4(
                t * u.x * u.x + c, t * u.x * u.y + s * u.z, t * u.x * u.z - s * u.y, 0,
                t * u.x * u.y - s * u.z, t * u.y * u.y + c, t * u.y * u.z + s * u.x, 0,
                t * u.x * u.z + s * u.y, t * u.y * u.z - s * u.x, t * u.z * u.z + c, 0,
                0, 0, 0, 1);
        }
        /// <summary>Maps the local frame (x axis basisX, z axis normal, origin) to world coordinates.</summary>
        public static Matrix4 TransformationToCoordinateSystem(Vec3 basisX, Vec3 origin, Vec3 normal)
        {
            Vec3 z = normal.GetNormalized();
            Vec3 x = basisX.GetNormalized();
            Vec3 y = z.Cross(x);
            return new Matrix4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, origin.x, origin.y, origin.z, 1);
        }
        /// <summary>Maps world coordinates into the local frame (x axis basisX, z axis normal, origin).</summary>
        public static Matrix4 TransformationFromCoordinateSystem(Vec3 basisX, Vec3 origin, Vec3 normal)
        {
            return TransformationToCoordinateSystem(basisX, origin, normal).Inverse();
        }
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            double[] x = a.ToArray(), y = b.ToArray(), r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++)
                        s += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return FromArray(r);
        }
        /// <summary>Transforms a point.</summary>
        public static Vec3 operator *(Matrix4 m, Vec3 p)
        {
            double w = p.x * m.m03 + p.y * m.m13 + p.z * m.m23 + m.m33;
            var r = new Vec3(p.x * m.m00 + p.y * m.m10 + p.z * m.m20 + m.m30, p.x * m.m01 + p.y * m.m11 + p.z * m.m21 + m.m31, p.x * m.m02 + p.y * m.m12 + p.z * m.m22 + m.m32);
            return w != 0 && w != 1 ? r / w : r;
        }
        /// <summary>Transforms a direction (no translation).</summary>
        public Vec3 MultDirMatrix(Vec3 d)
        {
            return new Vec3(d.x * m00 + d.y * m10 + d.z * m20, d.x * m01 + d.y * m11 + d.z * m21, d.x * m02 + d.y * m12 + d.z * m22);
        }
        public Matrix4 GetRotationMatrix3()
        {
            return new Matrix4(m00, m01, m02, 0, m10, m11, m12, 0, m20, m21, m22, 0, 0, 0, 0, 1);
        }
        public double Det3 => m00 * (m11 * m22 - m12 * m21) - m01 * (m10 * m22 - m12 * m20) + m02 * (m10 * m21 - m11 * m20);
        public Matrix4 Inverse()
        {
            double[] a = ToArray(), inv = new double[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            for (int i = 0; i < 16; i++)
                inv[i] = det == 0 ? double.NaN : inv[i] / det;
            return FromArray(inv);
        }
        public bool isZero => System.Array.TrueForAll(ToArray(), v => v == 0);
        public bool isIdentity => Equals(Identity, 0);
        public bool isNaN_Or_Infinity => System.Array.Exists(ToArray(), v => double.IsNaN(v) || double.IsInfinity(v));
        public bool Equals(Matrix4 o, double epsilon)
        {
            double[] a = ToArray(), b = o.ToArray();
            for (int i = 0; i < 16; i++)
                if (System.Math.Abs(a[i] - b[i]) > epsilon)
                    return false;
            return true;
        }
        public bool isAlmostEqual_SinglePrecision(Matrix4 o)
        {
            return Equals(o, 1e-6);
        }
        public static bool operator ==(Matrix4 a, Matrix4 b) => a.Equals(b, 0);
        public static bool operator !=(Matrix4 a, Matrix4 b) => !a.Equals(b, 0);
        public override bool Equals(object obj) => obj is Matrix4 m && Equals(m, 0);
        public override int GetHashCode() => m30.GetHashCode() ^ m31.GetHashCode() ^ m32.GetHashCode() ^ m00.GetHashCode();
        /// <summary>The 3x3 part made orthonormal (Gram-Schmidt on the rows); the translation row is kept when asked.</summary>
        public Matrix4 GetOrthonormalized3(bool keepTranslation)
        {
            Vec3 x = new Vec3(m00, m01, m02).GetNormalized();
            Vec3 y = new Vec3(m10, m11, m12);
            y = (y - x * y.Dot(x)).GetNormalized();
            Vec3 z = x.Cross(y);
            if (z.Dot(new Vec3(m20, m21, m22)) < 0)
            {
                z = -z;
            }
            return new Matrix4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, keepTranslation ? m30 : 0, keepTranslation ? m31 : 0, keepTranslation ? m32 : 0, 1);
        }
    }
}
