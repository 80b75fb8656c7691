// Stand-in for the host program's DentalGUIHelper.IControlHostDialog; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public interface IControlHostDialog
    {
    }
}
