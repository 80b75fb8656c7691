// Stand-in for the host program's DentalBaseDotNet.DicomPatient; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DicomPatient
    {
    }
}
