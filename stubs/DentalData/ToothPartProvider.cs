// Stand-in for the host program's DentalData.ToothPartProvider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPartProvider
    {
    }
}
