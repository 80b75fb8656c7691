// Stand-in for the host program's DentalConfig.StringListUtils; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class StringListUtils
    {
        public static void WhitelistFilter(ref System.Collections.Generic.List<string> list, System.Text.RegularExpressions.Regex restriction) { }
    }
}
