// Stand-in for the host program's DentalData.MultiMessageBoxMoveable; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class MultiMessageBoxMoveable
    {
        public static int Show(string caption, string message, List<MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
        public static int Show(string caption, string message, System.Windows.Window owner, List<MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
    }
}
