// Stand-in for the host program's DentalBaseDotNet.ThreadPowerAcquiration; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ThreadPowerAcquiration
    {
        public static int NumberOfFreeThreads => System.Environment.ProcessorCount;
        public static bool IsCurrentlyRunningInNonThreadMessageQueueBlockingArea { get; set; }
        /// <summary>Runs the delegate on each object on up to the given number of threads.</summary>
        public static void RunThreadBlock(System.Threading.ParameterizedThreadStart run, System.Collections.Generic.List<object> objects, int maxThreads, bool avoidWindowsHangDetection, System.EventHandler messageLoop)
        {
            System.Threading.Tasks.Parallel.ForEach(objects, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(1, maxThreads) }, o => run(o));
        }
        public static object RunThisFunctionAvoidWindowsHangDetection(System.Delegate func, object[] args, System.EventHandler messageLoop)
        {
            return args == null ? func.DynamicInvoke() : func.DynamicInvoke(args);
        }
    }
}
