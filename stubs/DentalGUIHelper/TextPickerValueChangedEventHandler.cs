// Stand-in for the host program's DentalGUIHelper.TextPickerValueChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public delegate void TextPickerValueChangedEventHandler(TextPicker sender);
}
