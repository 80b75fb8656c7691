// Stand-in for the host program's DentalData.DicomDataSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomDataSettings
    {
    }
}
