// Stand-in for the host program's DentalData.LibraryServices.DrillLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class DrillLibrary
    {
    }
}
