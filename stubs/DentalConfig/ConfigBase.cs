// Stand-in for the host program's DentalConfig.ConfigBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ConfigBase
    {
        // Makes path relative to basePath when it lies inside it; returns whether it did.
        public static bool MakePathRelativeTo(ref string path, string basePath)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(basePath))
            {
                return false;
            }
            string full = System.IO.Path.GetFullPath(path);
            string baseFull = System.IO.Path.GetFullPath(basePath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            path = full.Substring(baseFull.Length);
            return true;
        }
        // The same settings object as DentalData.Config.ApplicationSettings.
        public static ApplicationSettingsProviderBase ApplicationSettings
        {
            get { return DentalData.Config.ApplicationSettings; }
            set { DentalData.Config.ApplicationSettings = (DentalData.ApplicationSettingsProviderCAD)value; }
        }
        public static TranslationProvider Translation { get; set; } = new TranslationProvider();
        public static IconProvider Icon { get; set; } = new IconProvider();
        public class ColorParams : DentalConfig.ColorParams
        {
        }
        public static bool HasHardShutdownStarted { get; set; }

        public static System.Xml.Serialization.XmlSerializer GetXmlSerializer(System.Type type) { return new System.Xml.Serialization.XmlSerializer(type); }
    }
}
