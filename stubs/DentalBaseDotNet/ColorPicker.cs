// Stand-in for the host program's DentalBaseDotNet.ColorPicker; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ColorPicker
    {
    }
}
