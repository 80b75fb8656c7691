// Stand-in for the host program's DentalData.RangeSlider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RangeSlider
    {
    }
}
