// Stand-in for the host program's DentalData.InterdentalDistance; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class InterdentalDistance
    {
    }
}
