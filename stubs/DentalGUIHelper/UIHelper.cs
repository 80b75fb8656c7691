// Stand-in for the host program's DentalGUIHelper.UIHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class UIHelper
    {
    }
}
