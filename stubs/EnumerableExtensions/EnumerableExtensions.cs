// Stand-in for the host program's EnumerableExtensions.EnumerableExtensions; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this System.Collections.Generic.IEnumerable<T> source)
        {
            return source == null || !System.Linq.Enumerable.Any(source);
        }
    }
}
