// Stand-in for the host program's DentalConfig.CrownGenerationToothPartInformation; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class CrownGenerationToothPartInformation
    {
        public static bool IsCrownGenerationToothPart(DentalData.ToothPart toothPart) { return false; }
    }
}
