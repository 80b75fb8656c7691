// Stand-in for the host program's DentalConfig.ColorParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ColorParameter
    {
    }
}
