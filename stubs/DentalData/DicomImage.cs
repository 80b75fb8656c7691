// Stand-in for the host program's DentalData.DicomImage; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomImage
    {
        public double[] Spacing { get; set; }
        public string UID { get; set; }
        public string ImageFileName { get; set; }
    }
}
