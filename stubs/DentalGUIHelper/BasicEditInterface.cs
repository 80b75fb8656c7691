// Stand-in for the host program's DentalGUIHelper.BasicEditInterface; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class BasicEditInterface
    {
    }
}
