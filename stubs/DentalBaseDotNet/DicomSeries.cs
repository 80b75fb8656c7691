// Stand-in for the host program's DentalBaseDotNet.DicomSeries; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomSeries
    {
        public System.Collections.Generic.List<DentalData.DicomImage> Images { get; set; } = new System.Collections.Generic.List<DentalData.DicomImage>();
    }
}
