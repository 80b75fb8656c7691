// Stand-in for the host program's DentalGUIHelper.ValueSlider (a WPF slider with a number box); it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ValueSlider : System.Windows.Controls.UserControl
    {
        public event ValueSliderChangedEventHandler ValueChanged;
        public double? Value { get; set; }
        public double MinSlider { get; set; }
        public double MaxSlider { get; set; }
        public int Decimals { get; set; }
        public double SmallChange { get; set; }
        public double LargeChange { get; set; }
        public string Description { get; set; }
        public System.Windows.TextWrapping DescriptionTextWrapping { get; set; }
        public string Unit { get; set; }
        public void ConfigureSlider(double minValue, double maxValue, double? currentValue)
        {
            MinSlider = minValue;
            MaxSlider = maxValue;
            Value = currentValue;
        }
    }
}
