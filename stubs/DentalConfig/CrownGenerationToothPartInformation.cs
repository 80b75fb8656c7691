// Stand-in for the host program's DentalConfig.CrownGenerationToothPartInformation; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class CrownGenerationToothPartInformation
    {
        // Crown-generation state of a part, kept in its mesh data by the engine: plain stand-in, no part comes from crown generation.
        public static bool IsCrownGenerationToothPart(DentalData.ToothPart tp) { return false; }
        public static bool? IsAcceptedCrown(DentalData.ToothPart tp) { return null; }
    }
}
