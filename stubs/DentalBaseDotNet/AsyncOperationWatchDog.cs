// Stand-in for the host program's DentalBaseDotNet.AsyncOperationWatchDog; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {
        private volatile bool cancellationPending;

        /// <summary>True once CancelAsync was called: long operations poll it and stop.</summary>
        public bool CancellationPending => cancellationPending;

        public void CancelAsync()
        {
            cancellationPending = true;
        }
    }
}
