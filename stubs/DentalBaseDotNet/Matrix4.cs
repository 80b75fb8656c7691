// Stand-in for the host program's DentalBaseDotNet.Matrix4; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Matrix4
    {
    }
}
