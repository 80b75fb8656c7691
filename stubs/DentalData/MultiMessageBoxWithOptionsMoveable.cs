// Stand-in for the host program's DentalData.MultiMessageBoxWithOptionsMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxWithOptionsMoveable
    {
        // Handler that answers the dialog instead of showing it (description, owner, options, selections, start location) -> chosen index.
        public static System.Func<string, object, object, object, object, int> CustomShowHandlerForUnitTests { get; set; }
    }
}
