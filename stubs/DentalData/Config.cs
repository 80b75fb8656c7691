// Stand-in for the host program's DentalData.Config: the static entry to the host's settings and libraries.
namespace DentalData
{
    public static partial class Config
    {
        public static ApplicationSettingsProviderCAD ApplicationSettings { get; set; } = new ApplicationSettingsProviderCAD();
        public static DentalConfig.ColorParams ColorParams { get; set; } = new DentalConfig.ColorParams();
        public static string CommandLine { get; set; } = "";
        // Errors of the engine that happened meanwhile: the stand-in engine reports none.
        public static string DoHandleNewDentalBaseErrorsThatHappenedMeanwhile() { return null; }
    }
}
