// Stand-in for the host program's DentalData.ImplantPlanningNerveObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantPlanningNerveObject : ToothPart
    {
        public ImplantPlanningNerveObject(Scene scene, DentalBaseDotNet.SplineCurveDrawingInterface nerveSplineCurve, ToothPartType partType, bool addToViewer) { NerveSplineCurve = nerveSplineCurve; PartType = partType; }
        public DentalBaseDotNet.SplineCurveDrawingInterface NerveSplineCurve { get; set; }
        public bool DrawNerveMesh { get; set; }
        public bool DrawSplineCurve { get; set; }
        public bool IsActivated { get; set; }
        public bool IsLeftNerve { get; set; }
        public double Radius { get; set; }
        public bool MeshIsUpToDate { get; set; }
        // Engine work (the nerve's tube mesh): no mesh here; the flags record the state.
        public void InvalidateNerveMesh() { MeshIsUpToDate = false; }
        public void MeshWasUpdated() { MeshIsUpToDate = true; }
        public void UpdateVisualization() { }
        public bool AllowManipulation { get; set; }
    }
}
