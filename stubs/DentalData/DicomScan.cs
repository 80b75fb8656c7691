// Stand-in for the host program's DentalData.DicomScan; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomScan
    {
        public bool IsPopulated { get; set; }
    }
}
