// Stand-in for the host program's DentalBaseDotNet.DicomInfo; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomInfo
    {
    }
}
