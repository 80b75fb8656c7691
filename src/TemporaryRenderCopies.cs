/*
 * Temporarily replaces tooth parts with render copies: for parts whose type is listed and that
 * share a tooth with the given teeth, it keeps a snapshot mesh with the same look and holds a
 * disappear lock on the original. UpdateRenderCopies builds or refreshes one RenderCopyInfo per
 * qualifying part of the jaw, keyed by part in a shared dictionary. Toggle(true) refreshes the
 * copies, subscribes to the jaw's part-changed event and switches each entry on; Toggle(false)
 * unsubscribes and switches every entry off. Dictionary work runs inside
 * Viewer.LockMapIDToViewerObject. Dispose turns the copies off, releases every entry and clears
 * the references.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ToothList;

namespace DentalHelperLib
{
    public class TemporaryRenderCopies : IDisposable
    {
        private IEnumerable<Tooth> _teeth;
        private IEnumerable<ToothPartType> _types;
        /// <summary>
        /// Null means no restriction; otherwise a part must share every listed tooth.
        /// </summary>
        private List<Tooth> _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth;
        private Jaw _jaw;
        private Viewer _viewer;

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

        /// <summary>
        /// A part qualifies only if its type is in _types and it shares at least one tooth with
        /// _teeth.
        /// </summary>
        private bool IsPartConsideredForRenderCopy(ToothPart part)
        {
            if (_types.Contains(part.PartType))
            {
                if (TeethSharedWith(_teeth.ToList(), part.Teeth).Count() > 0)
                {
                    // With a restriction list, the count of shared teeth must equal the restriction
                    // list's tooth count. A part shared with only some of the listed teeth is then
                    // skipped.
                    if (_RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth == null ||
                        TeethSharedWith(_RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth, part.Teeth).Count() == _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth.Count)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsActive { get; private set; }
        public IEnumerable<Tooth> Teeth { get { return _teeth; } set { _teeth = value; } }

        public Viewer Viewer
		{
			get
            {
                if (_viewer == null)
                    _viewer = _teeth.SelectMany(t => t.Parts).Select(tp => tp.Viewer).Where(v => v != null).FirstOrDefault();
                return _viewer;
            }
		}

        /// <summary>
        /// One entry per part that currently has a copy or a lock; set to null by Dispose, which is
        /// why several methods test it for null.
        /// </summary>
        private Dictionary<ToothPart, RenderCopyInfo> _hiddenPartsWithRenderCopies = new Dictionary<ToothPart, RenderCopyInfo>();

        public TemporaryRenderCopies(IEnumerable<Tooth> teeth, IEnumerable<ToothPartType> types, bool onlyCreateCopiesForPartsThatChange, 
            List<Tooth> RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth = null)
        {
            _teeth = teeth;
            _types = types;
            _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth = RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth;


            // The first tooth with a jaw supplies the jaw; without one, UpdateRenderCopies does
            // nothing and PartsThatMayGetCopied is empty.
            _jaw = teeth.Select(t => t.Jaw).Where(j => j != null).FirstOrDefault();


            // With true, the current change time of each qualifying part is recorded but no copy
            // is built. A later Toggle(true) then copies only parts changed since construction: a
            // part stored at 500 ms and still at 500 is skipped, while one now at 700 is rebuilt.
            if (onlyCreateCopiesForPartsThatChange)
            {
                UpdateRenderCopies(true);
            }
        }

		~TemporaryRenderCopies()
        {
            // While a jaw is still set, Dispose is queued on the jaw's dispatcher rather than run
            // on the finalizer thread; after an explicit Dispose the jaw is null and the call runs
            // directly.
            if (_jaw != null) _jaw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(this.Dispose));
            else this.Dispose();
        }


		public void Toggle(bool active)
        {
            var viewer = Viewer;
            using (new Viewer.LockMapIDToViewerObject(viewer))
            {
                IsActive = active;
                if(IsActive)
                {
                    UpdateRenderCopies();
                    if (_jaw != null)
                    {
                        // Removing before adding keeps the handler attached once even when
                        // Toggle(true) is called repeatedly.
                        _jaw.OnToothPartChangedInAnyThread -= jaw_OnToothPartChangedInAnyThread;
                        _jaw.OnToothPartChangedInAnyThread += jaw_OnToothPartChangedInAnyThread;
                    }
                }
                else
                {
                    if (_jaw != null)
                    {
                        _jaw.OnToothPartChangedInAnyThread -= jaw_OnToothPartChangedInAnyThread;
                    }
                }

                foreach (var p in _hiddenPartsWithRenderCopies)
                {
                    if (p.Key != null)
                    {
                        if (!p.Key.IsDisposedViewerObject)
                        {
                            // Switching off affects every entry; switching on affects only entries
                            // that still qualify, and all entries when there is no restriction
                            // list.
                            bool redo = (!active || (IsPartConsideredForRenderCopy(p.Key) || _RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth == null));
                            if (redo)
                            {
                                p.Value.Toggle(active, p.Key);
                            }
                        }
					}
				}
			}
        }



        /// <summary>
        /// Entries for newly added qualifying parts get only a disappear lock and no copy until a
        /// later update builds one.
        /// </summary>
        private void jaw_OnToothPartChangedInAnyThread(object sender, ChangedEventArgs e)
        {
            if (e != null && e.Part != null && !e.Part.IsDisposedViewerObject)
            {
                if (e.WasAdded == true && IsPartConsideredForRenderCopy(e.Part))
                {
                    using (new Viewer.LockMapIDToViewerObject(this.Viewer))
                    {
                        if (_hiddenPartsWithRenderCopies.ContainsKey(e.Part))
                            return;
                        var r = new RenderCopyInfo();
                        r.ToothPartDisappearLock = new ViewerObject.DisappearLock(e.Part);
                        _hiddenPartsWithRenderCopies.Add(e.Part, r);
                    }
                }
            }
        }

        /// <summary>
        /// The part must already be a key: the indexer throws otherwise, so both callers check or
        /// insert it first.
        /// </summary>
        private void _UpdateExistingRenderCopyInternal(ToothPart part, bool? asyncActive)
        {
            if (part == null)
                return;

            var info = _hiddenPartsWithRenderCopies[part];
            if (info == null)
                return;

            if (!part.IsDisposedViewerObject)
            {
                // A new entry replaces the old one rather than being edited in place. It starts
                // with no stored change time, so the next UpdateRenderCopies treats the part as
                // changed.
                var newrcinfo = new RenderCopyInfo();
                newrcinfo.ToothPartDisappearLock = new ViewerObject.DisappearLock(part);
				newrcinfo.SetRenderCopyAppearenceFrom(part, asyncActive);
				_hiddenPartsWithRenderCopies[part] = newrcinfo;
			}
			else// remove
			{
				_hiddenPartsWithRenderCopies.Remove(part);
			}


			// The old entry, with its copy and lock, is disposed only after its replacement or
			// removal is done.
			if (info != null)
			{
				info.Dispose();
			}
		}


        public void UpdateExistingRenderCopies(bool? asyncActive)
        {
			if (_hiddenPartsWithRenderCopies == null)
				return;


			var viewer = Viewer;
			using (new Viewer.LockMapIDToViewerObject(viewer))
			{
				// Keys are copied to a list because the internal update replaces or removes
				// entries while looping.
				foreach (var part in _hiddenPartsWithRenderCopies.Keys.ToList())
				{
                    _UpdateExistingRenderCopyInternal(part, asyncActive);
				}
			}
        }

        
        public void UpdateExistingRenderCopy(ToothPart part, bool? asyncActive, bool forceAddPartToHiddenPartsIfNotExistsYet = false)
        {
            if (part == null)
                return;

            if (_hiddenPartsWithRenderCopies == null)
                return;

            

            var viewer = Viewer;
            using (new Viewer.LockMapIDToViewerObject(viewer))
            {
                
                if (!_hiddenPartsWithRenderCopies.ContainsKey(part))
                {
                    if (forceAddPartToHiddenPartsIfNotExistsYet == true)
                    {
                        // The placeholder exists only so the internal update finds a key; it is
                        // replaced right away.
                        _hiddenPartsWithRenderCopies[part] = new RenderCopyInfo();
                    }
                    else   
                        return;
                }

                _UpdateExistingRenderCopyInternal(part, asyncActive);
                
            }
        }


        public void DestroyRenderCopyAndDisappearLockForPart(ToothPart part)
        {
            if (part == null)
                return ;

            if (_hiddenPartsWithRenderCopies == null)
                return ;

            var viewer = Viewer;
            using (new Viewer.LockMapIDToViewerObject(viewer))
            {
                if (!_hiddenPartsWithRenderCopies.ContainsKey(part))
                    return;

                // Disposing the entry releases both the render copy and the lock on the original
                // part.
                _hiddenPartsWithRenderCopies[part].Dispose();
                _hiddenPartsWithRenderCopies.Remove(part);
            }
        }

        public IEnumerable<ToothPart> PartsThatMayGetCopied
        {
            get
            {
                if (_jaw == null)
                    return new List<ToothPart>();

                // The query is lazy, so the filter runs against the jaw's parts each time the
                // result is enumerated.
                return _jaw.AllParts.Where(
                    tp => tp != null && !tp.IsDisposedViewerObject
                      && IsPartConsideredForRenderCopy(tp));
            }
        }

        public void ForceRenderCopyForPart(ToothPart tp)
        {
            if (!IsPartConsideredForRenderCopy(tp))
            {
                // The assert fires only when the viewer's CustomerID is 0; in every case an
                // unqualified part is ignored.
                if (Viewer.CustomerID == 0)
                {
                    System.Diagnostics.Trace.Assert(false, "trying to force render copy for a part that is not in modified parts. This is not possible");
                }
                return;
            }

            using (new Viewer.LockMapIDToViewerObject(this.Viewer))
            {
            if (!_hiddenPartsWithRenderCopies.ContainsKey(tp))
            {
				var r = new RenderCopyInfo();
				r.ToothPartDisappearLock = new ViewerObject.DisappearLock(tp);
				_hiddenPartsWithRenderCopies.Add(tp, r);
			}
			// The flag makes UpdateLastChangeTime report a change regardless of timestamps until
			// Toggle(false) clears it.
			_hiddenPartsWithRenderCopies[tp].ForceRenderCopyOnNextToggle = true;
            }
        }


        public bool UpdateRenderCopies(bool justStoreLastChangedTime = false)
        {
            if (_jaw == null)
                return false;

            var viewer = Viewer;
            using (new Viewer.LockMapIDToViewerObject(viewer))
            {
                var sw = new Stopwatch();
                try
                {
                    sw.Start();

                    // Iterates a snapshot so stale entries can be removed during the loop; parts
                    // that were disposed or taken out of the viewer lose their copy and lock.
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

                    var allParts = _jaw.AllParts.Where(
                        tp => tp != null && !tp.IsDisposedViewerObject
                        && IsPartConsideredForRenderCopy(tp)).ToList();
                    foreach (var tp in allParts)
                    {
                        RenderCopyInfo rci;
                        if (!_hiddenPartsWithRenderCopies.TryGetValue(tp, out rci))
                        {
                            // New entries have no stored time, so UpdateLastChangeTime returns
                            // true for them the first time.
                            rci = _hiddenPartsWithRenderCopies[tp] = new RenderCopyInfo();
                        }

                        // With justStoreLastChangedTime set, only the timestamp is recorded and no
                        // copy is built.
                        if (rci.UpdateLastChangeTime(tp) && !justStoreLastChangedTime)
                        {
                            rci.SetRenderCopyAppearenceFrom(tp);
                        }
                    }


                    return true;
                }
                finally
                {
                    // Runs in finally, so the elapsed time is traced even when an update throws.
                    sw.Stop();
                    if (DentalData.Config.ApplicationSettings.AsyncAwaitHelperDisableTracing == false)
                    {
                        System.Diagnostics.Trace.WriteLine("Creating render copies took " + sw.ElapsedMilliseconds.ToString() + "ms");
                    }
                }
            }
        }

        public void Dispose()
        {
            // Switching off first releases the locks and hides the copies through the normal path
            // before the entries are disposed.
            if (IsActive)
                Toggle(false);
            if (_hiddenPartsWithRenderCopies != null)
            {
                foreach (var item in _hiddenPartsWithRenderCopies.Values)
                {
                    item.Dispose();
                }
                _hiddenPartsWithRenderCopies.Clear();
                _hiddenPartsWithRenderCopies = null;

            }

            _jaw = null;
            _teeth = null;
            _types = null;
        }

        /// <summary>
        /// Pairs one part's render copy with the disappear lock on the original and the change time
        /// last seen for it.
        /// </summary>
        private class RenderCopyInfo : IDisposable
        {
            public ViewerObject RenderCopy { get; set; }
			public DentalBaseDotNet.ViewerObject.DisappearLock _ToothPartDisappearLock;
			/// <summary>
			/// Set by SetRenderCopyAppearenceFrom once a copy matches a visible part; Toggle uses
			/// it to decide whether the copy is shown.
			/// </summary>
			private bool _ShowRenderCopyRequired;

            public ulong? lastChangedTimevalues { get; set; }
			/// <summary>
			/// Assigning a different lock disposes the previous one, so repeated Toggle(true) calls
			/// never hold two locks on the same part.
			/// </summary>
			public DentalBaseDotNet.ViewerObject.DisappearLock ToothPartDisappearLock { get { return _ToothPartDisappearLock; } set { if (_ToothPartDisappearLock != null && _ToothPartDisappearLock != value) { _ToothPartDisappearLock.Dispose(); _ToothPartDisappearLock = null; }  _ToothPartDisappearLock = value; } }

            public bool ForceRenderCopyOnNextToggle { get; set; }


            public void Toggle(bool active, ToothPart original)
            {
                // All visibility and lock changes happen while the scene's suppress-draw lock is
                // held.
                using (original.Scene.GetSuppressDrawLock())
                {
                    if (RenderCopy != null && !RenderCopy.IsDisposedViewerObject)
                    {
                        RenderCopy.Visible = active ? _ShowRenderCopyRequired : false;
					}

					if (active)
                    {
                        // The original is locked when a copy stands in for it, or when it is
                        // already invisible.
                        if (_ShowRenderCopyRequired || !original.Visible)
						{
							ToothPartDisappearLock = new DentalBaseDotNet.ViewerObject.DisappearLock(original);
						}
                    }
                    else
                    {
                        if (ToothPartDisappearLock != null)
                        {
							ToothPartDisappearLock.Dispose();
                            ToothPartDisappearLock = null;
                            ForceRenderCopyOnNextToggle = false;
                        }
					}
                }
            }

            public void SetRenderCopyAppearenceFrom(ToothPart tp, bool? asyncActive = null)
            {
                // For a part that is gone, hidden or out of the viewer, any existing copy is left
                // untouched but is no longer shown on the next Toggle.
                if (tp == null || tp.IsDisposedViewerObject || !tp.Visible || !tp.IsAddedToViewer)
                {
                    _ShowRenderCopyRequired = false;
                    return;
                }

                if (RenderCopy == null)
                {
                    // The copy is created in the part's scene, added to the viewer but hidden, and
                    // becomes visible only through Toggle or asyncActive.
                    RenderCopy = new ViewerObject(tp.Scene);

                    RenderCopy.IsAddedToViewer = true;
                    RenderCopy.Visible = false;
                }

                if (RenderCopy == null || RenderCopy.IsDisposedViewerObject)
                    return;

                // Transform, mesh, shading, texture, material, opacity, depth offset and render
                // effect are copied so the copy looks like the original at this moment.
                RenderCopy.MatrixToWorld = tp.MatrixToWorld;
                RenderCopy.CopyMeshFrom(tp);
                RenderCopy.IsFreeformingDisallowedGrayOutEnabled = true;
                RenderCopy.UseVertexColoring = tp.UseVertexColoring;
                RenderCopy.FlatShadingOnly = tp.FlatShadingOnly;
                if (RenderCopy.FlatShadingOnly)
                    RenderCopy.FlatShadingOnlyParameter = tp.FlatShadingOnlyParameter;
                RenderCopy.SetTextureConfigurationFrom(tp);
                RenderCopy.RenderMaterial = tp.RenderMaterial;
                RenderCopy.Opacity = tp.Opacity;
                RenderCopy.RenderDepthOffset = tp.RenderDepthOffset;
                RenderCopy.SetRenderEffectFrom(tp, true);

                _ShowRenderCopyRequired = true;
                // Null leaves visibility to the next Toggle; true shows the copy at once and false
                // hides it.
                if (asyncActive != null)
                    RenderCopy.Visible = asyncActive.Value ? _ShowRenderCopyRequired : false;


				if (DentalData.Config.ApplicationSettings.AsyncAwaitHelperDisableTracing == false)
				{
					System.Diagnostics.Trace.WriteLine("updating render copy for tooth" + tp.Tooth?.ToothNumber);
				}
			}

			/// <summary>
			/// Returns true when the copy should be rebuilt: when forced, on first sight, or when
			/// the part's LastChangedTimeInMs is later than the stored value. A stored 700 against
			/// a part time of 700 returns false; a part time of 900 stores 900 and returns true.
			/// </summary>
			public bool UpdateLastChangeTime(ToothPart tp)
            {
                if (tp == null || tp.IsDisposedViewerObject)
                    return false;

                // Forcing does not update the stored time, so the next unforced check still
                // compares against the older value.
                if (ForceRenderCopyOnNextToggle)
                    return true;

                if(lastChangedTimevalues != null)
                {
                    if (lastChangedTimevalues.Value >= tp.LastChangedTimeInMs)
                    {
                        return false;
                    }
                }
                
                lastChangedTimevalues = tp.LastChangedTimeInMs;
                return true;
            }

            public void Dispose()
            {
                if (RenderCopy != null)
                {
                    // The copy may already have been disposed through its scene, so it is only
                    // disposed when still alive.
                    if (!RenderCopy.IsDisposedViewerObject)
                        RenderCopy.Dispose();
                    RenderCopy = null;
                }

                if(_ToothPartDisappearLock != null)
                {
                    _ToothPartDisappearLock.Dispose();
                    _ToothPartDisappearLock = null;
                }
            }
        }


    }
}
