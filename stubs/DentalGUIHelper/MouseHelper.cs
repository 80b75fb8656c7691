// Stand-in for the host program's DentalGUIHelper.MouseHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class MouseHelper
    {
    }
}
