/*
 * Collects string constants for two upper molar marker positions, a marker between the first
 * incisors, and a segmented tooth's occlusal axis and center of gravity.
 */
namespace DentalHelperLib.Ortho
{
    public class OrthoConstants
    {

        public const string UpperLeftMolarMarkerPosition = "UpperLeftMolarMarkerPosition";
        public const string UpperRightMolarMarkerPosition = "UpperRightMolarMarkerPosition";
        public const string MesialAreaBetweenFirstIncisorsMarkerPosition = "MesialAreaBetweenFirstIncisors";
        public const string ToothOcclusalAxis = "OrthoSegmentedToothOcclusalAxis";
        public const string ToothCenterOfGravity = "OrthoSegmentedToothCenterOfGravity";
    }
}
