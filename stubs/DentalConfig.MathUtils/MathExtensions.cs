// Stand-in for the host program's DentalConfig.MathUtils.MathExtensions; it declares what DentalHelperLib uses of it.
namespace DentalConfig.MathUtils
{
    public static class MathExtensions
    {
        public static double Clamp(this double value, double min, double max) { return value < min ? min : value > max ? max : value; }
        public const double DEpsilon = 1E-10;
        public static float Clamp(this float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static bool IsAlmostEqual(this double a, double b, double epsilon = 1e-9) { return System.Math.Abs(a - b) <= epsilon; }
        public static bool IsAlmostZero(this double value, double epsilon = 1e-9) { return System.Math.Abs(value) <= epsilon; }
    }
}
