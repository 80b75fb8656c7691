// Stand-in for the host program's DentalData.Config: the static entry to the host's settings and libraries.
namespace DentalData
{
    public partial class Config : DentalConfig.ConfigBase
    {
        public static ApplicationSettingsProviderCAD ApplicationSettings { get; set; } = new ApplicationSettingsProviderCAD();
        public static void DoHandleNewDentalBaseErrorsThatHappenedMeanwhile() { }
        /// <summary>Default values of the construction parameters; empty until a caller sets them.</summary>
        public static System.Collections.Generic.Dictionary<ConstructionParam, double> DefaultParameters { get; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();

        public static DentalData.SurgicalGuide.SurgicalGuideLibrary KitLibrary { get; set; } = new DentalData.SurgicalGuide.SurgicalGuideLibrary();
        public static DentalData.SurgicalGuide.SurgicalGuideLibrary ProtocolLibrary { get; set; } = new DentalData.SurgicalGuide.SurgicalGuideLibrary();
        public static DentalData.SurgicalGuide.SurgicalGuideLibrary SleeveLibrary { get; set; } = new DentalData.SurgicalGuide.SurgicalGuideLibrary();
        public static string CommandLine { get; set; } = "";
        // Errors of the engine that happened meanwhile: the stand-in engine reports none.
    }
}
