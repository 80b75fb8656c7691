// Stand-in for the host program's DentalData.ImplantLibraryFilter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantLibraryFilter
    {
    }
}
