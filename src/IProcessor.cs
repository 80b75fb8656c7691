/*
 * Holds the shared state and base behaviour of a tooth processor: flags that steer wizard, undo
 * and part handling, and the IsActiveProcessor switch that takes or releases a jaw-movement lock.
 * Dispose ties these together: it flushes queued mesh-modified events, disposes the undo backup,
 * sweeps registered parts that ended up unused, and on first disposal of a processor that was once
 * active queues a full garbage cleanup on the application dispatcher. Construction-parameter
 * access goes through DerivedProcessorConstructionParamName, so a derived processor can keep its
 * own copy of a parameter. Static helpers aggregate parameter values, limits and step sizes across
 * a list of teeth.
 */
using DentalBaseDotNet;
using DentalData;
using EnumerableExtensions;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using static DentalData.Config;
using File = System.IO.File;

namespace DentalHelperLib
{
    public partial class IProcessor : IIProcessor, IDisposable
    {
        private        int               m_NumberOfMaximumThreadsIgnoringCPUCount;
        /// <summary>
        /// Sequence number taken from the shared counter in the constructor and written as "IC="
        /// into trace output and the LastProcessor metadata, so log lines from several instances of
        /// the same type can be told apart.
        /// </summary>
        private readonly int             _IProcessorInstanceCounter;

        internal ProcessorFactory _ProcessorFactory;



        public bool IsAdvanced                      = false;
        public bool ShowOnlyIfHighPriority          = false;
        public bool? ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = null;
        public bool IsTemporaryProcessorSoDontStoreBackupsAtAll = false;
        public bool AllowZeroToothNumber            = false;
        public bool UndoActionStoreBackupForApplicableTeethOnly = false;
        public bool UndoActionIgnoreBackupForSharedMeshes       = false;
        public bool ToothSelectionSupported                     = false;

        /// <summary>
        /// Backing value for CalculateApplicableTeethForWizard; null means not set, and
        /// SetCalculateApplicableTeethForWizardForceEnabled turns it to true.
        /// </summary>
        protected internal bool? _WizardManagerCreatedThisProcessor = null;
        protected internal bool _IsLastSceneOpenedWizardProcessor = false;
        protected           bool ProcessorBackupIgnoreTiltProjectMatrixChangesForToothPartTransformation = false;
        public              bool? ProcessorBackupDisposeShallDisposeAllLingeringToothParts = null;
        private Tuple<string, string, DentalData.PrinterPresetXML.MaterialPreset> _printerPresetBackup;
        public bool? ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = null;
        /// <summary>
        /// Set on the first activation and never cleared; Dispose reads it to decide whether to
        /// refresh tooth axis visualisation and queue the full garbage cleanup, so a processor that
        /// was never active skips that work.
        /// </summary>
        private bool m_WasActiveProcessorOnce;



        /// <summary>
        /// Null means unset, which the SetJawNeedSaveSceneFlagAfterAccept getter reads as true.
        /// </summary>
        private bool? _SetJawNeedSaveSceneFlagAfterAccept = null;

        public bool IsLastSceneOpenedWizardProcessor { get => _IsLastSceneOpenedWizardProcessor; }
        /// <summary>
        /// Back navigation without applicable teeth is allowed when there is no control type at
        /// all, when the control is the non-interactive control, or when the processor must run in
        /// the wizard; derived types may override this.
        /// </summary>
        public virtual bool WizardBackAllowedEvenWithoutApplicableTeeth =>
            ControlTypeName == null ||
            ControlTypeName == "DentalProcessorControls.NonInteractiveProcessorControl" ||
            ProcessorMustRunInWizard;


        public bool?  CalculateApplicableTeethForWizard { get => _WizardManagerCreatedThisProcessor; }
        public bool   WasSecretlyAddedToWizardHistory { get; internal set; } = false;
        public bool   WasRepeatedInWizard { get; internal set; } = false;
        public bool   MaySkipOnWizardBackDueToSecretlyAddedWizardStep { get; internal set; } = false;
        public bool   NeedsToBeSecretlyAddedToWizard { get; set; } = false;

        public void SetCalculateApplicableTeethForWizardForceEnabled() => _WizardManagerCreatedThisProcessor = true;

        /// <summary>
        /// Parts registered through
        /// DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup
        /// are held by weak reference, so registration alone keeps none of them alive; Dispose
        /// decides per part whether to dispose it.
        /// </summary>
        private List<WeakReference<ToothPart>> m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup = new List<WeakReference<ToothPart>>();

        public ProcessorFactory ProcessorFactory => _ProcessorFactory;
        public bool             IsActiveProcessor
        {
            get => m_IsActiveProcessor;
            set
            {
                // oldVal lets the session event below fire only on a false-to-true change, while
                // the lock handling further down runs on every assignment, even one that repeats
                // the current value.
                bool oldVal = m_IsActiveProcessor;

                m_IsActiveProcessor = value;

                // Only the first activation of this instance can start the checks, and the
                // _procasms set narrows that to once per processor assembly: HashSet.Add returns
                // false for an assembly already seen, so a second processor type from the same
                // assembly queues nothing.
                if(!m_WasActiveProcessorOnce && value)
                {
                    Assembly procAsm = GetType().Assembly;
                    lock(_procasms)
                    {
                        if(_procasms.Add(procAsm))
                        {
                            try
                            {
                                // The checks run on a thread-pool thread so activation does not
                                // wait on file reads; each step returns early when it fails, so
                                // the processor assembly's signature is looked at only after the
                                // executing assembly, the Viewer assembly and the host assembly
                                // have all passed.
                                System.Threading.ThreadPool.QueueUserWorkItem(xx =>
                                {
                                    if(!FileIntegrityCheck.Verify(Assembly.GetExecutingAssembly().Location, true))
                                        return;
                                    if(!FileIntegrityCheck.Verify(typeof(Viewer).Assembly.Location, false))
                                        return;
                                    if(!(AssemblySignature.IsTrusted(typeof(Viewer).Assembly.Location) ?? false))
                                        return;
                                    // The host is the assembly of the running WPF Application
                                    // type, or the entry assembly when no Application exists.
                                    Assembly hostAsm = Application.Current != null ? Application.Current.GetType().Assembly : Assembly.GetEntryAssembly();
                                    if(!(AssemblySignature.IsTrusted(hostAsm.Location) ?? false))
                                        return;
                                    AssemblySignature.IsTrusted(procAsm.Location);
                                });
                            }
                            catch { }
                        }
                    }
                }

                // Recorded after the check above, so the check block sees the state from before
                // this assignment.
                if(m_IsActiveProcessor)
                    m_WasActiveProcessorOnce = true;


                if(m_IsActiveProcessor != oldVal)
                    if(m_IsActiveProcessor)
                        DentalConfig.ErrorReporting.AddSessionEvent("IsActiveProcessor(" + GetType().ToString() + ")");





                try
                {
                    // Acquires the lock on activation when this processor forbids jaw movement,
                    // and releases it in every other case, including deactivation; the null checks
                    // keep repeated assignments from creating a second lock or disposing one
                    // twice. Changing JawMovementAllowed alone does not touch the lock; the change
                    // applies at the next assignment of IsActiveProcessor.
                    if(!JawMovementAllowed && m_IsActiveProcessor)
                    {
                        if(m_JawMovementLock == null)
                            m_JawMovementLock = new JawMovementLock();
                    }
                    else
                    {
                        if(m_JawMovementLock != null)
                        {
                            m_JawMovementLock.Dispose();
                            m_JawMovementLock = null;
                        }
                    }
                }
                catch(Exception e)
                {
                    // The message is chosen by the new active state, not by which branch above
                    // ran.
                    if(!m_IsActiveProcessor)
                        DentalConfig.ErrorReporting.HandleException(new Exception("Release JawMovementLock crashed", e), false);
                    else
                        DentalConfig.ErrorReporting.HandleException(new Exception("Acquire JawMovementLock crashed", e), false);
                }
            }
        }

        public bool JawMovementAllowed
        {
            get => m_JawMovementAllowed;
            set => m_JawMovementAllowed = value;
        }

        public AsyncAwaitHelper AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = null;

        /// <summary>
        /// The base returns null; derived types can override it to answer from the set of activated
        /// module ids.
        /// </summary>
        public virtual bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            return null;
        }

        public bool? OverrideIsCompatibleWithSmileDesignOpenFlag = null;

        public short DongleModuleID => m_DongleModuleID;

        protected short m_DongleModuleID;

        public bool KeepAliveOnControlHostDialogClose = false;

        protected bool _GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup = false;
        protected bool _GetPartForInputShouldIncludePartsFromCurrentProcessorBackup = false;

        private WeakReference m_SceneRef = null;
        private bool wasDisposed = false;

        private IProcessorBackup m_UndoActionBackup                        = null;
        private bool             m_interactivityRequired                   = true;
        private bool             m_modifiesOnlyOnePart                     = false;
        private bool             m_MultithreadAction                       = true;
        private ObjectPartInfo   m_StartLocationInfo                       = null;
        private List<Tooth>      m_teeth                                   = null;
        private List<Tooth>      m_ApplicableTeeth                        = null;
        private string           m_controlTypeName                         = null;
        private ToothProcessorException m_Exception                       = null;
        private bool             m_JawMovementAllowed                      = true;
        private JawMovementLock  m_JawMovementLock                         = null;
        private List<ConstructionParam> alreadyReportedParams              = null;
        private bool             m_IsActiveProcessor;

        public bool? WouldReattachExistingProcessorCallUndoActionForbidden = null!;
        private bool? _ProcessorMustRunInWizard = null;
        /// <summary>
        /// Every instance gets a fresh sequence number and starts inactive, with jaw movement
        /// allowed, interactivity required and multithreaded action on; the error state is reset
        /// through ProcessorExceptionReset.
        /// </summary>
        public IProcessor()
        {
            // Interlocked keeps the numbers distinct when processors are created on several
            // threads at once.
            _IProcessorInstanceCounter = Interlocked.Increment(ref g_IProcessorInstanceCounter);

            m_NumberOfMaximumThreadsIgnoringCPUCount = -1;

            wasDisposed = false;

            m_interactivityRequired    = true;
            m_modifiesOnlyOnePart      = false;
            m_MultithreadAction        = true;
            m_StartLocationInfo        = null;

            ProcessorExceptionReset();

            m_controlTypeName          = null;
            m_IsActiveProcessor        = false;
            m_JawMovementAllowed       = true;

            // Records the constructed processor type and its instance number under LastProcessor
            // in the error-reporting metadata, so a later report names the most recently created
            // processor.
            DentalConfig.ErrorReporting.AddMetaData("LastProcessor", GetType().ToString() + " ( IC= " + _IProcessorInstanceCounter.ToString() + " )", true);
            if(debug_IProcessorInstances)
                Trace.WriteLine("IProcessor-Constructor for ", GetType().ToString() + " ( IC= " + _IProcessorInstanceCounter.ToString() + " )");
        }

        #region IDisposable Support

        public bool WasDisposed => wasDisposed;
        #endregion

        public bool ThrowProcessorExceptionAutomatically = true;

        public static Type GetProcessorType(IProcessor proc) => proc?.GetType();
        /// <summary>
        /// Wraps the single type in a list; a null processor gives null rather than an empty list.
        /// </summary>
        public static List<Type> GetProcessorTypes(IProcessor proc)
        {
            if(proc == null)
                return null;
            return new List<Type> {GetProcessorType(proc)};
        }

        public virtual bool? GetAutoAcceptOnWizardClose()
        {
            return true;
        }

        /// <summary>
        /// Returns the distinct types in first-seen order, e.g. [A, B, A] gives [A, B]. A null
        /// entry adds one null Type, because GetProcessorType returns null for it; a null list
        /// gives null.
        /// </summary>
        public static List<Type> GetProcessorTypes(List<IProcessor> processors)
        {
            if(processors == null)
                return null;
            List<Type> ret = new List<Type>();
            foreach(IProcessor proc in processors)
            {
                Type procType = GetProcessorType(proc);
                if(!ret.Contains(procType))
                    ret.Add(procType);
            }
            return ret;
        }

        public virtual bool SetJawNeedSaveSceneFlagAfterAccept
        {
            // Reads as true until a value is set explicitly.
            get => _SetJawNeedSaveSceneFlagAfterAccept ?? true;
            set
            {
                _SetJawNeedSaveSceneFlagAfterAccept = value;
            }
        }
        public virtual bool SetJawNeedSaveSceneFlagAfterReject
        {
            get => false;
        }

        /// <summary>
        /// Keyed by part, so repeated enqueues for one part between cleanups keep only the last
        /// arguments and raise a single event for that part. Dispose sets this to null.
        /// </summary>
        [NonSerialized]
        private Dictionary<ToothPart, OnToothPartChangedEventArgs> _ToothPartMeshModifiedEvents = new Dictionary<ToothPart, OnToothPartChangedEventArgs>();

        internal int _HighPriorityDefault = 1;

        public bool AllowMultiDie=true;

        protected ProcessorAsyncSettings m_asyncSettings = new ProcessorAsyncSettings();

        /// <summary>
        /// Stores nothing once Dispose has nulled the dictionary, and ignores null or disposed
        /// parts; the dictionary is locked here and in ToothPartMeshModifiedEventsCleanup for every
        /// access.
        /// </summary>
        public void EnqueueToothPartMeshModifiedEvent(ToothPart tp, OnToothPartChangedEventArgs args)
        {
            if(_ToothPartMeshModifiedEvents == null)
                return;
            if(tp == null)
                return;
            if(tp.IsDisposedViewerObject)
                return;
            lock(_ToothPartMeshModifiedEvents)
            {
                _ToothPartMeshModifiedEvents[tp] = args;
            }
        }

        public void ToothPartMeshModifiedEventsCleanup(bool raiseEvents)
        {
            // During a hard shutdown the pending events are neither raised nor cleared.
            if(DentalConfig.ConfigBase.HasHardShutdownStarted)
                return;

            if(_ToothPartMeshModifiedEvents != null)
            lock(_ToothPartMeshModifiedEvents)
            {
                if(raiseEvents)
                {
                    foreach(ToothPart tp in _ToothPartMeshModifiedEvents.Keys)
                    {
                        if(tp == null)
                            continue;
                        // A part disposed after it was queued is skipped when the events are
                        // raised.
                        if(tp.IsDisposedViewerObject)
                            continue;

                        tp.RaiseOnToothPartMeshModified(_ToothPartMeshModifiedEvents[tp]);
                    }
                }
                // Cleared whether or not the events were raised, so calling with false drops them.
                _ToothPartMeshModifiedEvents.Clear();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (debug_IProcessorInstances)
                Trace.WriteLine("IProcessor-base.Dispose (wasDisposed=" + wasDisposed.ToString() + ") for ", GetType().ToString() + " ( IC= " + _IProcessorInstanceCounter.ToString() + " )");

            // Runs on every call, including repeated ones, because it sits outside the wasDisposed
            // guard; nulling the dictionary afterwards turns later enqueues and cleanups into
            // no-ops.
            ToothPartMeshModifiedEventsCleanup(true);
            _ToothPartMeshModifiedEvents = null;

            // Only the first Dispose(true) call releases resources; Dispose(false) skips this
            // block entirely.
            if(disposing && !wasDisposed)
            {
                wasDisposed = true;

                // Controlled by an application setting; runs before the undo backup and tooth
                // references are dropped.
                if(ApplicationSettings.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogInIProcessorDispose)
                    DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog();

                if(m_UndoActionBackup != null)
                {
                    // Before the backup is disposed, its parts are registered for the
                    // lingering-part sweep below, which disposes only the ones left unused. A
                    // failure here is reported, and the backup is still disposed.
                    if(ProcessorBackupDisposeShallDisposeAllLingeringToothParts ?? false)
                    {
                        try
                        {
                            List<ToothPart> tps = m_UndoActionBackup.PartsInThisBackup;
                            if(tps != null)
                                foreach(var tp in tps)
                                    DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup(tp);
                        }
                        catch(Exception e)
                        {
                            DentalConfig.ErrorReporting.HandleException(new Exception("ProcessorBackupDisposeShallDisposeAllLingeringToothParts crash", e));
                        }
                    }

                    m_UndoActionBackup.Dispose();
                    m_UndoActionBackup = null;
                }

                if(m_teeth != null)
                {
                    // Axis visualisation is forced only when the processor was active at least
                    // once, no hard shutdown has started, the call is on the dispatcher thread and
                    // no async tasks are running.
                    if(m_WasActiveProcessorOnce && !DentalConfig.ConfigBase.HasHardShutdownStarted && Dispatcher != null && Dispatcher.CheckAccess() && DentalConfig.AsyncAwaitHelperBase.TotalAsyncTasksRunning == 0)
                    {
                        foreach(Tooth t in m_teeth)
                        {
                            t.UpdateAxisVisualizationDeferredForceNow();
                        }
                    }
                    m_teeth = null;
                }
                if(m_ApplicableTeeth != null)
                {
                    m_ApplicableTeeth = null;
                }
                m_Exception = null;
                m_StartLocationInfo = null;


                // A registered part is disposed only if it is still alive, not yet disposed, not
                // added to the viewer, not attached to a tooth and not held in any backup. A
                // failure stops the remaining sweep and is reported.
                if(m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup != null && m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup.Count > 0)
                    try
                    {
                        foreach(var weak in m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup)
                        {
                            if(weak == null)
                                continue;
                            if(!weak.TryGetTarget(out var tp))
                                continue;
                            if(tp == null)
                                continue;
                            if(tp.IsDisposedViewerObject)
                                continue;
                            if(tp.IsAddedToViewer)
                                continue;
                            if(tp.Tooth != null)
                                continue;
                            if(ToothPartBackup.IsInAnyBackup(tp))
                                continue;

                            tp.Dispose();
                        }
                    }
                    catch(Exception e)
                    {
                        DentalConfig.ErrorReporting.HandleException(new Exception("DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup crash", e));
                    }
                 

                // The garbage cleanup is only queued here, so it runs later on the dispatcher,
                // after Dispose returns.
                if(m_WasActiveProcessorOnce)
                {
                    FullGarbageCollectorCleanupInvoke();

                    Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
                }
            }

            // Outside the guard, so every Dispose call leaves the processor inactive; the setter
            // then releases any jaw-movement lock.
            IsActiveProcessor = false;
        }

        /// <summary>
        /// Sets the running flag for the duration of the collection, so an Invoke during it queues
        /// nothing, and clears it afterwards.
        /// </summary>
        public static void FullGarbageCollectorCleanup()
        {
            _FullGarbageCollectorCleanupInvokeRunning = true;
            Viewer.GarbageCollector();
            _FullGarbageCollectorCleanupInvokeRunning = false;
        }

        /// <summary>
        /// Clearing the flag makes an already queued callback skip the collection.
        /// </summary>
        public static void FullGarbageCollectorCleanupInvokeCancel()
        {
            _FullGarbageCollectorCleanupInvokeRunning = false;
        }

        /// <summary>
        /// The running flag stays true from queueing until the collection runs or is cancelled, so
        /// repeated calls in the meantime queue only one callback, at Input priority on the
        /// application dispatcher. Nothing is queued once the dispatcher or the application is
        /// shutting down.
        /// </summary>
        public static void FullGarbageCollectorCleanupInvoke()
        {
            if(!_FullGarbageCollectorCleanupInvokeRunning)
            {
                try
                {
                    _FullGarbageCollectorCleanupInvokeRunning = true;
                    Application app = Application.Current;
                    if(app != null && app.Dispatcher != null && !app.Dispatcher.HasShutdownStarted && !DentalConfig.ConfigBase.HasHardShutdownStarted)
                        app.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action) (() =>
                                                                                       {
                                                                                           if(_FullGarbageCollectorCleanupInvokeRunning)
                                                                                           {
                                                                                               try
                                                                                               {
                                                                                                   FullGarbageCollectorCleanup();
                                                                                               }
                                                                                               catch { }
                                                                                           }
                                                                                       }));
                }
                catch(Exception e)
                {
                    DentalConfig.ErrorReporting.HandleException(e, true);
                }
            }
        }

        /// <summary>
        /// Only records the part weakly; whether it is disposed is decided when this processor is
        /// disposed. Null parts are ignored.
        /// </summary>
        public void DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup(ToothPart tp)
        {
            if(tp == null)
                return;
            if(m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup == null)
                return;
            lock(m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup)
                m_DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup.Add(new WeakReference<ToothPart>(tp));
        }

        public void Dispose()
        {
            if (debug_IProcessorInstances)
                Trace.WriteLine("IProcessor-Dispose (wasDisposed=" + wasDisposed.ToString() + ") for ", GetType().ToString() + " ( IC= " + _IProcessorInstanceCounter.ToString() + " )");

            Dispose(true);
        }

        /// <summary>
        /// Held weakly so the processor does not keep a closed scene alive.
        /// </summary>
        public void SetScene(Scene scene)
        {
            if(scene == null)
                m_SceneRef = null;
            else m_SceneRef = new WeakReference(scene);
        }

        public Scene GetScene()
        {
            // A collected scene clears the reference so the fallback below can find a live one.
            if(m_SceneRef != null)
            {
                Scene scn = m_SceneRef.Target as Scene;
                if(scn != null)
                    return scn;
                else m_SceneRef = null;
            }

            // Fallback: the scene of the first non-disposed part on any applicable tooth, cached
            // for later calls. Gives null when there are no applicable teeth or no live parts.
            if(ApplicableTeeth == null)
                return null;
            foreach(Tooth t in ApplicableTeeth)
            {
                if(t != null)
                    foreach(ToothPart tp in t.Parts)
                    {
                        if(tp != null)
                            if(!tp.IsDisposedViewerObject)
                            {
                                m_SceneRef = new WeakReference(tp.Scene);
                                return tp.Scene;
                            }
                    }
            }

            return null;
        }

        /// <summary>
        /// Stores the start location for the core overload and discards the priority it reports.
        /// </summary>
        public List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ObjectPartInfo startLocationInfo)
        {
            int dummyPriority = 0;
            m_StartLocationInfo = startLocationInfo;
            return GetApplicableTeeth(tryTeeth, ref dummyPriority);
        }

        /// <summary>
        /// Keeps whatever start location an earlier call stored; the priority is discarded.
        /// </summary>
        public List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth)
        {
            int dummyPriority = 0;
            return GetApplicableTeeth(tryTeeth, ref dummyPriority);
        }

        public List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ObjectPartInfo startLocationInfo, ref int priority)
        {
            m_StartLocationInfo = startLocationInfo;
            return GetApplicableTeeth(tryTeeth, ref priority);
        }


        public virtual bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth) => null;

        /// <summary>
        /// Delegates to SetParameterForTooth with the parameter as passed.
        /// </summary>
        public virtual void SetConstructionParam(Tooth t, ConstructionParam param, double? v)
        {
            SetParameterForTooth(t, param, v);
        }

        /// <summary>
        /// For each input part shared by more than one tooth, the first of its teeth with a value
        /// set for a parameter gives that value to the others. Example: a part on teeth 11, 12 and
        /// 13 where only 12 has the parameter at 0.3 leaves all three at 0.3; parts on one tooth,
        /// and parameters set on none of its teeth, are left as they are.
        /// </summary>
        public virtual void SetConstructionParamFromFirstToothToOtherTeethAccordingToGetPartForInput(ConstructionParamCollection paramOrParams)
        {
            List<ToothPart> parts = GetAllPartsForInput(true);
            foreach(var tp in parts)
            {
                var teeth = tp.Teeth;
                if(teeth.Count > 1)
                {
                    foreach(ConstructionParam param in paramOrParams)
                    {
                        var t = teeth.FirstOrDefault(tx => GetConstructionParamIfSet(tx, param) != null);
                        if(t != null)
                        {
                            var val = GetConstructionParamIfSet(t, param);
                            if(val != null)
                                foreach(var lt in teeth)
                                {
                                    if(lt != t)
                                        SetConstructionParam(lt, param, val);
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These accessors read under the name from DerivedProcessorConstructionParamName, so a
        /// processor with a derived mapping reads its own copy while callers still pass base names.
        /// </summary>
        public virtual double GetConstructionParam(Tooth t, ConstructionParam param)
        {
            return t.GetConstructionParam(DerivedProcessorConstructionParamName(param), false);
        }

        public virtual double GetConstructionParamMinimum(Tooth t, ConstructionParam param)
        {
            return t.GetConstructionParamMinimum(DerivedProcessorConstructionParamName(param));
        }

        public virtual double GetConstructionParamMaximum(Tooth t, ConstructionParam param)
        {
            return t.GetConstructionParamMaximum(DerivedProcessorConstructionParamName(param));
        }
        public virtual double? GetConstructionParamIfSet(Tooth t, ConstructionParam param)
        {
            return t.GetConstructionParamIfSet(DerivedProcessorConstructionParamName(param), false);
        }

        public virtual IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary => null;
        /// <summary>
        /// Maps through the dictionary when it holds the parameter, e.g. an entry P to Q gives Q;
        /// without an entry, or with no dictionary, the parameter comes back unchanged.
        /// </summary>
        public virtual ConstructionParam DerivedProcessorConstructionParamName(ConstructionParam param)
        {
            if(DerivedProcessorConstructionParamDictionary != null)
                if(DerivedProcessorConstructionParamDictionary.TryGetValue(param, out var x))
                    return x;
            
            return param;
        }

        /// <summary>
        /// Seeds each derived parameter from its base on every tooth (the applicable teeth by
        /// default); entries that map a parameter to itself are skipped, and nothing happens
        /// without a dictionary.
        /// </summary>
        public virtual void DerivedProcessorGenerateMissingConstructionParams(List<Tooth> Teeth = null)
        {
            var dict = DerivedProcessorConstructionParamDictionary;
            if(dict == null)
                return;
            if(Teeth == null)
                Teeth = ApplicableTeeth;

            foreach(Tooth t in Teeth)
            {
                foreach(var baseParam in dict.Keys)
                {
                    var derivedParam = dict[baseParam];
                    if(baseParam != derivedParam)
                    {
                        bool hasVal = false;
                        double baseValue = t.GetConstructionParam(baseParam, false);
                        double? derivedValue = t.GetConstructionParamIfSet(derivedParam, false);
                        if(derivedValue == null)
                        {
                            // A value in DefaultParameters counts as present, so a derived
                            // parameter with a default is not overwritten by the base value.
                            derivedValue = DefaultParameters.GetIfExists(derivedParam);
                        }
                        hasVal = derivedValue != null;

                        if(!double.IsNaN(baseValue))
                        {
                            // Copies the base value only when the derived one is missing or NaN,
                            // e.g. base 0.5 with derived unset and no default sets derived to 0.5,
                            // while derived 0.7 stays 0.7.
                            if(!hasVal || double.IsNaN(derivedValue ?? double.NaN))
                                t.SetConstructionParam(derivedParam, baseValue);
                        }

                        // Minimum, maximum and step size are copied in the same way, each only
                        // where the derived limit is NaN and the base one is not.
                        double baseMin= t.GetConstructionParamMinimumOrNaN(baseParam);
                        double derivedMin= t.GetConstructionParamMinimumOrNaN(derivedParam);
                        if(!double.IsNaN(baseMin) && double.IsNaN(derivedMin))
                            t.SetConstructionParamMinimum(derivedParam, baseMin);

                        double baseMax = t.GetConstructionParamMaximumOrNaN(baseParam);
                        double derivedMax = t.GetConstructionParamMaximumOrNaN(derivedParam);
                        if(!double.IsNaN(baseMax) && double.IsNaN(derivedMax))
                            t.SetConstructionParamMaximum(derivedParam, baseMax);

                        double baseStep = t.GetConstructionParamStepSizeOrNaN(baseParam);
                        double derivedStep = t.GetConstructionParamStepSizeOrNaN(derivedParam);
                        if(!double.IsNaN(baseStep) && double.IsNaN(derivedStep))
                            t.SetConstructionParamStepSize(derivedParam, baseStep);

                    }
                }
            }
        }

        public virtual double? GetCommonParameterForApplicableTeeth(ConstructionParam param)
        {
            // Looks up the derived name before comparing values across the applicable teeth.
            return GetCommonParameterForTeeth(ApplicableTeeth, DerivedProcessorConstructionParamName(param));
        }

        /// <summary>
        /// Returns the smallest positive step size among the teeth, ignoring NaN and non-positive
        /// steps, e.g. steps 0.1, NaN and 0.05 give 0.05. Returns null for an empty list or when no
        /// tooth has a usable step.
        /// </summary>
        static public double? GetLowestParameterStepSizeForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            double? vmin = null;
            if(teeth.Count == 0)
                return vmin;

            foreach(Tooth t in teeth)
            {
                double? val = t.GetConstructionParamStepSizeOrNaN(param);
                if(!double.IsNaN(val.Value) && val.Value > 0)
                    if(vmin == null || vmin.Value > val.Value)
                        vmin = val;
            }
            return vmin;
        }

        static public double GetLowestParameterMaximumForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if(teeth.Count == 0) return double.NaN;
            // NaN maxima never pass the comparison, so they are ignored; if every tooth gives NaN,
            // the result is double.MaxValue. The three helpers below work the same way with their
            // own start value.
            double vmax = double.MaxValue;
            foreach(Tooth t in teeth)
            {
                double val = t.GetConstructionParamMaximum(param);
                if(val < vmax)
                    vmax = val;
            }
            return vmax;
        }

        static public double GetHighestParameterMaximumForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if(teeth.Count == 0) return double.NaN;
            double vmax = double.MinValue;
            foreach(Tooth t in teeth)
            {
                double val = t.GetConstructionParamMaximum(param);
                if(val > vmax)
                    vmax = val;
            }
            return vmax;
        }

        static public double GetLowestParameterMinimumForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if(teeth.Count == 0) return double.NaN;
            double vmin = double.MaxValue;
            foreach(Tooth t in teeth)
            {
                double val = t.GetConstructionParamMinimum(param);
                if(val < vmin)
                    vmin = val;
            }
            return vmin;
        }

        static public double GetHighestParameterMinimumForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if(teeth.Count == 0) return double.NaN;
            double vmin = double.MinValue;
            foreach(Tooth t in teeth)
            {
                double val = t.GetConstructionParamMinimum(param);
                if(val > vmin)
                    vmin = val;
            }
            return vmin;
        }

        /// <summary>
        /// Returns the value only when every tooth holds the same one, e.g. 0.5, 0.5 gives 0.5 and
        /// 0.5, 0.6 gives null. Null or empty lists give null.
        /// </summary>
        static public double? GetCommonParameterForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if(teeth.IsNullOrEmpty()) return null;
            
            double? commonValue = teeth[0].GetConstructionParam(param, false);
            foreach(Tooth t in teeth)
            {
                // A NaN value never compares equal, so NaN on any tooth makes the result null.
                if(t.GetConstructionParam(param, false) != commonValue)
                    return null;
            }

            return commonValue;
        }

        /// <summary>
        /// Returns the first tooth's old stored value from hidden storage, but only if every
        /// tooth's current value equals it, e.g. old 0.4 with current values 0.4, 0.4 gives 0.4,
        /// and current 0.4, 0.5 gives null. Returns null for an empty list or when the first tooth
        /// has no stored value.
        /// </summary>
        static public double? GetCommonOldStoredConstructionParamFromHiddenStorageForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if(teeth.Count == 0) return null;

            double? commonOldValue = teeth[0].LoadOldStoredConstructionParamFromHiddenStorage(param);
            
            if(commonOldValue == null)
                return null;

            foreach(Tooth t in teeth)
            {
                double val = t.GetConstructionParam(param, false);
                if(val != commonOldValue.GetValueOrDefault())
                    return null;
            }

            return commonOldValue;
        }







        [DllImport("kernel32.dll", EntryPoint="CreateFile", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nuint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Adds the parameter, under its derived name, to the undo backup of each given tooth when
        /// GetModifiedConstructionParameters does not list it. This path needs m_UndoActionBackup
        /// to hold a backup for each tooth.
        /// </summary>
        void EnsureParamIsInBackup(ConstructionParam param, IEnumerable<Tooth> teeth)
        {
            param = DerivedProcessorConstructionParamName(param);
            if(!GetModifiedConstructionParameters().Contains(param))
            {
                if(ApplicationSettings.DebugConstructionParamBackups)
                {
                    // Each missing parameter is reported once per processor instance;
                    // alreadyReportedParams remembers the ones already reported.
                    if(alreadyReportedParams == null || !alreadyReportedParams.Contains(param))
                    {
                        // With a non-zero Viewer.CustomerID the problem goes to error reporting;
                        // otherwise a Trace.Assert fires.
                        if(Viewer.CustomerID!= 0)
                        {
                            DentalConfig.ErrorReporting.HandleException(new Exception("ConstructionParam: " + param.ToString() + "\nchanged by processor: " + GetType()?.ToString() + "but param is in no backup."));
                        }
                        else
                        {
                            Trace.Assert(false, "ConstructionParam: " + param.ToString() + "\nchanged by processor: " + GetType()?.ToString() + "\n,but param is in no backup. \nDear Developer: please add any ConstructionParams changed by processor to GetModifiedConstructionParameters(), \nConstructionParam: ");
                        }
                        if(alreadyReportedParams == null)
                            alreadyReportedParams = new List<ConstructionParam>();

                        alreadyReportedParams.Add(param);
                    }
                }

                // Adds the parameter only where the tooth backup lacks it, so repeated calls add
                // nothing twice.
                foreach(Tooth t in teeth)
                {
                    ToothBackup backup = m_UndoActionBackup.GetBackup(t);
                    if(!backup.IsConstructionParamInBackup(param))
                        backup.AddConstructionParamToBackup(param);
                }
            }
        }

        public bool TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = false;
        /// <summary>
        /// Per-tooth caches mapping each part type to a bool? result, kept separately for input
        /// parts and modified parts.
        /// </summary>
        protected Dictionary<Tooth, Dictionary<ToothPartType, bool?>> _TreatmentPlanOptionInteractiveSessionStoreResultsInCache_InputParts = null;
        protected Dictionary<Tooth, Dictionary<ToothPartType, bool?>> _TreatmentPlanOptionInteractiveSessionStoreResultsInCache_ModifiedParts = null;
                public bool TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts_CacheInUndoActionStoreBackupCallAutomatically = true;
    }

}
