// Stand-in for the host program's DentalConfig.ColorParams; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParams
    {
        /// <summary>Colours a caller sets by name; an unknown name gives Color.Empty.</summary>
        public System.Collections.Generic.Dictionary<string, System.Drawing.Color> Colors { get; } = new System.Collections.Generic.Dictionary<string, System.Drawing.Color>();
        public System.Drawing.Color GetColor(string name)
        {
            System.Drawing.Color c;
            return Colors.TryGetValue(name, out c) ? c : System.Drawing.Color.Empty;
        }
    }
}
