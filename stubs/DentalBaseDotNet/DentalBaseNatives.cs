// Stand-in for the host program's DentalBaseDotNet.DentalBaseNatives; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DentalBaseNatives
    {
        public static void RunWithNativeExceptionHandling(System.Threading.ParameterizedThreadStart run, object argument)
        {
            run(argument);
        }
        public static ulong GetCurrentTimeValue() => (ulong)System.Diagnostics.Stopwatch.GetTimestamp();
    }
}
