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
        // Engine work (panorama mapping, render effects, meshes of the volume): plain stand-ins.
        public DentalBaseDotNet.Vec3 ApplyInversePanoramaMap(DentalBaseDotNet.Vec3 point) { return point; }
        public DentalBaseDotNet.Vec3 ApplyPanoramaMap(DentalBaseDotNet.Vec3 point) { return point; }
        public void AssignPanoramaIntersectionLineRenderEffectToMesh(DentalBaseDotNet.ViewerObject viewerObject) { }
        public void AssignRenderEffectToMesh(DentalBaseDotNet.ViewerObject viewerObject) { }
        public void AssociateSplineCurveWithPanorama(DentalBaseDotNet.SplineCurveDrawingInterface splineCurve) { }
        public DentalBaseDotNet.ABox3 Bounds { get; set; }
        public DentalBaseDotNet.ViewerObject CreateRectangleMeshWithRenderEffect(float width, float height) { return new DentalBaseDotNet.ViewerObject(); }
        public bool DrawZTop { get; set; }
        public float FalseColorGradientContrast { get; set; }
        public bool FastPreview { get; set; }
        public DentalBaseDotNet.Vec3 GetCenter() { return Location; }
        public System.Collections.Generic.Dictionary<DentalBaseDotNet.VoxelationObject.density_t, float> DensityReferenceValues { get; } = new System.Collections.Generic.Dictionary<DentalBaseDotNet.VoxelationObject.density_t, float>();
        public float GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t densityType) { return DensityReferenceValues.TryGetValue(densityType, out float v) ? v : 0f; }
        public void SetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t densityType, float value) { DensityReferenceValues[densityType] = value; }
        public void InitPanoramicView(DentalBaseDotNet.SplineCurveDrawingInterface splineCurve, DentalBaseDotNet.Vec3 axisTop, float thickness) { }
        public float IsoInnerThreshold { get; set; }
        public float IsoOuterOpacity { get; set; }
        public float IsoOuterThreshold { get; set; }
        public void ResetClipPlane(int index) { }
        public float SolidHighlightValue { get; set; }
        public float SolidHighlightWidth { get; set; }
        public event System.Action VisualizationParameterChangedEvent;
        public float XRayBlacklevel { get; set; }
        public DentalBaseDotNet.Range XRayRange { get; set; }
        // Engine: which visualisation modes the volume renderer offers; the stand-in disables none.
        public bool IsModeDisabled(DentalBaseDotNet.VoxelationObject.VisualizationMode mode) { return false; }
        // Engine: sets up the panoramic volume view; the stand-in does nothing.
        public void InitPanoramicView(DentalBaseDotNet.ViewerObject spline, DentalBaseDotNet.Vec3 verticalAxis, float panoramaObjectWidth) { }
    }
}
