// Stand-in for the host program's DentalData.SurgicalGuide.LoadedToothPartsAfterImplantPlanningInformationImport; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class LoadedToothPartsAfterImplantPlanningInformationImport
    {
    }
}
