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

        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public AsyncAwaitHelper()
        {
        }

        public AsyncAwaitHelper(System.Windows.Threading.Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public AsyncOperationWatchDog WatchDog { get; private set; }

        public System.Collections.Generic.List<System.Windows.FrameworkElement> DisableTheseControlsWhileRunning { get; set; }

        public IDisposable CreateTemporarySetRunning()
        {
            IsRunning = true;
            return new DentalConfig.DisposableAction(() => { IsRunning = false; }, "AsyncAwaitHelper.CreateTemporarySetRunning");
        }

        public bool ChangeHourGlassText(string text)
        {
            return true;
        }

        public void ShowHourGlass(System.Windows.Window owner, bool showCancelButton, string text, bool modal)
        {
        }

        public void HideHourGlass()
        {
        }

        public bool AsyncEnabled { get; set; } = true;

        public IBusyControl BusyControl { get; set; }

        public IAsyncAwaitHelperControl HelperControl { get; set; }

        public bool IsRunning { get; private set; }

        public bool IsRunningGUIState { get; private set; }

        public bool Rejected { get; private set; }

        public event EventHandler<AsyncToggledEventArgs> OnIsRunningChanged;

        public event EventHandler<WatchDogResetEventArgs> OnWatchDogReset;

        public void ToggleAllOtherControls(System.Windows.Controls.UserControl control, System.Windows.Controls.UserControl exceptThisControl, bool enable = false)
        {
        }

        public void cancelWait(bool reject, bool setPrinter_DoNotUse = false, bool logAsyncWarnings = true)
        {
            Rejected = reject;
        }

        public Task cancelWaitAsync(bool reject, bool setPrinter_DoNotUse = false, bool logAsyncWarnings = true)
        {
            cancelWait(reject, setPrinter_DoNotUse, logAsyncWarnings);
            return Task.CompletedTask;
        }

        public Task DelayUntilCompletion(int pollIntervalMilliseconds)
        {
            return Task.CompletedTask;
        }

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
