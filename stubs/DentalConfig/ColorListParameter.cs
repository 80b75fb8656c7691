// Stand-in for the host program's DentalConfig.ColorListParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorListParameter : DentalBaseDotNet.AGenericParameterBase
    {
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<System.Drawing.Color> colors { get; set; }
        public void SetColor(int index, System.Drawing.Color color) { colors[index] = color; }
    }
}
