// Stand-in for the host program's DentalData.ImplantPlanning.ImplantPlanningToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantPlanningToothPart : DentalData.ToothPart
    {
    }
}
