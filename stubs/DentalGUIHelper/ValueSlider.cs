// Stand-in for the host program's DentalGUIHelper.ValueSlider; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ValueSlider : System.Windows.Controls.UserControl, IValueSlider
    {
        public event ValueSliderChangedEventHandler ValueChanged;
        public double? Value { get; set; }
        public double MinSlider { get; set; }
        public double MaxSlider { get; set; }
        public bool AutoCompleteContextIsMaterialDependent { get; set; }
        public string AutoCompleteContext { get; set; }
        public double? DefaultValue { get; set; }
        public bool AllowMouseWheelWithoutFocus { get; set; }
        public bool? IsActualySliderElementFocused { get; set; }
        public bool? FocusActualSliderElement() { return null; }
        public bool IsSliderVisibleForMouseWheelScrolling { get; set; }
        public void ValueSlider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) { }
        public void DoMouseWheelEvent(int delta, bool allowCTRLSHIFTHotkeysForSpeed = true) { }
        public string Description { get; set; }
        public string Unit { get; set; }
        public int Decimals { get; set; }
        public double AbsoluteMin { get; set; }
        public double AbsoluteMax { get; set; }
        public bool MinMaxChangeableByUser { get; set; }
        public double SmallChange { get; set; }
        public double LargeChange { get; set; }
        public void CommitState(ValueSliderState state) { }
        public void ConfigureSlider(double minValue, double maxValue, double? currentValue, bool raiseEventChanged, double? CustomStepSize = null, int? CustomDecimals = null)
        {
            MinSlider = minValue;
            MaxSlider = maxValue;
            var oldValue = Value;
            Value = currentValue;
            if (CustomStepSize.HasValue) SmallChange = CustomStepSize.Value;
            if (CustomDecimals.HasValue) Decimals = CustomDecimals.Value;
            if (raiseEventChanged) ValueChanged?.Invoke(this, new System.Windows.RoutedPropertyChangedEventArgs<double?>(oldValue, currentValue));
        }
        public System.Windows.TextWrapping DescriptionTextWrapping { get; set; }
        public void ConfigureSlider(double minValue, double maxValue, double? currentValue)
        {
            MinSlider = minValue;
            MaxSlider = maxValue;
            Value = currentValue;
        }
    }
}
