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

        /// <summary>Unit directions of the three box axes.</summary>
        public Vec3[] Axes;

        public OBox3(Vec3 center, Vec3 axis0, Vec3 axis1, Vec3 axis2)
        {
            axis0.Normalize();
            axis1.Normalize();
            axis2.Normalize();
            Center = center;
            Axes = new[] { axis0, axis1, axis2 };
            AxisLengths = new double[3];
        }

        /// <summary>The axis scaled by its half extent.</summary>
        public Vec3 GetAxis(int index)
        {
            if (Axes == null)
                return new Vec3();
            return Axes[index] * AxisLengths[index];
        }

        public Vec3[] GetCorners()
        {
            var corners = new Vec3[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = Center + GetAxis(0) * ((i & 1) == 0 ? -1 : 1) + GetAxis(1) * ((i & 2) == 0 ? -1 : 1) + GetAxis(2) * ((i & 4) == 0 ? -1 : 1);
            }
            return corners;
        }

        /// <summary>Grows the box along its own axes until it holds every corner of the other box.</summary>
        public void ExtendBy(OBox3 other)
        {
            double[] min = { -AxisLengths[0], -AxisLengths[1], -AxisLengths[2] };
            double[] max = { AxisLengths[0], AxisLengths[1], AxisLengths[2] };
            foreach (Vec3 corner in other.GetCorners())
            {
                for (int a = 0; a < 3; a++)
                {
                    double d = (corner - Center).Dot(Axes[a]);
                    min[a] = System.Math.Min(min[a], d);
                    max[a] = System.Math.Max(max[a], d);
                }
            }
            for (int a = 0; a < 3; a++)
            {
                Center = Center + Axes[a] * ((min[a] + max[a]) * 0.5);
                AxisLengths[a] = (max[a] - min[a]) * 0.5;
            }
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
    }
}
