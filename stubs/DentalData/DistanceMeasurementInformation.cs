// Stand-in for the host program's DentalData.DistanceMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DistanceMeasurementInformation
    {
    }
}
