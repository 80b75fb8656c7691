// Stand-in for the host program's DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ApplicationSettingsProviderImplantPlanning
    {
        public static ApplicationSettingsProviderImplantPlanning Instance { get; set; } = new ApplicationSettingsProviderImplantPlanning();

        public bool HideSignatureFieldOnCoverPageOfSurgicalGuideReport { get; set; }
    }
}
