// Stand-in for the host program's DentalGUIHelper.IValueSlider; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public interface IValueSlider
    {
        double? DefaultValue { get; set; }
        bool IsEnabled { get; set; }
        string AutoCompleteContext { get; set; }
        bool AutoCompleteContextIsMaterialDependent { get; set; }
        void ConfigureSlider(double minValue, double maxValue, double? currentValue, bool raiseEventChanged, double? stepLimit = null, int? CustomDecimals = null);
    }
}
