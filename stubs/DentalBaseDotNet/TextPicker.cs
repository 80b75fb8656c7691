// Stand-in for the host program's DentalBaseDotNet.TextPicker; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class TextPicker
    {
    }
}
