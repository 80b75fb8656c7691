// Stand-in for the host program's DentalData.SurgicalGuide.LoadedToothPartsAfterImplantPlanningInformationImport; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class LoadedToothPartsAfterImplantPlanningInformationImport
    {
        public string JawScanFileName { get; set; }
        public string JawScanFileNameMovingJaw { get; set; }
        public string JawScanSHA256FileHash { get; set; }
        public string JawScanSHA256FileHashMovingJaw { get; set; }
        public string RegistrationObjectChecksum { get; set; }
        public string RegistrationObjectChecksumMovingJaw { get; set; }
        public string RegistrationObjectFileName { get; set; }
        public string RegistrationObjectFileNameMovingJaw { get; set; }
        public string RegistrationObjectSHA256FileHash { get; set; }
        public string RegistrationObjectSHA256FileHashMovingJaw { get; set; }
    }
}
