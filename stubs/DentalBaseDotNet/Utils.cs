// Stand-in for the host program's DentalBaseDotNet.Utils; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class Utils
    {
    }
}
