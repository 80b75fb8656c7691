// Stand-in for the host program's DentalData.RangeSlider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RangeSlider : System.Windows.Controls.UserControl
    {
        public event RangeSliderChangedEventHandler RangeChanged;
        public string Description { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double LowerValue { get; set; }
        public double UpperValue { get; set; }
        public void ConfigureSlider(double minValue, double maxValue, double lowerValue, double upperValue) { Minimum = minValue; Maximum = maxValue; LowerValue = lowerValue; UpperValue = upperValue; }
        /// <summary>
        /// Empty in this stub, and RangeChanged is never raised here.
        /// </summary>
        public void Update() { }
    }
}
