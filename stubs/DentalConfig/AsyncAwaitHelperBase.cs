// Stand-in for the host program's DentalConfig.AsyncAwaitHelperBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class AsyncAwaitHelperBase
    {
        public static int TotalAsyncTasksRunning { get; set; }
        public static event System.EventHandler AsyncTasksFinished;
    }
}
