// Stand-in for the host program's DentalBaseDotNet.SphereObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class SphereObject
    {
    }
}
