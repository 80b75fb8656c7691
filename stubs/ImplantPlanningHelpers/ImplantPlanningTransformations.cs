// Stand-in for the host program's ImplantPlanningHelpers.ImplantPlanningTransformations; it declares what DentalHelperLib uses of it.
namespace ImplantPlanningHelpers
{
    public class ImplantPlanningTransformations
    {
    }
}
