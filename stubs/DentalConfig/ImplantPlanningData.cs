// Stand-in for the host program's DentalConfig.ImplantPlanningData; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImplantPlanningData
    {
    }
}
