/*
 * Runs a step-by-step wizard over a jaw's teeth. Each step is a processor, usually with a control,
 * and the manager picks which processor type runs next by scoring every candidate on how many
 * teeth it applies to. RunWizard(Type, bool) is the hub. It creates the processor and control
 * through ProcessorFactory, shows them in the IWizardControls host and prepares them. Next accepts
 * the current step, pushes it onto the history list m_lastprocessors and calls RunWizard again.
 * Back rejects the current step, pops the newest history entry and either reattaches a control to
 * it or undoes it. AbortWizard accepts or rejects the open step, raises OnWizardFinished and
 * detaches the host. The restart, enforce and repeat fields carry choices from one call to the
 * next and are read by CalculateNextProcessorType.
 */
using DentalData;
using DentalConfig;
using System;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using System.Windows;
using DentalServices.ClientServiceAPI;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.ComponentModel;
using DentalBaseDotNet;
using System.Diagnostics;
using DentalHelper.Lib.ExoPermissions;
using static DentalHelper.Lib.ExoSceneModelController;
using static DentalHelper.Lib.ExoPermissions.IPermissionsController;
using System.Windows.Documents;
using DentalGUIHelper;
using static DentalHelper.Lib.ExoViewerProperties;
using EnumerableExtensions;
using System.Windows.Media.Animation;
using System.Windows.Data;
using DentalHelperLib;
using DentalConfig.Services.UI;

namespace DentalHelperLib {
    /// <summary>
    /// Holds the current processor and control, the history of finished steps and the candidate
    /// list; Dispose releases all of them.
    /// </summary>
    public class WizardManager : IDisposable, IWizardManager {
        /// <summary>
        /// Filled by the constructor from each candidate's _HighPriorityDefault, keyed by runtime
        /// type, so a later candidate of the same type overwrites an earlier entry.
        /// </summary>
        public Dictionary<Type, int> DentalProcessorPriorities = new Dictionary<Type, int>();
        private Jaw m_jaw = null;
        private Scene m_Scene = null;
        /// <summary>
        /// Candidate processors scored by CalculateNextProcessorType; Dispose sets it to null,
        /// after which that method always returns null.
        /// </summary>
        private List<IProcessor> m_processors = null;
        /// <summary>
        /// Wizard history in run order, newest last: Next, AbortWizard (when accepting) and
        /// SecretlyAddIntoWizardHistory append, and Back removes the last entry to return to it.
        /// </summary>
        private List<IProcessor> m_lastprocessors = new List<IProcessor>();
        private IProcessorControl m_currentcontrol = null;
        private IProcessor m_currentprocessor = null;
        private IWizardControls m_wizardcontrols = null;

        /// <summary>
        /// When set, this window is used for host-closing prompts instead of the application's main
        /// window.
        /// </summary>
        private Window _mainWindowOverride = null;

        /// <summary>
        /// Returns the live candidate list itself, so changes made by callers affect later scoring.
        /// </summary>
        public List<IProcessor> ProcessorsCandidates {
            get {
                return m_processors;
            }
        }

        /// <summary>
        /// Set by every constructor call, so it refers to the most recently built manager, not
        /// necessarily one still open.
        /// </summary>
        public static IWizardManager LastCreatedInstance { get; internal set; }

        public event WizardFinishedEventHandler OnWizardFinished;
        public event ProcessorLaunchEventHandler OnProcessorLaunch;
        public event ProcessorLaunchCheckPossibilityHandler OnProcessorLaunchCheckPossibility;
        public event ProcessorControlLaunchEventHandler OnProcessorControlLaunch;

        public Window Mainwindow {
            get {
                var wo = _mainWindowOverride;
                // Falls back to the running WPF application's main window; yields null when there
                // is no current Application.
                return wo != null ? wo : System.Windows.Application.Current?.MainWindow;
            }
            set {
                _mainWindowOverride = value;
            }
        }

        /// <summary>
        /// With a null argument all three restart sources are cleared; with a type, only those that
        /// match it. The type saved on the jaw is a string, so it is compared against the type's
        /// ToString (its full name). The repeat marker is cleared whatever the argument is.
        /// </summary>
        public void ClearRestartWizardProcessorType(Type processorTypeOrNull) {
            Jaw jaw = m_jaw;
            // The null check on jaw keeps this from throwing when no jaw is attached.
            if (((jaw != null ? jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved : null) != null) && ((processorTypeOrNull == null) || (processorTypeOrNull.ToString() == m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved))) {
                m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved = null;
            }
            if (m_RestartWithThisProcessor != null && ((processorTypeOrNull == null) || m_RestartWithThisProcessor == processorTypeOrNull)) {
                m_RestartWithThisProcessor = null;
            }
            if (m_EnforceThisAsNewProcessor != null && ((processorTypeOrNull == null) || (m_EnforceThisAsNewProcessor.Type == processorTypeOrNull))) {
                m_EnforceThisAsNewProcessor = null;
            }
            RepeatLastProcessorOfThisTypeOnNext = null;
        }

        /// <summary>
        /// Set by AbortWizard to the type that was open, so reopening the wizard can resume there.
        /// Next and Back clear it, and CalculateNextProcessorType clears it when asked to and no
        /// applicable candidate has that type.
        /// </summary>
        Type m_RestartWithThisProcessor = null;
        /// <summary>
        /// Type to run again on the next Next; CalculateNextProcessorType prefers it while a
        /// processor of that type still has applicable teeth.
        /// </summary>
        public Type RepeatLastProcessorOfThisTypeOnNext = null;

        public Type RestartWithThisProcessorType { get { return m_RestartWithThisProcessor; } }

        /// <summary>
        /// Runs the same calculation a reattaching restart would use, ignoring the scene's saved
        /// step, and answers true only when the result is the stored restart type. An enforced
        /// processor or pending DICOM loading comes first in that calculation and makes this false.
        /// </summary>
        public bool RestartWithThisProcessorTypeWillBePossible {
            get {
                Type restartWithProcessorType = RestartWithThisProcessorType;
                if (restartWithProcessorType == null)
                    return false;
                var calcNextType = CalculateNextProcessorType(ignoreRestartWithThisProcessor: false, ignoreLastSceneProcessor: true, reattachLast: true, removeRestartWithThisProcessorIfNotFound: false);
                return restartWithProcessorType == calcNextType;
            }
        }
        /// <summary>
        /// Clears all three restart sources but, unlike ClearRestartWizardProcessorType, leaves the
        /// type saved with the scene on the jaw.
        /// </summary>
        public void ResetRestartWithThisProcessor() {
            m_RestartWithThisProcessor = null;
            m_EnforceThisAsNewProcessor = null;
            RepeatLastProcessorOfThisTypeOnNext = null;
        }


        /// <summary>
        /// When set, CalculateNextProcessorType returns its type before any other rule, and
        /// RunWizard builds the processor from its teeth and part info; RunWizard clears it as it
        /// uses it, so it applies to one step.
        /// </summary>
        ProcessorArgs m_EnforceThisAsNewProcessor = null;
        /// <summary>
        /// Only stores the arguments and always returns true; they take effect at the next
        /// RunWizard or Next.
        /// </summary>
        public bool EnforceThisAsNewProcessor(ProcessorArgs args) {
            m_EnforceThisAsNewProcessor = args;
            return true;
        }

        ProcessorFactory _ProcessorFactory = null;
        public ProcessorFactory ProcessorFactory { get { return _ProcessorFactory; } }

        public IProcessor CurrentProcessor => m_currentprocessor;
        /// <summary>
        /// The open step if there is one, else the newest history entry, else null.
        /// </summary>
        public IProcessor CurrentOrLastProcessor => m_currentprocessor != null ? m_currentprocessor : (m_lastprocessors != null && m_lastprocessors.Count > 0 ? m_lastprocessors[m_lastprocessors.Count - 1] : null);
        /// <summary>
        /// Returns a copy, so callers cannot change the history; after Dispose it is an empty list.
        /// </summary>
        public List<IProcessor> LastProcessors => m_lastprocessors != null ? m_lastprocessors.ToList() : new List<IProcessor>();
        public IProcessorControl CurrentProcessorControl => m_currentcontrol;
        /// <summary>
        /// The control is disposed first. If there is a jaw, the jaw thread lock is taken and
        /// dispatcher processing is disabled so no queued UI work runs while processors are torn
        /// down. Then the candidates, the history (newest first) and the current processor are
        /// disposed. The finally block runs even when a Dispose throws: it releases the lock,
        /// detaches jaw events, deregisters from the host and forces a garbage-collector cleanup.
        /// </summary>
        public void Dispose() {
            System.Windows.Threading.DispatcherProcessingDisabled lockUI = default(System.Windows.Threading.DispatcherProcessingDisabled);
            bool wasLocked = false;
            try {
                if (m_currentcontrol != null) {
                    m_currentcontrol.Dispose();
                    m_currentcontrol = null;
                }
                if (m_jaw != null) {
                    // Records whether this call acquired the lock, so the finally block only
                    // releases a lock it took.
                    wasLocked = m_jaw.ThreadLockJawEnable();
                    lockUI = m_jaw.Dispatcher.DisableProcessing();
                }

                if (m_processors != null) {
                    foreach (var proc in m_processors) {
                        proc.Dispose();
                    }
                }
                m_processors = null;

                if (m_lastprocessors != null) {
                    // Walks the history from newest to oldest and skips null entries.
                    for (int i = m_lastprocessors.Count - 1; i >= 0; i--) {
                        var proc = m_lastprocessors[i];
                        if (proc != null)
                            proc.Dispose();
                    }
                }
                m_lastprocessors = null;

                if (m_currentprocessor != null) {
                    m_currentprocessor.Dispose();
                    m_currentprocessor = null;
                }

            } catch (Exception exc) {
                ErrorReporting.HandleException(exc);
            } finally {
                if (m_jaw != null && wasLocked)
                    m_jaw.ThreadLockJawDisable();

                // Goes through the Jaw setter, which unsubscribes the tooth-change handlers from
                // the old jaw.
                Jaw = null;
                m_currentcontrol = null;
                m_lastprocessors = null;
                // Passes false with the same handler instance used at registration, which removes
                // that registration.
                if (m_wizardcontrols != null)
                    m_wizardcontrols.RegisterOnClosedEvent(constrolHostClosed, false);
                m_wizardcontrols = null;
                m_Scene = null;

                // Ends the dispatcher suspension taken above, so queued UI work can run again.
                lockUI.Dispose();
                IProcessor.FullGarbageCollectorCleanupInvoke();
            }
        }

        public IWizardControls WizardControls {
            get { return m_wizardcontrols; }
        }

        /// <summary>
        /// Has no body; it is the delegate passed to RegisterOnClosedEvent with true on
        /// registration and false on unregistration, so both calls must use this same method.
        /// </summary>
        public void constrolHostClosed(object sender, EventArgs args) {
            //ignored
        }

        /// <summary>
        /// Defaults to the Windows implementation; it can be replaced, and
        /// ShowSecretlyAddedProcessorUndoNotification uses whichever is set.
        /// </summary>
        public IUIMessagingService UIMessagingService { get; set; }
        = new UIWindowsMessagingService();

        /// <summary>
        /// Taken from ConfigBase at construction; only the notification text here uses this
        /// property, while other lookups go to ConfigBase.Translation directly.
        /// </summary>
        public ITranslationProvider Translation { get; set; }
          = ConfigBase.Translation;

        /// <summary>
        /// Order matters: the Jaw setter hooks tooth events, the candidate loop records priorities
        /// and marks each processor as created by the manager, and then the host is registered with
        /// both buttons disabled. A null processors list throws in the foreach.
        /// </summary>
        public WizardManager(Jaw jaw, Scene mainScene, List<IProcessor> processors, IWizardControls controls, ProcessorFactory ProcessorFactory) {
            this.Jaw = jaw;
            this.Scene = mainScene;
            _ProcessorFactory = ProcessorFactory;

            m_processors = processors;
            foreach (var proc in processors) {
                this.DentalProcessorPriorities[proc.GetType()] = proc._HighPriorityDefault;
                proc._WizardManagerCreatedThisProcessor = true;
            }

            RegisterControlHost(controls);

            // Copies the autorun step budget only when the setting has a value; otherwise the
            // budget stays null and no step limit is applied.
            if (DentalData.Config.ApplicationSettings.AutoRunWizardSteps.HasValue)
                AutoRunWizardStepsToDo = DentalData.Config.ApplicationSettings.AutoRunWizardSteps;

            LastCreatedInstance = this;
        }

        /// <summary>
        /// Both a host and an open processor are needed; SecretlyAddIntoWizardHistory refuses to
        /// act while this is true.
        /// </summary>
        public bool IsWizardOpen { get { return m_wizardcontrols != null && m_currentprocessor != null; } }
        /// <summary>
        /// Hooks both button clicks to Next and Back and starts with both disabled until
        /// SetBusyControl, RemoveBusyControl or status_Changed set them.
        /// </summary>
        public void RegisterControlHost(IWizardControls controls) {
            m_wizardcontrols = controls;
            m_wizardcontrols.RegisterOnClosedEvent(constrolHostClosed, true);
            WizardControls.BackButton.Click += backButton_Click;
            WizardControls.NextButton.Click += nextButton_Click;
            WizardControls.BackButton.IsEnabled = false;
            WizardControls.NextButton.IsEnabled = false;
            WizardControls.SetDescription("WizardStarting");
        }
        /// <summary>
        /// Clears only the closed-event registration and the host reference; afterwards
        /// WizardControls is null, so NextEnabled and BackEnabled ignore writes and IsWizardOpen is
        /// false.
        /// </summary>
        public void UnregisterControlHost() {
            if (m_wizardcontrols != null) {
                m_wizardcontrols.RegisterOnClosedEvent(constrolHostClosed, false);
            }
            m_wizardcontrols = null;
        }

        /// <summary>
        /// Appends a processor that ran outside the wizard to the history so a later Back can undo
        /// it. This works only while the wizard is closed and the history already has an entry.
        /// </summary>
        public void SecretlyAddIntoWizardHistory(IProcessor proc) {
            if (m_lastprocessors == null || m_lastprocessors.Count == 0 || IsWizardOpen)
                return;

            //allow back from newly opened wizard step
            if (CurrentOrLastProcessor != null && Config.ApplicationSettings.WizardManagerSecretlyAddedProcessorsRepeatLastOpenedWizardStep) {
                CurrentOrLastProcessor.MaySkipOnWizardBackDueToSecretlyAddedWizardStep = true;
                RepeatLastProcessorOfThisTypeOnNext = m_RestartWithThisProcessor;
            }

            m_lastprocessors.Add(proc);
            // The resume type is dropped, because the history now ends with the added processor
            // rather than the interrupted step.
            m_RestartWithThisProcessor = null;
            // These flags keep the processor alive when the host closes; Back uses
            // WasSecretlyAddedToWizardHistory to warn, to decide on showing a control and to
            // notify after undo.
            proc.KeepAliveOnControlHostDialogClose = true;
            proc.WasSecretlyAddedToWizardHistory = true;
        }

        /// <summary>
        /// Reads m_currentprocessor without a null check; Back calls this only after making a
        /// history entry current. The key uses the text after the last dot of the full type name,
        /// for example "A.B.FooProcessor" gives
        /// "ChangesMadeInExpertModeHaveBeenUndone.FooProcessor.Description". If that key is
        /// missing, a generic text is formatted with the translated "&lt;full name&gt;.Title".
        /// </summary>
        void ShowSecretlyAddedProcessorUndoNotification() {

            var procId = m_currentprocessor.GetType().ToString();
            var key = procId.Substring(procId.LastIndexOf('.') + 1);
            var translationKey = $"ChangesMadeInExpertModeHaveBeenUndone.{key}.Description";
            string text = "";
            if (!Translation.TryTranslate(translationKey, ref text)) {
                var procName = Translation[$"{procId}.Title"];
                text = Translation.StringFormat("ChangesMadeInExpertModeHaveBeenUndone.Description", procName);
            }
            UIMessagingService.ExoNotificationShow(
                Translation["ChangesMadeInExpertModeHaveBeenUndone.Title"],
                text, global::DentalConfig.Services.UI.PromptImage.ShowClock, true);

        }

        /// <summary>
        /// Detaches from the old jaw before attaching to the new one, so replacing or clearing the
        /// jaw leaves no stale handlers. Both tooth events go to one handler that batches label
        /// refreshes.
        /// </summary>
        public Jaw Jaw {
            get { return m_jaw; }
            set {
                if (m_jaw != null) {
                    m_jaw.OnToothPartChanged -= m_jaw_OnToothOrToothPartChanged;
                    m_jaw.OnToothChanged -= m_jaw_OnToothOrToothPartChanged;
                }
                m_jaw = value;
                if (m_jaw != null) {
                    m_jaw.OnToothPartChanged += m_jaw_OnToothOrToothPartChanged;
                    m_jaw.OnToothChanged += m_jaw_OnToothOrToothPartChanged;
                }
            }
        }

        public Scene Scene {
            get { return m_Scene; }
            set { m_Scene = value; }
        }


        /// <summary>
        /// Uses NextProcessorType, which applies the autorun filter, and never reattaches; a
        /// UserBreakException is logged and rethrown so the caller sees the cancellation.
        /// </summary>
        public async Task RunWizard() {
            try {
                await RunWizard(NextProcessorType, false);
            } catch (UserBreakException) {
                Trace.WriteLine("RunWizard aborted");
                throw;
            }
        }

        /// <summary>
        /// With reattachLast false the resume type is dropped before the calculation. The
        /// calculation may also drop it when no applicable candidate has that type. If the resume
        /// type survives and reattachLast is true, that type runs; otherwise the calculated one
        /// does.
        /// </summary>
        public async Task RunWizard(bool reattachLast) {
            if (!reattachLast) {
                m_RestartWithThisProcessor = null;
            }
            var next = CalculateNextProcessorType(ignoreRestartWithThisProcessor: false, ignoreLastSceneProcessor: false, removeRestartWithThisProcessorIfNotFound: true);
            try {
                // Example: the resume type is X, X still applies and reattachLast is true, so X is
                // passed even if another candidate scored higher.
                await RunWizard(reattachLast ? (m_RestartWithThisProcessor == null ? next : m_RestartWithThisProcessor) : next, reattachLast);
            } catch (UserBreakException) {
                Trace.WriteLine("RunWizard aborted");
                throw;
            }
        }

        /// <summary>
        /// Starts the step of type next, or ends the wizard when next is null or may not launch. It
        /// can recurse into Back, into the parameterless RunWizard and, through the processor-only
        /// and auto-next paths, into Next.
        /// </summary>
        async Task RunWizard(Type next, bool reattachLast) {
            // Reset on each run; only Next sets it again, for a control that asks to close the
            // software.
            CloseSoftwareWhenWizardClosed = false;

            // Quick reattach: if the newest history entry is of the requested type and
            // auto-accepts on close, the wizard steps back into it. The current references are
            // cleared first so Back has nothing to reject or dispose.
            if (reattachLast && m_lastprocessors.Count > 0 && m_lastprocessors.Last().GetAutoAcceptOnWizardClose() == true && m_lastprocessors.Last().GetType() == next) {
                m_currentcontrol = null;
                m_currentprocessor = null;
                await Back(true);
                return;
            }

            if (WizardControls != null) {
                // Other control hosts are closed first; if that is refused, a UserBreakException
                // ends the run before any state changes.
                var accepted = await WizardControls.CloseControlHostsIfRequired(
                    MainWindow: Mainwindow,
                    modal: false,
                    isWizardJustOpening: true,
                    nextProcessor: next);
                if (!accepted) {
                    throw new UserBreakException();
                }
            }

            // Built before the current processor is replaced, so LastProcessor is the step being
            // left; Processors is the live history list, not a copy.
            var finishedEventArgs = new WizardFinishedEventArgs();
            finishedEventArgs.LastProcessor = m_currentprocessor;
            finishedEventArgs.Processors = m_lastprocessors;
            finishedEventArgs.NextProcessorType = next;

            ErrorReporting.AddSessionEvent($"Wizard_Run({(m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None")}->{(next != null ? next.ToString() : "None")})");
            // These two flushes also run at the start of Next and Back, before the step changes.
            RenderEffectProvider.FinishPendingTruSmileUpdates();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();

            // A handler can veto the launch. If a control is still open, the wizard stays on it; a
            // control that keeps its busy view forever gets a cleared host and a
            // could-not-continue message. Otherwise the wizard tries to go back to the newest
            // history entry if that one may launch, and failing that ends with next set to null.
            if (OnProcessorLaunchCheckPossibility != null) {
                var cancel = false;
                // Reads m_jaw.Teeth, so a jaw must be attached whenever a check handler is
                // subscribed.
                OnProcessorLaunchCheckPossibility(this, new ProcessorArgs(next, m_jaw.Teeth, null), ref cancel);
                if (cancel) {
                    if (m_currentcontrol != null) {
                        if (m_currentcontrol.KeepBusyControlActiveForeever) {
                            WizardControls?.ControlHost?.Children?.Clear();
                            WizardControls?.SetDescription("DentalProcessors.IProcessor.ProcessorCouldNotContinue");
                        }
                        return;
                    }
                    if (m_lastprocessors != null && m_lastprocessors.Count > 0) {
                        cancel = false;
                        OnProcessorLaunchCheckPossibility(this, new ProcessorArgs(m_lastprocessors.Last().GetType(), m_lastprocessors.Last().Teeth, null), ref cancel);
                        if (!cancel) {
                            m_currentcontrol = null;
                            m_currentprocessor = null;
                            await Back();
                            return;
                        }
                    }
                    next = null;
                }
            }

            // No next step: the wizard ends as finished automatically, and the benchmark result is
            // shown if timing was started.
            if (next == null) {
                RepeatLastProcessorOfThisTypeOnNext = null;
                if (OnWizardFinished != null) {
                    finishedEventArgs.WizardEndedAutomatically = true;
                    OnWizardFinished(this, finishedEventArgs);
                }
                AutoRunBenchmarkShowResult();
                return;
            }

            // True when the step matches the type stored when the scene was saved. The stored
            // value is cleared here, so it raises a candidate's score only on the first run after
            // loading.
            bool isLastSceneProcessor = Jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved == next.ToString();
            Jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved = null;

            // A reattach was asked for but the quick path above did not apply. The parameterless
            // RunWizard recalculates with reattachLast false, and the saved-scene type was just
            // cleared, so it no longer wins.
            if (reattachLast) {
                await RunWizard();
                return;
            }

            bool wasRepeatedInWizard = false;
            // When the repeat marker matches, the type is restored as the resume type and the new
            // processor is flagged as repeated; AbortWizard reads that flag on reject to set the
            // marker again.
            if (RepeatLastProcessorOfThisTypeOnNext != null && RepeatLastProcessorOfThisTypeOnNext == next) {
                m_RestartWithThisProcessor = RepeatLastProcessorOfThisTypeOnNext;
                wasRepeatedInWizard = true;
            }
            RepeatLastProcessorOfThisTypeOnNext = null;

            // The previous control is disposed here; its reference is overwritten in the branches
            // below.
            if (m_currentcontrol != null) {
                m_currentcontrol.Dispose();
            }

            bool wasEnforced = false;
            bool wasForcedIntoWizard = false;
            // The enforced path uses the enforced teeth and part info and never asks for the
            // non-interactive control. The enforcement is cleared first, so it applies to this one
            // step.
            if (m_EnforceThisAsNewProcessor != null) {
                var enforced = m_EnforceThisAsNewProcessor;
                wasForcedIntoWizard = enforced.WasForcedIntoWizard;
                m_EnforceThisAsNewProcessor = null;
                m_currentcontrol = ProcessorFactory.CreateControlAndProcessor(out m_currentprocessor, next, enforced.Teeth, enforced.PartInfo, false);
                if (m_currentprocessor != null) {
                    m_currentprocessor.WasRepeatedInWizard = wasRepeatedInWizard;
                }
                wasEnforced = true;
            } else {
                // The normal path uses all jaw teeth. The last argument asks for the
                // non-interactive control only in chairside mode with that setting on, and never
                // for the scene's saved step.
                m_currentcontrol = ProcessorFactory.CreateControlAndProcessor(out m_currentprocessor, next, m_jaw.Teeth, null,
                    DentalData.Config.ApplicationSettings.ChairsideMode && DentalData.Config.ApplicationSettings.ChairsideUseNonInteractiveControlIfNoInteractivityRequired && !isLastSceneProcessor);
                if (m_currentprocessor != null) {
                    m_currentprocessor.WasRepeatedInWizard = wasRepeatedInWizard;
                }
            }

            if (m_currentprocessor != null && Scene != null) {
                m_currentprocessor.SetScene(Scene);
            }
            if (m_currentprocessor != null) {
                // These flags record that the wizard built the processor and whether it is the
                // saved-scene step; Back's chairside test reads the second one.
                m_currentprocessor._WizardManagerCreatedThisProcessor = true;
                m_currentprocessor._IsLastSceneOpenedWizardProcessor = isLastSceneProcessor;
            }

            if (m_currentcontrol != null) {
                m_currentcontrol.IsInsideWizard = true;
                m_currentcontrol.WasForcedIntoWizard = wasForcedIntoWizard;
                m_currentcontrol.IProcessorControlHostExternal = m_wizardcontrols;
                // The control is told it cannot go back when the history is empty, or when the
                // newest entry has no applicable teeth and does not allow back without them, the
                // same rule as CantGoBackDueToNoPreviousApplicable.
                m_currentcontrol.WizardCantGoBack = (m_lastprocessors.Count == 0) || ((m_lastprocessors.Last().ApplicableTeeth.Count == 0) && (!m_lastprocessors.Last().WizardBackAllowedEvenWithoutApplicableTeeth));
                // The previous step is passed wrapped in WeakReferenceT, or null when the history
                // is empty.
                m_currentcontrol.WizardPreviouslyExecutedProcessorReference = m_lastprocessors.Count > 0 ? new WeakReferenceT<IProcessor>(m_lastprocessors.Last()) : null;
            }

            if (OnProcessorControlLaunch != null) {
                OnProcessorControlLaunch(this, new ProcessorControlLaunchEventArgs(m_currentcontrol, false));
            }

            // The host is emptied before the busy view of the new step is set up.
            WizardControls?.ControlHost?.Children?.Clear();
            InitializeOnlineHelpButton();
            InitializeHeaderToolTip();

            if (m_currentcontrol != null) {
                // new DateTime(0) marks "not started", so the benchmark clock starts at the first
                // control shown and AutoRunBenchmarkShowResult resets it.
                if (DentalData.Config.ApplicationSettings.AutoRunBenchmark && m_AutoRunBenchmarkStart == new DateTime(0)) {
                    m_AutoRunBenchmarkStart = DateTime.Now;
                }
                // Shows the step's description as the busy view and disables both buttons; the
                // host or processor can be gone afterwards, so the next line checks again.
                SetBusyControl(true);
                if (WizardControls == null || m_currentprocessor == null)
                    return;

                // Status changes then drive the buttons, and a terminated status drives Next or
                // Back through status_Changed.
                m_currentcontrol.OnStatusChanged += status_Changed;
                m_currentprocessor.IsActiveProcessor = true;
                // Read before prepare runs; it decides below whether the busy view may be swapped
                // for the control.
                bool keepBusyControlActive = m_currentcontrol.ProcessorAsyncSettings.KeepBusyControlActive;

                using (new DentalBaseDotNet.HourGlassHolder()) {
                    try {
                        try {
                            // Passes on the previous step's DisableSaveScenePrompt, saved by Next,
                            // Back and AbortWizard.
                            m_currentcontrol.DisableSaveScenePromptWasEnabledInPreviousWizardStep = _DisableSaveScenePromptLast;
                            if (m_currentcontrol.ImplementsPrepareAsync) {
                                // During async prepare, Back follows EnableCancel so the user can
                                // leave a step that is still preparing.
                                BackEnabled = m_currentcontrol.ProcessorAsyncSettings.EnableCancel;
                                // If the processor does not show the busy view while running, a
                                // handler shows the control as soon as async work starts.
                                if (!m_currentprocessor.AsyncSettings.ShowBusyControlWhileRunning)
                                    m_currentcontrol.AsyncAwaitHelper.OnIsRunningChanged += AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI;

                                using (var keepBusyLock = new IProcessorControl.IProcessorControlKeepBusyControlActiveLock(m_currentcontrol)) {
                                    // The control is captured before the await, because
                                    // m_currentcontrol can change while prepare runs.
                                    var currentControlOnCall = m_currentcontrol;
                                    try {
                                        await m_currentcontrol.PrepareControlActionAsync();
                                    } catch (UserBreakException ubex) {
                                        // Normally rethrows, and the catch below swallows it,
                                        // leaving the busy view and a disabled accept in place.
                                        HandleUserBreakDuringPrepareOrAccept(currentControlOnCall, ubex, keepBusyLock, true);
                                    }
                                }
                            } else {
                                m_currentcontrol.PrepareControlAction();
                            }

                            // The await may let the wizard close or switch steps, so each
                            // reference is checked again before use.
                            if (WizardControls == null || m_currentcontrol == null || m_currentprocessor == null)
                                return;

                            m_currentcontrol.PrepareControlActionRanToCompletion = true;
                            // The busy text changes to the finalizing text; a non-interactive
                            // processor gets it only when it advances by itself after prepare.
                            if (m_currentcontrol.BusyControl != null && !string.IsNullOrWhiteSpace(m_currentprocessor.FinalizingText)) {
                                if (!(m_currentprocessor is IProcessorNonInteractive) || m_currentcontrol.AutoNextAfterPrepare)
                                    m_currentcontrol.BusyDescription = m_currentprocessor.FinalizingText;
                            }

                            // If the control is not yet in the host, the busy view is replaced by
                            // the control. This is skipped only when the busy view must stay and
                            // is actually shown. Example: keepBusyControlActive is false, so the
                            // control is shown and the buttons follow its accept and reject state.
                            bool controlNotShown = WizardControls != null && WizardControls.ControlHost != null && WizardControls.ControlHost.Children != null && m_currentcontrol != null && !WizardControls.ControlHost.Children.Contains((UIElement)m_currentcontrol);
                            bool busyControlShown = m_currentcontrol.BusyControl == null || WizardControls.ControlHost.Children.Contains(m_currentcontrol.BusyControl as UIElement);
                            if (controlNotShown) {
                                if (!keepBusyControlActive || !busyControlShown) {
                                    RemoveBusyControl(true);
                                    // An enforced step whose control allows rejection gets Back
                                    // enabled on the button directly, which skips BackEnabled's
                                    // empty-history rule, so the user can leave a step that was
                                    // forced on them.
                                    if (wasEnforced && !BackEnabled && m_currentcontrol.RejectEnabled && WizardControls != null) {
                                        WizardControls.BackButton.IsEnabled = true;
                                    }
                                }
                            }
                        } catch (UserBreakException) {
                            //ignored
                        } catch (StopProcessorControlWithoutErrorException) {
                            // The abort is posted at Input priority, so it runs after this call
                            // has unwound and does not re-enter it.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new ThreadStart(AbortWizardAfterPrepareStopped));
                        } catch (Exception exc) {
                            // Any other exception is reported and the wizard stays on the step.
                            ErrorReporting.HandleException(exc, false);
                        }
                    } finally {
                        // Always removes the activation handler, which otherwise stays subscribed
                        // when async work never starts.
                        if (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null) {
                            m_currentcontrol.AsyncAwaitHelper.OnIsRunningChanged -= AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI;
                        }
                    }
                }
            } else {
                // Without a control the factory must have produced at least a processor; otherwise
                // the run stops with an exception.
                if (m_currentprocessor == null)
                    throw new Exception("Wizard hasn't terminated, but I don't know what to do next.");

                // Processor-only step: prepare and finalize run directly between two
                // OnProcessorLaunch events (true before, false after), then Next records it in the
                // history and moves on.
                SetBusyControl(true);
                if (WizardControls == null || m_currentprocessor == null)
                    return;

                try {
                    m_currentprocessor.IsActiveProcessor = true;
                    if (OnProcessorLaunch != null) {
                        OnProcessorLaunch(this, new ProcessorLaunchEventArgs(m_currentprocessor, true));
                    }
                    using (new DentalBaseDotNet.HourGlassHolder()) {
                        try {
                            m_currentprocessor.PrepareAction();
                            m_currentprocessor.FinalizeAction();
                            if (m_currentprocessor.SetJawNeedSaveSceneFlagAfterAccept && m_currentprocessor.GetJaw() != null) {
                                m_currentprocessor.GetJaw().NeedSaveScene = true;
                            }
                        } catch (ToothProcessorException) {
                            // A ToothProcessorException is passed to the outer catch, which ends
                            // the wizard; other failures are reported and the wizard still
                            // advances.
                            throw;
                        } catch (Exception exc) {
                            ErrorReporting.HandleException(exc, false);
                        }
                    }
                    if (OnProcessorLaunch != null) {
                        OnProcessorLaunch(this, new ProcessorLaunchEventArgs(m_currentprocessor, false));
                    }
                    m_currentprocessor.IsActiveProcessor = false;
                    await Next();
                } catch (ToothProcessorException exc) {
                    // With the unit-test error file setting, the error is written and the process
                    // exits with code -1000 instead of showing a dialog.
                    if (DentalData.Config.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests != null) {
                        ErrorReporting.HandleException(exc, false);
                        Environment.Exit(-1000);
                        return;
                    }
                    ExoMessageBox.Show(ErrorI18n.TranslateError(exc), ConfigBase.Translation["Error"]);
                    if (OnWizardFinished != null) {
                        finishedEventArgs.WizardEndedAutomatically = false;
                        finishedEventArgs.ErrorException = exc;
                        OnWizardFinished(this, finishedEventArgs);
                    }
                } finally {
                    // Next may have disposed the control; a reference to a disposed control is
                    // dropped.
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                        m_currentcontrol = null;
                }
            }

            // A control that asks to advance right after prepare is accepted at once if Next is
            // enabled.
            if (m_currentcontrol != null && m_currentcontrol.AutoNextAfterPrepare && NextEnabled) {
                try {
                    await Next();
                    return;
                } finally {
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed)
                        m_currentcontrol = null;
                }
            }

            // In autorun, the next step is scheduled if Next is already enabled. Otherwise the
            // manager subscribes once to the control's status and waits, and _waitForEvent
            // prevents a second subscription. Without a control the wizard is reported finished.
            if (DentalData.Config.ApplicationSettings.AutoRun && !_waitForEvent) {
                if (NextEnabled) {
                    AutoRunNextStep();
                } else if (m_currentcontrol != null) {
                    m_currentcontrol.OnStatusChanged += AutoRun_OnStatusChanged;
                    _waitForEvent = true;
                } else {
                    if (OnWizardFinished != null) {
                        finishedEventArgs.WizardEndedAutomatically = true;
                        OnWizardFinished(this, finishedEventArgs);
                    }
                    AutoRunBenchmarkShowResult();
                }
            }
        }

        /// <summary>
        /// If the control has no async helper, has already been rejected or there is no host, the
        /// exception is rethrown unchanged. Otherwise the busy view is kept permanently and accept
        /// is disabled. The prepare case shows the finalizing text; the accept case clears
        /// Terminated. AbortWizard passes forceRethrow false so its accept failure falls through to
        /// its own success check.
        /// </summary>
        private void HandleUserBreakDuringPrepareOrAccept(IProcessorControl controlBeforeMethodThatThrowed, UserBreakException exc, IProcessorControl.IProcessorControlKeepBusyControlActiveLock keepBusyLock, bool isPrepareElseAccept, bool forceRethrow = true) {
            if (controlBeforeMethodThatThrowed == null || controlBeforeMethodThatThrowed.AsyncAwaitHelper == null || controlBeforeMethodThatThrowed.AsyncAwaitHelper.Rejected
                || WizardControls == null || controlBeforeMethodThatThrowed == null)
                throw exc;

            keepBusyLock.KeepBusyForeever();
            controlBeforeMethodThatThrowed.AcceptEnabled = false;
            // Trace.Assert with false always fails, so in that configuration every handled break
            // raises the assertion message.
            if (Viewer.CustomerID == 0) Trace.Assert(false, "consider catching UserBreakException in processor code if canceled with cancel button, to make sure it is handled correctly in prepare/accept");
            if (isPrepareElseAccept) {
                if (controlBeforeMethodThatThrowed.BusyControl != null) {
                    if (!string.IsNullOrWhiteSpace(controlBeforeMethodThatThrowed?.Processor?.FinalizingText))
                        controlBeforeMethodThatThrowed.BusyDescription = controlBeforeMethodThatThrowed?.Processor?.FinalizingText;
                }
            } else {
                controlBeforeMethodThatThrowed.Terminated = false;
            }
            if (forceRethrow) throw exc;
        }

        /// <summary>
        /// Set by Back when the previous step cannot be returned to. AbortWizard then raises
        /// OnWizardFinished even without an open step, and Next clears it.
        /// </summary>
        private bool m_wizardCantGoBack = false;

        /// <summary>
        /// True after Dispose (null history), with an empty history, or when the newest entry has
        /// no applicable teeth and does not allow back without them.
        /// </summary>
        private bool CantGoBackDueToNoPreviousApplicable {
            get {
                if (m_lastprocessors == null)
                    return true;
                return (m_lastprocessors.Count == 0 || (m_lastprocessors.Last().ApplicableTeeth.Count == 0 && !m_lastprocessors.Last().WizardBackAllowedEvenWithoutApplicableTeeth));
            }
        }

        /// <summary>
        /// Puts the control itself into the host in place of the busy view. The title is assigned
        /// as is here, while SetBusyControl and Back pass it through translation. Buttons are reset
        /// from the control's accept and reject state only when asked.
        /// </summary>
        public void RemoveBusyControl(bool resetNextBackEnabled) {
            if (m_currentcontrol == null || WizardControls == null)
                return;
            WizardControls.ControlHost.Children.Clear();
            WizardControls.ControlHost.Children.Add(m_currentcontrol);

            WizardControls.ControlTitle = m_currentcontrol.Title;
            if (resetNextBackEnabled) {
                BackEnabled = m_currentcontrol.RejectEnabled;
                NextEnabled = m_currentcontrol.AcceptEnabled;
            }
        }

        /// <summary>
        /// Removes itself on its first call. The control replaces the busy view when async work
        /// starts, unless the control must keep its busy view.
        /// </summary>
        private void AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI(object sender, AsyncAwaitHelper.AsyncToggledEventArgs e) {
            if (m_currentcontrol == null || m_currentcontrol.AsyncAwaitHelper == null || WizardControls == null) return;
            m_currentcontrol.AsyncAwaitHelper.OnIsRunningChanged -= AsyncAwaitHelper_OnIsRunningChanged_ActivateGUI;
            if (e.IsRunning && !m_currentcontrol.KeepBusyControlActive) {
                RemoveBusyControl(false);
            }
        }

        /// <summary>
        /// The description key is "&lt;full type name&gt;.DescriptionText". With a control, the
        /// element returned by SetDescription becomes its busy view; without one, the title comes
        /// from "&lt;full type name&gt;.Title". Both buttons are then disabled. forceRedraw draws
        /// the scene and pumps WPF at ContextIdle so the busy view is visible before long work
        /// starts.
        /// </summary>
        public void SetBusyControl(bool forceRedraw) {
            if (m_currentprocessor == null || WizardControls == null)
                return;
            if (m_currentcontrol != null) {
                m_currentcontrol.BusyControl = WizardControls.SetDescription(m_currentprocessor.GetType().ToString() + ".DescriptionText");
                WizardControls.ControlTitle = ConfigBase.Translation[m_currentcontrol.Title];
            } else {
                WizardControls.SetDescription(m_currentprocessor.GetType().ToString() + ".DescriptionText");
                WizardControls.ControlTitle = ConfigBase.Translation[m_currentprocessor.GetType().ToString() + ".Title"];
            }
            NextEnabled = false;
            BackEnabled = false;
            if (forceRedraw) {
                if (Scene != null) {
                    Scene.EnforceDrawNow();
                }
                WizardControls.ControlHost.InvalidateMeasure();
                DentalConfig.VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority: System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Accepts the open step and moves on. The order is: flush, count down the autorun budget,
        /// drop the resume type, close other hosts, wait for running async work, accept, push the
        /// step onto the history, then pick the next step from the control's flags or the scoring.
        /// </summary>
        private async Task Next(bool IsAutoRunNext = false) {
            RenderEffectProvider.FinishPendingTruSmileUpdates();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
            m_wizardCantGoBack = false;
            // NextProcessorType here is the type being left, not the type that follows.
            WizardFinishedEventArgs finishedEventArgs = new WizardFinishedEventArgs() { LastProcessor = m_currentprocessor, Processors = m_lastprocessors, NextProcessorType = (m_currentprocessor != null ? m_currentprocessor.GetType() : null) };
            if (IsAutoRunNext)
                ErrorReporting.AddSessionEvent("WizardManager.AutoRunNext executed...");
            // Example: a budget of 3 becomes 2; once it reaches 0, CalculateNextProcessorType
            // returns null and the wizard ends.
            if (DentalData.Config.ApplicationSettings.AutoRun && AutoRunWizardStepsToDo.HasValue)
                AutoRunWizardStepsToDo = AutoRunWizardStepsToDo.Value - 1;

            m_RestartWithThisProcessor = null;

            try {
                using (new DentalBaseDotNet.HourGlassHolder()) {
                    if (WizardControls != null) {
                        var accepted = await WizardControls.CloseControlHostsIfRequired(
                            MainWindow: Mainwindow,
                            modal: false,
                            isWizardJustOpening: true,
                            nextProcessor: null);
                        if (!accepted) {
                            throw new UserBreakException();
                        }
                    }

                    // A control that keeps its busy view forever was already accepted, so accept
                    // is skipped; the processor is still pushed onto the history below.
                    if (m_currentcontrol != null && !m_currentcontrol.KeepBusyControlActiveForeever) {
                        m_currentcontrol.IsAutoRunRunningRightNow = IsAutoRunNext;
                        if (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null) {
                            // Waits for the control's running async work, passing 300 as the
                            // limit, before accept is called.
                            await m_currentcontrol.AsyncAwaitHelper.DelayUntilCompletion(300);
                        }
                        try {
                            if (m_currentcontrol.ImplementsAcceptAsync) {
                                if (!string.IsNullOrWhiteSpace(m_currentprocessor.FinalizingText))
                                    m_currentcontrol.BusyDescription = m_currentprocessor.FinalizingText;

                                using (var keepBusyLock = new IProcessorControl.IProcessorControlKeepBusyControlActiveLock(m_currentcontrol)) {
                                    // Captured before the await, because m_currentcontrol can
                                    // change while accept runs.
                                    var currentControlOnCall = m_currentcontrol;
                                    try {
                                        // A false result from accept cancels the advance: the
                                        // control stays open and nothing is added to the history.
                                        if (!await m_currentcontrol.AcceptAsync()) {
                                            m_currentcontrol.Terminated = false;
                                            return; //for fatal cancellation use here explicit return instead of UserBreakException ..
                                        }
                                    } catch (UserBreakException ubex) {
                                        HandleUserBreakDuringPrepareOrAccept(currentControlOnCall, ubex, keepBusyLock, false);
                                    }
                                    // After a successful accept the busy view stays up, so the
                                    // accepted control is not shown again while the next step
                                    // starts.
                                    keepBusyLock.KeepBusyForeever();
                                }

                            } else {
                                if (!m_currentcontrol.Accept()) {
                                    m_currentcontrol.Terminated = false;
                                    return; //for fatal cancellation use here explicit return instead of UserBreakException ..
                                }

                            }
                        } catch (StopDentalToolWindowException) {
                            m_currentcontrol.Terminated = false;
                            return;
                        }
                        // Saved so RunWizard can hand it to the next step's control.
                        _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;
                    }
                }

                if (m_currentprocessor != null) {
                    if (m_currentprocessor.SetJawNeedSaveSceneFlagAfterAccept && m_currentprocessor.GetJaw() != null) {
                        m_currentprocessor.GetJaw().NeedSaveScene = true;
                    }
                    m_currentprocessor.IsActiveProcessor = false;

                    // Added even for processor-only steps, so Back can undo them later.
                    m_lastprocessors.Add(m_currentprocessor);
                }


            } catch (ToothProcessorException exc) {
                if (DentalData.Config.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests != null) {
                    ErrorReporting.HandleException(exc, false);
                    Environment.Exit(-1000);
                    return;
                }
                ExoMessageBox.Show("Error :" + exc.ToString());
                finishedEventArgs.ErrorException = exc;
                finishedEventArgs.WizardEndedAutomatically = false;
                OnWizardFinished(this, finishedEventArgs);
            } catch (UserBreakException) {
                throw;
            } catch (Exception exc) {
                if (DentalData.Config.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests != null) {
                    ErrorReporting.HandleException(exc, false);
                    Environment.Exit(-1000);
                    return;
                }

                ErrorReporting.HandleException(exc, false);
                finishedEventArgs.ErrorException = exc;
                finishedEventArgs.WizardEndedAutomatically = false;
                OnWizardFinished(this, finishedEventArgs);
            } finally {
                // The autorun flag set above is cleared even when accept fails or throws.
                if (IsAutoRunNext)
                    if (m_currentcontrol != null && m_currentcontrol.IsAutoRunRunningRightNow == true) m_currentcontrol.IsAutoRunRunningRightNow = false;
            }

            // If async work is still running, the error is reported and the wizard stays on the
            // step.
            if (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null && m_currentcontrol.AsyncAwaitHelper.IsRunning) {
                ErrorReporting.HandleException(new Exception("next is running while a background calculation is still ongoing"));
                return;
            }

            if (m_currentcontrol != null) {
                // The control's flags are checked in order: close the software, abort the wizard,
                // go to an explicit next type, or repeat the step on the other jaw.
                if (m_currentcontrol.CloseSoftwareAfterThisProcessor) {
                    CloseSoftwareWhenWizardClosed = true;
                    // In autorun without AutoExit but with the respect setting, a step reached by
                    // autorun ends the wizard without closing the software.
                    if (DentalData.Config.ApplicationSettings.AutoRun && !DentalData.Config.ApplicationSettings.AutoExit && DentalData.Config.ApplicationSettings.AutoRunRespectAutoExitWhenWizardIsDone && IsAutoRunNext)
                        CloseSoftwareWhenWizardClosed = false; //autorunmode + wizardmode applied
                    await AbortWizard(accept_current_changes: null, closingProjectOrApplication: CloseSoftwareWhenWizardClosed, runSyncronously: false);
                    return;
                } else
                if (m_currentcontrol.AbortWizardAfterThisProcessor) {
                    await AbortWizard(accept_current_changes: null, closingProjectOrApplication: false, runSyncronously: false);
                    return;
                } else
                if (m_currentcontrol.NextProcessorOverride != null) {
                    await RunWizard(m_currentcontrol.NextProcessorOverride, reattachLast: false);
                    return;
                } else {
                    // Force Continue with Other Teeth if not done yet and applicable
                    if (await ForceContinueWithOtherTeethInWizardIfNotDoneYetAndApplicable())
                        return;
                }

            }
            try {
                var n = NextProcessorType; //has to be invoked (semi cache usage)
                // When scoring finds nothing, a SelectNextStepProcessor candidate is offered
                // instead. This happens outside budgeted autorun, only when a repeat count or
                // AutoExit is set, and not if that step was just run, which prevents running it
                // twice in a row.
                if (n == null && m_processors != null && m_processors.Count > 0 && m_lastprocessors != null) {
                    var firstProcSelectNextStep = m_processors.FirstOrDefault(proc => proc.GetType().Name == "SelectNextStepProcessor");
                    if (firstProcSelectNextStep != null) {
                        if (!DentalData.Config.ApplicationSettings.AutoRun || !AutoRunWizardStepsToDo.HasValue) {
                            if (DentalData.Config.ApplicationSettings.AutoRunRepeatCount > 0 || DentalData.Config.ApplicationSettings.AutoExit) {
                                if (m_lastprocessors.Count == 0 || m_lastprocessors[m_lastprocessors.Count - 1].GetType() != firstProcSelectNextStep.GetType()) {
                                    n = firstProcSelectNextStep.GetType();
                                }
                            }
                        }
                    }
                }
                await RunWizard(n, false);
            } catch (UserBreakException) {
                Trace.WriteLine("Next aborted");
                throw;
            }
        }

        /// <summary>
        /// Under budgeted autorun with a repeat count or AutoExit, a SelectNextStepProcessor result
        /// is hidden so the run ends instead of starting over.
        /// </summary>
        public Type NextProcessorType {
            get {
                var n = CalculateNextProcessorType(false);
                if (DentalData.Config.ApplicationSettings.AutoRun && n != null && AutoRunWizardStepsToDo.HasValue) {
                    if (DentalData.Config.ApplicationSettings.AutoRunRepeatCount > 0 || DentalData.Config.ApplicationSettings.AutoExit) {
                        if (n.Name == "SelectNextStepProcessor")
                            return null;
                    }
                }
                return n;
            }

        }

        /// <summary>
        /// Rules in order: no candidates or jaw gives null; a spent autorun budget gives null; an
        /// enforced processor wins; unpopulated DICOM scans force loading; a repeat marker wins
        /// while its processor still applies; otherwise the highest count wins. Only this method
        /// and RunWizard(bool) change restart state here.
        /// </summary>
        public Type CalculateNextProcessorType(bool ignoreRestartWithThisProcessor = false, bool ignoreLastSceneProcessor = false, bool reattachLast = false, bool removeRestartWithThisProcessorIfNotFound = false) {
            if (m_processors == null || m_jaw == null)
                return null;
            // Any budget of 0 or less stops the wizard.
            if (DentalData.Config.ApplicationSettings.AutoRun && AutoRunWizardStepsToDo.HasValue && AutoRunWizardStepsToDo <= 0)
                return null;

            if (m_EnforceThisAsNewProcessor != null) {
                return m_EnforceThisAsNewProcessor.Type;
            }

            if (m_jaw?.DicomScansNotPopulatedYet.Count > 0) {
                return typeof(DentalProcessors.LoadDicomDataProcessor);
            }

            // First tries the newest history entry when it has the repeat type, auto-accepts on
            // close and still has applicable teeth among the jaw's teeth. Failing that, it tries
            // the candidate of that type, if the history holds that type anywhere.
            if (RepeatLastProcessorOfThisTypeOnNext != null && m_lastprocessors != null && m_lastprocessors.Count > 0) {
                if (m_lastprocessors.Count > 0) {
                    var aac = m_lastprocessors.Last().GetAutoAcceptOnWizardClose();
                    if (aac == true && m_lastprocessors.Last().GetType() == RepeatLastProcessorOfThisTypeOnNext) {
                        int count = 0;
                        if(m_lastprocessors.Last().GetApplicableTeeth(m_jaw.Teeth, ref count).Count > 0) { 
                            return RepeatLastProcessorOfThisTypeOnNext; //potential restart successfull, prev. considered teeth picks have applicability
                        }
                    }
                }

                if (m_lastprocessors.Any(p => p.GetType() == RepeatLastProcessorOfThisTypeOnNext)) {
                    var procWithOldTeethmatching = ProcessorsCandidates.FirstOrDefault(pold => pold.GetType() == RepeatLastProcessorOfThisTypeOnNext);
                    if (procWithOldTeethmatching != null) {
                        int count = 0;
                        if (procWithOldTeethmatching.GetApplicableTeeth(m_jaw.Teeth, ref count).Count > 0) {
                            return RepeatLastProcessorOfThisTypeOnNext;
                        }
                    }
                }
            }

            Type favoredNextProc = null;
            Type disfavoredNextProc = null;

            int resultCount = 0;
            if (m_currentprocessor != null) {
                // The open step can name a preferred and an avoided next type, used after the
                // loop.
                m_currentprocessor.GetFavoredDisfavoredNextProcessors(out favoredNextProc, out disfavoredNextProc);
            }

            bool hasRestartWithThisProcessorType = false;
            int count_to_beat = 0;
            IProcessor newtypematched = null;

            foreach (var proc in m_processors) {
                int count = 0;

                // Only candidates with at least one applicable tooth are considered; the count
                // filled in by reference is the score, which may differ from the list's size.
                if (proc.GetApplicableTeeth(m_jaw.Teeth, ref count).Count > 0) {

                    if (!ignoreRestartWithThisProcessor && m_RestartWithThisProcessor != null && proc.GetType() == m_RestartWithThisProcessor)
                        hasRestartWithThisProcessorType = true;

                    if (!ignoreLastSceneProcessor && m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved != null && proc.GetType().ToString() == m_jaw.LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved) {
                        // int.MaxValue - 1 beats any ordinary count, so the step saved with the
                        // scene wins unless told to ignore it.
                        count = int.MaxValue - 1;
                    }

                    // Strictly greater, so on a tie the earlier candidate in the list keeps the
                    // win; a candidate whose count is 0 never wins.
                    if (count > count_to_beat) {
                        count_to_beat = count;
                        newtypematched = proc;
                    }

                    // The preferred type's score is kept, but only when that type is applicable.
                    if (proc.GetType() == favoredNextProc) {
                        resultCount = count;
                    }
                }
            }

            // Drops both restart markers when the resume type is no longer applicable.
            if (removeRestartWithThisProcessorIfNotFound && !ignoreRestartWithThisProcessor && m_RestartWithThisProcessor != null && !hasRestartWithThisProcessorType) {
                m_RestartWithThisProcessor = null;
                RepeatLastProcessorOfThisTypeOnNext = null;
            }

            // When reattaching, the resume type is returned only if it is still applicable and is
            // also the newest history entry, which auto-accepts on close.
            if (reattachLast && !ignoreRestartWithThisProcessor && count_to_beat > 0 && m_RestartWithThisProcessor != null && hasRestartWithThisProcessorType && m_lastprocessors.Count > 0) {
                var aac = m_lastprocessors.Last().GetAutoAcceptOnWizardClose();
                if (aac == true && m_lastprocessors.Last().GetType() == m_RestartWithThisProcessor) {
                    return m_RestartWithThisProcessor;
                }
            }

            // Example: the winner D is the type the open step avoids, and the preferred F scored
            // 2, so F is returned instead of D.
            if (newtypematched != null && newtypematched.GetType() == disfavoredNextProc && resultCount > 0) {
                return favoredNextProc;
            } else {
                // count_to_beat is above 0 only after some candidate won, so newtypematched is set
                // whenever GetType is called.
                return (count_to_beat > 0) ? newtypematched.GetType() : null;
            }
        }

        /// <summary>
        /// The help text comes from the open processor's "&lt;type&gt;.WizardMyNext" key, or else
        /// from the next type's "&lt;type&gt;.WizardNext" key. The Next label is reset unless the
        /// control customized it. The finally block always clears the pending flag used by the
        /// tooth-change handler.
        /// </summary>
        public void UpdateProcessorLabels() {
            // Only when CustomerID is 0, the method asserts that no async task is running, because
            // NextProcessorType is computed here.
            if (Viewer.CustomerID == 0) {
                Trace.Assert(AsyncAwaitHelperBase.TotalAsyncTasksRunning == 0, "Async task is running. It should not!!!!");
            }
            try {
                if (Jaw == null || WizardControls == null)
                    return;

                var n = NextProcessorType;
                // The control's explicit next type only sets the help text; it does not change the
                // scoring.
                if (n == null && m_currentcontrol?.NextProcessorOverride != null) {
                    //highly optional.. for neat gui only ...
                    n = m_currentcontrol.NextProcessorOverride;
                }

                if (n != null) {
                    var text = "";
                    if (m_currentcontrol?.Processor == null || !ConfigBase.Translation.TryTranslate(m_currentcontrol.Processor.GetType().ToString() + ".WizardMyNext", ref text))
                        ConfigBase.Translation.TryTranslate(n.ToString() + ".WizardNext", ref text);
                    WizardControls.NextHelpText.Text = text;
                } else {
                    WizardControls.NextHelpText.Text = "";
                }
                if (WizardControls.NextLabel == null || m_currentcontrol == null || !m_currentcontrol.WizardNextLabelIsCustomized) {
                    WizardControls.NextLabel = ConfigBase.Translation["Next"];
                }
            } finally {
                m_UpdateProcessorLabelsPending = 0;
            }
        }

        /// <summary>
        /// Batches label refreshes. Only one dispatcher post is queued while the counter is
        /// non-zero, so five tooth changes in one dispatcher cycle give one refresh. If async work
        /// is running, the refresh waits for AsyncTasksFinished. The handler removes itself from
        /// that event on entry, so each wait fires once.
        /// </summary>
        void m_jaw_OnToothOrToothPartChanged(object sender, EventArgs e) {
            AsyncAwaitHelperBase.AsyncTasksFinished -= m_jaw_OnToothOrToothPartChanged;
            if (m_UpdateProcessorLabelsPending == 0) {
                m_UpdateProcessorLabelsPending++;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new ThreadStart(() => {
                        if (m_UpdateProcessorLabelsPending > 0) {//should always be so
                            m_UpdateProcessorLabelsPending = 0;

                            if (AsyncAwaitHelperBase.TotalAsyncTasksRunning > 0) {
                                AsyncAwaitHelperBase.AsyncTasksFinished += m_jaw_OnToothOrToothPartChanged;
                                Trace.WriteLine("Update ProcessorLabels suspended");
                                return;
                            }
                            Trace.WriteLine("Updating ProcessorLabels ...");
                            UpdateProcessorLabels();
                            m_UpdateProcessorLabelsPending = 0;
                        }
                    }));
            }
        }

        /// <summary>
        /// Gives the host's help button the control's keyword and hands the button to the control,
        /// which InitializeHeaderToolTip then uses.
        /// </summary>
        private void InitializeOnlineHelpButton() {
            if (m_currentcontrol != null && WizardControls != null) {
                WizardControls.OnlineHelpButton.Keyword = m_currentcontrol.OnlineHelpKeyword;
                if (m_currentcontrol != null)
                    m_currentcontrol.OnlineHelpButton = WizardControls.OnlineHelpButton;
            }
        }

        /// <summary>
        /// When the control's header tooltip is a FrameworkElement, the host's tooltip and its
        /// visibility are bound to the control's HeaderToolTip and HeaderToolTipEnabled. The help
        /// button then gets a stack of that bound content above the default help template.
        /// Otherwise all three values are cleared.
        /// </summary>
        private void InitializeHeaderToolTip() {
            if (m_currentcontrol != null) {
                if (m_currentcontrol.HeaderToolTip is FrameworkElement fElement) {

                    var bindEnabled = new System.Windows.Data.Binding("HeaderToolTipEnabled");
                    bindEnabled.Source = m_currentcontrol;
                    bindEnabled.Converter = new BooleanToVisibilityConverter();


                    var bindValue = new System.Windows.Data.Binding("HeaderToolTip");
                    bindValue.Source = m_currentcontrol;

                    if (WizardControls?.HeaderToolTipHost != null) {
                        WizardControls.HeaderToolTipHost.SetBinding(FrameworkElement.ToolTipProperty, bindValue);
                        WizardControls.HeaderToolTipHost.SetBinding(UIElement.VisibilityProperty, bindEnabled);
                    }
                    if (m_currentcontrol != null) {
                        var customToolTip = new ContentControl();
                        //prevent ToolTip from cropping descender letters
                        customToolTip.Margin = new Thickness(0, 0, 0, 4);
                        customToolTip.SetBinding(ContentControl.ContentProperty, bindValue);
                        customToolTip.SetBinding(UIElement.VisibilityProperty, bindEnabled);
                        var innerToolTip = new System.Windows.Controls.Control();
                        // TryFindResource returns null for a missing key, and the cast then gives
                        // a null template.
                        innerToolTip.Template = (ControlTemplate)(System.Windows.Application.Current.TryFindResource("OnlineHelpDefaultToolTip"));
                        TextBlockService.SetCharacterCasing(innerToolTip, System.Windows.Controls.CharacterCasing.Normal);

                        var outerStackPanel = new StackPanel();
                        outerStackPanel.Children.Add(customToolTip);
                        outerStackPanel.Children.Add(innerToolTip);
                        // Assumes the control's help button was set by InitializeOnlineHelpButton,
                        // which both callers run just before.
                        m_currentcontrol.OnlineHelpButton.ToolTip = outerStackPanel;
                    }
                } else {
                    WizardControls?.HeaderToolTipHost?.ClearValue(FrameworkElement.ToolTipProperty);
                    WizardControls?.HeaderToolTipHost?.ClearValue(UIElement.VisibilityProperty);
                    m_currentcontrol?.OnlineHelpButton?.ClearValue(FrameworkElement.ToolTipProperty);
                }
            }
        }

        /// <summary>
        /// Last step's DisableSaveScenePrompt, kept after its control is disposed.
        /// </summary>
        private bool _DisableSaveScenePromptLast = false;
        /// <summary>
        /// The open control's value when there is one, otherwise the saved value.
        /// </summary>
        public bool DisableSaveScenePrompt {
            get {
                if (m_currentcontrol != null) {
                    return m_currentcontrol.DisableSaveScenePrompt;
                }
                return _DisableSaveScenePromptLast;
            }
        }

        /// <summary>
        /// Null means there is no open step, or its control has terminated.
        /// </summary>
        public bool? AcceptCurrentChangesPossible {
            get {
                if (m_currentcontrol == null || m_currentprocessor == null || m_currentcontrol.Terminated) {
                    return null;
                } else {
                    return m_currentcontrol.AcceptEnabled;
                }
            }
        }

        public bool? RejectCurrentChangesPossible {
            get {
                if (m_currentcontrol == null || m_currentprocessor == null || m_currentcontrol.Terminated) {
                    return null;
                } else {
                    return m_currentcontrol.RejectEnabled;
                }
            }
        }

        /// <summary>
        /// True only when accept is possible and the control either has no default close action or
        /// defaults to accept.
        /// </summary>
        public bool AbortWizardWillTryToAcceptCurrentChanges {
            get {
                if (this.AcceptCurrentChangesPossible != true)
                    return false;

                if (m_currentcontrol.DefautAcceptOrRejectActionOnClose != null) {
                    return m_currentcontrol.DefautAcceptOrRejectActionOnClose.Value;
                }
                return true;
            }
        }

        /// <summary>
        /// The processor's auto-accept setting, but only when an open step has applicable teeth;
        /// otherwise null.
        /// </summary>
        public bool? AbortWizardWillAutoAcceptOnClose {
            get {
                if (m_currentcontrol == null || m_currentprocessor == null || m_currentcontrol.Terminated) {
                    return null;
                }
                var processor = m_currentcontrol.Processor;
                if (processor != null) {
                    if (processor.ApplicableTeeth != null) {
                        if (processor.ApplicableTeeth.Count > 0) {
                            return processor.GetAutoAcceptOnWizardClose();
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Closes the wizard. It may accept or reject the open step, asking the user if needed, and
        /// then reports the end and detaches the host. It returns false, leaving the step open,
        /// when the user cancels or the accept or reject fails.
        /// </summary>
        public async Task<bool> AbortWizard(bool? accept_current_changes, bool closingProjectOrApplication, bool runSyncronously) {
            // An end event is needed when a step is open, or when the software closes and a
            // control has asked for that.
            var needToSendEvent = (m_currentcontrol != null) || (m_currentprocessor != null) || (closingProjectOrApplication && CloseSoftwareWhenWizardClosed);


            if (runSyncronously 
                && m_currentcontrol != null 
                && m_currentcontrol.AsyncAwaitHelper != null) {
                // When asked to run synchronously, async execution is turned off on the control's
                // helper before accept or reject runs.
                m_currentcontrol.AsyncAwaitHelper.AsyncEnabled = false;
            }

            if (m_wizardCantGoBack) {
                needToSendEvent = true;
                m_wizardCantGoBack = false;
            }

            // The open type becomes the resume type, so reopening the wizard can return to this
            // step.
            if (m_currentprocessor != null) {
                // Toggle Back/Forward has to work after turning wizard off ..
                m_RestartWithThisProcessor = m_currentprocessor.GetType();

                if (m_currentcontrol != null) {
                    _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;
                    var oldProc = m_currentcontrol.Processor;
                    if (!m_currentcontrol.PrepareControlActionRanToCompletion)
                        accept_current_changes = false;
                    if (!accept_current_changes.HasValue) {
                        if (m_currentcontrol.DefautAcceptOrRejectActionOnClose.HasValue) {
                            accept_current_changes = m_currentcontrol.DefautAcceptOrRejectActionOnClose;
                        }
                    }
                    // Undecided and not closing: the decision follows the control's accept and
                    // reject state, and these three cases cannot overlap. A processor auto-accept
                    // value or the no-ask setting decides without a prompt; otherwise a message
                    // box asks. Example: accept enabled and reject disabled with no auto value:
                    // choice 0 accepts and 1 cancels.
                    if (!accept_current_changes.HasValue && !closingProjectOrApplication) {
                        if (m_currentcontrol is IProcessorControl currentcontrol) {
                            if (currentcontrol.Processor is IProcessor processor) {
                                if (processor.ApplicableTeeth != null) {
                                    if (processor.ApplicableTeeth.Count > 0) {
                                        if (currentcontrol.AcceptEnabled && currentcontrol.RejectEnabled) {
                                            if (!processor.GetAutoAcceptOnWizardClose().HasValue) {
                                                if (DentalData.Config.ApplicationSettings.DontAskUserOnCloseAndSaveSceneAutomatically) {
                                                    accept_current_changes = true;
                                                } else {
                                                    var decide = MultiMessageBox.Show("ReallyCloseWizard", "CloseWizardAcceptChanges", "CloseWizardRejectChanges", "CancelWizardClose");
                                                    if (decide == 0) accept_current_changes = true;
                                                    if (decide == 1) accept_current_changes = false;
                                                    if (decide == 2) return false; // cancel      
                                                }
                                            } else {
                                                accept_current_changes = processor.GetAutoAcceptOnWizardClose();
                                            }
                                        }

                                        // When accept is disabled, the step is always rejected,
                                        // even if the processor would auto-accept.
                                        if (!currentcontrol.AcceptEnabled && currentcontrol.RejectEnabled || !currentcontrol.AcceptEnabled && !currentcontrol.RejectEnabled) {
                                            if (!processor.GetAutoAcceptOnWizardClose().HasValue) {
                                                if (DentalData.Config.ApplicationSettings.DontAskUserOnCloseAndSaveSceneAutomatically) {
                                                    accept_current_changes = false;
                                                } else {
                                                    var decide = MultiMessageBox.Show("ReallyCloseWizard", "CloseWizardRejectChanges", "CancelWizardClose");
                                                    if (decide == 0) accept_current_changes = false;
                                                    if (decide == 1) return false; // cancel      
                                                }
                                            } else {
                                                accept_current_changes = false;
                                            }
                                        }

                                        if (currentcontrol.AcceptEnabled && !currentcontrol.RejectEnabled) {
                                            if (!processor.GetAutoAcceptOnWizardClose().HasValue) {
                                                if (DentalData.Config.ApplicationSettings.DontAskUserOnCloseAndSaveSceneAutomatically) {
                                                    accept_current_changes = true;
                                                } else {
                                                    var decide = MultiMessageBox.Show("ReallyCloseWizard", "CloseWizardAcceptChanges", "CancelWizardClose");
                                                    if (decide == 0) accept_current_changes = true;
                                                    if (decide == 1) return false; // cancel      
                                                }
                                            } else {
                                                accept_current_changes = true;
                                            }
                                        }

                                    }
                                }
                            }

                        }
                    }
                    var AskUserOnAcceptOrRejectOld = m_currentcontrol.AskUserOnAcceptOrReject;
                    // Prompting is turned off during the close and restored if accept or reject
                    // fails.
                    m_currentcontrol.AskUserOnAcceptOrReject = false;

                    if (!closingProjectOrApplication) {
                        m_currentcontrol.IsInsideWizard = false;
                        // Undecided (null) counts as accept here, while running async work always
                        // leads to the reject path.
                        if (accept_current_changes != false &&
                            (m_currentcontrol.AsyncAwaitHelper == null || !m_currentcontrol.AsyncAwaitHelper.IsRunning)) {
                            using (new DentalBaseDotNet.HourGlassHolder()) {
                                bool success = false;
                                try {
                                    if (m_currentcontrol.ImplementsAcceptAsync) {
                                        using (var keepBusyLock = new IProcessorControl.IProcessorControlKeepBusyControlActiveLock(m_currentcontrol)) {
                                            var currentControlOnCall = m_currentcontrol;
                                            try {
                                                success = await m_currentcontrol.AcceptAsync(); //safety
                                            } catch (UserBreakException ubex) {
                                                //user said ok on an error
                                                HandleUserBreakDuringPrepareOrAccept(currentControlOnCall, ubex, keepBusyLock, true, false); //not to throw
                                            }

                                            if (success) {
                                                keepBusyLock.KeepBusyForeever();
                                            }
                                        }
                                    } else {
                                        success = m_currentcontrol.Accept(); //safety
                                    }
                                } catch (StopDentalToolWindowException) {
                                    //Nothing to do.. it is no exception
                                    success = true;
                                }
                                if (!success) {
                                    m_currentcontrol.Terminated = false;
                                    m_currentcontrol.AskUserOnAcceptOrReject = AskUserOnAcceptOrRejectOld;
                                    m_currentcontrol.IsInsideWizard = true;
                                    return false; //for fatal cancellation use here explicit return instead of UserBreakException ..
                                }
                            }
                            //guarranties undo
                            m_lastprocessors.Add(m_currentprocessor);

                            if (m_currentprocessor != null && m_currentprocessor.SetJawNeedSaveSceneFlagAfterAccept && m_currentprocessor.GetJaw() != null) {
                                m_currentprocessor.GetJaw().NeedSaveScene = true;
                            }

                            // Cleared so the disposal below keeps the accepted processor.
                            oldProc = null;

                        } else {
                            using (new DentalBaseDotNet.HourGlassHolder()) {
                                if (m_currentcontrol.AsyncAwaitHelper != null) {
                                    //bail out before anything may happen
                                    m_currentcontrol.AsyncAwaitHelper.cancelWait(shouldRemoveBusyControl: true);
                                    if (m_currentcontrol == null) {
                                        Trace.WriteLine("Wizard: Manager m_currentcontrol == nullptr in Wizard Next after AsyncAwait-Cancel, probably wizard closed in re-entrant clode");
                                        return false;
                                    }
                                }
                                if (m_currentcontrol.ImplementsRejectAsync) {
                                    var busyDesc = "";
                                    if (ConfigBase.Translation.TryTranslate($"{m_currentcontrol.Processor.GetType().ToString()}.RejectingText", ref busyDesc) || ConfigBase.Translation.TryTranslate("DentalProcessors.DefaultRejectingText", ref busyDesc))
                                        m_currentcontrol.BusyControl.Description = busyDesc;
                                }
                                bool result = false;
                                try {
                                    if (m_currentcontrol.ImplementsRejectAsync) {
                                        using (var keepBusyLock = new IProcessorControl.IProcessorControlKeepBusyControlActiveLock(m_currentcontrol)) {
                                            result = await m_currentcontrol.InvokeRejectAsync(); //safety
                                            if (result) {
                                                keepBusyLock.KeepBusyForeever();
                                            }
                                        }
                                    } else {
                                        result = m_currentcontrol.Reject(); //safety
                                    }
                                } catch (UserBreakException) {
                                    //rethrow
                                    throw;
                                } catch (StopDentalToolWindowException) {
                                    //Nothing to do.. it is no exception
                                    result = true;
                                }
                                if (!result) {
                                    m_currentcontrol.Terminated = false;
                                    m_currentcontrol.AskUserOnAcceptOrReject = AskUserOnAcceptOrRejectOld;
                                    return false; //for fatal cancellation use here explicit return instead of UserBreakException ..
                                }
                            }

                            // A rejected step can still mark the scene as needing a save, when its
                            // processor asks for that.
                            if (m_currentprocessor != null && m_currentprocessor.SetJawNeedSaveSceneFlagAfterReject && m_currentprocessor.GetJaw() != null) {
                                m_currentprocessor.GetJaw().NeedSaveScene = true;
                            }

                            //if cancelled and has never been applied
                            //Allow repeat on next..
                            if (m_currentprocessor != null && m_currentprocessor.WasRepeatedInWizard) {
                                RepeatLastProcessorOfThisTypeOnNext = m_currentprocessor.GetType();
                            }

                        }
                    }

                    // When the closing flag is set, neither accept nor reject ran, so the
                    // control's processor is disposed below.
                    ErrorReporting.AddSessionEvent($"Wizard_AbortControl({(oldProc != null ? oldProc.GetType().ToString() : "None")})");
                    using (new DentalBaseDotNet.HourGlassHolder()) {
                        _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;
                        m_currentcontrol.Dispose();
                        m_currentcontrol = null;

                        // The rejected or unhandled processor is disposed, removed from the
                        // history and cleared from the current slot.
                        if (oldProc != null) {
                            oldProc.Dispose();
                            if (m_lastprocessors.Contains(oldProc))
                                m_lastprocessors.Remove(oldProc);
                            if (m_currentprocessor == oldProc)
                                m_currentprocessor = null;
                        }
                    }
                }

                // Any open processor not kept in the history, such as one without a control, is
                // disposed.
                if (m_currentprocessor != null && !m_lastprocessors.Contains(m_currentprocessor)) {
                    ErrorReporting.AddSessionEvent($"Wizard_Abort({(m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None")})");
                    m_currentprocessor.Dispose();
                    m_currentprocessor = null;
                }

                if (m_currentprocessor != null && m_currentprocessor.IsActiveProcessor) {
                    m_currentprocessor.IsActiveProcessor = false;
                }

                if (Scene != null) {
                    Scene.EnforceDrawNow();
                }

            }
            if ((OnWizardFinished != null) && needToSendEvent) {
                // The next type is computed after cleanup, so listeners see what the wizard would
                // run when reopened.
                var args = new WizardFinishedEventArgs() { LastProcessor = m_currentprocessor, Processors = m_lastprocessors, NextProcessorType = NextProcessorType, WizardEndedAutomatically = false };
                if (closingProjectOrApplication && CloseSoftwareWhenWizardClosed)
                    args.CloseSoftwareByWizardNow = true;
                OnWizardFinished(this, args);
            }
            // The host is always detached, even when no step was open.
            UnregisterControlHost();

            return true;
        }

        /// <summary>
        /// Non-zero while a label refresh is queued; cleared by the posted refresh and by
        /// UpdateProcessorLabels.
        /// </summary>
        int m_UpdateProcessorLabelsPending = 0;

        /// <summary>
        /// Set by Next for a control that closes the software; AbortWizard reports it when closing.
        /// </summary>
        public bool CloseSoftwareWhenWizardClosed = false;

        /// <summary>
        /// Repeats the current step on a jaw when the processor applied to exactly one jaw, its
        /// flag is not false and no enforcement is pending. The step is run as an enforced
        /// processor limited to that jaw's teeth. It returns true when a new step was started.
        /// </summary>
        async Task<bool> ForceContinueWithOtherTeethInWizardIfNotDoneYetAndApplicable() {
            if (m_currentprocessor != null && m_currentprocessor.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable != false && m_EnforceThisAsNewProcessor == null) {
                int number;
                bool upperApplicable = m_currentprocessor.ApplicableTeethUpper.Count > 0;
                if (((m_currentprocessor.ApplicableTeethLower.Count > 0) != upperApplicable)) {
                    // Dead-loop guard: with the flag true, if the entry before the newest is
                    // already of this type, the step has run twice in a row and the wizard moves
                    // on.
                    if (m_currentprocessor.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable == true && m_lastprocessors != null && m_lastprocessors.Count > 1 && m_lastprocessors[m_lastprocessors.Count - 2].GetType() == m_currentprocessor.GetType()) { // prevent dead loop
                        return false;
                    }
                    var processor_of_type = ProcessorsCandidates?.FirstOrDefault(x => x.GetType() == m_currentprocessor.GetType());
                    if (processor_of_type == null) processor_of_type = m_currentprocessor; // better than nothing ...
                    var otherJawTeeth = upperApplicable ? Jaw.LowerTeeth : Jaw.UpperTeeth;
                    var currentJawTeeth = upperApplicable ? Jaw.UpperTeeth : Jaw.LowerTeeth;
                    number = 0;
                    bool useCurrentJaw = false;
                    // The same jaw is preferred when it has applicable teeth with a positive
                    // count. Otherwise the other jaw is tried. Unless forcing is set to true,
                    // a zero count ends the attempt.
                    if (processor_of_type.GetApplicableTeeth(currentJawTeeth, ref number)?.Count > 0 && number > 0) {
                        useCurrentJaw = true;
                    } else {
                        number = 0;
                        if (EnumerableExtensions.EnumerableExtensions.IsNullOrEmpty<Tooth>(processor_of_type.GetApplicableTeeth(otherJawTeeth, ref number)) || (m_currentprocessor.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable != true && number == 0)) {
                            return false;
                        }
                    }

                    var myEnforce = new ProcessorArgs(m_currentprocessor.GetType(), useCurrentJaw ? currentJawTeeth : otherJawTeeth);
                    m_EnforceThisAsNewProcessor = myEnforce;
                    try {
                        await RunWizard(m_currentprocessor.GetType(), false);
                    } finally {
                        // RunWizard normally consumes the enforcement; this clears it only if it
                        // is still this one, for example after an early exception.
                        if (m_EnforceThisAsNewProcessor == myEnforce) {
                            m_EnforceThisAsNewProcessor = null;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Steps back one entry. The open step is rejected and disposed, then the newest history
        /// entry is popped and either reattached to a fresh control or undone. Steps without a
        /// control are undone one after another through recursion. Example: history A (with a
        /// control), B and C (without), open step D: D is rejected, C and B are undone and A is
        /// reattached.
        /// </summary>
        private async Task Back(bool wizardJustStarted = false) {
            using (new HourGlassHolder()) {
                if (WizardControls != null) {
                    var accepted = true;
                    accepted = await WizardControls.CloseControlHostsIfRequired(
                        MainWindow: Mainwindow,
                        modal: false,
                        isWizardJustOpening: wizardJustStarted,
                        nextProcessor: (m_lastprocessors != null && m_lastprocessors.Count > 0 ? m_lastprocessors.Last().GetType() : null));
                    if (!accepted) {
                        throw new UserBreakException();
                    }
                }
            }

            // If the previous step may not launch, the wizard ends as finished automatically and
            // nothing is rejected.
            if (OnProcessorLaunchCheckPossibility != null && m_lastprocessors != null && m_lastprocessors.Count > 0) {
                var cancel = false;
                OnProcessorLaunchCheckPossibility(this, new ProcessorArgs(m_lastprocessors.Last().GetType(), m_lastprocessors.Last().Teeth, null), ref cancel);
                if (cancel) {
                    if (OnWizardFinished != null) {
                        OnWizardFinished(this, new WizardFinishedEventArgs {
                            WizardEndedAutomatically = true,
                            LastProcessor = m_currentprocessor,
                            Processors = m_lastprocessors,
                            NextProcessorType = null
                        });
                    }
                    return;
                }
            }

            RenderEffectProvider.FinishPendingTruSmileUpdates();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();

            var oldRestartWithThisProcessor = m_RestartWithThisProcessor; //oldrestartwithprocessor needed in wizard-back control

            // Cleared before rejecting; restored below only when going back turns out to be
            // impossible.
            m_RestartWithThisProcessor = null;
            RepeatLastProcessorOfThisTypeOnNext = null;

            var oldproc = (m_currentcontrol == null ? null : m_currentcontrol.Processor);
            var oldprocType = oldproc != null ? oldproc.GetType() : null;

            // cancel current
            using (new DentalBaseDotNet.HourGlassHolder()) {
                if (m_currentcontrol != null) {
                    if (m_currentcontrol.AsyncAwaitHelper != null) {
                        //bail out before anything may happen
                        m_currentcontrol.AsyncAwaitHelper.cancelWait(shouldRemoveBusyControl: true);
                        if (m_currentcontrol == null) {
                            Trace.WriteLine("Wizard: Manager m_currentcontrol == nullptr in Wizard Next after AsyncAwait-Cancel, probably wizard closed in re-entrant clode");
                            return;
                        }
                    }
                    if (m_currentcontrol.ImplementsRejectAsync) {
                        var busyDesc = "";
                        if (ConfigBase.Translation.TryTranslate($"{m_currentcontrol.Processor.GetType().ToString()}.RejectingText", ref busyDesc) || ConfigBase.Translation.TryTranslate("DentalProcessors.DefaultRejectingText", ref busyDesc))
                            m_currentcontrol.BusyControl.Description = busyDesc;

                        using (var keepBusyLock = new IProcessorControl.IProcessorControlKeepBusyControlActiveLock(m_currentcontrol)) {
                            // A failed async reject keeps the step open and un-terminated.
                            if (!await m_currentcontrol.InvokeRejectAsync()) {
                                m_currentcontrol.Terminated = false;
                                return;
                            }
                            keepBusyLock.KeepBusyForeever();
                        }
                    } else {
                        // A step forced into the wizard, or added from outside it, asks for
                        // confirmation; Cancel keeps the step open.
                        if (m_currentcontrol.WasForcedIntoWizard || m_currentprocessor.WasSecretlyAddedToWizardHistory) {
                            if (ExoMessageBox.Show(
                                ConfigBase.Translation["WizardWasStartedAutomaticallyNotification.BackWarning.Description"],
                                caption: ConfigBase.Translation["WizardWasStartedAutomaticallyNotification.BackWarning"],
                                button: MessageBoxButton.OKCancel,
                                image: MessageBoxImage.Warning) == MessageBoxResult.Cancel) {

                                //Cancel back operation.. user does not want that
                                return;
                            }
                        }
                        if (!m_currentcontrol.Reject()) {
                            m_currentcontrol.Terminated = false;
                            return;
                        }
                    }
                }
            }

            if (m_currentprocessor != null && m_currentprocessor.SetJawNeedSaveSceneFlagAfterReject && m_currentprocessor.GetJaw() != null) {
                m_currentprocessor.GetJaw().NeedSaveScene = true;
            }

            if (m_currentcontrol != null) {
                _DisableSaveScenePromptLast = m_currentcontrol.DisableSaveScenePrompt;
                m_currentcontrol.Dispose();
                m_currentcontrol = null;
            }

            if (oldproc != null) {
                oldproc.Dispose();
                oldproc = null;
            }

            // Read before the processor is disposed; it picks which can't-go-back message is
            // shown.
            var disableSaveSceneWhenNoChanges = false;
            if (m_currentprocessor != null) {
                disableSaveSceneWhenNoChanges = m_currentprocessor.MaySkipOnWizardBackDueToSecretlyAddedWizardStep;
            }

            // remove view
            if (m_currentprocessor != null) {
                m_currentprocessor.Dispose();
                m_currentprocessor = null;
            }

            if (Scene != null) {
                Scene.EnforceDrawNow();
            }

            if (WizardControls != null && WizardControls.ControlHost != null && WizardControls.ControlHost.Children != null) {
                WizardControls.ControlHost.Children.Clear();
            }
            IProcessor GrayCacheResetProc = null;
            // Applicable-teeth caching is turned off on the newest entry while the can't-go-back
            // test reads it, and turned back on in both exits below.
            if (m_lastprocessors.Count > 0) {
                var last = m_lastprocessors.Last();
                if (!last.DisableApplicableTeethCaching) {
                    last.DisableApplicableTeethCaching = true;
                    GrayCacheResetProc = last;
                }
            }
            // if no previous..
            if (CantGoBackDueToNoPreviousApplicable) {
                if (m_lastprocessors.Count == 0 && !disableSaveSceneWhenNoChanges) {
                    WizardControls?.SetDescription("WizardCantGoBackDueToSceneLoaded");
                } else {
                    WizardControls?.SetDescription("WizardCantGoBackDueToChangesInExpertMode");
                }
                if (WizardControls != null) { WizardControls.ControlTitle = ""; }
                UpdateProcessorLabels();
                m_wizardCantGoBack = true;
                NextEnabled = true;
                BackEnabled = false;
                m_RestartWithThisProcessor = oldRestartWithThisProcessor; //after clicking back and next is disabled, they may change options, but press the back still there...
                if (GrayCacheResetProc != null) {
                    GrayCacheResetProc.DisableApplicableTeethCaching = false;
                    GrayCacheResetProc = null;
                }
                return;
            }

            // Reached only when the newest entry was still applicable, and the count here is at
            // least 1, so this start-instructions branch does not run.
            if (m_lastprocessors.Count < 1) {
                WizardControls?.SetDescription("StartWizardInstructions");
                if (WizardControls != null) { WizardControls.ControlTitle = ConfigBase.Translation["StartWizardTitle"]; }

                UpdateProcessorLabels();
                NextEnabled = true;

                ErrorReporting.AddSessionEvent($"Wizard_Back({(m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None")}->{(oldprocType != null ? oldprocType.ToString() : "None")})");
                return;
            }

            // The newest entry becomes the open step again and leaves the history.
            m_currentprocessor = m_lastprocessors.Last();
            m_lastprocessors.Remove(m_currentprocessor);
            if (GrayCacheResetProc != null) {
                GrayCacheResetProc.DisableApplicableTeethCaching = false;
                GrayCacheResetProc = null;
            }
            m_currentprocessor.IsActiveProcessor = true;

            if (m_currentprocessor != null && Scene != null) {
                m_currentprocessor.SetScene(Scene);
            }

            // In chairside mode a control is built only for interactive or saved-scene steps. A
            // step added from outside the wizard, or one marked skippable, gets a control only
            // when the setting allows it.
            if (!DentalData.Config.ApplicationSettings.ChairsideMode ||
                (DentalData.Config.ApplicationSettings.ChairsideMode && (m_currentprocessor.InteractivityRequired || m_currentprocessor._IsLastSceneOpenedWizardProcessor))) {
                if ((!m_currentprocessor.WasSecretlyAddedToWizardHistory && !m_currentprocessor.MaySkipOnWizardBackDueToSecretlyAddedWizardStep) || Config.ApplicationSettings.WizardManagerSecretlyAddedProcessorsShowControlOnWizardBack)
                    m_currentcontrol = ProcessorFactory.CreateControlForExistingProcessor(m_currentprocessor, status_Changed, false);
            }

            if (m_currentcontrol != null) {
                m_currentcontrol.IProcessorControlHostExternal = m_wizardcontrols;
                m_currentcontrol.BusyControl = WizardControls?.SetDescription($"{m_currentprocessor.GetType()}.DescriptionText");
                // If the processor does not show a busy view while running, the control is shown
                // at once.
                if (!m_currentprocessor.AsyncSettings.ShowBusyControlWhileRunning)
                    RemoveBusyControl(false);
                if (WizardControls != null)
                    WizardControls.ControlTitle = m_currentcontrol.Title;

                m_currentcontrol.IsInsideWizard = true;
                m_currentcontrol.WizardJustStarted = wizardJustStarted;
                // Same can't-go-back rule as in RunWizard, now judged against the history after
                // the pop.
                m_currentcontrol.WizardCantGoBack = (m_lastprocessors.Count == 0) || ((m_lastprocessors.Last().ApplicableTeeth.Count == 0) && (!m_lastprocessors.Last().WizardBackAllowedEvenWithoutApplicableTeeth));
                m_currentcontrol.WizardPreviouslyExecutedProcessorReference = m_lastprocessors.Count > 0 ? new WeakReferenceT<IProcessor>(m_lastprocessors.Last()) : null;
                InitializeOnlineHelpButton();
                InitializeHeaderToolTip();

                try {
                    if (m_currentcontrol.ImplementsReattachAsync) {
                        using (var keepBusyLock = new IProcessorControl.IProcessorControlKeepBusyControlActiveLock(m_currentcontrol)) {
                            var currentControlOnCall = m_currentcontrol;
                            try {
                                await m_currentcontrol.ReattachExistingProcessorAsync(m_currentprocessor);
                            } catch (UserBreakException ubex) {
                                // Rethrows by default, so a break during reattach leaves Back and
                                // reaches the button handler.
                                HandleUserBreakDuringPrepareOrAccept(currentControlOnCall, ubex, keepBusyLock, true);
                            }
                        }
                    } else {
                        m_currentcontrol.ReattachExistingProcessor(m_currentprocessor);
                    }
                    m_currentcontrol.PrepareControlActionRanToCompletion = true;
                    // After reattaching, the control replaces the busy view and the buttons follow
                    // its state.
                    RemoveBusyControl(true);
                } catch (StopProcessorControlWithoutErrorException) {
                    // Posted at Input priority, so the abort runs after this method has returned.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new ThreadStart(AbortWizardAfterReattachStopped));
                }
            }

            if (OnProcessorControlLaunch != null) {
                OnProcessorControlLaunch(this, new ProcessorControlLaunchEventArgs(m_currentcontrol, true));
            }

            if (m_currentcontrol != null) {
                WizardControls.ControlTitle = ConfigBase.Translation[m_currentcontrol.Title];
            } else {
                WizardControls.ControlTitle = ConfigBase.Translation[m_currentprocessor.GetType().ToString() + ".Title"];
            }
            ErrorReporting.AddSessionEvent($"Wizard_Back({(m_currentprocessor != null ? m_currentprocessor.GetType().ToString() : "None")}->{(oldprocType != null ? oldprocType.ToString() : "None")})");
            // No control: the processor is undone at once, a notification is shown for an entry
            // added from outside the wizard, and Back runs again to reach the step before it.
            if (m_currentcontrol == null) {
                WizardControls?.SetDescription($"{m_currentprocessor.GetType()}.WizardUndoText");
                NextEnabled = false;
                BackEnabled = false;
                m_currentprocessor.UndoAction();

                if (m_currentprocessor.WasSecretlyAddedToWizardHistory) {
                    ShowSecretlyAddedProcessorUndoNotification();
                }
                m_currentprocessor.IsActiveProcessor = false;
                await Back();
                return;
            }

            UpdateProcessorLabels();

            // Pass-through: a non-interactive chairside step, or a control that goes back after
            // reattach while back is possible, continues straight to the step before it.
            if (DentalData.Config.ApplicationSettings.ChairsideMode && !m_currentprocessor.InteractivityRequired && !m_currentprocessor._IsLastSceneOpenedWizardProcessor) {
                await Back(); //pass through
            } else if (m_currentcontrol != null && m_currentcontrol.AutoBackAfterReattach && (BackEnabled || CantGoBackDueToNoPreviousApplicable)) {
                await Back(); //pass through
            }
        }

        async void nextButton_Click(object sender, RoutedEventArgs e) {
            // The click is ignored when Next is disabled, or while async work runs and the control
            // does not allow accepting during it.
            if (NextEnabled == false || (m_currentcontrol != null && m_currentcontrol.AsyncAwaitHelper != null && m_currentcontrol.AsyncAwaitHelper.IsRunningGUIState && !m_currentcontrol.ProcessorAsyncSettings.EnableAccept)) {
                Trace.WriteLine("async: ignored nextButton_click because next is not enabled. This can happen with space shortcut. see #8222:132");
                return; // ignore space trigger on enabled button
            }

            using (new HourGlassHolder()) {
                try {
                    await Next();
                } catch (UserBreakException) {
                    //ignored
                } finally {
                    // A control disposed during Next is dropped.
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed) //when cancel button is clicked it is disposed...
                        m_currentcontrol = null;
                }
            }
        }
        /// <summary>
        /// Shows elapsed time since the benchmark start and the session log in a WinForms box, then
        /// resets the start so the result is shown once.
        /// </summary>
        public void AutoRunBenchmarkShowResult() {
            if (m_AutoRunBenchmarkStart != new DateTime(0)) {
                System.Windows.Forms.MessageBox.Show("AutoRunBenchmark time: " + (DateTime.Now - m_AutoRunBenchmarkStart).ToString() + Environment.NewLine + "SessionEventLog:" + Environment.NewLine + ErrorReporting.SessionEventLogString);
                m_AutoRunBenchmarkStart = new DateTime(0);
            }
        }

        DateTime m_AutoRunBenchmarkStart = new DateTime(0);
        async void backButton_Click(object sender, RoutedEventArgs e) {
            // The click is ignored when Back is disabled or while an async reject is still
            // running.
            if (BackEnabled == false || (m_currentcontrol != null && m_currentcontrol.RejectAsyncIsRunning)) {
                Trace.WriteLine("async: ignored backButton_Click because back is not enabled. This can happen with space shortcut. see #8222:132 ; or with RejectAsync see EXCADGEN-305 and EXDENTURE-145");
                return; // ignore space trigger on enabled button
            }
            using (new HourGlassHolder()) {
                try {
                    await Back();
                } catch (UserBreakException) {
                    //ignored
                }
            }
        }

        /// <summary>
        /// A terminated status from an unknown sender, or from a control with termination pending,
        /// navigates: Back when accept is disabled, Next otherwise. TerminationPending is cleared
        /// first so a repeated event does not navigate twice. Other status changes only update the
        /// buttons.
        /// </summary>
        async void status_Changed(object sender, IProcessorControl.StatusChangedEventArgs e) {
            try {
                var ctrl = sender as IProcessorControl;
                if (e.Terminated) {
                    if (ctrl == null || ctrl.TerminationPending) {
                        if (ctrl != null)
                            ctrl.TerminationPending = false;
                        if (!e.AcceptEnabled) {
                            await Back();
                        } else {
                            await Next();
                        }
                        return;
                    }
                }

                NextEnabled = e.AcceptEnabled;
                BackEnabled = e.RejectEnabled;
            } catch (UserBreakException) {
                //ignored
            } finally {
                if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed) //when cancel button is clicked it is disposed...
                    m_currentcontrol = null;
            }

        }

        /// <summary>
        /// False without a host or button. The help text is hidden, not collapsed, while Next is
        /// disabled, so the layout does not shift.
        /// </summary>
        bool NextEnabled {
            get {
                if (WizardControls == null || WizardControls.NextButton == null)
                    return false;
                return WizardControls.NextButton.IsEnabled;
            }
            set {
                if (WizardControls == null) return;
                WizardControls.NextButton.IsEnabled = value;
                if (value) {
                    WizardControls.NextHelpText.Visibility = System.Windows.Visibility.Visible;
                } else {
                    WizardControls.NextHelpText.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Writes are ignored without a host, and Back is always disabled while the history is
        /// empty.
        /// </summary>
        bool BackEnabled {
            get {
                if (WizardControls == null)
                    return false;
                return WizardControls.BackButton.IsEnabled;
            }
            set {
                if (WizardControls == null) return;
                if (m_lastprocessors.Count < 1) {
                    WizardControls.BackButton.IsEnabled = false;
                    return;
                }
                WizardControls.BackButton.IsEnabled = value;
            }
        }


        /// <summary>
        /// True while autorun waits for the control's status to allow accepting.
        /// </summary>
        public bool _waitForEvent = false;
        /// <summary>
        /// Status events that do not allow accepting are ignored. The handler removes itself only
        /// once Next is actually enabled, so a later event can still trigger the step.
        /// </summary>
        void AutoRun_OnStatusChanged(object sender, IProcessorControl.StatusChangedEventArgs e) {
            if (e != null && !e.AcceptEnabled) {
                return;
            }
            _waitForEvent = false;
            var ctrl = sender as IProcessorControl;
            if (NextEnabled) {
                if (ctrl != null)
                    ctrl.OnStatusChanged -= AutoRun_OnStatusChanged;

                AutoRunNextStep();
            }
        }

        /// <summary>
        /// Remaining autorun steps; null means no limit. Next lowers it by one per step in autorun.
        /// </summary>
        public int? AutoRunWizardStepsToDo = null;
        public void AutoRunNextStep() {
            var _currentcontrol = m_currentcontrol;
            var _currentprocessor = m_currentprocessor;
            var wm = this;
            AutoRunNextStep(wm, _currentprocessor, _currentcontrol);
        }
        public void AutoRunNextStep(WizardManager wm, IProcessor currentprocessor, IProcessorControl currentcontrol) {
            // Posted at ContextIdle so the step runs after pending UI work. It runs only if the
            // same processor and control are still current.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new ThreadStart(async () => {
                try {
                    if (wm.WizardControls != null && wm.m_currentprocessor == currentprocessor && wm.m_currentcontrol == currentcontrol) { //Ensure that its the "same" wizard ..
                        if (wm.NextEnabled) {
                            await Next(IsAutoRunNext: true);
                        } else {
                            // Next is not yet enabled but async work is running on a live step, so
                            // it re-posts itself and polls until Next becomes enabled or the step
                            // changes.
                            if (currentcontrol != null && currentprocessor != null && !currentcontrol.Terminated && currentcontrol.AsyncAwaitHelperIsAlreadyInitializedAndRunning) {
                                AutoRunNextStep(wm, currentprocessor, currentcontrol);
                            }
                        }
                    }
                } catch (UserBreakException) {
                    //ignored
                } finally {
                    if (m_currentcontrol != null && m_currentcontrol.BaseWasDisposed) //when cancel button is clicked it is disposed...
                        m_currentcontrol = null;
                }
            }));
        }

        /// <summary>
        /// Posted from RunWizard when prepare stops without an error; it closes the wizard and
        /// rejects the step.
        /// </summary>
        private async void AbortWizardAfterPrepareStopped() {
            if (WizardControls != null) {
                await AbortWizard(accept_current_changes: false, closingProjectOrApplication: false, runSyncronously: false);
            }
        }

        /// <summary>
        /// Same as AbortWizardAfterPrepareStopped, posted from Back when reattach stops without an
        /// error.
        /// </summary>
        private async void AbortWizardAfterReattachStopped() {
            if (WizardControls != null) {
                await AbortWizard(accept_current_changes: false, closingProjectOrApplication: false, runSyncronously: false);
            }
        }
    }
}
