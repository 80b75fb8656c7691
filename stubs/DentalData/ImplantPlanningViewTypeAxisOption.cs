// Stand-in for the host program's DentalData.ImplantPlanningViewTypeAxisOption; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ImplantPlanningViewTypeAxisOption
    {
        DirectionUp,
        Normal
    }
}
