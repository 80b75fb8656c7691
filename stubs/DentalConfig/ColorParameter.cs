// Stand-in for the host program's DentalConfig.ColorParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParameter : DentalBaseDotNet.AGenericParameterBase
    {
        [System.Xml.Serialization.XmlIgnore]
        public System.Drawing.Color TypedValue { get; set; }
        public int TypedValueArgb { get { return TypedValue.ToArgb(); } set { TypedValue = System.Drawing.Color.FromArgb(value); } }
    }
}
