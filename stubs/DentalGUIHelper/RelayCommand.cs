// Stand-in for the host program's DentalGUIHelper.RelayCommand; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class RelayCommand
    {
    }
}
