// Stand-in for the host program's DentalData.DentalProjectImporter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DentalProjectImporter
    {
        // The stand-in project reader loads no models, so there is none to hand back.
        public static ToothPart GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(Tooth tooth) { return null; }
    }
}
