// Stand-in for the host program's DentalConfig.SolverenMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SolverenMessageBox
    {
        // No message box here: plain stand-in, nothing is shown and nothing is chosen. The one-text
        // overload comes first, so callers that run without WPF never read the signature below.
        public static void Show(string text) { }
        public static System.Windows.MessageBoxResult Show(string text, string title, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage image) { return System.Windows.MessageBoxResult.None; }

        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption)
        {
            return System.Windows.MessageBoxResult.None;
        }
        public static System.Windows.MessageBoxResult Show(string text, string title, System.Windows.MessageBoxButton buttons) { return System.Windows.MessageBoxResult.None; }
    }
}
