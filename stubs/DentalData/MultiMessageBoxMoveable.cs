// Stand-in for the host program's DentalData.MultiMessageBoxMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxMoveable
    {
    }
}
