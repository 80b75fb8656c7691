// Stand-in for the host program's DentalGUIHelper.ColorPicker (a WPF colour chooser); it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ColorPicker : System.Windows.Controls.UserControl
    {
        public event ColorPickerValueChangedEventHandler ColorPickerValueChanged;
        public System.Drawing.Color Value { get; set; }
        public string ColorPickerDescription { get; set; }
    }
}
