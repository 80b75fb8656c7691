// Stand-in for the host program's DentalConfig.MultiMessageBox; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalConfig
{
    public class MultiMessageBox
    {
        public class AdditionalOptions { }
        public static int Show(string caption, string message, System.Windows.Window owner, List<DentalData.MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
        public static int Show(string messageKey, string[] optionKeys) { return -1; }
    }
}
