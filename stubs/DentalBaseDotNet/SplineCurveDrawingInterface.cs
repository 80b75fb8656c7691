// Stand-in for the host program's DentalBaseDotNet.SplineCurveDrawingInterface; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface
    {
    }
}
