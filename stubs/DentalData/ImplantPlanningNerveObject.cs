// Stand-in for the host program's DentalData.ImplantPlanningNerveObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantPlanningNerveObject
    {
    }
}
