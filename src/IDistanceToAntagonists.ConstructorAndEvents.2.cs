/*
 * Keeps a distance-to-antagonist false-color visualization in step with the jaw and the 3D scene.
 * Its central job is grouping the teeth of all tracked tooth parts into merged, non-overlapping
 * tooth lists, which the deformable antagonist images use; when the grouping changes, all such
 * images are destroyed. The event handlers for scene freeform drawing, mesh changes, jaw movement
 * steps, treatment plan changes and tooth changes mark parts, teeth or jaws as changed and then
 * either update at once or schedule work on DispatcherTimers. Visibility changes collect teeth in
 * `_part_OnVisibilityChangedPendingTeeth`, which a 250 ms timer flushes. Changes to the set of
 * parts are debounced by a 500 ms timer that compares a request counter with a done counter.
 * `m_ToothPartsToDo`, `_additionalPartsToRespectOnMeshChanging` and the pending-teeth set are
 * locked wherever they are read or written.
 */
using DentalBaseDotNet;
using DentalBaseDotNet.BasicTypes;
using DentalConfig;
using DentalData;
using DentalData.Annotations;
using DentalHelperLib.HelperClasses;
using DentalHelperLib.HelperClasses.Specific.Colors;
using DentalHelperLib.HelperClasses.Specific.DistanceToAntagonists;
using DentalHelperLib.HelperClasses.Specific.DistanceToAntagonists.ControlHelper;
using DentalHelperLib.HelperClasses.Specific.DistanceToAntagonists.Modes;
using DentalHelperLib.ViewerDecorators;
using DentalHelperLib.ViewerDecorators.Shaps;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static DentalData.IDistanceToAntagonistVisualizationMode;
using static DentalData.ToothPartType;


namespace DentalHelperLib
{
#pragma warning disable CA1040

    /// <summary>
    /// If GPU acceleration is enabled or disabled depends on these factors:
    /// - If the parts are activated for visualization
    /// - If the parts are active: if they are active in a tooth step or moved out by steeboes, or are visible
    /// - If the jaws are been freeform moved
    /// - If the jaws are moved and if GPU ace is allowed during jaw movement
    /// - If freeforming is running (FreeformLogicManager.GlobalFreeformLogicManagers.FreeformIsGoingOnRightNow)
    /// - If the Config is enabled for GPU usage
    /// </summary>
    public partial class IDistanceToAntagonists : IDisposable
    {
        /// <summary>
        /// Updates and re-uses the matches between antagonist images and teeth.
        /// 
        /// This way, the DeformableAntagonistImage-Objects do not need to exchange their teeth.
        /// </summary>
        private bool? UpdateDeformableAntagonistImageToothListInformationIfRequired(bool forceUpdate = false)
        {
            // Returns null without touching the dirty flag when no parts are tracked or events are
            // ignored. Null therefore means no rebuild happened, true means the mapping changed
            // and the images were destroyed, and false means it was recomputed but came out equal.
            if (m_ToothPartsToDo != null && m_ToothPartsToDo.Count > 0 && IgnoreEvents == false)
            {
                // The mapping is rebuilt only when it is flagged dirty or the caller forces it;
                // otherwise control falls through to the final return null.
                if (m_DeformableAntagonistImageToothListInformationDirty == true || forceUpdate == true)
                {
                    Dictionary<Tooth, ToothList> newDict = new Dictionary<Tooth, ToothList>();


                    // Each candidate is a set of teeth that must end up sharing one list.
                    // Overlapping candidates are merged further down.
                    List<ToothList> listsAsCandidatesForUpdate = new List<ToothList>();
                    // The lock guards enumeration of `m_ToothPartsToDo` against the mesh and
                    // visibility handlers, which lock the same object.
                    lock (m_ToothPartsToDo)
                    {
                        // Checked again inside the lock, because the outer check ran without it.
                        if (m_ToothPartsToDo == null || m_ToothPartsToDo.Count == 0)
                        {
                            return null;
                        }

                        // In modes without deformable images the mapping is emptied, and it is
                        // only replaced when it holds entries. The dirty flag stays true, so
                        // switching to such a mode later forces a rebuild.
                        if (!ModeUsesDeformableAntagonistImage)
                        {
                            if (m_DeformableAntagonistImageToothListInformation.Count > 0)
                            {
                                m_DeformableAntagonistImageToothListInformation = newDict;
                            }
                            m_DeformableAntagonistImageToothListInformationDirty = true;
                            return null;
                        }


                        //teeth-cists are relevant for deformation-image-assignment
                        foreach (ToothPart part in m_ToothPartsToDo.Keys)
                        {
                            // Each part contributes the list of its own teeth. Parts without teeth
                            // add no candidate.
                            ToothList joinedTeethList = new ToothList(part.Teeth);
                            if (joinedTeethList.Count != 0)
                            {
                                listsAsCandidatesForUpdate.Add(joinedTeethList);
                            }
                        }

                        // With the setting on and all objects moving together, two extra
                        // candidates are added: all upper teeth go into `joinedTeethListsLeft` and
                        // all lower teeth into `joinedTeethListsRight`. Because these overlap
                        // every per-part list of their jaw, the merge below collapses all parts of
                        // one jaw into a single group. Example: upper parts {11,12} and {21} give
                        // a list {11,12,21}, which joins both parts.
                        if (Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandling && SceneFreeformMoveAllSimultanouslyMode == true)
                        {
                            var joinedTeethListsLeft = new ToothList();
                            var joinedTeethListsRight = new ToothList();

                            foreach (var tl in listsAsCandidatesForUpdate)
                            {
                                foreach (var t in tl)
                                {
                                    // A tooth with neither `IsUpper` nor `IsLower` set to true
                                    // goes into neither jaw list.
                                    if (t.IsUpper == true && !joinedTeethListsLeft.Contains(t))
                                    {
                                        joinedTeethListsLeft.Add(t);
                                    }
                                    else if (t.IsLower == true && !joinedTeethListsRight.Contains(t))
                                    {
                                        joinedTeethListsRight.Add(t);
                                    }
                                }
                            }
                            if (joinedTeethListsLeft.Count > 0)
                            {
                                listsAsCandidatesForUpdate.Add(joinedTeethListsLeft);
                            }
                            if (joinedTeethListsRight.Count > 0)
                            {
                                listsAsCandidatesForUpdate.Add(joinedTeethListsRight);
                            }
                        }
                    }

                    if (listsAsCandidatesForUpdate.Count > 0)
                    {
                        // With one candidate there is nothing to merge, so every tooth maps to
                        // that list after sorting it along the jaw.
                        if (listsAsCandidatesForUpdate.Count == 1)
                        {
                            var tl = listsAsCandidatesForUpdate[0];
                            tl.SortTeethAlongJaw();
                            foreach (var t in tl)
                            {
                                newDict[t] = tl;
                            }
                        }
                        else
                        {
                            // Fixed-point merge. Unmapped teeth map to their candidate. When a
                            // tooth already maps to another list, the candidate's teeth are
                            // appended to that list and the candidate is dropped. Passes repeat
                            // while any list grew. Example: A={1,2}, B={2,3}, C={3,4}. A maps 1
                            // and 2. For B, tooth 2 maps to A, so 3 is added to A and B is
                            // removed. For C, tooth 3 now maps to A, so 4 is added. A second pass
                            // changes nothing, and the result is A={1,2,3,4}.
                            bool listUpdated = true;
                            while (listUpdated)
                            {
                                listUpdated = false;

                                for (int i = 0; i < listsAsCandidatesForUpdate.Count; i++)
                                {
                                    var tl = listsAsCandidatesForUpdate[i];


                                    foreach (var t in tl)
                                    {
                                        ToothList tlTmp = null;
                                        if (newDict.TryGetValue(t, out tlTmp) == false)
                                        {
                                            newDict[t] = tl;
                                            continue;
                                        }
                                        if (tlTmp == tl)
                                        {
                                            continue;
                                        }


                                        foreach (var t2 in tl)
                                        {
                                            if (!tlTmp.Contains(t2))
                                            {
                                                tlTmp.Add(t2);
                                                // the 2nd list now also contains the teeth of the first. but this extended part might also be contained in other lists
                                                // => we have to iterate over all parts again to check each part again
                                                // for simplicity, in that case we iterate over all parts and all teeth again
                                                listUpdated = true;
                                            }
                                            
                                            // Every tooth of the absorbed candidate is remapped to
                                            // the surviving list, including teeth it already
                                            // contained.
                                            newDict[t2] = tlTmp;
                                        }
                                        // The absorbed candidate is removed and `i` is stepped
                                        // back, so the for-loop lands on the candidate that slid
                                        // into this index. `break` leaves the foreach over the
                                        // removed list.
                                        listsAsCandidatesForUpdate.RemoveAt(i);
                                        i--;
                                        break;
                                    }
                                }
                            }

                            // The distinct surviving lists are collected by reference and sorted
                            // along the jaw. The asserts then check that no tooth object sits
                            // twice in a row.
                            var newLists = new List<ToothList>();
                            foreach(var t in newDict.Keys)
                            {
                                var tl = newDict[t];
                                Trace.Assert(tl.Contains(t), "tl.Contains(t)");
                                if (!newLists.Contains(tl))
                                {
                                    newLists.Add(tl);
                                }
                            }

                            foreach(var tl in newLists)
                            {
                                tl.SortTeethAlongJaw();
                                for (int i = 0; i < tl.Count - 1; i++)
                                {
                                    Trace.Assert(!ReferenceEquals(tl[i], tl[i + 1]), "!ReferenceEquals(tl[i], tl[i + 1])");
                                }
                            }

                        }

                        // Only when `Viewer.CustomerID` is 0, Trace.Assert checks the result
                        // without changing it. Each tooth's list contains that tooth, every tooth
                        // of a list maps back to the same list, no two distinct lists share a
                        // tooth, and all teeth of each tracked part lie in one list.
                        if (Viewer.CustomerID == 0)
                        {
                            List<ToothList> checkedLists = new();
                            foreach (var t in newDict.Keys)
                            {
                                var tl = newDict[t];
                                Trace.Assert(tl.Contains(t), "tl.Contains(t)");
                                if (!checkedLists.Contains(tl))
                                {
                                    checkedLists.Add(tl);
                                }
                                foreach (var t2 in tl)
                                {
                                    Trace.Assert(ReferenceEquals(newDict[t2], tl), "ReferenceEquals(newDict[t2], tl)");
                                }
                            }

                            foreach (var forTheseTeeth in checkedLists)
                            {
                                Trace.Assert(!checkedLists.Any(lc =>
                                    !ReferenceEquals(lc, forTheseTeeth) && lc.TeethSharedWith(forTheseTeeth).Count > 0),
                                    "!listsAsCandidatesForUpdate.Any(lc =>\n" +
                                "                                !ReferenceEquals(lc, forTheseTeeth) && lc.TeethSharedWith(forTheseTeeth).Count > 0)");
                            }

                            // The lock is taken again because the part keys are read a second time
                            // here.
                            lock (m_ToothPartsToDo)
                            {
                                foreach (var part in m_ToothPartsToDo.Keys)
                                {
                                    Trace.Assert(part.Teeth.All(t => newDict.ContainsKey(t) && part.Teeth.All(t2 => newDict[t].Contains(t2))),
                                        "part.Teeth.All(t => newDict.ContainsKey(t) && part.Teeth.All(t2 => newDict[t].Contains(t2)))");
                                }
                            }
                        }

                        // An update is needed unless the old mapping has the same count and every
                        // tooth's old list is `AreEqual` to its new one. A null old mapping always
                        // requires an update.
                        bool updateRequired = true;
                        if (m_DeformableAntagonistImageToothListInformation != null && m_DeformableAntagonistImageToothListInformation.Count == newDict.Count)
                        {
                            bool same = true;
                            foreach (var t in newDict.Keys)
                            {
                                ToothList tl = newDict[t];
                                ToothList tlOld = null;
                                if (m_DeformableAntagonistImageToothListInformation.TryGetValue(t, out tlOld) == false || tlOld == null)
                                {
                                    same = false;
                                    break;
                                }
                                if (!tlOld.AreEqual(tl))
                                {
                                    same = false;
                                    break;
                                }
                            }
                            if (same)
                            {
                                updateRequired = false;
                            }
                            else
                            {
                                updateRequired = true;
                            }
                        }
                        if (updateRequired)
                        {
                            // The images are destroyed rather than given new teeth. A mapping
                            // change therefore rebuilds them for the new groups, which matches the
                            // summary above.
                            DestroyAllDeformableAntagonistImages();
                        }

                        m_DeformableAntagonistImageToothListInformation = newDict; // <- THIS CAN POSSIBLY STILL BE A WRONG MAPPING! THE LIST MIGHT ADD FURTHER TEETH
                        // The dirty flag is cleared only after a completed rebuild, so the early
                        // null returns leave pending work flagged.
                        m_DeformableAntagonistImageToothListInformationDirty = false;
                        return updateRequired;



                    }
                }
            }
            return null;
        }


        /// <summary>
        /// The Scene. You must set this, if you are using an interactive 3D scene.
        /// </summary>
        public Scene Scene
        {
            get { return m_Scene; }
            set
            {

                // Assigning the same scene does nothing. Otherwise the four handlers are detached
                // from the old scene and attached to the new one.
                if (m_Scene != value)
                {
                    if (m_Scene != null)
                    {
                        m_Scene.OnMouseDownObject -= m_Scene_OnMouseDownObject;
                        m_Scene.OnMouseMoveOverObject -= m_Scene_OnMouseMoveOverObject;
                        m_Scene.MouseLeave -= m_Scene_MouseLeave;
                        m_Scene.OnViewerDrawingAfterFreeform -= m_Scene_OnViewerDrawingAfterFreeform;
                        m_Scene = null;
                    }
                    // Resets the cached GPU flag when the scene changes. The only value set here
                    // is false, and only when the new scene lacks range-image GPU renderer
                    // support.
                    _GPUAccelerationEnabled = null;
                    m_Scene = value;
                    if (m_Scene != null)
                    {

                        // Removing each handler before adding it keeps a handler from being
                        // attached twice if it was already subscribed to this scene.
                        m_Scene.OnMouseDownObject -= m_Scene_OnMouseDownObject;
                        m_Scene.OnMouseMoveOverObject -= m_Scene_OnMouseMoveOverObject;
                        m_Scene.OnMouseDownObject += m_Scene_OnMouseDownObject;
                        m_Scene.OnMouseMoveOverObject += m_Scene_OnMouseMoveOverObject;
                        m_Scene.MouseLeave -= m_Scene_MouseLeave;
                        m_Scene.MouseLeave += m_Scene_MouseLeave;


                        m_Scene.OnViewerDrawingAfterFreeform -= m_Scene_OnViewerDrawingAfterFreeform;
                        m_Scene.OnViewerDrawingAfterFreeform += m_Scene_OnViewerDrawingAfterFreeform;
                        if (m_Scene.RangeImageGPURendererSupported == false)
                        {
                            _GPUAccelerationEnabled = false;
                        }
                    }
                }
            }
        }

        private void m_Scene_OnViewerDrawingAfterFreeform(Viewer viewer, RetVal rvFreeform)
        {
            // Only the two RetVal cases below trigger work; every other result is ignored.
            switch (rvFreeform)
            {
                case RetVal.ORDINARY_OBJECTS:
                case RetVal.ADDITIONAL_INVISIBLE_FREEFORM_POINTS:
                    {
                        // Reacts only to its own scene and only while `_Timer` is enabled, because
                        // the update below runs by calling that timer's tick directly.
                        if (viewer == null || m_Scene != viewer)
                        {
                            return;
                        }

                        if (_Timer == null || _Timer.IsEnabled == false)
                        {
                            return;
                        }

                        // Acts only when the GPU path is used in the current mode, the setting
                        // enforces GPU rendering during freeform, and freeforming is actually
                        // running.
                        if (GPUAccelerationEnabledAndUsedInCurrentMode && Config.ApplicationSettings.DistanceToAntagonist_GPURenderingAllowedEnforceDuringFreeform)
                        {
                            if (viewer.IsFreeformingGoingOnRightNow(false))
                            {
                                bool jawLowerChanged = false;
                                bool jawUperChanged = false;
                                // Each tooth part being freeformed is marked changed. The teeth of
                                // any deformable antagonist image registered under that part's
                                // `ToothNumberInAntagonistJaw` numbers are also marked, so the
                                // antagonist side gets recolored as well.
                                foreach (var v in viewer.FreeformObjectsCurrentlyActive)
                                {
                                    var part = v as ToothPart;
                                    if (part != null)
                                    {
                                        MarkAsChanged(part, false);
                                        if (part.IsLower == true)
                                        {
                                            jawLowerChanged = true;
                                        }
                                        if (part.IsUpper == true)
                                        {
                                            jawUperChanged = true;
                                        }

                                        if (m_DeformableAntagonistImagesForToothNumbers != null)
                                        {
                                            DeformableAntagonistImage lastDai = null;
                                            foreach (var t in part.Teeth) // the same teeth might occur multiple times -> remember last and check if different
                                            {
                                                DeformableAntagonistImage dai = null;
                                                if (m_DeformableAntagonistImagesForToothNumbers.TryGetValue(t.ToothNumberInAntagonistJaw, out dai))
                                                {
                                                    if (dai != null && lastDai != dai)
                                                    {
                                                        MarkAsChanged(dai.Teeth, true);
                                                        lastDai = dai;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // For movements that use group ids or move everything at once,
                                // whole jaws are marked. Both jaws touched gives
                                // `MarkAsChangedJaw(null, true)`, only lower gives false, and only
                                // upper gives true. Example: dragging a single lower part yields
                                // `MarkAsChangedJaw(false, true)`.
                                if (viewer.FreeformSettings.IsMovementType == true)
                                {
                                    if (viewer.FreeformSettings.UseFreeformMovementGroupIds == true ||
                                        viewer.FreeformSettings.MoveRotateScaleAll == true)
                                    {
                                        if (jawLowerChanged && jawUperChanged)
                                        {
                                            MarkAsChangedJaw(null, true);
                                        }
                                        else if (jawLowerChanged)
                                        {
                                            MarkAsChangedJaw(false, true);
                                        }
                                        else if (jawUperChanged)
                                        {
                                            MarkAsChangedJaw(true, true);
                                        }
                                    }
                                }

                                // Bumps `m_ToDo` and runs the timer tick synchronously, so the
                                // recolor happens during this drawing pass instead of after the
                                // timer interval.
                                m_ToDo++;
                                _Timer_Tick(_Timer, null);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }


            return;
        }

        private void part_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            // Only tooth parts count. A change to a tracked part marks that part.
            ToothPart part = objThatChanged as ToothPart;
            if (part == null || m_ToothPartsToDo == null)
            {
                return;
            }

            lock (m_ToothPartsToDo)
            {
                if (m_ToothPartsToDo.Keys.Contains(part))
                {
                    MarkAsChanged(part, false);
                }
            }

            // Any tracked key whose additional-part list contains the changed part is marked too,
            // because its coloring depends on that part's mesh.
            lock (_additionalPartsToRespectOnMeshChanging)
            {
                foreach (var key in _additionalPartsToRespectOnMeshChanging.Keys)
                {
                    if (_additionalPartsToRespectOnMeshChanging[key].Contains(part))
                    {
                        MarkAsChanged(key, false);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for additional parts. It does nothing for parts in `m_ToothPartsToDo`. Otherwise
        /// it marks the part if it is itself a key, and every key whose list contains it.
        /// </summary>
        private void _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            ToothPart part = objThatChanged as ToothPart;
            if (part == null || m_ToothPartsToDo == null)
            {
                return;
            }

            lock (m_ToothPartsToDo)
            {
                if (m_ToothPartsToDo.Keys.Contains(part))
                {
                    return;
                }
            }

            lock (_additionalPartsToRespectOnMeshChanging)
            {
                if (_additionalPartsToRespectOnMeshChanging.ContainsKey(part))
                {
                    MarkAsChanged(part, false);
                }
                foreach (var key in _additionalPartsToRespectOnMeshChanging.Keys)
                {
                    if (_additionalPartsToRespectOnMeshChanging[key].Contains(part))
                    {
                        MarkAsChanged(key, false);
                    }
                }
            }
        }

        private void IJawMovementControl_ApplyJawMovementStepEvent(IJawMovementControl ctrl, bool isStarting, int targetPosition)
        {
            // Ignored while events are ignored, without a scene or jaw, or when called off the
            // jaw's dispatcher thread, where `CheckAccess` returns false.
            if (IgnoreEvents == true)
            {
                return;
            }

            var scene = Scene;
            if (scene == null)
            {
                return;
            }
            if (m_Jaw == null || m_Jaw.Dispatcher.CheckAccess() == false)
            {
                return;
            }

            // Only steps with `isStarting` false trigger work, and only when the GPU path is
            // active and the instant-always setting is on.
            if (!isStarting)
            {
                if (GPUAccelerationEnabledAndUsedInCurrentMode &&
                    Config.ApplicationSettings.DistanceToAntagonist_GPURenderingAllowedEnforceDuringJawMovementInstantAlways)
                {
                    MarkAsChangedJaw(null, false);
                    MarkDeformableAntagonistImagesForUpdate(); // this must come after the MarkAsChangedJaw - otherwise the old dai info will be used
                    // If the FPS check postpones the update, the method returns without recoloring
                    // or redrawing. Otherwise it recolors and forces an immediate draw, so each
                    // jaw step shows at once.
                    bool? postponed = CheckIfUpdateShouldBePostponedDueToFPSSituation(isCalledFromGpuAccelerationTimer: true);
                    if (postponed == true)
                    {
                        return;
                    }
                    updateFalseColors(true, true, true);
                    scene.EnforceDrawNow();

                }
            }

        }

        private void IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent(IJawMovementControl ctrl, bool isLaunchedOrFinished)
        {

        }

        private void AttachOrDetachVisibilityChangedEventForAllPartsInJaw(bool attachElesDetach)
        {
            if (m_Jaw == null)
            {
                return;
            }
            // The handler is always removed first, so repeated calls never stack subscriptions. It
            // is re-added only when attaching, and never for part types in `AlwaysIgnoreParts`.
            foreach (var tooth in m_Jaw.Teeth)
            {
                foreach (var part in tooth.Parts)
                {
                    if (part != null)
                    {
                        part.OnVisibilityChanged -= part_OnVisibilityChanged;
                        if (attachElesDetach == true && !(AlwaysIgnoreParts.Contains(part.PartType)))
                        {
                            part.OnVisibilityChanged += part_OnVisibilityChanged;
                        }
                    }

                }
            }
            // Records the last mode so `m_Jaw_OnToothChanged` knows whether to reattach parts that
            // become visible. A null jaw leaves the flag unchanged.
            m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone = attachElesDetach;
        }

        private void M_Jaw_OnTreatmentPlanOptionsChanged(object sender, Jaw jawIfKnow, TreatmentPlanOptions treatmentPlanOptions, EventArgs args)
        {

            // Ignores option changes for other jaws.
            if (m_Jaw == null || jawIfKnow != m_Jaw)
            {
                return;
            }

            // Events that are not the last of a batch are skipped, so a batch of option changes
            // leads to a single `UpdateEverythingSoon(true)`.
            if (TreatmentPlanOptions.TreatmentPropertyPropertyChangedEventArgs.CanEventArgsBeSkippedBecauseNotIsLastEventOfMultiple(args) == true)
            {
                return;
            }

            UpdateEverythingSoon(true);
        }



        private void m_Jaw_OnToothChanged(object sender, ChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            // A `NotSet` reason carries no information and is ignored.
            if (e.Reasons == ToothChangedReason.NotSet)
            {
                return;
            }
            // When `PartsInViewer` is fully set, the part set itself changed, and the debounced
            // full rescan handles it. The per-part branch runs only for the three part and
            // visibility flags.
            if ((e.Reasons & ToothChangedReason.PartsInViewer) == ToothChangedReason.PartsInViewer) // part changed!
            {
                OnJawPartsChanged();
            }
            else if ((e.Reasons & (ToothChangedReason.PartsNotInViewer | ToothChangedReason.PartVisible | ToothChangedReason.PartNotVisible)) != ToothChangedReason.NotSet)
            {
                // tooth changed! 
                m_DeformableAntagonistImageToothListInformationDirty = true;
                // Any of these reasons can change tooth grouping, which is why the tooth list
                // mapping was flagged dirty just above.
                ToothPart part = e.Part;
                // Without a part, only the teeth the event names are marked changed.
                if (part == null)
                {
                    if (e.EventRaisedForTheseTeeth != null && e.EventRaisedForTheseTeeth.Count > 0)
                    {
                        MarkAsChanged(e.EventRaisedForTheseTeeth, false);
                    }
                    return;
                }

                // Ignored part types get no marking and no handler changes.
                if (AlwaysIgnoreParts.Contains(part.PartType))
                {
                    return;
                }
                var leTeeth = part.Teeth;

                var leTeethAlsoInvolved = leTeeth;
                // Teeth named by the event that are not among the part's teeth are marked changed
                // and added to `leTeethAlsoInvolved`, so they are also queued for the visibility
                // update below.
                if (e.EventRaisedForTheseTeeth != null && e.EventRaisedForTheseTeeth.Count > 0)
                {
                    var additionalTeeth = e.EventRaisedForTheseTeeth.Where(t => !leTeeth.Contains(t)).ToList();
                    if (additionalTeeth.Count > 0)
                    {
                        leTeethAlsoInvolved.AddRange(additionalTeeth);
                        MarkAsChanged(additionalTeeth, false);
                    }
                }

                // A part that becomes hidden is marked changed and loses its visibility handler.
                if ((e.Reasons & ToothChangedReason.PartNotVisible) != ToothChangedReason.NotSet)
                {
                    MarkAsChanged(part, false);
                }
                if ((e.Reasons & ToothChangedReason.PartNotVisible) == ToothChangedReason.PartNotVisible)
                {
                    part.OnVisibilityChanged -= part_OnVisibilityChanged;
                }
                // A part that becomes visible gets its handler back only if the jaw-wide attach is
                // in effect. Removing it first prevents a double subscription.
                if ((e.Reasons & ToothChangedReason.PartVisible) == ToothChangedReason.PartVisible &&
                    !AlwaysIgnoreParts.Contains(part.PartType))
                {
                    part.OnVisibilityChanged -= part_OnVisibilityChanged;
                    if (m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone == true)
                    {
                        part.OnVisibilityChanged += part_OnVisibilityChanged;
                    }
                }

                // When the visibility change matters for the visualization, the involved teeth are
                // queued under lock and the 250 ms timer is started. The tick processes all queued
                // teeth together.
                if (_updateTimerOnVisibilityChanged != null && IsVisualizationUpdateNecessaryOnVisibilityChanged(part))
                {
                    if (leTeethAlsoInvolved.Count > 0)
                    {
                        lock (_part_OnVisibilityChangedPendingTeeth)
                        {
                            foreach (var tooth in leTeethAlsoInvolved)
                            {
                                _part_OnVisibilityChangedPendingTeeth.Add(tooth);
                            }
                        }
                    }
                    _updateTimerOnVisibilityChanged.Start();
                }

            }

        }


        private void InitTimerOnVisibilityChanged()
        {
            // Created but not started here. `m_Jaw_OnToothChanged` starts it when teeth are
            // queued.
            _updateTimerOnVisibilityChanged = new DispatcherTimer();
            _updateTimerOnVisibilityChanged.Interval = new TimeSpan(0, 0, 0, 0, 250);
            _updateTimerOnVisibilityChanged.Tick += _updateTimerOnVisibilityChanged_Tick;
        }

        /// <summary>
        /// Checks Part visibilities immediatly and updates Visualizations, if required. 
        /// </summary>
        public void ForceImmediatelyUpdateOnVisibilityChanged()
        {
            // Calls the tick with a null sender, so pending teeth are processed at once without
            // the forced false-color update. Nothing happens if no teeth are pending.
            _updateTimerOnVisibilityChanged_Tick(null, null);
        }

        private void _updateTimerOnVisibilityChanged_Tick(object sender, EventArgs e)
        {
            if (IgnoreEvents == true)
            {
                return;
            }
            if (m_ToothPartsToDo == null)
            {
                return;
            }

            if (_updateTimerOnVisibilityChanged != null)
            {
                // Stopped on each tick so it fires once per batch. The next queued change starts
                // it again.
                _updateTimerOnVisibilityChanged.Stop();
            }

            HashSet<Tooth> part_OnVisibilityChangedPendingTeeth = null;

            lock (_part_OnVisibilityChangedPendingTeeth)
            {
                if (_part_OnVisibilityChangedPendingTeeth == null || _part_OnVisibilityChangedPendingTeeth.Count == 0)
                {
                    return;
                }

                // The pending teeth are copied and the shared set is cleared under lock. Teeth
                // queued during the following rescan wait for the next tick instead of being lost.
                part_OnVisibilityChangedPendingTeeth = new HashSet<Tooth>(_part_OnVisibilityChangedPendingTeeth);
                _part_OnVisibilityChangedPendingTeeth.Clear();
            }

            // Only timer-driven ticks, which have a non-null sender, force the false-color update.
            CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(sender != null, part_OnVisibilityChangedPendingTeeth);
        }


        public bool CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(bool forceUpdateFalseColors, HashSet<Tooth> restrictUpdateTextureCallsToTheseTeeth = null)
        {
            // A null result from `FindPartsToColor` aborts with false and changes nothing.
            var partsToColor = FindPartsToColor();
            if (partsToColor == null)
            {
                return false;
            }

            List<ToothPart> oldParts;
            lock (m_ToothPartsToDo)
            {
                // Copies the keys under lock so `removeObject` can change `m_ToothPartsToDo` while
                // the old parts are walked.
                oldParts = new List<ToothPart>(m_ToothPartsToDo.Keys);
            }
            foreach (var oldP in oldParts)
            {
                if (partsToColor != null && !partsToColor.Contains(oldP))
                {
                    removeObject(oldP);
                }
            }

            var mode = Mode;

            foreach (var newP in partsToColor)
            {

                // A part gets a texture if its type is in the ordered reconstruction map or in
                // `_additionalParts`, or in a special mode other than range-image
                // distance-to-scan-data, or in RMSE mode when its type is in
                // `DistanceToScanDataVisualizeTo`. Because && binds tighter than ||, the mode test
                // pairs only with that last condition.
                if (
                        PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.ContainsKey(newP.PartType) ||

                        _additionalParts.Contains(newP.PartType)
                        ||
                        (IsSpecialMode && !IsInDistanceToScanDataModeAndUsingRangeImage) ||
                        mode == DistanceToAntagonistVisualizationMode_TeethMesh_DistanceToScanData_ColoredByRMSE &&
                        DistanceToScanDataVisualizeTo.Contains(newP.PartType)
                    )
                {
                    // The tooth restriction only skips texture updates for parts outside those
                    // teeth. Parts that fail the type test still lose their display below.
                    if (restrictUpdateTextureCallsToTheseTeeth != null)
                    {
                        if (!newP.Teeth.Any(t => restrictUpdateTextureCallsToTheseTeeth.Contains(t)))
                        {
                            continue;
                        }
                    }
                    updateTexture(newP);
                }
                else
                {
                    // Parts that are not to be colored lose their false-color display and are
                    // marked changed.
                    DestroyFalseColorDisplayForPart(newP, false);
                    MarkAsChanged(newP, false);
                }

            }
            _updateTextureOfCurrentPartsPending = false;
            if (forceUpdateFalseColors)
            {
                // Runs only when the caller forces a false-color update. Reaching this point
                // returns true even when no texture was updated.
                updateFalseColors(true, true, false);
            }
            return true;
        }

        private void OnJawPartsChanged()
        {
            if (m_Jaw == null)
            {
                return;
            }
            // The timer is created on first use with Render priority and a 500 ms interval.
            if (_jawUpdateTimer == null)
            {
                _jawUpdateTimer = new DispatcherTimer(DispatcherPriority.Render);
                _jawUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _jawUpdateTimer.Tick += _jawUpdateTimer_Tick;
            }
            // Each call bumps the request counter and restarts the interval, so a burst of changes
            // produces one tick 500 ms after the last change.
            _jawUpdateToDo++;
            _jawUpdateTimer.Stop();
            _jawUpdateTimer.Start();
        }

        private void _jawUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (m_Jaw == null)
            {
                return;
            }
            // Takes a snapshot of the counter. When it equals `_jawUpdateDone`, nothing is new and
            // the timer stops. Otherwise the timer keeps running until a later tick finds no new
            // work.
            int check = _jawUpdateToDo;
            if (check == _jawUpdateDone)
            {
                _jawUpdateTimer.Stop();
                return;
            }
            // A changed part set invalidates the tooth grouping and resets
            // `m_ColorHealthyTeethWasAutomaticallyDone` to null.
            m_DeformableAntagonistImageToothListInformationDirty = true;

            m_ColorHealthyTeethWasAutomaticallyDone = null;

            try
            {
                // All antagonist images are destroyed, and the queued visibility work is dropped
                // because the full rescan below covers every part.
                DestroyAllAntagonistImages();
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

                CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(false);
            }
            finally
            {
                // Records the snapshot rather than the live counter, so requests that arrive
                // during this run trigger another pass. This step and `UpdateEverythingSoon` run
                // even if the rescan throws.
                _jawUpdateDone = check;
                UpdateEverythingSoon(false);
            }
        }
    }
}
#pragma warning restore CA1040
