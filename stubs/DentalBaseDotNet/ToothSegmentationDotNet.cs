// Stand-in for the host program's DentalBaseDotNet.ToothSegmentationDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ToothSegmentationDotNet
    {
    }
}
