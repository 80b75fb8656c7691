// Stand-in for the host program's DentalBaseDotNet.FeatureLabel; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class FeatureLabel
    {
    }
}
