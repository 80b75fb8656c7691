// Stand-in for the host program's DentalBaseDotNet.AsyncOperationWatchDog; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {
        public int MainStepCount { get; set; }
        public int ProgressMainStep { get; set; }
        public string MainStepLabel { get; set; }
        public int SubStepCount { get; set; }
        public int ProgressSubStep { get; set; }
        public string SubStepLabel { get; set; }
        public event System.EventHandler OnStepChanged;
        public void ResetProgress() { ProgressMainStep = 0; ProgressSubStep = 0; }
        private volatile bool cancellationPending;

        /// <summary>True once CancelAsync was called: long operations poll it and stop.</summary>
        public bool CancellationPending => cancellationPending;

        public void CancelAsync()
        {
            cancellationPending = true;
        }
        /// <summary>Shows a label on the watchdog while alive.</summary>
        public class TemporarySetLabel : System.IDisposable
        {
            public TemporarySetLabel(AsyncOperationWatchDog watchDog, string label) { }
            public void Dispose() { }
        }
    }
}
