// Stand-in for the host program's DentalData.LoadDentalProjectRelatedXmlFileNotEncryptedException; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class LoadDentalProjectRelatedXmlFileNotEncryptedException : System.Exception
    {
    }
}
