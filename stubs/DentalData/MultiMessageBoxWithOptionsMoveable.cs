// Stand-in for the host program's DentalData.MultiMessageBoxWithOptionsMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxWithOptionsMoveable
    {
        // Handler that answers the dialog instead of showing it (description, owner, options, selections, start location) -> chosen index.
        public static System.Func<string, object, object, object, object, int> CustomShowHandlerForUnitTests { get; set; }
        // No message box here: plain stand-in, nothing is shown; a test's handler answers, else no option is chosen (-1).
        // Without WPF types and first of the overloads, so that Mono binds a call to it without meeting WPF.
        public static MultiMessageBoxWithOptionsResult<T> Show<T>(string text, MultiMessageBoxOptionsSettings<T> settings, params string[] options) { return new MultiMessageBoxWithOptionsResult<T> { Result = CustomShowHandlerForUnitTests == null ? -1 : CustomShowHandlerForUnitTests(text, null, settings, options, null) }; }
        public static MultiMessageBoxWithOptionsResult<T> Show<T>(string text, MultiMessageBoxOptionsSettings<T> settings, System.Windows.MessageBoxImage image, params string[] options) { return Show(text, settings, options); }
    }
}
