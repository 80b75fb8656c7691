// Stand-in for the host program's DentalGUIHelper.VectorPicker (a WPF editor for a 3- or 4-vector); it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class VectorPicker : System.Windows.Controls.UserControl
    {
        public event VectorPickerValueChangedEventHandler VectorPickerValueChanged;
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double W { get; set; }
        public DentalConfig.Vec3Parameter Vec3 { get; set; }
        public DentalConfig.Vec4Parameter Vec4 { get; set; }
        public string Description { get; set; }
        public void UpdateRangeCheckboxFromData() { }
        public VectorPicker() { }
        public VectorPicker(int dimension) { Dimension = dimension; }
        public int Dimension { get; }
    }
}
