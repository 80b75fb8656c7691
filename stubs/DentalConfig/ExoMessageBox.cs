// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    /// <summary>
    /// The message-box calls that take or hand back WPF types. They sit in this base class so that
    /// Mono, which reads every same-named method of a class when it binds a call, never meets a WPF
    /// type when a caller without WPF calls the one-text Show of ExoMessageBox.
    /// </summary>
    public class ExoMessageBoxWithResult
    {

        public static System.Windows.MessageBoxResult Show(string message, string title = null, System.Windows.MessageBoxButton button = System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage image = System.Windows.MessageBoxImage.None) { return System.Windows.MessageBoxResult.None; }
        // No message box here: nothing is shown. The one-text calls never read a result, so none is given
        // (and no WPF type is on the path of callers that run without WPF: Mono finds this overload
        // first, before it would read the signature below).
        public static void Show(string messageBoxText)
        {
        }
        // Handler that answers the message box instead of showing it (owner, text, caption, button, icon, default, options) -> result;
        // typed without WPF types so that the class loads without WPF.
        public static System.Func<object, string, string, object, object, object, object, object> CustomShowHandlerForUnitTests { get; set; }
    }

    public class ExoMessageBox : ExoMessageBoxWithResult
    {
        public static void Show(string messageBoxText)
        {
        }
        // No message box here: nothing is shown. The one-text calls never read a result, so none is given
        // (and no WPF type is on the path of callers that run without WPF).
    }
}
