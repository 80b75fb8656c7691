// Stand-in for the host program's DentalGUIHelper.OnlineHelpButton; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class OnlineHelpButton
    {
    }
}
