// Stand-in for the host program's DentalConfig.ListUtils; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ListUtils
    {
        public static System.Collections.Generic.List<T> GetEnumValues<T>() { return new System.Collections.Generic.List<T>((T[])System.Enum.GetValues(typeof(T))); }
        public static string ListAsString<T>(System.Collections.Generic.IEnumerable<T> list, string separator)
        {
            return string.Join(separator, list);
        }
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<T, string>> GetEnumValuesWithNames<T>() where T : struct, System.Enum
        {
            var l = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<T, string>>();
            foreach (T v in System.Enum.GetValues(typeof(T))) l.Add(new System.Collections.Generic.KeyValuePair<T, string>(v, v.ToString()));
            return l;
        }
    }
}
