// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox
    {
        public static System.Windows.MessageBoxResult Show(string messageBoxText)
        {
            return System.Windows.MessageBoxResult.None;
        }
    }
}
