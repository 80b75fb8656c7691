// Stand-in for the host program's DentalData.ViewerObjectChangeNumbers; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ViewerObjectChangeNumbers
    {
    }
}
