// Stand-in for the host program's registration object of a DICOM registration (the part the scan was registered onto).
namespace DentalData.ImplantPlanning
{
    public class DicomRegistrationObject
    {
        public DentalBaseDotNet.ViewerObject RegistrationObjectInPrimaryView { get; set; }
    }
}
