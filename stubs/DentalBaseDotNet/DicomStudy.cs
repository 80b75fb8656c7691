// Stand-in for the host program's DentalBaseDotNet.DicomStudy; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomStudy
    {
    }
}
