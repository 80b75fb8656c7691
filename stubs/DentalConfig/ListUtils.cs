// Stand-in for the host program's DentalConfig.ListUtils; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ListUtils
    {
    }
}
