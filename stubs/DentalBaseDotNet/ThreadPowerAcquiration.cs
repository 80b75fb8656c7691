// Stand-in for the host program's DentalBaseDotNet.ThreadPowerAcquiration; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ThreadPowerAcquiration
    {
    }
}
