// Stand-in for the host program's DentalConfig.MultiMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class MultiMessageBox
    {
        public class AdditionalOptions { }
        // Handlers that answer the dialogs instead of showing them (title, description, owner, selection) -> chosen index.
        public static System.Func<string, string, object, object, int> CustomShowHandlerForUnitTests { get; set; }
        public static System.Func<string, string, object, object, object, int> CustomShowHandlerWithItemDataForUnitTests { get; set; }
    }
}
