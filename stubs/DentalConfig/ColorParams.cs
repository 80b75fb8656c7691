// Stand-in for the host program's DentalConfig.ColorParams; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParams
    {
        public static System.Drawing.Color GetColorFromXamlOrConfig(string name) { return System.Drawing.Color.Empty; }
        public static System.Drawing.Color? GetIconColor(string iconType, int colorCount, double targetContrast, System.Drawing.Color background) { return null; }
        public static System.Drawing.Color GetColor(string name, System.Drawing.Color defaultColor) { return defaultColor; }
        public static System.Windows.Media.Color GetColorWPFFromXamlOrConfig(string xamlName, string configName) { return default(System.Windows.Media.Color); }
        public static System.Windows.Media.Color GetColorWPFFreeformFromXamlOrConfig(string xamlName, string configName) { return default(System.Windows.Media.Color); }
    }
}
