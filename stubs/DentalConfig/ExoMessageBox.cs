// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox
    {
        // Handler that answers the message box instead of showing it.
        public static System.Func<object, string, string, System.Windows.MessageBoxButton, System.Windows.MessageBoxImage, System.Windows.MessageBoxResult, System.Windows.MessageBoxOptions, System.Windows.MessageBoxResult> CustomShowHandlerForUnitTests { get; set; }
    }
}
