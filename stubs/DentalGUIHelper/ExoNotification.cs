// Stand-in for the host program's DentalGUIHelper.ExoNotification; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ExoNotification
    {
        // No notification window here: plain stand-in, nothing is shown.
        public static void Show(string text, string title, System.Windows.MessageBoxImage image, bool translate) { }
    }
}
