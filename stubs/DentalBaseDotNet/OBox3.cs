// Stand-in for the host program's DentalBaseDotNet.OBox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct OBox3
    {
    }
}
