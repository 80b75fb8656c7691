// Stand-in for the host program's DentalConfig.ListUtils; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ListUtils
    {
        public static string ListAsString<T>(System.Collections.Generic.IEnumerable<T> list, string separator)
        {
            return string.Join(separator, list);
        }
    }
}
