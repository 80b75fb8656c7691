// Stand-in for the host program's DentalGUIHelper.ColorPickerValueChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public delegate void ColorPickerValueChangedEventHandler(object sender, System.Drawing.Color newColor);
}
