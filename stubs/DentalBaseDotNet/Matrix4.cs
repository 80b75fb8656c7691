// Stand-in for the host program's DentalBaseDotNet.Matrix4: a 4x4 affine transform, points as columns (p' = M * p).
using System;

namespace DentalBaseDotNet
{
    /// <summary>
    /// A row-major 4x4 matrix kept in an array of 16 doubles that is created on first access, so a
    /// default value reads as all zeros, not identity. Once that array exists, copies of the struct
    /// share it, so a write through the indexer reaches every copy. Zero, Identity and the
    /// operators each build a fresh array.
    /// </summary>
    [Serializable]
    public struct Matrix4
    {
        private double[] m;

        private double[] M => m ?? (m = new double[16]);

        public double this[int row, int column]
        {
            get { return M[row * 4 + column]; }
            set { M[row * 4 + column] = value; }
        }

        public static Matrix4 Zero => new Matrix4 { m = new double[16] };

        public static Matrix4 Identity
        {
            get
            {
                var r = Zero;
                r[0, 0] = r[1, 1] = r[2, 2] = r[3, 3] = 1;
                return r;
            }
        }

        public static Matrix4 Translation(Vec3 t)
        {
            var r = Identity;
            r[0, 3] = t.x;
            r[1, 3] = t.y;
            r[2, 3] = t.z;
            return r;
        }

        public static Matrix4 Scaling(Vec3 s)
        {
            var r = Identity;
            r[0, 0] = s.x;
            r[1, 1] = s.y;
            r[2, 2] = s.z;
            return r;
        }

        public static Matrix4 Scaling(double s) => Scaling(new Vec3(s, s, s));

        /// <summary>
        /// Moves center to the origin, scales, then moves it back; with points as columns, the
        /// right-most factor acts first.
        /// </summary>
        public static Matrix4 Scaling(double s, Vec3 center) => Translation(center) * Scaling(s) * Translation(-center);

        /// <summary>Rotation by angle (radians) about axis through center.</summary>
        public static Matrix4 Rotation(Vec3 axis, double angle, Vec3 center) => Translation(center) * Rotation(axis, angle) * Translation(-center);

        public static Matrix4 Rotation(Vec3 axis, double angle)
        {
            Vec3 a = axis.GetNormalized();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = Identity;
            r[0, 0] = t * a.x * a.x + c; r[0, 1] = t * a.x * a.y - s * a.z; r[0, 2] = t * a.x * a.z + s * a.y;
            r[1, 0] = t * a.x * a.y + s * a.z; r[1, 1] = t * a.y * a.y + c; r[1, 2] = t * a.y * a.z - s * a.x;
            r[2, 0] = t * a.x * a.z - s * a.y; r[2, 1] = t * a.y * a.z + s * a.x; r[2, 2] = t * a.z * a.z + c;
            return r;
        }

        /// <summary>The rotation that turns direction from onto direction to.</summary>
        public static Matrix4 Rotation(Vec3 from, Vec3 to)
        {
            Vec3 axis = from.Cross(to);
            double angle = from.CalculateInnerAngle(to);
            // Parallel directions give a zero cross product. Nearly equal ones (angle below 90°)
            // return Identity. Opposite ones turn by their angle (about π) about an axis
            // perpendicular to from.
            if (axis.isZeroVector)
            {
                if (angle < Math.PI / 2)
                {
                    return Identity;
                }
                axis = Math.Abs(from.x) < 0.9 ? from.Cross(Vec3.AxisX) : from.Cross(Vec3.AxisY);
            }
            return Rotation(axis, angle);
        }

        /// <summary>Maps the unit axes onto xAxis, yAxis, zAxis (and the origin onto origin).</summary>
        public static Matrix4 TransformationFromCoordinateSystem(Vec3 xAxis, Vec3 yAxis, Vec3 zAxis, Vec3 origin)
        {
            var r = Identity;
            r.SetColumn(0, xAxis);
            r.SetColumn(1, yAxis);
            r.SetColumn(2, zAxis);
            r.SetColumn(3, origin);
            return r;
        }

        public static Matrix4 TransformationFromCoordinateSystem(Vec3 xAxis, Vec3 yAxis, Vec3 zAxis) => TransformationFromCoordinateSystem(xAxis, yAxis, zAxis, Vec3.Zero);

        /// <summary>Maps points given in world coordinates into the coordinate system xAxis, yAxis, zAxis at origin.</summary>
        public static Matrix4 TransformationToCoordinateSystem(Vec3 xAxis, Vec3 yAxis, Vec3 zAxis, Vec3 origin) => TransformationFromCoordinateSystem(xAxis, yAxis, zAxis, origin).Inverse();

        public static Matrix4 TransformationToCoordinateSystem(Vec3 xAxis, Vec3 yAxis, Vec3 zAxis) => TransformationToCoordinateSystem(xAxis, yAxis, zAxis, Vec3.Zero);

        public void SetColumn(int column, Vec3 v)
        {
            this[0, column] = v.x;
            this[1, column] = v.y;
            this[2, column] = v.z;
        }

        public double Det3 => this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1])
                            - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0])
                            + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);

        public bool isZero => Array.TrueForAll(M, v => v == 0);
        public bool isIdentity => isEqual(Identity);
        public bool isInfinity => Array.Exists(M, double.IsInfinity);
        public bool isNaN_Or_Infinity => Array.Exists(M, v => double.IsNaN(v) || double.IsInfinity(v));

        public bool isEqual(Matrix4 o) => isAlmostEqual(o, 0);

        public bool isAlmostEqual(Matrix4 o) => isAlmostEqual(o, 1e-9);

        public bool isAlmostEqual_SinglePrecision(Matrix4 o) => isAlmostEqual(o, 1e-5);

        public bool isAlmostEqual(Matrix4 o, double epsilon)
        {
            for (int i = 0; i < 16; i++)
            {
                if (Math.Abs(M[i] - o.M[i]) > epsilon)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The rotation and scale part, without translation.</summary>
        public Matrix4 GetDirMatrix()
        {
            // Multiplying by Identity gives a fresh array; a plain copy would share this matrix's
            // array, and zeroing the translation would change this matrix too.
            var r = this * Identity;
            r[0, 3] = r[1, 3] = r[2, 3] = 0;
            return r;
        }

        public Vec3 Mult(Vec3 p) => new Vec3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

        public Vec3 MultDirMatrix(Vec3 d) => new Vec3(
            this[0, 0] * d.x + this[0, 1] * d.y + this[0, 2] * d.z,
            this[1, 0] * d.x + this[1, 1] * d.y + this[1, 2] * d.z,
            this[2, 0] * d.x + this[2, 1] * d.y + this[2, 2] * d.z);

        public Matrix4 Inverse()
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    a[r, c] = this[r, c];
                }
                a[r, 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                }
                // A zero pivot means the matrix is singular: every value of the result is NaN,
                // which isNaN_Or_Infinity reports to the caller.
                if (a[p, c] == 0)
                {
                    var nan = Zero;
                    for (int i = 0; i < 16; i++) nan.M[i] = double.NaN;
                    return nan;
                }
                for (int k = 0; k < 8; k++)
                {
                    double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t;
                }
                double d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            var inv = Zero;
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    inv[r, c] = a[r, 4 + c];
                }
            }
            return inv;
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = Zero;
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            }
            return r;
        }

        public static Vec3 operator *(Matrix4 a, Vec3 p) => a.Mult(p);

        public override bool Equals(object obj) => obj is Matrix4 o && isEqual(o);

        public override int GetHashCode() => M[0].GetHashCode() ^ M[5].GetHashCode() ^ M[10].GetHashCode();

        /// <summary>The 16 values row by row.</summary>
        public Matrix4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
        {
            m = new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }
        public static bool operator ==(Matrix4 a, Matrix4 b) => a.isEqual(b);
        public static bool operator !=(Matrix4 a, Matrix4 b) => !a.isEqual(b);
        public void TransformPoints(System.Collections.Generic.IList<Vec3> points) { if (points == null) return; for (int i = 0; i < points.Count; i++) points[i] = Mult(points[i]); }
        /// <summary>The 16 values row by row, as XML files store them.</summary>
        public double[] Values { get { return (double[])M.Clone(); } set { m = value == null ? null : (double[])value.Clone(); } }
        /// <summary>The rotation that turns from onto to, about the point center.</summary>
        public static Matrix4 Rotation(Vec3 from, Vec3 to, Vec3 center) => Translation(center) * Rotation(from, to) * Translation(-center);
        public Matrix4 GetRotationMatrix3()
        {
            return GetDirMatrix();
        }
        /// <summary>The 3x3 part made orthonormal (Gram-Schmidt on the columns); the translation is kept when asked.</summary>
        public Matrix4 GetOrthonormalized3(bool keepTranslation)
        {
            Vec3 x = new Vec3(this[0, 0], this[1, 0], this[2, 0]).GetNormalized();
            Vec3 y = new Vec3(this[0, 1], this[1, 1], this[2, 1]);
            y = (y - x * y.Dot(x)).GetNormalized();
            Vec3 z = x.Cross(y);
            // Crossing x with y gives a right-handed z; flipping it keeps z on the side of the
            // original third column, so a mirroring matrix stays mirrored.
            if (z.Dot(new Vec3(this[0, 2], this[1, 2], this[2, 2])) < 0)
            {
                z = -z;
            }
            var r = Identity;
            r.SetColumn(0, x);
            r.SetColumn(1, y);
            r.SetColumn(2, z);
            if (keepTranslation)
            {
                r.SetColumn(3, new Vec3(this[0, 3], this[1, 3], this[2, 3]));
            }
            return r;
        }
        public bool Equals(Matrix4 o, double epsilon)
        {
            return isAlmostEqual(o, epsilon);
        }
        // The sixteen values row by row with round-trip precision, space separated.
        public string ToStringHighestPrecision(bool invariantCulture) { var v = M; var s = new string[16]; for (int i = 0; i < 16; i++) s[i] = v[i].ToString("R", invariantCulture ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture); return string.Join(" ", s); }
    }
}
