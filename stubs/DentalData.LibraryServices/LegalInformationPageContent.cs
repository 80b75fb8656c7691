// Stand-in for the host program's DentalData.LibraryServices.LegalInformationPageContent; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class LegalInformationPageContent
    {
    }
}
