// Stand-in for the host program's DentalData.DicomScan; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomScan : DicomObject
    {
        public void RaiseOnVisibilityChanged() { }
        public DicomScan(Scene scene)
        {
        }

        public DentalConfig.MathUtils.DicomWindow CurrentWindow { get; set; }

        public bool IsAddedToViewer { get; set; }
        public DentalBaseDotNet.VoxelationObject.VisualizationMode VisualizationType { get; set; }


        public bool StippleAlpha { get; set; }

        public DentalBaseDotNet.VoxelationObject Object3D { get; private set; }

        public void SetObject3D(DentalBaseDotNet.VoxelationObject voxelationObject)
        {
            Object3D = voxelationObject;
        }

        public DicomDataIssuesInformation DicomDataIssues { get; set; }
        public bool HasAnyDetectedDicomDataIssues => DicomDataIssues != null;
        public int DisabledVisualizationTypes { get; set; }
        // Change notifications of the engine: plain stand-in.
        public void NotifyParametersChanged() { }
        public void InvokeVisualizationParameterChangedEvent() { }
        public bool IsPopulated { get; set; }
        public bool DisableUnloadingThisObject { get; set; }
        public DentalBaseDotNet.MouseColliderState IsMouseCollider { get; set; }
        public string LoadedSeriesUID { get; set; }
        public bool Visible { get; set; }
        public DentalBaseDotNet.OBox3 BoundingBoxO { get; set; }
        public float XRayBlacklevel { get; set; }
        public float IsoInnerThreshold { get; set; }
        // Engine: which visualisation modes the volume renderer offers; the stand-in disables none.
        public bool IsModeDisabled(DentalBaseDotNet.VoxelationObject.VisualizationMode mode) { return false; }
        // Engine: sets up the panoramic volume view; the stand-in does nothing.
        public void InitPanoramicView(DentalBaseDotNet.ViewerObject spline, DentalBaseDotNet.Vec3 verticalAxis, float panoramaObjectWidth) { }
    }
}
