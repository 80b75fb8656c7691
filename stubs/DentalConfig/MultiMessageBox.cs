// Stand-in for the host program's DentalConfig.MultiMessageBox; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalConfig
{
    public class MultiMessageBox
    {
        public class AdditionalOptions
        {
            public string DetailsContent { get; set; }
            public string DetailsTextHeader { get; set; }
            public bool DoItForAllCheckBox { get; set; }
            public string DoItForAllCheckBoxDisplayStringOrNulForDefault { get; set; }
            public string DoItForAllCheckBoxDisplayStringOrNulForDefaultToolTip { get; set; }
            public bool? DoItForAllCheckBoxResult { get; set; }
        }
        public static int Show(string messageKey, string[] optionKeys) { return -1; }
        // No message box here: plain stand-in, nothing is shown and no option is chosen (-1).
        public static int Show(string title, string text, System.Windows.Window owner, System.Collections.Generic.List<DentalData.MultiMessageBoxItemData> items, object unused, System.Windows.MessageBoxImage image, AdditionalOptions options) { return -1; }
        // Handlers that answer the dialogs instead of showing them (title, description, owner, selection) -> chosen index.
        public static System.Func<string, string, object, object, int> CustomShowHandlerForUnitTests { get; set; }
        public static System.Func<string, string, object, object, object, int> CustomShowHandlerWithItemDataForUnitTests { get; set; }
        public static int Show(string caption, string message, System.Windows.Window owner, List<DentalData.MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
        public static int Show(string caption, string message, System.Collections.Generic.List<DentalData.MultiMessageBoxItemData> items, System.Windows.MessageBoxImage image) { return -1; }
    }
}
