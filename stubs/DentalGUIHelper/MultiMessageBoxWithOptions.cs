// Stand-in for the host program's DentalGUIHelper.MultiMessageBoxWithOptions; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class MultiMessageBoxWithOptions
    {
    }
}
