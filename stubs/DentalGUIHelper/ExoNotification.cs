// Stand-in for the host program's DentalGUIHelper.ExoNotification; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ExoNotification
    {
        public static void Show(string message, string title, System.Windows.MessageBoxImage image, bool autoClose = false) { }
        // No notification window here: plain stand-in, nothing is shown.
        public static void Show(string titleKey, string textKey, System.Windows.MessageBoxImage image) { }
        // No notification window here: plain stand-in, nothing is shown.
        public static void ShowOrConsolidate(string text, string title, System.Windows.MessageBoxImage image, string consolidationKey) { }
    }
}
