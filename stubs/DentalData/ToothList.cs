// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothList
    {
    }
}
