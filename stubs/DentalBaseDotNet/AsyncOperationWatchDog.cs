// Stand-in for the host program's DentalBaseDotNet.AsyncOperationWatchDog; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {
        public int MainStepCount { get; set; }
        public int ProgressMainStep { get; set; }
        public bool CancellationPending { get; set; }
    }
}
