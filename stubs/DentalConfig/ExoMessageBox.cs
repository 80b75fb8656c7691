// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox : ExoMessageBoxWithButtons
    {
        public static void Show(string messageBoxText)
        {
        }
        // No message box here: nothing is shown. The one-text calls never read a result, so none is given
        // (and no WPF type is on the path of callers that run without WPF).
    }
}
