// Stand-in for the host program's DentalData.SurgicalGuideLayerInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideLayerInformation
    {
    }
}
