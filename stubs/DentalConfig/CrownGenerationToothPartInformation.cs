// Stand-in for the host program's DentalConfig.CrownGenerationToothPartInformation; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class CrownGenerationToothPartInformation
    {
        public static bool IsCrownGenerationToothPart(DentalData.ToothPart toothPart) { return false; }
        // Crown-generation state of a part, kept in its mesh data by the engine: plain stand-in, no part comes from crown generation.
        public static bool? IsAcceptedCrown(DentalData.ToothPart tp) { return null; }
    }
}
