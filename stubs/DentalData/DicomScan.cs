// Stand-in for the host program's DentalData.DicomScan; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomScan
    {
        public bool DisableUnloadingThisObject { get; set; }
        public DentalBaseDotNet.MouseColliderState IsMouseCollider { get; set; }
        public string LoadedSeriesUID { get; set; }
        public float StippleAlpha { get; set; }
        public bool Visible { get; set; }
        public DentalBaseDotNet.VoxelationObject.VisualizationMode VisualizationType { get; set; }
        public DentalBaseDotNet.OBox3 BoundingBoxO { get; set; }
    }
}
