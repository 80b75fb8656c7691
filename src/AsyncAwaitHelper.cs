using System;
using System.Threading.Tasks;
using DentalBaseDotNet;

namespace DentalHelperLib
{
    /// <summary>
    /// Runs work off the UI thread while the UI stays responsive; implements the IAsyncAwaitHelper role.
    /// </summary>
    public partial class AsyncAwaitHelper : IAsyncAwaitHelper, IDisposable
    {
        public class AsyncToggledEventArgs : EventArgs
        {
            public bool IsRunning { get; set; }
        }

        public class WatchDogResetEventArgs : EventArgs
        {
            public AsyncOperationWatchDog OldWatchDog { get; set; }

            public AsyncOperationWatchDog NewWatchDog { get; set; }
        }

        public AsyncOperationWatchDog WatchDog { get; private set; }

        public bool CancellationPending => WatchDog != null && WatchDog.CancellationPending;

        public Task<T> callFuncAsync<T>(Func<T> value)
        {
            return Task.Run(value);
        }

        public Task callFuncAsync(Action func)
        {
            return Task.Run(func);
        }

        public void Dispose()
        {
        }
    }
}
