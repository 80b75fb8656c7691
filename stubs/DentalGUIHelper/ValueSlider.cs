// Stand-in for the host program's DentalGUIHelper.ValueSlider; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ValueSlider
    {
    }
}
