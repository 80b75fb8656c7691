// Stand-in for the host program's DentalData.SystemIOProvider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SystemIOProvider
    {
    }
}
