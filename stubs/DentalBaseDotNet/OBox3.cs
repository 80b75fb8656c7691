// Stand-in for the host program's DentalBaseDotNet.OBox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct OBox3
    {
        // Box given by its centre and three half-axis vectors.
        public Vec3 Center;
        public Vec3 HalfAxis0;
        public Vec3 HalfAxis1;
        public Vec3 HalfAxis2;
        public OBox3(System.Collections.Generic.IEnumerable<Vec3> points)
        {
            // The box of the points along the world axes.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var p in points)
            {
                minX = System.Math.Min(minX, p.x); minY = System.Math.Min(minY, p.y); minZ = System.Math.Min(minZ, p.z);
                maxX = System.Math.Max(maxX, p.x); maxY = System.Math.Max(maxY, p.y); maxZ = System.Math.Max(maxZ, p.z);
            }
            Center = new Vec3((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
            HalfAxis0 = new Vec3((maxX - minX) / 2, 0, 0);
            HalfAxis1 = new Vec3(0, (maxY - minY) / 2, 0);
            HalfAxis2 = new Vec3(0, 0, (maxZ - minZ) / 2);
        }
        public Vec3 GetAxis(int i) { return i == 0 ? HalfAxis0 : i == 1 ? HalfAxis1 : HalfAxis2; }
        public double DiagonalLength => 2.0 * (HalfAxis0 + HalfAxis1 + HalfAxis2).Length;
        public Vec3[] Corners
        {
            get
            {
                var c = new Vec3[8];
                for (int i = 0; i < 8; i++)
                    c[i] = Center + HalfAxis0 * ((i & 1) == 0 ? -1 : 1) + HalfAxis1 * ((i & 2) == 0 ? -1 : 1) + HalfAxis2 * ((i & 4) == 0 ? -1 : 1);
                return c;
            }
        }
    }
}
