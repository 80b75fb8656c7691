// Stand-in for the host program's string extension methods (DentalData); it declares what DentalHelperLib uses of them.
namespace DentalData
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string s) { return string.IsNullOrEmpty(s); }
        public static bool IsNotNullNorEmpty(this string s) { return !string.IsNullOrEmpty(s); }
    }
}
