// Stand-in for the host program's DentalData.ImplantLibraryReferenceCoordinateSystem; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantLibraryReferenceCoordinateSystem
    {
    }
}
