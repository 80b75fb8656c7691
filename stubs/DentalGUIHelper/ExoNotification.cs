// Stand-in for the host program's DentalGUIHelper.ExoNotification; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ExoNotification
    {
    }
}
