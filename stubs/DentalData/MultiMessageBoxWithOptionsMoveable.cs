// Stand-in for the host program's DentalData.MultiMessageBoxWithOptionsMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxWithOptionsMoveable
    {
        // No message box here: plain stand-in, nothing is shown and no option is chosen (-1).
        public static MultiMessageBoxWithOptionsResult<T> Show<T>(string text, MultiMessageBoxOptionsSettings<T> settings, System.Windows.MessageBoxImage image, params string[] options) { return new MultiMessageBoxWithOptionsResult<T>(); }
    }
}
