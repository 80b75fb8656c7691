// Stand-in for the host program's DentalConfig.ImplantPlanningOutputDataManager; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImplantPlanningOutputDataManager
    {
    }
}
