// Stand-in for the host program's DentalBaseDotNet.DicomSeries; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// ImageCount is a separate setting, not derived from Images.
    /// </summary>
    public class DicomSeries
    {
        public System.Collections.Generic.List<DentalData.DicomImage> Images { get; set; } = new System.Collections.Generic.List<DentalData.DicomImage>();
        public string UID { get; set; }
        public DicomStudy Study { get; set; }
        public DentalConfig.MathUtils.DicomWindow FullRangeWindow { get; set; }

        public string Modality { get; set; }

        public string Description { get; set; }

        public string ImageType { get; set; }

        public int ImageCount { get; set; }

        public System.DateTime? DateTime { get; set; }
    }
}
