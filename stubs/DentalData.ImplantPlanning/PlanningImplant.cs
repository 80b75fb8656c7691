// Stand-in for the host program's DentalData.ImplantPlanning.PlanningImplant; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class PlanningImplant : ToothPart
    {
        public void UpdateCollisionHullAndSafetyDistanceObject() { }
        public void DeattachViewerObjectFromPlanningImplant(DentalBaseDotNet.ViewerObject viewerObject) { }
    }
}
