// Stand-in for the host program's DentalGUIHelper.ColorPickerWindow; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ColorPickerWindow : System.Windows.Window
    {
        public System.Windows.Media.Color Color { get; set; }

        public bool IsColorGridVisible { get; set; }

        public System.Windows.Point? StartupLocationOrNullForDefault { get; set; }

        public System.Windows.MessageBoxResult Result { get; set; }
    }
}
