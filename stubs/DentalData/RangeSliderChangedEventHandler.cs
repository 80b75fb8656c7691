// Stand-in for the host program's DentalData.RangeSliderChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void RangeSliderChangedEventHandler(object sender, double lower, double upper);
}
