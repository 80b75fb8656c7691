// Stand-in for the host program's DentalData.MultiMessageBoxMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxMoveable
    {
        // Handler that answers the dialog instead of showing it (title, description, owner, selections, icon) -> chosen index.
        public static System.Func<string, string, object, object, object, int> CustomShowHandlerForUnitTests { get; set; }
    }
}
