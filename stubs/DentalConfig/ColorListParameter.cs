// Stand-in for the host program's DentalConfig.ColorListParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorListParameter
    {
    }
}
