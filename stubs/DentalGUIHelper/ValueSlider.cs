// Stand-in for the host program's DentalGUIHelper.ValueSlider; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ValueSlider : System.Windows.Controls.UserControl
    {
        public double? Value { get; set; }

        public double? DefaultValue { get; set; }

        public event System.Windows.RoutedPropertyChangedEventHandler<double?> ValueChanged;
    }
}
