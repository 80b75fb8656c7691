// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox
    {
        public static void Show(string messageBoxText)
        {
        }
    }
}
