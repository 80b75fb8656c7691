// Stand-in for the host program's DentalBaseDotNet.DicomPatient; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomPatient
    {
        public string PatientName { get; set; }
        public System.Collections.Generic.List<DicomStudy> Studies { get; set; } = new System.Collections.Generic.List<DicomStudy>();

        public string ID { get; set; }

        public System.DateTime? BirthDate { get; set; }

        public string Sex { get; set; }
    }
}
