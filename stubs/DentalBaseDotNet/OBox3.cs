// Stand-in for the host program's DentalBaseDotNet.OBox3: an oriented box, a center and three half-axis vectors.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    [Serializable]
    public struct OBox3
    {
        private Vec3 center;
        private Vec3[] axes;

        public OBox3(Vec3 center, Vec3 halfAxis0, Vec3 halfAxis1, Vec3 halfAxis2)
        {
            this.center = center;
            axes = new[] { halfAxis0, halfAxis1, halfAxis2 };
        }

        public static OBox3 EmptyBox => new OBox3(Vec3.NaN, Vec3.NaN, Vec3.NaN, Vec3.NaN);

        public bool IsEmpty => axes == null || center.isNaN;

        public Vec3 Center => center;

        /// <summary>The half-axis vector i (0, 1 or 2); its length is half the box's extent along it.</summary>
        public Vec3 GetAxis(int i) => axes == null ? Vec3.NaN : axes[i];

        /// <summary>The full extents along the three axes.</summary>
        public double[] AxisLengths => new[] { GetAxis(0).Length * 2, GetAxis(1).Length * 2, GetAxis(2).Length * 2 };

        /// <summary>From the corner (-,-,-) to the corner (+,+,+).</summary>
        public Vec3 Diagonal => (GetAxis(0) + GetAxis(1) + GetAxis(2)) * 2;

        public double DiagonalLength => Diagonal.Length;

        public List<Vec3> Corners
        {
            get
            {
                var list = new List<Vec3>();
                for (int i = 0; i < 8; i++)
                {
                    list.Add(center + GetAxis(0) * ((i & 1) == 0 ? -1 : 1) + GetAxis(1) * ((i & 2) == 0 ? -1 : 1) + GetAxis(2) * ((i & 4) == 0 ? -1 : 1));
                }
                return list;
            }
        }

        public OBox3 GetTransformed(Matrix4 m)
        {
            if (IsEmpty)
            {
                return this;
            }
            return new OBox3(m.Mult(center), m.MultDirMatrix(GetAxis(0)), m.MultDirMatrix(GetAxis(1)), m.MultDirMatrix(GetAxis(2)));
        }

        public bool Contains(Vec3 p)
        {
            if (IsEmpty)
            {
                return false;
            }
            Vec3 d = p - center;
            for (int i = 0; i < 3; i++)
            {
                Vec3 a = GetAxis(i);
                double l = a.SquareLength;
                if (l > 0 && Math.Abs(d.Dot(a)) > l * (1 + 1e-12))
                {
                    return false;
                }
            }
            return true;
        }

        public Vec3[] GetCorners() => Corners.ToArray();

        /// <summary>Grows the box along its own axes until it holds every corner of the other box.</summary>
        public void ExtendBy(OBox3 other)
        {
            if (other.IsEmpty)
            {
                return;
            }
            if (IsEmpty)
            {
                this = other;
                return;
            }
            var unit = new Vec3[3];
            double[] min = new double[3], max = new double[3];
            for (int a = 0; a < 3; a++)
            {
                unit[a] = GetAxis(a).GetNormalized();
                max[a] = GetAxis(a).Length;
                min[a] = -max[a];
            }
            foreach (Vec3 corner in other.Corners)
            {
                for (int a = 0; a < 3; a++)
                {
                    double d = (corner - center).Dot(unit[a]);
                    min[a] = System.Math.Min(min[a], d);
                    max[a] = System.Math.Max(max[a], d);
                }
            }
            Vec3 c = center;
            for (int a = 0; a < 3; a++)
            {
                c = c + unit[a] * ((min[a] + max[a]) * 0.5);
                axes[a] = unit[a] * ((max[a] - min[a]) * 0.5);
            }
            center = c;
        }

        /// <summary>Extent of the box along a direction, measured from origin.</summary>
        public void GetSpan(Vec3 direction, out double start, out double end, Vec3 origin)
        {
            start = double.MaxValue;
            end = double.MinValue;
            foreach (Vec3 corner in GetCorners())
            {
                double d = (corner - origin).Dot(direction);
                start = System.Math.Min(start, d);
                end = System.Math.Max(end, d);
            }
        }
        // Axis-parallel box around the points.
        public OBox3(IEnumerable<Vec3> points) : this(points, Vec3.AxisZ) { }
        // Box around the points with its third axis along the given direction.
        public OBox3(IEnumerable<Vec3> points, Vec3 axis)
        {
            center = Vec3.NaN;
            axes = null;
            var pts = System.Linq.Enumerable.ToList(points ?? new List<Vec3>());
            if (pts.Count == 0) return;
            Vec3 z = axis.isZeroVector || axis.isNaN_Or_Infinity ? Vec3.AxisZ : axis.GetNormalized();
            Vec3 x = Math.Abs(z.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY;
            x = (x - z * x.Dot(z)).GetNormalized();
            Vec3 y = z.Cross(x);
            var ax = new[] { x, y, z };
            var mid = new double[3];
            var half = new double[3];
            for (int i = 0; i < 3; i++)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (Vec3 p in pts) { double d = p.Dot(ax[i]); lo = Math.Min(lo, d); hi = Math.Max(hi, d); }
                mid[i] = (lo + hi) / 2;
                half[i] = (hi - lo) / 2;
            }
            center = x * mid[0] + y * mid[1] + z * mid[2];
            axes = new[] { x * half[0], y * half[1], z * half[2] };
        }
        public IEnumerable<LineSegment> Edges
        {
            get
            {
                var c = Corners;
                if (IsEmpty) yield break;
                for (int i = 0; i < 8; i++) for (int b = 1; b < 8; b <<= 1) if ((i & b) == 0) yield return new LineSegment(c[i], c[i | b]);
            }
        }
        public void ExtendBy(OBox3 other, bool unused) { ExtendBy(other); }
        /// <summary>
        /// Slab test of the ray against the box: tNear and tFar are where the ray's line enters and
        /// leaves it, in lengths of Direction (tNear is negative when the origin is inside). False
        /// when the line misses the box or the box lies behind the origin.
        /// </summary>
        public bool IntersectRay(Ray ray, ref double tNear, ref double tFar)
        {
            if (IsEmpty) return false;
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vec3 a = GetAxis(i);
                double half = a.SquareLength, e = (center - ray.Origin).Dot(a), f = ray.Direction.Dot(a);
                if (f == 0)
                {
                    if (Math.Abs(e) > half) return false;
                    continue;
                }
                double t1 = (e - half) / f, t2 = (e + half) / f;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0) return false;
            tNear = near;
            tFar = far;
            return true;
        }
        /// <summary>The same box with every half-axis multiplied by the factor (centre kept).</summary>
        public OBox3 GetScaled(double factor) { return IsEmpty ? this : new OBox3(center, GetAxis(0) * factor, GetAxis(1) * factor, GetAxis(2) * factor); }
        /// <summary>Distance of the point from the box (0 inside); the flag is not evaluated here.</summary>
        public double DistanceTo(Vec3 p, bool flag)
        {
        if (IsEmpty) return double.NaN;
        Vec3 d = p - center;
        double sum = 0;
        for (int i = 0; i < 3; i++)
        {
        Vec3 a = GetAxis(i);
        double l = a.Length;
        if (l <= 0) continue;
        double excess = Math.Abs(d.Dot(a) / l) - l;
        if (excess > 0) sum += excess * excess;
        }
        return Math.Sqrt(sum);
        }
        /// <summary>True when the two boxes overlap (separating-axis test).</summary>
        public bool Intersect(OBox3 other)
        {
        if (IsEmpty || other.IsEmpty) return false;
        var testAxes = new List<Vec3>();
        for (int i = 0; i < 3; i++) { testAxes.Add(GetAxis(i)); testAxes.Add(other.GetAxis(i)); }
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) testAxes.Add(GetAxis(i).Cross(other.GetAxis(j)));
        Vec3 t = other.center - center;
        foreach (Vec3 axis in testAxes)
        {
        if (axis.SquareLength < 1e-24) continue;
        double ra = 0, rb = 0;
        for (int i = 0; i < 3; i++) { ra += Math.Abs(GetAxis(i).Dot(axis)); rb += Math.Abs(other.GetAxis(i).Dot(axis)); }
        if (Math.Abs(t.Dot(axis)) > ra + rb) return false;
        }
        return true;
        }
        /// <summary>Maps the box onto the unit cube [0,1]^3: the corner (-,-,-) goes to the origin, each full axis to a unit axis.</summary>
        public Matrix4 MatrixToStandardBox => Matrix4.TransformationFromCoordinateSystem(GetAxis(0) * 2, GetAxis(1) * 2, GetAxis(2) * 2, center - GetAxis(0) - GetAxis(1) - GetAxis(2)).Inverse();
        /// <summary>True when the plane passes through the box (corners on both sides or on it).</summary>
        public bool Intersect(CPlane plane)
        {
        if (IsEmpty) return false;
        bool below = false, above = false;
        foreach (Vec3 c in Corners) { double d = (c - plane.Point).Dot(plane.Normal); if (d <= 0) below = true; if (d >= 0) above = true; }
        return below && above;
        }
        /// <summary>The smallest box with the axes axisX, axisY and their cross product that holds the points.</summary>
        public OBox3(IEnumerable<Vec3> points, Vec3 axisX, Vec3 axisY)
        {
        Vec3 ax = axisX.GetNormalized(), ay = axisY.GetNormalized(), az = ax.Cross(ay).GetNormalized();
        var dirs = new[] { ax, ay, az };
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        bool any = false;
        foreach (Vec3 p in points) { any = true; for (int i = 0; i < 3; i++) { double v = p.Dot(dirs[i]); min[i] = Math.Min(min[i], v); max[i] = Math.Max(max[i], v); } }
        if (!any) { center = Vec3.NaN; axes = null; return; }
        center = dirs[0] * ((min[0] + max[0]) / 2) + dirs[1] * ((min[1] + max[1]) / 2) + dirs[2] * ((min[2] + max[2]) / 2);
        axes = new[] { dirs[0] * ((max[0] - min[0]) / 2), dirs[1] * ((max[1] - min[1]) / 2), dirs[2] * ((max[2] - min[2]) / 2) };
        }
        public OBox3 GetScaled(Vec3 factors) { return IsEmpty ? this : new OBox3(center, GetAxis(0) * factors.x, GetAxis(1) * factors.y, GetAxis(2) * factors.z); }
    }
}
