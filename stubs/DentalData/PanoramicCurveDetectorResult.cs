// Stand-in for the host program's DentalData.PanoramicCurveDetectorResult; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PanoramicCurveDetectorResult
    {
    }
}
