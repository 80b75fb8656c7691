// Stand-in for the host program's DentalBaseDotNet.ABox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct ABox3
    {
        public Vec3 Min { get; set; }
        public Vec3 Max { get; set; }
        public Vec3 Extends => Max - Min;
        public bool Contains(Vec3 p)
        {
            return p.x >= Min.x && p.y >= Min.y && p.z >= Min.z && p.x <= Max.x && p.y <= Max.y && p.z <= Max.z;
        }
        public ABox3(Vec3 min, Vec3 max) { Min = min; Max = max; }
        /// <summary>The same box scaled about its centre.</summary>
        public ABox3 GetScaled(double factor) { Vec3 c = (Min + Max) * 0.5; Vec3 h = (Max - Min) * (0.5 * factor); return new ABox3(c - h, c + h); }
        /// <summary>The point of the box nearest to p (p itself when inside); the flag is not evaluated here.</summary>
        public Vec3 GetNearestPoint(Vec3 p, bool flag) { return new Vec3(System.Math.Min(System.Math.Max(p.x, Min.x), Max.x), System.Math.Min(System.Math.Max(p.y, Min.y), Max.y), System.Math.Min(System.Math.Max(p.z, Min.z), Max.z)); }
        public static ABox3 EmptyBox => new ABox3(new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), new Vec3(double.MinValue, double.MinValue, double.MinValue));
        public bool IsEmpty => Min.x > Max.x || Min.y > Max.y || Min.z > Max.z;
        public Vec3 Center => (Min + Max) * 0.5;
        public void MakeEmpty()
        {
            this = EmptyBox;
        }
        public void ExtendBy(Vec3 p)
        {
            Min = new Vec3(System.Math.Min(Min.x, p.x), System.Math.Min(Min.y, p.y), System.Math.Min(Min.z, p.z));
            Max = new Vec3(System.Math.Max(Max.x, p.x), System.Math.Max(Max.y, p.y), System.Math.Max(Max.z, p.z));
        }
        public void ExtendBy(ABox3 b)
        {
            if (b.IsEmpty)
            {
                return;
            }
            ExtendBy(b.Min);
            ExtendBy(b.Max);
        }
        public ABox3 GetIntersection(ABox3 b)
        {
            return new ABox3(new Vec3(System.Math.Max(Min.x, b.Min.x), System.Math.Max(Min.y, b.Min.y), System.Math.Max(Min.z, b.Min.z)), new Vec3(System.Math.Min(Max.x, b.Max.x), System.Math.Min(Max.y, b.Max.y), System.Math.Min(Max.z, b.Max.z)));
        }
        /// <summary>The box grown on every axis by the given fraction of that axis' length.</summary>
        public ABox3 GetExtendedAxisLengthOffset(double fraction)
        {
            Vec3 d = Extends * fraction;
            return new ABox3(Min - d, Max + d);
        }
    }
}
