// Stand-in for the host program's DentalConfig.ColorParams; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParams
    {
        // The colours of the host's colour definitions, by key; a caller sets them.
        public System.Collections.Generic.Dictionary<string, System.Drawing.Color> Colors { get; set; } = new System.Collections.Generic.Dictionary<string, System.Drawing.Color>();
        public System.Drawing.Color GetColor(string key, System.Drawing.Color defaultColor)
        {
            System.Drawing.Color color;
            return Colors.TryGetValue(key, out color) ? color : defaultColor;
        }
    }
}
