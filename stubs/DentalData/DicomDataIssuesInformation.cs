// Stand-in for the host program's DentalData.DicomDataIssuesInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomDataIssuesInformation
    {
    }
}
