// Stand-in for the host program's DentalData.Config: the static entry to the host's settings and libraries.
namespace DentalData
{
    public static partial class Config
    {
        public static ApplicationSettingsProviderCAD ApplicationSettings { get; set; } = new ApplicationSettingsProviderCAD();
        public static DentalConfig.ColorParams ColorParams { get; set; } = new DentalConfig.ColorParams();
        public static System.Collections.Generic.Dictionary<ConstructionParam, double> DefaultParameters { get; set; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
    }
}
