// Stand-in for the host program's DentalData.ImplantTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantTypeCollection : System.Collections.Generic.List<ImplantType>
    {
    }
}
