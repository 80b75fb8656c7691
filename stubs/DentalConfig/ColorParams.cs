// Stand-in for the host program's DentalConfig.ColorParams; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParams
    {
        public System.Drawing.Color GetColor(string name) { return System.Drawing.Color.Empty; }
    }
}
