using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// Runs work off the UI thread while the UI stays responsive; implements the IAsyncAwaitHelper role.
    /// It counts what runs, owns the watchdog that cancels it and the render copies shown meanwhile.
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

        /// <summary>
        /// Counts as running from creation until Dispose, also when no task is started.
        /// </summary>
        public sealed class TemporarySetRunning : IDisposable
        {
            private AsyncAwaitHelper _helper;

            public TemporarySetRunning(AsyncAwaitHelper helper)
            {
                _helper = helper;
                _helper.ChangeRunning(+1);
            }

            public void Dispose()
            {
                var helper = Interlocked.Exchange(ref _helper, null);
                helper?.ChangeRunning(-1);
            }
        }

        private readonly Dispatcher _dispatcher;
        private readonly List<Task> _runningTasks = new List<Task>();
        private int _runningCount;
        // The hourglass window and its text, created by the hourglass methods; typed object so
        // that only those methods name WPF types.
        private object _hourGlassWindow;
        private object _hourGlassText;

        public AsyncAwaitHelper()
        {
            WatchDog = new AsyncOperationWatchDog();
        }

        public AsyncAwaitHelper(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            WatchDog = new AsyncOperationWatchDog();
        }

        public AsyncOperationWatchDog WatchDog { get; private set; }

        /// <summary>
        /// False makes the callers run their work directly instead of awaiting it.
        /// </summary>
        public bool AsyncEnabled { get; set; } = true;

        /// <summary>
        /// Controls disabled by ToggleAllOtherControls while a run replaces the processor's control.
        /// </summary>
        public List<FrameworkElement> DisableTheseControlsWhileRunning { get; set; }

        public IAsyncAwaitHelperControl HelperControl { get; set; }

        public IBusyControl BusyControl { get; set; }

        public bool IsRunning => Volatile.Read(ref _runningCount) > 0;

        /// <summary>
        /// The running state as last announced through OnIsRunningChanged.
        /// </summary>
        public bool IsRunningGUIState { get; private set; }

        /// <summary>
        /// True once a cancel was made as a reject.
        /// </summary>
        public bool Rejected { get; private set; }

        public bool CancellationPending => WatchDog != null && WatchDog.CancellationPending;

        public event EventHandler<AsyncToggledEventArgs> OnIsRunningChanged;

        public event EventHandler<WatchDogResetEventArgs> OnWatchDogReset;

        private void ChangeRunning(int delta)
        {
            var count = Interlocked.Add(ref _runningCount, delta);
            bool running = count > 0;
            if (running != IsRunningGUIState)
            {
                IsRunningGUIState = running;
                OnIsRunningChanged?.Invoke(this, new AsyncToggledEventArgs { IsRunning = running });
            }
        }

        public TemporarySetRunning CreateTemporarySetRunning()
        {
            return new TemporarySetRunning(this);
        }

        private async Task<T> Track<T>(Task<T> task)
        {
            lock (_runningTasks)
                _runningTasks.Add(task);
            using (CreateTemporarySetRunning())
            {
                try
                {
                    return await task;
                }
                finally
                {
                    lock (_runningTasks)
                        _runningTasks.Remove(task);
                }
            }
        }

        public Task<T> callFuncAsync<T>(Func<T> value)
        {
            if (!AsyncEnabled)
                return Task.FromResult(value());
            return Track(Task.Run(value));
        }

        public Task callFuncAsync(Action func)
        {
            return callFuncAsync(() =>
            {
                func();
                return true;
            });
        }

        public async Task<Task[]> callFuncAsyncMultiple(IEnumerable<Action> funcs)
        {
            await Task.CompletedTask;
            return funcs.Select(callFuncAsync).ToArray();
        }

        public async Task AwaitForRunningTasks()
        {
            Task[] tasks;
            lock (_runningTasks)
                tasks = _runningTasks.ToArray();
            if (tasks.Length > 0)
                await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Waits in steps of the given milliseconds until nothing runs any more.
        /// </summary>
        public async Task DelayUntilCompletion(int milliseconds)
        {
            while (IsRunning)
                await Task.Delay(milliseconds);
        }

        /// <summary>
        /// Cancels the watchdog, waits for the running tasks and hands on a fresh watchdog.
        /// </summary>
        public void cancelWait(bool rejected, bool setPrinter_DoNotUse = false, bool logAsyncWarnings = true)
        {
            CancelWatchDog(rejected);
            Task[] tasks;
            lock (_runningTasks)
                tasks = _runningTasks.ToArray();
            try
            {
                Task.WaitAll(tasks);
            }
            catch (AggregateException ex)
            {
                if (logAsyncWarnings)
                    System.Diagnostics.Trace.WriteLine("AsyncAwaitHelper.cancelWait: " + ex.InnerException?.Message);
            }
            ResetWatchDog();
        }

        public async Task cancelWaitAsync(bool rejected, bool setPrinter_DoNotUse = false, bool logAsyncWarnings = true)
        {
            CancelWatchDog(rejected);
            try
            {
                await AwaitForRunningTasks();
            }
            catch (Exception ex)
            {
                if (logAsyncWarnings)
                    System.Diagnostics.Trace.WriteLine("AsyncAwaitHelper.cancelWaitAsync: " + ex.Message);
            }
            ResetWatchDog();
        }

        private void CancelWatchDog(bool rejected)
        {
            if (rejected)
                Rejected = true;
            WatchDog?.CancelAsync();
        }

        private void ResetWatchDog()
        {
            var old = WatchDog;
            WatchDog = new AsyncOperationWatchDog();
            OnWatchDogReset?.Invoke(this, new WatchDogResetEventArgs { OldWatchDog = old, NewWatchDog = WatchDog });
        }

        /// <summary>
        /// Disables (or with enable re-enables) DisableTheseControlsWhileRunning, leaving out the
        /// processor's control and the busy control that replaces it.
        /// </summary>
        public void ToggleAllOtherControls(FrameworkElement control, FrameworkElement busyControl, bool enable = false)
        {
            if (DisableTheseControlsWhileRunning == null)
                return;
            foreach (var element in DisableTheseControlsWhileRunning)
            {
                if (element != null && element != control && element != busyControl)
                    element.IsEnabled = enable;
            }
        }

        /// <summary>
        /// Shows a small window with the text over the owner until HideHourGlass.
        /// </summary>
        public void ShowHourGlass(Window owner, bool topmost, string text, bool disableOwner)
        {
            HideHourGlass();
            var textBlock = new TextBlock { Text = text, Margin = new Thickness(20) };
            var window = new Window
            {
                Owner = owner,
                Content = textBlock,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Topmost = topmost,
                ShowInTaskbar = false,
            };
            if (disableOwner && owner != null)
                owner.IsEnabled = false;
            _hourGlassText = textBlock;
            _hourGlassWindow = window;
            window.Show();
        }

        /// <summary>
        /// Returns false when no hourglass is shown.
        /// </summary>
        public bool ChangeHourGlassText(string text)
        {
            if (!(_hourGlassText is TextBlock textBlock))
                return false;
            textBlock.Text = text;
            return true;
        }

        public void HideHourGlass()
        {
            var window = _hourGlassWindow as Window;
            _hourGlassWindow = null;
            _hourGlassText = null;
            if (window == null)
                return;
            if (window.Owner != null)
                window.Owner.IsEnabled = true;
            window.Close();
        }

        /// <summary>
        /// Releases the render copies of the processor run (AsyncAwaitHelper+ProcessorScreens.cs).
        /// </summary>
        partial void DisposeRenderCopies();

        public void Dispose()
        {
            if (_hourGlassWindow != null)
                HideHourGlass();
            DisposeRenderCopies();
        }
    }
}
