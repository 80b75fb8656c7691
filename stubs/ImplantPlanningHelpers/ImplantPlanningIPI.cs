// Stand-in for the host program's ImplantPlanningHelpers.ImplantPlanningIPI; it declares what DentalHelperLib uses of it.
namespace ImplantPlanningHelpers
{
    public class ImplantPlanningIPI
    {
    }
}
