// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    // 4x4 matrix, row-major (mRC), acting on column vectors: p' = M * p; translation in m03, m13, m23.
    public struct Matrix4
    {
        public double m00;
        public double m01;
        public double m02;
        public double m03;
        public double m10;
        public double m11;
        public double m12;
        public double m13;
        public double m20;
        public double m21;
        public double m22;
        public double m23;
        public double m30;
        public double m31;
        public double m32;
        public double m33;
        private double this[int r, int c]
        {
            get { switch (r * 4 + c) { case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03; case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13; case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23; case 12: return m30; case 13: return m31; case 14: return m32; default: return m33; } }
            set { switch (r * 4 + c) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break; case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break; case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break; case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break; } }
        }
        public static Matrix4 Zero => new Matrix4();
        public static Matrix4 Identity => new Matrix4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4 Translation(Vec3 t) { var m = Identity; m.m03 = t.x; m.m13 = t.y; m.m23 = t.z; return m; }
        public static Matrix4 Scaling(Vec3 s) => new Matrix4 { m00 = s.x, m11 = s.y, m22 = s.z, m33 = 1 };
        // Maps world coordinates into the system with the given axes (the axes are the rows).
        public static Matrix4 TransformationFromCoordinateSystem(Vec3 ax, Vec3 ay, Vec3 az) => new Matrix4 { m00 = ax.x, m01 = ax.y, m02 = ax.z, m10 = ay.x, m11 = ay.y, m12 = ay.z, m20 = az.x, m21 = az.y, m22 = az.z, m33 = 1 };
        [System.Xml.Serialization.XmlIgnore] public bool isZero { get { for (int i = 0; i < 16; i++) if (this[i / 4, i % 4] != 0) return false; return true; } }
        [System.Xml.Serialization.XmlIgnore] public bool isIdentity => isAlmostEqual(Identity, 0);
        [System.Xml.Serialization.XmlIgnore] public bool isNaN_Or_Infinity { get { for (int i = 0; i < 16; i++) { double v = this[i / 4, i % 4]; if (double.IsNaN(v) || double.IsInfinity(v)) return true; } return false; } }
        private bool isAlmostEqual(Matrix4 o, double eps) { for (int i = 0; i < 16; i++) { double a = this[i / 4, i % 4], b = o[i / 4, i % 4]; if (System.Math.Abs(a - b) > eps * System.Math.Max(1, System.Math.Abs(a))) return false; } return true; }
        public bool isAlmostEqual_SinglePrecision(Matrix4 o) => isAlmostEqual(o, 1e-5);
        public Vec3 Mult(Vec3 p) => new Vec3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vec3 MultDirMatrix(Vec3 d) => new Vec3(m00 * d.x + m01 * d.y + m02 * d.z, m10 * d.x + m11 * d.y + m12 * d.z, m20 * d.x + m21 * d.y + m22 * d.z);
        public void TransformPoints(System.Collections.Generic.IList<Vec3> points) { if (points == null) return; for (int i = 0; i < points.Count; i++) points[i] = Mult(points[i]); }
        public static Matrix4 operator *(Matrix4 a, Matrix4 b) { var r = new Matrix4(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i, j] = s; } return r; }
        public static Vec3 operator *(Matrix4 m, Vec3 p) => m.Mult(p);
        public Matrix4 Inverse()
        {
            // Gauss-Jordan elimination with partial pivoting; a singular matrix gives NaN entries.
            var a = this; var inv = Identity;
            for (int c = 0; c < 4; c++)
            {
                int piv = c; for (int r = c + 1; r < 4; r++) if (System.Math.Abs(a[r, c]) > System.Math.Abs(a[piv, c])) piv = r;
                if (a[piv, c] == 0) { var nan = new Matrix4(); for (int i = 0; i < 16; i++) nan[i / 4, i % 4] = double.NaN; return nan; }
                for (int j = 0; j < 4; j++) { double t = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = t; t = inv[c, j]; inv[c, j] = inv[piv, j]; inv[piv, j] = t; }
                double d = a[c, c]; for (int j = 0; j < 4; j++) { a[c, j] /= d; inv[c, j] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r, c]; if (f != 0) for (int j = 0; j < 4; j++) { a[r, j] -= f * a[c, j]; inv[r, j] -= f * inv[c, j]; } }
            }
            return inv;
        }
        // The transposed linear part times d (normals are moved by the inverse transposed matrix).
        public Vec3 MultDirTransposed(Vec3 d) => new Vec3(m00 * d.x + m10 * d.y + m20 * d.z, m01 * d.x + m11 * d.y + m21 * d.z, m02 * d.x + m12 * d.y + m22 * d.z);
        public static bool operator ==(Matrix4 a, Matrix4 b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
        public static bool operator !=(Matrix4 a, Matrix4 b) => !(a == b);
        public override bool Equals(object o) => o is Matrix4 m && m == this;
        public override int GetHashCode() { int h = 17; for (int i = 0; i < 16; i++) h = h * 31 + this[i / 4, i % 4].GetHashCode(); return h; }
    }
}
