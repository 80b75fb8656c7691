// Stand-in for the host program's DentalData.ToothSegmentationInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothSegmentationInformation
    {
    }
}
