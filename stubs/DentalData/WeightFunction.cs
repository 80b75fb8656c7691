// Stand-in for the host program's DentalData.WeightFunction; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class WeightFunction
    {
        public static WeightFunction equalDistribution(double radius, double weight) { return new WeightFunction(); }
    }
}
