// Stand-in for the host program's DentalConfig.StringListUtils; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class StringListUtils
    {
    }
}
