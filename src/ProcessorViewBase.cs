using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using welnodor.Maintenance;

namespace DentalHelperLib;

/// <summary>
/// Shared base for the work-step screens. The view model comes from the override when one is set,
/// otherwise from DataContext. Each TemporaryDisable… method keeps at most one lock in its own
/// field: true takes the lock if none is held, false releases it. Dispose releases every lock, the
/// async helper and the instance backups.
/// </summary>
public class ProcessorViewBase : UserControlWithChangeableOnlineHelp,
    IHeaderToolTip, IHotKeysButtonHost, IProcessorView, IProcessorControlHost, IProcessorControlProcessor, global::DentalConfig.IHotkeyHandler, IDisposable
{
    protected bool base_wasDisposed;
    /// <summary>
    /// One-way flag; see the public property.
    /// </summary>
    private bool _CleanupDidRunSoNeverReuseThisProcessorControl;

    object IProcessorView.Content { get => base.Content; set => base.Content = value; }

    // Overrides the view model taken from the DataContext,
    // so we have to assign the reference manually.
    private IProcessorViewModel _viewModelOverride;
    /// <summary>
    /// When true, Processor is null even if the view model has one.
    /// </summary>
    protected bool _isUsingLegacyViewModel = false;

    /// <summary>
    /// Changed only through Interlocked. The busy display stays on while it is above zero.
    /// </summary>
    private int _KeepBusyControlActiveLockCount = 0;

    private IBusyControl _BusyControl;

    public ITranslationProvider Translation { get; set; } = Ioc.DependencyLocator.GetDependency<ITranslationProvider>();

    public IControlRegistrationHelper ControlRegistrationHelper { get; set; } = new ControlRegistrationHelper();

    /// <summary>
    /// Lets a busy hold taken before Loaded walk the tree itself.
    /// </summary>
    private bool _NeedVisualTreeWalk = true;

    /// <summary>
    /// Disposing the ProcessorView clears the postponed visibility and transparency backups.
    /// If you do not want them to be cleared, please call
    /// <see cref="PostponeVisibilityAndTransparencyBackupsToNextProcessor"/> before this ProcessorView gets
    /// disposed.
    /// </summary>
    public bool ClearPostponedVisibilityAndTransparencyBackupsShallBeCalledInDispose { get; set; } = true;

    /// <summary>
    /// Backups handed over by PostponeVisibilityAndTransparencyBackupsToNextProcessor are copied
    /// into new instance dictionaries, so later edits here leave the static copies unchanged.
    /// </summary>
    public ProcessorViewBase(object viewmodel)
    {
        // Set first, because ProcessorViewModel falls back to DataContext when no override is set.
        DataContext = viewmodel;

        if (m_VisibilitiesPostponed is not null)
        {
            m_Visibilities = new(m_VisibilitiesPostponed);
        }
        if (m_VisibilitiesViewerObjectsPostponed is not null)
        {
            m_VisibilitiesViewerObjects = new(m_VisibilitiesViewerObjectsPostponed);
        }
        if (m_OpacitiesPostponed is not null)
        {
            m_Opacities = new(m_OpacitiesPostponed);
        }
        if (m_OpacitiesViewerObjectsPostponed is not null)
        {
            m_OpacitiesViewerObjects = new(m_OpacitiesViewerObjectsPostponed);
        }
        if (m_UseVertexColorFlagsPostponed is not null)
        {
            m_UseVertexColorFlags = new(m_UseVertexColorFlagsPostponed);
        }

        // Must run before Unloaded can fire, because Unloaded asks SessionEventsHelper whether to
        // dispose.
        SessionEventsHelper.Initialize(this);

        ErrorReporting.AddMetaData("LastProcessorControl", GetType().ToString());

        var processorTypeName = IProcessor.ProcessorTypeStatisticsStringGenerateFromTypeName(GetType().ToString());
        ExoAppInfo.StatisticsLogUsage("DPCClass." + processorTypeName);
        Loaded += DentalProcessorViewBase_Loaded;
        Unloaded += DentalProcessorViewBase_Unloaded;
        // HotKeysProperty has no default value, so each instance gets its own empty list here
        // instead of null.
        HotKeys = new List<Hotkey>();
    }

    /// <summary>
    /// Forwards every view model change under the same name. A Processor change may be the first
    /// moment the async helper can be built, since building it needs a processor.
    /// </summary>
    private void ProcessorViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Processor")
        {
            InitializeAsyncAwaitHelperIfNecesarry();
        }

        RaisePropertyChanged(e.PropertyName);
    }

    private void DentalProcessorViewBase_Loaded(object sender, EventArgs e)
    {
        // Loaded fires again whenever the control is re-attached. Unsubscribing makes this setup
        // run once.
        Loaded -= DentalProcessorViewBase_Loaded;

        // The helper is created before ViewLoaded, so view model code running there can already
        // find it.
        InitializeAsyncAwaitHelperIfNecesarry();

        VisualTreeConfigurator.Walk(this);
        _NeedVisualTreeWalk = false;

        ErrorReporting.AddMetaData("LastProcessorControl_Loaded", GetType().ToString());
        ProcessorViewModel?.ProcessorViewStatisticsLoadNow();

        UpdateTransparencyAndVisibilityFlag();
        ProcessorViewModelAsViewModelBase?.ViewLoaded();

        if (ProcessorViewModel is not null)
        {
            // Removing before adding keeps exactly one subscription, even if the
            // ProcessorViewModel setter already hooked this view model.
            ProcessorViewModel.PropertyChanged -= ProcessorViewModel_PropertyChanged;
            ProcessorViewModel.PropertyChanged += ProcessorViewModel_PropertyChanged;
        }
        // This allows to start the processor and a viewer toggle button simultaneously.
        this.IDentalCADWindow?.UpdateButtonStates(true);

        // Paired with Unregister at the start of disposal.
        ControlRegistrationHelper?.Register(this);
    }

    public async Task AwaitRejectAsync()
    {
        await ProcessorViewModel.AwaitRejectAsync();
    }

    /// <summary>
    /// Disposal happens only when SessionEventsHelper says the content is to be destroyed; an
    /// unload for re-parenting keeps the control. The reject is awaited first, so it finishes
    /// before the view model is disposed. Types implementing IAsyncDisposable are disposed through
    /// DisposeAsync instead of Dispose.
    /// </summary>
    private async void DentalProcessorViewBase_Unloaded(object sender, EventArgs e)
    {
        ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_Start"+GetType().ToString()+")");
        ErrorReporting.AddMetaData("LastProcessorControl_Unloaded", GetType().ToString());
        if (SessionEventsHelper.shouldSubscriberContentBeDestroyed(this))
        {
            await AwaitRejectAsync();
            if (this is IAsyncDisposable asyncDisposable)
            {
                ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_DisposingAsync"+GetType().ToString()+")");
                await asyncDisposable.DisposeAsync();
                ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_DisposingAsyncDone" + GetType().ToString()+")");
            }
            else
            {
                ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_Disposing" + GetType().ToString()+")");
                Dispose();
                ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_DisposingDone" + GetType().ToString()+")");

            }
        }
        ErrorReporting.AddMetaData("LastProcessorControl_Unloaded", GetType().ToString());
    }

    public bool BaseWasDisposed => base_wasDisposed;

    /// <summary>
    /// Runs the virtual Dispose(bool). If an override never reached the base cleanup,
    /// base_wasDisposed is still false, so the base cleanup runs here instead. The assertion fires
    /// only when Viewer.CustomerID is 0.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);

        if (!base_wasDisposed)
        {
            if (Viewer.CustomerID == 0)
            {
                Trace.Assert(base_wasDisposed, "Processor control of following type does not correctly call base implementation method in its Dispose: " +
                    GetType()?.ToString());
            }

            ProcessorViewModelBaseDispose(true);
        }
    }

    /// <summary>
    /// Overrides must call base.Dispose(disposing). Otherwise Dispose() detects it through
    /// base_wasDisposed and runs the base cleanup itself.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        ProcessorViewModelBaseDispose(disposing);
    }

    /// <summary>
    /// The order matters here. The control is unregistered first. base_wasDisposed is set before
    /// the async helper is touched, because the AsyncAwaitHelper getter calls
    /// InitializeAsyncAwaitHelperIfNecesarry, and that refuses to build a new helper once the
    /// control is disposed. Without this order, reading AsyncAwaitHelper here could create a fresh
    /// helper just to dispose it.
    /// </summary>
    private void ProcessorViewModelBaseDispose(bool disposing)
    {
        ControlRegistrationHelper?.Unregister(this);

        // Must precede the AsyncAwaitHelper read below; see the method comment.
        base_wasDisposed = true;

        if (AsyncAwaitHelper is not null)
        {
            AsyncAwaitHelper.Dispose();
            AsyncAwaitHelper = null;
        }

        // The instance backups are dropped here. The static postponed copies survive unless they
        // are cleared below.
        m_UseVertexColorFlags = null;
        m_Visibilities = null;
        m_VisibilitiesViewerObjects = null;
        m_Opacities = null;
        m_OpacitiesViewerObjects = null;
        m_InvisibleForMouse = null;
        m_InvisibleForMouseViewerObjects = null;

        // PostponeVisibilityAndTransparencyBackupsToNextProcessor turns this off, so the next
        // view's constructor can still pick up the backups.
        if (ClearPostponedVisibilityAndTransparencyBackupsShallBeCalledInDispose)
        {
            ClearPostponedVisibilityAndTransparencyBackups();
        }

        if (_TruSmileTemporaryDisabledLock != null)
        {
            _TruSmileTemporaryDisabledLock.Dispose();
            _TruSmileTemporaryDisabledLock = null;
        }

        // Each call with false releases a lock only if this view holds one; with no lock it does
        // nothing.
        TemporaryDisableScanTextures(false);
        TemporaryDisableDistanceToAntagonist(false);
        SetToothSelectionDisabled(false);
        TemporaryDisableJawMovement(false);
        TemporaryDisableContextMenu(false);
        TemporaryDisableViewerObjectInteraction(false);
        TemporaryDisableSpaceRuler(false);
        DisableViewModeChangeByUser(false);

        ProcessorViewModel.PropertyChanged -= ProcessorViewModel_PropertyChanged;
        // to make sure this object is not referenced by ProcessorViewModel this container should not be referenced anymore
        ProcessorViewModel.SaveSceneService.AsyncToggled -= AsyncToggled;

        ProcessorViewModel.Dispose();

        // Processor is null when a legacy view model is used.
        if (Processor != null)
        {
            Processor.PossiblyApplicableToothAdded -= Processor_PossiblyApplicableToothAdded;
            // If the processor gets reset in the process of shutting down the software there is random handles exceptions
            // and dialogs telling the customer something went wrong, also when closing cleanly :(
            if (!ConfigBase.HasHardShutdownStarted) UpdateTouchScreenButtonResetToDefault();
        }

        // Runs after the TruSmile lock above was released.
        RenderEffectProvider.FinishPendingTruSmileUpdates();

        Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();

        // Cleared last, after every lock and handler that touches the content has been released.
        Content = null;
    }

    /// <summary>
    /// Reads true once set, or once the base cleanup has run. A true value sticks. Setting false
    /// after that throws ArgumentOutOfRangeException; this includes after disposal.
    /// </summary>
    public bool CleanupDidRunSoNeverReuseThisProcessorControl
    {
        get
        {
            if (_CleanupDidRunSoNeverReuseThisProcessorControl)
                return true;
            return BaseWasDisposed;
        }
        set
        {
            if (value)
            {
                _CleanupDidRunSoNeverReuseThisProcessorControl = true;
            }
            else
            {
                if (CleanupDidRunSoNeverReuseThisProcessorControl)
                    throw new ArgumentOutOfRangeException("You cannot set CleanupDidRunSoNeverReuseThisProcessorControl back to false after it was true");
            }
        }
    }

    /// <summary>
    /// Only relevant for Software Layout 'Quote only'.
    /// This method is currently only used by the duplicate tooth processor control.
    /// </summary>
    /// <param name="ReasonKeyword">Reason for software shutdown. Used for logging purposes.</param>
    /// <param name="args"> args to pass on for extance for version upgrade infotext. if null new System.EventArgs is used</param>
    public void RaiseClosingSoftwareMayHappenSoonDueToSelectNextStep(string ReasonKeyword,EventArgs args = null)
    {
        // Does something only when hosted in an IDentalCADWindow. Handler exceptions are wrapped
        // with the reason keyword and reported, not rethrown.
        var mainWindow = DentalCADWindow as IDentalCADWindow;
        if (mainWindow != null)
        {
            try
            {
                mainWindow.RaiseClosingSoftwareMayHappenSoonDueToSelectNextStep(this, ReasonKeyword, args ?? new EventArgs());
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(
                    new Exception("RaiseClosingSoftwareMayHappenSoonDueToSelectNextStep_" + ReasonKeyword, e), true);
            }
        }
    }

    protected ProcessorViewModelBaseNonGeneric ProcessorViewModelAsViewModelBase => ProcessorViewModel as ProcessorViewModelBaseNonGeneric;

    /// <summary>
    /// Returns <see cref="IProcessorViewModel"/> only.
    /// <br/><br/>This type conversion boilerplate got out of hand.
    /// Hence we remove it from here, and move it where it is needed,
    /// which probably will be just once:
    /// <br/>When <see cref="IProcessorView.Processor"/> is a derived class, and there,
    /// it implements the new interface <see cref="IProcessor.RaiseAsyncCommands"/>.
    /// </summary>
    public IProcessorViewModel ProcessorViewModel
    {
        get
        {
            // The override wins. The result is null when neither the override nor DataContext is
            // an IProcessorViewModel.
            if (_viewModelOverride != null)
            {
                return _viewModelOverride;
            }
            return DataContext as IProcessorViewModel;
        }
        internal set
        {
            // switching viewmodel, the old needs to be disposed properly
            if (ProcessorViewModel != null)
            {
                ProcessorViewModel.PropertyChanged -= ProcessorViewModel_PropertyChanged;
            };

            _viewModelOverride = value;
            _viewModelOverride.PropertyChanged += ProcessorViewModel_PropertyChanged;
        }
    }

    /// <summary>
    /// DO NEVER USE THIS PROPERTY.
    /// <br/>This should not be used anything beyond this class. It's scheuduled for deletion.
    /// </summary>

    internal IProcessorViewModelInternal ProcessorViewModelInternal => ProcessorViewModel as IProcessorViewModelInternal;

    // DO NOT USE 'Processor', EXCEPT FOR code formerly found below.
    // Processor()'s return type type is always Processor,
    // thus a configuration for e.g. Dental AI and TeethReco
    // is serverely broken.
    // Deprecated. Use the new interface IProcessorControlProcessor.GetProcessor instead.
    public virtual IProcessor Processor
    {
        get
        {
            // Legacy view models never expose a processor, so every processor-guarded path in this
            // class is skipped for them.
            if (_isUsingLegacyViewModel)
                return default;
            return ProcessorViewModel?.Processor;
        }
        // Assignments are ignored; the processor always comes from the view model.
        set
        {
        }
    }
    object IProcessorControlProcessor.GetProcessor() => Processor;

    public virtual string Title
    {
        get
        {
            // Falls back to the default title when there is no processor or no entry exists for
            // "<normalized type>.Title".
            var title = Translation["DefaultProcessor.Title"];
            if (Processor is null) return title;
            var titleId = Processor.ToNormalizedProcessorTypeString() + ".Title";
            Translation.TryTranslate(titleId, ref title);
            return title;
        }
    }

    #region IHeaderToolTip dependency properties

    public static readonly DependencyProperty HeaderToolTipProperty = DependencyProperty.Register("HeaderToolTip", typeof(object), typeof(ProcessorViewBase));
    public static readonly DependencyProperty HeaderToolTipEnabledProperty = DependencyProperty.Register("HeaderToolTipEnabled", typeof(bool), typeof(ProcessorViewBase), new PropertyMetadata(true));

    /// <summary>
    /// Object that will be displayed in the tool tip.
    /// </summary>
    public object HeaderToolTip
    {
        get => (object)GetValue(HeaderToolTipProperty);
        set => SetValue(HeaderToolTipProperty, value);
    }

    /// <summary>
    /// Enables or disables tool tip.
    /// </summary>
    public bool HeaderToolTipEnabled
    {
        get => (bool)GetValue(HeaderToolTipEnabledProperty);
        set => SetValue(HeaderToolTipEnabledProperty, value);
    }

    #endregion IHeaderToolTip dependency properties

    #region IHotKeysButtonHost dependency properties

    public static readonly DependencyProperty HotKeysButtonCustomContentTitleProperty = DependencyProperty.Register("HotKeysButtonCustomContentTitle", typeof(string), typeof(ProcessorViewBase), new PropertyMetadata(""));
    public static readonly DependencyProperty HotKeysButtonCustomContentProperty = DependencyProperty.Register("HotKeysButtonCustomContent", typeof(object), typeof(ProcessorViewBase), new PropertyMetadata());
    public static readonly DependencyProperty HotKeysProperty = DependencyProperty.Register("HotKeys", typeof(List<Hotkey>), typeof(ProcessorViewBase));
    public static readonly DependencyProperty HotKeysButtonEnabledProperty = DependencyProperty.Register("HotKeysButtonEnabled", typeof(bool), typeof(ProcessorViewBase), new PropertyMetadata(true));
    public static readonly DependencyProperty HotKeysPopupMovableProperty = DependencyProperty.Register("HotKeysPopupMovable", typeof(bool), typeof(ProcessorViewBase), new PropertyMetadata(false));

    /// <summary>
    /// Object that will be displayed the title
    /// of the dynamic dialog which opens when pressing the HotKeys button.
    /// </summary>
    public string HotKeysButtonCustomContentTitle
    {
        get => (string)GetValue(HotKeysButtonCustomContentTitleProperty);
        set => SetValue(HotKeysButtonCustomContentTitleProperty, value);
    }

    /// <summary>
    /// Object that will be displayed in a dynamic dialog which opens when pressing the HotKeys button.
    /// </summary>
    public object HotKeysButtonCustomContent
    {
        get => GetValue(HotKeysButtonCustomContentProperty);
        set => SetValue(HotKeysButtonCustomContentProperty, value);
    }

    /// <summary>
    /// DependencyProperty to provide the collection of hotkeys to display when pressing the HotKeys button.
    /// To support us showing those hotkeys inside the TeachingProvider it is required to publish the
    /// collection as dependency property when initializing the processor (ProcessorFactory)
    /// </summary>
    public List<Hotkey> HotKeys
    {
        get => (List<Hotkey>)GetValue(HotKeysProperty);
        set => SetValue(HotKeysProperty, value);
    }

    /// <summary>
    /// Enables or disables the hotkeys button. Visibity is set to false not only when disabled but also if the hotkeys collection is empty
    /// </summary>
    public bool HotKeysButtonEnabled
    {
        get => (bool)GetValue(HotKeysButtonEnabledProperty);
        set => SetValue(HotKeysButtonEnabledProperty, value);
    }

    /// <summary>
    /// Should the hotkeys popup be movable?
    /// Moves the popup to the control host windows center when enabled
    /// </summary>
    public bool HotKeysPopupMovable
    {
        get => (bool)GetValue(HotKeysPopupMovableProperty);
        set => SetValue(HotKeysPopupMovableProperty, value);
    }

    #endregion IHotKeysButtonHost dependency properties

    #region async/await specific things

    public bool AvoidUsingAwait
    {
        // Await is avoided while the main window is closing, or when a helper exists with async
        // turned off. Reading AsyncAwaitHelper here may create the helper.
        get { return IsMainWindowClosingGoingOn || (AsyncAwaitHelper != null && !AsyncAwaitHelper.AsyncEnabled); }
    }

    /// <summary>
    /// The helper is kept on the view model, not on this control. It is built lazily, only once the
    /// view model implements async methods, a processor exists and the control is not disposed.
    /// </summary>
    private void InitializeAsyncAwaitHelperIfNecesarry()
    {
        //If the processor implements any async method and it has not yet been initialized
        if (_asyncAwaitHelper is null && ProcessorViewModel.ImplementsAnyAsync && !base_wasDisposed && Processor is not null)
        {
            _asyncAwaitHelper = new AsyncAwaitHelper(base.Dispatcher);
            InitializeAsyncHelper();
        }
    }

    /// <summary>
    /// The same as InitializeAsyncAwaitHelperIfNecesarry, but without requiring ImplementsAnyAsync.
    /// </summary>
    public void AsyncAwaitHelperEnsureInitialized()
    {
        if (null == _asyncAwaitHelper && !base_wasDisposed && null != Processor)
        {
            _asyncAwaitHelper = new AsyncAwaitHelper(base.Dispatcher);
            InitializeAsyncHelper();
        }
    }

    public IProcessor.ProcessorAsyncSettings ProcessorAsyncSettings => Processor?.AsyncSettings;

    public object ContentBackup { get; set; }

    public virtual bool ContentChangingActive => _ContentChangingLockCount > 0;

    private int _ContentChangingLockCount { get; set; }

    /// <summary>
    /// Every read takes a hold, so read this only in a using statement and dispose the result once.
    /// </summary>
    public IDisposable ContentChangingActiveHolder
    {
        get
        {
            _ContentChangingLockCount++;
            return new DisposableAction(() =>
            {
                _ContentChangingLockCount--;
            }, "ProcessorViewBase.ContentChangingActiveHolder");
        }
    }

    private bool _KeepBusyControlActiveForeever { get; set; }

    public bool KeepBusyControlActiveForeever
    {
        // Also true once cleanup has run or the control is disposed. Setting false does not
        // override those.
        get { return CleanupDidRunSoNeverReuseThisProcessorControl || BaseWasDisposed || _KeepBusyControlActiveForeever; }
        set { _KeepBusyControlActiveForeever = value; }
    }

    /// <summary>
    /// Increments <see cref="_KeepBusyControlActiveLockCount"/>, <br/>
    /// which has the effect of enabling the BusyControl while it's higher than 0.
    /// </summary>
    public int IncrementBusyControlActiveLock()
    {
        // Returns the new count. The busy lock swaps content only when this returns 1.
        return Interlocked.Increment(ref _KeepBusyControlActiveLockCount);
    }

    /// <summary>
    /// Decrements <see cref="_KeepBusyControlActiveLockCount"/>, <br/>
    /// which has the effect of disabling the BusyControl when it's lower or equal to 0.
    /// </summary>
    public int DecrementBusyControlActiveLock()
    {
        // Returns the new count. The busy lock restores content when this returns 0 or less.
        return Interlocked.Decrement(ref _KeepBusyControlActiveLockCount);
    }

    /// <summary>
    /// Use this Method, to determine whether the BusyControl should be kept on or not.
    /// <br/>
    /// Do not share this bool outside this class.
    /// </summary>
    public bool KeepBusyControlActive => _KeepBusyControlActiveLockCount > 0;

    /// <summary>
    /// Mirrors IsRunning from the last AsyncToggled call.
    /// </summary>
    public bool _asyncDisabledControl { get; set; }

    private AsyncAwaitHelperControl _TemporaryBusyControl { get; set; }

    public IBusyControl BusyControl
    {
        get
        {
            return _BusyControl;
        }
        // Binds the new busy control to an existing helper. If the helper is created later,
        // InitializeAsyncHelper binds it then.
        set
        {
            _BusyControl = value;
            if (AsyncAwaitHelper != null)
                _BusyControl.Init(AsyncAwaitHelper);
        }
    }

    public string BusyDescription
    {
        get
        {
            // In the designer there is no busy control, so null is returned instead of
            // dereferencing it.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return null;
            }
            return BusyControl.Description;
        }
        set
        { BusyControl.Description = value; }
    }

    /// <summary>
    /// This is the central object of the async await logic. It allows
    /// to run async methods of the <see cref="Processor"/> implementation
    /// and implements a cancel feature to safely abort the running task.
    /// </summary>
    internal AsyncAwaitHelper _asyncAwaitHelper
    {
        get => ProcessorViewModel.AsyncAwaitHelper; set => ProcessorViewModel.AsyncAwaitHelper = value;
    }

    /// <summary>
    /// The getter may create the helper. The setter cancels a running helper before replacing it;
    /// the replaced helper is not disposed here.
    /// </summary>
    public AsyncAwaitHelper AsyncAwaitHelper
    {
        get
        {
            InitializeAsyncAwaitHelperIfNecesarry();
            return _asyncAwaitHelper;
        }

        set
        {
            if (_asyncAwaitHelper != null && _asyncAwaitHelper.IsRunning)
            {
                // cancel existing async task to terminate it, we are
                // dropping the old async feature without safe notifiaction
                _asyncAwaitHelper.cancelWait(false);
            }
            _asyncAwaitHelper = value;
            // processor control requires change event
            RaisePropertyChanged("AsyncAwaitHelper");
        }
    }

    /// <summary>
    /// Initializes the AsyncAwaitHelper and the Processor that is linked to it.
    /// </summary>
    public virtual void InitializeAsyncHelper()
    {
        if (AsyncAwaitHelper is null)
        {
            return;
        }
        // first unsubscribe to be sure that self is not referenced multiple times!
        AsyncAwaitHelper.OnIsRunningChanged -= AsyncToggled;
        AsyncAwaitHelper.OnIsRunningChanged += AsyncToggled;
        // ViewModels may also trigger Async Code in SaveSceneService.AsyncToggled
        if (ProcessorViewModel != null)
        {
            ProcessorViewModel.SaveSceneService.AsyncToggled -= AsyncToggled;
            ProcessorViewModel.SaveSceneService.AsyncToggled += AsyncToggled;
        }

        // the processor itself should handle all necessary processings itself,
        // here we only keep a copy of the reference for external state toggles
        if (Processor != null)
        {
            Processor.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = AsyncAwaitHelper;
            AsyncAwaitHelper.AsyncSettings = ProcessorAsyncSettings;
        }

        // establish shared cleanup guaranteed watchdog object
        if (Processor is IProcessorWithWatchDog procWithWatchDog)
        {
            procWithWatchDog.WatchDog = AsyncAwaitHelper.WatchDog;
            
            AsyncAwaitHelper.OnWatchDogReset += (sender, watchDogArgs) =>
            {
                // Watchdog resets are ignored after disposal, or once the processor was disposed
                // or replaced, so a stale handler cannot write into another processor.
                if (base_wasDisposed || Processor is null || Processor.WasDisposed || Processor != procWithWatchDog )
                    return;

                procWithWatchDog.WatchDog = watchDogArgs.NewWatchDog;
            };
        }

        //generate TemporaryRenderCopies only if necessary. If there are no parts that require to be
        //changed then generating this and comparing those parts between renderings is a waste of memory.
        var copiesNeededParts = ProcessorAsyncSettings.RenderCopiesForModifiedParts
            ? Processor.GetModifiedParts()
            : new List<ToothPartType>();

        var partsToCreateRenderCopiesOf = copiesNeededParts.Concat(ProcessorAsyncSettings.UseRenderCopiesForTheseParts);
        if (partsToCreateRenderCopiesOf.Count() > 0)
        {
            AsyncAwaitHelper.renderCopies = new TemporaryRenderCopies(Processor.ApplicableTeeth,
                partsToCreateRenderCopiesOf,
                ProcessorAsyncSettings.OnlyCreateRenderCopiesForPartsThatChangedSincePrepare,
                ProcessorAsyncSettings.RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth
                );

            // The handler only refreshes the copies' tooth set, so it is needed only when copies
            // exist.
            Processor.PossiblyApplicableToothAdded -= Processor_PossiblyApplicableToothAdded;
            Processor.PossiblyApplicableToothAdded += Processor_PossiblyApplicableToothAdded;
        }

        // Milling Processor Async DisplayLowResScan needs this information later
        if (BusyControl != null)
            BusyControl.Init(AsyncAwaitHelper);
    }

    /// <summary>
    /// Resets the ASyncAwaitHelper. Use this method if a processor has asyncCode
    /// and then calls the dialog once again. Else it would get run into problems with
    /// the aync await implementation
    /// </summary>
    public void ResetAsyncAwaitHelper()
    {
        if (_asyncAwaitHelper != null)
        {
            _asyncAwaitHelper.Dispose();
            _asyncAwaitHelper = null;
        }
    }

    /// <summary>
    /// Processors that add teeth after the <see cref="AsyncAwaitHelper"/> was initialized
    /// have to notify this helper now.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Processor_PossiblyApplicableToothAdded(object sender, Tooth e)
    {
        if (AsyncAwaitHelper is null ||
            AsyncAwaitHelper.renderCopies is null ||
            Processor is null)
        {
            return;
        }

        // Replaces the whole tooth set of the render copies with the processor's current
        // applicable teeth.
        AsyncAwaitHelper.renderCopies.Teeth = Processor.ApplicableTeeth;
    }

    /// <summary>
    /// This method should be overridden if an processor should not be able to configure.
    /// </summary>
    public virtual bool HideControlWindowDuringExecution => false;

    /// <summary>
    /// <see langword="void"/><see cref="TemporaryDisableScanTextures(bool)"/><br/><br/>
    /// Disable a setting that in theory makes models look better,
    /// by TruSmile which is a TeethReco function that is supposed
    /// to smooth gum and teeth texture, by removing any scan spots.
    /// </summary>
    /// <param name="onOff"><see langword="true"/> to disable, else
    /// <see langword="false"/> to enable again. Yes, that is a bit odd, 
    /// but it should be consistent with other methods.
    /// That is why the method's name was changed to include  the true
    /// purpose, to not be mistakenly supported in other usage.</param>
    public void TemporaryDisableTruSmile(bool onOff)
    {
        // This is not reference-counted. Repeated true calls keep the single lock, and one false
        // releases it. The same holds for every TemporaryDisable method below.
        if (onOff)
        {
            if (_TruSmileTemporaryDisabledLock != null)
            {
                return;
            }

            // The lock is bound to the jaw and scene that are current when it is taken.
            _TruSmileTemporaryDisabledLock = new RenderEffectProvider.TruSmileTemporaryDisabledLock(ProcessorViewModel.GetJaw(), GetScene());
        }
        else
        {
            if (_TruSmileTemporaryDisabledLock != null)
            {
                _TruSmileTemporaryDisabledLock.Dispose();
            }
            _TruSmileTemporaryDisabledLock = null;
        }
    }

    /// <summary>
    /// Prevents scan texture updates that include
    /// smoothening, texture generation, or automatic CutAway removals.<br/>
    /// Speeds up local updates.<br/>
    /// Can be called multiple times.
    /// </summary>
    /// <param name="on"><see langword="true"/> to disable, else
    /// <see langword="false"/> to enable again.</param>
    public void TemporaryDisableScanTextures(bool on)
    {
        if (on)
        {
            if (_ScanTexturesTemporaryDisabledLock != null)
            {
                return;
            }

            _ScanTexturesTemporaryDisabledLock = new ScanTexturesDisabledLock(ProcessorViewModel.GetJaw(), GetScene());
        }
        else
        {
            if (_ScanTexturesTemporaryDisabledLock != null)
            {
                _ScanTexturesTemporaryDisabledLock.Dispose();
            }

            _ScanTexturesTemporaryDisabledLock = null;
        }
    }

    /// <summary>
    /// Use this method when you temporary want to have no DistanceToAntagonist visualizaztion
    /// or make it get visible again
    /// </summary>
    /// <param name="onOff">True to disable, else false to restore normal distance to antagonist visibility.
    /// </param>
    public void TemporaryDisableDistanceToAntagonist(bool onOff)
    {
        if (onOff)
        {
            if (_DistanceToAntagonistTemporaryDisabledLock != null)
                return;
            _DistanceToAntagonistTemporaryDisabledLock = new DistanceToAntagonistVisualizationLock(true);
        }
        else
        {
            if (_DistanceToAntagonistTemporaryDisabledLock != null)
                _DistanceToAntagonistTemporaryDisabledLock.Dispose();
            _DistanceToAntagonistTemporaryDisabledLock = null;
        }
    }

    /// <summary>
    /// While a SpaceRulerLock exist SpaceRulers can not be moved and adjustments will not function
    /// until the lock is released /disposed.
    /// </summary>
    /// <param name="onOff">Toggles the disable state</param>
    public void TemporaryDisableSpaceRuler(bool onOff)
    {
        if (onOff)
        {
            if (_SpaceRulerTemporaryDisabledLock != null)
                return;
            _SpaceRulerTemporaryDisabledLock = new SpaceRulerLock();
        }
        else
        {
            if (_SpaceRulerTemporaryDisabledLock != null)
                _SpaceRulerTemporaryDisabledLock.Dispose();
            _SpaceRulerTemporaryDisabledLock = null;
        }
    }

    /// <summary>
    /// While in AsyncMode context menus should not be shown
    /// </summary>
    /// <param name="onOff">Toggle for the temporary disable state of all viewerobject context menus</param>
    public void TemporaryDisableContextMenu(bool onOff)
    {
        if (onOff)
        {
            if (m_ContextMenusDisabledLock != null)
                return;
            m_ContextMenusDisabledLock = GetScene().GetContextMenusDisabledLock();
        }
        else
        {
            if (m_ContextMenusDisabledLock != null)
                m_ContextMenusDisabledLock.Dispose();
            m_ContextMenusDisabledLock = null;
        }
    }

    /// <summary>
    /// While there a SuppressUserInputLock exist the user can not mark items in the 3D view
    /// or change the camera view state. This is necessary to avoid models showing only gray.
    /// </summary>
    /// <param name="onOff">Toggle for the lock</param>
    public void TemporaryDisableViewerObjectInteraction(bool onOff)
    {
        if (onOff)
        {
            if (m_SuppressUserInteractionLock != null)
                return;
            m_SuppressUserInteractionLock = GetScene().GetSuppressUserInputLock();
        }
        else
        {
            if (m_SuppressUserInteractionLock != null)
                m_SuppressUserInteractionLock.Dispose();
            m_SuppressUserInteractionLock = null;
        }
    }

    /// <summary>
    /// While there is a locked jawmovement one can not use JM. This can be used to prevent models from
    /// redrawing while jawmove is active. If MaxillaConnected processors need to also prevent JM they should
    /// use the new property postponeable to prevent the jawmovement until the processor has finished.
    /// </summary>
    /// <param name="onOff">Toggle for the jawmovement lock</param>
    public void TemporaryDisableJawMovement(bool onOff)
    {
        if (onOff)
        {
            if (m_JawMovementLock != null)
                return;
            m_JawMovementLock = new JawMovementLock();
        }
        else
        {
            if (m_JawMovementLock != null)
                m_JawMovementLock.Dispose();
            m_JawMovementLock = null;
        }
    }

    /// <summary>
    /// Locks are taken antagonist first and released jaw movement first, matching AsyncToggled.
    /// </summary>
    public void TemporaryDisableJawMovementAndDistanceToAntagonist(bool onOff)
    {
        if (onOff)
        {
            TemporaryDisableDistanceToAntagonist(onOff);
            TemporaryDisableJawMovement(onOff);
        }
        else
        {
            TemporaryDisableJawMovement(onOff);
            TemporaryDisableDistanceToAntagonist(onOff);
        }
    }

    public void DisableViewModeChangeByUser(bool onOff)
    {
        if (onOff)
        {
            if (m_userViewModeLock != null)
                return;
            // Without a scene no lock is taken and the call returns quietly. Releasing works
            // either way.
            var scene = GetScene();
            if (scene == null)
                return;
            m_userViewModeLock = scene.Camera.GetViewModeChangeByUserLock();
        }
        else
        {
            if (m_userViewModeLock != null)
            {
                m_userViewModeLock.Dispose();
                m_userViewModeLock = null;
            }
        }
    }

    /// <summary>
    /// One busy hold on a view. The first hold on a view (count 0 to 1) swaps the busy display in.
    /// Either the view's Content is replaced by BusyControl, or a configured element is replaced by
    /// an AsyncAwaitHelperControl. The last release swaps it back. Nested holds only change the
    /// count. The view is held through a weak reference, so a forgotten lock does not keep a
    /// discarded view alive; if the view was collected, Dispose does nothing.
    /// </summary>
    public class IProcessorControlKeepBusyControlActiveLock : IDisposable
    {
        private WeakReference<ProcessorViewBase> controlReference;

        public IProcessorControlKeepBusyControlActiveLock(IProcessorView view, bool? isAcceptOrPrepare = null)
        {
            // Nothing is taken when the view is null, when it is not a ProcessorViewBase, or when
            // its processor's settings turn off the busy display. controlReference then stays
            // null, so Dispose is a no-op.
            if (view == null ||
                (view.Processor != null && !view.ProcessorAsyncSettings.ShowBusyControlWhileRunning))
                return;
            var control = view as ProcessorViewBase;

            if (control == null)
                return;

            controlReference = new WeakReference<ProcessorViewBase>(control);
            // ContentChangingActive reads true for the whole swap, so code watching Content
            // changes can tell this swap apart from a real content change.
            using (control.ContentChangingActiveHolder)
            {
                // Only the hold that raises the count to 1 swaps content. Later holds just count.
                if (control.IncrementBusyControlActiveLock() == 1)
                {
                    // Loaded also walks the tree, unconditionally. This walk covers a busy hold
                    // taken before Loaded.
                    if (control._NeedVisualTreeWalk)
                    {
                        VisualTreeConfigurator.Walk(control);
                        control._NeedVisualTreeWalk = false;
                    }
                    if (control.ProcessorAsyncSettings?.ReplaceThisControlWithHelperControlWhileRunning != null)
                    {
                        var frameworkElement = control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning as FrameworkElement;
                        var helperControl = new AsyncAwaitHelperControl();
                        control._TemporaryBusyControl = helperControl;
                        //copy the relevant properties from the frameworkElement
                        double height = frameworkElement.Height;
                        if (double.IsNaN(height))
                            height = frameworkElement.ActualHeight;
                        helperControl.Height = height;
                        //change the height of the cancel button
                        helperControl.CancelButtonHeight = (int)Math.Min(height, 40);
                        helperControl.Margin = frameworkElement.Margin;
                        helperControl.CanBeCanceled = control.ProcessorAsyncSettings.EnableCancel;
                        DockPanel.SetDock(helperControl, DockPanel.GetDock(frameworkElement));
                        helperControl.Init(control.AsyncAwaitHelper);
                        helperControl.ToggleState(false);

                        // The replacement is put at the same index, so a Panel keeps its child
                        // order. ContentControl and ContentPresenter parents get their Content
                        // swapped. For any other parent nothing is swapped, but ContentBackup is
                        // still set.
                        DependencyObject parent = VisualTreeHelper.GetParent(control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning as FrameworkElement);
                        var panel = parent as Panel;
                        if (panel != null)
                        {
                            int index = panel.Children.IndexOf(control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning as UIElement);
                            panel.Children.Remove(control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning as UIElement);
                            parent = VisualTreeHelper.GetParent(control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning as FrameworkElement);
                            Trace.Assert(parent == null, "why is parent still set?");
                            panel.Children.Insert(index, control._TemporaryBusyControl);
                        }
                        else
                        {
                            var contentControl = parent as ContentControl;
                            if (contentControl != null)
                            {
                                contentControl.Content = control._TemporaryBusyControl;
                            }
                            else
                            {
                                var contentPresenter = parent as ContentPresenter;
                                if (contentPresenter != null)
                                {
                                    contentPresenter.Content = control._TemporaryBusyControl;
                                }
                            }
                        }
                        control.ContentBackup = control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning as FrameworkElement;
                        // Other controls are disabled here only when the setting asks for it. The
                        // release path always re-enables them.
                        if (control.ProcessorAsyncSettings.DisableAllOtherWhenReplacingWithHelperControl)
                        {
                            control.AsyncAwaitHelper.ToggleAllOtherControls(control, control._TemporaryBusyControl);
                        }
                   }
                    else if (control.BusyControl == null)
                    {
                        // With no BusyControl, a hold is still counted but nothing is shown. The
                        // assertion and the early return apply only when Viewer.CustomerID is 0.
                        if (Viewer.CustomerID == 0)
                        {
                            Trace.Assert(false, "Why is there no BusyControl?");
                            return;
                        }
                    }
                    else
                    {
                        // isAcceptOrPrepare picks the setting: true uses EnableCancelOnAccept,
                        // false uses EnableCancelOnPrepare, null uses EnableCancel. For example,
                        // null with only EnableCancelOnAccept set gives a busy control that cannot
                        // be cancelled.
                        control.BusyControl.Cancelable = control.ProcessorAsyncSettings != null && (
                            isAcceptOrPrepare == true && control.ProcessorAsyncSettings.EnableCancelOnAccept ||
                            false == isAcceptOrPrepare && control.ProcessorAsyncSettings.EnableCancelOnPrepare ||
                            (null == isAcceptOrPrepare && control.ProcessorAsyncSettings.EnableCancel));

                        control.BusyControl.ProgressBar.Visibility = Visibility.Visible;
                        // The swap happens only when the busy control is not already the content
                        // and has no parent. If it sits elsewhere, for example in the wizard host
                        // grid, it stays there and Content is not replaced.
                        if (control.Content != control.BusyControl.Control)
                        {
                            DependencyObject parent = VisualTreeHelper.GetParent(control.BusyControl.Control);

                            Grid wizardControlHost = (control.IProcessorControlHostExternal as IWizardControls)?.ControlHost;
                            if (Viewer.CustomerID == 0)
                            {
                                Trace.Assert(parent == null || parent == wizardControlHost, "Busy control is already assigned to another parent. This should not happen");
                            }
                            if (parent == null)
                            {
                                control.ContentBackup = control.Content;
                                control.Content = control.BusyControl;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the lock.
        /// </summary>
        public void Dispose()
        {
            // controlReference is null when the constructor bailed out or this lock was already
            // disposed, so a second Dispose does nothing.
            if (controlReference == null)
                return;

            ProcessorViewBase control;
            if (controlReference.TryGetTarget(out control))
            {
                // Cleared before decrementing, so this instance gives back its hold only once.
                controlReference = null;
                //If this is the last lock: Toggle the busy control off.
                if (control.DecrementBusyControlActiveLock() <= 0)
                {
                    using (control.ContentChangingActiveHolder)
                    {
                        // The helper-control path needs both a temporary helper from the take path
                        // and a replacement target still configured. Otherwise the BusyControl
                        // path restores Content.
                        if (control.Processor != null && control.ProcessorAsyncSettings != null && control._TemporaryBusyControl != null && control.ProcessorAsyncSettings.ReplaceThisControlWithHelperControlWhileRunning != null)
                        {
                            control._TemporaryBusyControl.ToggleState(true);

                            control.AsyncAwaitHelper.ToggleAllOtherControls(control, control._TemporaryBusyControl, true);

                            DependencyObject parent = VisualTreeHelper.GetParent(control._TemporaryBusyControl);


                            var panel = parent as Panel;
                            if(panel != null)
                            {
                                int index = panel.Children.IndexOf(control._TemporaryBusyControl);
                                panel.Children.Remove(control._TemporaryBusyControl);
                                panel.Children.Insert(index, control.ContentBackup as FrameworkElement);
                            }
                            else
                            {
                                var contentControl = parent as ContentControl;
                                if(contentControl != null)
                                {
                                    contentControl.Content = control.ContentBackup;
                                }
                                else
                                {
                                    var contentPresenter = parent as ContentPresenter;
                                    if(contentPresenter != null)
                                    {
                                        contentPresenter.Content = control.ContentBackup;
                                    }
                                }
                            }

                        }
                        else if (control.BusyControl == null)
                        {
                            if (Viewer.CustomerID == 0)
                            {
                                Trace.Assert(false, "Why is there no BusyControl?");
                            }
                        }
                        else
                        {
                            // ContentBackup is not cleared after restoring, so a later release
                            // restores the same content again.
                            control.BusyControl.ProgressBar.Visibility = Visibility.Hidden;

                            if (control.ContentBackup != null)
                                control.Content = control.ContentBackup;
                        }
                        // Cleared so the next first hold builds a new helper control.
                        if (control._TemporaryBusyControl != null)
                        {
                            control._TemporaryBusyControl = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the view as busy for good and takes back this lock's count. The content swap is
        /// not undone.
        /// </summary>
        public void KeepBusyForeever()
        {
            ProcessorViewBase control;
            if (controlReference != null && controlReference.TryGetTarget(out control))
            {
                control._KeepBusyControlActiveForeever = true;
                controlReference = null;
                control.DecrementBusyControlActiveLock();
            }
        }
    }

    [NonSerialized]
    private IProcessorControlKeepBusyControlActiveLock _ShowBusyControlLock;

    /// <summary>
    /// A single lock per view, taken by true and released by false; repeated calls do not stack.
    /// </summary>
    public void TemporaryShowBusyControl(bool onOff)
    {
        if (onOff)
        {
            if (_ShowBusyControlLock != null)
                return;
            _ShowBusyControlLock = new IProcessorControlKeepBusyControlActiveLock(this);
            return;
        }

        if (_ShowBusyControlLock != null)
            _ShowBusyControlLock.Dispose();
        _ShowBusyControlLock = null;
    }

    #endregion async/await specific things

    #region IProcessorView members

    [NonSerialized]
    private IDisposable m_ToothSelectionDisabledLock;

    protected bool ToothSelectionDisabled
    {
        get
        {
            // With no jaw this reports disabled, although no lock is held.
            var jaw = ProcessorViewModel.GetJaw();
            if (jaw is null)
                return true;
            return jaw.ToothSelectionDisabled;
        }
        set
        {
            SetToothSelectionDisabled(value);
        }
    }

    public void SetToothSelectionDisabled(bool onOff)
    {
        var jaw = ProcessorViewModel.GetJaw();
        // Without a jaw a request to disable becomes a release, so a lock is never taken without a
        // jaw.
        if (jaw is null)
            onOff = false;

        if (!onOff)
        {
            if (m_ToothSelectionDisabledLock is not null)
            {
                m_ToothSelectionDisabledLock.Dispose();
                m_ToothSelectionDisabledLock = null;
            }
        }
        else
        {
            if (m_ToothSelectionDisabledLock is not null)
                return;
            m_ToothSelectionDisabledLock = jaw.ToothSelectionDisabledLock();
        }
    }

    [NonSerialized]
    private RenderEffectProvider.TruSmileTemporaryDisabledLock _TruSmileTemporaryDisabledLock;

    [NonSerialized]
    private ScanTexturesDisabledLock _ScanTexturesTemporaryDisabledLock;

    [NonSerialized]
    private DistanceToAntagonistVisualizationLock _DistanceToAntagonistTemporaryDisabledLock;

    [NonSerialized]
    private SpaceRulerLock _SpaceRulerTemporaryDisabledLock;

    [NonSerialized]
    private Viewer.ContextMenusDisabledLock m_ContextMenusDisabledLock;

    [NonSerialized]
    private Viewer.SuppressUserInputLock m_SuppressUserInteractionLock;

    [NonSerialized]
    private JawMovementLock m_JawMovementLock;

    [NonSerialized]
    private CameraUtils.ViewModeChangeByUserLock m_userViewModeLock;

    #endregion IProcessorView members

    #region IProcessorControlHost

    internal IProcessorControlHost _ProcessorControlHost;

    /// <summary>
    /// Null when the view model's window object is not a WPF Window.
    /// </summary>
    public Window DentalCADWindow => ProcessorViewModel.DentalCADWindowObject as Window;

    public IDentalCADWindow IDentalCADWindow => DentalCADWindow as IDentalCADWindow;

    public IProcessorControlHost IProcessorControlHostExternal { get => _ProcessorControlHost; set => _ProcessorControlHost = value; }

    /// <summary>
    /// Uses the external host's control when there is one, otherwise the host window.
    /// </summary>
    public Control ProcessorControlHost => _ProcessorControlHost?.ProcessorControlHost ?? ProcessorControlHostWindow;

    /// <summary>
    /// Uses the external host's window when there is one, otherwise the window that contains this
    /// control.
    /// </summary>
    public Window ProcessorControlHostWindow => _ProcessorControlHost?.ProcessorControlHostWindow ?? Window.GetWindow(this);

    public bool IsMainWindowClosingGoingOn
    {
        get
        {
            if (DentalCADWindow is IDentalCADWindow iDentalCad && iDentalCad.IsMainWindowClosingGoingOn)
            {
                return true;
            }

            return false;
        }
    }

    public bool IsInControlHostDialog
    {
        get
        {
            DependencyObject parent = this;
            while ((parent = VisualTreeHelper.GetParent(parent)) != null)
            {
                // Matches by substring of the full type name anywhere up the visual tree.
                if (parent.GetType().ToString().Contains("ControlHostDialog"))
                    return true;
            }

            return false;
        }
    }

    #endregion IProcessorControlHost

    #region IHotkeyHandler

    List<HotkeyDefinition> _hotkeyList;

    /// <summary>
    /// True when any registered Tab definition carries a command. That turns off the built-in tab
    /// switching.
    /// </summary>
    private bool OverridesHotKeyTabDefaultBehavior => _hotkeyList?.Any(definition => definition.Key == Key.Tab && definition.HotkeyCommand != null) == true;

    public void RegisterHotkey(HotkeyDefinition definition)
    {
        // Duplicates are kept. Order decides which definition handles a key first.
        if (_hotkeyList is null)
            _hotkeyList = new List<HotkeyDefinition>();
        _hotkeyList.Add(definition);
    }

    /// <summary>
    /// Ignored while this control or its host window is disabled. Tab and Ctrl+Tab (exactly these
    /// modifiers) switch tabs unless a registered Tab hotkey has a command. Tab is always reported
    /// handled, even when no tab changed.
    /// </summary>
    public virtual bool HandleHotkey(object sender, Key key)
    {
        if (!IsEnabled || null != ProcessorControlHostWindow && false == ProcessorControlHostWindow.IsEnabled)
            return false;

        if (key == Key.Tab
            && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control)
            && !OverridesHotKeyTabDefaultBehavior)
        {
            // Only tab items that are TabItem, not Collapsed, enabled and parented count; Hidden
            // items still count. The first TabControl that is visible and enabled and has such a
            // selectable item wins. Example with A, B, C and B selected: Tab selects C, Tab from C
            // wraps to A, Ctrl+Tab from A wraps to C.
            var visibleTabControlList = UIHelper.FindElementsOfClassTypeInVisualTreeAsT<TabControl>(this);
            foreach (var tabControl in visibleTabControlList)
            {
                if (tabControl is not null && tabControl.IsVisible && tabControl.IsEnabled)
                {
                    TabItem previous = null;
                    TabItem item = null;
                    TabItem first = null;
                    bool getNext = false;
                    foreach (var element in tabControl.Items)
                    {
                        if (element is not TabItem tabItem)
                            continue;

                        if (tabItem.Visibility == Visibility.Collapsed)
                            continue;

                        if (!tabItem.IsEnabled)
                            continue;

                        if (tabItem.Parent is null)
                            continue;

                        if (first is null)
                            first = tabItem;

                        if (getNext)
                        {
                            item = tabItem;
                            break;
                        }
                        if (tabItem.IsSelected)
                        {
                            if (Keyboard.Modifiers == ModifierKeys.Control)
                            {
                                if (previous is not null)
                                {
                                    previous.IsSelected = true;
                                    return true;
                                }
                            }
                            else
                            {
                                getNext = true;
                            }
                        }

                        previous = tabItem;
                    }

                    // The loop reaches this point under Ctrl only when the selected item was the
                    // first one, or when nothing was selected. previous is then the last item,
                    // which gives the wrap-around.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        if (previous is not null)
                        {
                            previous.IsSelected = true;
                            return true;
                        }
                    }
                    else if (item is not null)
                    {
                        item.IsSelected = true;
                        return true;
                    }
                    else if (first is not null)
                    {
                        first.IsSelected = true;
                        return true;
                    }
                }
            }

            return true;
        }

        // Registered hotkeys are tried in registration order; the first definition that handles
        // the key wins.
        if (_hotkeyList is null)
            return false;

        foreach (var definition in _hotkeyList)
        {
            if (definition.TryToHandle(key))
                return true;
        }

        return false;
    }

    #endregion IHotkeyHandler

    #region async toggled event handler implementation

    /// <summary>
    /// toggleOn is true when the run has stopped, so the restrictions are lifted. While the run is
    /// active, every feature its settings do not enable gets a lock. Each TemporaryDisable call
    /// receives IsRunning.
    /// </summary>
    internal virtual void AsyncToggled(object sender, AsyncAwaitHelper.AsyncToggledEventArgs args)
    {
        var toggleOn = !args.IsRunning;

        if (Processor is null)
        {
            return;
        }

        _asyncDisabledControl = args.IsRunning;

        // The status change is raised only when GetAcceptEnabled or GetRejectEnabled gives
        // different results for true and false.
        if (ProcessorViewModelAsViewModelBase?.GetAcceptEnabled(true) != ProcessorViewModelAsViewModelBase?.GetAcceptEnabled(false)
            || ProcessorViewModelAsViewModelBase?.GetRejectEnabled(true) != ProcessorViewModelAsViewModelBase?.GetRejectEnabled(false))
        {
            ProcessorViewModel.RaiseOnStatusChanged();
        }

        //TruSmile temporary disable
        if (!ProcessorAsyncSettings.EnableTruSmile)
        {
            TemporaryDisableTruSmile(!toggleOn);
        }

        if (AsyncAwaitHelper.renderCopies is not null)
        {
            AsyncAwaitHelper.renderCopies.RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth = ProcessorAsyncSettings.RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth;
        }

        // Jaw movement order can be important
        if (toggleOn)
        {
            if (!ProcessorAsyncSettings.EnableJawMovement)
            {
                TemporaryDisableJawMovement(!toggleOn);
            }
            if (!ProcessorAsyncSettings.EnableDistanceToAntagonist)
            {
                TemporaryDisableDistanceToAntagonist(!toggleOn);
            }
        }
        else
        {
            if (!ProcessorAsyncSettings.EnableDistanceToAntagonist)
            {
                TemporaryDisableDistanceToAntagonist(!toggleOn);
            }
            if (!ProcessorAsyncSettings.EnableJawMovement)
            {
                TemporaryDisableJawMovement(!toggleOn);
            }
        }
        //Context Menu
        if (!ProcessorAsyncSettings.EnableContextMenu)
        {
            TemporaryDisableContextMenu(!toggleOn);
        }

        // Viewer object
        if (!ProcessorAsyncSettings.EnableViewerObjectInteraction)
        {
            TemporaryDisableViewerObjectInteraction(!toggleOn);
        }

        // Space Ruler lock
        if (!ProcessorAsyncSettings.EnableSpaceRuler)
        {
            TemporaryDisableSpaceRuler(!toggleOn);
        }

        if (!ProcessorAsyncSettings.EnableOtherProcessorControls)
        {
            // here we get _all_ subwindows, which is also inclusing the duplicate quote project and/or the project management
            if (DentalCADWindow != null)
            {
                foreach (Window window in DentalCADWindow.OwnedWindows)
                {
                    if (window != ProcessorControlHostWindow)
                    {
                        UpdateIsEnabled(window, toggleOn);

                        foreach (Window ownedWindow in window.OwnedWindows)
                        {
                            if (ownedWindow != ProcessorControlHostWindow)
                            {
                                UpdateIsEnabled(ownedWindow, toggleOn);
                            }
                        }
                    }
                }
            }
            else if (Viewer.CustomerID == 0)
            {
                Trace.Assert(false, "Why is DentalCADWindow null? Use ProcessorFactory to create the processor. Or if it is a NestingProcessor please set EnableOtherProcessorControls to true");
            }
        }

        if (ProcessorAsyncSettings.ShowBusyControlWhileRunning)
        {
            // The busy hold is taken when the run starts. On stop it is released, unless
            // KeepBusyControlActive asks to keep it.
            if (!toggleOn)
            {
                if (BusyControl != null)
                    BusyControl.ProgressBar.Visibility = Visibility.Visible;
                TemporaryShowBusyControl(!toggleOn);
            }
            else
            {
                if (BusyControl != null)
                    BusyControl.ProgressBar.Visibility = Visibility.Hidden;

                if (!ProcessorAsyncSettings.KeepBusyControlActive)
                    TemporaryShowBusyControl(!toggleOn);
            }
        }

        // The saved async settings come back only after everything above was decided with the
        // settings that were active during the run.
        if (toggleOn && Processor != null && Processor.RestoreTheseAsyncSettingsAfterToggle != null)
        {
            Processor.RestoreAsyncSettingsNow();
        }
    }

    private void UpdateIsEnabled(Window windowToUpdate, bool enableOrDisable)
    {
        var toolWindow = windowToUpdate as DentalToolWindow;
        if (toolWindow is null)
            return;

        if (toolWindow.Control is IControlHostDialog
            || toolWindow.Control is IWizardControls
            || toolWindow.Control is IRegistration3DTool
            || toolWindow.Control is IToolWindow
            || (toolWindow.Control is IJawMovementControlBase && !ProcessorAsyncSettings.EnableJawMovementControls))
        {
            toolWindow.IsEnabled = enableOrDisable;
        }
    }

    #endregion async toggled event handler implementation

    #region delegate toggler

    public virtual Scene GetScene()
    {
        return Processor?.GetScene();
    }

    /// <summary>
    /// Off clears the gray-out on all parts. On collects the part types the processor may modify on
    /// any tooth. Every part of those types is grayed out unless it is itself a part to modify;
    /// parts of other types get null. Example: only the crown of tooth 11 is modifiable, so the
    /// other crowns get true, that crown gets false, and non-crown parts get null. The scene flag
    /// is true only when some part matched.
    /// </summary>
    private void SetDefaultFreeformGrayOut(bool onOff, bool processorGetsOnlyFirstPartOfTooth)
    {
        // Needs a processor with at least one applicable tooth. Otherwise nothing changes,
        // including the illumination update.
        if (Processor is null || Processor.ApplicableTeeth.Count == 0)
        {
            return;
        }
        var scene = GetScene();
        var jaw = Processor.GetJaw();
        if (!onOff)
        {
            foreach (var part in jaw.AllParts)
            {
                part.IsFreeformingDisallowedGrayOutEnabled = null;
            }
            if (scene is not null)
                scene.IsFreeformingDisallowedGrayOutEnabled = null;
        }
        else
        {
            var partsToFreeform = Processor.GetAllPartsToModify(processorGetsOnlyFirstPartOfTooth);
            var partTypesToGrayOut = new ToothPartTypeCollection();
            //Gather all allowed ToothPartTypes
            foreach (var tooth in Processor.GetJaw().Teeth)
            {
                foreach (var part in Processor.GetAllPartsToModify(tooth, processorGetsOnlyFirstPartOfTooth))
                {
                    if (!partTypesToGrayOut.Contains((ToothPartType)part.PartType))
                        partTypesToGrayOut.Add((ToothPartType)part.PartType);
                }
            }
            bool applyChanges = false;
            foreach (var part in jaw.AllParts)
            {
                part.IsFreeformingDisallowedGrayOutEnabled = null;
                if (partTypesToGrayOut.Contains((ToothPartType)part.PartType))
                {
                    if (!partsToFreeform.Contains(part))
                        part.IsFreeformingDisallowedGrayOutEnabled = true;
                    else
                        part.IsFreeformingDisallowedGrayOutEnabled = false;

                    applyChanges = true;
                }
            }
            if (scene is not null)
                scene.IsFreeformingDisallowedGrayOutEnabled = applyChanges;
        }
        // The illumination is updated for every part in both cases, so a removed gray-out also
        // disappears from view.
        foreach (var part in jaw.AllParts)
        {
            //Apply or remove gray out visually here
            part.updateIlluminationColorToObject3d();
        }
    }

    public void DisableFreeformGrayOut()
    {
        SetDefaultFreeformGrayOut(false, false);
    }

    public void EnableFreeformGrayOut(bool processorGetsOnlyFirstPartOfTooth)
    {
        SetDefaultFreeformGrayOut(true, processorGetsOnlyFirstPartOfTooth);
    }

    #region Viewerobject attribute toggler

    /// <summary>
    /// Remember the vertex coloring flag to restore it after e.g. splitting the tooth parts.
    /// </summary>
    private Dictionary<ToothPart, bool> m_UseVertexColorFlags;

    /// <summary>
    /// Remember the visibility state to restore it after e.g. splitting tooth parts
    /// </summary>
    private Dictionary<ToothPart, bool> m_Visibilities;

    /// <summary>
    /// Remember the visibility state of all other ViewerObjects to restore it after e.g. splitting tooth parts
    /// </summary>
    private Dictionary<ViewerObject, bool> m_VisibilitiesViewerObjects;

    /// <summary>
    /// static backup helper for <see cref="m_UseVertexColorFlags"/>
    /// </summary>
    private static Dictionary<ToothPart, bool> m_UseVertexColorFlagsPostponed = null;

    /// <summary>
    /// static backup helper for <see cref="m_Visibilities"/>
    /// </summary>
    private static Dictionary<ToothPart, bool> m_VisibilitiesPostponed = null;

    /// <summary>
    /// static backup helper for <see cref="m_VisibilitiesViewerObjects"/>
    /// </summary>
    private static Dictionary<ViewerObject, bool> m_VisibilitiesViewerObjectsPostponed = null;

    private Dictionary<ToothPart, double> m_InitialOpacities = null;
    private Dictionary<ViewerObject, double> m_InitialOpacitiesViewerObjects = null;
    private Dictionary<ToothPart, bool> m_InitialVisibilities = null;
    private Dictionary<ViewerObject, bool> m_InitialVisibilitiesViewerObjects = null;

    private Dictionary<ToothPart, double> m_PreparedOpacities = null;
    private Dictionary<ViewerObject, double> m_PreparedOpacitiesViewerObjects = null;
    private Dictionary<ToothPart, bool> m_PreparedVisibilities = null;
    private Dictionary<ViewerObject, bool> m_PreparedVisibilitiesViewerObjects = null;

    private Dictionary<ToothPart, double> m_Opacities = null;
    private Dictionary<ViewerObject, double> m_OpacitiesViewerObjects = null;

    /// <summary>
    /// static backup helper for <see cref="m_Opacities"/>
    /// </summary>
    private static Dictionary<ToothPart, double> m_OpacitiesPostponed = null;

    /// <summary>
    /// static backup helper for <see cref="m_OpacitiesViewerObjects"/>
    /// </summary>
    private static Dictionary<ViewerObject, double> m_OpacitiesViewerObjectsPostponed = null;

    protected double OpacityForEditing => 0.5;
    protected double OpacityForNoMouseCollision => 0.5;

    /// <summary>
    /// Remember whether mouse can collide with a certain ToothPart
    /// </summary>
    private Dictionary<ToothPart, MouseColliderState> m_InvisibleForMouse;

    /// <summary>
    /// Remember whether mouse can collide with a certain ViewerObject from another group
    /// </summary>
    private Dictionary<ViewerObject, MouseColliderState> m_InvisibleForMouseViewerObjects;

    public void SaveUseVertexColoringFlags()
    {
        // ApplicableTeeth must not be empty; First() throws InvalidOperationException otherwise.
        // All parts of that tooth's jaw are saved.
        foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllParts)
        {
            SaveUseVertexColoringFlag(part);
        }
    }

    public void SaveUseVertexColoringFlag(ToothPart part)
    {
        if (part is null)
        {
            return;
        }

        if (m_UseVertexColorFlags is null)
        {
            m_UseVertexColorFlags = new Dictionary<ToothPart, bool>();
        }

        // The first saved value per part is kept, so a restore returns the state from before the
        // first save.
        lock (m_UseVertexColorFlags)
        {
            if (!m_UseVertexColorFlags.ContainsKey(part))
            {
                m_UseVertexColorFlags[part] = part.UseVertexColoring;
            }
        }
    }

    /// <summary>
    /// The backups are kept, so this restore can be repeated.
    /// </summary>
    public void RestoreUseVertexColoringFlags()
    {
        if (m_UseVertexColorFlags != null)
        {
            foreach (var part in m_UseVertexColorFlags.Keys)
            {
                part.UseVertexColoring = m_UseVertexColorFlags[part];
            }
        }
    }

    /// <summary>
    /// Saves the visibility of a specific part in the m_Visibilities private class field.
    /// </summary>
    /// <param name="part">Part which visibility has to be saved("Processor.ApplicableTeeth.First()" is normaly needed here)</param>
    public void SaveVisibilityFlag(ToothPart part, bool overwriteExisting)
    {
        if (part is null)
        {
            return;
        }

        if (m_Visibilities is null)
        {
            m_Visibilities = new Dictionary<ToothPart, bool>();
        }
        lock (m_Visibilities)
        {
            // With overwriteExisting false, the earliest saved value is kept.
            if (overwriteExisting || !m_Visibilities.ContainsKey(part))
            {
                m_Visibilities[part] = part.Visible;
            }
        }
    }

    public void SaveVisibilityFlag(ToothPart part)
    {
        SaveVisibilityFlag(part, false);
    }

    public void SaveVisibilityFlags()
    {
        SaveVisibilityFlags(false);
    }

    /// <summary>
    /// Saves the visibility of all parts in the m_Visibilities private class field.
    /// </summary>
    public void SaveVisibilityFlags(bool alsoSaveForViewerObjectsVisibleInGroupSelector)
    {
        if (Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return;
        }

        // Replaces the whole backup. Earlier single-part saves and any values handed over from the
        // previous view are discarded.
        m_Visibilities = new Dictionary<ToothPart, bool>();
        lock (m_Visibilities)
        {
            foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllParts)
            {
                m_Visibilities[part] = part.Visible;
            }
        }
        // The full snapshot is kept because UpdateVisibilityFlag removes unchanged entries from
        // m_Visibilities and rebuilds it from this snapshot each time.
        m_InitialVisibilities = new(m_Visibilities);

        if (alsoSaveForViewerObjectsVisibleInGroupSelector)
        {
            // With no scene or no viewer objects, the viewer-object backup and its snapshot are
            // left as they were.
            if (GetScene() == null || GetScene().ViewerObjects.Count < 1)
            {
                return;
            }

            m_VisibilitiesViewerObjects = new Dictionary<ViewerObject, bool>();
            lock (m_VisibilitiesViewerObjects)
            {
                foreach (var viewerObject in GetScene().ViewerObjects)
                {
                    // Only grouped objects count: those with a VisibilityGroupName that are not
                    // ToothParts.
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart))
                    {
                        m_VisibilitiesViewerObjects[viewerObject] = viewerObject.Visible;
                    }
                }
            }
            m_InitialVisibilitiesViewerObjects = new(m_VisibilitiesViewerObjects);
        }
    }

    /// <summary>
    /// Restores previously saved visibilities (with <see cref="SaveVisibilityFlags()"/>, or 
    /// <see cref="SaveVisibilityFlag(ToothPart)"/>) for ToothParts. By default restorations for other
    /// ViewerObjects are not executed.
    /// </summary>
    public virtual void RestoreVisibilityFlags()
    {
        RestoreVisibilityFlags(false);
    }

    /// <summary>
    /// Restores previously saved visibilities (with <see cref="SaveVisibilityFlags(bool)"/>, or <br/>
    /// <see cref="SaveVisibilityFlag(ToothPart)"/> for ToothParts.
    /// </summary>
    /// <param name="alsoRestoreForViewerObjectsVisibleInGroupSelector">Set to true if visibility of
    /// ViewerObjects visible in one or more GroupSelectorControls shall also be restored.</param>
    public void RestoreVisibilityFlags(bool alsoRestoreForViewerObjectsVisibleInGroupSelector)
    {
        // Entries the user changed after the last UpdateVisibilityFlag are dropped first, so the
        // restore keeps manual changes. ViewerObjects are restored only on request.
        UpdateVisibilityFlagsManualyChanged();

        if (m_Visibilities != null)
        {
            foreach (var part in m_Visibilities.Keys)
            {
                part.Visible = m_Visibilities[part];
            }
        }

        if (alsoRestoreForViewerObjectsVisibleInGroupSelector && m_VisibilitiesViewerObjects != null)
        {
            foreach (var viewerObject in m_VisibilitiesViewerObjects.Keys)
            {
                viewerObject.Visible = m_VisibilitiesViewerObjects[viewerObject];
            }
        }
    }

    /// <summary>
    /// Restores the visibility of a specific part so that it looks like it was before it was changed.
    /// Exactly Restores the saved state of a specific backuped Visibilty flag of a specific ToothPart <see cref="SaveVisibilityFlag(ToothPart)"/>
    /// </summary>
    /// <param name="p">Part which visibility has to be restored("Processor.ApplicableTeeth.First()" is mostly used</param>
    /// <returns>Return true if the change has taken place, else returns false</returns>
    public bool RestoreVisibilityFlag(ToothPart p)
    {
        if (p is null)
        {
            return false;
        }
        if (m_Visibilities != null && m_Visibilities.ContainsKey(p))
        {
            p.Visible = m_Visibilities[p];
            return true;
        }

        return false;
    }

    /// <summary>
    /// When applying comp processing from braces processors the transparency and visibility backups were deleted multiple times,
    /// although requiring their current state. Hence we needed to postpone such calls.
    /// </summary>
    public void PostponeVisibilityAndTransparencyBackupsToNextProcessor()
    {
        if (m_Opacities is not null)
        {
            m_OpacitiesPostponed ??= new();
            foreach (var kvp in m_Opacities)
            {
                m_OpacitiesPostponed[kvp.Key] = kvp.Value;
            }
            m_Opacities = null;
        }
        if (m_OpacitiesViewerObjects is not null)
        {
            m_OpacitiesViewerObjectsPostponed ??= new();
            foreach (var kvp in m_OpacitiesViewerObjects)
            {
                m_OpacitiesViewerObjectsPostponed[kvp.Key] = kvp.Value;
            }
            m_OpacitiesViewerObjects = null;
        }
        if (m_Visibilities is not null)
        {
            m_VisibilitiesPostponed ??= new();
            foreach (var kvp in m_Visibilities)
            {
                m_VisibilitiesPostponed[kvp.Key] = kvp.Value;
            }
            m_Visibilities = null;
        }
        if (m_VisibilitiesViewerObjects is not null)
        {
            m_VisibilitiesViewerObjectsPostponed ??= new();
            foreach (var kvp in m_VisibilitiesViewerObjects)
            {
                m_VisibilitiesViewerObjectsPostponed[kvp.Key] = kvp.Value;
            }
            m_VisibilitiesViewerObjects = null;
        }
        if (m_UseVertexColorFlags is not null)
        {
            m_UseVertexColorFlagsPostponed ??= new();
            foreach (var kvp in m_UseVertexColorFlags)
            {
                m_UseVertexColorFlagsPostponed[kvp.Key] = kvp.Value;
            }
            m_UseVertexColorFlags = null;
        }

        ClearPostponedVisibilityAndTransparencyBackupsShallBeCalledInDispose = false;
    }

    /// <summary>
    /// The fields are static, so this affects every later view.
    /// </summary>
    public static void ClearPostponedVisibilityAndTransparencyBackups()
    {
        m_OpacitiesPostponed = null;
        m_OpacitiesViewerObjectsPostponed = null;
        m_VisibilitiesPostponed = null;
        m_VisibilitiesViewerObjectsPostponed = null;
        m_UseVertexColorFlagsPostponed = null;
    }

    /// <summary>
    /// Assens whether the user manually modified opacities while visibity flags were up to get restored on dispose
    /// </summary>
    private void UpdateTransparencyFlagsManualyChanged()
    {
        if (m_Opacities != null && m_PreparedOpacities != null)
        {
            lock (m_Opacities)
            {
                // A copy of the keys is iterated, because removing entries while enumerating the
                // dictionary would throw InvalidOperationException.
                foreach (var part in new List<ToothPart>(m_Opacities.Keys))
                {
                    if (m_Opacities != null && m_PreparedOpacities.ContainsKey(part) && m_PreparedOpacities[part] != part.Opacity)
                    {
                        m_Opacities.Remove(part);
                    }
                }
            }
        }
        if (m_OpacitiesViewerObjects != null && m_PreparedOpacitiesViewerObjects != null)
        {
            lock (m_OpacitiesViewerObjects)
            {
                foreach (var viewerObject in new List<ViewerObject>(m_OpacitiesViewerObjects.Keys))
                {
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart) &&
                        m_OpacitiesViewerObjects != null && m_PreparedOpacitiesViewerObjects.ContainsKey(viewerObject) &&
                        m_PreparedOpacitiesViewerObjects[viewerObject] != viewerObject.Opacity)
                    {
                        m_OpacitiesViewerObjects.Remove(viewerObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Assens whether the user manually modified visibilites while visibity flags were up to get restored on dispose
    /// </summary>
    private void UpdateVisibilityFlagsManualyChanged()
    {
        // The same rule as for opacities, applied to visibilities.
        if (m_Visibilities != null && m_PreparedVisibilities != null)
        {
            lock (m_Visibilities)
            {
                foreach (var part in new List<ToothPart>(m_Visibilities.Keys))
                {

                    if (m_Visibilities != null && m_PreparedVisibilities.ContainsKey(part) && m_PreparedVisibilities[part] != part.Visible)
                    {
                        m_Visibilities.Remove(part);
                    }
                }
            }
        }
        if (m_VisibilitiesViewerObjects != null && m_PreparedVisibilitiesViewerObjects != null)
        {
            lock (m_VisibilitiesViewerObjects)
            {
                foreach (var viewerObject in new List<ViewerObject>(m_VisibilitiesViewerObjects.Keys))
                {
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart) &&
                        m_VisibilitiesViewerObjects != null && m_PreparedVisibilitiesViewerObjects.ContainsKey(viewerObject) && m_PreparedVisibilitiesViewerObjects[viewerObject] != viewerObject.Visible)
                    {
                        m_VisibilitiesViewerObjects.Remove(viewerObject);
                    }
                }
            }
        }
    }

    public void UpdateTransparencyAndVisibilityFlag()
    {
        // Runs on Loaded, so the prepared states match what the screen starts with.
        UpdateVisibilityFlag();
        UpdateTransparencyFlag();

    }

    /// <summary>
    /// Assens whether the user manually modified any opacity and def. that this is the normal state before having modified this opacity visibility
    /// after that ensures this normal backuped or reset state will be restored even if the opacity.visible check is set to yes, thus impeading restoring
    /// tooth parts (although their opacity is still zero after next csg pre-process). This is the case if this function was called between having first modified an
    /// turn off visibility and checking that this opacity 0 ceckbox afterwards in the Viewer object property.
    /// </summary>
    /// <returns>Nothing, it only updates local class field of this backup helper object.</returns>
    public void UpdateTransparencyFlag()
    {
        if (Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return;
        }
        if (m_InitialOpacities != null)
        {
            m_Opacities = new(m_InitialOpacities);
        }
        if (m_Opacities != null)
        {
            // Rebuilt on each call, so it holds only the values from the last update.
            m_PreparedOpacities = new Dictionary<ToothPart, double>();

            lock (m_Opacities)
            {
                foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllParts)
                {
                    if (m_Opacities != null && m_Opacities.ContainsKey(part))
                    {
                        if (m_Opacities[part] == part.Opacity)
                        {
                            //...remove the backup of this opacity, since the info is not considered in the csg preprocessing
                            m_Opacities.Remove(part);
                        }
                        else
                        {
                            m_PreparedOpacities[part] = part.Opacity;
                        }
                    }
                }
            }
        }
        if (m_InitialOpacitiesViewerObjects != null)
        {
            m_OpacitiesViewerObjects = new(m_InitialOpacitiesViewerObjects);
        }
        if (m_OpacitiesViewerObjects != null)
        {
            m_PreparedOpacitiesViewerObjects = new Dictionary<ViewerObject, double>();

            lock (m_OpacitiesViewerObjects)
            {
                foreach (var viewerObject in GetScene().ViewerObjects)
                {
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart) &&
                        m_OpacitiesViewerObjects != null && m_OpacitiesViewerObjects.ContainsKey(viewerObject))
                    {
                        if (m_OpacitiesViewerObjects[viewerObject] == viewerObject.Opacity)
                        {
                            //...remove the backup of this opacity, since the info is not considered in the csg preprocessing
                            m_OpacitiesViewerObjects.Remove(viewerObject);
                        }
                        else
                        {
                            m_PreparedOpacitiesViewerObjects[viewerObject] = viewerObject.Opacity;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Assens whether the user manually modified any visibility and def. that this is the normal state before having modified this visibility
    /// after that ensures this normal backuped or reset state will be restored even if the visibility.visible check is set to yes, thus impeading restoring
    /// tooth parts (although their visibility is still zero after next csg pre-process). This is the case if this function was called between having first modified an
    /// turn off visibility and checking that this visibility 0 ceckbox afterwards in the Viewer object property.
    /// </summary>
    /// <returns>Nothing, it only updates local class field of this backup helper visibility.</returns>
    public void UpdateVisibilityFlag()
    {
        if (Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return;
        }

        if (m_InitialVisibilities != null)
        {
            m_Visibilities = new(m_InitialVisibilities);
        }
        if (m_Visibilities != null)
        {
            m_PreparedVisibilities = new Dictionary<ToothPart, bool>();

            lock (m_Visibilities)
            {
                foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllParts)
                {
                    if (m_Visibilities != null && m_Visibilities.ContainsKey(part))
                    {
                        if (m_Visibilities[part] == part.Visible)
                        {
                            //...remove the backup of this visibility, since the info is not considered in the csg preprocessing and buggering the app:
                            //if the visibility switch is set to yes again in the viewer object explorer, Recreated or Meanwhile Split Tooth Parts are not restored correctly!
                            m_Visibilities.Remove(part);
                        }
                        else
                        {
                            m_PreparedVisibilities[part] = part.Visible;
                        }
                    }
                }
            }
        }
        if (m_InitialVisibilitiesViewerObjects != null)
        {
            m_VisibilitiesViewerObjects = new(m_InitialVisibilitiesViewerObjects);
        }
        if (m_VisibilitiesViewerObjects != null)
        {
            m_PreparedVisibilitiesViewerObjects = new Dictionary<ViewerObject, bool>();

            lock (m_VisibilitiesViewerObjects)
            {
                foreach (var viewerObject in GetScene().ViewerObjects)
                {
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart) &&
                        m_VisibilitiesViewerObjects != null && m_VisibilitiesViewerObjects.ContainsKey(viewerObject))
                    {
                        if (m_VisibilitiesViewerObjects[viewerObject] == viewerObject.Visible)
                        {
                            //...remove the backup of this visibility, since the info is not considered in the csg preprocessing and buggering the app:
                            //if the visibility switch is set to yes again in the viewer object explorer, Recreated or Meanwhile Split Tooth Parts are not restored correctly!
                            m_VisibilitiesViewerObjects.Remove(viewerObject);
                        }
                        else
                        {
                            m_PreparedVisibilitiesViewerObjects[viewerObject] = viewerObject.Visible;
                        }
                    }
                }
            }
        }
    }

    ///<summary><br/>
    /// **** SaveTransparencyAndMouseColliderFlags **************************
    /// <br/><br/>
    /// Saves the opacity and the mouse collider state of all parts. Depending on the calling process (e.g. imt or gma) it is <br/>
    /// needed to to save these of other viewer objects that can be made visible and <br/>
    /// invisible in the group selector object explorer as well.<br/>
    /// </summary>
    public void SaveTransparencyAndMouseColliderFlag()
    {
        SaveTransparencyAndMouseColliderFlag(false);
    }

    public void SaveTransparencyAndMouseColliderFlag(bool alsoSaveForViewerObjectsVisibleInGroupSelector)
    {
        // Opacity is saved first, then the mouse-collider state.
        SaveTransparencyFlag(alsoSaveForViewerObjectsVisibleInGroupSelector);
        SaveMouseColliderFlag(alsoSaveForViewerObjectsVisibleInGroupSelector);
    }

    ///<summary><br/>
    /// **** SaveTransparencyFlags **************************
    /// <br/><br/>
    /// Saves the opacity of all parts in the m_Opacities private class <br/>
    /// field. Depending on the calling process (e.g. imt or gma) it is <br/>
    /// needed to to save opacity of other viewer objects that can be made visible and <br/>
    /// invisible in the group selector object explorer as well.<br/>
    /// </summary>
    public void SaveTransparencyFlag()
    {
        SaveTransparencyFlag(false);
    }

    public void SaveTransparencyFlag(bool alsoSaveForViewerObjectsVisibleInGroupSelector)
    {
        if (Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return;
        }

        // Replaces the whole backup and the initial snapshot; see SaveVisibilityFlags.
        m_Opacities = new Dictionary<ToothPart, double>();
        lock (m_Opacities)
        {
            foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllParts)
            {
                m_Opacities[part] = part.Opacity;
            }
        }
        m_InitialOpacities = new(m_Opacities);

        if (alsoSaveForViewerObjectsVisibleInGroupSelector)
        {
            if (GetScene() == null || GetScene().ViewerObjects.Count < 1)
            {
                return;
            }

            m_OpacitiesViewerObjects = new Dictionary<ViewerObject, double>();
            lock (m_OpacitiesViewerObjects)
            {
                foreach (var viewerObject in GetScene().ViewerObjects)
                {
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart))
                    {
                        m_OpacitiesViewerObjects[viewerObject] = viewerObject.Opacity;
                    }
                }
            }
            m_InitialOpacitiesViewerObjects = new(m_OpacitiesViewerObjects);
        }
    }

    ///<summary><br/>
    /// **** SaveMouseColliderFlags **************************
    /// <br/><br/>
    /// Saves the mouse collider state of all parts in the m_InvisibleForMouse private class <br/>
    /// field. Depending on the calling process (e.g. imt or gma) it is <br/>
    /// needed to to save the state of other viewer objects that can be made visible and <br/>
    /// invisible in the group selector object explorer as well.<br/>
    /// </summary>
    public void SaveMouseColliderFlag()
    {
        SaveMouseColliderFlag(false);
    }

    public void SaveMouseColliderFlag(bool alsoSaveForViewerObjectsVisibleInGroupSelector)
    {
        if (Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return;
        }

        // No initial snapshot is kept for mouse-collider states, and their restore does not check
        // for manual changes.
        m_InvisibleForMouse = new Dictionary<ToothPart, MouseColliderState>();
        lock (m_InvisibleForMouse)
        {
            foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllParts)
            {
                m_InvisibleForMouse[part] = part.IsMouseCollider;
            }
        }

        if (alsoSaveForViewerObjectsVisibleInGroupSelector)
        {
            if (GetScene() == null || GetScene().ViewerObjects.Count < 1)
            {
                return;
            }

            m_InvisibleForMouseViewerObjects = new Dictionary<ViewerObject, MouseColliderState>();

            lock (m_InvisibleForMouseViewerObjects)
            {
                //Get names of the viewer objects that are made visisble or invisible with the group selector tool in the object explorer.
                foreach (var viewerObject in GetScene().ViewerObjects)
                {
                    if (!string.IsNullOrEmpty(viewerObject.VisibilityGroupName) && !(viewerObject is ToothPart))
                    {
                        m_InvisibleForMouseViewerObjects[viewerObject] = viewerObject.IsMouseCollider;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Saves the transparency and the MouseCollider state of a specific part.
    /// </summary>
    /// <param name="p">Part which transparency has to be saved("Processor.ApplicableTeeth.First()" is normaly needed here)</param>
    public bool SaveTransparencyAndMouseColliderFlag(ToothPart p, bool overwriteExisting)
    {
        // && short-circuits. When the opacity was already saved and overwriteExisting is false,
        // the collider state is not saved either and false is returned.
        return SaveTransparencyFlag(p, overwriteExisting) && SaveMouseColliderFlag(p, overwriteExisting);
    }

    /// <summary>
    /// Saves the opacity of a specific part in the m_Opacities private class field.
    /// </summary>
    /// <param name="p">Part which transparency has to be saved("Processor.ApplicableTeeth.First()" is normaly needed here)</param>
    public bool SaveTransparencyFlag(ToothPart p, bool overwriteExisting)
    {
        if (p is null || Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return false;
        }

        if (m_Opacities is null)
        {
            m_Opacities = new Dictionary<ToothPart, double>();
        }

        lock (m_Opacities)
        {
            if (overwriteExisting || !m_Opacities.ContainsKey(p))
            {
                m_Opacities[p] = p.Opacity;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Saves the MouseCollider state of a specific part in the m_InvisibleForMouse private class field.
    /// </summary>
    /// <param name="p">Part which transparency has to be saved("Processor.ApplicableTeeth.First()" is normaly needed here)</param>
    public bool SaveMouseColliderFlag(ToothPart p, bool overwriteExisting)
    {
        if (p is null || Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return false;
        }

        if (m_InvisibleForMouse is null)
        {
            m_InvisibleForMouse = new Dictionary<ToothPart, MouseColliderState>();
        }

        lock (m_InvisibleForMouse)
        {
            if (overwriteExisting || !m_InvisibleForMouse.ContainsKey(p))
            {
                m_InvisibleForMouse[p] = p.IsMouseCollider;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copies the saved opacity + visibility state of an old part to a new part.
    /// </summary>
    public void CopyTransparencyVilibilityFlagFromOldPart(ToothPart oldPart, ToothPart newPart)
    {
        if (oldPart is null || newPart is null)
        {
            return;
        }

        if (m_Opacities != null)
        {
            lock (m_Opacities)
            {
                if (m_Opacities.TryGetValue(oldPart, out var opacity))
                {
                    m_Opacities[newPart] = opacity;
                }
            }
        }
        if (m_Visibilities != null)
        {
            lock (m_Visibilities)
            {
                if (m_Visibilities.TryGetValue(oldPart, out var visibility))
                {
                    m_Visibilities[newPart] = visibility;
                }
            }
        }
    }

    ///<summary><br/>
    /// **** RestoreMouseColliderFlag **************************
    /// <br/><br/>
    /// Restores the saved Mouse Collider state of all parts after they`ve
    /// been disabled for the group selector.
    /// </summary>
    public void RestoreMouseColliderFlag()
    {
        RestoreMouseColliderFlag(false);
    }

    /// <summary>
    /// Restores without the manual-change check used for opacity and visibility.
    /// </summary>
    public void RestoreMouseColliderFlag(bool alsoRestoreForViewerObjectsVisibleInGroupSelector)
    {
        if (m_InvisibleForMouse != null)
        {
            foreach (var part in m_InvisibleForMouse.Keys)
            {
                part.IsMouseCollider = m_InvisibleForMouse[part];
            }
        }
        if (alsoRestoreForViewerObjectsVisibleInGroupSelector && m_InvisibleForMouseViewerObjects != null)
        {
            foreach (var viewerObject in m_InvisibleForMouseViewerObjects.Keys)
            {
                viewerObject.IsMouseCollider = m_InvisibleForMouseViewerObjects[viewerObject];
            }
        }
    }

    public void RestoreMouseColliderFlag(ToothPart part)
    {
        if (part is null)
        {
            return;
        }

        if (m_InvisibleForMouse != null && m_InvisibleForMouse.ContainsKey(part))
        {
            part.IsMouseCollider = m_InvisibleForMouse[part];
        }
    }

    public void RestoreTransparencyAndMouseColliderFlag()
    {
        RestoreTransparencyAndMouseColliderFlag(false);
    }

    public void RestoreTransparencyAndMouseColliderFlag(bool alsoRestoreForViewerObjectsVisibleInGroupSelector)
    {
        RestoreTransparencyFlag(alsoRestoreForViewerObjectsVisibleInGroupSelector);
        RestoreMouseColliderFlag(alsoRestoreForViewerObjectsVisibleInGroupSelector);
    }

    public void RestoreTransparencyFlag(bool alsoRestoreForViewerObjectsVisibleInGroupSelector)
    {
        UpdateTransparencyFlagsManualyChanged();

        if (m_Opacities != null)
        {
            foreach (var part in m_Opacities.Keys)
            {
                part.Opacity = m_Opacities[part];
            }
        }
        if (alsoRestoreForViewerObjectsVisibleInGroupSelector && m_OpacitiesViewerObjects != null)
        {
            foreach (var viewerObject in m_OpacitiesViewerObjects.Keys)
            {
                viewerObject.Opacity = m_OpacitiesViewerObjects[viewerObject];
            }
        }
    }

    public void RestoreTransparencyAndMouseColliderFlag(ToothPart part)
    {
        RestoreTransparencyFlag(part);
        RestoreMouseColliderFlag(part);
    }

    /// <summary>
    /// Restores a single part, without the manual-change check.
    /// </summary>
    public void RestoreTransparencyFlag(ToothPart part)
    {
        if (part is null)
        {
            return;
        }

        if (m_Opacities != null && m_Opacities.ContainsKey(part))
        {
            part.Opacity = m_Opacities[part];
        }
    }

    ///<summary><br/>
    /// **** DisableMouseColliderForType **************************
    /// <br/><br/>
    /// Disables mouse collision detection for all ToothPart objects of a certain type given as 
    /// function parameter <code>type</code>.
    /// </summary>
    public void DisableMouseColliderForType(ToothPartType type)
    {
        if (Processor is null || Processor.ApplicableTeeth.Count < 1)
        {
            return;
        }

        foreach (var part in Processor.ApplicableTeeth.First().Jaw.AllPartsOfType(type))
        {
            part.IsMouseCollider = MouseColliderState.Disabled;
        }
    }

    ///<summary>
    /// Set visibility of a list of given ToothParts to Visible=true.
    /// </summary>
    public virtual ToothPartTypeCollection DefaultVisibleToothParts => new();

    /// <summary>
    /// In case some invisibility ToothParts where not completly specified. 
    /// </summary>
    public virtual JawType DefaultJawTypeForVisibleToothParts => JawType.None;

    /// <summary>
    /// In case some visibility ViewerObjects are required
    /// </summary>
    public virtual List<Type> DefaultVisibleViewerObjects => new();

    ///<summary>
    /// Disables all ToothParts in the list make them invisible.
    /// </summary>
    public virtual ToothPartTypeCollection DefaultInvisibleToothParts => new();

    /// <summary>
    /// In case some visibility ViewerObjects are required
    /// </summary>
    public virtual List<Type> DefaultInvisibleViewerObjects => new();

    /// <summary>
    /// Key: ToothPartType, Value: Opacity between 0d and 1d
    /// </summary>
    public virtual Dictionary<ToothPartType, double> DefaultOpacitiesToothParts => new();

    /// <summary>
    /// Key: Viewerobject type that shall have specific opacity permanently.: e.g. Wings. Value: Opacity between 0d and 1d.
    /// All ViewerObjects of these types will have this opacity (except for within the group selector box they are currently selected).
    /// </summary>
    public virtual Dictionary<Type, double> DefaultOpacitiesViewerObjects => new();

    /// <summary>
    /// Dictionary that specifies how to set the mouse collider states for tooth parts
    /// </summary>
    public virtual Dictionary<ToothPartType, MouseColliderState> DefaultMouseColliderStatesToothParts => new();

    /// <summary>
    /// Dictionary that specifies how to set the mouse collider states for viewer objects
    /// </summary>
    public virtual Dictionary<Type, MouseColliderState> DefaultMouseColliderStatesViewerObjects => new();

    public void ApplyDefaultVisibilitiesOpacitiesAndMouseColliderStates()
    {
        ApplyDefaultVisibilites();
        ApplyDefaultOpacities();
        ApplyDefaultMouseColliderStates();
    }

    /// <summary>
    /// A visible entry wins over an invisible one. ViewerObjects are matched by exact runtime type,
    /// so subclasses are not matched. Objects in neither list are left untouched.
    /// </summary>
    public void ApplyDefaultVisibilites()
    {
        if (GetScene() is null)
            return;

        DoConsistencyCheckForDefaultVisibilityMechanismParameters();

        foreach (var viewerObject in GetScene().ViewerObjects)
        {
            if (viewerObject is ToothPart)
            {
                var part = viewerObject as ToothPart;
                if (DefaultVisibleToothParts.Contains(part.PartType))
                {
                    (part as ViewerObject).Visible = true;
                    // Listed parts are first made visible, then hidden again on teeth in the jaw
                    // named by DefaultJawTypeForVisibleToothParts. With Upper, they end up visible
                    // on lower teeth only. None hides nothing.
                    if (part.Tooth != null &&
                        ((part.Tooth.IsUpper == true && DefaultJawTypeForVisibleToothParts == JawType.Upper) ||
                         (part.Tooth.IsLower == true && DefaultJawTypeForVisibleToothParts == JawType.Lower)))
                    {
                        (part as ViewerObject).Visible = false;
                    }
                }
                else if (DefaultInvisibleToothParts.Contains(part.PartType))
                {
                    (part as ViewerObject).Visible = false;
                }
            }
            else
            {
                var viewerObjectType = viewerObject.GetType();
                if (DefaultVisibleViewerObjects.Contains(viewerObjectType))
                {
                    viewerObject.Visible = true;
                }
                else if (DefaultInvisibleViewerObjects.Contains(viewerObjectType))
                {
                    viewerObject.Visible = false;
                }
            }
        }
    }

    ///<summary>
    /// Applies opacities with default parameters specified in the properties <see
    /// cref="DefaultOpacitiesToothParts"/> and <see cref="DefaultOpacitiesViewerObjects"/><br/>
    /// Additionally if <code>makeObjectsWithOpacityHigherThan0VisibleAndWith0Invisible</code> is true, objects with
    /// opacities greater 0 will be made visible, whereas objects with opacity 0 become invisible.
    /// </summary>
    public void ApplyDefaultOpacities()
    {
        ApplyDefaultOpacities(false);
    }

    public void ApplyDefaultOpacities(bool makeObjectsWithOpacityHigherThan0VisibleAndWith0Invisible)
    {
        if (GetScene() is null)
            return;

        DoConsistencyCheckForDefaultOpacityMechanismParameters();

        foreach (var viewerObject in GetScene().ViewerObjects)
        {
            if (viewerObject is ToothPart)
            {
                var part = viewerObject as ToothPart;
                if (DefaultOpacitiesToothParts.ContainsKey(part.PartType))
                {
                    ApplyOpacity(part, DefaultOpacitiesToothParts[part.PartType], makeObjectsWithOpacityHigherThan0VisibleAndWith0Invisible);
                }
            }
            else
            {
                var viewerObjectType = viewerObject.GetType();
                if (DefaultOpacitiesViewerObjects.ContainsKey(viewerObjectType))
                {
                    ApplyOpacity(viewerObject, DefaultOpacitiesViewerObjects[viewerObjectType], makeObjectsWithOpacityHigherThan0VisibleAndWith0Invisible);
                }
            }
        }
    }

    /// <summary>
    /// Example with coupling on: 0.3 on a hidden object makes it visible, and 0 on a visible object
    /// hides it. With coupling off, only the opacity changes.
    /// </summary>
    private void ApplyOpacity(ViewerObject vo, double opacity, bool makeObjectsWithOpacityHigherThan0VisibleAndWith0Invisible)
    {
        if (vo is null) return;

        vo.Opacity = opacity;
        if (makeObjectsWithOpacityHigherThan0VisibleAndWith0Invisible)
        {
            if (vo.Visible == false && vo.Opacity > 0f)
            {
                vo.Visible = true;
            }
            else if (vo.Visible == true && vo.Opacity == 0f)
            {
                vo.Visible = false;
            }
        }
    }

    public void ApplyDefaultMouseColliderStates()
    {
        if (GetScene() is null)
            return;

        DoConsistencyCheckForDefaultMouseColliderMechanismParameters();

        foreach (var viewerObject in GetScene().ViewerObjects)
        {
            if (viewerObject is ToothPart)
            {
                var part = viewerObject as ToothPart;
                if (DefaultMouseColliderStatesToothParts.ContainsKey(part.PartType))
                {
                    viewerObject.IsMouseCollider = DefaultMouseColliderStatesToothParts[part.PartType];
                }
            }
            else
            {
                var viewerObjectType = viewerObject.GetType();
                if (DefaultMouseColliderStatesViewerObjects.ContainsKey(viewerObjectType))
                {
                    viewerObject.IsMouseCollider = DefaultMouseColliderStatesViewerObjects[viewerObjectType];
                }
            }
        }
    }

    /// <summary>
    /// Checks run only with a debugger attached. Otherwise conflicting entries are settled by the
    /// visible-first order in ApplyDefaultVisibilites.
    /// </summary>
    private void DoConsistencyCheckForDefaultVisibilityMechanismParameters()
    {
        if (!Debugger.IsAttached)
            return;

        foreach (var visibleToothPart in DefaultVisibleToothParts)
        {
            if (DefaultInvisibleToothParts.Contains(visibleToothPart))
            {
                throw new Exception("Do not add identical ToothPartTypes to DefaultVisibleToothParts AND DefaultInvisibleToothParts");
            }
        }

        foreach (var visibleViewerObjectType in DefaultVisibleViewerObjects)
        {
            if (DefaultInvisibleViewerObjects.Contains(visibleViewerObjectType))
            {
                throw new Exception("Do not add identical types to DefaultVisibleViewerObjects AND DefaultInvisibleViewerObjects");
            }
        }

        // The expression tree yields the property name for the error message.
        Expression<Func<object>> lambda = () => DefaultVisibleViewerObjects;
        DoConsistencyTypeCheckForDefaultViewerObjectMechanismParameters(DefaultVisibleViewerObjects, (lambda.Body as MemberExpression).Member.Name);

        lambda = () => DefaultInvisibleViewerObjects;
        DoConsistencyTypeCheckForDefaultViewerObjectMechanismParameters(DefaultInvisibleViewerObjects, (lambda.Body as MemberExpression).Member.Name);
    }

    private void DoConsistencyCheckForDefaultOpacityMechanismParameters()
    {
        if (!Debugger.IsAttached)
            return;

        foreach (var key in DefaultOpacitiesToothParts.Keys)
        {
            if (DefaultOpacitiesToothParts[key] < 0 || DefaultOpacitiesToothParts[key] > 1)
            {
                throw new Exception("Do not add opacities lower than 0.0 or higher than 1.0 to default ToothPart opacity list");
            }
        }
        foreach (var type in DefaultOpacitiesViewerObjects.Keys)
        {
            if (DefaultOpacitiesViewerObjects[type] < 0 || DefaultOpacitiesViewerObjects[type] > 1)
            {
                throw new Exception("Do not add opacities lower than 0.0 or higher than 1.0 to default ViewerObject opacity list");
            }
        }

        Expression<Func<object>> lambda = () => DefaultOpacitiesViewerObjects;
        DoConsistencyTypeCheckForDefaultViewerObjectMechanismParameters(DefaultOpacitiesViewerObjects.Keys.ToList(), (lambda.Body as MemberExpression).Member.Name);
    }

    private void DoConsistencyCheckForDefaultMouseColliderMechanismParameters()
    {
        if (!Debugger.IsAttached)
            return;

        Expression<Func<object>> lambda = () => DefaultMouseColliderStatesViewerObjects;
        DoConsistencyTypeCheckForDefaultViewerObjectMechanismParameters(DefaultMouseColliderStatesViewerObjects.Keys.ToList(), (lambda.Body as MemberExpression).Member.Name);
    }

    /// <summary>
    /// The base types themselves are rejected, and every entry must derive from ViewerObject. An
    /// empty list passes.
    /// </summary>
    private void DoConsistencyTypeCheckForDefaultViewerObjectMechanismParameters(List<Type> typeList, string listName)
    {
        if (typeList.Contains(typeof(ViewerObject)) || typeList.Contains(typeof(ToothPart)))
        {
            throw new Exception("Do not add ViewerObject or ToothPart as type directly to this List: " + listName);
        }

        if (!typeList.All(voType => voType.IsSubclassOf(typeof(ViewerObject))))
        {
            throw new Exception("Do not add types to this list which are not derived from ViewerObject: " + listName);
        }
    }

    #endregion Viewerobject attribute toggler

    #region TouchScreenButton update

    /// <summary>
    /// Captured at the first show only, so repeated shows keep the original scene values. They stay
    /// set after a restore.
    /// </summary>
    private int? touchScreenButtonVisibilityReset;
    private bool? touchScreenButtonAutoDescReset;
    public static event EventHandler TouchScreenButtonsManuallyEnabled;

    public void UpdateTouchScreenButtonToCustomStates(
        bool showTouchScreenButtons,
        string shiftDescr = "",
        string ctrlDescr = "",
        bool? touchScreenAutoResetToggleButtonsOnLostFocus = null,
        bool dontHideOnViewerFocusLost = false)
    {
        var scene = GetScene();
        if (scene != null)
        {
            // Automatic descriptions are turned off so the given texts are not replaced. The
            // static event is raised with null sender and arguments.
            if (showTouchScreenButtons)
            {
                if (!touchScreenButtonAutoDescReset.HasValue)
                {
                    touchScreenButtonAutoDescReset = scene.SetTouchScreenButtonDescriptionFromFreeformSettingsAutomatically;
                }
                if (!touchScreenButtonVisibilityReset.HasValue)
                {
                    touchScreenButtonVisibilityReset = scene.TouchScreenButtonVisibilityByDefault;
                }

                scene.SetTouchScreenButtonDescriptionFromFreeformSettingsAutomatically = false;
                scene.SetTouchScreenButtonDescription(shiftDescr, ctrlDescr);
                if (dontHideOnViewerFocusLost)
                {
                    scene.TouchScreenButtonVisibilityByDefault = 3;
                }
                else
                {
                    scene.TouchScreenButtonVisibilityByDefault = 2;
                }

                TouchScreenButtonsManuallyEnabled?.Invoke(null, null);
            }
            else
            {
                // Descriptions, finger data and button states are cleared before the captured
                // scene values come back.
                scene.SetTouchScreenButtonDescription("", "");
                scene.TouchScreenResetTouchDownFingerDataNow();
                scene.SetTouchScreenButtonStateAllOff();
                if (touchScreenButtonVisibilityReset.HasValue)
                {
                    scene.TouchScreenButtonVisibilityByDefault = touchScreenButtonVisibilityReset.Value;
                }
                if (touchScreenButtonAutoDescReset.HasValue)
                {
                    scene.SetTouchScreenButtonDescriptionFromFreeformSettingsAutomatically = touchScreenButtonAutoDescReset.Value;
                }
            }

            if (touchScreenAutoResetToggleButtonsOnLostFocus != null)
            {
                // Applied to every viewer, not only this scene's.
                if (Viewer.Viewers != null)
                {
                    foreach (var viewer in Viewer.Viewers)
                    {
                        viewer.TouchScreenAutoResetToggleButtonsOnLostFocus = touchScreenAutoResetToggleButtonsOnLostFocus.Value;
                    }
                }
            }
        }
    }

    public void UpdateTouchScreenButtonResetToDefault()
    {
        // Activation states always go back to Drag. The rest is reset only if a show ever captured
        // the scene values.
        SetTouchScreenButtonActivationStates(TouchScreenButtonActivationStates.Drag, TouchScreenButtonActivationStates.Drag);

        if (!touchScreenButtonAutoDescReset.HasValue)
        {
            return;
        }

        UpdateTouchScreenButtonToCustomStates(false, "", "", true);
    }

    public void SetTouchScreenButtonActivationStates(TouchScreenButtonActivationStates shiftButton, TouchScreenButtonActivationStates ctrlButton)
    {
        var scene = GetScene();
        if (scene != null)
        {
            scene.SetTouchScreenButtonActivationStates(shiftButton, ctrlButton);
        }
    }

    #endregion TouchScreenButton update

    #region INotifyPropertyChanged implementation

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion INotifyPropertyChanged implementation


    /// <summary>
    /// Raised synchronously. It also re-raises the view model's changes under the same names.
    /// </summary>
    protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion delegate toggler
}
