// Stand-in for the host program's DentalData.PanoramicCurveDetector; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PanoramicCurveDetector
    {
    }
}
