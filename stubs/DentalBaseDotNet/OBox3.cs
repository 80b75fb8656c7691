// Stand-in for the host program's DentalBaseDotNet.OBox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct OBox3
    {
        public Vec3 Center;

        /// <summary>Unit directions of the three box axes.</summary>
        public Vec3[] Axes;

        /// <summary>Half extents along the three axes.</summary>
        public double[] AxisLengths;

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
