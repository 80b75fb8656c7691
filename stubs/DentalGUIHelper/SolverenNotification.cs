// Stand-in for the host program's DentalGUIHelper.SolverenNotification; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class SolverenNotification
    {
        public static void Show(string message, string title, System.Windows.MessageBoxImage image)
        {
        }
        public static void Show(string text) { }
    }
}
