// Stand-in for the host program's DentalData.Config: the static entry to the host's settings and libraries.
namespace DentalData
{
    public static partial class Config
    {
        public static ApplicationSettingsProviderCAD ApplicationSettings { get; set; } = new ApplicationSettingsProviderCAD();
        /// <summary>Default values of the construction parameters; empty until a caller sets them.</summary>
        public static System.Collections.Generic.Dictionary<ConstructionParam, double> DefaultParameters { get; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        /// <summary>The engine reports its errors here; nothing is collected in this stand-in.</summary>
        public static void DoHandleNewDentalBaseErrorsThatHappenedMeanwhile() { }
    }
}
