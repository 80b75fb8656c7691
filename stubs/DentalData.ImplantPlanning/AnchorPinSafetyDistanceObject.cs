// Stand-in for the host program's DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class AnchorPinSafetyDistanceObject : ImplantPlanningToothPart
    {
        public AnchorPinSafetyDistanceObject() { }
        public AnchorPinSafetyDistanceObject(DentalData.Scene scene) { Scene = scene; }
    }
}
