/*
 * Shows the progress of an AsyncAwaitHelper operation as a main and a sub progress bar with labels
 * and an optional cancel button. Init attaches the helper, subscribes to its watchdog's
 * step-change and reset events, and creates a 100 ms DispatcherTimer without starting it.
 * ToggleState(false) shows the grid and starts the timer; ToggleState(true) hides the grid, stops
 * the timer and resets progress. Each timer tick and each step-change event runs the same update,
 * which reads step counts and labels from the watchdog on the UI thread. The cancel button
 * forwards to the helper's synchronous or asynchronous cancel path, then raises Canceled.
 */
using DentalBaseDotNet;
using DentalGUIHelper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for AsyncAwaitHelperControl.xaml
    /// </summary>
    public partial class AsyncAwaitHelperControl : UserControl, IAsyncAwaitHelperControlWithCancelButton
    {
   
        /// <summary>
        /// When true, switching the main bar between indeterminate and determinate also collapses
        /// or shows the cancel button. It only shows the button if CanBeCanceled is set.
        /// </summary>
        public static readonly DependencyProperty AutoShowCollapseCancelOnIndeterminateSwitchProperty = DependencyProperty.Register("AutoShowCollapseCancelOnIndeterminateSwitch", typeof(bool), typeof(AsyncAwaitHelperControl), new FrameworkPropertyMetadata(false));
        public bool AutoShowCollapseCancelOnIndeterminateSwitch
        {
            get { return (bool)GetValue(AutoShowCollapseCancelOnIndeterminateSwitchProperty); }
            set { SetValue(AutoShowCollapseCancelOnIndeterminateSwitchProperty, value); }
        }

        /// <summary>
        /// When set, every layout pass copies the control's ActualWidth onto the main grid's width.
        /// </summary>
        private bool _StretchAndCenter = false;


        /// <summary>
        /// Assigned only by Init with a non-null helper; until then the watchdog is null and each
        /// update does nothing.
        /// </summary>
        private AsyncAwaitHelper asyncHelper = null;



        /// <summary>
        /// Defaults to true. While false, the update code never changes IsIndeterminate on either
        /// bar, so it is left to the caller.
        /// </summary>
        public static readonly DependencyProperty AutomaticallySetIsIndeterminateProperty = DependencyProperty.Register("AutomaticallySetIsIndeterminate", typeof(bool), typeof(AsyncAwaitHelperControl), new FrameworkPropertyMetadata(true));
        public bool AutomaticallySetIsIndeterminate
        {
            get { return (bool)GetValue(AutomaticallySetIsIndeterminateProperty); }
            set 
            { 
                SetValue(AutomaticallySetIsIndeterminateProperty, value);
                // Only assignments made through this CLR wrapper force the bar indeterminate;
                // bindings and XAML setters call SetValue directly and skip this.
                if (value)
                {
                    progressBar.IsIndeterminate = true;
                }       
            }
        }



        public static readonly DependencyProperty CanBeCanceledProperty = DependencyProperty.Register("CanBeCanceled", typeof(bool), typeof(AsyncAwaitHelperControl), new FrameworkPropertyMetadata(false));
        public bool CanBeCanceled
        {
            get { return (bool)GetValue(CanBeCanceledProperty); }
            set
            {
                SetValue(CanBeCanceledProperty, value);
            }
        }


        /// <summary>
        /// Defaults to 32.
        /// </summary>
        public static readonly DependencyProperty CancelButtonHeightProperty = DependencyProperty.Register("CancelButtonHeight", typeof(int), typeof(AsyncAwaitHelperControl), new FrameworkPropertyMetadata(32));
        public int CancelButtonHeight
        {
            get { return (int)GetValue(CancelButtonHeightProperty); }
            set { SetValue(CancelButtonHeightProperty, value); }
        }


        public static readonly DependencyProperty Progressbar1BrushProperty = DependencyProperty.Register("Progressbar1Brush", typeof(Brush), typeof(AsyncAwaitHelperControl), new FrameworkPropertyMetadata(Brushes.Black));
        public Brush Progressbar1Brush
        {
            get { return (Brush)GetValue(Progressbar1BrushProperty); }
            set { SetValue(Progressbar1BrushProperty, value); }
        }
        public static readonly DependencyProperty Progressbar2BrushProperty = DependencyProperty.Register("Progressbar2Brush", typeof(Brush), typeof(AsyncAwaitHelperControl), new FrameworkPropertyMetadata(Brushes.Black));
        public Brush Progressbar2Brush
        {
            get { return (Brush)GetValue(Progressbar2BrushProperty); }
            set { SetValue(Progressbar2BrushProperty, value); }
        }

        public ProgressBar ProgressBar => this.progressBar;
        public ProgressBar SubProgressBar => this.subProgressBar;

        public Button CancelButton => this.btnAsyncCanel;

        public Brush BackgroundBrush
        {
            set { this.mainGrid.Background = value; }
        }

        /// <summary>
        /// Changes the opacity of the brush currently on the grid, so set BackgroundBrush first;
        /// while the grid has no background, the value is dropped.
        /// </summary>
        public double OpacityOfBackground
        {
            set
            {
                if (this.mainGrid.Background != null)
                    this.mainGrid.Background.Opacity = value;
            }
        }



        /// <summary>
        /// Raised after the helper's cancel call has returned, whether that call was synchronous or
        /// awaited.
        /// </summary>
        public event RoutedEventHandler Canceled;
        private async void btnAsyncCanel_Click(object sender, RoutedEventArgs e)
        {
            // A missing helper or missing settings both produce null here, which selects the
            // synchronous path.
            bool? sett = asyncHelper?.AsyncSettings?.CancelButtonUsesAsyncAwait;
            var useAsync = sett.GetValueOrDefault(false);
            if (useAsync)
            {
                // The button stays disabled while the cancel is awaited, so repeated clicks cannot
                // start a second cancel.
                this.btnAsyncCanel.IsEnabled = false;
                try
                {
                    await asyncHelper.cancelWaitAsync(true, setPrinter_DoNotUse: false, logAsyncWarnings: false);
                    // Raised only if the awaited cancel finishes without throwing.
                    if (Canceled != null) { Canceled(this, e); }
                }
                finally
                {
                    var enableCancel = asyncHelper?.AsyncSettings?.EnableCancel;
                    // Missing settings count as EnableCancel = true, so the button is re-enabled;
                    // only an explicit false keeps it disabled.
                    if (enableCancel.GetValueOrDefault(true))
                        this.btnAsyncCanel.IsEnabled = true;
                }
               
            } else
            {
                // The synchronous path skips the helper call when no helper is assigned.
                asyncHelper?.cancelWait(true, setPrinter_DoNotUse: false, logAsyncWarnings: false);
                if (Canceled != null) { Canceled(this, e); }
            }
        }

        

        /// <summary>
        /// Created in Init and started or stopped only by ToggleState.
        /// </summary>
        private DispatcherTimer _ProgressBarUpdateTimer = null;
        /// <summary>
        /// Updates the ProgressBar
        /// Must be run on the UI thread (ex: use Timer.Invoke() on ui thread)
        /// </summary>
        private void _ProgressBarUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (progressBar == null || WatchDog == null)
                return;

            // Step indices are zero-based and are shifted by one for display. For example,
            // MainStepCount 5 and ProgressMainStep 2 give a value of 3 on a 0..5 bar.
            int total = WatchDog.MainStepCount;
            int current = WatchDog.ProgressMainStep + 1;

            var mainstep = WatchDog.MainStepLabel;
            this.progressBarLabel1.Text = mainstep;
            this.progressBarLabel.Text = mainstep;
            var substep = WatchDog.SubStepLabel;
            this.subProgressBarLabel.Text = substep;

            // An unknown total or an index outside 1..total, such as ProgressMainStep -1 giving
            // current 0, makes the main bar indeterminate. The method then returns before the sub
            // bar is updated.
            if (total < 1 || current <= 0 || current > total)
            {
                this.subProgressBarLabel.Visibility = Visibility.Visible;
                this.progressBarLabel1.Visibility = Visibility.Collapsed;
                if (AutomaticallySetIsIndeterminate)
                {
                    this.progressBar.IsIndeterminate = true;
                    if (btnAsyncCanel != null)
                    {
                        if (AutoShowCollapseCancelOnIndeterminateSwitch)
                            btnAsyncCanel.Visibility = Visibility.Collapsed;
                    }
                    if (asyncHelper != null && asyncHelper.AsyncSettings != null)
                        this.btnAsyncCanel.IsEnabled = asyncHelper.AsyncSettings.EnableCancel;
                }
                return;
            }
            else
            {
                // Coming back from indeterminate, the bar is switched to determinate only when
                // automatic switching is on. Otherwise the method returns, and neither bar
                // receives values while the main bar stays indeterminate.
                if (this.progressBar.IsIndeterminate)
                {
                    this.subProgressBarLabel.Visibility = Visibility.Visible;
                    this.progressBarLabel1.Visibility = Visibility.Collapsed;
                    if (AutomaticallySetIsIndeterminate)
                    {
                        this.progressBar.IsIndeterminate = false;
                        if (btnAsyncCanel != null)
                        {
                            if (AutoShowCollapseCancelOnIndeterminateSwitch)
                                if (CanBeCanceled)
                                {
                                    btnAsyncCanel.Visibility = Visibility.Visible;
                                } 
                        }
                        if (asyncHelper != null && asyncHelper.AsyncSettings != null)
                            this.btnAsyncCanel.IsEnabled = asyncHelper.AsyncSettings.EnableCancel;
                    }
                    else
                    {
                        return;
                    }
                }
                this.progressBar.Minimum = 0;
                this.progressBar.Maximum = total;
                this.progressBar.Value = current;
                this.progressBar.InvalidateVisual();
            }

            int subtotal = WatchDog.SubStepCount;
            int subcurrent = WatchDog.ProgressSubStep + 1;

            // A sub step count of zero or less hides the sub bar and its label and shows the main
            // bar's second label instead.
            if (subtotal > 0)
            {
                // For example, SubStepCount 4 with ProgressSubStep 4 gives 5, which is out of
                // range, so the sub bar turns indeterminate. Its value is still set and is coerced
                // to 4 by the bar's Maximum.
                if (subtotal < 1 || subcurrent <= 0 || subcurrent > subtotal)
                {
                    if (AutomaticallySetIsIndeterminate)
                        this.subProgressBar.IsIndeterminate = true;
                }
                else
                {
                    if (this.subProgressBar.IsIndeterminate)
                        if (AutomaticallySetIsIndeterminate)
                            this.subProgressBar.IsIndeterminate = false;
                }
                this.subProgressBarLabel.Visibility = Visibility.Visible;
                this.progressBarLabel1.Visibility = Visibility.Collapsed;
                this.subProgressBar.Visibility = Visibility.Visible;
                this.subProgressBar.Minimum = 0;
                this.subProgressBar.Maximum = subtotal;
                this.subProgressBar.Value = subcurrent;
                this.subProgressBar.InvalidateVisual();
            }
            else
            {
                this.subProgressBar.Visibility = Visibility.Collapsed;
                this.subProgressBarLabel.Visibility = Visibility.Collapsed;
                this.progressBarLabel1.Visibility = Visibility.Visible;
            }
        }

        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            if (_StretchAndCenter)
                this.mainGrid.Width = this.ActualWidth;
        }

        /// <summary>
        /// Read from the helper each time, so it follows a watchdog replaced by the helper.
        /// </summary>
        private DentalBaseDotNet.AsyncOperationWatchDog WatchDog
        {
            get { return asyncHelper?.WatchDog; }
        }

       
        

        public AsyncAwaitHelperControl()
        {
            InitializeComponent();
            // Bindings on the control's elements therefore resolve against its own dependency
            // properties.
            this.DataContext = this;

            //ValvoliaProgressBarBrush
            SolidColorBrush existingBrushResource = TryFindResource("ValvoliaProgressBarBrush") as SolidColorBrush;
            if (existingBrushResource != null)
            {
                // A brush resource found under that key replaces the Black default on both bars. A
                // resource that is not a SolidColorBrush is ignored.
                this.Progressbar1Brush = existingBrushResource;
                this.Progressbar2Brush = existingBrushResource;
            }
        }

        /// <summary>
        /// A null helper leaves the control unchanged. The subscriptions added here are not removed
        /// by this class, except the reset handler's cleanup of the old watchdog.
        /// </summary>
        public void Init(AsyncAwaitHelper asyncHelper)
        {
                if(asyncHelper == null)
                    return;

            this.asyncHelper = asyncHelper;
     
            if (this.asyncHelper.WatchDog != null)
                this.asyncHelper.WatchDog.OnStepChanged += WatchDog_OnStepChanged;

            this.asyncHelper.OnWatchDogReset += AsyncHelper_OnWatchDogReset;

            // When the helper points to a different control and its busy control does not share
            // this progress bar, this control registers itself as HelperControl. It then returns
            // before the timer is created, so ToggleState will not start any timer for this
            // control.
            if(asyncHelper.HelperControl != this)
            {
                 if(asyncHelper.BusyControl?.ProgressBar != this.ProgressBar)
                {
                    asyncHelper.HelperControl = this;
                    return;
                }
            }

   
            if (this.AutomaticallySetIsIndeterminate)
                this.progressBar.IsIndeterminate = true;

            if (_ProgressBarUpdateTimer == null)
            { 
                _ProgressBarUpdateTimer = new DispatcherTimer();
                // 100 ms between ticks; ToggleState sets the same interval again whenever it
                // starts the timer.
                _ProgressBarUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                _ProgressBarUpdateTimer.Tick += _ProgressBarUpdateTimer_Tick;

            }


        }

        private void AsyncHelper_OnWatchDogReset(object sender, AsyncAwaitHelper.WatchDogResetEventArgs e)
        {
            //WatchDogResetEventArgs
            if(e.OldWatchDog!=null)
                e.OldWatchDog.OnStepChanged -= WatchDog_OnStepChanged;
            if (e.NewWatchDog != null)
            {
                // Removing before adding ensures a watchdog already subscribed in Init does not
                // end up with two handlers, which would update the bars twice per step.
                e.NewWatchDog.OnStepChanged -= WatchDog_OnStepChanged;
                e.NewWatchDog.OnStepChanged += WatchDog_OnStepChanged;
            }
        }

        private void WatchDog_OnStepChanged(object sender, EventArgs e)
        {

            // Step events can come from worker threads, so the update is marshalled to the UI
            // thread. Invoke blocks the raising thread until the update finishes.
            this.Dispatcher.Invoke(() =>
            {
                _ProgressBarUpdateTimer_Tick(this, new EventArgs());
                if (_ProgressBarUpdateTimer != null)
                {
                    // Start is called only on a timer that is already running, so a step event
                    // never turns on a timer that ToggleState stopped.
                    if (_ProgressBarUpdateTimer.IsEnabled)
                    {
                        _ProgressBarUpdateTimer.Start();//restart
                    }
                }
            }
               );
        }

        /// <summary>
        /// true hides the progress display and stops updates; false shows it and starts them.
        /// </summary>
        public void ToggleState(bool enableOrDisable)
        {
            this.mainGrid.Visibility = enableOrDisable ? Visibility.Collapsed : Visibility.Visible;
            if (_ProgressBarUpdateTimer != null)
            {
                if (!enableOrDisable)
                {
                    // With automatic switching off and the bar left indeterminate by the caller,
                    // the timer is not started, so only step events update the bars.
                    if (AutomaticallySetIsIndeterminate || (!this.progressBar.IsIndeterminate))
                    {
                        _ProgressBarUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                        if (WatchDog != null)
                            WatchDog.ResetProgress();
                        _ProgressBarUpdateTimer.Start();//restart
                    }
                 
                }
                else { 
                    _ProgressBarUpdateTimer.Stop(); 
                    if (WatchDog != null)
                        WatchDog.ResetProgress();
                }
            }


            if (!enableOrDisable)
            {
                if (btnAsyncCanel != null)
                {
                    if (CanBeCanceled)
                    {
                        btnAsyncCanel.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                if (_ProgressBarUpdateTimer != null)
                {
                    _ProgressBarUpdateTimer.Stop();
                    if (WatchDog != null)
                        WatchDog.ResetProgress();
                }
                // Resets the main bar to indeterminate so the next ToggleState(false) starts from
                // an indeterminate state.
                if(AutomaticallySetIsIndeterminate)
                    progressBar.IsIndeterminate = true;
                if (btnAsyncCanel != null)
                    btnAsyncCanel.Visibility = Visibility.Collapsed;
            }
        }
    }

}
