// Stand-in for the host program's DentalGUIHelper.SelfTestHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class SelfTestHelper
    {
    }
}
