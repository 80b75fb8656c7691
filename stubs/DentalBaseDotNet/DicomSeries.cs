// Stand-in for the host program's DentalBaseDotNet.DicomSeries; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomSeries
    {
        public System.Collections.Generic.List<DentalData.DicomImage> Images { get; set; } = new System.Collections.Generic.List<DentalData.DicomImage>();
        public string UID { get; set; }
        public DicomStudy Study { get; set; }
        public DentalConfig.MathUtils.DicomWindow FullRangeWindow { get; set; }
    }
}
