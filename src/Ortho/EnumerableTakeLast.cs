using System.Collections.Generic;

namespace System.Linq
{
    // Enumerable.TakeLast exists from .NET Standard 2.1 on; this build targets net48.
    internal static class EnumerableTakeLast
    {
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
        {
            var list = source.ToList();
            return list.Skip(Math.Max(0, list.Count - count));
        }
    }
}
