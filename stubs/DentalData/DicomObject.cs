// Stand-in for the host program's DentalData.DicomObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomObject
    {
    }
}
