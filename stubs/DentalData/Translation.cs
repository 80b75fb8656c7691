// Stand-in for the host program's DentalData.Translation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Translation
    {
    }
}
