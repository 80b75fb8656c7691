// Stand-in for the host program's DentalGUIHelper.ExoNotification; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ExoNotification
    {
        // The host's notification pop-up (UI): nothing is shown here.
        public static void Show(string text, string title, System.Windows.MessageBoxImage image, bool consolidate) { }
        public static void ShowOrConsolidate(string text, string title, System.Windows.MessageBoxImage image, string consolidationKey) { }
    }
}
