// Stand-in for the host program's DentalData.SurgicalGuide.SurgicalGuideConfiguration; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class SurgicalGuideConfiguration
    {
    }
}
