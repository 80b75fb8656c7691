// Stand-in for the host program's DentalConfig.ColorParams; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParams
    {

        public static System.Drawing.Color GetColor(string name)
        {
            return Colors.TryGetValue(name, out System.Drawing.Color color) ? color : System.Drawing.Color.Empty;
        }
        public static System.Drawing.Color GetColorFromXamlOrConfig(string name) { return System.Drawing.Color.Empty; }
        public static System.Drawing.Color? GetIconColor(string iconType, int colorCount, double targetContrast, System.Drawing.Color background) { return null; }
        public static System.Drawing.Color GetColor(string name, System.Drawing.Color defaultColor) { return defaultColor; }
        public static System.Windows.Media.Color GetColorWPFFromXamlOrConfig(string xamlName, string configName) { return default(System.Windows.Media.Color); }
        public static System.Windows.Media.Color GetColorWPFFreeformFromXamlOrConfig(string xamlName, string configName) { return default(System.Windows.Media.Color); }
        /// <summary>The colour definitions the host has loaded; a caller puts them here.</summary>
        public static System.Collections.Generic.List<DentalData.ColorDefinition> ColorDefinitions { get; } = new System.Collections.Generic.List<DentalData.ColorDefinition>();

        public static System.Collections.Generic.List<DentalData.ColorDefinition> GetAllColorDefinitionsWithPrefix(string prefix)
        {
            return ColorDefinitions.FindAll(d => d.Type != null && d.Type.StartsWith(prefix));
        }
        public static System.Windows.Media.Color GetColorWPF(string name) { return default(System.Windows.Media.Color); }

        /// <summary>The host's named colours; a caller puts them here.</summary>
        public static System.Collections.Generic.Dictionary<string, System.Drawing.Color> Colors { get; } = new System.Collections.Generic.Dictionary<string, System.Drawing.Color>();
    }
}
