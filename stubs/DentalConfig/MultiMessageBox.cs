// Stand-in for the host program's DentalConfig.MultiMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class MultiMessageBox
    {
        public class AdditionalOptions { }
        public static int Show(string messageKey, string[] optionKeys) { return -1; }
    }
}
