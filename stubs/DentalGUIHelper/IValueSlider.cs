// Stand-in for the host program's DentalGUIHelper.IValueSlider; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public interface IValueSlider
    {
    }
}
