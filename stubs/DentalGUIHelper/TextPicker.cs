// Stand-in for the host program's DentalGUIHelper.TextPicker (a WPF text field with a caption); it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class TextPicker : System.Windows.Controls.UserControl
    {
        public event TextPickerValueChangedEventHandler TextPickerValueChanged;
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
