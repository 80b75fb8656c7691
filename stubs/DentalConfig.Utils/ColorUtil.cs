// Stand-in for the host program's DentalConfig.Utils.ColorUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class ColorUtil
    {
    }
}
