// Stand-in for the host program's DentalData.PointSearch; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PointSearch
    {
    }
}
