// Stand-in for the host program's DentalConfig.IconProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IconProvider
    {
        // No icon files here: every icon is missing.
        public System.Windows.Media.ImageSource this[string name] => null;
    }
}
