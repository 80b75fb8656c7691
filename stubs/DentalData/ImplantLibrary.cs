// Stand-in for the host program's DentalData.ImplantLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantLibrary
    {
    }
}
