// Stand-in for the host program's DentalData.ImplantPlanningInformationImportManagerGUI; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantPlanningInformationImportManagerGUI
    {
    }
}
