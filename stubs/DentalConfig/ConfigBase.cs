// Stand-in for the host program's DentalConfig.ConfigBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ConfigBase
    {
        public static DentalData.Translation Translation { get; set; } = new DentalData.Translation();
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
    }
}
