// Stand-in for the host program's DentalGUIHelper.MultiMessageBoxWithOptions; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class MultiMessageBoxWithOptions
    {
        // Handler that answers the dialog instead of showing it (description, owner, options, selections, boolean selection) -> chosen index.
        public static System.Func<string, object, object, object, object, int> CustomShowHandlerForUnitTests { get; set; }
    }
}
