// Stand-in for the host program's DentalConfig.SolverenMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SolverenMessageBox
    {
        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon)
        {
            return System.Windows.MessageBoxResult.None;
        }

        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption)
        {
            return System.Windows.MessageBoxResult.None;
        }
    }
}
