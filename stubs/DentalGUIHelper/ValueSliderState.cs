// Stand-in for the host program's DentalGUIHelper.ValueSliderState; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ValueSliderState
    {
    }
}
