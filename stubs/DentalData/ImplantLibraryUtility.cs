// Stand-in for the host program's DentalData.ImplantLibraryUtility; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantLibraryUtility
    {
    }
}
