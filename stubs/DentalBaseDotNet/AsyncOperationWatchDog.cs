// Stand-in for the host program's DentalBaseDotNet.AsyncOperationWatchDog; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {
        public bool CancellationPending { get; private set; }
        public void CancelAsync()
        {
            CancellationPending = true;
        }
        public event System.EventHandler OnStepChanged;
        /// <summary>Shows a label on the watchdog while alive.</summary>
        public class TemporarySetLabel : System.IDisposable
        {
            public TemporarySetLabel(AsyncOperationWatchDog watchDog, string label) { }
            public void Dispose() { }
        }
    }
}
