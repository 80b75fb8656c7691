/*
 * Base class for the WPF controls that host a processor: it holds the processor, the factory and
 * window handles, and the busy, async and wizard settings the host reads. Accept, reject and
 * terminate state lives in three flags whose setters raise OnStatusChanged only on a real change,
 * each time passing a snapshot of all three. Synchronous prepare, accept, reject and reattach have
 * working defaults, while their Async twins fail with NotSupportedException unless overridden,
 * which ImplementsAnyAsync detects by reflection. Save-scene hooks are protected virtuals reached
 * through internal wrappers. Save/Restore pairs snapshot the visibility and opacity of the
 * processor's jaw parts so they can be written back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// Base of the controls that drive a processor on screen (prepare, accept, cancel, busy state).
    /// </summary>
    public abstract partial class IProcessorControl : UserControl
    {
        /// <summary>
        /// Carries the three status flags as they stood when the event was raised, so a handler
        /// sees all of them together even if only one changed.
        /// </summary>
        public class StatusChangedEventArgs : EventArgs
        {
            public StatusChangedEventArgs(bool acceptEnabled, bool rejectEnabled, bool terminated)
            {
                AcceptEnabled = acceptEnabled;
                RejectEnabled = rejectEnabled;
                Terminated = terminated;
            }

            public bool AcceptEnabled { get; }

            public bool RejectEnabled { get; }

            public bool Terminated { get; }
        }

        public delegate void StatusChangedEventHandler(object sender, StatusChangedEventArgs e);

        /// <summary>
        /// While alive, the control's busy display stays shown (KeepBusyControlActive); holds nest.
        /// </summary>
        public class IProcessorControlKeepBusyControlActiveLock : IDisposable
        {
            private IProcessorControl _control;

            /// <summary>
            /// Counts one hold on the given control; a null control makes a lock that changes
            /// nothing. Interlocked keeps the count right when locks are made and released on
            /// different threads.
            /// </summary>
            public IProcessorControlKeepBusyControlActiveLock(IProcessorControl control)
            {
                _control = control;
                if (_control != null)
                    System.Threading.Interlocked.Increment(ref _control._keepBusyControlActiveCount);
            }

            public void Dispose()
            {
                // Swapping the field to null first makes Dispose idempotent: a second call finds
                // null and does not decrement again, so one lock can never release another lock's
                // hold.
                var control = System.Threading.Interlocked.Exchange(ref _control, null);
                if (control != null)
                    System.Threading.Interlocked.Decrement(ref control._keepBusyControlActiveCount);
            }
        }

        private int _keepBusyControlActiveCount;

        /// <summary>
        /// True while at least one lock is undisposed; e.g. two locks taken and one disposed leave
        /// the count at 1, so the busy display stays active.
        /// </summary>
        public bool KeepBusyControlActive => _keepBusyControlActiveCount > 0;

        /// <summary>
        /// Set by the host while Smile Design is open.
        /// </summary>
        public static SmileDesignInterface CurrentSmileDesignInterface { get; set; }

        /// <summary>
        /// Comparing with true treats a missing interface the same as a closed Smile Design.
        /// </summary>
        public static bool IsSmileDesignOpen => CurrentSmileDesignInterface?.IsSmileDesignOpen == true;

        public ProcessorFactory _ProcessorFactory;

        public object _DentalCADWindow;

        public event StatusChangedEventHandler OnStatusChanged;

        private IProcessor _processor;

        public virtual IProcessor Processor
        {
            get { return _processor; }
            set { _processor = value; }
        }

        public virtual string Title
        {
            get
            {
                // With no processor the shared default title key is used; otherwise the key is the
                // runtime type's full name plus ".Title", so a processor of type
                // DentalProcessors.X reads DentalProcessors.X.Title.
                if (Processor == null)
                    return DentalConfig.ConfigBase.Translation["DefaultProcessor.Title"];
                return DentalConfig.ConfigBase.Translation[Processor.GetType().ToString() + ".Title"];
            }
        }

        public virtual Jaw GetJaw()
        {
            return Processor?.GetJaw();
        }

        public virtual Scene GetScene()
        {
            return Processor?.GetScene();
        }

        public IBusyControl BusyControl { get; set; }

        public string BusyDescription { get; set; }

        public AsyncAwaitHelper AsyncAwaitHelper { get; set; }

        /// <summary>
        /// False when no helper is set as well as when one is set but not running.
        /// </summary>
        public bool AsyncAwaitHelperIsAlreadyInitializedAndRunning => AsyncAwaitHelper != null && AsyncAwaitHelper.IsRunning;

        public bool IsInsideWizard { get; set; }

        #region status

        private bool _acceptEnabled = true;
        private bool _rejectEnabled = true;
        private bool _terminated;

        public bool AcceptEnabled
        {
            get { return _acceptEnabled; }
            set
            {
                // Assigning the current value raises nothing, so handlers see one event per real
                // change; the same holds for RejectEnabled and Terminated.
                if (_acceptEnabled != value)
                {
                    _acceptEnabled = value;
                    RaiseOnStatusChanged();
                }
            }
        }

        public bool RejectEnabled
        {
            get { return _rejectEnabled; }
            set
            {
                if (_rejectEnabled != value)
                {
                    _rejectEnabled = value;
                    RaiseOnStatusChanged();
                }
            }
        }

        /// <summary>
        /// A change also copies the value into TerminationPending.
        /// </summary>
        public bool Terminated
        {
            get { return _terminated; }
            set
            {
                if (_terminated != value)
                {
                    _terminated = value;
                    TerminationPending = value;
                    RaiseOnStatusChanged();
                }
            }
        }

        public bool TerminationPending { get; set; }

        /// <summary>
        /// Each call builds a fresh snapshot of the current flags; with no subscribers nothing
        /// happens.
        /// </summary>
        protected void RaiseOnStatusChanged()
        {
            OnStatusChanged?.Invoke(this, new StatusChangedEventArgs(AcceptEnabled, RejectEnabled, Terminated));
        }

        #endregion

        #region prepare, accept, reject

        /// <summary>
        /// Finds the public method by name on the runtime type and compares its declaring type with
        /// that of its base definition. In a derived control that overrides AcceptAsync these are
        /// the derived class and IProcessorControl, so they differ and the result is true. A name
        /// with no public method makes GetMethod return null and the next line throw.
        /// </summary>
        private bool Overrides(string methodName)
        {
            var method = GetType().GetMethod(methodName);
            return method.GetBaseDefinition().DeclaringType != method.DeclaringType;
        }

        /// <summary>
        /// Setting an AsyncAwaitHelper counts as async use even when none of the four async methods
        /// is overridden.
        /// </summary>
        public virtual bool ImplementsAnyAsync => Overrides("AcceptAsync") || Overrides("RejectAsync") || Overrides("PrepareControlActionAsync") || Overrides("ReattachExistingProcessorAsync") || AsyncAwaitHelper != null;

        public virtual void PrepareControlAction()
        {
        }

        /// <summary>
        /// The async defaults return a faulted task, so awaiting one that a derived control does
        /// not override throws NotSupportedException; ImplementsAnyAsync reports whether any of
        /// them is overridden.
        /// </summary>
        public virtual async Task PrepareControlActionAsync()
        {
            await Task.FromException(new NotSupportedException());
        }

        public virtual bool Accept()
        {
            return true;
        }

        public virtual async Task<bool> AcceptAsync()
        {
            return await Task.FromException<bool>(new NotSupportedException());
        }

        /// <summary>
        /// The default reject undoes the processor's action.
        /// </summary>
        public virtual bool Reject()
        {
            // With no processor nothing is undone, yet the reject still reports success.
            if (Processor != null)
                Processor.UndoAction();
            return true;
        }

        public virtual async Task<bool> RejectAsync()
        {
            return await Task.FromException<bool>(new NotSupportedException());
        }

        /// <summary>
        /// Only swaps the processor; the visibility and opacity snapshots taken for the previous
        /// one stay as they are.
        /// </summary>
        public virtual void ReattachExistingProcessor(IProcessor processor)
        {
            Processor = processor;
        }

        public virtual async Task ReattachExistingProcessorAsync(IProcessor processor)
        {
            await Task.FromException(new NotSupportedException());
        }

        /// <summary>
        /// Returns true if the control writes parts to disk on accept.
        /// </summary>
        public virtual bool? DoesControlWriteDataToHardDiscOnAccept(bool askUserQuestion)
        {
            // The base control reports that it writes nothing, whatever askUserQuestion says.
            return false;
        }

        #endregion

        #region save scene

        /// <summary>
        /// Null: no scene is auto-saved after this control.
        /// </summary>
        public virtual string AutoSaveScenePostFix => null;

        public virtual bool AutoSaveSceneAllowed => true;

        /// <summary>
        /// The setter is protected, so code outside the hierarchy goes through
        /// DisableSaveScenePromptInternalSet; an override of the property also receives that value.
        /// </summary>
        public virtual bool DisableSaveScenePrompt { get; protected set; }

        public void DisableSaveScenePromptInternalSet(bool value)
        {
            DisableSaveScenePrompt = value;
        }

        public virtual bool AllowSaveSceneInCurrentState => true;

        public virtual bool? SaveSceneShallRememberWhenThisControlWasOpen { get; set; }

        protected virtual void OnSaveSceneEnd(object sender, EventArgs e)
        {
        }

        protected virtual void OnSaveSceneStart(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returning false refuses the save, and a derived control may then put its reason into
        /// optionalCancelReason. The base always allows it.
        /// </summary>
        protected virtual bool OnSaveSceneInvocation(ref string optionalCancelReason)
        {
            return true;
        }

        /// <summary>
        /// These internal wrappers let the assembly's save-scene code call the protected hooks
        /// while still reaching any derived override.
        /// </summary>
        internal void OnSaveSceneEndInternal(object sender, EventArgs e) => OnSaveSceneEnd(sender, e);

        internal void OnSaveSceneStartInternal(object sender, EventArgs e) => OnSaveSceneStart(sender, e);

        internal bool OnSaveSceneInvocationInternal(ref string optionalCancelReason) => OnSaveSceneInvocation(ref optionalCancelReason);

        #endregion

        #region visibility, opacity and mouse collider backup

        private Dictionary<ToothPart, bool> m_Visibilities;
        private Dictionary<ViewerObject, bool> m_VisibilitiesViewerObjects;
        private Dictionary<ToothPart, double> m_Opacities;
        private Dictionary<ViewerObject, double> m_OpacitiesViewerObjects;

        /// <summary>
        /// The jaw is taken from the first applicable tooth only. Null means no processor or no
        /// teeth, and the Save methods then keep whatever they stored earlier.
        /// </summary>
        private List<ToothPart> AllPartsOfProcessorJaw()
        {
            if (Processor == null || Processor.ApplicableTeeth.Count < 1)
                return null;
            return Processor.ApplicableTeeth.First().Jaw.AllParts.ToList();
        }

        private List<ViewerObject> GroupedViewerObjects()
        {
            var scene = GetScene();
            if (scene == null)
                return new List<ViewerObject>();
            // Tooth parts are left out because the jaw's part snapshot already covers them, so
            // only grouped non-part objects are kept. Without a scene the list is empty.
            return scene.ViewerObjects.Where(v => !string.IsNullOrEmpty(v.VisibilityGroupName) && !(v is ToothPart)).ToList();
        }

        /// <summary>
        /// Saves the visibility of the jaw's parts (and of the viewer objects of the group selector).
        /// </summary>
        public void SaveVisibilityFlags(bool alsoSaveForViewerObjectsVisibleInGroupSelector)
        {
            var parts = AllPartsOfProcessorJaw();
            if (parts == null)
                return;
            // Replaces any earlier part snapshot; when the flag is false, the viewer object
            // snapshot from an earlier call is kept.
            m_Visibilities = parts.ToDictionary(p => p, p => p.Visible);
            if (alsoSaveForViewerObjectsVisibleInGroupSelector)
                m_VisibilitiesViewerObjects = GroupedViewerObjects().ToDictionary(v => v, v => v.Visible);
        }

        public void RestoreVisibilityFlags(bool alsoRestoreForViewerObjectsVisibleInGroupSelector)
        {
            // Snapshots are not cleared after restoring, so the same state can be restored again;
            // a restore before any save does nothing.
            if (m_Visibilities != null)
                foreach (var entry in m_Visibilities)
                    entry.Key.Visible = entry.Value;
            if (alsoRestoreForViewerObjectsVisibleInGroupSelector && m_VisibilitiesViewerObjects != null)
                foreach (var entry in m_VisibilitiesViewerObjects)
                    entry.Key.Visible = entry.Value;
        }

        /// <summary>
        /// Saves the opacity of the jaw's parts (and of the viewer objects of the group selector).
        /// </summary>
        public void SaveTransparencyAndMouseColliderFlag(bool alsoSaveForViewerObjectsVisibleInGroupSelector)
        {
            var parts = AllPartsOfProcessorJaw();
            if (parts == null)
                return;
            // Only the Opacity of each part is stored; restoring writes those values back the same
            // way the visibility pair does.
            m_Opacities = parts.ToDictionary(p => p, p => p.Opacity);
            if (alsoSaveForViewerObjectsVisibleInGroupSelector)
                m_OpacitiesViewerObjects = GroupedViewerObjects().ToDictionary(v => v, v => v.Opacity);
        }

        public void RestoreTransparencyAndMouseColliderFlag(bool alsoRestoreForViewerObjectsVisibleInGroupSelector)
        {
            if (m_Opacities != null)
                foreach (var entry in m_Opacities)
                    entry.Key.Opacity = entry.Value;
            if (alsoRestoreForViewerObjectsVisibleInGroupSelector && m_OpacitiesViewerObjects != null)
                foreach (var entry in m_OpacitiesViewerObjects)
                    entry.Key.Opacity = entry.Value;
        }

        /// <summary>
        /// A derived control sets its default visibilities and opacities here; this base has none.
        /// </summary>
        public virtual void ApplyDefaultVisibilitiesOpacitiesAndMouseColliderStates()
        {
        }

        #endregion
    }
}
