// Stand-in for the host program's DentalData.PanoramicCurveDetector; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PanoramicCurveDetector
    {
        // Engine work (image analysis of the volume): the stand-in finds nothing; positions are handed back unchanged.
        public static PanoramicCurveDetectorResult DetectPanoramicCurve(DicomScan dicom, DentalBaseDotNet.Vec3 localFrontDir, DentalBaseDotNet.Vec3 localLeftDir, DentalBaseDotNet.Vec3 jawPositionLocal, float uniformSliceWidthNormalized, int curvePoints, int boneDensity) { return new PanoramicCurveDetectorResult(); }
        public static DentalBaseDotNet.Vec3 DetermineCurveCandidatePosition(DicomScan dicom, DentalBaseDotNet.Vec3 jawPositionLocal, int zAxisSamplingMargin, DentalBaseDotNet.Vec3 localFrontDir, DentalBaseDotNet.Vec3 localLeftDir, out int boneDensity) { boneDensity = 0; return jawPositionLocal; }
        public static DentalBaseDotNet.Vec3 DetermineJawsLocation(DicomScan dicom) { return DentalBaseDotNet.Vec3.NaN; }
        public static DentalBaseDotNet.Vec3 RoundJawLocalZToInputImage(DicomScan dicom, DentalBaseDotNet.Vec3 jawPositionLocal) { return jawPositionLocal; }
    }
}
