// Stand-in for the host program's DentalBaseDotNet.Vec4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Vec4
    {
    }
}
