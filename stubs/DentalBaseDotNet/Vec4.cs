// Stand-in for the host program's DentalBaseDotNet.Vec4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Vec4
    {
        public double x;
        public double y;
        public double z;
        public double w;
        public Vec4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vec4 NaN => new Vec4(double.NaN, double.NaN, double.NaN, double.NaN);
    }
}
