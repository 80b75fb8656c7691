// Stand-in for the host program's DentalConfig.IconProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IconProvider
    {
    }
}
