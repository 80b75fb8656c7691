// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    // A 4x4 matrix, row-major; default(Matrix4) is the zero matrix.
    [System.Serializable]
    public struct Matrix4
    {
        private double[] _m;
        public double this[int row, int column]
        {
            get { return _m == null ? 0.0 : _m[row * 4 + column]; }
            set { if (_m == null) { _m = new double[16]; } _m[row * 4 + column] = value; }
        }
        public static Matrix4 Zero => new Matrix4 { _m = new double[16] };
        public static Matrix4 Identity
        {
            get
            {
                var m = Zero;
                for (int i = 0; i < 4; i++) { m[i, i] = 1.0; }
                return m;
            }
        }
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = Zero;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0.0;
                    for (int k = 0; k < 4; k++) { s += a[i, k] * b[k, j]; }
                    r[i, j] = s;
                }
            return r;
        }
        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives all NaN.
        public Matrix4 Inverse()
        {
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) { a[i, j] = this[i, j]; }
                a[i, 4 + i] = 1.0;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) { if (System.Math.Abs(a[r, c]) > System.Math.Abs(a[p, c])) { p = r; } }
                if (a[p, c] == 0.0)
                {
                    var nan = Zero;
                    for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { nan[i, j] = double.NaN; }
                    return nan;
                }
                for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                double d = a[c, c];
                for (int j = 0; j < 8; j++) { a[c, j] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) { continue; }
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) { a[r, j] -= f * a[c, j]; }
                }
            }
            var inv = Zero;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { inv[i, j] = a[i, 4 + j]; }
            return inv;
        }
        public bool isZero
        {
            get
            {
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { if (this[i, j] != 0.0) { return false; } }
                return true;
            }
        }
        public bool isInfinity
        {
            get
            {
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { if (double.IsInfinity(this[i, j])) { return true; } }
                return false;
            }
        }
        public bool isNaN_Or_Infinity
        {
            get
            {
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { if (double.IsNaN(this[i, j]) || double.IsInfinity(this[i, j])) { return true; } }
                return false;
            }
        }
        public bool isAlmostEqual(Matrix4 other, double epsilon = 1e-9)
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { if (!(System.Math.Abs(this[i, j] - other[i, j]) <= epsilon)) { return false; } }
            return true;
        }
        public bool isAlmostEqual_SinglePrecision(Matrix4 other) => isAlmostEqual(other, 1e-5);
        public bool isIdentity => isAlmostEqual(Identity, 0.0);
    }
}
