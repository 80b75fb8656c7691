// Stand-in for the host program's DentalData.ImplantPlanningReferenceDirectionObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantPlanningReferenceDirectionObject
    {
    }
}
