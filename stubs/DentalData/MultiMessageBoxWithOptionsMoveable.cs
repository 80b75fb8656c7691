// Stand-in for the host program's DentalData.MultiMessageBoxWithOptionsMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxWithOptionsMoveable
    {
        // Handler that answers the dialog instead of showing it (description, owner, options, selections, start location) -> chosen index.
        public static System.Func<string, object, object, object, object, int> CustomShowHandlerForUnitTests { get; set; }
        // No message box here: plain stand-in, nothing is shown and no option is chosen (-1).
        public static MultiMessageBoxWithOptionsResult<T> Show<T>(string text, MultiMessageBoxOptionsSettings<T> settings, System.Windows.MessageBoxImage image, params string[] options) { return new MultiMessageBoxWithOptionsResult<T>(); }
    }
}
