// Stand-in for the host program's DentalConfig.ImageHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImageHelper
    {
    }
}
