/*
 * Manages the distance-to-antagonist state: it tears down the cached antagonist images, and it
 * counts nested visualization locks in a global ignore-events counter. It clears false-color
 * displays, raises status events only when the tracked state differs from the last raise, and
 * marks tooth parts for recomputation. It also decides, lazily and with caching, whether GPU
 * range-image rendering is used. The m_ToothPartsToDo dictionary is both the per-part work store
 * and the lock most methods take. Handlers and visual changes run on the jaw's dispatcher, so
 * calls from other threads are re-posted there at Render priority and return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    #region DistanceToAntagonists class core 

    public partial class IDistanceToAntagonists
    {
        #region DestroyAllDeformableAntagonistImages, DestroyAllAntagonistImages

        /// <summary>
        /// Disposes each non-null deformable image while holding the dictionary's own lock, then
        /// empties the dictionary. A null dictionary makes this a no-op.
        /// </summary>
        private void DestroyAllDeformableAntagonistImages()
        {
            if (m_DeformableAntagonistImagesForToothNumbers != null)
            {
                lock (m_DeformableAntagonistImagesForToothNumbers)
                {
                    foreach (DeformableAntagonistImage i in m_DeformableAntagonistImagesForToothNumbers.Values)
                    {
                        if (i != null)
                            i.Dispose();
                    }
                    m_DeformableAntagonistImagesForToothNumbers.Clear();
                }
            }
        }

        private void DestroyAllAntagonistImages()
        {
            // Locks the to-do dictionary when it exists and a new object otherwise, so the
            // disposal below runs in both cases.
            lock (m_ToothPartsToDo != null ? m_ToothPartsToDo : new object())
            {
                // With GPU acceleration, switches off the distance shader visualization on each
                // tracked part first. Parts whose viewer object is already disposed are skipped.
                if (GPUAccelerationEnabled && m_ToothPartsToDo != null)
                {
                    foreach (ToothPart tp in m_ToothPartsToDo.Keys)
                    {
                        if (tp != null && !tp.IsDisposedViewerObject)
                            tp.SetDistanceShaderVisualizationEnabledFlag(2, false, true);
                    }
                }


                DestroyAllDeformableAntagonistImages();

                // Each non-deformable image is disposed and its field set to null, so a second
                // call finds nothing left to dispose.
                if (m_NonDeformableAntagonistImageUpper != null)
                {

                    m_NonDeformableAntagonistImageUpper.Dispose();
                    m_NonDeformableAntagonistImageUpper = null;
                }
                if (m_NonDeformableAntagonistImageLower != null)
                {
                    m_NonDeformableAntagonistImageLower.Dispose();
                    m_NonDeformableAntagonistImageLower = null;
                }
                // The recorded change numbers belong to the non-deformable images just dropped, so
                // they are cleared under their own lock.
                if (m_NonDeformableAntagonistImageViewerObjectChangeNumbers != null)
                {
                    lock (m_NonDeformableAntagonistImageViewerObjectChangeNumbers)
                    {
                        m_NonDeformableAntagonistImageViewerObjectChangeNumbers.Clear();
                    }
                }
            }
            // Runs after the lock on the to-do dictionary has been released.
            DestroySegmentedInlayCaches();
        }

        #endregion
        #region visualization lock handling, distance under mouse, ClearAllVisualizations

        /// <summary>
        /// Entry half of a visualization lock. It raises the global ignore counter by one, clears
        /// the active instance's visuals when asked and when any exist, and then forces the
        /// enabled/disabled event so listeners see the new ignore state.
        /// </summary>
        internal static void HandleDistanceToAntagonistVisualizationLockConstructor(bool clearVisualizations)
        {
            IDistanceToAntagonists active = ActiveDistanceToAntagonists;
            g_IgnoreEventsGlobalCounter = (InterlockedInteger)((int)g_IgnoreEventsGlobalCounter + 1);
            if (active != null)
            {
                if (clearVisualizations && active._HasVisualizations)
                    active.ClearAllVisualizations();
                active.InvokeOnEnabledDistabledStatusChangedIfRequired(true);
            }
        }

        /// <summary>
        /// Exit half of a visualization lock; the counter stays balanced only if each exit is
        /// paired with one entry. Example: with two nested locks the counter goes 2→1 and returns
        /// early. Only on 1→0 does the active instance schedule a full update and force the status
        /// event.
        /// </summary>
        internal static void HandleDistanceToAntagonistVisualizationLockDestructor()
        {
            IDistanceToAntagonists active = ActiveDistanceToAntagonists;
            g_IgnoreEventsGlobalCounter = (InterlockedInteger)((int)g_IgnoreEventsGlobalCounter - 1);
            // More exits than entries leave the counter negative and throw, after the decrement
            // has already been stored.
            if ((int)g_IgnoreEventsGlobalCounter < 0)
                throw new ArgumentOutOfRangeException("g_IgnoreEventsGlobalCounter<0");
            if ((int)g_IgnoreEventsGlobalCounter > 0)
                return;
            if (active != null)
            {
                active.UpdateEverythingSoon(true);
                active.InvokeOnEnabledDistabledStatusChangedIfRequired(true);
            }
        }

        /// <summary>
        /// Forwards a mouse-distance query from elsewhere to the active instance, and does nothing
        /// when none is active.
        /// </summary>
        public static void HandleDistanceUnderMouseFromExternalSource(ObjectPartInfo partInfoProjectedBackToPrimaryView, bool isExternalEventOrPossiblyFromSecondaryScene)
        {
            IDistanceToAntagonists active = ActiveDistanceToAntagonists;
            if (active != null)
                active.UpdateDistanceUnderMouse(partInfoProjectedBackToPrimaryView, isExternalEventOrPossiblyFromSecondaryScene);
        }

        /// <summary>
        /// Removes the false-color display from every tracked part. It returns without work when
        /// there is no jaw or dispatcher, during a hard shutdown, or when nothing is shown, and it
        /// re-posts itself when called off the dispatcher thread.
        /// </summary>
        public void ClearAllVisualizations()
        {
            if (m_Jaw == null || m_Jaw.Dispatcher == null)
                return;
            if (DentalConfig.ConfigBase.HasHardShutdownStarted)
                return;
            if (!_HasVisualizations || m_ToothPartsToDo == null)
                return;
            if (!m_Jaw.Dispatcher.CheckAccess())
            {
                m_Jaw.Dispatcher.BeginInvoke(new Action(ClearAllVisualizations), System.Windows.Threading.DispatcherPriority.Render);
                return;
            }
            // Checked again because state can change between posting and running on the
            // dispatcher.
            if (!_HasVisualizations || m_ToothPartsToDo == null)
                return;
            // The visuals flag is reset inside the same lock that guards the per-part teardown.
            lock (m_ToothPartsToDo)
            {
                foreach (ToothPart tp in m_ToothPartsToDo.Keys)
                    DestroyFalseColorDisplayForPart(tp, false);
                _HasVisualizations = false;
            }
        }

        #endregion
    }
    #endregion

    #region DistanceToAntagonists - FalseColorVisualization processing

    public partial class IDistanceToAntagonists
    {
        #region InvokeOnEnabledDistabledStatusChangedIfRequired, InvokeOnColorHealthyFlagsStatusChangedIfRequired, InvokeOnConsideredToothPartListChanged

        public event EventHandler OnEnabledDistabledStatusChanged;

        public event EventHandler OnColorHealthyFlagsStatusChanged;



        /// <summary>
        /// Raises OnEnabledDistabledStatusChanged only when forced or when a snapshot differs from
        /// the one taken at the last raise. The snapshot holds whether any parts are tracked, the
        /// ignore flag and the temporary-disabled flag. Example: the last raise saw parts and the
        /// dictionary is now empty, so hasParts differs, the event fires and the new snapshot is
        /// stored.
        /// </summary>
        public void InvokeOnEnabledDistabledStatusChangedIfRequired(bool forceInvoke = false)
        {
            if (m_Jaw == null)
                return;
            if (m_Jaw.Dispatcher == null)
                return;
            if (DentalConfig.ConfigBase.HasHardShutdownStarted)
                return;
            #region post to out context
            // With no subscribers it returns before posting, so the stored snapshot is not
            // updated.
            if (OnEnabledDistabledStatusChanged == null)
                return;
            if (!m_Jaw.Dispatcher.CheckAccess())
            {
                // Unforced calls are dropped while events are ignored, both before posting and
                // again once on the dispatcher. The force flag travels with the posted call.
                if ((!forceInvoke) && m_IgnoreEvents)
                    return;
                m_Jaw.Dispatcher.BeginInvoke((Action<bool>)InvokeOnEnabledDistabledStatusChangedIfRequired, System.Windows.Threading.DispatcherPriority.Render, forceInvoke);
                return;
            }
            #endregion
            if ((!forceInvoke) && m_IgnoreEvents)
                return;
            bool ignoreEventsCopy = m_IgnoreEvents;
            bool hasParts = (m_ToothPartsToDo != null) && (m_ToothPartsToDo.Count > 0);
            bool temporaryDisabledCopy = IsTemporaryDisabled;

            // Storing the snapshot here means repeated calls with the same state raise nothing.
            if ((forceInvoke) || (_InvokeOnEnabledDistabledStatusChangedLastHasParts != hasParts) || (_InvokeOnEnabledDistabledStatusChangedLastIgnore != ignoreEventsCopy) || (_InvokeOnEnabledDistabledStatusChangedLastTemporarilyDisabled != temporaryDisabledCopy))
            {
                _InvokeOnEnabledDistabledStatusChangedLastIgnore = m_IgnoreEvents;
                _InvokeOnEnabledDistabledStatusChangedLastHasParts = hasParts;
                _InvokeOnEnabledDistabledStatusChangedLastTemporarilyDisabled = temporaryDisabledCopy;
                EventHandler handler = OnEnabledDistabledStatusChanged;
                if (handler != null)
                    handler(this, new EventArgs());
            }
        }


        /// <summary>
        /// Follows the same pattern as the enabled/disabled event but tracks ColorHealthyTeeth,
        /// nullable, and ColorHealthyTeethWasAutomaticallyDone. The subscriber check comes first,
        /// before the jaw checks.
        /// </summary>
        public void InvokeOnColorHealthyFlagsStatusChangedIfRequired(bool forceInvoke = false)
        {
            if (OnColorHealthyFlagsStatusChanged == null)
                return;
            if (m_Jaw == null)
                return;
            if (m_Jaw.Dispatcher == null)
                return;
            if (DentalConfig.ConfigBase.HasHardShutdownStarted)
                return;

            if (!m_Jaw.Dispatcher.CheckAccess())
            {
                if ((!forceInvoke) && m_IgnoreEvents)
                    return;
                m_Jaw.Dispatcher.BeginInvoke((Action<bool>)InvokeOnColorHealthyFlagsStatusChangedIfRequired, System.Windows.Threading.DispatcherPriority.Render, forceInvoke);
                return;
            }
            if ((!forceInvoke) && m_IgnoreEvents)
                return;

            if ((forceInvoke) || (_InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeeth != ColorHealthyTeeth) || (_InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeethWasAutomaticallyDoneNull != ColorHealthyTeethWasAutomaticallyDone))
            {
                _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeeth = ColorHealthyTeeth;
                _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeethWasAutomaticallyDoneNull = ColorHealthyTeethWasAutomaticallyDone;
                EventHandler handler = OnColorHealthyFlagsStatusChanged;
                if (handler != null)
                    handler(this, new EventArgs());
            }
        }

        public event OnDistanceToAntagonistsUpdatedDistanceUnderMouseEventHandler OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent;

        #region IgnorePartVisibilityDuringUpdates, ColorHealthyTeeth, ColorHealthyTeethWasAutomaticallyDone

        /// <summary>
        /// The setter schedules a full update only on an actual change.
        /// </summary>
        public bool IgnorePartVisibilityDuringUpdates
        {
            get
            {
                return m_ignorePartVisibilityDuringUpdate;
            }
            set
            {
                if (m_ignorePartVisibilityDuringUpdate != value)
                {
                    m_ignorePartVisibilityDuringUpdate = value;
                    UpdateEverythingSoon(true);
                }
            }
        }

        /// <summary>
        /// An unset backing value reads as false.
        /// </summary>
        public bool ColorHealthyTeethWasAutomaticallyDone
        {
            get
            {
                return m_ColorHealthyTeethWasAutomaticallyDone.GetValueOrDefault(false);
            }
        }

        /// <summary>
        /// In special mode, in either smart-freeform move-all mode, the getter reports false
        /// whatever is stored. The setter still stores the value and schedules an update when it
        /// changes, null included.
        /// </summary>
        public bool? ColorHealthyTeeth
        {
            get
            {
                if (IsSpecialMode)
                {
                    if ((Mode == IDistanceToAntagonistVisualizationMode.SMART_FREEFORM_MOVE_ALL_WITH_DEFORMABLE_ANTAGONIST_AND_COLLISION) || (Mode == IDistanceToAntagonistVisualizationMode.SMART_FREEFORM_MOVE_ALL_WITHOUT_DEFORMABLE_ANTAGONIST_AND_COLLISION))
                        return false;
                }
                return m_ColorHealthyTeeth;
            }
            set
            {
                if ((m_ColorHealthyTeeth.HasValue != value.HasValue) || (m_ColorHealthyTeeth != value))
                {
                    m_ColorHealthyTeeth = value;
                    UpdateEverythingSoon(true);
                }
            }
        }

        #endregion
        #region ConsideredToothPartList & OnConsideredToothPartListChanged

        public event Action<IDistanceToAntagonists, List<ToothPart>> OnConsideredToothPartListChanged;


        /// <summary>
        /// Raises OnConsideredToothPartListChanged with the current key list when forced, or when
        /// the (ViewerObjectID, PartType) sequence differs from the last call's. The comparison is
        /// order-sensitive, so the same parts in a different enumeration order also raise. The new
        /// sequence is stored on every call that reaches the dispatcher thread, raised or not.
        /// </summary>
        public void InvokeOnConsideredToothPartListChanged(bool forceRaiseEvenIfNoChangeInPartList)
        {
            var raiseMe = OnConsideredToothPartListChanged;
            if (raiseMe == null)
                return;
            if (m_ToothPartsToDo == null)
                return;
            if (m_Jaw == null)
                return;
            var dispatcher = m_Jaw.Dispatcher;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => { InvokeOnConsideredToothPartListChanged(forceRaiseEvenIfNoChangeInPartList); }), System.Windows.Threading.DispatcherPriority.Render);
                return;
            }
            List<ToothPart> consideredToothPartList=null;
            // The keys are copied under the lock, so the event handler gets a list that later
            // dictionary changes do not affect.
            lock(m_ToothPartsToDo)
            {
                consideredToothPartList=m_ToothPartsToDo.Keys.ToList();
            }
            List<KeyValuePair<int,ToothPartType>> idAndPartType=new List<KeyValuePair<int, ToothPartType>>();
            foreach(ToothPart t in consideredToothPartList)
                idAndPartType.Add(new KeyValuePair<int, ToothPartType>(t.ViewerObjectID, t.PartType));
            bool forceRaise = forceRaiseEvenIfNoChangeInPartList;
            if (!forceRaiseEvenIfNoChangeInPartList)
            {
                if ((m_ConsideredToothPartListChangedLastViewerObjectIds == null) || (m_ConsideredToothPartListChangedLastViewerObjectIds.Count != idAndPartType.Count) || (!idAndPartType.SequenceEqual<KeyValuePair<int, ToothPartType>>(m_ConsideredToothPartListChangedLastViewerObjectIds)))
                    forceRaise = true;
            }
            m_ConsideredToothPartListChangedLastViewerObjectIds = idAndPartType;
            if (forceRaise)
                raiseMe(this, consideredToothPartList);
        }

        #endregion
        #region MarkAsChanged

        /// <summary>
        /// Flags one tracked part for recomputation and returns false when the dictionary is
        /// missing or the part is untracked. Special mode invalidates the change numbers and sets
        /// both pending flags. A color-only request keeps the recorded change numbers and sets just
        /// the color flag. A full change invalidates the change numbers and can also invalidate the
        /// neighbors.
        /// </summary>
        public bool MarkAsChanged(ToothPart part, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            if (m_ToothPartsToDo == null)
                return false;
            lock (m_ToothPartsToDo)
            {
                if (!m_ToothPartsToDo.ContainsKey(part))
                    return false;


                ToothPartToDoInfo pInfo = m_ToothPartsToDo[part];
                if (IsSpecialMode)
                {
                    pInfo.ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
                    pInfo.UpdateColorsPendingFlag = true;
                    pInfo.SpecialModeUpdateColorsPendingFlagOfOtherParts = true;
                }
                else if (onlyForFalseColorUpdateDueToAntagonistMovement)
                {
                    pInfo.UpdateColorsPendingFlag = true;
                }
                else
                {
                    pInfo.ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
                    pInfo.UpdateColorsPendingFlag = true;

                    // With neighbor visualization, the neighbor distances depend on this part's
                    // geometry. Each of the two neighbor slots that is tracked and has a
                    // non-negative index-data change number is invalidated, and m_ToDo is raised
                    // per neighbor.
                    if (VisualizeDistanceToNeighbors)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            // Assumes NeighborInfos holds at least two slots, since indexes 0 and
                            // 1 are read unconditionally.
                            ToothPartToDoInfo.NeighborInfo neighborInfo = pInfo.NeighborInfos[i];
                            if (neighborInfo != null)
                            {
                                ToothPart tp = neighborInfo.ToothPart;
                                if (tp != null)
                                {
                                    if (m_ToothPartsToDo.ContainsKey(tp))
                                    {
                                        ToothPartToDoInfo otherInfo = m_ToothPartsToDo[tp];
                                        if (otherInfo != null)
                                        {
                                            if (otherInfo.ViewerObjectChangeNumbers.MeshChangedNumber_IndexData >= 0)
                                            {
                                                otherInfo.ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
                                                m_ToDo++;
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (m_ToDo >= m_ToDoDone)
                    m_ToDo = m_ToDoDone + 1;
                // While the distance under the mouse is being tracked, labels are refreshed after
                // the next update.
                if (_IsUpdateDistanceUnderMouse)
                    _UpdateLabelsAfterNextTimeUpdate = true;
            }
            return true;
        }

        /// <summary>
        /// Holds the dictionary lock across the whole loop, and each per-part call re-enters the
        /// same monitor. It returns how many entries were tracked; a part listed twice is marked
        /// and counted twice.
        /// </summary>
        public int MarkAsChanged(List<ToothPart> parts, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            if (parts == null || parts.Count == 0)
                return 0;
            if (m_ToothPartsToDo == null)
                return 0;
            int result = 0;
            lock (m_ToothPartsToDo)
            {
                foreach (ToothPart part in parts)
                {
                    if (MarkAsChanged(part, onlyForFalseColorUpdateDueToAntagonistMovement))
                        result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Expands teeth into their parts, skipping types in AlwaysIgnoreParts. A part shared by
        /// several teeth is added once. No teeth or no eligible parts returns 0 without locking.
        /// </summary>
        public int MarkAsChanged(List<Tooth> forTheseTeeth, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            if (forTheseTeeth == null || forTheseTeeth.Count == 0)
                return 0;
            var consideredParts = new List<ToothPart>();
            foreach (Tooth tooth in forTheseTeeth)
            {
                foreach (ToothPart part in tooth.Parts)
                {
                    if (!AlwaysIgnoreParts.Contains(part.PartType))
                    {
                        if (!consideredParts.Contains(part))
                            consideredParts.Add(part);
                    }
                }
            }
            if (consideredParts.Count == 0)
                return 0;

            return MarkAsChanged(consideredParts, onlyForFalseColorUpdateDueToAntagonistMovement);
        }

        /// <summary>
        /// A null restriction means every tracked part; true selects upper parts and false selects
        /// lower ones. A part with unknown IsUpper defaults to the requested value, so it is
        /// included either way. Example: with restriction false and IsUpper null,
        /// GetValueOrDefault(false) is false, which matches.
        /// </summary>
        public int MarkAsChangedJaw(bool? restrictToUpperOrOtherwiseLower, bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            if (m_ToothPartsToDo == null)
                return 0;
            lock (m_ToothPartsToDo)
            {
                if (!restrictToUpperOrOtherwiseLower.HasValue)
                    return MarkAsChanged(m_ToothPartsToDo.Keys.ToList<ToothPart>(), onlyForFalseColorUpdateDueToAntagonistMovement);
                // The filtered keys are materialized into a list under the lock before marking, so
                // marking does not enumerate the live dictionary.
                return MarkAsChanged(m_ToothPartsToDo.Keys.Where(p => p.IsUpper.GetValueOrDefault(restrictToUpperOrOtherwiseLower.Value) == restrictToUpperOrOtherwiseLower.Value).ToList<ToothPart>(), onlyForFalseColorUpdateDueToAntagonistMovement);
            }
        }

        /// <summary>
        /// Marks every tracked part in both jaws.
        /// </summary>
        public int MarkAsChangedAll(bool onlyForFalseColorUpdateDueToAntagonistMovement)
        {
            return MarkAsChangedJaw(null, onlyForFalseColorUpdateDueToAntagonistMovement);
        }

        /// <summary>
        /// Asks each cached deformable image to force an update if it judges one necessary. The
        /// early exit reads Count without the lock, and the loop runs under it.
        /// </summary>
        private void MarkDeformableAntagonistImagesForUpdate()
        {
            #region Early Exit
            if ((m_DeformableAntagonistImagesForToothNumbers == null) || (m_DeformableAntagonistImagesForToothNumbers.Count == 0))
                return;
            #endregion

            lock (m_DeformableAntagonistImagesForToothNumbers)
            {
                foreach (KeyValuePair<int, DeformableAntagonistImage> kv in m_DeformableAntagonistImagesForToothNumbers)
                {
                    if (kv.Value != null)
                        kv.Value.MarkToForceUpdateIfNeccesary();
                }
            }
        }

        #endregion

        #endregion
    }

    #endregion

    #region DistanceToAntagonists - GPU acceleration

    public partial class IDistanceToAntagonists
    {
        #region PublicStuff

        /// <summary>
        /// Caches the GPU decision in a nullable field. When either application setting is off,
        /// false is cached for good. With no scene, the global support flag is returned without
        /// caching, so a later call with a scene decides again. With a scene its support is cached,
        /// and the session event is logged only on that first decision.
        /// </summary>
        public bool GPUAccelerationEnabled
        {
            get
            {
                bool result;
                if (_GPUAccelerationEnabled.HasValue)
                    result = _GPUAccelerationEnabled.Value;
                else
                {
                    if (Config.ApplicationSettings.RangeImageGPU && Config.ApplicationSettings.DistanceToAntagonist_GPURenderingAllowed)
                    {
                        if (Scene == null)
                            result = Viewer.RangeImageGPURendererSupportedGlobally;
                        else
                        {
                            if (Scene.RangeImageGPURendererSupported)
                            {
                                _GPUAccelerationEnabled = true;
                                DentalConfig.ErrorReporting.AddSessionEvent("IDistanceToAntagonistsInitializedWithGPUAccelerationEnabled");
                            }
                            else
                                _GPUAccelerationEnabled = false;
                            result = _GPUAccelerationEnabled.Value;
                        }
                    }
                    else
                    {
                        _GPUAccelerationEnabled = false;
                        result = _GPUAccelerationEnabled.Value;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// True only when GPU acceleration is on and the current mode works with range images.
        /// </summary>
        public bool GPUAccelerationEnabledAndUsedInCurrentMode
        {
            get { return GPUAccelerationEnabled && this.ModeUsesRangeImages; }
        }

        /// <summary>
        /// With GPU acceleration, sets the render algorithm from the setting, defaulting to 2. The
        /// renderer is initialized with the negation of the shader-visualization setting, which
        /// falls back to the global viewer-support flag. Without GPU acceleration the algorithm
        /// type is reset to 0.
        /// </summary>
        static void ConfigureRangeImageGPUMode(RangeImageObject ri, bool GPUAccelerationEnabled)
        {
            #region GPU Setting
            if (GPUAccelerationEnabled)
            {
                ri.RenderModelAlgorithmType = Config.ApplicationSettings.DistanceToAntagonist_DeformableAntagonistRenderModelAlgorithmType.GetValueOrDefault(2);
                ri.InitRangeImageGPURenderer(!Config.ApplicationSettings.DistanceToAntagonist_GPURenderingWithShaderVisualizationAllowed.GetValueOrDefault(Config.ApplicationSettings.RangeImageGPUViewerSupport));
            }
            else
            {
                ri.RenderModelAlgorithmType = 0;
            }
            #endregion
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Tri-state: null when there is no jaw or no active movement-type freeform, and true
        /// whenever GPU rendering is used in the current mode. Otherwise it is true if the
        /// always-on setting is set or freeform moves all. It is also true when the scan-data
        /// setting is set and any non-deformable static-image part belongs to at least one tooth
        /// and allows freeforming. In all other cases it is false.
        /// </summary>
        private bool? SceneFreeformMoveAllSimultanouslyMode
        {
            get
            {
                if (m_Jaw == null)
                    return null;
                if (GPUAccelerationEnabledAndUsedInCurrentMode)
                {
                    return true;
                }
                // Reads m_Scene directly; a null scene yields null, like missing freeform buttons.
                Viewer v = m_Scene;
                if ((v != null) && (v.FreeformButtons != ViewerMouseButtons.None))
                {
                    FreeformSettings ff = v.FreeformSettings;
                    if ((ff.type != FreeformType.off) && ff.IsMovementType)
                    {
                        if (Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandlingAlwaysOnInAnyFreeformMovement)
                            return true;
                        if (ff.MoveRotateScaleAll)
                            return true;
                        if (Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandlingAlsoForCorrectScanData)
                        {
                            if (m_Jaw.AllPartsOfTypes(NonDeformableToothPartTypesInStaticImages).Any(p => ((p.Teeth.Count >= 1) && (p.FreeformingAllowed))))

                            {
                                return true;
                            }
                        }
                        return false;
                    }
                }
                return null;
            }
        }

        #endregion
    }
    #endregion
}
