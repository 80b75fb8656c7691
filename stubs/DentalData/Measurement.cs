// Stand-in for the host program's DentalData.Measurement; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Measurement
    {
    }
}
