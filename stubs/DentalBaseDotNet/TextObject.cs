// Stand-in for the host program's DentalBaseDotNet.TextObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class TextObject
    {
    }
}
