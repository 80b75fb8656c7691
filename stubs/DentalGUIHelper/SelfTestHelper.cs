// Stand-in for the host program's DentalGUIHelper.SelfTestHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class SelfTestHelper
    {
        public static long GetPhysicalMemoryInMBUsedByCurrentProcess()
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                return process.WorkingSet64 / (1024 * 1024);
            }
        }
    }
}
