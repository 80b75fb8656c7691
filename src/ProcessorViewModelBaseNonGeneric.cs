using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Services.UI;
using DentalData;
using DentalProcessors.Models.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using DirectoryInfo = System.IO.DirectoryInfo;
using File = System.IO.File;
using TextBox = System.Windows.Controls.TextBox;
using Orientation = System.Windows.Controls.Orientation;
using FontStyles = System.Windows.FontStyles;
using SystemParameters = System.Windows.SystemParameters;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Path = System.IO.Path;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Thickness = System.Windows.Thickness;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Dispatcher = System.Windows.Threading.Dispatcher;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using Cursors = System.Windows.Input.Cursors;
using Visibility = System.Windows.Visibility;
using System.Runtime.CompilerServices;

namespace DentalHelperLib
{
    /// <summary>
    /// Base for processor screens: accept and reject, sync or async, the save-scene veto, wizard
    /// state, termination and dispose cleanup, and usage statistics. Processor storage is left to
    /// derived classes.
    /// </summary>
    public abstract class ProcessorViewModelBaseNonGeneric : IProcessorViewModel, IDisposable, INotifyPropertyChanged, IProcessorViewModelInternal, IProcessorAutoSaveSceneParams
    {
        /// <summary>
        /// Created on first read when none was injected.
        /// </summary>
        internal IUIMessagingService UIMessaging { get { return _UIMessaging ?? (_UIMessaging = new UIWindowsMessagingService()); } set { _UIMessaging = value; } }
        /// <summary>
        /// Not cached. Without an injected provider, every read returns the current
        /// ConfigBase.Translation.
        /// </summary>
        internal ITranslationProvider Translation { get { return _translationProvider ?? DentalConfig.ConfigBase.Translation; } set { _translationProvider = value; } }
        ITranslationProvider _translationProvider;
        IUIMessagingService _UIMessaging;
        public bool IsMVVMProcessor { get; set; } = true;

        /// <summary>
        /// The internal setters let code in this assembly replace the default services.
        /// </summary>
        public IProcessorAutoSaveSceneService SaveSceneService { get; internal set; } = new ProcessorAutoSaveSceneService();
        public IConstructionParamService ConstructionParamService { get; internal set; } = new ConstructionParamService();

        bool base_wasDisposed;
        /// <summary>
        /// Both steps depend on Processor. With none set, no statistics entry is opened and no jaw
        /// events are bound.
        /// </summary>
        public void ViewLoaded()
        {
            ProcessorViewStatisticsLoadNow();

            AddJawSceneEventHandlers();
        }

        public ProcessorViewModelBaseNonGeneric()
        {
        }

        // can be used to store this variable for statistics
        public object LaunchedFromThisControl { get; set; }

        public bool BaseWasDisposed { get { return base_wasDisposed; } }

        protected virtual void Dispose(bool disposing)
        {
            ProcessorViewModelBaseDispose(disposing);
        }
        private void ProcessorViewModelBaseDispose(bool disposing)
        {
            // Set first so that Dispose() can tell the base cleanup ran. From here on the
            // Terminated setter and InvokeRejectAsync also treat the control as gone.
            base_wasDisposed = true;

            // important to dispose in this order
            if (_ProcessorViewStatistics != null)
            {
                _ProcessorViewStatistics.Dispose();
            }
            if (!OnTerminatedOrDisposedDone)
            {
                // If termination already ran OnTerminatedOrDisposed, it is not repeated here.
                OnTerminatedOrDisposed();
            }

            var processor = Processor;
            if (processor != null)
            {
                // Clears the processor's link to this control's async helper so the processor no
                // longer points at it.
                processor.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = null;

                // I run InitMeshAcceleratorsForModifiedParts just before dispose so that next control's Prepare can use the already initialized mesh accelerator quikly
                Jaw jaw = GetJaw();
                // A jaw without a dispatcher, or a call from another thread, skips the
                // initialization.
                if (jaw != null && jaw.Dispatcher != null && jaw.Dispatcher == Dispatcher.CurrentDispatcher)
                    processor.InitMeshAcceleratorsForModifiedParts(); // only in main thread, othrewise hardware accell. intialization problems

                if (processor.IsActiveProcessor)
                    processor.IsActiveProcessor = false;

                // Without AutoDisposeProcessorOnControlDispose the processor outlives this
                // control, and whoever owns it must dispose it.
                if (AutoDisposeProcessorOnControlDispose)
                    processor.Dispose();
            }
            else
            {
                if (Viewer.CustomerID == 0)
                    System.Diagnostics.Trace.Assert(base_wasDisposed, "Processor control of following type does not correctly call base implementation method in its Dispose or called Dispose only after the processor has been cleaned up: " + ObjectForReflection.GetType());

            }

            // This runs after the processor may have been disposed. If GetJaw then returns null,
            // the jaw remembered by AddJawSceneEventHandlers is used to unsubscribe.
            RemoveJawSceneEventHandlers();
        }

        /// <summary>
        /// This Dispose method must be called in order for processors and scenes to clean up their resources.
        /// You can also use use the "using" keyword for this.
        /// </summary>
        public void Dispose()
        {
            // Dispose(bool) is virtual. If an override does not call the base, the flag is still
            // false afterwards and the base cleanup is run below instead.
            Dispose(true);

            if (!base_wasDisposed)
            {
                if (Viewer.CustomerID == 0)
                    System.Diagnostics.Trace.Assert(base_wasDisposed, "Processor control of following type does not correctly call base implementation method in its Dispose: " + ObjectForReflection.GetType());
                ProcessorViewModelBaseDispose(true);
            }
        }

        /// <summary>
        /// One-way latch. It also reads true once the base dispose has run, and it may be set to
        /// true but never back to false.
        /// </summary>
        public bool CleanupDidRunSoNeverReuseThisProcessorControl
        {
            get
            {
                if (_CleanupDidRunSoNeverReuseThisProcessorControl == true)
                    return true;
                return BaseWasDisposed; // in theory this here also works
            } // ATTENTION: keep this true forever
            set
            {
                if (value)
                    _CleanupDidRunSoNeverReuseThisProcessorControl = true;
                else
                {
                    // Setting false is accepted only while the value is still false, where it
                    // changes nothing.
                    if (CleanupDidRunSoNeverReuseThisProcessorControl)
                        throw (new ArgumentOutOfRangeException("You cannot set CleanupDidRunSoNeverReuseThisProcessorControl back to false after it was true"));
                }
            } // ATTENTION: keep this true forever
        }
        private bool _CleanupDidRunSoNeverReuseThisProcessorControl;

        protected bool OnTerminatedOrDisposedDone { get { return _OnTerminatedOrDisposedDone; } }
        private bool _OnTerminatedOrDisposedDone;

        /// <summary>
        /// Overrides should call this base so the done flag gets set. Otherwise it is called again
        /// on every status change while Terminated, and once more on dispose.
        /// </summary>
        protected virtual void OnTerminatedOrDisposed()
        {
            if (_OnTerminatedOrDisposedDone)
                return;
            // The flag is set before the work so a reentrant call returns at once.
            _OnTerminatedOrDisposedDone = true;

            if (_ProcessorViewStatistics != null)
            {
                _ProcessorViewStatistics.Dispose();
            }
        }

        /// <summary>
        /// do not use this, sets the next button label using dependency properties
        /// specify a key of for example key "NextControlLabels.AssumeOrthotic" and it will use the translation that is found under this key
        /// set to null to disable again
        /// </summary>
        public string WizardNextLabelIsCustomizedWithKey
        {
            get { return _wizardNextLabelIsCustomizedWithKey; }
            set
            {
                _wizardNextLabelIsCustomizedWithKey = value;
                RaisePropertyChanged("WizardNextLabelIsCustomizedWithKey");
            }
        }
        private string _wizardNextLabelIsCustomizedWithKey;

        /// <summary>
        /// true will reject the current action if the processor is not already accepted or overwritten using "DisableAutomaticAcceptOrRejectActionOnClose_KeepInLastState" or "EnforceAccept" CustomerOption values
        /// DO NOT USE THIS.
        /// </summary>
        private bool? m_DefautAcceptOrRejectActionOnClose;

        public bool AutoDisposeProcessorOnControlDispose { get; set; }

        /// <summary>
        /// In IProcessorViewModelBase use ObjectForReflection.GetType() instead this.GetType() since otherwise you would get the type of the AnyProcessorControl class
        /// </summary>
        protected virtual object ObjectForReflection { get { return this; } }

        public virtual string Title
        {
            get
            {
                // The key is the processor's full type name plus ".Title"; for example, type A.B
                // reads "A.B.Title".
                if (Processor == null)
                    return Translation["DefaultProcessor.Title"];
                else
                    return Translation[Processor.GetType().ToString() + ".Title"];
            }
        }

        /// <summary>
        /// You probably should not use this, but use IDentalCADWindow instead
        /// </summary>
        public object DentalCADWindowObject { get; private set; }
        object IProcessorViewModelInternal.DentalCADWindowObject { get { return DentalCADWindowObject; } set { DentalCADWindowObject = value; } }
        public IDentalCADWindow IDentalCADWindow { get { return DentalCADWindowObject as IDentalCADWindow; } }

        /// <summary>
        /// The base stores nothing: the getter returns null and the setter is ignored. Derived
        /// classes must override both; until then GetJaw, GetScene, Title and
        /// ReattachExistingProcessor see no processor.
        /// </summary>
        public virtual IProcessor Processor { get { return null; } set { } }


        /// <summary>
        /// You can use this
        /// </summary>
        public DentalProcessors.Models.Interface.IIProcessor IProcessor
        {
            get
            {
                return Processor;
            }
        }


        public virtual Jaw GetJaw()
        {
            var processor = Processor;
            if (processor == null)
                return null;
            return processor.GetJaw();
        }
        public IJaw Jaw => GetJaw();


        public virtual Scene GetScene()
        {
            var processor = Processor;
            if (processor == null)
                return null;
            return processor.GetScene();
        }
        public ProcessorFactory ProcessorFactory { get; private set; }
        ProcessorFactory IProcessorViewModelInternal.ProcessorFactory { get { return ProcessorFactory; } set { ProcessorFactory = value; } }


        /// <summary>
        /// Use AcceptActionDoBackupSynchronizer and RejectActionDoBackupSynchronizer in AcceptAsync and RejectAsync methods instead
        /// </summary>
        /// <param name="onlyFirstPartToModifyForEachTooth"></param>
        /// <param name="undoOnDisposeIfThisWatchDogWasCanceled"></param>
        /// <param name="alsoDeleteAddedPartsOnUndo"></param>
        public BackupUpcomingChangesSynchronizer BackupUpcomingChangesSynchronizer(bool onlyFirstPartToModifyForEachTooth, DentalBaseDotNet.AsyncOperationWatchDog undoOnDisposeIfThisWatchDogWasCanceled = null, bool alsoDeleteAddedPartsOnUndo = true, List<ToothPartType> alsoDeleteAddedPartsOnUndo_restrictToTypes = null)
        {
            // The BackupUpcomingChangesSynchronizer backup object returned by this will do a backup when the disposal point is py passed and it is still active
            // The disposal point is when you call Dispose after you confirmed that the action is saved (which is typically with a 'using' keyword).
            // and it will roll back the editing if it is not saved with awaited call of Dispose function

            return new BackupUpcomingChangesSynchronizer(Processor.GetAllPartsToModify(onlyFirstPartToModifyForEachTooth), true, undoOnDisposeIfThisWatchDogWasCanceled, alsoDeleteAddedPartsOnUndo, GetJaw(), alsoDeleteAddedPartsOnUndo_restrictToTypes);
        }

        #region Async Running processor

        /// <summary>
        /// Also true when only an AsyncAwaitHelper has been assigned, without any async override.
        /// </summary>
        public virtual bool ImplementsAnyAsync { get { return ImplementsAcceptAsync || ImplementsRejectAsync || ImplementsPrepareAsync || ImplementsReattachAsync || AsyncAwaitHelper != null; } }

        /// <summary>
        /// Evaluated by reflection on every read; nothing is cached.
        /// </summary>
        public bool ImplementsAcceptAsync
        {
            get
            {
                // GetMethod by name finds the most derived public AcceptAsync, looked up on
                // ObjectForReflection's type so wrappers report the wrapped control. An override
                // anywhere below this class gives a declaring type that differs from the base
                // definition's. Overloads with the same name would make GetMethod throw
                // AmbiguousMatchException.
                var method = ObjectForReflection.GetType().GetMethod("AcceptAsync");
                return method.GetBaseDefinition().DeclaringType != method.DeclaringType;
            }
        }
        public bool ImplementsRejectAsync
        {
            get
            {
                var method = ObjectForReflection.GetType().GetMethod("RejectAsync");
                return method.GetBaseDefinition().DeclaringType != method.DeclaringType;
            }
        }
        public bool ImplementsPrepareAsync
        {
            get
            {
                var method = ObjectForReflection.GetType().GetMethod("PrepareControlActionAsync");
                var r = method.GetBaseDefinition().DeclaringType != method.DeclaringType;
                // Reading this property can show a developer message box. That happens when an
                // async prepare is paired with only a synchronous reattach override and
                // DoesNotNeedReattachAsync is false.
                if (r && !DoesNotNeedReattachAsync && !ImplementsReattachAsync && ImplementsReattach)
                {
                    UIMessaging.ShowMessageBox("Dear developer. When changing PrepareControlAction to PrepareControlActionAsync also ReattachExistingProcessorAsync has to be used");
                }
                return r;
                
            }
        }
        public bool ImplementsReattach
        {
            get
            {
                var method = ObjectForReflection.GetType().GetMethod("ReattachExistingProcessor");
                return method.GetBaseDefinition().DeclaringType != method.DeclaringType;
            }
        }
        public bool ImplementsReattachAsync
        {
            get
            {
                var method = ObjectForReflection.GetType().GetMethod("ReattachExistingProcessorAsync");
                return method.GetBaseDefinition().DeclaringType != method.DeclaringType;
            }
        }

        /// <summary>
        /// calling Reattach when PrepareControlActionAsync is implemented and DoesNotNeedReattachAsync is false is a bug, always use either ReattachExistingProcessorAsync, or using DoesNotNeedReattachAsync = true and ReattachExistingProcessor
        /// </summary>
        public bool DoesNotNeedReattachAsync { get; set; }

        /// <summary>
        /// sets this value after PrepareControlAction or PrepareControlActionAsync has run to completion and has not crashed
        /// this must be set by every processor who's PrepareControlAction ImplementsAsync
        /// </summary>
        public bool PrepareControlActionRanToCompletion { get; set; }

        internal bool GetAcceptEnabled(bool asyncTaskRunning)
        {
            // While the async helper is in its running GUI state, the stored flag is overridden to
            // false unless the processor's async settings allow accept. This branch needs a
            // processor, since ProcessorAsyncSettings is null without one.
            if (asyncTaskRunning && !ProcessorAsyncSettings.EnableAccept)
                return false;

            return m_AcceptEnabled;
        }
        private bool m_AcceptEnabled = true;
        public bool AcceptEnabled
        {
            get
            {
                return GetAcceptEnabled(AsyncAwaitHelper != null && AsyncAwaitHelper.IsRunningGUIState);
            }
            set
            {
                {
                    // Only the stored flag is compared. Status is raised when it changes, not when
                    // the effective value changes with the async state.
                    if (m_AcceptEnabled != value)
                    {
                        m_AcceptEnabled = value;
                        RaiseOnStatusChanged();
                    }
                }
            }
        }
        internal bool GetRejectEnabled(bool asyncTaskRunning)
        {
            // Same rule as for accept, using the cancel setting.
            if (asyncTaskRunning && !ProcessorAsyncSettings.EnableCancel)
                return false;

            return m_RejectEnabled;
        }
        private bool m_RejectEnabled = true;
        public bool RejectEnabled
        {
            get { return GetRejectEnabled(AsyncAwaitHelper != null && AsyncAwaitHelper.IsRunningGUIState); }
            set
            {
                {
                    if (m_RejectEnabled != value)
                    {
                        m_RejectEnabled = value;
                        RaiseOnStatusChanged();
                    }
                }
            }
        }
        /// <summary>
        /// Initial value of DefautAcceptOrRejectActionOnClose is from CustomerOptions.Instance.DisableAutomaticAcceptOrRejectActionOnClose_KeepInLastState.
        /// During runtime this can be varied.
        /// </summary>
        public bool? DefautAcceptOrRejectActionOnClose { get { return m_DefautAcceptOrRejectActionOnClose; }
            set
            {
                var oldValue = m_DefautAcceptOrRejectActionOnClose; var newValue = value;

                // Nullable comparison, so a change from null to false or to true also raises
                // status.
                if (oldValue != newValue)
                {
                    m_DefautAcceptOrRejectActionOnClose = value;
                    RaiseOnStatusChanged();
                }

            }
        }

        public bool AutoNextAfterPrepare { get; set; }
        public bool AutoBackAfterReattach { get; set; }


        public bool? AskUserOnAcceptOrReject { get; set; }
        private bool m_Terminated;


        // subscribe to this to get notification of changes in
        // if Processor.WizardForm != null use Accept() & Reject() message binding from WizardForm instead

        public event EventHandler<ProcessorStatusChangedEventArgs> OnStatusChanged;

        public virtual bool Accept()
        {
            return true;
        }
        /// <summary>
        /// The base always faults with NotSupportedException; ImplementsAcceptAsync tells callers
        /// whether an override exists.
        /// </summary>
        public virtual async Task<bool> AcceptAsync()
        {
             return await Task.FromException<bool>(new NotSupportedException());
        }

        public bool AskForAccept()
        {
            // Only an explicit false skips the question; null and true both ask.
            if (AskUserOnAcceptOrReject!=null)
            {
                if(AskUserOnAcceptOrReject.Value==false)
                {
                    return true;
                }
            }
            // The generic text is the fallback. A translation keyed by the control's full type
            // name plus ".ProcessorControlAcceptQuestion" replaces it when present.
            string s = Translation["ProcessorControlAcceptQuestion"];
            // check if this class has a specific question
            Translation.TryTranslate(ObjectForReflection.GetType().ToString() + ".ProcessorControlAcceptQuestion", ref s);

            // Only No declines; any other result counts as consent.
            if (UIMessaging.ShowMessageBox(s, Translation["ProcessorControlAccept"], PromptOption.YesNo, PromptImage.Question) == PromptResult.No)
            {
                return false;
            }
            else
                return true;
        }
        /// <summary>
        /// returns true if ok to reject
        /// </summary>
		public bool AskForReject()
		{
			// Only an explicit false skips the question; null and true both ask.
			if (AskUserOnAcceptOrReject != null)
			{
				if (AskUserOnAcceptOrReject.Value == false)
				{
					return true;
				}
			}
            return ShowAskForRejectQuestionNow();
		}

        public bool ShowAskForRejectQuestionNow()
        {
            string s = Translation["ProcessorControlRejectQuestion"];
			// check if this class has a specific question
			Translation.TryTranslate(ObjectForReflection.GetType().ToString() + ".ProcessorControlRejectQuestion", ref s);


			// Only No declines; any other result counts as consent to reject.
			if (UIMessaging.ShowMessageBox(s, Translation["ProcessorControlReject"], PromptOption.YesNo, PromptImage.Question) == PromptResult.No)
			{
				return false;
			}
			else
				return true;
		}

        /// <summary>
        /// true when the processor is not usable anymore due to some conditions not being satisfied in control
        /// was is the current state, i.e. the current state in both cases when termination is pending (TerminationPending == true) or when control was already closed.
        /// </summary>
        public bool Terminated
        {
            get { return m_Terminated; }
            // Ignored once disposed. A change also copies the value into TerminationPending, and a
            // change to true runs OnTerminatedOrDisposed through RaiseOnStatusChanged.
            set
            {
                if (base_wasDisposed)
                {
                    // nothing to do here
                    if (Viewer.CustomerID == 0)
                        System.Diagnostics.Trace.Assert(false, "why was Terminated setter called after control was already disposed?");
                }
                else if (m_Terminated != value)
                {
                    m_Terminated = value;
                    TerminationPending = value;
                    RaiseOnStatusChanged();
                }
            }
        }
        public bool TerminationPending { get; set; }

        /// <summary>
        /// Returns null if the processor was not yet terminated, and reports true or false depending on how control was terminated.
        /// </summary>
        public bool? TerminationBecauseUserClickedAcceptOrNext { get; set; }

        /// <summary>
        /// always set AcceptEnabled = true and RejectEnabled = true
        /// at the end of this method and not in every derived PrepareControlAction method.
        /// </summary>
        public virtual void PrepareControlAction()
        {
        }

        public virtual async Task PrepareControlActionAsync()
        {
            await Task.FromException(new NotSupportedException());
        }
        public void RaiseOnStatusChanged()
        {
            if (OnStatusChanged != null)
                OnStatusChanged(this, new ProcessorStatusChangedEventArgs(AcceptEnabled, RejectEnabled, Terminated));

            // Handlers see the new state before the termination cleanup runs, and that cleanup
            // happens once.
            if (Terminated && !OnTerminatedOrDisposedDone)
                OnTerminatedOrDisposed();
        }

        // called when the processor is switched to or back from this processor control
        public virtual void ReattachExistingProcessor(IProcessor processor)
        {
            // Takes effect only where Processor has an overriding setter.
            Processor = processor;
        }
        public virtual async Task ReattachExistingProcessorAsync(IProcessor processor)
        {
            await Task.FromException(new NotSupportedException());
        }

        /// <summary>
        /// The default reject undoes the processor's action. With no processor it still reports
        /// success.
        /// </summary>
        public virtual bool Reject()
        {
            if (Processor != null)
                Processor.UndoAction();
            return true;
        }

        public virtual async Task<bool> RejectAsync()
        {
            return await Task.FromException<bool>(new NotSupportedException());
        }

        /// <summary>
        /// A counter rather than a bool, because overlapping InvokeRejectAsync calls each enter and
        /// leave on their own.
        /// </summary>
        public bool RejectAsyncIsRunning { get { return _RejectAsyncIsRunning > 0; } }
        private int _RejectAsyncIsRunning = 0;

        private WeakReference<Task<bool>> _LastRejectAsyncTaskRef;
        /// <summary>
        /// Null until a reject result is seen. Once true it is never overwritten, so a later false
        /// result cannot undo a recorded success.
        /// </summary>
        private bool? _RejectAsyncSucceeded = null;
        /// <summary>
        /// Do not call RejectAsync directly, but always call InvokeRejectAsync, it adds some safety for the software, and can be called multiple times safely to see if reject is done at the moments
        /// Always returns true if the processor was terminated or was previously calculated with this method
        /// </summary>
        public async Task<bool> InvokeRejectAsync()
        {
            // Without a RejectAsync override this throws at once, instead of awaiting the
            // NotSupportedException fault of the base RejectAsync.
            if (!ImplementsRejectAsync)
            {
                throw (new InvalidOperationException("Do not call InvokeRejectAsync when ImplementsRejectAsync is false"));
            }
            else
            {
                // Termination, disposal or an earlier recorded success all count as done, so after
                // one success RejectAsync is never run a second time.
                if (Terminated || BaseWasDisposed || _RejectAsyncSucceeded == true)
                {
                    return true;
                }
                else
                {
                    // The counter is raised before any await and lowered in finally.
                    // RejectAsyncIsRunning therefore stays true while any of several overlapping
                    // calls is still inside, and it is restored even when RejectAsync throws.
                    _RejectAsyncIsRunning++;
                    try
                    {
                        Task<bool> existingTask = null;
                        // The last task is held only weakly. If it has been collected, the code
                        // below starts a new RejectAsync as if none had run.
                        _LastRejectAsyncTaskRef?.TryGetTarget(out existingTask);

                        if (existingTask != null)
                        {
                            // A task that finished normally is reused: true ends here, and false
                            // falls through so the reject is tried again.
                            if (existingTask.IsCompleted && !existingTask.IsFaulted && !existingTask.IsCanceled)
                            {
                                var ret = existingTask.Result;

                                if (_RejectAsyncSucceeded != true)
                                    _RejectAsyncSucceeded = ret;

                                if (ret)
                                {
                                    return true;
                                } // else do the reject now again
                            }
                            else if (existingTask.IsFaulted || existingTask.IsCanceled)
                            {
                                // let RejectAsync be run next
                            }
                            else
                            {
                                // A reject still in progress is joined instead of starting a
                                // second one in parallel. Only a false result leads to another
                                // attempt below.
                                var ret = await existingTask;

                                // If the control was terminated or disposed while waiting, the
                                // caller is told the reject is done, whatever the task returned.
                                if (Terminated || BaseWasDisposed)
                                {
                                    return true;
                                }
                                else
                                {
                                    if (_RejectAsyncSucceeded != true)
                                        _RejectAsyncSucceeded = ret;

                                    if (ret)
                                    {
                                        return true;
                                    }
                                    // else do the reject now again
                                }
                            }
                        }

                        {
                            var task = RejectAsync();
                            // The reference is stored before awaiting so that a concurrent call
                            // finds this task and joins it in the branch above.
                            _LastRejectAsyncTaskRef = new WeakReference<Task<bool>>(task);

                            // An exception from RejectAsync propagates to the caller. The stored
                            // task is then faulted, so the next call starts a fresh reject.
                            var ret = await task;
                            if (_RejectAsyncSucceeded != true)
                                _RejectAsyncSucceeded = ret;

                            if (Terminated || BaseWasDisposed)
                            {
                                return true;
                            }
                            else
                            {
                                return ret;
                            }
                        }
                    }
                    finally
                    {
                        _RejectAsyncIsRunning--;
                    }
                }
            }
        }

        public async Task AwaitRejectAsync()
        {
            // Never throws. Failures while waiting are logged and swallowed so that closing
            // continues.
            try
            {
                if (BaseWasDisposed)
                {
                    return;
                }

                // A recorded success skips waiting. Otherwise only a last reject task that is
                // still running is awaited.
                if (!(_RejectAsyncSucceeded == true))
                {
                    // there is no synchronization of state with the reject, it should not happen when reject is not running, right now, so no problem here.
                    await AwaitLastRejectAsyncTask();
                }
                ErrorReporting.AddSessionEvent("LastProcessorControl_AwaitRejectAsync" + ObjectForReflection.GetType() + ")"); // for statistics
            }
            catch (Exception ex)
            {
                // ignore problems in closing the control, but still log the exception
                ErrorReporting.HandleException(new Exception("LastProcessorControl_AwaitRejectAsync" + ObjectForReflection.GetType() + ")", ex), true);
            }
        }
        async Task AwaitLastRejectAsyncTask()
        {
            Task<bool> existingTask = null;
            _LastRejectAsyncTaskRef?.TryGetTarget(out existingTask);

            // Completed, faulted or canceled tasks are not awaited, so their outcome is not logged
            // here.
            if (existingTask != null && !(existingTask.IsCompleted || existingTask.IsFaulted || existingTask.IsCanceled))
            {
                ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_WaitingForRejectAsync" + ObjectForReflection.GetType() + ")"); // for statistics
                                                                                                                                                       // wait for the task to complete
                try
                {
                    var ret = await existingTask;

                    if (BaseWasDisposed)
                    {
                        ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_RejectAsyncCorrectlyDisposed" + ObjectForReflection.GetType() + ")"); // for statistics
                        return;
                    }

                    if (ret)
                    {
                        ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_RejectAsyncSucceeded" + ObjectForReflection.GetType() + ")"); // for statistics
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_RejectAsyncFailed" + ObjectForReflection.GetType() + ")"); // for statistics
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation is logged as a session event; any other exception is logged as
                    // a handled error.
                    if (ex is UserBreakException || ex is OperationCanceledException)
                    {
                        ErrorReporting.AddSessionEvent("LastProcessorControl_UnloadedEvent_RejectAsyncCancelled" + ObjectForReflection.GetType() + ")"); // for statistics
                    }
                    else
                    {
                        ErrorReporting.HandleException(new Exception("LastProcessorControl_UnloadedEvent_RejectAsyncCrashed" + ObjectForReflection.GetType() + ")", ex), true);
                    }
                }
            }
        }

        #endregion

        #region Saving scenes
		/// <summary>
		/// Use this field to store the class that will inherit parts from ToothPart objects returned by ValuesForScene
		/// leave empty or null to not store control that is open when processor was dispose
		/// AutoSaveScenePostFix is called once after the control has finished and after it was removed from dentalcad
		/// </summary>
		public virtual string AutoSaveScenePostFix {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// For easy multi threaded access
        /// </summary>
        public virtual bool AutoSaveSceneAllowed
        {
            get
            {
                return true;
            }
        }

		/// <summary>
		/// disables save scene prompt in cancel and preview operation of processor
		/// </summary>
		public virtual bool DisableSaveScenePrompt { get; protected set; }
        public virtual bool AllowSaveSceneInCurrentState { get { return true; } }


        public bool DisableSaveScenePromptWasEnabledInPreviousWizardStep { get; set; }


        public virtual bool? SaveSceneShallRememberWhenThisControlWasOpen { get; set; }

        /// <summary>
        /// returns true on success, false if skipped because nothing was to auto save, or do to an error, or if the user skipped saving manually
        /// returns null if the cancel option was pressed
        /// the Return value true or false for returning files to save is via the Processor, and the dialog is only shown if SaveSceneInfoDirectoryManagement is not "KeepScenesInDefaultCasedirectory_DontAskUser".
        /// </summary>
        /// <param name="overwriteUsingProcessorTypeTags"></param>
        public bool? AutoSaveSceneToProjectDirForProcessor(bool overwriteUsingProcessorTypeTags = false)
        {
            // Blocks until the async service finishes, with useAwait false and no postfix. Returns
            // null when no SaveSceneService is set, which callers read the same as a cancel.
            return SaveSceneService?.AutoSaveSceneToProjectDirForProcessorAsync(this, overwriteUsingProcessorTypeTags, false, null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// returns true on success, false if skipped because nothing was to auto save, or do to an error, or if the user skipped saving manually
        /// returns null if the cancel option was pressed
        /// the Return value true or false for returning files to save is via the Processor, and the dialog is only shown if SaveSceneInfoDirectoryManagement is not "KeepScenesInDefaultCasedirectory_DontAskUser".
        /// </summary>
        /// <param name="useAwait">Must be while UI thread. useAwait is necessary to know which info to store in ProcessorViewStatisticsIfAny and for that the UI thread is necessary. However the rest could be run before UI thread basically.</param>
        /// <param name="overwriteUsingProcessorTypeTags"></param>
        /// <param name="AutoSaveScenePostfixOrNullForNone"></param>
        public async Task<bool?> AutoSaveSceneToProjectDirForProcessorAsync(
            bool overwriteUsingProcessorTypeTags = false,
            bool useAwait = true,
            string AutoSaveScenePostfixOrNullForNone = null
        )
        {
            return await SaveSceneService?.AutoSaveSceneToProjectDirForProcessorAsync(this, overwriteUsingProcessorTypeTags, useAwait, AutoSaveScenePostfixOrNullForNone);
        }
		#endregion

		public bool? ShowAskSaveModifiedPartsToOutputFilesQuestion(List<ToothPart> modifiedParts)
        {
            // No parts means false, without asking.
            if (modifiedParts == null || modifiedParts.Count == 0)
                return false;

            string msg = SaveModifiedPartsToOutputFilesQuestion_GenerateMessageString(modifiedParts, "SaveModifiedPartsToOutputFilesQuestion", Translation);
            var r = UIMessaging.ShowMessageBox(msg, Title, PromptOption.CancelYesNo, PromptImage.Question);
            // Cancel maps to null, Yes to true, and anything else to false.
            if (r == PromptResult.Cancel)
                return null;
            else return r == PromptResult.Yes;
        }

        public static string SaveModifiedPartsToOutputFilesQuestion_GenerateMessageString(List<ToothPart> modifiedParts, string customMessageKeywordOrNullForDefault=null, ITranslationProvider translation=null)
        {
            // Builds the prompt body: an optional translated header, one line per modified part,
            // then the parts that must also be resaved, marked with "*".
            if (translation == null)
                translation = ConfigBase.Translation;
            if (modifiedParts == null || modifiedParts.Count == 0)
                return "";

            // Null selects the default key; an empty key leaves out the header.
            if(customMessageKeywordOrNullForDefault == null)
                customMessageKeywordOrNullForDefault = "SaveModifiedPartsToOutputFilesQuestion";

            string msg = "";
			if (customMessageKeywordOrNullForDefault.Length > 0)
				msg = translation[customMessageKeywordOrNullForDefault] + "\n\n";

            string prefix = null;

            Jaw jaw = null;
            bool includesTeethParts = false;
            foreach (var p in modifiedParts)
            {
                // A single model builder part switches the resave check below from bill of
                // material to tripod builder info.
                if (ToothPartTypeCollection.ModelBuilderResults.Contains(p.PartType))
                    includesTeethParts = true;

                // The jaw of the first part that has one is used for the whole list.
                if (jaw == null) jaw = p.Jaw;
                var str = p.SaveFileName;
                try
                {
                    var newPrefix = Path.GetDirectoryName(str);
                    // The directory is shown only when it differs from the previous line. For
                    // example, "C:\a\x.stl", "C:\a\y.stl", "C:\b\z.stl" print as "C:\a\x.stl",
                    // "y.stl", "C:\b\z.stl".
                    if (prefix != null && string.Equals(newPrefix, prefix))
                    {
                        str = Path.GetFileName(str);
                    }
                    prefix = newPrefix;
                }
                catch (Exception)
                {
                    // An unparsable path resets the prefix, so the next entry prints in full.
                    prefix = null;
                }


                msg += str + "\n";
            }

            // display additional parts that need to be resaved before bom is allowed to be
            if (jaw != null)
            {
                var additionalPartsToResave = ConstructionInfoFileWriter.FindPartsThatNeedToBeResavedBeforeConstructionInfoExportIsPossible(jaw, includesTeethParts ? ConstructionInfoFileWriter.InfoType.TripodBuilderInfo : ConstructionInfoFileWriter.InfoType.BillOfMaterial, modifiedParts, false);
                if (additionalPartsToResave != null && additionalPartsToResave.Count > 0)
                {
                    foreach (var p in additionalPartsToResave)
                    {
                        var str = p.SaveFileName;
                        try
                        {
                            // The prefix carries over from the modified list. The first starred
                            // part in the same directory as the last modified part therefore shows
                            // only its file name.
                            var newPrefix = Path.GetDirectoryName(str);
                            if (prefix != null && string.Equals(newPrefix, prefix))
                            {
                                str = Path.GetFileName(str);
                            }
                            prefix = newPrefix;
                        }
                        catch (Exception)
                        {
                            prefix = null;
                        }


                        msg += str + "*\n";
                    }

                    msg += "\n";
                    msg += "( * " + translation["PartsThatNeedToBeResavedBeforeConstructionInfoExportIsPossible"] + " )\n";
                }
            }


            return msg;
        }


        /// <summary>
        /// returns true if the processor modifies any parts that must be written to disk in OnAccept
        /// </summary>
        public virtual bool? DoesControlWriteDataToHardDiscOnAccept  (
            bool askUserQuestion
            )
        {
            return false;
        }

        /// <summary>
        /// like DoesControlWriteDataToHardDiscOnAccept //  /// returns true if the processor modifies any parts that must be written to disk in OnAccept (but only if these parts really changed)
        /// </summary>
        public bool? _DoesControlWriteDataToHardDiscOnAcceptDefaultImplementationForOutputWritingProcessors(List<ToothPart> partsThatProcessorWouldCouldWriteToFileOnAccept,
            bool askUserQuestion)
        {
            // No processor, disabled output writing or no candidate parts all mean nothing will be
            // written.
            if (Processor == null)
                return false;


            if (Viewer.CustomerDisableOutputWriting)
                return false;
            if (partsThatProcessorWouldCouldWriteToFileOnAccept == null || partsThatProcessorWouldCouldWriteToFileOnAccept.Count == 0)
                return false;
            if (Processor.BackupFindNewOrChangedPartsSinceProcessor(partsThatProcessorWouldCouldWriteToFileOnAccept).Count > 0)
            {
                // Asking may return null when the user cancels.
                if (askUserQuestion)
                    return ShowAskSaveModifiedPartsToOutputFilesQuestion(partsThatProcessorWouldCouldWriteToFileOnAccept);
                else
                    return true;
            }
            else
                return false;
        }
        #region jaw events


        void AddJawSceneEventHandlers()
        {
            Jaw jaw = GetJaw();
            if (jaw == null)
                return;

            // Removes first so a second ViewLoaded does not subscribe the handlers twice.
            RemoveJawSceneEventHandlers();

            // The weak reference lets unsubscribing work after the processor no longer yields its
            // jaw, without keeping the jaw alive.
            m_jawWhereEventsHaveBeenBoundTo = new WeakReference<Jaw>(jaw);

            jaw.OnCheckSaveScenePossibility += new OnCheckSaveScenePossibilityEventHandler(IProcessorControl_CheckSaveScenePossibility);

            jaw.OnSaveSceneStart += jaw_OnSaveSceneStart;
            jaw.OnSaveSceneEnd += jaw_OnSaveSceneEnd;
		}
        void RemoveJawSceneEventHandlers()
        {
            Jaw jaw = GetJaw();
            if (jaw == null && m_jawWhereEventsHaveBeenBoundTo != null)
                m_jawWhereEventsHaveBeenBoundTo.TryGetTarget(out jaw);
            if (jaw == null)
                return;
            jaw.OnCheckSaveScenePossibility -= IProcessorControl_CheckSaveScenePossibility;
            jaw.OnSaveSceneStart -= jaw_OnSaveSceneStart;
            jaw.OnSaveSceneEnd -= jaw_OnSaveSceneEnd;
            m_jawWhereEventsHaveBeenBoundTo = null;
        }

        protected virtual void OnSaveSceneEnd(object sender, EventArgs e)
		{
		}
        protected virtual void OnSaveSceneStart(object sender, EventArgs e)
        {
        }

		private WeakReference<Jaw> m_jawWhereEventsHaveBeenBoundTo;
		void jaw_OnSaveSceneEnd(object sender, EventArgs e)
        {
            OnSaveSceneEnd(sender, e);
        }

        void jaw_OnSaveSceneStart(object sender, EventArgs e)
        {
            OnSaveSceneStart(sender, e);
        }


        void IProcessorControl_CheckSaveScenePossibility(object sender, ref string ifNotAllowedReturnNonZeroTranslatedReasonMessage, bool preliminaryCheckWithoutRealAction)
        {
            if (Processor == null)
                return;
            // A veto from an earlier subscriber is kept and not overwritten.
            if (!string.IsNullOrEmpty(ifNotAllowedReturnNonZeroTranslatedReasonMessage))
                return;

            // A control that is closing or disposed never blocks saving.
            if (Terminated || TerminationPending || CleanupDidRunSoNeverReuseThisProcessorControl || BaseWasDisposed)
                return;

            if (!AllowSaveSceneInCurrentState && GetJaw() != null)
            {
                ifNotAllowedReturnNonZeroTranslatedReasonMessage = Translation["CanNotSaveSceneWithControlOpen"] + Title;
                return;
            }

            string ifOnSaveSceneNotAllowedReturnTranslatedReasonMessage = null;
            // A preliminary check skips OnSaveSceneInvocation; only a real save asks the derived
            // class.
            if (!preliminaryCheckWithoutRealAction && !OnSaveSceneInvocation(ref ifOnSaveSceneNotAllowedReturnTranslatedReasonMessage))
            {
                // A refusal without a reason still blocks, using the generic message plus the
                // title.
                if (!string.IsNullOrEmpty(ifOnSaveSceneNotAllowedReturnTranslatedReasonMessage))
                    ifNotAllowedReturnNonZeroTranslatedReasonMessage = ifOnSaveSceneNotAllowedReturnTranslatedReasonMessage;
                else
                    ifNotAllowedReturnNonZeroTranslatedReasonMessage = Translation["CanNotSaveSceneWithControlOpen"] + Title;
                return;
            }

            // allowed
        }

        /// <summary>
        /// Return false to block saving. An optional reason replaces the generic message.
        /// </summary>
        protected virtual bool OnSaveSceneInvocation (ref string optionalCancelReason)
        {
            return true;
        }

        #endregion

        #region Asynchronous running of processors



        /// <summary>
        /// Null when no processor is set.
        /// </summary>
        public IProcessor.ProcessorAsyncSettings ProcessorAsyncSettings { get { if (Processor == null) return null; return Processor.AsyncSettings; } }

        public bool AsyncAwaitHelperIsAlreadyInitializedAndRunning { get { return AsyncAwaitHelper != null && AsyncAwaitHelper.IsRunning; } }
        public AsyncAwaitHelper AsyncAwaitHelper { get; set; }
        #endregion

        #region wizard
        public bool IsInsideWizard
        {
            get { return _isInsideWizard; }
            set
            {
                if (_isInsideWizard != value)
                {
                    _isInsideWizard = value;
                    RaisePropertyChanged("IsInsideWizard");
                }
            }
        }
        bool _isInsideWizard;
        /// <summary>
        /// automatically shows up at the culprit processor where the user
        /// </summary>
        public bool WasForcedIntoWizard { get; set; }
        /// <summary>
        /// can not go back because previous processors already made irreversible changes
        /// </summary>
        public bool WizardCantGoBack { get; set; }

        /// <summary>
        /// Don't use this one, use WizardPreviouslyExecutedProcessor instead
        /// </summary>
        public WeakReferenceT<IProcessor> WizardPreviouslyExecutedProcessorReference { get; set; }
        /// <summary>
        /// use this to gain information about the processor that was executed before this one
        /// </summary>
        public IProcessor WizardPreviouslyExecutedProcessor { get { var ret = WizardPreviouslyExecutedProcessorReference; if (ret == null) return null; return ret.Target; } }
        /// <summary>
        /// Set this if you want another processor next instead of processor selected via WizardPreviouslyExecutedProcessor
        /// </summary>
        public Type NextProcessorOverride { get; set; }

        /// <summary>
        /// tells the processor that AutoRun processors are executed
        /// </summary>
        public bool? IsAutoRunRunningRightNow { get; set; }
        /// <summary>
        /// class property not really used somewhere, but may be useful if someone wants to know this, do not set this (not used anywhere)
        /// </summary>
        public bool AbortWizardAfterThisProcessor { get; set; }
        /// <summary>
        /// class property not really used somewhere, but may be useful if someone wants to know this, do not set this
        /// </summary>
        public bool CloseSoftwareAfterThisProcessor
        {
            get;
            set;
        }
        /// <summary>
        /// will be set to true for the first step in WizardStart, do not set manually
        /// </summary>
        public bool WizardJustStarted { get; set; } // this is internally written but public


        #endregion wizard

        #region IProcessorAutoSaveSceneParams
        public DentalData.ConstructionParam DerivedProcessorConstructionParamName(DentalData.ConstructionParam c)
        {
            var processor = Processor;
            if (processor == null)
                return c;
            return processor.DerivedProcessorConstructionParamName(c);
        }
		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName fills in the calling property's name when none is given.
		/// </summary>
		protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		#region Statistics
        IProcessorViewStatistics _ProcessorViewStatistics;
		/// <summary>
		/// Returns one shared instance for all controls of the same type, the same instance that ProcessorViewStatisticsIfAny gives
		/// Can be null in some cases.
		/// use Dispose on this when disposing this control
		/// You can leave this empty and don't even have to explicitely call ProcessorViewStatisticsLoadNow, but it's better if your control overrides ViewLoaded and starts this statistics when the control is loaded (visible)
		/// </summary>
        public IProcessorViewStatistics ProcessorViewStatistics {
			get
			{
				// Created lazily, and only while a processor is set; with none, each read returns
				// null.
				if (_ProcessorViewStatistics != null)
					return _ProcessorViewStatistics;
				else
				{
					if (Processor != null)
						ProcessorViewStatisticsLoadNow();
					return _ProcessorViewStatistics;
				}
			}
                        set
                        {
                                // not really needed, but supported for virtuality
                                _ProcessorViewStatistics = value;
                        }
		}
		/// <summary>
		/// Call this in ViewLoaded so that a new Statistics entry is opened if the control is loaded
		/// Otherwise you would need to call SwitchedToNewProcessor
		/// If you do not call this explicitely, but use statistics. It is called automatically when the ProcessorViewStatistics property is accessed and processor is not null
		/// </summary>
		public IProcessorViewStatistics ProcessorViewStatisticsLoadNow()
		{
			// Created once. Later changes of processor or of IsInsideWizard are not reflected in
			// the existing instance.
			if (_ProcessorViewStatistics == null && Processor != null)
			{
				_ProcessorViewStatistics = new ProcessorViewStatistics(ObjectForReflection.GetType(), Processor?.GetType(), IsInsideWizard);
			}
			return _ProcessorViewStatistics;
		}

        public string ProcessorControlTypeStatisticsString { get { return ProcessorViewStatistics?.ProcessorControlTypeStatisticsString; } }
		public void MouseInteractionStatisticsStart(string keyword, ToothPartType? partType, ToothPart alsoStatisticsIntoThisPartMetaData = null)
		{
			// A no-op while no statistics object exists.
			ProcessorViewStatistics?.MouseInteractionStatisticsStart(keyword, partType, alsoStatisticsIntoThisPartMetaData);
		}
		public void MouseInteractionStatisticsFinish()
		{
			ProcessorViewStatistics?.MouseInteractionStatisticsFinish();
		}

		#endregion
	}
}
