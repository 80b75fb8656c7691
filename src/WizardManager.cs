/*
 * Runs a step-by-step wizard over a list of candidate processors for one jaw and scene.
 * CalculateNextProcessorType picks the next processor type. It asks every candidate for its
 * applicable teeth and priority, but enforced, pending-DICOM, repeated, restarted and
 * last-saved-scene types override that choice. RunWizard creates a control and processor for the
 * chosen type through ProcessorFactory. It then either prepares the control and shows its view in
 * the registered IWizardControls host, or, when no control is made, runs the processor straight
 * through and moves on. Next accepts the current step and pushes its processor onto the
 * m_lastprocessors history; Back rejects it and reattaches the newest history entry; AbortWizard
 * accepts or rejects, ends the wizard and unregisters the host. Every method reads and writes the
 * shared state: current processor, control and cached view, the history list, and the restart,
 * enforce and repeat markers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using DentalData;
using DentalProcessors;
using DentalProcessors.Models.Interface;

using DentalGUIHelper;
using DentalHelperLib.Util;


using System.Linq;

using DentalConfig;
using DentalConfig.Utils;


using DentalServices;

using EnumerableExtensions;

using DentalConfig.Services.UI;

using System.Diagnostics;
using System.Windows.Threading;
using DentalBaseDotNet;
using System.Windows.Media;

using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using ContentPresenter = System.Windows.Controls.ContentPresenter;
using DataFormats = System.Windows.DataFormats;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using UserControl = System.Windows.Controls.UserControl;
using Visibility = System.Windows.Visibility;

namespace DentalHelperLib
{
    public class WizardManager : IDisposable, IWizardManager
    {
        /// <summary>
        /// Creates a WizardManager for the processors passed in.
        /// </summary>
        public WizardManager(Jaw jaw, Scene mainScene, List<IProcessor> processors, IWizardControls controls, ProcessorFactory ProcessorFactory)
        {
            // The jaw and scene are only stored here; CalculateNextProcessorType returns null
            // while the jaw is null, and RunWizard hands the scene to each processor it creates or
            // reattaches.
            Jaw = jaw;
            Scene = mainScene;
            _ProcessorFactory = ProcessorFactory;

            this.m_processors = processors;

            // Each candidate's default priority is recorded under its runtime type, so two
            // candidates of the same type leave only the later one's value in the dictionary;
            // every candidate is also flagged as created by the wizard manager.
            foreach (var prc in processors)
            {
                DentalProcessorPriorities[prc.GetType()] = prc._HighPriorityDefault;
                prc._WizardManagerCreatedThisProcessor = true;
            }

            // Registering the host wires the Back and Next button clicks and disables both
            // buttons, so nothing can be clicked until a step has been prepared and
            // RemoveBusyControl or status_Changed enables them.
            RegisterControlHost(controls);

            // AutoRunWizardStepsToDo stays null unless the setting supplies a count; while it is
            // null, Next never decrements it and CalculateNextProcessorType never stops early
            // because of it.
            if (Config.ApplicationSettings.AutoRunWizardSteps != null)
                AutoRunWizardStepsToDo = Config.ApplicationSettings.AutoRunWizardSteps;

            // Overwritten by every construction, so it refers to the newest manager even after
            // that one has been disposed.
            LastCreatedInstance = this;
        }

        /// <summary>
        /// Static and shared by all managers; only the constructor and code in this assembly can
        /// set it.
        /// </summary>
        public static IWizardManager LastCreatedInstance { get; internal set; }

        public IProcessorView View
        {
            get
            {
                // The cached view is reset to null wherever the current control is replaced or
                // disposed (Dispose, RunWizard, Back, AbortWizard), so a stale view is not handed
                // out for a new control.
                if (_view != null)
                    return _view;

                if (m_currentcontrol == null)
                    return null;

                // For MVVM processors the view type name is derived from the control type name by
                // text replacement, e.g. "X.FooViewModel" becomes "X.FooView". That type is
                // created with the view model as its constructor argument and cached; Type.GetType
                // returns null when the name cannot be resolved.
                if (m_currentcontrol.IsMVVMProcessor)
                {
                    Type listType = Type.GetType(m_currentcontrol.Processor.ControlTypeName.Replace("ViewModel", "View"));

                    _view = Activator.CreateInstance(listType, m_currentcontrol) as IProcessorView;

                    return _view;
                }

                // Non-MVVM controls are their own view; the cast yields null if the control does
                // not implement IProcessorView.
                return m_currentcontrol as IProcessorView;
            }
        }

        /// <summary>
        /// Settable so that callers can supply a different messaging service; it is used for the
        /// undo notification after a secretly added step is undone.
        /// </summary>
        public IUIMessagingService UIMessagingService { get; set; } = new UIWindowsMessagingService();

        /// <summary>
        /// Used only by ShowSecretlyAddedProcessorUndoNotification; the other lookups in this class
        /// go through ConfigBase.Translation directly.
        /// </summary>
        public ITranslationProvider Translation { get; set; } = ConfigBase.Translation;

        private DentalData.Jaw m_jaw;
        /// <summary>
        /// Returns the live candidate list, not a copy, unlike LastProcessors; after Dispose it is
        /// null.
        /// </summary>
        public List<IProcessor> ProcessorsCandidates
        {
            get { return m_processors; }
        }

        private List<IProcessor> m_processors;

        // now this is the control of the active processor
        private IProcessorViewModel m_currentcontrol;

        private DentalHelperLib.DentalToolWindow hotKeysListToolWindow;

        private IProcessorView _view;


        private IProcessor m_currentprocessor;
        /// <summary>
        /// Accepted processors are appended by Next, AbortWizard and SecretlyAddIntoWizardHistory,
        /// and popped from the end by Back, so the last entry is always the step Back returns to.
        /// </summary>
        private List<IProcessor> m_lastprocessors = new List<IProcessor>();         // holds the stack of last processors

        /// <summary>
        /// Filled in the constructor with each candidate type's default high-priority value.
        /// </summary>
        public Dictionary<Type, int> DentalProcessorPriorities = new Dictionary<Type, int>();

        /// <summary>
        /// Counts remaining auto-run steps: Next subtracts one per call when AutoRun is on, and at
        /// zero or below CalculateNextProcessorType returns null, which ends the wizard. For
        /// example, 2 becomes 1 after the first Next and 0 after the second, so no third step is
        /// started.
        /// </summary>
        public int? AutoRunWizardStepsToDo;

        /// <summary>
        /// Set by RegisterControlHost and cleared by UnregisterControlHost and Dispose; most
        /// methods return early while it is null.
        /// </summary>
        private IWizardControls m_wizardcontrols;

        public IWizardControls WizardControls
        {
            get { return m_wizardcontrols; }
        }

        // when not running inside a unit test, return the application MainWindow
        private Window _mainWindowOverride;
        /// <summary>
        /// The override wins when set; otherwise the running application's main window is used,
        /// which is null when no WPF Application exists.
        /// </summary>
        public Window Mainwindow
        {
            get { return _mainWindowOverride ?? Application.Current?.MainWindow; }
            set { _mainWindowOverride = value; }
        }

        /// <summary>
        /// Type to resume with when the wizard is reopened with reattachLast. AbortWizard sets it
        /// to the current processor's type, and Back restores it when it cannot go back. Next,
        /// SecretlyAddIntoWizardHistory and RunWizard(false) clear it.
        /// </summary>
        private Type m_RestartWithThisProcessor;

        /// <summary>
        /// When set, CalculateNextProcessorType checks it before the regular priority search.
        /// RunWizard turns a match into the restart marker and marks the new processor as repeated.
        /// AbortWizard sets it when a repeated processor is rejected, so the next start repeats
        /// that type again.
        /// </summary>
        public Type RepeatLastProcessorOfThisTypeOnNext;

        /// <summary>
        /// Reset at the start of each RunWizard and set by Next when the control asks to close the
        /// software; AbortWizard reports CloseSoftwareByWizardNow only when it is also called with
        /// closingProjectOrApplication.
        /// </summary>
        public bool CloseSoftwareWhenWizardClosed;

        /// <summary>
        /// Keeps the last control's DisableSaveScenePrompt after that control is gone;
        /// DisableSaveScenePrompt falls back to it and RunWizard passes it on to the next control
        /// as the previous step's value.
        /// </summary>
        private bool? _DisableSaveScenePromptLast;

        public void ClearRestartWizardProcessorType(Type processorTypeOrNull)
        {
            // A null argument clears all three restart markers; a type clears only the markers
            // equal to it. The jaw's saved type is a Type.ToString full name, so it is compared by
            // string, e.g. "X.FooProcessor".
            if (m_jaw != null && m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved != null)
                if (processorTypeOrNull == null || processorTypeOrNull.ToString() == m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved)
                    m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved = null;
            if (m_RestartWithThisProcessor != null)
                if (processorTypeOrNull == null || m_RestartWithThisProcessor == processorTypeOrNull)
                    m_RestartWithThisProcessor = null;
            if (m_EnforceThisAsNewProcessor != null)
                if (processorTypeOrNull == null || m_EnforceThisAsNewProcessor.Type == processorTypeOrNull)
                    m_EnforceThisAsNewProcessor = null;
            // The repeat marker is cleared whatever type was passed in.
            RepeatLastProcessorOfThisTypeOnNext = null;
        }

        public Type RestartWithThisProcessorType { get { return m_RestartWithThisProcessor; } }
        /// <summary>
        /// True only when the restart type is exactly what the wizard would pick next with
        /// reattachLast while ignoring the jaw's last-saved-scene boost; an enforced type or
        /// pending DICOM scans also make it false, because they are returned first.
        /// </summary>
        public bool RestartWithThisProcessorTypeWillBePossible
        {
            get
            {
                var rwt = RestartWithThisProcessorType;
                if (rwt == null)
                    return false;

                var next = CalculateNextProcessorType(false, ignoreLastSceneProcessor: true, reattachLast: true);

                return rwt == next;
            }
        }

        public void ResetRestartWithThisProcessor()
        {
            // Unlike ClearRestartWizardProcessorType, this leaves the jaw's saved last-scene
            // processor type untouched.
            m_RestartWithThisProcessor = null;
            m_EnforceThisAsNewProcessor = null;
            RepeatLastProcessorOfThisTypeOnNext = null;
        }

        /// <summary>
        /// Even if the processor is not considered to be applicable, this is still going to be the next wizard step.
        /// </summary>
        public bool EnforceThisAsNewProcessor(ProcessorArgs args)
        {
            // Only one enforcement can be pending; a second call replaces the first. RunWizard
            // consumes it (sets it back to null) when it creates the processor with the stored
            // teeth and PartInfo, and the method returns true whatever the arguments.
            m_EnforceThisAsNewProcessor = args;
            return true;
        }

        /// <summary>
        /// Not null if Enforced(<see cref="EnforceThisAsNewProcessor"/>) processor type is valid 
        /// </summary>
        private ProcessorArgs m_EnforceThisAsNewProcessor;

        private readonly ProcessorFactory _ProcessorFactory;
        /// <summary>
        /// Used by RunWizard to create a control and processor for a type and by Back to create a
        /// control for an existing history processor.
        /// </summary>
        public ProcessorFactory ProcessorFactory { get { return _ProcessorFactory; } }

        public IProcessor CurrentProcessor
        {
            get { return m_currentprocessor; }
        }

        /// <summary>
        /// Returns the current <see cref="IProcessor"/>.
        /// If none is active, it will return the last one in the stack
        /// </summary>
        public IProcessor CurrentOrLastProcessor
        {
            get
            {
                if (m_currentprocessor != null)
                    return m_currentprocessor;

                // Reads the newest history entry, which is the processor Back would return to.
                if (m_lastprocessors != null && m_lastprocessors.Count > 0)
                    return m_lastprocessors[m_lastprocessors.Count - 1];

                return null;
            }
        }

        public List<IProcessor> LastProcessors
        {
            // Returns a copy, so callers cannot change the history; after Dispose it is an empty
            // list.
            get { return (m_lastprocessors == null) ? new List<IProcessor>() : new List<IProcessor>(m_lastprocessors); }
        }

        /// <summary>
        /// Null between steps, for processors run without a control, and after Back or AbortWizard
        /// has disposed the view.
        /// </summary>
        public IProcessorViewModel CurrentProcessorControl
        {
            get { return m_currentcontrol; }
        }

        /// <summary>
        /// Cleans all references to processors and maincontrols
        /// </summary>
        public void Dispose()
        {
            // Starts with a default value so the finally block has something to dispose even when
            // the jaw is null or an exception occurs before processing is disabled.
            var dispatcherProcessingDisabled = new System.Windows.Threading.DispatcherProcessingDisabled();

            bool jawWasLocked = false;
            try
            {
                // The hot-key window is closed before the view is disposed, because its Closed
                // handler reads View.ProcessorControlHostWindow.
                if (View != null)
                {
                    CloseHotKeysListToolWindowBeforeDisposingView();

                    if (m_currentcontrol != null)
                    {
                        m_currentcontrol.PropertyChanged -= ViewModelPropertyChanged;
                    }

                    View.Dispose();
                    m_currentcontrol = null;
                    _view = null;
                }

                if (m_jaw != null)
                {
                    // The jaw lock and disabled dispatcher processing cover the disposal of all
                    // processors below; the lock's result is kept so the finally block releases
                    // the lock only when this call reported taking it.
                    jawWasLocked = m_jaw.ThreadLockJawEnable();
                    dispatcherProcessingDisabled = m_jaw.Dispatcher.DisableProcessing();
                }

                // Candidates, then history from newest to oldest, then the current processor are
                // disposed; the history can hold a processor that was also a candidate only if it
                // was added by SecretlyAddIntoWizardHistory or a caller.
                if (m_processors != null)
                    foreach (IProcessor proc in m_processors)
                        proc.Dispose();
                m_processors = null;

                // Assumption: WizardManager can clear all processors, as it created them. And if not, they will stay in memory and dispose when the application ends.
                if (m_lastprocessors != null)
                    for (int i = m_lastprocessors.Count - 1; i >= 0; --i)
                        if (m_lastprocessors[i] != null)
                            m_lastprocessors[i].Dispose();
                m_lastprocessors = null;

                if (m_currentprocessor != null)
                {
                    m_currentprocessor.Dispose(); m_currentprocessor = null;
                }

                ProcessorViewBase.ClearPostponedVisibilityAndTransparencyBackups();
            }
            catch (Exception exc)
            {
                ErrorReporting.HandleException(exc);
            }
            finally
            {
                if (m_jaw != null && jawWasLocked)
                    m_jaw.ThreadLockJawDisable();
                // References are dropped even after a failure, so a disposed manager reports
                // IsWizardOpen as false and CalculateNextProcessorType returns null.
                this.Jaw = null;
                this.m_currentcontrol = null;
                this.m_lastprocessors = null;
                if (m_wizardcontrols != null)
                    m_wizardcontrols.RegisterOnClosedEvent(constrolHostClosed, false);
                this.m_wizardcontrols = null;
                this.m_Scene = null;
                // Disposing the DispatcherProcessingDisabled value lets the dispatcher process
                // queued work again; it happens after the jaw lock is released.
                dispatcherProcessingDisabled.Dispose();
                IProcessor.FullGarbageCollectorCleanupInvoke();
            }
        }

        public DentalData.Scene Scene
        {
            get { return m_Scene; }
            set { m_Scene = value; }
        }

        private DentalData.Scene m_Scene;

        public DentalData.Jaw Jaw
        {
            get { return m_jaw; }
            set { m_jaw = value; }
        }

        private bool m_wizardCantGoBack;

        /// <summary>
        /// Raised when the wizard ends, whether automatically (no next type, vetoed launch), on
        /// errors with ErrorException set, or by AbortWizard with WizardEndedAutomatically false.
        /// </summary>
        public event WizardFinishedEventHandler OnWizardFinished;
        /// <summary>
        /// Raised only for processors run without a control: once with true before PrepareAction
        /// and once with false after FinalizeAction.
        /// </summary>
        public event ProcessorLaunchEventHandler OnProcessorLaunch;
        /// <summary>
        /// Called before the wizard launches a processor; the handler can prevent the launch with out_setTrueIfWizardShouldNotLaunchThisProcessor.
        /// Typically used for something like: show processor or finish wizard if valid scene is loaded
        /// </summary>
        public event ProcessorLaunchCheckPossibilityHandler OnProcessorLaunchCheckPossibility;
        /// <summary>
        /// Called always immediately after a new specific processor-control was created (e.g. when click next or back on the wizard).
        /// Especially dont do things like jaw.NeedSaveScene = true ; on <see cref="OnProcessorLaunch"/>, because the event is called differently for UseNonInteractiveControlIfNoInteractivityRequired, and scene files will be broken then, because wizards can get executed multiple times even when only running once.
        /// </summary>
        public event ProcessorControlLaunchEventHandler OnProcessorControlLaunch;

        public void constrolHostClosed(object sender, EventArgs args)
        {
            // Registered on the host's closed event by RegisterControlHost and removed again by
            // UnregisterControlHost and Dispose; it detaches only the hot-keys toggle handlers.
            if (WizardControls?.HotKeysButton != null)
            {
                WizardControls.HotKeysButton.Checked -= HotKeysButton_Checked;
                WizardControls.HotKeysButton.Unchecked -= HotKeysButton_Unchecked;
            }
        }


        //----------------------------
        // public methods
        //----------------------------

        public void RegisterControlHost(IWizardControls controls)
        {
            // Controls must not be null; the Back and Next buttons must be ButtonBase instances,
            // or the casts below throw.
            m_wizardcontrols = controls;
            m_wizardcontrols.RegisterOnClosedEvent(constrolHostClosed, true);

            ((ButtonBase)WizardControls.BackButton).Click += backButton_Click;
            ((ButtonBase)WizardControls.NextButton).Click += nextButton_Click;

            WizardControls.BackButton.IsEnabled = false;
            WizardControls.NextButton.IsEnabled = false;

            // The description key "WizardStarting" is shown until the first step replaces it.
            WizardControls.SetDescription("WizardStarting");
        }

        public void UnregisterControlHost()
        {
            // Clearing the host makes IsWizardOpen false and makes most wizard methods return
            // early; the button click handlers stay attached to the old buttons.
            m_wizardcontrols?.RegisterOnClosedEvent(constrolHostClosed, false);
            m_wizardcontrols = null;
        }

        public void SecretlyAddIntoWizardHistory(IProcessor proc)
        {
            // Only applies while the wizard is closed and the history already has entries;
            // otherwise the processor is not added.
            if (m_lastprocessors == null || m_lastprocessors.Count == 0 || IsWizardOpen)
                return;

            // With the setting on, the previous newest step is marked as skippable on Back, and
            // the pending restart type becomes the repeat type, so reopening the wizard repeats
            // that step after the secretly added one.
            if (CurrentOrLastProcessor != null && Config.ApplicationSettings.WizardManagerSecretlyAddedProcessorsRepeatLastOpenedWizardStep)
            {
                CurrentOrLastProcessor.MaySkipOnWizardBackDueToSecretlyAddedWizardStep = true;
                RepeatLastProcessorOfThisTypeOnNext = m_RestartWithThisProcessor;
            }

            // The processor becomes the newest history entry, so the next Back reaches it first
            // and, with no control created, undoes it and shows the undo notification.
            m_lastprocessors.Add(proc);

            m_RestartWithThisProcessor = null;

            // The two flags keep the processor alive when its host dialog closes; Back reads
            // WasSecretlyAddedToWizardHistory to warn the user and to show the undo notification.
            proc.KeepAliveOnControlHostDialogClose = true;
            proc.WasSecretlyAddedToWizardHistory = true;
        }

        private void ShowSecretlyAddedProcessorUndoNotification()
        {
            var control_fulltypename = ((IIProcessor)m_currentprocessor).ToNormalizedProcessorTypeString();
            // The short name is the text after the last dot, e.g. "X.FooProcessor" becomes
            // "FooProcessor", and selects a processor-specific undo description key.
            var control_shortname = control_fulltypename.Substring(control_fulltypename.LastIndexOf('.') + 1);

            string processorUndoNotificationDescription = "";

            var undoKey = $"ChangesMadeInExpertModeHaveBeenUndone.{control_shortname}.Description";
            // When no processor-specific text exists, the generic description is formatted with
            // the processor's translated title.
            if (!Translation.TryTranslate(undoKey, ref processorUndoNotificationDescription))
            {
                var processorTitle = Translation[control_fulltypename + ".Title"];
                processorUndoNotificationDescription = Translation.StringFormat("ChangesMadeInExpertModeHaveBeenUndone.Description", processorTitle);
            }

            UIMessagingService.ExoNotificationShow(Translation["ChangesMadeInExpertModeHaveBeenUndone.Title"],
                processorUndoNotificationDescription, PromptImage.Undo, true);
        }

        /// <summary>
        /// Both a registered host and a current processor are needed; between Back to the start and
        /// the next RunWizard the processor is null, so this is false.
        /// </summary>
        public bool IsWizardOpen { get { return m_wizardcontrols != null && m_currentprocessor != null; } }


        public async Task RunWizard()
        {
            try
            {
                // UserBreakException is traced and rethrown, so callers learn that the user
                // cancelled closing other hosts.
                await RunWizard(NextProcessorType, false);
            }
            catch (UserBreakException)
            {
                Trace.WriteLine($"RunWizard aborted");
                throw;
            }
        }

        public async Task RunWizard(bool reattachLast)
        {
            // Without reattachLast the restart marker is dropped first, so the next type comes
            // from the regular search.
            if (!reattachLast)
                m_RestartWithThisProcessor = null;
            // Computed with removeRestartWithThisProcessorIfNotFound, so a restart type that is no
            // longer applicable is cleared before the choice below. If the restart marker survives
            // and reattachLast is set, it is used; e.g. restart type X.FooProcessor still
            // applicable gives RunWizard(X.FooProcessor, true).
            var nextProcessorAsIfNotReattached = CalculateNextProcessorType(false, false, false, true);
            try
            {
                await RunWizard(reattachLast ? (m_RestartWithThisProcessor == null ? nextProcessorAsIfNotReattached : m_RestartWithThisProcessor) : nextProcessorAsIfNotReattached, reattachLast);
            }
            catch (UserBreakException)
            {
                Trace.WriteLine($"RunWizard aborted");
                throw;
            }
        }

        public Type NextProcessorType
        {
            get
            {
                Type next = CalculateNextProcessorType(false, false, false, false);
                // In auto-run with a step count, a next step named "SelectNextStepProcessor" ends
                // the wizard when runs are repeated or the software exits automatically; the name
                // is compared without namespace.
                if (Config.ApplicationSettings.AutoRun && next != null && AutoRunWizardStepsToDo.HasValue)
                {
                    if (Config.ApplicationSettings.AutoRunRepeatCount > 0 || Config.ApplicationSettings.AutoExit)
                    {
                        if (next.Name == "SelectNextStepProcessor")
                            return null;
                    }
                }
                return next;
            }
        }

        /// <summary>
        /// Returns the type of the next step, in this precedence: null with no candidates or jaw,
        /// null when the auto-run budget is used up, the enforced type, the DICOM loader while
        /// scans are pending, the repeat type if still applicable, then the highest-priority
        /// applicable candidate. Favored and disfavored types from the current processor adjust
        /// that last choice.
        /// </summary>
        public Type CalculateNextProcessorType(bool ignoreRestartWithThisProcessor = false, bool ignoreLastSceneProcessor = false, bool reattachLast = false, bool removeRestartWithThisProcessorIfNotFound = false)
        {
            if (m_processors == null || m_jaw == null)
                return null;

            if (Config.ApplicationSettings.AutoRun && AutoRunWizardStepsToDo.HasValue && AutoRunWizardStepsToDo.Value <= 0)
                return null;

            if (m_EnforceThisAsNewProcessor != null)
                return m_EnforceThisAsNewProcessor.Type;

            // Pending DICOM scans outrank everything except an enforced processor; the type is
            // looked up by name at run time, and Type.GetType yields null if it cannot be
            // resolved.
            if (m_jaw != null && m_jaw.DicomScansNotPopulatedYet.Count > 0)
                return Type.GetType("DentalProcessors.LoadDicomDataProcessor, DentalProcessors"); // the processor lives in the DentalProcessors assembly, which builds on this one

            // A repeat is honoured first through the newest history entry itself, when it
            // auto-accepts on close, has the repeat type and still finds teeth. Otherwise, if any
            // history entry has that type, the matching candidate is asked. Only the count of
            // applicable teeth matters here; the priority output is ignored.
            if (RepeatLastProcessorOfThisTypeOnNext != null && m_lastprocessors != null && m_lastprocessors.Count > 0)
            {
                var lastProcessor = m_lastprocessors.Last();
                if (lastProcessor.GetAutoAcceptOnWizardClose() == true && lastProcessor.GetType() == RepeatLastProcessorOfThisTypeOnNext)
                {
                    int lastPriority = 0;
                    if (lastProcessor.GetApplicableTeeth(m_jaw.Teeth, ref lastPriority).Count > 0)
                        return RepeatLastProcessorOfThisTypeOnNext;
                }

                if (m_lastprocessors.Any(p => p.GetType() == RepeatLastProcessorOfThisTypeOnNext))
                {
                    IProcessor repeatCandidate = m_processors.FirstOrDefault(pold => pold.GetType() == RepeatLastProcessorOfThisTypeOnNext);
                    if (repeatCandidate != null)
                    {
                        int repeatPriority = 0;
                        if (repeatCandidate.GetApplicableTeeth(m_jaw.Teeth, ref repeatPriority).Count > 0)
                            return RepeatLastProcessorOfThisTypeOnNext;
                    }
                }
            }

            Type favoredNext = null;
            int favoredPriority = 0;
            Type disfavoredNext = null;
            // The current processor can name one type to prefer and one to avoid as its successor;
            // both stay null without a current processor.
            if (m_currentprocessor != null)
                m_currentprocessor.GetFavoredDisfavoredNextProcessors(out favoredNext, out disfavoredNext);

            bool restartProcessorFound = false;
            int bestPriority = 0;
            IProcessor bestProcessor = null;
            // Only candidates with at least one applicable tooth compete, and the priority comes
            // from GetApplicableTeeth. The comparison is strict, so a priority of 0 never wins and
            // ties keep the earlier candidate: priorities A=5, B=5, C=3 select A.
            foreach (IProcessor processor in m_processors)
            {
                int priority = 0;
                if (processor.GetApplicableTeeth(m_jaw.Teeth, ref priority).Count > 0)
                {
                    // The restart type counts as found only when a candidate of that type
                    // currently has applicable teeth.
                    if (!ignoreRestartWithThisProcessor && m_RestartWithThisProcessor != null && processor.GetType() == m_RestartWithThisProcessor)
                        restartProcessorFound = true;

                    // The step that was open when the scene was saved is raised to int.MaxValue -
                    // 1, above any ordinary priority, unless ignoreLastSceneProcessor is set.
                    if (!ignoreLastSceneProcessor && m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved != null && processor.GetType().ToString() == m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved)
                        priority = int.MaxValue - 1;

                    if (priority > bestPriority)
                    {
                        bestPriority = priority;
                        bestProcessor = processor;
                    }

                    // The favored type's priority is kept only if that candidate was applicable;
                    // an absent favored type leaves it at 0.
                    if (processor.GetType() == favoredNext)
                        favoredPriority = priority;
                }
            }

            // A restart type that no longer has applicable teeth is dropped together with the
            // repeat marker, but only when the caller asks for this cleanup.
            if (removeRestartWithThisProcessorIfNotFound && !ignoreRestartWithThisProcessor && m_RestartWithThisProcessor != null && !restartProcessorFound)
            {
                m_RestartWithThisProcessor = null;
                RepeatLastProcessorOfThisTypeOnNext = null;
            }

            // When reattaching, the restart type is returned only if it is applicable and is also
            // the newest history entry that auto-accepts on close; RunWizard(Type, true) then goes
            // back into that existing processor instead of creating a new one.
            if (reattachLast && !ignoreRestartWithThisProcessor && bestPriority > 0 && m_RestartWithThisProcessor != null && restartProcessorFound && m_lastprocessors.Count > 0)
            {
                var lastProcessor = m_lastprocessors.Last();
                if (lastProcessor.GetAutoAcceptOnWizardClose() == true && lastProcessor.GetType() == m_RestartWithThisProcessor)
                    return m_RestartWithThisProcessor;
            }

            // A disfavored winner gives way to an applicable favored type even with lower
            // priority: best disfavored at 10 and favored at 2 return the favored type.
            if (bestProcessor != null && bestProcessor.GetType() == disfavoredNext && favoredPriority > 0)
                return favoredNext;

            // A positive best priority means a best processor was stored in the loop.
            if (bestPriority > 0)
                return bestProcessor.GetType();

            return null;
        }

        public void UpdateProcessorLabels()
        {
            // In debug mode, an assertion warns when more async tasks are running than the
            // configured threshold at this point.
            if (Config.ApplicationSettings.WizardManagerDebugAsyncTasksRunning)
                Trace.Assert(AsyncAwaitHelperBase.TotalAsyncTasksRunning < Config.ApplicationSettings.WizardManagerDebugAsyncTasksRunning_NumberOfAsyncTasksToWarn,
                    $"There are {AsyncAwaitHelperBase.TotalAsyncTasksRunning} during UpdateProcessorLabels. If there is no FireAndForget task or global task, this might be an indicator for an async problem.");

            // Without a jaw or host there are no labels to update.
            if (Jaw == null || WizardControls == null)
                return;

            Type next = NextProcessorType;
            // When the regular search finds nothing, the control's explicit next override still
            // determines the help text.
            if (next == null && m_currentcontrol != null && m_currentcontrol.NextProcessorOverride != null)
                next = m_currentcontrol.NextProcessorOverride;

            if (next != null)
            {
                string nextHelpText = "";
                // The help text prefers the current processor's "<type>.WizardMyNext" key and
                // falls back to the next type's "<type>.WizardNext" key.
                if (m_currentcontrol == null || m_currentcontrol.Processor == null || !ConfigBase.Translation.TryTranslate(m_currentcontrol.Processor.GetType().ToString() + ".WizardMyNext", ref nextHelpText))
                    ConfigBase.Translation.TryTranslate(next.ToString() + ".WizardNext", ref nextHelpText);
                WizardControls.NextHelpText.Text = nextHelpText;
            }
            else
            {
                WizardControls.NextHelpText.Text = "";
            }

            // The Next label uses the default "Next" translation unless the control names a
            // customized key. In that case the label comes from that key and the tooltip from
            // "<key>.ToolTip", or is cleared when no such translation exists.
            if (WizardControls.NextLabel == null || m_currentcontrol == null || string.IsNullOrEmpty(m_currentcontrol?.WizardNextLabelIsCustomizedWithKey))
            {
                WizardControls.NextLabel = ConfigBase.Translation["Next"];
                WizardControls.NextLabelToolTip = null;
            }
            else
            {
                WizardControls.NextLabel = ConfigBase.Translation[m_currentcontrol.WizardNextLabelIsCustomizedWithKey];
                string nextLabelToolTip = string.Empty;
                if (ConfigBase.Translation.TryTranslate(m_currentcontrol.WizardNextLabelIsCustomizedWithKey + ".ToolTip", ref nextLabelToolTip))
                    WizardControls.NextLabelToolTip = nextLabelToolTip;
                else
                    WizardControls.NextLabelToolTip = null;
            }

            if (m_currentcontrol != null)
            {
                // Removing before adding keeps exactly one subscription however often this runs;
                // the handler reruns this method when the customized label key changes.
                m_currentcontrol.PropertyChanged -= ViewModelPropertyChanged;
                m_currentcontrol.PropertyChanged += ViewModelPropertyChanged;
            }
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the customized Next label key affects the labels, so other property changes are
            // ignored.
            if (e.PropertyName == "WizardNextLabelIsCustomizedWithKey")
                UpdateProcessorLabels();
        }

        //------------
        // private methods
        //------------

        private async Task RunWizard(Type next, bool reattachLast)
        {
            // Reset so that a close-software request from an earlier step does not carry over into
            // this run.
            this.CloseSoftwareWhenWizardClosed = false;

            // When reattaching and the newest history entry auto-accepts and has the requested
            // type, the current references are cleared first, so Back skips rejecting and
            // disposing a current step and goes straight to reattaching that entry.
            if (reattachLast)
            {
                if (m_lastprocessors?.Count > 0)
                {
                    var LastAutoAccept =
                        m_lastprocessors.Last().GetAutoAcceptOnWizardClose();
                    if (LastAutoAccept == true && m_lastprocessors.Last().GetType() == next)
                    {
                        m_currentcontrol = null;
                        m_currentprocessor = null;
                        await Back(true);
                        return;
                    }
                }
            }
            // The host can refuse to close other control hosts; that is reported as
            // UserBreakException, which the public RunWizard overloads trace and rethrow.
            if (WizardControls != null && !await WizardControls.CloseControlHostsIfRequired(Mainwindow, false, true, next))
                throw new UserBreakException();

            // Built before anything changes, so LastProcessor is the step being left and
            // Processors is the live history list.
            var finishedEventArgs = new WizardFinishedEventArgs { LastProcessor = m_currentprocessor, Processors = m_lastprocessors, NextProcessorType = next };

            string currentProcessorTypeOrNone = m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None";
            string nextProcessorTypeOrNone = (next != null) ? next.ToString() : "None";
            // Logged as "Wizard_Run(current->next)", with "None" for a missing side.
            ErrorReporting.AddSessionEvent($"Wizard_Run({ currentProcessorTypeOrNone }->{ nextProcessorTypeOrNone })");

            RenderEffectProvider.FinishPendingTruSmileUpdates();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();

            // A launch-check handler can veto the next type. If it does, a live current control is
            // kept where possible; otherwise the wizard tries to go back, and failing that, ends.
            if (this.OnProcessorLaunchCheckPossibility != null && next != null)
            {
                bool setTrueIfWizardShouldNotLaunchThisProcessor = false;
                OnProcessorLaunchCheckPossibility(this, new ProcessorArgs(next, Jaw.Teeth), ref setTrueIfWizardShouldNotLaunchThisProcessor);

                if (setTrueIfWizardShouldNotLaunchThisProcessor)
                {
                    ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");

                    // With a live, unterminated control the wizard stays on it. The host shows
                    // "could not continue" when the view keeps its busy control or cleanup already
                    // ran. The control is disposed and dropped when it cannot be reused; otherwise
                    // its processor is marked active again.
                    if (m_currentcontrol != null && !m_currentcontrol.Terminated)
                    {
                        if (View.KeepBusyControlActiveForeever ||
                            m_currentcontrol.CleanupDidRunSoNeverReuseThisProcessorControl)
                        {
                            WizardControls?.ControlHost?.Children?.Clear();
                            WizardControls?.SetDescription("DentalProcessors.IProcessor.ProcessorCouldNotContinue");
                            ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_ProcessorCouldNotContinueMessage({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                        }

                        // A control cannot be reused once its cleanup has run, when it has lost
                        // its processor, or when it belongs to a different processor than the
                        // current one.
                        if (m_currentcontrol.CleanupDidRunSoNeverReuseThisProcessorControl || m_currentcontrol.Processor == null || m_currentprocessor != m_currentcontrol.Processor)
                        {
                            if (!m_currentcontrol.BaseWasDisposed)
                            {
                                ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_DisposingOldControl({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                                if (m_currentcontrol != null)
                                {
                                    m_currentcontrol.PropertyChanged -= ViewModelPropertyChanged;
                                }
                                m_currentcontrol.Dispose();
                            }
                            ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_CleaningOldControl({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                            m_currentcontrol = null;
                            m_currentprocessor = null;
                        }
                        else if (m_currentprocessor != null && m_currentcontrol != null)
                        {
                            if (!m_currentprocessor.IsActiveProcessor)
                            {
                                m_currentprocessor.IsActiveProcessor = true;
                                ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_ReturningAndDoingNothingChangeIsActiveProcessorToTrueAgain({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                            }
                            else
                            {
                                ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_ReturningAndDoingNothing({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                            }
                        }
                        return;
                    }

                    // With no usable control, the newest history entry is checked with the same
                    // handler; if it may launch, Back reattaches it, otherwise execution falls
                    // through to ending the wizard.
                    if (m_lastprocessors != null && m_lastprocessors.Count > 0)
                    {
                        setTrueIfWizardShouldNotLaunchThisProcessor = false;
                        var lastProcessorToGoBack = m_lastprocessors.Last();
                        OnProcessorLaunchCheckPossibility(this, new ProcessorArgs(lastProcessorToGoBack.GetType(), lastProcessorToGoBack.Teeth), ref setTrueIfWizardShouldNotLaunchThisProcessor);
                        if (setTrueIfWizardShouldNotLaunchThisProcessor)
                        {
                            ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_GoingBackAlsoFailed({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                        }
                        else
                        {
                            ErrorReporting.AddSessionEvent($"Wizard_RunFailedDueToOnProcessorLaunchCheckPossibility_GoingBack({currentProcessorTypeOrNone}->{nextProcessorTypeOrNone})");
                            m_currentcontrol = null;
                            m_currentprocessor = null;
                            await Back();
                            return;
                        }
                    }

                    next = null; // ends the wizard here
                }
            }

            // No next type ends the wizard: the repeat marker is cleared, OnWizardFinished reports
            // an automatic end, and any auto-run benchmark result is shown.
            if (next == null)
            {
                RepeatLastProcessorOfThisTypeOnNext = null;
                if (OnWizardFinished != null)
                {
                    finishedEventArgs.WizardEndedAutomatically = true;
                    OnWizardFinished(this, finishedEventArgs);
                }
                AutoRunBenchmarkShowResult();
                return;
            }

            // Records whether this step was the one open when the scene was saved, then clears the
            // jaw's marker, so the priority boost in CalculateNextProcessorType applies only once.
            bool WasLastSceneOpenedWizardProcessorWhenSceneFileWasSaved = Jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved == next.ToString();
            Jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved = null;

            // A reattach request that was not satisfied above restarts through the parameterless
            // RunWizard, which recomputes the next type without reattaching.
            if (reattachLast)
            {
                await RunWizard();
                return;
            }

            bool _RestartWithThisProcessorMatched = false;
            // A repeat match turns into the restart marker and marks the new processor as
            // repeated; the repeat marker is cleared either way, so it affects one run only.
            if (RepeatLastProcessorOfThisTypeOnNext != null && RepeatLastProcessorOfThisTypeOnNext == next)
            {
                m_RestartWithThisProcessor = RepeatLastProcessorOfThisTypeOnNext;
                _RestartWithThisProcessorMatched = true;
            }
            RepeatLastProcessorOfThisTypeOnNext = null;

            // The previous view is disposed before the new control is created; the previous
            // processor is not disposed here.
            if (View != null)
            {
                CloseHotKeysListToolWindowBeforeDisposingView();
                if (m_currentcontrol != null)
                {
                    m_currentcontrol.PropertyChanged -= ViewModelPropertyChanged;
                }
                View.Dispose();
                _view = null;
            }

            bool enforceThisAsNewProcessorCalled = false;
            bool wasForcedIntoWizard = false;

            // An enforced step uses the stored teeth and PartInfo, is consumed once, and can run a
            // callback on the new processor before it starts. The last factory argument is true
            // only in the non-interactive-setting branch, and false there when this was the
            // saved-scene step.
            if (m_EnforceThisAsNewProcessor != null)
            {
                var enforce = m_EnforceThisAsNewProcessor;
                wasForcedIntoWizard = enforce.WasForcedIntoWizard;
                m_EnforceThisAsNewProcessor = null;
                m_currentcontrol = ProcessorFactory.CreateControlAndProcessor(out m_currentprocessor, next, enforce.Teeth, enforce.PartInfo, false);
                if (m_currentprocessor != null) m_currentprocessor.WasRepeatedInWizard = _RestartWithThisProcessorMatched;

                if (enforce.ExecuteThisFunctionOnProcessorBeforeExecutingTheProcessor != null)
                {
                    enforce.ExecuteThisFunctionOnProcessorBeforeExecutingTheProcessor(m_currentprocessor);
                }
                enforceThisAsNewProcessorCalled = true;
            }
            else if (Config.ApplicationSettings.UseNonInteractiveControlIfNoInteractivityRequired)
            {
                m_currentcontrol = ProcessorFactory.CreateControlAndProcessor(out m_currentprocessor, next, Jaw.Teeth, null, !WasLastSceneOpenedWizardProcessorWhenSceneFileWasSaved);
                if (m_currentprocessor != null) m_currentprocessor.WasRepeatedInWizard = _RestartWithThisProcessorMatched;
            }
            else
            {
                m_currentcontrol = ProcessorFactory.CreateControlAndProcessor(out m_currentprocessor, next, Jaw.Teeth, null, false);
                if (m_currentprocessor != null) m_currentprocessor.WasRepeatedInWizard = _RestartWithThisProcessorMatched;

            }

            // The scene is set only when a processor was created; the factory can return a null
            // control for processors run without one.
            if (m_currentprocessor != null && this.Scene != null)
                m_currentprocessor.SetScene(this.Scene);

            if (m_currentprocessor != null)
            {
                m_currentprocessor._WizardManagerCreatedThisProcessor = true;
                m_currentprocessor._IsLastSceneOpenedWizardProcessor = WasLastSceneOpenedWizardProcessorWhenSceneFileWasSaved;
            }

            if (m_currentcontrol != null)
            {
                m_currentcontrol.IsInsideWizard = true;
                m_currentcontrol.WasForcedIntoWizard = wasForcedIntoWizard;

                View.IProcessorControlHostExternal = m_wizardcontrols;
                // Going back is blocked when the history is empty or the newest entry has no
                // applicable teeth and does not allow Back without them; the same rule as
                // CantGoBackDueToNoPreviousApplicable.
                m_currentcontrol.WizardCantGoBack = m_lastprocessors.Count == 0 || (m_lastprocessors.Last().ApplicableTeeth.Count == 0 && !m_lastprocessors.Last().WizardBackAllowedEvenWithoutApplicableTeeth);
                // The previous step is handed over through a WeakReferenceT wrapper, or null on
                // the first step.
                m_currentcontrol.WizardPreviouslyExecutedProcessorReference = m_lastprocessors.Count > 0 ? new WeakReferenceT<IProcessor>(m_lastprocessors.Last()) : null;
            }

            // An exception from a launch handler is logged and, unless it is
            // StopProcessorControlWithoutErrorException, reported. The wizard is then aborted
            // through a later dispatcher call at Input priority rather than inside the handler's
            // call.
            try
            {
                if (OnProcessorControlLaunch != null)
                    OnProcessorControlLaunch(this, new ProcessorControlLaunchEventArgs(m_currentcontrol, false));
            }
            catch (Exception exc)
            {
                ErrorReporting.AddSessionEvent($"Wizard_RunWizard_OnProcessorControlLaunch_Exception({(m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None")}, Exception={exc.GetExceptionMessageIncludingInnerExceptions()})");
                if (!(exc is StopProcessorControlWithoutErrorException))
                    ErrorReporting.HandleException(exc);
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(async () => { if (WizardControls != null) await AbortWizard(false, false, false); }));
                return;
            }

            // The host is emptied before SetBusyControl puts the busy description in place of the
            // old view.
            WizardControls?.ControlHost?.Children?.Clear();

            InitializeOnlineHelpButton();
            InitializeHeaderToolTip();
            InitializeHotKeysButton();

            if (m_currentcontrol != null)
            {
                // The benchmark start is recorded only once; new DateTime(0) means not started.
                if (Config.ApplicationSettings.AutoRunBenchmark && m_AutoRunBenchmarkStart == new DateTime(0))
                    m_AutoRunBenchmarkStart = DateTime.Now;
                UpdateProcessorLabels();
                // Both buttons are disabled and the step's description is shown while the control
                // prepares.
                SetBusyControl(forceRedraw: true);

                // Checked again after the forced redraw, because the host or the processor may
                // have been cleared by then.
                if (WizardControls == null || m_currentprocessor == null)
                    return;

                m_currentcontrol.OnStatusChanged += status_Changed;
                m_currentprocessor.IsActiveProcessor = true;

                // Read before prepare runs; it decides below whether the busy control may stay on
                // screen.
                var keepBusyCotrolWhilePerformingTask = m_currentprocessor.AsyncSettings.KeepBusyControlActive;

                using (new HourGlassHolder())
                {
                    try
                    {
                        try
                        {
                            m_currentcontrol.DisableSaveScenePromptWasEnabledInPreviousWizardStep = _DisableSaveScenePromptLast == true;
                            if (m_currentcontrol.ImplementsPrepareAsync)
                            {
                                // During async prepare, Back is enabled only when the processor
                                // allows cancelling.
                                BackEnabled = m_currentprocessor.AsyncSettings.EnableCancel;

                                // When the processor does not want the busy control while running,
                                // the view is swapped in as soon as its async helper reports
                                // running; the handler is removed again in the finally block.
                                if (!m_currentprocessor.AsyncSettings.ShowBusyControlWhileRunning)
                                    m_currentcontrol.AsyncAwaitHelper.OnIsRunningChanged += AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI;

                                // The lock keeps the busy control up during prepare. The control
                                // and view are captured before the await so a user break is
                                // handled for the control that started, even if the current one
                                // changed meanwhile.
                                using (var keepBusyLock = new ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock(this.View, isAcceptOrPrepare: false))
                                {
                                    var viewModelBeforeMethodThatThrowed = m_currentcontrol;
                                    var viewBeforeMethodThatThrowed = View;
                                    try
                                    {
                                        await m_currentcontrol.PrepareControlActionAsync();
                                    }
                                    catch (UserBreakException ube)
                                    {
                                        HandleUserBreakDuringPrepareOrAccept(viewBeforeMethodThatThrowed, viewModelBeforeMethodThatThrowed, ube, keepBusyLock, isPrepareElseAccept: true);
                                    }
                                }
                            }
                            else
                            {
                                m_currentcontrol.PrepareControlAction();
                            }

                            // The await may have let the wizard close or move on, so nothing below
                            // runs without a host, control and processor.
                            if (WizardControls == null || m_currentcontrol == null || m_currentprocessor == null)
                                return;

                            // AbortWizard forces a reject for controls whose prepare did not
                            // complete, so this flag is set only after success.
                            m_currentcontrol.PrepareControlActionRanToCompletion = true;
                            // The finalizing text replaces the busy description, but for
                            // non-interactive processors only when they move on automatically
                            // after prepare.
                            if (View.BusyControl != null)
                            {
                                if (!string.IsNullOrWhiteSpace(m_currentprocessor?.FinalizingText))
                                {
                                    if (!(m_currentprocessor is IProcessorNonInteractive) || m_currentcontrol.AutoNextAfterPrepare)
                                        View.BusyDescription = m_currentprocessor?.FinalizingText;
                                }
                            }

                            UpdateProcessorLabels();

                            // The busy control counts as visible while the host does not contain
                            // the view. The view replaces it unless the processor keeps the busy
                            // control during its task and the busy control is absent or already in
                            // the host.
                            bool busyControlIsCurrentlyVisible = WizardControls != null && WizardControls.ControlHost != null && WizardControls.ControlHost.Children != null && m_currentcontrol != null && (!WizardControls.ControlHost.Children.Contains(View as UIElement));
                            bool busyControlAlreadyWasClearedDuringSync = View.BusyControl == null || WizardControls.ControlHost.Children.Contains(View.BusyControl as UIElement);
                            if (busyControlIsCurrentlyVisible && (!keepBusyCotrolWhilePerformingTask || !busyControlAlreadyWasClearedDuringSync))
                            {
                                RemoveBusyControl(resetNextBackEnabled: true);
                                // Sets the button directly, bypassing the BackEnabled setter that
                                // keeps Back off with an empty history, so an enforced first step
                                // can still be rejected.
                                if (enforceThisAsNewProcessorCalled && !BackEnabled && m_currentcontrol.RejectEnabled && WizardControls != null)
                                    WizardControls.BackButton.IsEnabled = true;
                            }
                        }
                        catch (UserBreakException)
                        {
                            // A cancelled prepare stops the automatic Next, so the wizard stays on
                            // the step.
                            if (m_currentcontrol != null)
                                m_currentcontrol.AutoNextAfterPrepare = false;
                        }
                        catch (StopProcessorControlWithoutErrorException)
                        {
                            // The abort runs later on the dispatcher, outside this prepare call.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(async () => { if (WizardControls != null) await AbortWizard(false, false, false); }));
                        }
                        catch (Exception exc)
                        {
                            // Other prepare errors are reported and the wizard stays on the step.
                            ErrorReporting.HandleException(exc, false);
                        }
                    }
                    finally
                    {
                        // The one-shot view-swap handler is removed even if it never fired.
                        if (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null)
                            m_currentcontrol.AsyncAwaitHelper.OnIsRunningChanged -= AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI;
                    }
                }
            }
            else
            {
                // Neither a control nor a processor means the factory could not create the step.
                if (m_currentprocessor == null)
                    throw new Exception("Wizard hasn't terminated, but I don't know what to do next.");
                SetBusyControl(forceRedraw: true);

                if (WizardControls == null || m_currentprocessor == null)
                    return;

                // Without a control the processor runs straight through: prepare, finalize, scene
                // marked for saving if flagged, then Next(false) adds it to the history and starts
                // the following step, so non-interactive steps chain.
                try
                {
                    m_currentprocessor.IsActiveProcessor = true;

                    if (OnProcessorLaunch != null)
                        OnProcessorLaunch(this, new ProcessorLaunchEventArgs(m_currentprocessor, true));

                    using (new HourGlassHolder())
                    {
                        try
                        {
                            m_currentprocessor.PrepareAction();
                            m_currentprocessor.FinalizeAction();

                            if (m_currentprocessor.SetJawNeedSaveSceneFlagAfterAccept && m_currentprocessor.GetJaw() != null)
                                m_currentprocessor.GetJaw().NeedSaveScene = true;
                        }
                        catch (UserBreakException)
                        {
                        }
                        catch (StopProcessorControlWithoutErrorException)
                        {
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(async () => { if (WizardControls != null) await AbortWizard(false, false, false); }));
                        }
                        catch (Exception exc)
                        {
                            // ToothProcessorException goes to the outer catch, which shows it and
                            // ends the wizard; other exceptions are reported and the wizard still
                            // moves on.
                            if (exc is ToothProcessorException) throw;
                            ErrorReporting.HandleException(exc, false);
                        }
                    }

                    if (OnProcessorLaunch != null)
                        OnProcessorLaunch(this, new ProcessorLaunchEventArgs(m_currentprocessor, false));
                    m_currentprocessor.IsActiveProcessor = false;
                    await Next(false);
                }
                catch (ToothProcessorException exc)
                {
                    // With the unit-test error-file setting, the error is handled and the process
                    // exits with code -1000.
                    if (Config.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests != null)
                    {
                        ErrorReporting.HandleException(exc, false);
                        Environment.Exit(-1000);
                        return;
                    }

                    // The error is shown to the user and the wizard reports a non-automatic end
                    // with the exception attached.
                    ExoMessageBox.Show(ErrorI18n.TranslateError(exc), ConfigBase.Translation["Error"]);
                    if (OnWizardFinished != null)
                    {
                        finishedEventArgs.WizardEndedAutomatically = false;
                        finishedEventArgs.ErrorException = exc;
                        OnWizardFinished(this, finishedEventArgs);
                    }
                }
                finally
                {
                    // Clears a control whose base was disposed during the steps above, so later
                    // checks do not use it.
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                        m_currentcontrol = null;
                }
            }

            // A control that asks for it moves on right after prepare, provided Next is enabled.
            if (m_currentcontrol != null && m_currentcontrol.AutoNextAfterPrepare && NextEnabled)
            {
                try
                {
                    await Next();
                }
                finally
                {
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                        m_currentcontrol = null;
                }
            }
            else if (Config.ApplicationSettings.AutoRun && !_waitForEvent)
            {
                // In auto-run, an enabled Next is scheduled on the dispatcher; otherwise the
                // wizard waits for a status change with accept enabled, subscribing only once
                // thanks to _waitForEvent. Without a control the wizard ends.
                if (NextEnabled)
                    AutoRunNextStep();
                else if (m_currentcontrol != null)
                {
                    m_currentcontrol.OnStatusChanged += AutoRun_OnStatusChanged;
                    _waitForEvent = true;
                }
                else
                {
                    if (OnWizardFinished != null)
                    {
                        finishedEventArgs.WizardEndedAutomatically = true;
                        OnWizardFinished(this, finishedEventArgs);
                    }
                    AutoRunBenchmarkShowResult();
                }
            }
        }

        /// <summary>
        /// Accepts the current processor and moves on to the next one
        /// </summary>
        private async Task Next(bool IsAutoRunNext = false)
        {
            // Each step change is preceded by the same two calls to RenderEffectProvider and
            // Config, as in RunWizard and Back.
            RenderEffectProvider.FinishPendingTruSmileUpdates();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
            // Moving forward ends the cannot-go-back state that Back set.
            m_wizardCantGoBack = false;

            // NextProcessorType here holds the type of the step being accepted, not of the
            // following one.
            var finishedEventArgs = new WizardFinishedEventArgs { LastProcessor = m_currentprocessor, Processors = m_lastprocessors, NextProcessorType = m_currentprocessor != null ? m_currentprocessor.GetType() : null };

            if (IsAutoRunNext)
                ErrorReporting.AddSessionEvent("WizardManager.AutoRunNext executed...");

            // One auto-run step is used per Next; e.g. 2 becomes 1.
            if (Config.ApplicationSettings.AutoRun && AutoRunWizardStepsToDo.HasValue)
                AutoRunWizardStepsToDo = AutoRunWizardStepsToDo.Value - 1;

            // Moving forward drops the restart marker, so reopening the wizard later does not jump
            // back to an older step.
            m_RestartWithThisProcessor = null;

            try
            {
                using (new HourGlassHolder())
                {
                    if (WizardControls != null && !await WizardControls.CloseControlHostsIfRequired(Mainwindow, false, true, null))
                        throw new UserBreakException();

                    // Accepting is skipped when the view keeps its busy control forever; the
                    // processor still goes into the history below.
                    if (m_currentcontrol != null && !View.KeepBusyControlActiveForeever)
                    {
                        m_currentcontrol.IsAutoRunRunningRightNow = IsAutoRunNext;

                        // Running background work gets a bounded wait (argument 300) before the
                        // accept.
                        if (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null)
                            await m_currentcontrol.AsyncAwaitHelper.DelayUntilCompletion(300);

                        try
                        {
                            // Async accept keeps the busy control during the call. A false result
                            // un-terminates the control and leaves the wizard on the step; success
                            // locks the busy control until the view is disposed. A user break is
                            // passed to HandleUserBreakDuringPrepareOrAccept, which rethrows here.
                            if (m_currentcontrol.ImplementsAcceptAsync)
                            {
                                if (!string.IsNullOrWhiteSpace(m_currentprocessor.FinalizingText))
                                    View.BusyDescription = m_currentprocessor.FinalizingText;

                                using (var keepBusyLock = new ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock(this.View, true))
                                {
                                    var viewModelBeforeMethodThatThrowed = m_currentcontrol;
                                    var viewBeforeMethodThatThrowed = View;
                                    try
                                    {
                                        if (!await m_currentcontrol.AcceptAsync())
                                        {
                                            if (m_currentcontrol != null)
                                                m_currentcontrol.Terminated = false;
                                            return;
                                        }
                                    }
                                    catch (UserBreakException ube)
                                    {
                                        HandleUserBreakDuringPrepareOrAccept(viewBeforeMethodThatThrowed, viewModelBeforeMethodThatThrowed, ube, keepBusyLock, isPrepareElseAccept: false);
                                    }
                                    keepBusyLock.KeepBusyForeever();
                                }
                            }
                            else if (!m_currentcontrol.Accept())
                            {
                                // A refused synchronous accept un-terminates the control and keeps
                                // the wizard on the step.
                                m_currentcontrol.Terminated = false;
                                return;
                            }
                        }
                        catch (StopDentalToolWindowException)
                        {
                            // This exception from accept also leaves the wizard on the step.
                            m_currentcontrol.Terminated = false;
                            return;
                        }

                        // Remembered so the next control and DisableSaveScenePrompt can use it
                        // after this control is gone.
                        _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;
                    }
                }

                // The accepted processor is marked inactive and becomes the newest history entry,
                // which Back will return to.
                if (m_currentprocessor != null)
                {
                    if (m_currentprocessor.SetJawNeedSaveSceneFlagAfterAccept && m_currentprocessor.GetJaw() != null)
                        m_currentprocessor.GetJaw().NeedSaveScene = true;
                    m_currentprocessor.IsActiveProcessor = false;
                    m_lastprocessors.Add(m_currentprocessor);
                }
            }
            catch (ToothProcessorException exc)
            {
                // With the unit-test error-file setting, the error is handled and the process
                // exits with code -1000.
                if (Config.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests != null)
                {
                    ErrorReporting.HandleException(exc, false);
                    Environment.Exit(-1000);
                    return;
                }

                // The error is shown and the wizard reports a non-automatic end; execution then
                // continues past this catch.
                ExoMessageBox.Show("Error :" + exc.ToString());
                finishedEventArgs.ErrorException = exc;
                finishedEventArgs.WizardEndedAutomatically = false;
                OnWizardFinished?.Invoke(this, finishedEventArgs);
            }
            catch (UserBreakException)
            {
                // Rethrown so the button handler or caller sees the cancel; the finally block
                // still resets the auto-run flag.
                throw;
            }
            catch (Exception exc)
            {
                // Any other accept error gets the same unit-test exit or a report plus a finished
                // event.
                if (Config.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests != null)
                {
                    ErrorReporting.HandleException(exc, false);
                    Environment.Exit(-1000);
                    return;
                }

                ErrorReporting.HandleException(exc, false);
                finishedEventArgs.ErrorException = exc;
                finishedEventArgs.WizardEndedAutomatically = false;
                OnWizardFinished?.Invoke(this, finishedEventArgs);
            }
            finally
            {
                // The auto-run flag is reset only when this call set it.
                if (IsAutoRunNext && m_currentcontrol != null && m_currentcontrol.IsAutoRunRunningRightNow == true)
                    m_currentcontrol.IsAutoRunRunningRightNow = false;
            }

            // Background work still running after the accept is reported as an error and the
            // wizard does not move on.
            if (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null && m_currentcontrol.AsyncAwaitHelper.IsRunning)
            {
                ErrorReporting.HandleException(new Exception("next is running while a background calculation is still ongoing"));
                return;
            }

            // A control can end the flow in this order: close the software, abort the wizard, jump
            // to an explicit next type, or rerun itself for the other jaw.
            if (m_currentcontrol != null)
            {
                if (m_currentcontrol.CloseSoftwareAfterThisProcessor)
                {
                    CloseSoftwareWhenWizardClosed = true;
                    // In auto-run without automatic exit but with the respect-auto-exit setting,
                    // an auto-run Next does not close the software.
                    if (Config.ApplicationSettings.AutoRun && !Config.ApplicationSettings.AutoExit && Config.ApplicationSettings.AutoRunRespectAutoExitWhenWizardIsDone && IsAutoRunNext)
                        CloseSoftwareWhenWizardClosed = false;
                    await AbortWizard(null, CloseSoftwareWhenWizardClosed, false);
                    return;
                }

                if (m_currentcontrol.AbortWizardAfterThisProcessor)
                {
                    await AbortWizard(null, false, false);
                    return;
                }

                if (m_currentcontrol.NextProcessorOverride != null)
                {
                    await RunWizard(m_currentcontrol.NextProcessorOverride, false);
                    return;
                }

                if (await ForceContinueWithOtherTeethInWizardIfNotDoneYetAndApplicable())
                    return;
            }

            try
            {
                // With no next type, a candidate named "SelectNextStepProcessor" is offered when
                // not in counted auto-run and when runs repeat or the software exits
                // automatically, unless that step was just accepted; in that case next stays null
                // and the wizard ends.
                Type next = NextProcessorType;
                if (next == null && m_processors != null && m_processors.Count > 0 && m_lastprocessors != null)
                {
                    IProcessor selectNextStepProcessor = m_processors.FirstOrDefault(proc => proc.GetType().Name == "SelectNextStepProcessor");
                    if (selectNextStepProcessor != null)
                    {
                        if (!Config.ApplicationSettings.AutoRun || !AutoRunWizardStepsToDo.HasValue)
                        {
                            if (Config.ApplicationSettings.AutoRunRepeatCount > 0 || Config.ApplicationSettings.AutoExit)
                            {
                                if (m_lastprocessors.Count == 0 || m_lastprocessors[m_lastprocessors.Count - 1].GetType() != selectNextStepProcessor.GetType())
                                    next = selectNextStepProcessor.GetType();
                            }
                        }
                    }
                }
                await RunWizard(next, false);
            }
            catch (UserBreakException)
            {
                Trace.WriteLine("Next aborted");
                throw;
            }
        }

        /// <summary>
        /// Runs the current processor once more for the other jaw, if it was applied to one jaw only and is still applicable.
        /// </summary>
        private async Task<bool> ForceContinueWithOtherTeethInWizardIfNotDoneYetAndApplicable()
        {
            // A null setting counts as enabled here and false disables it; a pending enforced step
            // also prevents the rerun.
            if (m_currentprocessor == null || !m_currentprocessor.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable.GetValueOrDefault(true) || m_EnforceThisAsNewProcessor != null)
                return false;

            // Only a processor applied to exactly one jaw continues: upper 3 teeth and lower 0
            // continue, while both jaws or neither return false.
            bool upperApplicable = m_currentprocessor.ApplicableTeethUpper.Count > 0;
            if (m_currentprocessor.ApplicableTeethLower.Count > 0 == upperApplicable)
                return false;

            // With the setting explicitly true, the rerun stops when the step accepted before this
            // one had the same type, i.e. it already ran for the other jaw; the current processor
            // is itself the newest history entry at this point.
            if (m_currentprocessor.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable.GetValueOrDefault(false) && m_lastprocessors != null && m_lastprocessors.Count > 1 && m_lastprocessors[m_lastprocessors.Count - 2].GetType() == m_currentprocessor.GetType())
                return false;

            // A fresh candidate of the same type is asked about applicable teeth when one exists;
            // otherwise the current processor is used.
            IProcessor candidate = ProcessorsCandidates.FirstOrDefault(x => x.GetType() == m_currentprocessor.GetType());
            if (candidate == null)
                candidate = m_currentprocessor;

            List<Tooth> otherJawTeeth = upperApplicable ? Jaw.LowerTeeth : Jaw.UpperTeeth;
            List<Tooth> currentJawTeeth = upperApplicable ? Jaw.UpperTeeth : Jaw.LowerTeeth;

            // Teeth left on the same jaw with a positive priority take precedence. Otherwise the
            // other jaw must have applicable teeth, and, unless the setting is explicitly true, a
            // positive priority there as well.
            int currentJawPriority = 0;
            bool useCurrentJaw = false;
            if (candidate.GetApplicableTeeth(currentJawTeeth, ref currentJawPriority)?.Count > 0 && currentJawPriority > 0)
            {
                useCurrentJaw = true;
            }
            else
            {
                int otherJawPriority = 0;
                if (candidate.GetApplicableTeeth(otherJawTeeth, ref otherJawPriority).IsNullOrEmpty() || !m_currentprocessor.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable.GetValueOrDefault(false) && otherJawPriority == 0)
                    return false;
            }

            // The chosen teeth are enforced for the rerun; the finally block clears the
            // enforcement only if RunWizard did not consume or replace it.
            var myEnforce = new ProcessorArgs(m_currentprocessor.GetType(), useCurrentJaw ? currentJawTeeth : otherJawTeeth);
            m_EnforceThisAsNewProcessor = myEnforce;
            try
            {
                await RunWizard(m_currentprocessor.GetType(), false);
            }
            finally
            {
                if (m_EnforceThisAsNewProcessor == myEnforce)
                    m_EnforceThisAsNewProcessor = null;
            }
            return true;
        }

        /// <summary>
        /// Uses the live control when present, else the value remembered from the last control.
        /// </summary>
        public bool DisableSaveScenePrompt
        { get { return m_currentcontrol?.DisableSaveScenePrompt ?? _DisableSaveScenePromptLast == true; } }

        public bool? AcceptCurrentChangesPossible
        {
            // Null while there is no live step or the control has terminated; otherwise whether
            // the control allows accepting.
            get { return (m_currentcontrol == null || m_currentprocessor == null || m_currentcontrol.Terminated) ? null : (bool?)m_currentcontrol.AcceptEnabled; }
        }

        public bool? RejectCurrentChangesPossible
        {
            // Same null rules as AcceptCurrentChangesPossible, reporting whether the control
            // allows rejecting.
            get { return (m_currentcontrol == null || m_currentprocessor == null || m_currentcontrol.Terminated) ? null : (bool?)m_currentcontrol.RejectEnabled; }
        }

        public bool AbortWizardWillTryToAcceptCurrentChanges
        {
            get
            {
                // An unknown or disabled accept means AbortWizard will not try to accept;
                // otherwise a missing default action counts as accept.
                if (!AcceptCurrentChangesPossible.GetValueOrDefault(false))
                    return false;
                return m_currentcontrol.DefautAcceptOrRejectActionOnClose.GetValueOrDefault(true);
            }
        }

        public bool? AbortWizardWillAutoAcceptOnClose
        {
            get
            {
                // Null without a live step or when the processor has no applicable teeth, matching
                // the cases where AbortWizard skips its close questions.
                if (m_currentcontrol == null || m_currentprocessor == null || m_currentcontrol.Terminated) return null;
                var proc = m_currentcontrol.Processor;
                if (proc != null && proc.ApplicableTeeth != null)
                    if (proc.ApplicableTeeth.Count > 0)
                        return proc.GetAutoAcceptOnWizardClose();
                return null;
            }
        }


        /// <summary>
        /// moves back 1 processor
        /// </summary>
        private async Task Back(bool wizardJustStarted = false)
        {
            using (new HourGlassHolder())
            {
                // The host is asked to close other hosts, with the type of the step being returned
                // to; refusal becomes UserBreakException.
                if (WizardControls != null && !await WizardControls.CloseControlHostsIfRequired(Mainwindow, false, wizardJustStarted, m_lastprocessors?.Count > 0 ? m_lastprocessors.Last().GetType() : null))
                    throw new UserBreakException();
            }

            // The launch-check handler can veto returning to the newest history entry; then the
            // wizard ends automatically and the current step is left as it is.
            if (this.OnProcessorLaunchCheckPossibility != null && m_lastprocessors?.Count > 0)
            {
                bool setTrueIfWizardShouldNotLaunchThisProcessor = false;
                OnProcessorLaunchCheckPossibility(this, new ProcessorArgs(m_lastprocessors.Last().GetType(), m_lastprocessors.Last().Teeth), ref setTrueIfWizardShouldNotLaunchThisProcessor);

                if (setTrueIfWizardShouldNotLaunchThisProcessor)
                {
                    if (OnWizardFinished != null)
                    {
                        var finishedEventArgs = new WizardFinishedEventArgs { LastProcessor = m_currentprocessor, Processors = m_lastprocessors, NextProcessorType = null };
                        finishedEventArgs.WizardEndedAutomatically = true;
                        OnWizardFinished(this, finishedEventArgs);
                    }
                    return;
                }
            }

            RenderEffectProvider.FinishPendingTruSmileUpdates();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();

            // The restart marker is taken and cleared here; only the cannot-go-back branch below
            // puts it back.
            Type next = m_RestartWithThisProcessor;
            m_RestartWithThisProcessor = null;
            RepeatLastProcessorOfThisTypeOnNext = null;
            IProcessor oldProc = m_currentcontrol?.Processor;
            Type currentProcessorTypeBefore = oldProc?.GetType();

            using (new HourGlassHolder())
            {
                if (m_currentcontrol != null)
                {
                    // A termination caused by Accept or Next must not count as such while
                    // rejecting.
                    if (m_currentcontrol.TerminationBecauseUserClickedAcceptOrNext == true)
                        m_currentcontrol.TerminationBecauseUserClickedAcceptOrNext = null;

                    // Async reject first cancels running work and re-checks the control, because
                    // the wizard can be closed during the await. The busy text comes from
                    // "<type>.RejectingText" or a default key, and a refused reject leaves the
                    // wizard on the step.
                    if (m_currentcontrol.ImplementsRejectAsync)
                    {
                        if (m_currentcontrol.AsyncAwaitHelper != null)
                        {
                            await m_currentcontrol.AsyncAwaitHelper.cancelWaitAsync(true, true);

                            if (m_currentcontrol == null)
                            {
                                Trace.WriteLine("Wizard: Manager m_currentcontrol == nullptr in Wizard Next after AsyncAwait-Cancel, probably wizard closed in re-entrant clode");
                                return;
                            }
                        }

                        string processorRejectingText = "";
                        if (ConfigBase.Translation.TryTranslate(m_currentcontrol.Processor.GetType().ToString() + ".RejectingText", ref processorRejectingText) ||
                            ConfigBase.Translation.TryTranslate("DentalProcessors.DefaultRejectingText", ref processorRejectingText))
                        {
                            View.BusyControl.Description = processorRejectingText;
                        }

                        using (var keepBusyLock = new ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock(this.View))
                        {
                            if (!await m_currentcontrol.InvokeRejectAsync())
                            {
                                m_currentcontrol.Terminated = false;
                                return;
                            }
                            keepBusyLock.KeepBusyForeever();
                        }
                    }
                    else
                    {
                        // Sync reject cancels running work and re-checks the control as well.
                        if (m_currentcontrol.AsyncAwaitHelper != null)
                        {
                            m_currentcontrol.AsyncAwaitHelper.cancelWait(true, true);
                            if (m_currentcontrol == null)
                            {
                                Trace.WriteLine("Wizard: Manager m_currentcontrol == nullptr in Wizard Next after AsyncAwait-Cancel, probably wizard closed in re-entrant clode");
                                return;
                            }
                        }

                        // Steps forced into the wizard or secretly added ask for confirmation
                        // first; Cancel leaves the wizard on the step.
                        if (m_currentprocessor != null && (m_currentcontrol.WasForcedIntoWizard || m_currentprocessor.WasSecretlyAddedToWizardHistory))
                        {
                            if (ExoMessageBox.Show(ConfigBase.Translation["WizardWasStartedAutomaticallyNotification.BackWarning.Description"], ConfigBase.Translation["WizardWasStartedAutomaticallyNotification.BackWarning"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                            {
                                return;
                            }
                        }

                        if (!m_currentcontrol.Reject())
                        {
                            m_currentcontrol.Terminated = false;
                            return;
                        }
                    }
                }
            }

            // The rejected processor can ask for the scene to be marked as needing a save.
            if (m_currentprocessor != null && m_currentprocessor.SetJawNeedSaveSceneFlagAfterReject && m_currentprocessor.GetJaw() != null)
                m_currentprocessor.GetJaw().NeedSaveScene = true;

            if (m_currentcontrol != null)
                _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;

            // dispose view and clean wizard, because we have a fresh new state after this

            if (this.View != null)
            {
                // The hot-key window is closed first because its close handler reads the view's
                // host window.
                CloseHotKeysListToolWindowBeforeDisposingView();
                if (m_currentcontrol != null)
                {
                    m_currentcontrol.PropertyChanged -= ViewModelPropertyChanged;
                }

                View.Dispose();
                m_currentcontrol = null;
                _view = null;
            }

            // The control's processor and the current processor are both disposed; the step being
            // left is not kept in the history.
            if (oldProc != null)
            {
                oldProc.Dispose();
                oldProc = null;
            }

            // Read before the processor is disposed; it picks the cannot-go-back message below.
            bool recreateProcessorDueToLowLevelTeethCache = m_currentprocessor?.MaySkipOnWizardBackDueToSecretlyAddedWizardStep ?? false;

            if (m_currentprocessor != null)
            {
                m_currentprocessor.Dispose();
                m_currentprocessor = null;
            }

            if (this.Scene != null)
                this.Scene.EnforceDrawNow();

            WizardControls?.ControlHost?.Children?.Clear();

            IProcessor lastprocessorInList = null;

            // While going back, the previous processor recomputes its applicable teeth at every
            // read; its caching is switched on again below.
            if (m_lastprocessors.Count > 0)
            {
                // Caching is switched off only when it was on, so the restore below does not turn
                // on caching that something else had turned off.
                var candidate = m_lastprocessors.Last();
                if (!candidate.DisableApplicableTeethCaching)
                {
                    candidate.DisableApplicableTeethCaching = true;
                    lastprocessorInList = candidate;
                }
            }

            // When Back is not possible, the message depends on the history: empty without a
            // secretly added step means a loaded scene, otherwise expert-mode changes. Next is
            // enabled, Back disabled, and the restart marker restored so a reopened wizard resumes
            // the left step.
            if (CantGoBackDueToNoPreviousApplicable)
            {
                if (m_lastprocessors?.Count == 0 && !recreateProcessorDueToLowLevelTeethCache)
                    WizardControls?.SetDescription("WizardCantGoBackDueToSceneLoaded");
                else
                    WizardControls?.SetDescription("WizardCantGoBackDueToChangesInExpertMode");

                if (WizardControls != null)
                    WizardControls.ControlTitle = "";

                UpdateProcessorLabels();
                // This flag makes AbortWizard raise OnWizardFinished even when no step is active.
                m_wizardCantGoBack = true;

                NextEnabled = true;
                BackEnabled = false;

                this.m_RestartWithThisProcessor = next;// -> if this is not done after software is closed by wizard-close, the next time the software is run it will restart with this type proc

                if (lastprocessorInList != null)
                {
                    lastprocessorInList.DisableApplicableTeethCaching = false;
                    lastprocessorInList = null;
                }

                InitializeHotKeysButton();

                return;
            }

            // With an empty history the wizard returns to its start page, with only Next enabled.
            if (m_lastprocessors.Count < 1)
            {
                WizardControls?.SetDescription("StartWizardInstructions");

                if (WizardControls != null)
                    WizardControls.ControlTitle = ConfigBase.Translation["StartWizardTitle"];

                UpdateProcessorLabels();
                NextEnabled = true;

                ErrorReporting.AddSessionEvent("Wizard_Back(" + (m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None") + "->" + (currentProcessorTypeBefore != null ? currentProcessorTypeBefore.ToString() : "None") + ")");

                InitializeHotKeysButton();

                return;
            }

            // The newest history entry is popped and becomes the current processor again.
            m_currentprocessor = m_lastprocessors.Last();
            m_lastprocessors.Remove(m_currentprocessor);

            if (lastprocessorInList != null)
            {
                lastprocessorInList.DisableApplicableTeethCaching = false;
                lastprocessorInList = null;
            }


            m_currentprocessor.IsActiveProcessor = true;

            if (m_currentprocessor != null && this.Scene != null)
                m_currentprocessor.SetScene(this.Scene);

            // A control is recreated unless the non-interactive setting applies to a processor
            // needing no interaction that was not the saved-scene step. Secretly added entries
            // that may be skipped get no control either, unless the setting shows them. Without a
            // control the step is undone further down.
            if (!Config.ApplicationSettings.UseNonInteractiveControlIfNoInteractivityRequired || m_currentprocessor.InteractivityRequired || m_currentprocessor._IsLastSceneOpenedWizardProcessor)
                if (!m_currentprocessor.WasSecretlyAddedToWizardHistory || !m_currentprocessor.MaySkipOnWizardBackDueToSecretlyAddedWizardStep || Config.ApplicationSettings.WizardManagerSecretlyAddedProcessorsShowControlOnWizardBack)
                    m_currentcontrol = ProcessorFactory.CreateControlForExistingProcessor(m_currentprocessor, new EventHandler<ProcessorStatusChangedEventArgs>(status_Changed), false);

            // The reattached control gets the host, the busy description and the wizard
            // back-navigation state before its processor is reattached.
            if (m_currentcontrol != null)
            {
                View.IProcessorControlHostExternal = m_wizardcontrols;
                View.BusyControl = WizardControls?.SetDescription(m_currentprocessor.GetType().ToString() + ".DescriptionText");
                if (!m_currentprocessor.AsyncSettings.ShowBusyControlWhileRunning)
                    RemoveBusyControl(resetNextBackEnabled: false);

                if (WizardControls != null)
                    WizardControls.ControlTitle = View.Title;

                m_currentcontrol.IsInsideWizard = true;
                m_currentcontrol.WizardJustStarted = wizardJustStarted;
                m_currentcontrol.WizardCantGoBack = m_lastprocessors.Count == 0 || (m_lastprocessors.Last().ApplicableTeeth.Count == 0 && !m_lastprocessors.Last().WizardBackAllowedEvenWithoutApplicableTeeth);
                m_currentcontrol.WizardPreviouslyExecutedProcessorReference = m_lastprocessors.Count > 0 ? new WeakReferenceT<IProcessor>(m_lastprocessors.Last()) : null;

                InitializeOnlineHelpButton();
                InitializeHeaderToolTip();
                InitializeHotKeysButton();

                // Reattach runs synchronously or async under a busy lock, with user breaks handled
                // like prepare; afterwards the step counts as prepared and the view replaces the
                // busy control.
                try
                {
                    if (!m_currentcontrol.ImplementsReattachAsync)
                    {
                        m_currentcontrol.ReattachExistingProcessor(m_currentprocessor);
                    }
                    else
                    {
                        using (var untilReattachIsDone = new ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock(this.View, false))
                        {
                            var viewModelBeforeMethodThatThrowed = m_currentcontrol;
                            var viewBeforeMethodThatThrowed = View;
                            try
                            {
                                await m_currentcontrol.ReattachExistingProcessorAsync(m_currentprocessor);
                            }
                            catch (UserBreakException ube)
                            {
                                HandleUserBreakDuringPrepareOrAccept(viewBeforeMethodThatThrowed, viewModelBeforeMethodThatThrowed, ube, untilReattachIsDone, isPrepareElseAccept: true);
                            }
                        }
                    }

                    m_currentcontrol.PrepareControlActionRanToCompletion = true;
                    RemoveBusyControl(resetNextBackEnabled: true);
                }
                catch (StopProcessorControlWithoutErrorException)
                {
                    // The abort runs later on the dispatcher, outside the reattach call.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(async () => { if (WizardControls != null) await AbortWizard(false, false, false); }));
                }
            }

            // Launch-handler errors are handled as in RunWizard, with true marking a reattach.
            try
            {
                if (OnProcessorControlLaunch != null)
                    OnProcessorControlLaunch(this, new ProcessorControlLaunchEventArgs(m_currentcontrol, true));
            }
            catch (Exception exc)
            {
                ErrorReporting.AddSessionEvent("Wizard_Back_OnProcessorControlLaunch_Exception(" + (m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None") + "->" + (currentProcessorTypeBefore != null ? currentProcessorTypeBefore.ToString() : "None") + ", Exception=" + exc.GetExceptionMessageIncludingInnerExceptions() + ")");
                if (!(exc is StopProcessorControlWithoutErrorException))
                    ErrorReporting.HandleException(exc);
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(async () => { if (WizardControls != null) await AbortWizard(false, false, false); }));
                return;
            }

            if (m_currentcontrol != null)
                WizardControls.ControlTitle = ConfigBase.Translation[View.Title];
            else
                WizardControls.ControlTitle = ConfigBase.Translation[m_currentprocessor.GetType().ToString() + ".Title"];

            ErrorReporting.AddSessionEvent("Wizard_Back(" + (m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None") + "->" + (currentProcessorTypeBefore != null ? currentProcessorTypeBefore.ToString() : "None") + ")");

            // Without a control the processor's work is undone directly, with a notification for
            // secretly added steps, and Back runs again. Consecutive steps without controls are
            // undone until an interactive step or the start is reached.
            if (m_currentcontrol == null)
            {
                WizardControls?.SetDescription(m_currentprocessor.GetType().ToString() + ".WizardUndoText");
                NextEnabled = false;
                BackEnabled = false;

                m_currentprocessor.UndoAction();

                if (m_currentprocessor.WasSecretlyAddedToWizardHistory)
                {
                    ShowSecretlyAddedProcessorUndoNotification();
                }

                m_currentprocessor.IsActiveProcessor = false;
                await Back();
                return;
            }

            UpdateProcessorLabels();

            // A step that needs no interaction under the non-interactive setting is passed over by
            // going back once more.
            if (Config.ApplicationSettings.UseNonInteractiveControlIfNoInteractivityRequired && !m_currentprocessor.InteractivityRequired && !m_currentprocessor._IsLastSceneOpenedWizardProcessor)
            {
                await Back();
                return;
            }

            // A control that asks for it goes back again right after reattaching, as long as Back
            // is enabled or blocked only by the history.
            if (m_currentcontrol != null && m_currentcontrol.AutoBackAfterReattach && (BackEnabled || CantGoBackDueToNoPreviousApplicable))
                await Back();
        }

        /// <summary>
        /// Sets the ControlHost to the "busy" state, i.e. the wizard buttons are disabled and the description of the processor is shown
        /// </summary>
        /// <param name="forceRedraw">Forces a redraw of the scene and the control host.</param>
        public void SetBusyControl(bool forceRedraw)
        {
            // The description key is "<type>.DescriptionText"; with a control, the element the
            // host returns for it becomes the view's busy control.
            if (m_currentprocessor == null || WizardControls == null)
                return;

            if (m_currentcontrol != null)
            {
                View.BusyControl = WizardControls.SetDescription(m_currentprocessor.GetType().ToString() + ".DescriptionText");
                WizardControls.ControlTitle = ConfigBase.Translation[View.Title];
            }
            else
            {
                WizardControls.SetDescription(m_currentprocessor.GetType().ToString() + ".DescriptionText");
                WizardControls.ControlTitle = ConfigBase.Translation[m_currentprocessor.GetType().ToString() + ".Title"];
            }

            // Both buttons stay disabled until RemoveBusyControl or a status change enables them.
            NextEnabled = false;
            BackEnabled = false;

            // A forced redraw draws the scene, invalidates the host layout and lets WPF handle
            // pending redraw events at ContextIdle priority before work continues.
            if (forceRedraw)
            {
                if (this.Scene != null)
                    this.Scene.EnforceDrawNow();
                WizardControls.ControlHost.InvalidateMeasure();
                VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority.ContextIdle, false);
            }
        }

        /// <summary>
        /// Clears the busy control and shows the view in the control host.
        /// </summary>
        /// <param name="resetNextBackEnabled">Takes the next/back state from the current view model.</param>
        public void RemoveBusyControl(bool resetNextBackEnabled)
        {
            if (m_currentcontrol == null || WizardControls == null)
                return;

            // The host afterwards holds only the view.
            WizardControls.ControlHost.Children.Clear();
            WizardControls.ControlHost.Children.Add(View as UIElement);
            WizardControls.ControlTitle = View.Title;

            // The buttons follow the control's accept and reject state; the BackEnabled setter
            // still keeps Back off with an empty history.
            if (resetNextBackEnabled)
            {
                BackEnabled = m_currentcontrol.RejectEnabled;
                NextEnabled = m_currentcontrol.AcceptEnabled;
            }
        }

        /// <summary>
        /// Shows the view instead of the busy control as soon as the async task of the processor starts running,
        /// if the processor does not want the busy control to be shown while running.
        /// </summary>
        private void AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI(object sender, AsyncAwaitHelper.AsyncToggledEventArgs e)
        {
            if (m_currentcontrol?.AsyncAwaitHelper == null || WizardControls == null) return;
            // The handler unsubscribes itself first, so it acts at most once per subscription.
            m_currentcontrol.AsyncAwaitHelper.OnIsRunningChanged -= AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI;
            // Only the start of running work swaps the busy control for the view, and only when
            // the view does not ask to keep it.
            if (e.IsRunning)
            {
                if (!View.KeepBusyControlActive)
                    RemoveBusyControl(false);
            }
        }

        /// <summary>
        /// Set while RunWizard's auto-run branch waits for AutoRun_OnStatusChanged, so a second run
        /// does not subscribe again; the handler clears it when accept becomes enabled.
        /// </summary>
        public bool _waitForEvent = false;

        private void AutoRun_OnStatusChanged(object sender, ProcessorStatusChangedEventArgs e)
        {
            // Status changes without accept enabled are ignored; a null argument is treated as
            // ready.
            if (e != null)
            {
                if (!e.AcceptEnabled)
                    return;
            }

            _waitForEvent = false;
            IProcessorViewModel viewModel = sender as IProcessorViewModel;
            // The handler unsubscribes only when Next is enabled, so it keeps listening otherwise.
            if (NextEnabled)
            {
                if (viewModel != null)
                    viewModel.OnStatusChanged -= AutoRun_OnStatusChanged;
                AutoRunNextStep();
            }
        }

        public void AutoRunNextStep()
        {
            // The current step is captured so the queued call can tell whether the wizard has
            // moved on in the meantime.
            var throwTargetCurrentControl = m_currentcontrol;
            var throwTargetCurrentProcessor = m_currentprocessor;
            var throwOrigin = this;
            AutoRunNextStep(throwOrigin, throwTargetCurrentProcessor, throwTargetCurrentControl);
        }

        public void AutoRunNextStep(
            WizardManager wm, IProcessor currentprocessor, IProcessorViewModel currentcontrol)
        {
            // Queued at ContextIdle so the step's pending UI work runs first.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(async () =>
            {
                try
                {
                    // Acts only while the same processor and control are current; otherwise the
                    // queued call does nothing.
                    if (wm.WizardControls != null && wm.m_currentprocessor == currentprocessor && wm.m_currentcontrol == currentcontrol)
                    {
                        if (wm.NextEnabled)
                        {
                            await Next(true);
                        }
                        else
                        {
                            // While Next is disabled but the control's async work is running, the
                            // call requeues itself, polling until Next becomes enabled or the step
                            // changes.
                            if (currentcontrol != null && currentprocessor != null &&
                                !currentcontrol.Terminated && currentcontrol.AsyncAwaitHelperIsAlreadyInitializedAndRunning)
                            {
                                AutoRunNextStep(wm, currentprocessor, currentcontrol);
                            }
                        }
                    }
                }
                catch (UserBreakException)
                {
                }
                finally
                {
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                        m_currentcontrol = null;
                }
            }));
        }

        /// <summary>
        /// new DateTime(0) serves as the not-started value for the auto-run benchmark.
        /// </summary>
        private DateTime m_AutoRunBenchmarkStart = new DateTime(0);

        public void AutoRunBenchmarkShowResult()
        {
            // Shows elapsed time and the session event log once, then resets the start, so a
            // second call shows nothing.
            if (m_AutoRunBenchmarkStart != new DateTime(0))
            {
                System.Windows.Forms.MessageBox.Show("AutoRunBenchmark time: " + (DateTime.Now - m_AutoRunBenchmarkStart).ToString() + "\r\nSessionEventLog:\r\n" + ErrorReporting.SessionEventLogString);
                m_AutoRunBenchmarkStart = new DateTime(0);
            }
        }

        private async void status_Changed(object sender, ProcessorStatusChangedEventArgs e)
        {
            try
            {
                // The view model raises this event for status changes; termination with a pending
                // flag moves the wizard on its own.
                IProcessorViewModel viewModel = sender as IProcessorViewModel;
                var terminated = e.Terminated;
                if (terminated)
                {
                    // The pending flag is reset before moving, so a repeated terminated event does
                    // not move twice. Accept disabled goes Back, accept enabled goes Next.
                    if (viewModel == null || viewModel.TerminationPending == true)
                    {
                        if (viewModel != null)
                            viewModel.TerminationPending = false;
                        if (!e.AcceptEnabled)
                            await Back(false);
                        else
                            await Next(false);
                        return;
                    }
                }

                // A status change without termination just mirrors the control's accept and reject
                // state on the buttons.
                NextEnabled = e.AcceptEnabled;
                BackEnabled = e.RejectEnabled;

            }
            catch (UserBreakException)
            {
                //nothing
            }
            finally
            {
                // Clears a control whose base was disposed during the move.
                if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                    m_currentcontrol = null;
            }
        }

        private bool NextEnabled
        {
            // Reports false without a host or Next button.
            get { return (WizardControls == null || WizardControls.NextButton == null) ? false : WizardControls.NextButton.IsEnabled; }
            set
            {
                if (WizardControls == null) return;
                WizardControls.NextButton.IsEnabled = value;
                // Hidden, not Collapsed, keeps the help text's layout space while Next is
                // disabled.
                if (value)
                    WizardControls.NextHelpText.Visibility = Visibility.Visible;
                else
                    WizardControls.NextHelpText.Visibility = Visibility.Hidden;
            }
        }

        private bool BackEnabled
        {
            get { return WizardControls == null ? false : WizardControls.BackButton.IsEnabled; }
            set
            {
                if (WizardControls == null)
                    return;

                // With an empty history, Back stays disabled whatever value is set.
                if (m_lastprocessors.Count < 1)
                {
                    WizardControls.BackButton.IsEnabled = false;
                    return;
                }

                WizardControls.BackButton.IsEnabled = value;
            }
        }

        private bool CantGoBackDueToNoPreviousApplicable
        {
            // True when there is no history, or the newest entry has no applicable teeth and does
            // not allow Back without them.
            get { return m_lastprocessors == null || (m_lastprocessors.Count == 0 || (m_lastprocessors.Last().ApplicableTeeth.Count == 0 && !m_lastprocessors.Last().WizardBackAllowedEvenWithoutApplicableTeeth)); }
        }

        /// <summary>
        /// Helper for user breaks during prepare/accept/reattach.
        /// If viewBeforeMethodThatThrowed or viewModelBeforeMethodThatThrowed is missing or already rejected, <paramref name="exc"/> is rethrown.
        /// Otherwise the busy control is kept active, accept is disabled and <paramref name="exc"/> is rethrown if <paramref name="forceRethrow"/> is set.
        /// </summary>
        private void HandleUserBreakDuringPrepareOrAccept(IProcessorView viewBeforeMethodThatThrowed, IProcessorViewModel viewModelBeforeMethodThatThrowed, UserBreakException exc, ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock keepBusyLock, bool isPrepareElseAccept, bool forceRethrow = true)
        {
            //case nothing even started
            if (viewBeforeMethodThatThrowed == null || viewBeforeMethodThatThrowed.AsyncAwaitHelper == null || viewBeforeMethodThatThrowed.AsyncAwaitHelper.Rejected || this.WizardControls == null || viewModelBeforeMethodThatThrowed == null)
            {
                // Rethrown when there is no view, helper, host or view model, or when the helper
                // was already rejected.
                throw exc;
            }
            else
            {
                //case UserBreak enabled
                keepBusyLock.KeepBusyForeever();
                // After a user break the busy control stays up and accepting is disabled, so the
                // user cannot accept half-prepared work.
                viewModelBeforeMethodThatThrowed.AcceptEnabled = false;
                // When Viewer.CustomerID is 0 a Trace.Assert asks processor code to catch the user
                // break itself.
                if (Viewer.CustomerID == 0)
                    System.Diagnostics.Trace.Assert(false, "consider catching UserBreakException in processor code if canceled with cancel button, to make sure it is handled correctly in prepare/accept. See code coment above this assert");
                // For prepare, the busy description shows the finalizing text; for accept, the
                // view model is un-terminated so the wizard stays on the step.
                if (isPrepareElseAccept)
                {
                    if (viewBeforeMethodThatThrowed.BusyControl != null)
                    {
                        if (!String.IsNullOrWhiteSpace(viewBeforeMethodThatThrowed?.Processor?.FinalizingText))
                        {
                            viewBeforeMethodThatThrowed.BusyDescription = viewBeforeMethodThatThrowed?.Processor?.FinalizingText;
                        }
                    }
                }
                else
                {
                    viewModelBeforeMethodThatThrowed.Terminated = false;
                }

                // AbortWizard passes false here and continues with a failed result instead of
                // rethrowing.
                if (forceRethrow)
                {
                    throw exc;
                }
            }
        }
        private async void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // A space shortcut can click Next while it is disabled or while async work runs that
            // does not allow accepting; such clicks are ignored.
            if (!NextEnabled || (this.m_currentcontrol != null && this.m_currentcontrol.AsyncAwaitHelper != null && this.m_currentcontrol.AsyncAwaitHelper.IsRunningGUIState && m_currentcontrol.Processor != null && m_currentcontrol.Processor.AsyncSettings.EnableAccept == false))
            {
                // Logged with trace output only; the click has no effect.
                System.Diagnostics.Trace.WriteLine("async: ignored nextButton_click because next is not enabled. This can happen with space shortcut. see #8222:132");
                return;
            }

            using (new HourGlassHolder())
            {
                try
                {
                    // Marks the termination as caused by the user, for the duration of Next only;
                    // the finally block resets it to null.
                    if (this.m_currentcontrol != null && !this.m_currentcontrol.Terminated)
                        this.m_currentcontrol.TerminationBecauseUserClickedAcceptOrNext = true;

                    // UserBreakException is swallowed because an async void handler has no caller
                    // to report to.
                    await Next();
                }
                catch (UserBreakException)
                {
                    //nothing
                }
                finally
                {
                    if (this.m_currentcontrol != null) this.m_currentcontrol.TerminationBecauseUserClickedAcceptOrNext = null;
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                        m_currentcontrol = null;
                }
            }
        }

        private async void backButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are also ignored while an async reject runs, so a second reject does not
            // start on top of it.
            if (!BackEnabled || (this.m_currentcontrol != null && this.m_currentcontrol.RejectAsyncIsRunning))
            {
                System.Diagnostics.Trace.WriteLine("async: ignored backButton_Click because back is not enabled. This can happen with space shortcut. see #8222:132 ; or with RejectAsync see EXCADGEN-305 and EXDENTURE-145");
                return;
            }

            using (new HourGlassHolder())
            {
                try
                {
                    // A cancelled Back leaves the wizard as it was.
                    await Back();
                }
                catch (UserBreakException)
                {
                    // nothing
                }
            }
        }

        /// <summary>
        /// accept_current_changes true accepts, false rejects, and null lets defaults and the user
        /// decide. With closingProjectOrApplication, the step is neither accepted nor rejected,
        /// only disposed. Returns false when the user cancels or the control refuses; otherwise
        /// true after unregistering the host.
        /// </summary>
        public async Task<bool> AbortWizard(bool? accept_current_changes, bool closingProjectOrApplication, bool runSyncronously)
        {
            // The finished event is sent only when there was a step, or the software is closing
            // with the close flag, or the wizard was blocked at its start.
            bool needToSendEvent = m_currentcontrol != null || m_currentprocessor != null || (closingProjectOrApplication && CloseSoftwareWhenWizardClosed);

            // Synchronous aborts turn off the async helper before anything else is done.
            if (runSyncronously) // ask asyncrunner to cancel sync -> just to avoid concurrency
            {
                if (m_currentcontrol != null)
                {
                    if (m_currentcontrol.AsyncAwaitHelper != null)
                    {
                        m_currentcontrol.AsyncAwaitHelper.AsyncEnabled = false;
                    }
                }
            }

            if (this.m_wizardCantGoBack)
            {
                needToSendEvent = true;
                this.m_wizardCantGoBack = false;
            }

            if (m_currentprocessor != null)
            {
                // The current type becomes the restart marker, so reopening with reattach resumes
                // this step.
                this.m_RestartWithThisProcessor = m_currentprocessor.GetType();

                if (m_currentcontrol != null)
                {
                    _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;

                    IProcessor oldProc = m_currentcontrol.Processor;

                    // A control whose prepare never completed is rejected, whatever the caller
                    // asked.
                    if (!m_currentcontrol.PrepareControlActionRanToCompletion)
                    {
                        accept_current_changes = false;
                    }

                    // The control's default close action fills in an undecided choice.
                    if (accept_current_changes == null && m_currentcontrol.DefautAcceptOrRejectActionOnClose != null)
                        accept_current_changes = m_currentcontrol.DefautAcceptOrRejectActionOnClose;

                    // The user is asked only when nothing decided yet, the processor has
                    // applicable teeth, its auto-accept value is null and the save-automatically
                    // setting is off. Accept and reject both enabled offer accept, reject or
                    // cancel, mapped to results 0, 1 and 2.
                    if (accept_current_changes == null && !closingProjectOrApplication && !m_currentcontrol.CleanupDidRunSoNeverReuseThisProcessorControl)
                    {
                        var currentViewModel = m_currentcontrol;
                        if (currentViewModel != null)
                        {
                            var proc = currentViewModel.Processor;

                            if (proc != null && proc.ApplicableTeeth != null && proc.ApplicableTeeth.Count > 0)
                            {
                                if (currentViewModel.AcceptEnabled && currentViewModel.RejectEnabled)
                                {
                                    // A non-null auto-accept value answers directly when both
                                    // actions are enabled.
                                    if (proc.GetAutoAcceptOnWizardClose() == null)
                                    {
                                        if (Config.ApplicationSettings.DontAskUserOnCloseAndSaveSceneAutomatically)
                                            accept_current_changes = true;
                                        else
                                        {
                                            var result = MultiMessageBox.Show("ReallyCloseWizard", new[] { "CloseWizardAcceptChanges", "CloseWizardRejectChanges", "CancelWizardClose" });
                                            if (result == 0) accept_current_changes = true;
                                            if (result == 1) accept_current_changes = false;
                                            if (result == 2) return false;
                                        }
                                    }
                                    else
                                        accept_current_changes = proc.GetAutoAcceptOnWizardClose();
                                }
                                // With accept disabled, the only choices are reject or cancel
                                // (results 0 and 1); a set auto-accept value still gives reject.
                                if ((!currentViewModel.AcceptEnabled && currentViewModel.RejectEnabled) || (!currentViewModel.AcceptEnabled && !currentViewModel.RejectEnabled))
                                {
                                    if (proc.GetAutoAcceptOnWizardClose() == null)
                                    {
                                        if (Config.ApplicationSettings.DontAskUserOnCloseAndSaveSceneAutomatically)
                                            accept_current_changes = false;
                                        else
                                        {
                                            var result = MultiMessageBox.Show("ReallyCloseWizard", new[] { "CloseWizardRejectChanges", "CancelWizardClose" });
                                            if (result == 0) accept_current_changes = false;
                                            if (result == 1) return false;
                                        }
                                    }
                                    else
                                        accept_current_changes = false;
                                }
                                // With only accept enabled: accept or cancel. For example,
                                // choosing result 1 returns false and the wizard stays open.
                                if (currentViewModel.AcceptEnabled && !currentViewModel.RejectEnabled)
                                {
                                    if (proc.GetAutoAcceptOnWizardClose() == null)
                                    {
                                        if (Config.ApplicationSettings.DontAskUserOnCloseAndSaveSceneAutomatically)
                                            accept_current_changes = true;
                                        else
                                        {
                                            var result = MultiMessageBox.Show("ReallyCloseWizard", new[] { "CloseWizardAcceptChanges", "CancelWizardClose" });
                                            if (result == 0) accept_current_changes = true;
                                            if (result == 1) return false;
                                        }
                                    }
                                    else
                                        accept_current_changes = true;
                                }

                            }
                        }
                    }

                    // Prompts from the control are suppressed while the wizard forces the
                    // decision, and restored if it fails.
                    bool? AskUserOnAcceptOrRejectOld = m_currentcontrol.AskUserOnAcceptOrReject;
                    m_currentcontrol.AskUserOnAcceptOrReject = false;

                    if (!closingProjectOrApplication)
                    {
                        m_currentcontrol.IsInsideWizard = false;

                        // Accept happens when the choice is true or still null and no background
                        // work is running; otherwise, including running work, the step is
                        // rejected.
                        if (accept_current_changes.GetValueOrDefault(true) && (m_currentcontrol.AsyncAwaitHelper == null || !m_currentcontrol.AsyncAwaitHelper.IsRunning))
                        {
                            using (new HourGlassHolder())
                            {
                                // A control whose cleanup already ran is not accepted again, and
                                // its processor still goes into the history.
                                if (!m_currentcontrol.CleanupDidRunSoNeverReuseThisProcessorControl)
                                {
                                    bool result = false;

                                    try
                                    {
                                        // Async accept holds a busy lock, which becomes permanent
                                        // only on success; a user break leaves the result false.
                                        if (m_currentcontrol.ImplementsAcceptAsync)
                                        {
                                            using (var keepBusyLock = new ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock(this.View, true))
                                            {
                                                var viewModelBeforeMethodThatThrowed = m_currentcontrol;
                                                var viewBeforeMethodThatThrowed = View;
                                                try
                                                {
                                                    result = await m_currentcontrol.AcceptAsync();
                                                }
                                                catch (UserBreakException ube)
                                                {
                                                    HandleUserBreakDuringPrepareOrAccept(viewBeforeMethodThatThrowed, viewModelBeforeMethodThatThrowed, ube, keepBusyLock, isPrepareElseAccept: true, forceRethrow: false);
                                                }

                                                if (result)
                                                    keepBusyLock.KeepBusyForeever();
                                            }
                                        }
                                        else
                                            result = m_currentcontrol.Accept();
                                    }
                                    catch (StopDentalToolWindowException)
                                    {
                                        // This exception counts as a successful accept.
                                        result = true;
                                    }

                                    // A failed accept restores the prompt setting and wizard
                                    // membership and keeps the wizard open.
                                    if (!result)
                                    {
                                        m_currentcontrol.Terminated = false;
                                        m_currentcontrol.AskUserOnAcceptOrReject = AskUserOnAcceptOrRejectOld;
                                        m_currentcontrol.IsInsideWizard = true;
                                        return false;
                                    }
                                }
                                //else: Processor is not initialized and therefore no changes can exist.
                            }
                            // The accepted processor joins the history and oldProc is cleared, so
                            // the disposal below skips it.
                            m_lastprocessors.Add(m_currentprocessor);
                            if (m_currentprocessor != null && m_currentprocessor.SetJawNeedSaveSceneFlagAfterAccept && m_currentprocessor.GetJaw() != null)
                                m_currentprocessor.GetJaw().NeedSaveScene = true;
                            oldProc = null;
                        }
                        else
                        {
                            using (new HourGlassHolder())
                            {
                                // Rejecting cancels running work, re-checks the control, shows the
                                // rejecting text for async rejects and then rejects.
                                if (!m_currentcontrol.CleanupDidRunSoNeverReuseThisProcessorControl)
                                {
                                    if (m_currentcontrol.AsyncAwaitHelper != null)
                                    {
                                        m_currentcontrol.AsyncAwaitHelper.cancelWait(true, true);
                                        if (m_currentcontrol == null) { Trace.WriteLine("Wizard: Manager m_currentcontrol == nullptr in Wizard Next after AsyncAwait-Cancel, probably wizard closed in re-entrant clode"); return false; }
                                    }

                                    if (m_currentcontrol.ImplementsRejectAsync)
                                    {
                                        string processorRejectingText = "";
                                        if (ConfigBase.Translation.TryTranslate(m_currentcontrol.Processor.GetType().ToString() + ".RejectingText", ref processorRejectingText) ||
                                            ConfigBase.Translation.TryTranslate("DentalProcessors.DefaultRejectingText", ref processorRejectingText))
                                        {
                                            View.BusyControl.Description = processorRejectingText;
                                        }
                                    }

                                    bool result = false;

                                    try
                                    {
                                        // Only a successful async reject makes the busy lock
                                        // permanent.
                                        if (m_currentcontrol.ImplementsRejectAsync)
                                        {
                                            using (var keepBusyLock = new ProcessorViewBase.IProcessorControlKeepBusyControlActiveLock(this.View))
                                            {
                                                result = await m_currentcontrol.InvokeRejectAsync();

                                                if (result)
                                                    keepBusyLock.KeepBusyForeever();
                                            }
                                        }
                                        else
                                            result = m_currentcontrol.Reject();
                                    }
                                    catch (UserBreakException)
                                    {
                                        // A user break during reject goes to the caller.
                                        throw;
                                    }
                                    catch (StopDentalToolWindowException)
                                    {
                                        result = true;
                                    }

                                    // A refused reject keeps the wizard open with the prompt
                                    // setting restored.
                                    if (!result)
                                    {
                                        m_currentcontrol.Terminated = false;
                                        m_currentcontrol.AskUserOnAcceptOrReject = AskUserOnAcceptOrRejectOld;
                                        return false;
                                    }
                                }
                            }
                            if (m_currentprocessor != null)
                            {
                                if (m_currentprocessor.SetJawNeedSaveSceneFlagAfterReject && m_currentprocessor.GetJaw() != null)
                                    m_currentprocessor.GetJaw().NeedSaveScene = true;

                                // A rejected repeated processor makes the next wizard start repeat
                                // its type.
                                if (m_currentprocessor.WasRepeatedInWizard == true)
                                    RepeatLastProcessorOfThisTypeOnNext = m_currentprocessor.GetType();
                            }
                        }
                    }

                    // oldProc is still set only when the step was rejected or skipped, so the log
                    // shows "None" after an accept.
                    ErrorReporting.AddSessionEvent("Wizard_AbortControl(" + (oldProc != null ? oldProc.GetType().ToString() : "None") + ")");
                    using (new HourGlassHolder())
                    {
                        // Still-running work is cancelled without waiting, labelled for the
                        // fire-and-forget tracker.
                        if (m_currentcontrol?.AsyncAwaitHelper?.IsRunning == true)
                            m_currentcontrol.AsyncAwaitHelper.cancelWaitAsync(true, false).Forget("WizardManager.AbortWizard");

                        _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;
                        CloseHotKeysListToolWindowBeforeDisposingView();
                        if (m_currentcontrol != null)
                        {
                            m_currentcontrol.PropertyChanged -= ViewModelPropertyChanged;
                        }
                        // The view and control go away in every case; a rejected processor is also
                        // disposed and removed from the history and the current slot.
                        View.Dispose();
                        m_currentcontrol = null;
                        _view = null;
                        if (oldProc != null)
                        {
                            oldProc.Dispose();
                            if (m_lastprocessors.Contains(oldProc)) m_lastprocessors.Remove(oldProc);
                            if (m_currentprocessor == oldProc)
                                m_currentprocessor = null;
                        }
                    }

                }

                // A current processor outside the history is disposed; an accepted one stays alive
                // in the history and is only made inactive.
                if (m_currentprocessor != null && !m_lastprocessors.Contains(m_currentprocessor))
                {
                    ErrorReporting.AddSessionEvent("Wizard_Abort(" + (m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None") + ")");
                    m_currentprocessor.Dispose();
                    m_currentprocessor = null;
                }
                if (m_currentprocessor != null && m_currentprocessor.IsActiveProcessor)
                    m_currentprocessor.IsActiveProcessor = false;

                if (this.Scene != null)
                    this.Scene.EnforceDrawNow();
            }

            // NextProcessorType is recomputed for the event and now sees the restart marker set
            // above.
            if (OnWizardFinished != null && needToSendEvent)
            {
                var finishedEventArgs = new WizardFinishedEventArgs { LastProcessor = m_currentprocessor, Processors = m_lastprocessors, NextProcessorType = NextProcessorType };
                finishedEventArgs.WizardEndedAutomatically = false;

                if (closingProjectOrApplication && CloseSoftwareWhenWizardClosed)
                {
                    finishedEventArgs.CloseSoftwareByWizardNow = true;
                }

                OnWizardFinished(this, finishedEventArgs);
            }

            // Unregistering makes IsWizardOpen false, whatever happened above.
            UnregisterControlHost();

            return true;
        }



        private void InitializeOnlineHelpButton()
        {
            // The help button gets the view's keyword, and views of this type keep a reference to
            // the button.
            if (m_currentcontrol != null && WizardControls != null)
            {
                WizardControls.OnlineHelpButton.Keyword = View.OnlineHelpKeyword;

                var uc = (View as UserControlWithChangeableOnlineHelp);
                if (uc != null)
                {
                    uc.OnlineHelpButton = WizardControls.OnlineHelpButton;
                }
            }
        }

        private void InitializeHeaderToolTip()
        {
            // Views that offer a header tooltip element get it on the host and on the help button;
            // otherwise both are cleared.
            if (View == null) return;

            if (View.HeaderToolTip is FrameworkElement)
            {
                // HeaderToolTipEnabled controls visibility through BooleanToVisibilityConverter,
                // so false collapses the host.
                var visibilityBinding = new Binding("HeaderToolTipEnabled");
                visibilityBinding.Source = View;
                visibilityBinding.Converter = new System.Windows.Controls.BooleanToVisibilityConverter();
                var toolTipBinding = new Binding("HeaderToolTip")
                {
                    Source = View
                };

                if (WizardControls?.HeaderToolTipHost != null)
                {
                    WizardControls.HeaderToolTipHost.SetBinding(FrameworkElement.ToolTipProperty, toolTipBinding);
                    WizardControls.HeaderToolTipHost.SetBinding(UIElement.VisibilityProperty, visibilityBinding);
                }

                var uc = View as UserControlWithChangeableOnlineHelp;
                if (uc != null)
                {
                    // The help-button tooltip wraps the same bound content in a rounded black
                    // border with alpha 180 of 255.
                    var content = new ContentControl() { Margin = new Thickness(0, 0, 0, 4) };
                    content.SetBinding(ContentControl.ContentProperty, toolTipBinding);
                    content.SetBinding(UIElement.VisibilityProperty, visibilityBinding);
                    var border = new Border();
                    border.Child = content;
                    border.Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0));
                    border.CornerRadius = new CornerRadius(4);
                    border.Padding = new Thickness(4);
                    var toolTip = new ControlWithDefaultTextStyle();
                    toolTip.Content = border;
                    uc.OnlineHelpButton.ToolTip = toolTip;
                }
            }
            else
            {
                WizardControls?.HeaderToolTipHost?.ClearValue(FrameworkElement.ToolTipProperty);
                WizardControls?.HeaderToolTipHost?.ClearValue(UIElement.VisibilityProperty);

                var uc = View as UserControlWithChangeableOnlineHelp;
                if (uc != null)
                {
                    uc.OnlineHelpButton?.ClearValue(FrameworkElement.ToolTipProperty);
                }
            }
        }

        private void InitializeHotKeysButton()
        {
            // The hot-keys button is shown only for views with hot keys, its visibility bound to
            // HotKeysButtonEnabled. The handlers are detached before they are attached, so
            // repeated calls subscribe once.
            if (View != null && WizardControls.HotKeysButton != null && !View.HotKeys.IsNullOrEmpty())
            {
                Binding bindVisbility = new Binding
                {
                    Path = new PropertyPath("HotKeysButtonEnabled"),
                    Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
                    Source = View
                };
                WizardControls.HotKeysButton.SetBinding(UIElement.VisibilityProperty, bindVisbility);

                WizardControls.HotKeysButton.IsVisibleChanged -= HotKeysButton_IsVisibleChanged;
                WizardControls.HotKeysButton.IsVisibleChanged += HotKeysButton_IsVisibleChanged;

                WizardControls.HotKeysButton.Checked -= HotKeysButton_Checked;
                WizardControls.HotKeysButton.Checked += HotKeysButton_Checked;
                WizardControls.HotKeysButton.Unchecked -= HotKeysButton_Unchecked;
                WizardControls.HotKeysButton.Unchecked += HotKeysButton_Unchecked;
            }
            else
            {
                if (WizardControls?.HotKeysButton != null)
                {
                    // The binding is cleared first so the local Collapsed value is not replaced by
                    // it.
                    WizardControls.HotKeysButton.ClearValue(UIElement.VisibilityProperty);
                    WizardControls.HotKeysButton.Visibility = Visibility.Collapsed;
                }
            }
        }
        private void HotKeysButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any visibility change of the button closes an open hot-key window.
            CloseHotKeysListToolWindow();
        }

        private void HotKeysButton_Checked(object sender, RoutedEventArgs e)
        {
            //create hotkey list. Notice that popup window doesnt work here, because it goes behind the wizard
            if (View == null) return;
            HotkeysGroupBox content = new HotkeysGroupBox(View.HotKeys);
            content.IsMovable = View.HotKeysPopupMovable;
            //add content on top (from former Title for tooltip layout)
            if (View.HotKeysButtonCustomContent != null)
            {
                content.AddCustomContent(View.HotKeysButtonCustomContent as FrameworkElement, View.HotKeysButtonCustomContentTitle);
            }
            //show
            var anchor = AnchorPositon.TopRight;
            // The window is created beside the host window, anchored top right, and follows the
            // host window when it moves.
            hotKeysListToolWindow = SatelliteWindowFactory.Create(Window.GetWindow(View.ProcessorControlHostWindow), content, null, anchor);
            hotKeysListToolWindow.Closing -= HotKeysListToolWindow_Closing;
            hotKeysListToolWindow.Closing += HotKeysListToolWindow_Closing;
            hotKeysListToolWindow.Closed -= HotKeysListToolWindow_OnClosed;
            hotKeysListToolWindow.Closed += HotKeysListToolWindow_OnClosed;
            var control = Window.GetWindow(View.ProcessorControlHostWindow);
            if (control != null)
            {
                control.LocationChanged -= HotKeysListToolWindow_OnLocationChanged;
                control.LocationChanged += HotKeysListToolWindow_OnLocationChanged;
            }
            // Shifted 8 units left, fixed in size and sized to its content, with docking allowed.
            hotKeysListToolWindow.XOffset = -8;
            hotKeysListToolWindow.ResizeMode = ResizeMode.NoResize;
            hotKeysListToolWindow.SizeToContent = SizeToContent.WidthAndHeight;
            hotKeysListToolWindow.DockingAllowed = true;
            hotKeysListToolWindow.ContentRendered -= HotKeysListToolWindow_OnContentRendered;
            hotKeysListToolWindow.ContentRendered += HotKeysListToolWindow_OnContentRendered;
            hotKeysListToolWindow.UpdateAnchorFromWindowPosition(ignoreOldPositionInformationFromSerialization: false);
            hotKeysListToolWindow.Show();
            // Positions the window at once instead of waiting for the host window to move.
            HotKeysListToolWindow_OnLocationChanged(null, null);
        }

        private void HotKeysListToolWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (hotKeysListToolWindow != null)
            {
                hotKeysListToolWindow.Closing -= HotKeysListToolWindow_Closing;
                // The hot-key content is disposed when the window closes, and the handler
                // unsubscribes itself.
                var content = hotKeysListToolWindow.Content as HotkeysGroupBox;
                if (content != null)
                    content.Dispose();
            }
        }

        private void HotKeysButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Skipped when no window exists or one is already closing, so Close is not called
            // twice.
            if (hotKeysListToolWindow == null || hotKeysListToolWindow.IsClosingEventRunning) return;
            hotKeysListToolWindow.Close();
        }

        private void HotKeysListToolWindow_OnClosed(object sender, EventArgs e)
        {
            if (hotKeysListToolWindow != null)
            {
                hotKeysListToolWindow.Closed -= HotKeysListToolWindow_OnClosed;
                hotKeysListToolWindow.ContentRendered -= HotKeysListToolWindow_OnContentRendered;
                hotKeysListToolWindow.Content = null;
                hotKeysListToolWindow = null;
                // The field is cleared before the button is unchecked, so the Unchecked handler
                // finds no window and returns.
                WizardControls.HotKeysButton.IsChecked = false;
                // The location handler is detached from the host window so it no longer
                // repositions a closed window.
                var control = Window.GetWindow(View.ProcessorControlHostWindow);
                if (control != null)
                {
                    control.LocationChanged -= HotKeysListToolWindow_OnLocationChanged;
                }
            }
        }

        private void CloseHotKeysListToolWindowBeforeDisposingView()
        {
            // Called before every view disposal, because the closed handler still needs the view.
            CloseHotKeysListToolWindow();
        }

        private void CloseHotKeysListToolWindow()
        {
            // Same guard as the Unchecked handler: no window, or one already closing, means
            // nothing to do.
            if (hotKeysListToolWindow == null || hotKeysListToolWindow.IsClosingEventRunning) return;
            hotKeysListToolWindow.Close();
        }

        /// <summary>
        /// the initial position of windows is different than the layout position. This event just redraws the window correctly here and doenst force a close/open cycle, that may cause async problems
        /// </summary>
        private void HotKeysListToolWindow_OnContentRendered(object o, System.EventArgs sizeChangedEventArgs)
        {
            // Positions the window after its first render without a close and reopen.
            HotKeysListToolWindow_OnLocationChanged(this, null);
        }

        /// <summary>
        /// Keeps the hotkey window positioned as sticky child window of the control host window
        /// </summary>
        private void HotKeysListToolWindow_OnLocationChanged(object sender, EventArgs e)
        {
            if (hotKeysListToolWindow != null)
            {
                // The anchor is recomputed from the window's position before it is placed next to
                // the host window again.
                hotKeysListToolWindow.UpdateAnchorFromWindowPosition(ignoreOldPositionInformationFromSerialization: false);
                hotKeysListToolWindow.CalculateAndPositionAsStickyChildWindow();
            }
        }
    }
}
