/*
 * Maintains temporary render copies of tooth parts on a jaw. For each part whose type is among the
 * given types and which touches the given teeth, a RenderCopyInfo snapshots the part's mesh,
 * material, effect and transform into a separate ViewerObject, and holds a DisappearLock that
 * hides the original. UpdateRenderCopies prunes entries for parts that were disposed or removed,
 * then refreshes a copy only when its part's LastChangedTimeInMs has advanced. Toggle(true)
 * refreshes the copies, subscribes to jaw part changes, and shows the copies in place of the
 * originals; Toggle(false) unsubscribes and releases the locks. Dispose toggles off and disposes
 * every entry.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DentalHelperLib
{
    public class TemporaryRenderCopies : IDisposable
    {
        private IEnumerable<Tooth> _teeth;
        private IEnumerable<ToothPartType> _types;
        /// <summary>
        /// Optional extra filter: when set, a part also has to contain every tooth in this list;
        /// null means no restriction.
        /// </summary>
        private List<Tooth> _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth;

        public List<Tooth> RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth
        {
            get
            {
                return _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth;
            }
            set
            {
                _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth = value;
            }
        }

        private bool IsPartConsideredForRenderCopy(ToothPart part)
        {
            // A part qualifies when its type is in the given types and it shares at least one
            // tooth with the teeth. If a restriction list is set, the part must also hold every
            // tooth of it. For example, a part on tooth 11 alone with restriction {11, 12} has a
            // shared count of 1, not 2, so it is excluded.
            if (_types.Contains(part.PartType) && ToothList.TeethSharedWith(_teeth.ToList(), part.Teeth).Count() > 0)
            {
                if (_RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth == null ||
                  ToothList.TeethSharedWith(_RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth, part.Teeth).Count() == _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth.Count)  
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Set only by Toggle; Dispose reads it to decide whether to toggle off first.
        /// </summary>
        public bool IsActive { get; private set; }

        public IEnumerable<Tooth> Teeth
        {
            get { return _teeth; }
            set { _teeth = value; }
        }

        /// <summary>
        /// Per-part state: the copy object, the lock that hides the original, the last change time
        /// seen, and whether the copy holds a usable appearance.
        /// </summary>
        private class RenderCopyInfo : IDisposable
        {
            /// <summary>
            /// Backing field of ToothPartDisappearLock; assign through the property so that a
            /// replaced lock gets disposed.
            /// </summary>
            public ViewerObject.DisappearLock _ToothPartDisappearLock;
            /// <summary>
            /// True only after SetRenderCopyAppearenceFrom copied the appearance of a drawable
            /// part; false when the source was null, disposed, invisible or not added.
            /// </summary>
            bool _ShowRenderCopyRequired;

            public ViewerObject RenderCopy { get; set; }

            public ulong? lastChangedTimevalues { get; set; }

            public ViewerObject.DisappearLock ToothPartDisappearLock
            {
                get { return _ToothPartDisappearLock; }
                set
                {
                    // Replacing a lock with a different one, or with null, disposes the old one,
                    // so the original is never left hidden by a lock that nothing references.
                    if (_ToothPartDisappearLock != null && _ToothPartDisappearLock != value)
                    {
                        _ToothPartDisappearLock.Dispose();
                        _ToothPartDisappearLock = null;
                    }
                    _ToothPartDisappearLock = value;
                }
            }

            public bool ForceRenderCopyOnNextToggle { get; set; }

            /// <summary>
            /// Shows or hides this copy and takes or releases the lock on the original, with
            /// drawing suppressed across the changes.
            /// </summary>
            public void Toggle(bool active, ToothPart original)
            {
                Viewer viewer = (Viewer)original.Scene;

                // Held so the viewer does not draw the state between the copy changing and the
                // original changing; the finally block releases it even if a step throws.
                Viewer.SuppressDrawLock suppressDrawLock = viewer.GetSuppressDrawLock();
                try
                {
                    if (RenderCopy != null && !RenderCopy.IsDisposedViewerObject)
                    {
                        // The copy becomes visible only when activating and when an appearance was
                        // captured; deactivating always hides it.
                        RenderCopy.Visible = active ? _ShowRenderCopyRequired : false;
                    }

                    if (active)
                    {
                        // The lock is taken when the copy will stand in for the original, or when
                        // the original is already invisible, which keeps it hidden while active.
                        if (_ShowRenderCopyRequired || !original.Visible)//there is a render copy and we need to display the render copy
                        {
                            ToothPartDisappearLock = new ViewerObject.DisappearLock(original);
                        }
                    }
                    else
                    {
                        // Releasing the lock lets the original reappear; the force flag is cleared
                        // only on this path, that is, only when a lock existed.
                        if (ToothPartDisappearLock != null)
                        {
                            ToothPartDisappearLock.Dispose();
                            ToothPartDisappearLock = null;
                            ForceRenderCopyOnNextToggle = false;
                        }
                    }
                }
                finally
                {
                    suppressDrawLock.Dispose();
                }
            }

            /// <summary>
            /// Creates the copy on first use, hidden, in the source part's scene, then copies
            /// appearance and transform from the part. asyncActive, when given, sets visibility at
            /// once; when null, visibility is left for Toggle to decide.
            /// </summary>
            public void SetRenderCopyAppearenceFrom(ToothPart tp, bool? asyncActive = null)
            {
                // A source that cannot be drawn only clears the show flag; an existing copy keeps
                // its last appearance, and Toggle will hide it.
                if (tp == null || tp.IsDisposedViewerObject || !tp.Visible || !tp.IsAddedToViewer)
                {
                    _ShowRenderCopyRequired = false;
                    return;
                }
                if (RenderCopy == null)
                {
                    RenderCopy = new ViewerObject((Viewer)tp.Scene);

                    RenderCopy.IsAddedToViewer = true;

                    RenderCopy.Visible = false;
                }
                //we check for render copy not being null here, because the syncronous code before could initialise it, but the asynchronous code after could dispose it with ClearexistingRendercopies and then retun here.
                if (RenderCopy == null || RenderCopy.IsDisposedViewerObject)
                {
                    return;
                }
                RenderCopy.IsFreeformingDisallowedGrayOutEnabled = true;
                RenderCopy.UseVertexColoring = tp.UseVertexColoring;
                RenderCopy.RenderMaterial = tp.RenderMaterial;
                RenderCopy.Opacity = tp.Opacity;
                RenderCopy.RenderDepthOffset = tp.RenderDepthOffset;
                RenderCopy.CopyMeshFrom(tp);
                RenderCopy.SetRenderEffectFrom(tp, asyncContextExclusive: true);
                RenderCopy.MatrixToWorld = tp.MatrixToWorld;
                _ShowRenderCopyRequired = true;
                // The same visibility rule as in Toggle is applied here, so an update that arrives
                // while active can show the copy straight away.
                if (asyncActive != null)
                {
                    RenderCopy.Visible = asyncActive.Value ? _ShowRenderCopyRequired : false;
                }
                if (!Config.ApplicationSettings.AsyncAwaitHelperDisableTracing)
                {
                    Trace.WriteLine("updating render copy for tooth" + tp.Tooth.ToothNumber);
                }
            }
            /// <summary>
            /// Returns whether the copy needs refreshing. For example, with 500 stored and the part
            /// at 500 it returns false; with the part at 620 it stores 620 and returns true. A
            /// forced entry returns true without storing the time, and a disposed part returns
            /// false.
            /// </summary>
            public bool UpdateLastChangeTime(ToothPart tp)
            {
                if (tp == null || tp.IsDisposedViewerObject)
                {
                    return false;
                }
                if (ForceRenderCopyOnNextToggle)
                {
                    return true;
                }
                if (lastChangedTimevalues != null)
                {
                    if (lastChangedTimevalues.Value >= tp.LastChangedTimeInMs)
                    {
                        return false;
                    }
                }
                lastChangedTimevalues = tp.LastChangedTimeInMs;
                return true;
            }
            /// <summary>
            /// Disposes the copy unless it is already disposed, and releases the lock so the
            /// original can show again.
            /// </summary>
            public void Dispose()
            {
                if (RenderCopy != null)
                {
                    if (!RenderCopy.IsDisposedViewerObject)
                    {
                        RenderCopy.Dispose();
                    }
                    RenderCopy = null;
                }
                if (ToothPartDisappearLock != null)
                {
                    ToothPartDisappearLock.Dispose();
                    ToothPartDisappearLock = null;
                }
            }
        }
        /// <summary>
        /// Keyed by the original part. Dispose sets it to null, which is why several methods check
        /// it for null.
        /// </summary>
        Dictionary<ToothPart, RenderCopyInfo> _hiddenPartsWithRenderCopies = new Dictionary<ToothPart, RenderCopyInfo>();
        Viewer _viewer;
        Jaw _jaw;
        /// <summary>
        /// Found lazily as the viewer of the first part of the given teeth that has one, then
        /// cached; stays null when no part has a viewer.
        /// </summary>
        public Viewer Viewer
        {
            get
            {
                if (_viewer == null)
                {
                    _viewer = _teeth.
                        SelectMany(t => t.Parts).
                        Select(tp => tp.Viewer).
                        Where(v => v != null).FirstOrDefault();
                }
                return _viewer;
            }
        }
        /// <summary>
        /// The jaw is taken from the first tooth that has one. With
        /// onlyCreateCopiesForPartsThatChange, UpdateRenderCopies(true) records the current change
        /// time of every qualifying part without copying it, so later updates only copy parts
        /// changed after construction.
        /// </summary>
        public TemporaryRenderCopies(IEnumerable<Tooth> teeth, IEnumerable<ToothPartType> types, bool onlyCreateCopiesForPartsThatChange, List<Tooth> RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth = null)
        {
            _teeth = teeth;
            _types = types;
            _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth = RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth; 
            _jaw = teeth.Select(t => t.Jaw).FirstOrDefault(j => j != null);
            if (onlyCreateCopiesForPartsThatChange)
            {
                UpdateRenderCopies(true);
            }
        }
        /// <summary>
        /// Queues Dispose on the jaw's dispatcher; without a jaw, Dispose runs directly on the
        /// finalizer thread.
        /// </summary>
        ~TemporaryRenderCopies()
        {
            if (_jaw != null) _jaw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(Dispose));
            else Dispose();
        }
        /// <summary>
        /// The refresh and the event subscription happen before the per-entry toggling, so copies
        /// are current when they are shown.
        /// </summary>
        public void Toggle(bool active)
        {
            using (new Viewer.LockMapIDToViewerObject(this.Viewer))
            {
                IsActive = active;
                if (IsActive)
                {
                    UpdateRenderCopies();
                    if (_jaw != null)
                    {
                        // Removing before adding keeps repeated Toggle(true) calls at a single
                        // subscription, since delegates on the same target and method compare
                        // equal.
                        _jaw.OnToothPartChangedInAnyThread -= new ToothPartChangedEventHandler(jaw_OnToothPartChangedInAnyThread);
                        _jaw.OnToothPartChangedInAnyThread += new ToothPartChangedEventHandler(jaw_OnToothPartChangedInAnyThread);
                    }
                }
                else if (_jaw != null)
                {
                    _jaw.OnToothPartChangedInAnyThread -= new ToothPartChangedEventHandler(jaw_OnToothPartChangedInAnyThread);
                }

                foreach (var kvp in _hiddenPartsWithRenderCopies)
                {
                    if (kvp.Key != null && !kvp.Key.IsDisposedViewerObject)
                    {
                        // Deactivating toggles every live entry. When activating with a
                        // restriction set, only entries whose part still qualifies are toggled;
                        // without a restriction, all live entries are toggled.
                        if (active == false || IsPartConsideredForRenderCopy(kvp.Key)
                            || _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth == null)
                        {
                            kvp.Value.Toggle(active, kvp.Key);
                        }
                    }
                }
            }
        }
         /// <summary>
         /// For a newly added qualifying part, adds an entry that holds only a lock and no copy, so
         /// the new part stays hidden until a later update creates its copy.
         /// </summary>
         void jaw_OnToothPartChangedInAnyThread(object sender, ChangedEventArgs e)
        {

            if (e == null || e.Part == null || e.Part.IsDisposedViewerObject)
            {
                return;
            }
            var part = e.Part;
            if (e.WasAdded == true && IsPartConsideredForRenderCopy(part))
            {
                using (new Viewer.LockMapIDToViewerObject(this.Viewer))
                {
                    if (_hiddenPartsWithRenderCopies.ContainsKey(part))
                    {//just leave the old, to avoid a lot of flickering. Should be also faster. 
                        return;
                    }

                    RenderCopyInfo rci = new RenderCopyInfo();
                    rci.ToothPartDisappearLock = new ViewerObject.DisappearLock(part);
                    _hiddenPartsWithRenderCopies.Add(part, rci);
                }
            }

        }
        /// <summary>
        /// Builds a new entry, with a new lock and a fresh appearance, before disposing the old
        /// one, so the original is covered by a lock throughout the swap. The old entry's change
        /// time and force flag are not carried over. The indexer throws for an absent part, so
        /// callers check for the key or iterate over existing keys.
        /// </summary>
        private void _UpdateExistingRenderCopyInternal(ToothPart part, bool? asyncActive)
        {
            if (part == null)
            {
                return;
            }
            var rendercopy = _hiddenPartsWithRenderCopies[part];// create a new render copy and then destroy the last render copy befre replacing it. important for optimization.
            if (rendercopy == null)
            {
                return;
            }
            if (!part.IsDisposedViewerObject)
            {
                var newrci = new RenderCopyInfo();
                newrci.ToothPartDisappearLock = new ViewerObject.DisappearLock(part);
                newrci.SetRenderCopyAppearenceFrom(part, asyncActive);
                _hiddenPartsWithRenderCopies[part] = newrci;
            }
            else
            {
                // A disposed part loses its entry; the old entry is still disposed below.
                _hiddenPartsWithRenderCopies.Remove(part);
            }
            if (rendercopy != null)
            {
                rendercopy.Dispose();
            }
        }
        /// <summary>
        /// Iterates over a snapshot of the keys, because each internal update replaces or removes
        /// its dictionary entry.
        /// </summary>
        public void UpdateExistingRenderCopies(bool? asyncActive)
        {
            if (_hiddenPartsWithRenderCopies == null)
            {
                return;
            }
            using (new Viewer.LockMapIDToViewerObject(this.Viewer))
            {
                foreach (var tp in _hiddenPartsWithRenderCopies.Keys.ToList())
                {
                    _UpdateExistingRenderCopyInternal(tp, asyncActive);

                }
            }
        }
        public void UpdateExistingRenderCopy(ToothPart part, bool? asyncActive)
        {
            if (part == null)
            {
                return;
            }
            if (_hiddenPartsWithRenderCopies == null)
            {
                return;
            }
            using (new Viewer.LockMapIDToViewerObject(this.Viewer))
            {
                if (!_hiddenPartsWithRenderCopies.ContainsKey(part))
                {
                    return;
                }
                _UpdateExistingRenderCopyInternal(part, asyncActive);

            }
        }
        /// <summary>
        /// Returns quietly when the part has no entry or when the instance is already disposed.
        /// </summary>
        public void DestroyRenderCopyAndDisappearLockForPart(ToothPart part)
        {
            if (part == null)
            {
                return;
            }
            if (_hiddenPartsWithRenderCopies == null)
            {
                return;
            }

            using (new Viewer.LockMapIDToViewerObject(this.Viewer))
            {
                if (!_hiddenPartsWithRenderCopies.ContainsKey(part))
                {
                    return;
                }
                _hiddenPartsWithRenderCopies[part].Dispose();//       clears partdisappearlock too //disposing partdisappearlock enables toggling children for parents. Otherwise you could not toggle children for Mandible.
                _hiddenPartsWithRenderCopies.Remove(part);
            }
        }
        /// <summary>
        /// Lazily evaluated, so the jaw's parts and the filter are read each time the result is
        /// enumerated; the result is empty without a jaw.
        /// </summary>
        public IEnumerable<ToothPart> PartsThatMayGetCopied
        {
            get
            {
                if (_jaw == null)
                {
                    return new List<ToothPart>();
                }
                return _jaw.AllParts.Where(tp => tp != null && !tp.IsDisposedViewerObject && IsPartConsideredForRenderCopy(tp));
            }
        }

        /// <summary>
        /// A part that does not qualify is ignored; the assertion fires only when Viewer.CustomerID
        /// is 0.
        /// </summary>
        public void ForceRenderCopyForPart(ToothPart tp)
        {
            if (!IsPartConsideredForRenderCopy(tp))
            {
                if (Viewer.CustomerID == 0)
                {
                    Trace.Assert(false, "trying to force render copy for a part that is not in modified parts. This is not possible");
                }
                return;
            }
            using (new Viewer.LockMapIDToViewerObject(this.Viewer))
            {
                // A missing entry is created with a lock so the original is hidden, then flagged
                // so that UpdateLastChangeTime reports a change regardless of time.
                if (!_hiddenPartsWithRenderCopies.ContainsKey(tp))
                {
                    RenderCopyInfo rci = new RenderCopyInfo();
                    rci.ToothPartDisappearLock = new ViewerObject.DisappearLock(tp);
                    _hiddenPartsWithRenderCopies.Add(tp, rci);
                }
                _hiddenPartsWithRenderCopies[tp].ForceRenderCopyOnNextToggle = true;   
            }
        }
        /// <summary>
        /// Returns false without a jaw, otherwise true. The first pass removes and disposes entries
        /// whose part is disposed or no longer added to the viewer; ToList takes a snapshot so
        /// removal during the loop is allowed.
        /// </summary>
        public bool UpdateRenderCopies(bool justStoreLastChangedTime = false)
        {
            if (_jaw == null)
            {
                return false;
            }
            using (new Viewer.LockMapIDToViewerObject(Viewer))
            {
                // Times both passes for the trace line in the finally block, which also runs on
                // the early exits of exceptions.
                var sw = new Stopwatch();
                try
                {
                    sw.Start();

                    foreach (var p in _hiddenPartsWithRenderCopies.ToList())
                    {
                        if (p.Key != null)
                        {
                            if (p.Key.IsDisposedViewerObject || !p.Key.IsAddedToViewer)
                            {
                                _hiddenPartsWithRenderCopies.Remove(p.Key);
                                p.Value.Dispose();
                            }
                        }
                    }

                    // Each qualifying part gets an entry if it lacks one; its copy is refreshed
                    // only when its change time advanced and when not just storing times.
                    foreach (var part in _jaw.AllParts.Where(tp => tp != null && !tp.IsDisposedViewerObject && IsPartConsideredForRenderCopy(tp)))
                    {
                        RenderCopyInfo rci;
                        if (!_hiddenPartsWithRenderCopies.TryGetValue(part, out rci))
                        {
                            // Entries created here have no lock; the original is hidden later by
                            // Toggle, once a copy with a captured appearance exists.
                            rci = _hiddenPartsWithRenderCopies[part] = new RenderCopyInfo();
                        }

                        if (rci.UpdateLastChangeTime(part) && !justStoreLastChangedTime)
                        {
                            rci.SetRenderCopyAppearenceFrom(part);
                        }
                    }
                    return true;
                }
                finally
                {
                    sw.Stop();
                    if (!Config.ApplicationSettings.AsyncAwaitHelperDisableTracing)
                    {
                        Trace.WriteLine("Creating render copies took " + sw.ElapsedMilliseconds + "ms");
                    }
                }
            }
        }
        /// <summary>
        /// Toggling off first removes the event handler and releases the locks before the entries
        /// are disposed; the fields are then nulled, so the null checks in the update methods make
        /// later calls return early.
        /// </summary>
        public void Dispose()
        {
            if (IsActive)
            {
                Toggle(false);
            }
            if (_hiddenPartsWithRenderCopies != null)
            {
                foreach (var x in _hiddenPartsWithRenderCopies.Values)
                {
                    x.Dispose();
                }
                _hiddenPartsWithRenderCopies.Clear();
            }
            _hiddenPartsWithRenderCopies = null;
            _jaw = null;
            _teeth = null;
            _types = null;
        }
    }
}
