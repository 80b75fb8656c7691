// Stand-in for the host program's DentalBaseDotNet.ThreadPowerAcquiration; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ThreadPowerAcquiration
    {
        public static void RunThisFunctionAvoidWindowsHangDetection(System.Action action, object arg1, object arg2)
        {
            action();
        }
    }
}
