// Stand-in for the host program's DentalData.ImplantPlanning.ImplantPlanningToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantPlanningToothPart : DentalData.ToothPart
    {
        public System.Drawing.Color ColorAmbient { get; set; }
        public System.Drawing.Color diffuseColor { get; set; }
        public void SetColorDiffuseAndSpecular(System.Drawing.Color color) { }
        public DentalData.Scene Viewer { get; set; }
        public bool IsReportOutlining { get; set; }
        public bool IsInOutliningView { get; set; }
        public bool IsInImplantCrossSectionView { get; set; }
        public bool IsFocused { get; set; }
        public bool Outline { get; set; }
        public string RenderEffect { get; private set; }
        public void SetRenderEffect(string renderEffect) { RenderEffect = renderEffect; }
        public void SetRenderEffectColor(System.Drawing.Color color) { }
        public bool IsColliding { get; set; }
        public string ToothNumberStringForDisplay => Tooth?.ToothNumber.ToString();
        // Engine work (volume meshes): nothing here.
        public void SetVolumeMesh(DentalData.ToothPart source, bool share) { }
        public void SetVolumeMeshIsoLevel(float isoLevel) { }
        public void SetVolumeMeshVisualizationMode(DentalBaseDotNet.VoxelationObject.VisualizationMode mode) { }
        public void UpdateVisualization() { }
        public void SetObject3DByCreatingNewVolumeMeshObjectBasedOnMesh(DentalData.ToothPart mesh, float isoLevel, int resolution, double extension) { }
        public void SetVolumeMeshVisualizationMode(int mode) { }
    }
}
