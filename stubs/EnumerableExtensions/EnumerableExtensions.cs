// Stand-in for the host program's EnumerableExtensions.EnumerableExtensions; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this System.Collections.Generic.IEnumerable<T> items) { return items == null || !System.Linq.Enumerable.Any(items); }
        public static void ForEach<T>(this System.Collections.Generic.IEnumerable<T> items, System.Action<T> action) { foreach (var item in items) action(item); }
        public static TValue? GetIfExists<TKey, TValue>(this System.Collections.Generic.IDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : (TValue?)null;
        }
        public static System.Collections.Generic.IEnumerable<T> WhereNotNull<T>(this System.Collections.Generic.IEnumerable<T> items) where T : class
        {
            return System.Linq.Enumerable.Where(items, i => i != null);
        }
    }
}
