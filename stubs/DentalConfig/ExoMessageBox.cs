// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox
    {
        // A message box: nothing is shown here and no answer is given (None).
        public static System.Windows.MessageBoxResult Show(string text) { return System.Windows.MessageBoxResult.None; }
        public static System.Windows.MessageBoxResult Show(string text, string caption, System.Windows.MessageBoxButton buttons) { return System.Windows.MessageBoxResult.None; }
    }
}
