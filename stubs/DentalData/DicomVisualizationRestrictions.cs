// Stand-in for the host program's DentalData.DicomVisualizationRestrictions; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    // Bit masks of disabled DICOM visualisation modes (one bit per VoxelationObject.VisualizationMode value).
    public static class DicomVisualizationRestrictions
    {
        public const int NoRestrictions = 0;
        public const int RestrictToSurfaceOnly = 1;
    }
}
