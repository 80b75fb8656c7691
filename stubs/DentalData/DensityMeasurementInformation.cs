// Stand-in for the host program's DentalData.DensityMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DensityMeasurementInformation
    {
    }
}
