// Stand-in for the host program's DentalData.DicomVisualizationRestrictions; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    /// <summary>Flags of DICOM visualization types that a step disables (used as int).</summary>
    public static class DicomVisualizationRestrictions
    {
        public const int NoRestrictions = 0;
        public const int RestrictToSurfaceOnly = 1;
    }
}
