// Stand-in for the host program's DentalData.ImplantPlanning.ImplantPlanningSafetyDistanceObject; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantPlanningSafetyDistanceObject : ImplantPlanningToothPart
    {
        public ImplantPlanningSafetyDistanceObject() { }
        public ImplantPlanningSafetyDistanceObject(DentalData.Scene scene) { Scene = scene; }
    }
}
