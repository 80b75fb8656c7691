// Stand-in for the host program's DentalBaseDotNet.ViewerMouseEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ViewerMouseEventArgs
    {
    }
}
