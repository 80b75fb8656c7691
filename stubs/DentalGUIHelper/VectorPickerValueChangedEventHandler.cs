// Stand-in for the host program's DentalGUIHelper.VectorPickerValueChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public delegate void VectorPickerValueChangedEventHandler(VectorPicker sender);
}
