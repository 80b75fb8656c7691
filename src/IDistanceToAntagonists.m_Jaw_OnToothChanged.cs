/*
 * Keeps the jaw's false-colour visualisation in step with changes to its teeth. Tooth-change
 * events take one of two paths. A parts-list change restarts a 500 ms render-priority timer that
 * later rebuilds everything. A mesh or add change marks the affected teeth as changed and queues
 * them for a 250 ms timer, which refreshes textures only for those teeth. Both timers end in
 * CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects, which asks FindPartsToColor for the
 * wanted parts, removes objects that are no longer wanted and updates textures. The pending-teeth
 * collection and m_ToothPartsToDo are read and written only under locks on themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists
    {
        /// <summary>
        /// Tooth-change handler for the jaw. The checks run in order and the first matching reason
        /// wins, so an event that carries both a parts-list bit and data bits goes only through the
        /// full rebuild path.
        /// </summary>
        private void m_Jaw_OnToothChanged(object sender, ChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (e.Reasons == ToothChangedReason.None)
            {
                return;
            }

            // A parts-list change schedules the debounced full rebuild and returns, because that
            // rebuild recomputes every part anyway.
            if ((e.Reasons & ToothChangedReason.PartsListOrLinkedListChanged) != 0)
            {
                OnJawPartsChanged();
                return;
            }

            // Reasons outside the data-change flags fall through this block and do nothing.
            if ((e.Reasons & ToothChangedReason.DataChanged_AddedRemovedOrMeshChanged) != 0)
            {
                // Set for every data change before any filtering, so even an ignored part type
                // invalidates the deformable antagonist tooth list.
                m_DeformableAntagonistImageToothListInformationDirty = true;

                ToothPart tp = e.Part;
                // With no part attached, only the teeth named in the event are marked. Nothing is
                // queued for the visibility timer.
                if (tp == null)
                {
                    if (e.EventRaisedForTheseTeeth != null && e.EventRaisedForTheseTeeth.Count > 0)
                    {
                        MarkAsChanged(e.EventRaisedForTheseTeeth);
                    }
                    return;
                }

                // Ignored part types stop here, after the dirty flag has already been set.
                if (AlwaysIgnoreParts.Contains(tp.PartType))
                {
                    return;
                }

                List<Tooth> raisedTeeth = tp.Teeth;
                // This refers to the same list as raisedTeeth and is not a copy, so the AddRange
                // below also grows raisedTeeth.
                List<Tooth> raisedUpdateTextureCallsToTheseTeeth = raisedTeeth;
                if (e.EventRaisedForTheseTeeth != null && e.EventRaisedForTheseTeeth.Count > 0)
                {
                    // Keeps event teeth that the part does not own. Example: event teeth {A,B,C}
                    // and part teeth {B} give {A,C}, which are marked changed and also queued for
                    // a texture update.
                    List<Tooth> nonIntersected = e.EventRaisedForTheseTeeth.Where(t => !raisedTeeth.Contains(t)).ToList();
                    if (nonIntersected.Count > 0)
                    {
                        raisedUpdateTextureCallsToTheseTeeth.AddRange(nonIntersected);
                        MarkAsChanged(nonIntersected);
                    }
                }

                // Any mesh-changed bit marks the part itself as changed, in addition to the teeth
                // marked above.
                if ((e.Reasons & ToothChangedReason.DataChanged_MeshChanged) != 0)
                {
                    MarkAsChanged(tp);
                }

                // On a mesh change the visibility handler is detached from the part. Within this
                // method only the Added branch below attaches it again.
                if ((e.Reasons & ToothChangedReason.DataChanged_MeshChanged) == ToothChangedReason.DataChanged_MeshChanged)
                {
                    tp.OnVisibilityChanged -= part_OnVisibilityChanged;
                }

                // Removing the handler before adding it leaves at most one subscription per part.
                // It is re-attached only once the jaw-wide attach pass has run, as recorded by
                // m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone.
                if ((e.Reasons & ToothChangedReason.DataChanged_Added) == ToothChangedReason.DataChanged_Added)
                {
                    if (!AlwaysIgnoreParts.Contains(tp.PartType))
                    {
                        tp.OnVisibilityChanged -= part_OnVisibilityChanged;
                        if (m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone == true)
                        {
                            tp.OnVisibilityChanged += part_OnVisibilityChanged;
                        }
                    }
                }

                // Until InitTimerOnVisibilityChanged has created the timer, no teeth are queued
                // and no delayed texture update happens.
                if (_updateTimerOnVisibilityChanged != null)
                {
                    // Teeth are queued only when the current mode actually visualises this part
                    // type.
                    if (IsVisualizationUpdateNecessaryOnVisibilityChanged(tp))
                    {
                        if (raisedUpdateTextureCallsToTheseTeeth.Count > 0)
                        {
                            // The tick handler drains this collection under the same lock. Holding
                            // it here keeps teeth that arrive during a drain for the next tick.
                            lock (_part_OnVisibilityChangedPendingTeeth)
                            {
                                foreach (Tooth tooth in raisedUpdateTextureCallsToTheseTeeth)
                                {
                                    _part_OnVisibilityChangedPendingTeeth.Add(tooth);
                                }
                            }
                        }
                        // The timer is started even when there are no teeth to queue. The tick
                        // then finds nothing pending and returns.
                        _updateTimerOnVisibilityChanged.Start();
                    }
                }
            }
        }
        #region Handling of very early Visibility-Changes that shouldn't get applied

        /// <summary>
        /// Creates the 250 ms timer that batches texture updates after mesh and add events. A
        /// DispatcherTimer raises Tick on the dispatcher thread, so the tick handler never runs at
        /// the same time as UI-thread event handlers.
        /// </summary>
        private void InitTimerOnVisibilityChanged()
        {
            _updateTimerOnVisibilityChanged = new System.Windows.Threading.DispatcherTimer();
            _updateTimerOnVisibilityChanged.Interval = new TimeSpan(0, 0, 0, 0, 250);
            _updateTimerOnVisibilityChanged.Tick += _updateTimerOnVisibilityChanged_Tick;
        }

        /// <summary>
        /// Processes the queued teeth at once, without waiting for the interval. Because sender is
        /// null here, forceUpdateFalseColors becomes false, so false colours are not forced the way
        /// a real timer tick forces them.
        /// </summary>
        public void ForceImmediatelyUpdateOnVisibilityChanged()
        {
            _updateTimerOnVisibilityChanged_Tick(null, null);
        }

        /// <summary>
        /// While IgnoreEvents is set or m_ToothPartsToDo is null, the handler returns before
        /// stopping the timer. It keeps ticking every 250 ms, and the queued teeth stay pending
        /// until processing is possible again.
        /// </summary>
        private void _updateTimerOnVisibilityChanged_Tick(object sender, EventArgs e)
        {
            if (IgnoreEvents)
            {
                return;
            }

            if (m_ToothPartsToDo == null)
            {
                return;
            }

            if (_updateTimerOnVisibilityChanged != null)
            {
                _updateTimerOnVisibilityChanged.Stop();
            }

            HashSet<Tooth> raisedUpdateTextureCallsToTheseTeeth = null;
            lock (_part_OnVisibilityChangedPendingTeeth)
            {
                if (_part_OnVisibilityChangedPendingTeeth == null || _part_OnVisibilityChangedPendingTeeth.Count == 0)
                {
                    return;
                }
                // Taking a snapshot and clearing under the lock lets new events queue teeth while
                // the update below runs. The HashSet also collapses duplicates, for example a
                // tooth queued by several parts.
                raisedUpdateTextureCallsToTheseTeeth = new HashSet<Tooth>(_part_OnVisibilityChangedPendingTeeth);
                _part_OnVisibilityChangedPendingTeeth.Clear();
            }

            // Only a genuine timer tick has a sender, so only timer-driven updates force a
            // false-colour refresh.
            CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(sender != null, raisedUpdateTextureCallsToTheseTeeth);
        }
        #endregion

        /// <summary>
        /// Updates all reconstructions.
        /// </summary>
        public bool CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(bool forceUpdateFalseColors, HashSet<Tooth> restrictUpdateTextureCallsToTheseTeeth = null)
        {
            // Returns false only when FindPartsToColor yields null, which happens when no jaw is
            // assigned. Otherwise it returns true.
            List<ToothPart> partsToColor = FindPartsToColor();
            if (partsToColor == null)
            {
                return false;
            }

            List<ToothPart> currentObjects = null;
            lock (m_ToothPartsToDo)
            {
                // The keys are copied under the lock so that removeObject below runs on a stable
                // list and outside the lock.
                currentObjects = new List<ToothPart>(m_ToothPartsToDo.Keys);
            }

            // Destroy old parts
            foreach (ToothPart tp in currentObjects)
            {
                if (partsToColor != null && !partsToColor.Contains(tp))
                {
                    removeObject(tp);
                }
            }

            // Mode is read once, so every part in this pass is judged against the same mode.
            IDistanceToAntagonistVisualizationMode currentMode = Mode;

            // Create new part objects
            foreach (ToothPart tp in partsToColor)
            {
                // A part gets a texture when one of these holds: its type is in the ordered
                // reconstruction types or in _additionalParts; a special mode is active, except
                // distance-to-scan-data with a range image; or the mode is DistanceToScanData and
                // the type is one of its targets. Any other part loses its false-colour display
                // and is marked changed.
                if (PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.ContainsKey(tp.PartType) || _additionalParts.Contains(tp.PartType)
                    ||
                    (IsSpecialMode && !IsInDistanceToScanDataModeAndUsingRangeImage) ||
                    (currentMode == IDistanceToAntagonistVisualizationMode.DistanceToScanData && DistanceToScanDataVisualizeTo.Contains(tp.PartType))
                    )
                {
                    // Special mode or non

                    if (restrictUpdateTextureCallsToTheseTeeth != null)
                    {
                        if (!tp.Teeth.Any(t => restrictUpdateTextureCallsToTheseTeeth.Contains(t)))
                        {
                            continue;
                        }
                    }

                    updateTexture(tp);
                }
                else
                {
                    // Currently not supported mode
                    DestroyFalseColorDisplayForPart(tp, false);
                    MarkAsChanged(tp);
                }
            }

            // Cleared after every pass, whether or not textures were limited to certain teeth.
            _updateTextureOfCurrentPartsPending = false;

            if(forceUpdateFalseColors)
            {
                updateFalseColors(true, true);
            }

            return true;
        }

        /// <summary>
        /// Called when something assigned to the Jaw parts changed
        /// </summary>
        private void OnJawPartsChanged()
        {
            // Without a jaw nothing is scheduled, and the increment below is skipped as well.
            if (m_Jaw == null)
            {
                return;
            }
            
            // Update which parts to color
            if (_jawUpdateTimer == null)
            {
                // Created lazily on the first parts change. Render priority means the tick is
                // dispatched alongside rendering work, not at background priority.
                _jawUpdateTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                _jawUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _jawUpdateTimer.Tick += _jawUpdateTimer_Tick;
            }
            // Each event increments this request counter. The tick compares it with _jawUpdateDone
            // to tell whether a rebuild is still owed.
            ++_jawUpdateToDo;

            // Stopping and starting resets the 500 ms interval. A burst of events therefore leads
            // to one rebuild 500 ms after the last event.
            _jawUpdateTimer.Stop();
            _jawUpdateTimer.Start();
        }

        private void _jawUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (m_Jaw == null)
            {
                return;
            }

            // Snapshot of the request counter. Events raised during the rebuild push
            // _jawUpdateToDo above this value, so a later tick runs again.
            int updateWait = _jawUpdateToDo;
            // The timer is stopped only here, once no new request is left. After a rebuild it
            // keeps running, and the next tick stops it unless more events came in.
            if (updateWait == _jawUpdateDone)
            {
                _jawUpdateTimer.Stop();
                return;
            }
            m_DeformableAntagonistImageToothListInformationDirty = true;
            // Resets the automatic healthy-teeth decision so that FindPartsToColor decides it
            // again for the new parts list.
            m_ColorHealthyTeethWasAutomaticallyDone = null;
            try
            {
                DestroyAllAntagonistImages();

                // Read new parts to color
                if (_updateTimerOnVisibilityChanged != null)
                {
                    _updateTimerOnVisibilityChanged.Stop();
                    if (_part_OnVisibilityChangedPendingTeeth != null)
                    {
                        lock (_part_OnVisibilityChangedPendingTeeth)
                        {
                            _part_OnVisibilityChangedPendingTeeth.Clear();
                        }
                    }
                }

                // Rebuilds for all teeth, with no tooth restriction and no forced false-colour
                // update. UpdateEverythingSoon in the finally block follows it.
                CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(false);
            }
            finally
            {
                // Recorded in finally, so even after an exception the counters meet and the timer
                // does not retry the same request on every tick.
                _jawUpdateDone = updateWait; // <- even in the case this failed we give back some lease of live to not be stuck in an endless loop
                
                UpdateEverythingSoon(false);
            }
        }

        /// <summary>
        /// Calculates which parts should be colored to visualize the distance to its anatomic parts.
        /// </summary>
        /// <returns>A list with parts.</returns>
        private List<ToothPart> FindPartsToColor()
        {
            // A null result makes CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects
            // return false without touching any existing objects.
            if (m_Jaw == null)
            {
                return null;
            }

            // When m_ignorePartVisibilityDuringUpdate is set, hidden parts count as candidates
            // everywhere below except the InitialGingivaShell addition.
            bool requiresVisibleParts = !m_ignorePartVisibilityDuringUpdate;

            m_ColorHealthyTeethWasAutomaticallyDone = null;

            // Hooks antagonist_OnMeshChanged through OnMeshChangedAddEventHandlerIfNotExists on
            // every antagonist scan part. Scene is overwritten on each pass, so it ends up holding
            // the last part's scene.
            foreach (ToothPart tp in GetAllPossibleAntagonistScanDataParts(m_Jaw))
            {
                tp.OnMeshChangedAddEventHandlerIfNotExists(antagonist_OnMeshChanged);
                Scene = tp.Scene;
            }

            TreatmentPlanOptions tpo = m_Jaw.TreatmentPlanOptions;
            bool isSpecialMode = IsSpecialMode;

            List<ToothPart> tpl = new List<ToothPart>();

            // For each tooth, special modes add their chosen part directly to tpl. Other modes
            // track the best candidates and add them after the tooth's parts have been scanned.
            foreach (Tooth t in m_Jaw.Teeth)
            {
                // True when either application setting is on. It enables the extra best
                // non-reduced candidate in the normal-mode path.
                bool visualizeAnatomicPartsAsWellIfReconstructionExists = DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts || DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicPartsIfFalseThenStillVisualizeOnAnatomicSurface;

                ToothPart tpBestHeight = null;
                ToothPart tpBestHeightAnatomic = null;
                // int.MaxValue is a sentinel, so the first priority found always wins. Comparisons
                // are strict, so of two parts with equal priority the first one encountered is
                // kept.
                int tpBestHeightPriority = int.MaxValue;
                int tpBestHeightAnatomicPriority = int.MaxValue;
                // Created fresh for each tooth, so it only ever holds t. It makes the
                // alternate-session branch run at most once per tooth, on that tooth's first
                // eligible part.
                List<Tooth> hasTriedCalculationOnTooth = new List<Tooth>();
                int tbhVirtualPrepPriority = int.MaxValue;
                ToothPart tpBestHeightVirtualPrep = null;
                
                foreach (ToothPart tp in t.Parts)
                {
                    if (!AlwaysIgnoreParts.Contains(tp.PartType) && tp != null && (tp.Visible || !requiresVisibleParts) && !tp.IsDisposedViewerObject)
                    {
                        // A part already chosen, for example one shared by several teeth, is not
                        // evaluated a second time.
                        if (tpl.Contains(tp))
                        {
                            // already checked
                            continue;
                        }

                        bool? treatmentPlanOptionExclude = IsPartExcludeDueToTreatmentPlanOptions(tpo, tp, isSpecialMode);
                        // Only an explicit true excludes the part. Both null and false keep it.
                        if (treatmentPlanOptionExclude == true)
                        {
                            continue;
                        }

                        List<ViewerObject> objectsToVisualize = null;
                        List<ViewerObject> objectsToVisualize_changing = null;


                        if (isSpecialMode)
                        {
                            ToothPart choosenPart = tp;
                            bool alternateSession = Mode == IDistanceToAntagonistVisualizationMode.AngleToOcclusalSurface || Mode == IDistanceToAntagonistVisualizationMode.DistanceToAdjacentTeeth || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAdjacentTeeth;
                            if (alternateSession)
                            {
                                // Get priority part
                                ToothPart pref = null;
                                if (hasTriedCalculationOnTooth.Contains(t))
                                {
                                    continue;
                                }
                                hasTriedCalculationOnTooth.Add(t);

                                HashSet<ToothPart> properParts = new HashSet<ToothPart>();
                                // AngleToOcclusalSurface draws from AnglesToAxisVisualizeFrom, and
                                // the other alternate modes draw from the ordered reconstruction
                                // types. The two ortho modes replace this list below.
                                ToothPartTypeCollection pl = Mode == IDistanceToAntagonistVisualizationMode.AngleToOcclusalSurface ? AnglesToAxisVisualizeFrom : PartsForVisualizationOfVisibleReconstructionsInThatOrder;
                                
                                if (Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAdjacentTeeth)
                                {
                                    bool isDistanceToAntagonist = Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist;

                                    if (isDistanceToAntagonist)
                                    {
                                        // The distance-to-antagonist list begins with the bracket
                                        // and InitialContactPoints. Next come the ortho reduced
                                        // types without VitiEGingivaStumpf2, and that type is
                                        // appended last.
                                        pl = new ToothPartTypeCollection(new ToothPartType[]{ ToothPartType.OrthoTreatmentBracket, ToothPartType.InitialContactPoints })
                                            // block ToothPartType.VitiEGingivaStumpf2
                                            .Join(ToothPartTypeCollection.OrthoReducedParts.Minus(ToothPartType.VitiEGingivaStumpf2))
                                            .Join(ToothPartType.VitiEGingivaStumpf2);
                                    }
                                    else
                                    {
                                        // The adjacent-teeth list begins with
                                        // VirtualPreparationEmax and InitialContactPoints,
                                        // followed by the virtual-preparation types minus the
                                        // ortho restorative-plan types.
                                        pl = new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.VirtualPreparationEmax, ToothPartType.InitialContactPoints })
                                            .Join(ToothPartTypeCollection.VirtualPreparations.Minus(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan));
                                    }

                                    // Add condradict type/status parts

                                    if(tpo != null)
                                    {
                                        if (isDistanceToAntagonist)
                                        {
                                            if (tpo.InteractiveSessionIncludeToothMassLossRelated == true)
                                            {
                                                // Adds the cut-away types that virtual preparations
                                                // map to. Veneer and crown types are kept only when
                                                // their option is explicitly true.
                                                ToothPartTypeCollection conflictTypes = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values);

                                                if (tpo.InteractiveSessionIncludeVeneer != true)
                                                {
                                                    conflictTypes.RemoveCollection(ToothPartTypeCollection.AnyPartTypesThatContain_Veneer);
                                                }

                                                if (tpo.InteractiveSessionIncludeCrown != true)
                                                {
                                                    conflictTypes.RemoveCollection(ToothPartTypeCollection.AnyPartTypesThatContain_Crown);
                                                }

                                                // Index 2 places the conflict types directly after
                                                // the two leading entries, the bracket and
                                                // InitialContactPoints.
                                                pl.InsertRange(2, conflictTypes);
                                            }

                                            // Only an explicit false removes the bracket and its
                                            // wing and bracket-position types; null keeps them.
                                            if (tpo.InteractiveSessionIncludeOrthoPlans == false)
                                            {
                                                pl.Remove(ToothPartType.OrthoTreatmentBracket);
                                                pl.RemoveAll(tpt => tpt == ToothPartType.OrthoTreatmentBracket_LeftWing || tpt == ToothPartType.OrthoTreatmentBracket_RightWing || tpt == ToothPartType.VitiEGingiva_LeftBracketPosition || tpt == ToothPartType.VitiEGingiva_RightBracketPosition);
                                            }
                                        }

                                        // An explicit false removes the initial-situation types.
                                        // When ortho plans are also explicitly excluded, the ortho
                                        // reduced types go too.
                                        if (tpo.InteractiveSessionIncludeInitialSituation == false)
                                        {
                                            pl.Remove(ToothPartType.InitialContactPoints);
                                            pl.RemoveAll(tpt => tpt == ToothPartType.InitialFit_LeftBorder || tpt == ToothPartType.InitialFit_RightBorder || tpt == ToothPartType.Preparation_LeftMargin || tpt == ToothPartType.Preparation_RightMargin);

                                            if (tpo.InteractiveSessionIncludeOrthoPlans == false)
                                            {
                                                pl.RemoveAll(tpt => ToothPartTypeCollection.OrthoReducedParts.Contains(tpt));
                                            }
                                        }

                                        // Preparation margins stay only when veneer and
                                        // restorations are both explicitly included.
                                        if (tpo.InteractiveSessionIncludeVeneer != true || tpo.InteractiveSessionIncludeRestorations != true)
                                        {
                                            pl.RemoveAll(tpt => tpt == ToothPartType.Preparation_LeftMargin || tpt == ToothPartType.Preparation_RightMargin);
                                        }

                                        // Initial-fit borders stay only when crown and
                                        // restorations are both explicitly included.
                                        if (tpo.InteractiveSessionIncludeCrown != true || tpo.InteractiveSessionIncludeRestorations != true)
                                        {
                                            pl.RemoveAll(tpt => tpt == ToothPartType.InitialFit_LeftBorder || tpt == ToothPartType.InitialFit_RightBorder);
                                        }
                                    }
                                }

                                // Collects this tooth's parts whose type is in the list and which
                                // are visible, or whose visibility is not required.
                                foreach (ToothPart pl_part in t.Parts)
                                {
                                    if (!requiresVisibleParts || pl_part.Visible)
                                    {
                                        if (pl.Contains(pl_part.PartType))
                                        {
                                            properParts.Add(pl_part);
                                        }
                                    }
                                }

                                // The tooth picks its highest-priority part from the candidates. A
                                // null, hidden, disposed or already chosen result skips the tooth.
                                pref = t.PartPrioritiesGetHighestPart(properParts);

                                if (pref == null || (!pref.Visible && requiresVisibleParts) || pref.IsDisposedViewerObject || tpl.Contains(pref))
                                {
                                    continue;
                                }

                                choosenPart = pref;

                                GetObjectsForVisualization(choosenPart, out objectsToVisualize_changing, out objectsToVisualize);
                            }
                            else
                            {
                                GetObjectsForVisualization(tp, out objectsToVisualize_changing, out objectsToVisualize);
                            }

                            // A part is added only when both output lists are non-empty and the
                            // changing list contains the chosen part itself.
                            if (objectsToVisualize != null && objectsToVisualize_changing != null && (objectsToVisualize.Count > 0 && objectsToVisualize_changing.Count > 0 && objectsToVisualize_changing.Contains(choosenPart)))
                            {
                                if (objectsToVisualize != null && objectsToVisualize.Count > 0)
                                {
                                    // The copy keeps the stored dependency list apart from the
                                    // list returned by GetObjectsForVisualization.
                                    List<ViewerObject> currentVisCopy = new List<ViewerObject>(objectsToVisualize);
                                    lock (_additionalPartsToRespectOnMeshChanging)
                                    {
                                        // The dictionary maps each chosen part to the objects
                                        // whose mesh changes it must follow. An existing non-empty
                                        // list is synced in place. Example: old {A,B} and current
                                        // {B,C} first become {A,B,C}, then {B,C}, and A's handler
                                        // is checked for removal.
                                        if (!_additionalPartsToRespectOnMeshChanging.TryGetValue(choosenPart, out List<ViewerObject> oldList))
                                        {
                                            _additionalPartsToRespectOnMeshChanging[choosenPart] = currentVisCopy;
                                            oldList = currentVisCopy;
                                        }
                                        else if (oldList != null && oldList.Count > 0)
                                        {
                                            foreach (ViewerObject vo in currentVisCopy)
                                            {
                                                if (!oldList.Contains(vo))
                                                {
                                                    oldList.Add(vo);
                                                }
                                            }
                                            foreach (ViewerObject vo in oldList.ToList())
                                            {
                                                if (!currentVisCopy.Contains(vo))
                                                {
                                                    oldList.Remove(vo);
                                                    RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(vo);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            _additionalPartsToRespectOnMeshChanging[choosenPart] = currentVisCopy;
                                        }

                                        foreach (ViewerObject vo in currentVisCopy)
                                        {
                                            // Removing the handler before adding it leaves exactly
                                            // one subscription per object, even when a part is
                                            // processed on every rebuild.
                                            vo.OnMeshChanged -= _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged;
                                            vo.OnMeshChanged += _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged;
                                        }
                                    }
                                }

                                if (!tpl.Contains(choosenPart))
                                {
                                    tpl.Add(choosenPart);
                                }
                            }
                        }
                        else
                        {
                            // Normal modes: a lower number means higher priority. tpBestHeight is
                            // the overall best part; tpBestHeightAnatomic is the best part whose
                            // type is not a reduced type; tpBestHeightVirtualPrep is the best
                            // InitialContactPoints or VirtualPreparationEmax part.
                            int priority = -1;
                            if (PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.TryGetValue(tp.PartType, out priority))
                            {
                                if (tpBestHeightPriority > priority)
                                {
                                    tpBestHeight = tp;
                                    tpBestHeightPriority = priority;
                                }

                                if (visualizeAnatomicPartsAsWellIfReconstructionExists && tpBestHeightAnatomicPriority > priority)
                                {
                                    if (!ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                                    {
                                        tpBestHeightAnatomicPriority = priority;
                                        tpBestHeightAnatomic = tp;
                                    }
                                }

                                if (tp.PartType == ToothPartType.InitialContactPoints || tp.PartType == ToothPartType.VirtualPreparationEmax)
                                {
                                    if (tbhVirtualPrepPriority > priority)
                                    {
                                        tbhVirtualPrepPriority = priority;
                                        tpBestHeightVirtualPrep = tp;
                                    }
                                }
                            }
                        }
                    }
                }
                    
                if (isSpecialMode == false)
                {
                    // Example: a reduced part R with priority 0 and a non-reduced part A with
                    // priority 2, with the anatomic setting on. tpBestHeight is R and the anatomic
                    // best is A, so A is added and then R. The virtual-prep part goes first, when
                    // it differs from the best part.
                    if (tpBestHeight != null && tpBestHeightVirtualPrep != null && tpBestHeight != tpBestHeightVirtualPrep && !tpl.Contains(tpBestHeightVirtualPrep))
                    {
                        tpl.Add(tpBestHeightVirtualPrep);
                    }

                    if (tpBestHeight != null && !tpl.Contains(tpBestHeight))
                    {
                        if (visualizeAnatomicPartsAsWellIfReconstructionExists && tpBestHeightAnatomic != null && tpBestHeightAnatomic != tpBestHeight && !tpl.Contains(tpBestHeightAnatomic))
                        {
                            tpl.Add(tpBestHeightAnatomic);
                        }

                        if (!tpl.Contains(tpBestHeight))
                        {
                            tpl.Add(tpBestHeight);
                        }
                        // Extra scan data part
                        if (tpBestHeight != null && tpBestHeight.PartType == ToothPartType.Bottom)
                        {
                            foreach (ToothPart tp in t.GetAllPartsByType(ToothPartType.InitialGingivaShell))
                            {
                                if (!tpl.Contains(tp) && tp.Visible)
                                {
                                    tpl.Add(tp);
                                }
                            }
                        }
                    }
                }
            }

            if (ModeIsDistanceToAntagonistOrDistanceToAdjacent)
            {
                bool? lastDecision = ColorHealthyTeethWasAutomaticallyDone;
                // An explicit ColorHealthyTeeth decides. When it is null, healthy teeth are
                // coloured only if no tooth part was found above.
                if (ColorHealthyTeeth ?? tpl.Count == 0)
                {
                    bool previous = m_VisualizeDistanceToAntagonists;
                    m_ColorHealthyTeethWasAutomaticallyDone = false;

                    // Always include Bottom
                    foreach (ToothPart tp in m_Jaw.AllPartsOfTypes(_additionalParts))
                    {
                        if ((tp.Visible || !requiresVisibleParts) && !tp.IsDisposedViewerObject)
                        {
                            // && binds tighter than ||, so InitialContactPoints and
                            // VirtualPreparationEmax parts are always skipped here. Scan-data
                            // parts are skipped only when distance visualisation was previously
                            // off.
                            if (!previous && ModeIsDistanceToAntagonistOrDistanceToAdjacent && ToothPartTypeCollection.ScanDataOfJaw.Contains(tp.PartType) || tp.PartType == ToothPartType.InitialContactPoints || tp.PartType == ToothPartType.VirtualPreparationEmax)
                            {
                                // Scan data visualization is turned off and this is scan data
                                continue;
                            }
                            // This ends up true exactly when tpl was empty before this loop and at
                            // least one part passed the filter.
                            if (tpl.Count == 0)
                            {
                                m_ColorHealthyTeethWasAutomaticallyDone = true;
                            }
                            if (tp != null && !tpl.Contains(tp))
                            {
                                tpl.Add(tp);
                            }
                        }
                    }
                }
                else
                {
                    m_ColorHealthyTeethWasAutomaticallyDone = false;
                }

                // When the automatic decision has changed and something will be drawn, the stored
                // range images are discarded at the next render.
                if (lastDecision != m_ColorHealthyTeethWasAutomaticallyDone && tpl.Count > 0)
                {
                    // clear false color data next time something renders, since we can reuse old data currently
                    clearRangeImagesOnNextUpdate = true;
                }
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAnatomicShapes)
            {
                // Bottom parts are never shown in this mode, including those added by the
                // healthy-teeth step above.
                tpl.RemoveAll(v => v.PartType == ToothPartType.Bottom);
            }

            return tpl;
        }

        /// <summary>
        /// Checks whether a change of the given part requires an update of the visualization in the current mode.
        /// </summary>
        private bool IsVisualizationUpdateNecessaryOnVisibilityChanged(ToothPart tp)
        {
            if (m_Jaw == null || tp == null)
            {
                return false;
            }

            if (tp.IsDisposedViewerObject)
            {
                return false;
            }

            if (AlwaysIgnoreParts.Contains(tp.PartType))
            {
                return false;
            }

            if (PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.ContainsKey(tp.PartType) || _additionalParts.Contains(tp.PartType))
            {
                return true;
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToAdjacentTeeth)
            {
                if (ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                {
                    return true;
                }

                if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                {
                    return true;
                }
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAdjacentTeeth)
            {
                if (tp.PartType == ToothPartType.OrthoTreatmentBracket || tp.PartType == ToothPartType.InitialContactPoints || tp.PartType == ToothPartType.VirtualPreparationEmax
                    || ToothPartTypeCollection.OrthoReducedParts.Contains(tp.PartType)
                    || ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values.Contains(tp.PartType))
                {
                    return true;
                }
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.AngleToOcclusalSurface)
            {
                if (ToothPartTypeCollection.Bottoms.Contains(tp.PartType) || ToothPartTypeCollection.Preparations.Contains(tp.PartType))
                {
                    return true;
                }
            }

            // ModeReducedPartsVisualizeOnShrinkedParts false tracks only anatomic parts and true
            // only reduced parts; null tracks both. A merged part counts when at least one of its
            // source parts has a matching type.
            if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToReducedParts)
            {
                if (ModeReducedPartsVisualizeOnShrinkedParts != true)
                {
                    if (ToothPartTypeCollection.AnatomicParts.Contains(tp.PartType)
                        || (ToothPartTypeCollection.MergedParts.Contains(tp.PartType) && tp.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.AnatomicParts, true).Count > 0))
                    {
                        return true;
                    }
                }

                if (ModeReducedPartsVisualizeOnShrinkedParts != false)
                {
                    if (ToothPartTypeCollection.ReducedParts.Contains(tp.PartType)
                        || (ToothPartTypeCollection.MergedParts.Contains(tp.PartType) && tp.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.ReducedParts, true).Count > 0))
                    {
                        return true;
                    }
                }
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAnatomic && BarDistanceToAnatomicVisualizeTo.Contains(tp.PartType))
            {
                return true;
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToAbutment)
            {
                if (DistanceToAbutmentVisualizeFrom.Contains(tp.PartType) || DistanceToAbutmentVisualizeTo.Contains(tp.PartType))
                {
                    return true;
                }
            }

            if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToScanData && DistanceToScanDataVisualizeTo.Contains(tp.PartType))
            {
                return true;
            }

            // Part types that none of the active mode's rules name do not cause a texture refresh.
            return false;
        }
    }
}
