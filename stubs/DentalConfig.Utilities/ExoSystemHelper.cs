// Stand-in for the host program's DentalConfig.Utilities.ExoSystemHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utilities
{
    public class ExoSystemHelper
    {
    }
}
