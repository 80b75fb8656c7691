// Stand-in for the host program's DicomImplant.SingleImplant; it declares what DentalHelperLib uses of it.
namespace DicomImplant
{
    public class SingleImplant
    {
    }
}
