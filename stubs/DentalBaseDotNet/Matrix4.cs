// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
// 4x4 matrix for column vectors (p' = M * p); the translation is in column 3. A default Matrix4 is the zero matrix.
namespace DentalBaseDotNet
{
    public struct Matrix4
    {
        private double[] m;
        private Matrix4(double[] values) { m = values; }
        public double this[int row, int col]
        {
            get { return m == null ? 0.0 : m[row * 4 + col]; }
        }
        private static Matrix4 From(System.Func<int, int, double> f)
        {
            var v = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    v[r * 4 + c] = f(r, c);
            return new Matrix4(v);
        }
        public static Matrix4 Identity => From((r, c) => r == c ? 1.0 : 0.0);
        public static Matrix4 Zero => From((r, c) => 0.0);
        public static Matrix4 Translation(Vec3 t)
        {
            var v = new double[] { 1, 0, 0, t.x, 0, 1, 0, t.y, 0, 0, 1, t.z, 0, 0, 0, 1 };
            return new Matrix4(v);
        }
        public static Matrix4 TransformationToCoordinateSystem(Vec3 xAxis, Vec3 yAxis, Vec3 zAxis)
        {
            return TransformationToCoordinateSystem(xAxis, yAxis, zAxis, Vec3.Zero);
        }
        public static Matrix4 TransformationToCoordinateSystem(Vec3 xAxis, Vec3 yAxis, Vec3 zAxis, Vec3 origin)
        {
            var v = new double[] { xAxis.x, yAxis.x, zAxis.x, origin.x, xAxis.y, yAxis.y, zAxis.y, origin.y, xAxis.z, yAxis.z, zAxis.z, origin.z, 0, 0, 0, 1 };
            return new Matrix4(v);
        }
        public static Matrix4 Rotation(Vec3 axis, double angle)
        {
            Vec3 a = axis.GetNormalized();
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle), t = 1.0 - c;
            var v = new double[]
            {
                t * a.x * a.x + c, t * a.x * a.y - s * a.z, t * a.x * a.z + s * a.y, 0,
                t * a.x * a.y + s * a.z, t * a.y * a.y + c, t * a.y * a.z - s * a.x, 0,
                t * a.x * a.z - s * a.y, t * a.y * a.z + s * a.x, t * a.z * a.z + c, 0,
                0, 0, 0, 1
            };
            return new Matrix4(v);
        }
        public static Matrix4 Scaling(double scale, Vec3 center)
        {
            var s = new double[] { scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, 1 };
            return Translation(center) * new Matrix4(s) * Translation(-center);
        }
        public double Det3
        {
            get
            {
                return this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1])
                     - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0])
                     + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);
            }
        }
        public bool isZero
        {
            get
            {
                for (int i = 0; i < 16; i++)
                    if (this[i / 4, i % 4] != 0.0) return false;
                return true;
            }
        }
        public bool isIdentity
        {
            get
            {
                for (int i = 0; i < 16; i++)
                    if (this[i / 4, i % 4] != (i / 4 == i % 4 ? 1.0 : 0.0)) return false;
                return true;
            }
        }
        public bool isNaN_Or_Infinity
        {
            get
            {
                for (int i = 0; i < 16; i++)
                    if (double.IsNaN(this[i / 4, i % 4]) || double.IsInfinity(this[i / 4, i % 4])) return true;
                return false;
            }
        }
        public Matrix4 GetDirMatrix()
        {
            Matrix4 a = this;
            return From((r, c) => r == 3 || c == 3 ? (r == c ? 1.0 : 0.0) : a[r, c]);
        }
        public Vec3 MultDirMatrix(Vec3 d)
        {
            return new Vec3(this[0, 0] * d.x + this[0, 1] * d.y + this[0, 2] * d.z,
                            this[1, 0] * d.x + this[1, 1] * d.y + this[1, 2] * d.z,
                            this[2, 0] * d.x + this[2, 1] * d.y + this[2, 2] * d.z);
        }
        public Matrix4 Inverse()
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    a[r, c] = this[r, c];
                    a[r, c + 4] = r == c ? 1.0 : 0.0;
                }
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++)
                    if (System.Math.Abs(a[r, col]) > System.Math.Abs(a[piv, col])) piv = r;
                if (a[piv, col] == 0.0)
                    return From((r, c) => double.NaN);
                for (int c = 0; c < 8; c++) { double t = a[col, c]; a[col, c] = a[piv, c]; a[piv, c] = t; }
                double p = a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] /= p;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            return From((r, c) => a[r, c + 4]);
        }
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            return From((r, c) => a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c]);
        }
        public static Vec3 operator *(Matrix4 a, Vec3 p)
        {
            return new Vec3(a[0, 0] * p.x + a[0, 1] * p.y + a[0, 2] * p.z + a[0, 3],
                            a[1, 0] * p.x + a[1, 1] * p.y + a[1, 2] * p.z + a[1, 3],
                            a[2, 0] * p.x + a[2, 1] * p.y + a[2, 2] * p.z + a[2, 3]);
        }
        public bool Equals(Matrix4 other, double tolerance)
        {
            for (int i = 0; i < 16; i++)
                if (System.Math.Abs(this[i / 4, i % 4] - other[i / 4, i % 4]) > tolerance) return false;
            return true;
        }
        public static bool operator ==(Matrix4 a, Matrix4 b) { return a.Equals(b, 0.0); }
        public static bool operator !=(Matrix4 a, Matrix4 b) { return !a.Equals(b, 0.0); }
        public override bool Equals(object obj) { return obj is Matrix4 m && Equals(m, 0.0); }
        public override int GetHashCode() { return Det3.GetHashCode(); }
    }
}
