using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Config;
using DentalConfigControl;
using DentalData;
using static DentalData.Config;
using DentalData.ToothRoot;
using GalaSoft.MvvmLight.Threading;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        #region private helpers
        private void DestroyAllDeformableAntagonistImages()
        {
            if (m_DeformableAntagonistImagesForToothNumbers!=null)
            {
                lock (m_DeformableAntagonistImagesForToothNumbers)
                {
                    foreach (DeformableAntagonistImage deformableImage in m_DeformableAntagonistImagesForToothNumbers.Values)
                    {
                        // Null entries are skipped; all entries, including nulls, are removed by
                        // the Clear below under the same lock.
                        if (deformableImage!=null) deformableImage.Dispose ();
                    }
                    m_DeformableAntagonistImagesForToothNumbers.Clear ();
                }
            }
        }

        #endregion
        #region AllAntagonistImages destructors

        /// <summary>
        /// Destroys a all antagonist image objects that were cached so far, due to a deformation has been changed (@ForExpandedOpenedMouth).
        /// <para>Belongs to "on demand management of non default visualization modes" coding</para>
        /// </summary>
        private void DestroyAllAntagonistImages()
        {
            // When there is no tooth-part table a fresh object is locked, so this excludes no
            // other thread; it only lets the image disposal below run without a part table.
            lock (m_ToothPartsToDo==null ? new object() : m_ToothPartsToDo)
            {
                // On the GPU path each part that is still alive has its distance shader
                // visualization switched off before the cached images are disposed. Parts already
                // disposed as viewer objects are skipped.
                bool gpuAccelerationEnabled = GPUAccelerationEnabled;
                if (gpuAccelerationEnabled && m_ToothPartsToDo!=null)
                {
                    foreach (ToothPart part in m_ToothPartsToDo.Keys)
                    {
                        if (part!=null && !part.IsDisposedViewerObject) part.SetDistanceShaderVisualizationEnabledFlag(2, false, true);
                    }
                }
                DestroyAllDeformableAntagonistImages ();
                if (m_NonDeformableAntagonistImageUpper!=null)
                {
                    m_NonDeformableAntagonistImageUpper.Dispose ();
                    m_NonDeformableAntagonistImageUpper=null;
                }
                if (m_NonDeformableAntagonistImageLower!=null)
                {
                    m_NonDeformableAntagonistImageLower.Dispose ();
                    m_NonDeformableAntagonistImageLower=null;
                }
                if (m_NonDeformableAntagonistImageViewerObjectChangeNumbers!=null)
                {
                    lock (m_NonDeformableAntagonistImageViewerObjectChangeNumbers)
                    {
                        m_NonDeformableAntagonistImageViewerObjectChangeNumbers.Clear ();
                    }
                }
            }
            
            // Runs after the lock is released, so the inlay caches are not destroyed while the
            // part table is held.
            DestroySegmentedInlayCaches ();
        }
        #endregion
        #region event helper methods
        internal static void HandleDistanceToAntagonistVisualizationLockConstructor(bool clearVisualizations)
        {
            IDistanceToAntagonists distanceToAntagonistsForThisScene=ActiveDistanceToAntagonists;
            // The counter is raised even when no scene instance is active, so every call here must
            // be paired with exactly one HandleDistanceToAntagonistVisualizationLockDestructor
            // call.
            ++g_IgnoreEventsGlobalCounter;
            if (null!=distanceToAntagonistsForThisScene)
            {
                // Visualizations are cleared only when asked for and only if any are shown.
                if (clearVisualizations && distanceToAntagonistsForThisScene._HasVisualizations) distanceToAntagonistsForThisScene.ClearAllVisualizations ();
                // Forced, so the user interface is told about the lock even when none of the
                // tracked flags changed.
                distanceToAntagonistsForThisScene.InvokeOnEnabledDistabledStatusChangedIfRequired (true);
            }
        }
        internal static void HandleDistanceToAntagonistVisualizationLockDestructor()
        {
            IDistanceToAntagonists distanceToAntagonistsForThisScene=ActiveDistanceToAntagonists;
            --g_IgnoreEventsGlobalCounter;
            // The counter is already decremented when this throws, so after an unbalanced release
            // it stays below zero.
            if (g_IgnoreEventsGlobalCounter < 0) throw new ArgumentOutOfRangeException ("g_IgnoreEventsGlobalCounter<0");
            // Only the outermost release updates the scene. Example: two lock constructors then
            // two destructors give counter values 1, 2, 1, 0, and only the last call reaches
            // UpdateEverythingSoon.
            if (g_IgnoreEventsGlobalCounter > 0) return;
            if (null!=distanceToAntagonistsForThisScene)
            {
                distanceToAntagonistsForThisScene.UpdateEverythingSoon (true);
                distanceToAntagonistsForThisScene.InvokeOnEnabledDistabledStatusChangedIfRequired (true);
            }
        }

        public static void HandleDistanceUnderMouseFromExternalSource (ObjectPartInfo partInfoProjectedBackToPrimaryView, bool isExternalEventOrPossiblyFromSecondaryScene)
        {
            IDistanceToAntagonists distanceToAntagonistsOfCurrentScene=ActiveDistanceToAntagonists;
            // Ignored when no scene instance is active.
            if (null!=distanceToAntagonistsOfCurrentScene) distanceToAntagonistsOfCurrentScene.UpdateDistanceUnderMouse (partInfoProjectedBackToPrimaryView, isExternalEventOrPossiblyFromSecondaryScene);
        }

        #endregion

        #region helper methods
        /// <summary>
        /// Removes all previous visualizations from the scene.
        /// </summary>
        public void ClearAllVisualizations ()
        {
            // Without a jaw or its dispatcher there is nothing to clear.
            if (null==m_Jaw || null==m_Jaw.Dispatcher) return;

            #region early return if we are just closing the main scene
            if (DentalConfig.ConfigBase.HasHardShutdownStarted) return;
            #endregion

            // This check before the dispatcher test keeps needless work from being queued.
            if (!_HasVisualizations || m_ToothPartsToDo==null) return;

            #region incompatible with MouseHover => decide depending on the dispator currently being used
            // Clearing must run on the jaw's dispatcher, so calls from other threads are queued at
            // Render priority and return at once.
            if (!m_Jaw.Dispatcher.CheckAccess())
            {
                m_Jaw.Dispatcher.BeginInvoke (DispatcherPriority.Render, new Action(ClearAllVisualizations));
                return;
            }
            #endregion
            // Checked again because the state may have changed between queuing the call and its
            // execution on the dispatcher.
            if (!_HasVisualizations || m_ToothPartsToDo==null) return;
            lock (m_ToothPartsToDo)
            {
                foreach (ToothPart part in m_ToothPartsToDo.Keys)
                {
                    DestroyFalseColorDisplayForPart (part, false);
                }
                // Reset inside the lock, only after every part's false-colour display has been
                // destroyed.
                _HasVisualizations=false;
            }
        }
        /// <summary>
        /// Allows to invoke distance toatntagonist enabled/disabled changed events if this is neccesary.
        /// </summary>
        public void InvokeOnEnabledDistabledStatusChangedIfRequired (bool forceInvoke=false)
        {
            if (null==m_Jaw || null==m_Jaw.Dispatcher) return;

            #region early return if we are just closing the main scene
            if (DentalConfig.ConfigBase.HasHardShutdownStarted) return;
            #endregion

            if (null==OnEnabledDistabledStatusChanged) return;
            #region incompatible with MouseHover => decide depending on the dispator currently being used
            if (!m_Jaw.Dispatcher.CheckAccess ())
            {
                // Off the dispatcher thread, a call that is not forced while events are ignored is
                // dropped instead of queued.
                if (!forceInvoke && m_IgnoreEvents) return;
                m_Jaw.Dispatcher.BeginInvoke (DispatcherPriority.Render, new Action<bool> (InvokeOnEnabledDistabledStatusChangedIfRequired), forceInvoke);
                return;
            }
            #endregion
            if (!forceInvoke) if (m_IgnoreEvents) return;
            bool newIgnore=m_IgnoreEvents;
            bool newHasParts=m_ToothPartsToDo!=null && m_ToothPartsToDo.Count>0;
            bool newTemporarilyDisabled=IsTemporaryDisabled;
            // The event is raised only when the ignore flag, the presence of parts or the
            // temporary-disabled state differs from the last raise, or when forced.
            if (forceInvoke || _InvokeOnEnabledDistabledStatusChangedLastIgnore!=newIgnore || _InvokeOnEnabledDistabledStatusChangedLastHasParts!=newHasParts || _InvokeOnEnabledDistabledStatusChangedLastTemporarilyDisabled!=newTemporarilyDisabled)
            {
                // The last values are stored before the handlers run, so a handler that calls back
                // in sees no change and does not raise again.
                _InvokeOnEnabledDistabledStatusChangedLastIgnore=m_IgnoreEvents;
                _InvokeOnEnabledDistabledStatusChangedLastHasParts=newHasParts;
                _InvokeOnEnabledDistabledStatusChangedLastTemporarilyDisabled=newTemporarilyDisabled;
                // The handler is copied to a local so an unsubscribe between the null check and
                // the call cannot leave a null delegate.
                EventHandler distabledStatusChanged=OnEnabledDistabledStatusChanged;
                if (null!=distabledStatusChanged) distabledStatusChanged (this, new EventArgs () );
            }
        }
        /// <summary>
        /// Allows to react on userinterface changes when the distabldeVisualization or the IsSpecialMode status may change.
        /// <para>The way how you use this from the outside:
        /// </para>
        /// <list type="">
        /// <item>if always new check via carefully IsTemporaryDisabled and "!IsSpecialMode"</item>
        /// <item>if you have (probably) called ClearAllVisualizations () due to an event to detach or because IsTemporaryVisualizationDisabledByDependentUserinterfaceObject == true or IsSpecialMode==true: invoke InvokeOnEnabledDistabledStatusChangedIfRequired () later somewhere to restore / enable the display of visualization (and to pervet from using the enevtLock)</item>
        /// </list>
        /// </summary>
        public event EventHandler OnEnabledDistabledStatusChanged;

        /// <summary>
        /// Allows to invoke distance viewergraphype enabled/disabled changed events if this is neccesary.
        /// </summary>
        public void InvokeOnColorHealthyFlagsStatusChangedIfRequired (bool forceInvoke=false)
        {
            // Without subscribers nothing is checked or queued at all.
            if (null==OnColorHealthyFlagsStatusChanged) return;
            if (null==m_Jaw || null==m_Jaw.Dispatcher) return;
            #region early return if we are just closing the main scene
            if (DentalConfig.ConfigBase.HasHardShutdownStarted) return;
            #endregion
            #region incompatible with MouseHover => decide depending on the dispator currently being used
            if (!m_Jaw.Dispatcher.CheckAccess ())
            {
                if (!forceInvoke && m_IgnoreEvents) return;
                m_Jaw.Dispatcher.BeginInvoke (DispatcherPriority.Render, new Action<bool> (InvokeOnColorHealthyFlagsStatusChangedIfRequired), forceInvoke);
                return;
            }
            #endregion
            if (!forceInvoke) if (m_IgnoreEvents) return;
            // Compares the getter values, so in the angular special modes ColorHealthyTeeth is
            // compared as false whatever was stored.
            if (forceInvoke || _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeeth!=ColorHealthyTeeth|| _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeethWasAutomaticallyDoneNull!=ColorHealthyTeethWasAutomaticallyDone)
            {
                _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeeth=ColorHealthyTeeth;
                _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeethWasAutomaticallyDoneNull=ColorHealthyTeethWasAutomaticallyDone;
                EventHandler colorHealthyFlagsStatusChanged=OnColorHealthyFlagsStatusChanged;
                if (null!=colorHealthyFlagsStatusChanged) colorHealthyFlagsStatusChanged (this, new EventArgs () );
            }
        }
        /// <summary>
        /// Allows to react on userinterface changes when the distabldeVisualization or the IsSpecialMode status may change.
        /// <para>The way how you use this from the outside:
        /// </para>
        /// <list type="">
        /// <item>if always new check via carefully IsTemporaryDisabled and "!IsSpecialMode"</item>
        /// <item>if you have (probably) called ClearAllVisualizations () due to an event to detach or because IsTemporaryVisualizationDisabledByDependentUserinterfaceObject == true or IsSpecialMode==true: invoke InvokeOnEnabledDistabledStatusChangedIfRequired () later somewhere to restore / enable the display of visualization (and to pervet from using the enevtLock)</item>
        /// </list>
        /// </summary>
        public event EventHandler OnColorHealthyFlagsStatusChanged;

        /// <param name="partInfo">@ObjectAtScreenProjecion of newClosestPickable, null of the mouse is currently over no graphical or no unknown object. Part of information can be null.</param>
        public delegate void OnDistanceToAntagonistsUpdatedDistanceUnderMouseEventHandler(Viewer viewer, ObjectPartInfo partInfo);
        /// <summary>
        /// Allows to react upon mouse hovering events with information about the distance to antagonists.
        /// The information comes alays from _UpdateLabelsAfterNextTimeUpdate which must be set properly.
        /// </summary>
        public event OnDistanceToAntagonistsUpdatedDistanceUnderMouseEventHandler OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent;

        public bool IgnorePartVisibilityDuringUpdates
        {
            get { return m_ignorePartVisibilityDuringUpdate; }
            set
            {
                // Only an actual change of the flag triggers a rebuild.
                if (m_ignorePartVisibilityDuringUpdate!=value)
                {
                    m_ignorePartVisibilityDuringUpdate = value;
                    UpdateEverythingSoon (true);
                }
            }
        }
        /// <summary>
        /// if this is true the @ColorHealthyXXXX methods have been used in the application settings.
        /// </summary>
        public bool ColorHealthyTeethWasAutomaticallyDone
        {
            get
            {
                // A flag never set counts as false.
                return m_ColorHealthyTeethWasAutomaticallyDone.GetValueOrDefault (false);
            }
        }
        public bool? ColorHealthyTeeth
        {
            get
            {
                // In the two angular special modes false is always reported, while the setter
                // still stores and keeps the real value.
                if (IsSpecialMode && (Mode==IDistanceToAntagonistVisualizationMode.DifferentiateTwoInsertionDirectionAngles || Mode == IDistanceToAntagonistVisualizationMode.DifferentiateThreeAxebaseAngles))
                {
                    /// color healthy teeth is nor very meanigfull do to when to angular related modes the section area is not ignored as in other modes.
                    /// therefor such a behaviour is not needed and should be default false here for dysplay purposes.
                    return false; 
                }
                return m_ColorHealthyTeeth;
            }
            set
            {
                // A change is detected when nullness differs or the values differ. Example: null
                // to false has different HasValue and updates; true to false differs by value and
                // updates; null to null does nothing.
                if (m_ColorHealthyTeeth.HasValue != value.HasValue || (m_ColorHealthyTeeth!= value && m_ColorHealthyTeeth.GetValueOrDefault () != value.GetValueOrDefault ()))
                {
                    m_ColorHealthyTeeth = value;
                    UpdateEverythingSoon (true);
                }
            }
        }
        /// <summary>
        /// Allows to react on changed @ConsideredToothParts. This events are invoked on the owner dispatcher context. This event may be fired
        /// if @IDistanceToAntagonists.Scene has changed and/or the content of this scene has changed which may also influence the required ConsideredToothParts.
        /// </summary>
        public event Action<IDistanceToAntagonists, List<ToothPart>> OnConsideredToothPartListChanged;
        public void InvokeOnConsideredToothPartListChanged (bool forceRaiseEvenIfNoChangeInPartList)
        {
            Action<IDistanceToAntagonists, List<ToothPart>> evt= OnConsideredToothPartListChanged;
            if (null==evt) return;
            // No event is raised before the part table and the jaw exist.
            if (null==m_ToothPartsToDo) return;
            if (null==m_Jaw) return;
            Dispatcher dip = m_Jaw.Dispatcher;
            if (!dip.CheckAccess())
            {
                dip.BeginInvoke (DispatcherPriority.Render, new Action(() => InvokeOnConsideredToothPartListChanged (forceRaiseEvenIfNoChangeInPartList)));
                return;
            }
            // The snapshot is taken on the dispatcher thread under the lock, because the parts may
            // have changed while the call was waiting in the dispatcher queue.
            List<ToothPart> newParts = null; // must not be allocated yet due to the following lock block is not conatined -> parts my have been changed anyhow after dispatcher loop is finished.
            lock(m_ToothPartsToDo)
            {
                newParts=m_ToothPartsToDo.Keys.ToList ();
            }
            // Parts are compared as ordered (ViewerObjectID, PartType) pairs, so the same parts in
            // a different key order count as a changed list.
            List<KeyValuePair<int, ToothPartType>> newPartsBeingCompared=new List<KeyValuePair<int, ToothPartType>> ();
            foreach(ToothPart p in newParts)
            {
                newPartsBeingCompared.Add (new KeyValuePair<int, ToothPartType> (p.ViewerObjectID, p.PartType));
            }
            // only raise this event if list has really changed.
            if (!forceRaiseEvenIfNoChangeInPartList && (m_ConsideredToothPartListChangedLastViewerObjectIds==null || m_ConsideredToothPartListChangedLastViewerObjectIds.Count != newPartsBeingCompared.Count || !newPartsBeingCompared.SequenceEqual(m_ConsideredToothPartListChangedLastViewerObjectIds))) forceRaiseEvenIfNoChangeInPartList=true;
            // The snapshot is stored even when the event is not raised, so the next call compares
            // against the latest list.
            m_ConsideredToothPartListChangedLastViewerObjectIds = newPartsBeingCompared;
            if (forceRaiseEvenIfNoChangeInPartList) evt(this, newParts);
        }
        /// <summary>
        /// #MUSTBEUSEDBYALLMETHODS
        /// </summary>
        /// <param name="part">The part to update at data level.</param>
        /// <param name="onlyForFalseColorUpdateDueToAntagonistMovement">If true all inlayed tooth part collision should be consideredx</param>
        /// <returns>true if the part is considered here and the update has been marked as neccesary</returns>
        public bool MarkAsChanged (ToothPart part, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            // Returns false for parts that are not in the part table; nothing is marked for them.
            if (null==m_ToothPartsToDo) return false;
            lock (m_ToothPartsToDo)
            {
                if (!m_ToothPartsToDo.ContainsKey (part)) return false;
                ToothPartToDoInfo todo=m_ToothPartsToDo[part];
                // In special mode the part's change numbers are invalidated and the colours of the
                // other parts are flagged for update as well.
                if (IsSpecialMode)
                {
                    todo.ViewerObjectChangeNumbers=ViewerObjectChangeNumbers.Invalid;
                    todo.UpdateColorsPendingFlag=true;
                    todo.SpecialModeUpdateColorsPendingFlagOfOtherParts=true;
                }
                else
                {
                    // An antagonist movement only flags colours; the part's change numbers stay as
                    // they are.
                    if (onlyForFalseColorUpdateDueToAntagonistMovement)
                    {
                        todo.UpdateColorsPendingFlag=true;
                    }
                    else
                    {
                        todo.ViewerObjectChangeNumbers=ViewerObjectChangeNumbers.Invalid;
                        todo.UpdateColorsPendingFlag=true;

                        if (VisualizeDistanceToNeighbors)
                        {
                            // also consider neighbors on demand => they might depend on us ...
                            for (int neighborIndex = 0; neighborIndex<2; ++neighborIndex)
                            {
                                // Each part has two neighbour slots, indices 0 and 1, and either
                                // may be empty.
                                ToothPartToDoInfo.NeighborInfo neighborInfo = todo.NeighborInfos[neighborIndex];
                                if (null!=neighborInfo)
                                {
                                    ToothPart neighborPart = neighborInfo.ToothPart;
                                    if (null!=neighborPart)
                                    {
                                        if (m_ToothPartsToDo.ContainsKey(neighborPart))
                                        {
                                            ToothPartToDoInfo neighborInfoToDo = m_ToothPartsToDo[neighborPart];
                                            // Neighbours whose index-data change number is
                                            // negative are left untouched; the others are
                                            // invalidated so they are recalculated in the next
                                            // update.
                                            if (null!=neighborInfoToDo && neighborInfoToDo.ViewerObjectChangeNumbers.MeshChangedNumber_IndexData>=0)
                                            {
                                                // different ViewerObjectChangeNumbers will allow the neighbor part to be updated next time.
                                                // We donot need take away the update marker here.
                                                neighborInfoToDo.ViewerObjectChangeNumbers=ViewerObjectChangeNumbers.Invalid;
                                                ++m_ToDo;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The pending counter is kept at most one above the done counter. Example: done 5
                // and pending 7 becomes 6; pending 5 also becomes 6; pending 3 stays 3.
                if (m_ToDo>=m_ToDoDone) m_ToDo=m_ToDoDone+1;
                // While distance-under-mouse tracking is on, the labels are refreshed after the
                // next update.
                if (_IsUpdateDistanceUnderMouse) _UpdateLabelsAfterNextTimeUpdate=true;
            }
            return true;
        }
        /// <summary>
        /// #MUSTBEUSEDBYALLMETHODS
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="onlyForFalseColorUpdateDueToAntagonistMovement">If true all inlayed tooth part collision should be considered</param>
        /// <returns>the number of @parts that we are considering here.</returns>
        public int MarkAsChanged (List<ToothPart> parts, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            if (parts==null || parts.Count==0) return 0;
            if (null==m_ToothPartsToDo) return 0;
            int result=0;
            // The single-part overload takes this same lock again; Monitor locks are reentrant on
            // the same thread. Only parts found in the table are counted.
            lock (m_ToothPartsToDo)
            {
                foreach (ToothPart part in parts)
                {
                    if (MarkAsChanged (part, onlyForFalseColorUpdateDueToAntagonistMovement)) ++result;
                }
            }
            return result;
        }
        /// <summary>
        /// #MUSTBEUSEDBYALLMETHODS
        /// </summary>
        /// <param name="forTheseTeeth"></param>
        /// <param name="onlyForFalseColorUpdateDueToAntagonistMovement">If true all inlayed tooth part collision should be considered</param>
        /// <returns>the number of teeth parts that we are considering here.</returns>
        public int MarkAsChanged (List<Tooth> forTheseTeeth, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            #region early return if nothing is to be done
            if (forTheseTeeth==null || forTheseTeeth.Count==0) return 0;
            #endregion
            List<ToothPart> forTheseParts = new List<ToothPart>();
            // Part types in AlwaysIgnoreParts are skipped, and a part reached through several
            // teeth is added only once.
            foreach (Tooth tooth in forTheseTeeth) foreach (ToothPart part in tooth.Parts) if (!AlwaysIgnoreParts.Contains(part.PartType) && !forTheseParts.Contains(part)) forTheseParts.Add(part);
            #region trivial returns
            if (forTheseParts.Count==0) return 0;
            #endregion
            return MarkAsChanged (forTheseParts, onlyForFalseColorUpdateDueToAntagonistMovement);
        }
        /// <summary>
        /// Sets all parts of the given @jaw as dirty (to be recalculated next).
        /// </summary>
        /// <param name="restrictToUpperOrOtherwiseLower"></param>
        /// <param name="onlyForFalseColorUpdateDueToAntagonistMovement">If true all inlayed tooth part collision should be considered</param>
        /// <returns>the number of teeth parts that we are considering here.</returns>
        public int MarkAsChangedJaw (bool? restrictToUpperOrOtherwiseLower, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            if (null==m_ToothPartsToDo) return 0;
            lock (m_ToothPartsToDo)
            {
                //allocate these (which may cost some extra time) so only to be able to lock one people at once:
                if (restrictToUpperOrOtherwiseLower==null)
                {
                    // The keys are copied inside the lock so all parts are marked under a single
                    // hold of the lock.
                    return MarkAsChanged (m_ToothPartsToDo.Keys.ToList(), onlyForFalseColorUpdateDueToAntagonistMovement);
                }
                else
                {
                    // Parts whose IsUpper is null match either restriction. Example: restricting
                    // to upper with IsUpper null gives null??true, which equals true, so the part
                    // is included.
                    return MarkAsChanged (m_ToothPartsToDo.Keys.Where (p=>(p.IsUpper??restrictToUpperOrOtherwiseLower.Value)==restrictToUpperOrOtherwiseLower.Value).ToList(), onlyForFalseColorUpdateDueToAntagonistMovement);
                }
            }
        }
        /// <summary>
        /// Sets all considered parts as dirty (to be recalculated next).
        /// </summary>
        /// <param name="onlyForFalseColorUpdateDueToAntagonistMovement">If true all inlayed tooth part collision should be considered</param>
        /// <returns>the number of teeth parts that we are considering here.</returns>
        public int MarkAsChangedAll (bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            return MarkAsChangedJaw (null, onlyForFalseColorUpdateDueToAntagonistMovement);
        }
        /// <summary>
        /// In case of a change of a deformation this method must be called to detach the corresponding validation flags for each deformable image,
        /// so that the same image is not reused again.
        /// </summary>
        private void MarkDeformableAntagonistImagesForUpdate ()
        {
            if (m_DeformableAntagonistImagesForToothNumbers==null || m_DeformableAntagonistImagesForToothNumbers.Count==0) return;
            lock(m_DeformableAntagonistImagesForToothNumbers)
            {
                foreach (KeyValuePair<int, DeformableAntagonistImage> pair in m_DeformableAntagonistImagesForToothNumbers)
                {
                    if (pair.Value!=null) pair.Value.MarkToForceUpdateIfNeccesary ();
                }
            }
        }

        /// <summary>
        /// Returns false if the GPU rendering mode is not allowed by the settings or not possible for this viewport.
        /// </summary>
        public bool GPUAccelerationEnabled
        {
            get
            {
                // The result is cached after the first full evaluation; while Scene is null it is
                // not cached, so it is evaluated again once a scene exists.
                if (this._GPUAccelerationEnabled.HasValue) return this._GPUAccelerationEnabled.Value;
                if (DentalData.Config.ApplicationSettings.RangeImageGPU && DentalData.Config.ApplicationSettings.DistanceToAntagonist_GPURenderingAllowed)
                {
                    if (null==Scene)
                    {
                        if (DentalBaseDotNet.Viewer.RangeImageGPURendererSupportedGlobally)
                        {
                            return true;
                        }
                        else return false;
                    }
                    else if (Scene.RangeImageGPURendererSupported)
                    {
                        this._GPUAccelerationEnabled = true;
                        // Logged only on the evaluation that caches true, so at most once per
                        // instance.
                        ErrorReporting.AddSessionEvent("IDistanceToAntagonistsInitializedWithGPUAccelerationEnabled");
                    }
                    else this._GPUAccelerationEnabled = false;
                }
                else this._GPUAccelerationEnabled = false;
                return this._GPUAccelerationEnabled.Value;
            }
        }
        /// <summary>
        /// Returns GPUAccelerationEnabled && ModeUsesRangeImages
        /// </summary>
        public bool GPUAccelerationEnabledAndUsedInCurrentMode
        {
            get
            {
                return GPUAccelerationEnabled && ModeUsesRangeImages;
            }
        }
        static void ConfigureRangeImageGPUMode (RangeImageObject ri, bool GPUAccelerationEnabled)
        {
            if (GPUAccelerationEnabled)
            {
                // Uses the configured algorithm type, 2 when the setting is unset; the CPU path
                // always sets 0.
                ri.RenderModelAlgorithmType=DentalData.Config.ApplicationSettings.DistanceToAntagonist_DeformableAntagonistRenderModelAlgorithmType??2;
                // The argument is the negation of the shader-visualization setting, falling back
                // to RangeImageGPUViewerSupport when that setting is null.
                ri.InitRangeImageGPURenderer (!(DentalData.Config.ApplicationSettings.DistanceToAntagonist_GPURenderingWithShaderVisualizationAllowed??DentalData.Config.ApplicationSettings.RangeImageGPUViewerSupport));
            }
            else ri.RenderModelAlgorithmType=0;
        }
        /// <summary>
        /// Returns null without a jaw or without a freeform movement in the scene, true if all parts are to be moved simultaneously, otherwise false.
        /// </summary>
        private bool? SceneFreeformMoveAllSimultanouslyMode
        {
            get
            {
                if (m_Jaw == null) return null;
                #region simply get through moveAllSimultanouslyMode if we are doing it for all cases
                // With GPU range images in use, true is returned before any jaw-independent
                // freeform check and even without a scene.
                if (GPUAccelerationEnabledAndUsedInCurrentMode) return true;
                // Without freeform buttons, or with a freeform type that is not a movement, the
                // result is null.
                if (this.m_Scene!=null && this.m_Scene.FreeformButtons!=0)
                {
                    FreeformSettings fs=this.m_Scene.FreeformSettings;
                    if (fs.type != FreeformType.NoFreeforming && fs.IsMovementType)
                    {// only consider moveAllSimultanouslyMode in moving mode (mode must have been enabled by the use).
                        #region simply get through moveAllSimultanouslyMode if we are doing it for all cases
                        if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandlingAlwaysOnInAnyFreeformMovement) return true;
                        if (fs.MoveRotateScaleAll) return true;
                        if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandlingAlsoForCorrectScanData)
                        {
                            // True if at least one part of the non-deformable static-image types
                            // belongs to a tooth and allows freeforming.
                            if (m_Jaw.AllPartsOfTypes(NonDeformableToothPartTypesInStaticImages).Any(p=>p.Teeth.Count>= 1 && p.FreeformingAllowed)) return true;
                        }
                        #endregion
                        // False only in freeform movement mode when none of the conditions above
                        // hold.
                        return false;
                    }
                }
                #endregion
                return null;
            }
        }

        #endregion
    }
}
