// Stand-in for the host program's DentalBaseDotNet.ArrowObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ArrowObject
    {
    }
}
