// Stand-in for the host program's DentalData.SurgicalGuideConfigurationAfterImplantPlanningInformationImport; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideConfigurationAfterImplantPlanningInformationImport
    {
    }
}
