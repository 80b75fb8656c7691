// Stand-in for the host program's DentalConfig.ConfigBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ConfigBase
    {
        public static TranslationProvider Translation { get; set; } = new TranslationProvider();
        public static IconProvider Icon { get; set; } = new IconProvider();
        public class ColorParams : DentalConfig.ColorParams
        {
        }
        public static bool HasHardShutdownStarted { get; set; }

        public static System.Xml.Serialization.XmlSerializer GetXmlSerializer(System.Type type) { return new System.Xml.Serialization.XmlSerializer(type); }
    }
}
