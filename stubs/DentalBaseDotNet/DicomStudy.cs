// Stand-in for the host program's DentalBaseDotNet.DicomStudy; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomStudy
    {
        public DicomPatient Patient { get; set; }
        public System.Collections.Generic.List<DicomSeries> Series { get; set; } = new System.Collections.Generic.List<DicomSeries>();

        public string Description { get; set; }

        public string AccessionNumber { get; set; }

        public System.DateTime? DateTime { get; set; }
    }
}
