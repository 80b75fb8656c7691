// Stand-in for the host program's DentalData.DicomObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomObject : DentalBaseDotNet.VoxelationObject
    {
        public DentalBaseDotNet.DicomSeries LoadedSeries { get; set; }

        public DentalBaseDotNet.Matrix4 MatrixToWorld { get; set; }

        public void SetClipPlane(int index, DentalBaseDotNet.CPlane plane)
        {
        }

        public bool HasAnyDetectedDicomDataIssues { get; set; }
        public bool IsPopulated { get; set; }
    }
}
