// Stand-in for the host program's DentalData.ImplantPlanning.PlanningImplant; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class PlanningImplant : ImplantPlanningToothPart
    {
    }
}
