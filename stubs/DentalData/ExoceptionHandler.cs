// Stand-in for the host program's DentalData.ExoceptionHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExoceptionHandler
    {
    }
}
