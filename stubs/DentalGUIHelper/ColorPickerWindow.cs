// Stand-in for the host program's DentalGUIHelper.ColorPickerWindow; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ColorPickerWindow
    {
    }
}
