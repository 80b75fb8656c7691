// Stand-in for the host program's DentalBaseDotNet.ABox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct ABox3
    {
    }
}
