// Stand-in for the host program's DentalData.SurgicalGuideData; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideData
    {
    }
}
