// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox
    {
        // No message box here: plain stand-in, nothing is shown.
        public static void Show(string text) { }
    }
}
