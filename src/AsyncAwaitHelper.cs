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

        public AsyncAwaitHelper(System.Windows.Threading.Dispatcher dispatcher)
        {
            WatchDog = new AsyncOperationWatchDog();
        }

        public System.Collections.Generic.List<System.Windows.FrameworkElement> DisableTheseControlsWhileRunning { get; set; }

        public bool IsRunning { get; private set; }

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
