// Stand-in for the host program's extension methods on string and double in DentalConfig; it declares what DentalHelperLib uses of them.
namespace DentalConfig
{
    public static class StringAndNumberExtensions
    {
        public static double Clamp(this double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static string[] Split(this string value, string separator, int count, System.StringSplitOptions options) => value.Split(new[] { separator }, count, options);
    }
}
