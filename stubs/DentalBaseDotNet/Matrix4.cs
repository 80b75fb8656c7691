// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Matrix4
    {
        /// <summary>Row-major elements; points are row vectors (p * M), the translation is the fourth row.</summary>
        public double[] m;

        public Matrix4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
        {
            m = new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }

        public static Matrix4 Identity => new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public Vec3 MultDirMatrix(Vec3 v)
        {
            double[] e = m ?? Identity.m;
            return new Vec3(v.x * e[0] + v.y * e[4] + v.z * e[8], v.x * e[1] + v.y * e[5] + v.z * e[9], v.x * e[2] + v.y * e[6] + v.z * e[10]);
        }

        public Vec3 MultVecMatrix(Vec3 v)
        {
            double[] e = m ?? Identity.m;
            return MultDirMatrix(v) + new Vec3(e[12], e[13], e[14]);
        }

        /// <summary>Rotation by angle (radians, right-handed) around the axis through center.</summary>
        public static Matrix4 Rotation(Vec3 axis, double angle, Vec3 center)
        {
            axis.Normalize();
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle), t = 1 - c;
            double x = axis.x, y = axis.y, z = axis.z;
            var r = new Matrix4(
                t * x * x + c, t * x * y + s * z, t * x * z - s * y, 0,
                t * x * y - s * z, t * y * y + c, t * y * z + s * x, 0,
                t * x * z + s * y, t * y * z - s * x, t * z * z + c, 0,
                0, 0, 0, 1);
            Vec3 moved = center - r.MultDirMatrix(center);
            r.m[12] = moved.x;
            r.m[13] = moved.y;
            r.m[14] = moved.z;
            return r;
        }

        /// <summary>Maps the unit axes onto the given axes and the origin onto origin.</summary>
        public static Matrix4 TransformationToCoordinateSystem(Vec3 axisX, Vec3 axisY, Vec3 axisZ, Vec3 origin)
        {
            return new Matrix4(axisX.x, axisX.y, axisX.z, 0, axisY.x, axisY.y, axisY.z, 0, axisZ.x, axisZ.y, axisZ.z, 0, origin.x, origin.y, origin.z, 1);
        }

        public static Matrix4 Rotation(Vec3 axis, double angle)
        {
            return Rotation(axis, angle, new Vec3());
        }

        public Vec3 Mult(Vec3 v)
        {
            return MultVecMatrix(v);
        }
    }
}
