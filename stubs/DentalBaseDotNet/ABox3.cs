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
    }
}
