// Stand-in for the host program's DentalData.LibraryServices.TissuePunchLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class TissuePunchLibrary
    {
    }
}
