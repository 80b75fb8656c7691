// Stand-in for the host program's registration information of the implant planning data (ImplantPlanningData.RegistrationInformation); it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class DicomRegistrationInformation
    {
        public bool? AllowBoneSupportedGuideWithoutPerformedAndPreciseRegistration { get; set; }
        public DentalData.ToothPart DicomRegistrationMesh { get; set; }
        public DicomRegistrationObject SelectedRegistrationObject { get; set; }
        public DentalData.DicomScan DicomScan { get; set; }
    }
}
