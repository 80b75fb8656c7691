// Stand-in for the host program's DentalData.PanoramicCurveDetectorResult; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public struct PanoramicCurveDetectorResult
    {
        public bool isValid;
        public System.Collections.Generic.List<DentalBaseDotNet.Vec3> panoramicCurve;
        public float length;
    }
}
