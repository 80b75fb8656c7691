// Stand-in for the host program's DentalData.AngleMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class AngleMeasurementInformation
    {
    }
}
