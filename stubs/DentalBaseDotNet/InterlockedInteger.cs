// Stand-in for the host program's DentalBaseDotNet.InterlockedInteger; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class InterlockedInteger
    {
    }
}
