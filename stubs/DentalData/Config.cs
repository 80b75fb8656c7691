// Stand-in for the host program's DentalData.Config: the static entry to the host's settings and libraries.
namespace DentalData
{
    public static partial class Config
    {
        public static ApplicationSettingsProviderCAD ApplicationSettings { get; set; } = new ApplicationSettingsProviderCAD();
        public static DentalConfig.ColorParams ColorParams { get; set; } = new DentalConfig.ColorParams();
    }
}
