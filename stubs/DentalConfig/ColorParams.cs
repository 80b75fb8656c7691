// Stand-in for the host program's DentalConfig.ColorParams; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParams
    {
        public System.Collections.Generic.Dictionary<string, System.Drawing.Color> Colors { get; } = new System.Collections.Generic.Dictionary<string, System.Drawing.Color>();
        public System.Drawing.Color? GetColor(string name) { return Colors.TryGetValue(name, out var c) ? c : (System.Drawing.Color?)null; }
        public System.Drawing.Color GetColor(string name, System.Drawing.Color defaultColor) { return GetColor(name) ?? defaultColor; }
    }
}
