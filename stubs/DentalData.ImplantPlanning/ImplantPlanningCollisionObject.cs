// Stand-in for the host program's DentalData.ImplantPlanning.ImplantPlanningCollisionObject; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantPlanningCollisionObject : ImplantPlanningToothPart
    {
        public ImplantPlanningCollisionObject() { }
        public ImplantPlanningCollisionObject(DentalData.Scene scene) { Scene = scene; }
    }
}
