// Stand-in for the host program's DentalData.MultiMessageBoxMoveable; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalData
{
    public class MultiMessageBoxMoveable
    {
        // Handler that answers the dialog instead of showing it (title, description, owner, selections, icon) -> chosen index.
        public static System.Func<string, string, object, object, object, int> CustomShowHandlerForUnitTests { get; set; }
        public static int Show(string caption, string message, List<MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
        public static int Show(string caption, string message, System.Windows.Window owner, List<MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
    }
}
