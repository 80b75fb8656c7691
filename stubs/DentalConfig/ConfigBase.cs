// Stand-in for the host program's DentalConfig.ConfigBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ConfigBase
    {
        public static DentalData.Translation Translation { get; set; } = new DentalData.Translation();
        public class IconCollection { public object this[string key] => null; }
        public static IconCollection Icon { get; set; } = new IconCollection();
        public static System.Xml.Serialization.XmlSerializer GetXmlSerializer(System.Type type) { return new System.Xml.Serialization.XmlSerializer(type); }
    }
}
