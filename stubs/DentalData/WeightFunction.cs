// Stand-in for the host program's DentalData.WeightFunction; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class WeightFunction
    {
    }
}
