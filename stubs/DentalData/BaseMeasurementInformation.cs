// Stand-in for the host program's DentalData.BaseMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class BaseMeasurementInformation
    {
    }
}
