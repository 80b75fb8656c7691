// Stand-in for the overloads of the host program's DentalConfig.ExoMessageBox.Show that take a title,
// buttons or an image and give the WPF MessageBoxResult. They sit in this base class so that the
// one-text ExoMessageBox.Show, which callers without WPF use, is found under Mono without loading WPF.
// No message box here: nothing is shown and no button is chosen (None).
namespace DentalConfig
{
    public class ExoMessageBoxWithButtons
    {
        public static System.Windows.MessageBoxResult Show(string message, string title, System.Windows.MessageBoxButton button = System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage image = System.Windows.MessageBoxImage.None)
        {
            return System.Windows.MessageBoxResult.None;
        }
    }
}
