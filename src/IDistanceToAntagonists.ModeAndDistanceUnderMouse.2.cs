/*
 * Computes and reports distances between a tooth part under the mouse and the antagonist or
 * related geometry, and manages the lifetime of the visualization that colours those distances.
 * The constructor attaches four static events, and Dispose detaches them again before it calls
 * Cleanup, which stops the timer and drops the per-part work list, cached images and jaw event
 * handlers. Setting Mode decides whether a change needs only a scheduled update or also a rebuild
 * of the timer and all textures. Mouse events from the scene reach UpdateDistanceUnderMouse, which
 * reads range images or runs a nearest-point search through FindNearestPoint, then raises
 * OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent from its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib;

public partial class IDistanceToAntagonists : IDisposable
{
    /// <summary>
    /// Each static event is detached before it is attached, so this instance holds at most one
    /// subscription per event. Because the events are static, they keep a reference to the instance
    /// until Dispose removes the same four handlers.
    /// </summary>
    public IDistanceToAntagonists()
    {
        Trace.Assert(DentalData.Config.ApplicationSettings != null);
        UndoRedoControlInformation.OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime -= UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime;
        UndoRedoControlInformation.OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime += UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime;

        IJawMovementControl.JawMovementControlLaunchedOrFinishedEvent -= IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent;
        IJawMovementControl.JawMovementControlLaunchedOrFinishedEvent += IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent;

        IJawMovementControl.ApplyJawMovementStepEvent -= IJawMovementControl_ApplyJawMovementStepEvent;
        IJawMovementControl.ApplyJawMovementStepEvent += IJawMovementControl_ApplyJawMovementStepEvent;

        RenderEffectProvider.OnRenderEffectProviderTemporaryDisabled -= RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled;
        RenderEffectProvider.OnRenderEffectProviderTemporaryDisabled += RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled;
    }

    public IDistanceToAntagonistVisualizationMode Mode
    {
        get => m_VisualizationMode;
        set
        {
            // Both flags are read before the new mode is stored and again after it, so the code
            // can tell whether the change of mode moved GPU use or special-mode status.
            bool wasGpuUsed = GPUAccelerationEnabledAndUsedInCurrentMode;
            bool wasSpecialMode = IsSpecialMode;
            // Assigning the current mode again does nothing: no update is scheduled and no
            // mode-changed event is raised.
            if (m_VisualizationMode != value)
            {
                m_VisualizationMode = value;
                _updateTextureOfCurrentPartsPending = true;
                bool recreate = false;
                if (wasGpuUsed != GPUAccelerationEnabledAndUsedInCurrentMode)
                    recreate = true;
                // A rebuild is forced when special-mode status flips, and also on every switch
                // into a special mode, even from another special mode. In both cases all textures
                // are reset on the next update.
                if (wasSpecialMode != IsSpecialMode || IsSpecialMode)
                {
                    recreate = true;
                    resetAllTexturesOnNextUpdate = true;
                }
                // The timer is only dropped here. The direct call to updateByTimer_CheckChanged
                // below runs only when a rebuild was requested.
                if (recreate && _antaTimer != null)
                {
                    _antaTimer.Stop();
                    _antaTimer = null;
                }
                UpdateEverythingSoon(recreate);
                InvokeDistanceToAntagonistsModeChanged();
                if (recreate)
                    updateByTimer_CheckChanged(null, null);
            }
        }
    }

    public void updateFalseColors()
    {
        // Runs the three-flag overload with every flag false and then raises the texture-changed
        // event.
        updateFalseColors(false, false, false);
        InvokeTextureChanged();
    }

    private void ClearAdditionalPartsToRespectOnMeshChanging()
    {
        // Handlers are detached while the lists still hold the objects, because once the lists are
        // cleared those references are gone. The dictionary itself is used as the lock object.
        if (_additionalPartsToRespectOnMeshChanging != null)
        {
            lock (_additionalPartsToRespectOnMeshChanging)
            {
                foreach (ToothPart key in _additionalPartsToRespectOnMeshChanging.Keys)
                {
                    foreach (ViewerObject obj in _additionalPartsToRespectOnMeshChanging[key])
                        obj.OnMeshChanged -= _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged;
                    _additionalPartsToRespectOnMeshChanging[key].Clear();
                }
                _additionalPartsToRespectOnMeshChanging.Clear();
            }
        }
    }

    /// <summary>
    /// Detaches the mesh-changed handler from obj only when obj is neither a key nor a member of
    /// any list. Keys are compared by reference. The method returns true when the handler was
    /// removed, and false for null or for an object that is still tracked.
    /// </summary>
    private bool RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(ViewerObject obj)
    {
        if (obj == null)
            return false;
        if (_additionalPartsToRespectOnMeshChanging != null)
        {
            lock (_additionalPartsToRespectOnMeshChanging)
            {
                foreach (ToothPart key in _additionalPartsToRespectOnMeshChanging.Keys)
                {
                    if (ReferenceEquals(key, obj))
                        return false;
                    if (_additionalPartsToRespectOnMeshChanging[key].Contains(obj))
                        return false;
                }
            }
        }
        obj.OnMeshChanged -= _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged;
        return true;
    }

    public void Cleanup(bool for_dispose)
    {
        try
        {
            // The timer's running state is recorded so it can be restarted at the end, but only
            // when this is not a dispose.
            bool timerWasEnabled = false;
            if (_Timer != null)
            {
                timerWasEnabled = _Timer.IsEnabled;
                _Timer.Stop();
            }
            DestroyAllAntagonistImages();
            DestroySegmentedInlayCaches();
            if (m_ToothPartsToDo != null)
            {
                lock (m_ToothPartsToDo)
                {
                    // The keys are copied first, so the loop is not enumerating the dictionary
                    // while removeObject runs. The dictionary is cleared afterwards regardless of
                    // what removeObject removed.
                    foreach (ToothPart part in new List<ToothPart>(m_ToothPartsToDo.Keys))
                        removeObject(part);
                    m_ToothPartsToDo.Clear();
                }
                _HasVisualizations = false;
            }
            ClearAdditionalPartsToRespectOnMeshChanging();
            // When CustomerID is 0, a nonzero result from RestoreAndRemoveAll fails the assertion.
            // For any other ID the result is ignored, but the restore still runs.
            if (ApplicationSettingsProviderCAD.CustomerID == 0)
                Trace.Assert(_textureModeBackup.RestoreAndRemoveAll() == 0);
            else
                _textureModeBackup.RestoreAndRemoveAll();
            Scene = null;
            UpdateDistanceUnderMouse(null, false);
            if (_Timer != null && timerWasEnabled && !for_dispose)
                _Timer.Start();
        }
        finally
        {
            // Jaw events are detached in finally, so they are removed even if an earlier step
            // throws. m_Jaw itself is kept here, and Dispose is what sets it to null.
            if (m_Jaw != null)
            {
                m_Jaw.OnArticulatorResultChanged -= m_Jaw_OnArticulatorResultChanged;
                m_Jaw.OnToothChanged -= m_Jaw_OnToothChanged;
                m_Jaw.OnToothPartChanged -= m_Jaw_OnToothChanged;
                m_Jaw.OnTreatmentPlanOptionsChanged -= M_Jaw_OnTreatmentPlanOptionsChanged;
                foreach (ToothPart part in GetAllPossibleAntagonistScanDataParts(m_Jaw))
                    part.OnMeshChanged -= antagonist_OnMeshChanged;
                AttachOrDetachVisibilityChangedEventForAllPartsInJaw(false);
            }
        }
    }

    public ToothPartTypeCollection SituPreOpTo => PartsForVisualizationOfVisibleReconstructionsInThatOrder;

    /// <summary>
    /// The collection is built in the order bottoms, then the visible reconstruction parts, then
    /// preparations.
    /// </summary>
    public ToothPartTypeCollection AnglesToAxisVisualizeFrom => ToothPartTypeCollection.Bottoms.Join(PartsForVisualizationOfVisibleReconstructionsInThatOrder).Join(ToothPartTypeCollection.Preparations);

    public ToothPartTypeCollection DistanceToScanDataVisualizeFrom => _NonDeformableToothPartTypesInStaticImages_For_DistanceToScanData;

    public ToothPartTypeCollection DistanceToScanDataVisualizeTo => new ToothPartTypeCollection(ToothPartTypeCollection.Reconstructions, ToothPartTypeCollection.BarPartsWithMerged, ToothPartTypeCollection.MergedParts).Join(ToothPartTypeCollection.PartsWithSecondaryInsertionAxis);

    public ToothPartTypeCollection BarDistanceToAnatomicVisualizeFrom => new ToothPartTypeCollection(ToothPartTypeCollection.AnatomicParts, ToothPartTypeCollection.ReducedParts);
    public ToothPartTypeCollection BarDistanceToAnatomicVisualizeTo => ToothPartTypeCollection.BarPartsWithMerged;


    public ToothPartTypeCollection DistanceToAbutmentVisualizeFrom => new ToothPartTypeCollection(ToothPartType.ImplantAbutment);
    public ToothPartTypeCollection DistanceToAbutmentVisualizeTo => ToothPartTypeCollection.AnatomicParts;

    /// <summary>
    /// This value is static and settable, so it is shared by every instance and by
    /// GetAllPossibleAntagonistScanDataParts. By default it is the same collection used by
    /// DistanceToScanDataVisualizeFrom.
    /// </summary>
    public static ToothPartTypeCollection NonDeformableToothPartTypesInStaticImages { get; set; } = _NonDeformableToothPartTypesInStaticImages_For_DistanceToScanData;

    public static List<ToothPart> GetAllPossibleAntagonistScanDataParts(Jaw jaw) => GetAllPossibleAntagonistScanDataParts(jaw, null);
    /// <summary>
    /// A null filter takes the teeth of both jaws. For true or false, teeth whose IsUpper is null
    /// are skipped along with teeth from the other jaw. For example, with filter true, a tooth with
    /// IsUpper false is skipped. A part is added once, even when several teeth share it. An
    /// exclusion result of null from IsPartExcludeDueToTreatmentPlanOptions counts as not excluded.
    /// </summary>
    public static List<ToothPart> GetAllPossibleAntagonistScanDataParts(Jaw jaw, bool? upper_true_lower_false_both_null)
    {
        List<ToothPart> parts = new List<ToothPart>();
        if (jaw != null)
        {
            TreatmentPlanOptions options = jaw.TreatmentPlanOptions;
            for (int i = 0; i < jaw.Teeth.Length; ++i)
            {
                Tooth tooth = jaw.Teeth[i];
                if (upper_true_lower_false_both_null != null)
                {
                    if (tooth.IsUpper == null)
                        continue;
                    else if (tooth.IsUpper != upper_true_lower_false_both_null)
                        continue;
                }
                var tooth_parts = tooth.GetAllPartsByType(NonDeformableToothPartTypesInStaticImages);
                for (int j = 0; j < tooth_parts.Length; ++j)
                {
                    ToothPart part = tooth_parts[j];
                    if (part != null && !parts.Contains(part))
                        if (!(IsPartExcludeDueToTreatmentPlanOptions(options, part, false) ?? false))
                            parts.Add(part);
                }
            }
        }
        return parts;
    }

    public bool IsUpdateDistanceUnderMouse
    {
        // The application setting overrides the stored flag: while the setting is off, the getter
        // reports false whatever the field holds.
        get
        {
            if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
                return false;
            return _IsUpdateDistanceUnderMouse;
        }
        set
        {
            // While the setting is off, the field is forced to false, so turning the setting on
            // later does not bring back an earlier true.
            if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
            {
                _IsUpdateDistanceUnderMouse = false;
                return;
            }
            if (_IsUpdateDistanceUnderMouse != value)
            {
                _IsUpdateDistanceUnderMouse = value;
                // Only switching the feature on schedules an update, and only when property-change
                // updates are not being ignored. Switching it off schedules nothing.
                if (_IsUpdateDistanceUnderMouse && !IgnoreUpdatesOnPropertyChange)
                {
                    using (new HourGlassHolder())
                    {
                        UpdateEverythingSoon(false);
                    }
                }
            }
        }
    }

    public double? UpdateDistanceUnderMouse(ObjectPartInfo info, bool isExternalEventOrPossiblyFromSecondaryScene = false)
    {
        // These guards test the backing field, not the property, so the setting is checked
        // separately below.
        if (!_IsUpdateDistanceUnderMouse)
            return null;
        if (OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent == null)
            return null;
        if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
            return null;

        double? distance = null;
        try
        {
            // An invalid or missing hit clears the display only for external calls, by sending the
            // event with all arguments null. Local calls return without raising anything, because
            // the finally block raises the event only for a non-null info.
            if (info == null || info.LocationGlobal.isNaN_Or_Infinity || m_Jaw == null)
            {
                if (isExternalEventOrPossiblyFromSecondaryScene)
                    OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent(this, null, null, null, null);
                return null;
            }

            ToothPart part = info.obj as ToothPart;
            if (part == null || part.Tooth == null)
                return null;

            // A pending collision-collection action for this part runs at most once. It is set to
            // null in finally, so an action that fails is reported but not retried.
            if (GPUAccelerationEnabled && ModeUsesRangeImages)
            {
                lock (m_ToothPartsToDo)
                {
                    if (part != null && m_ToothPartsToDo != null && m_ToothPartsToDo.ContainsKey(part))
                    {
                        ToothPartToDoInfo todo = m_ToothPartsToDo[part];
                        if (todo != null && todo.DoCollectCParamCollisonInfoPendingAction != null)
                        {
                            try
                            {
                                todo.DoCollectCParamCollisonInfoPendingAction();
                            }
                            catch (Exception ex)
                            {
                                DentalConfig.ErrorReporting.HandleException(new Exception("GPUAccelerationEnabled.DoCollectCParamCollisonInfoPendingAction error", ex), false);
                            }
                            finally
                            {
                                todo.DoCollectCParamCollisonInfoPendingAction = null;
                            }
                        }
                    }
                }
            }

            // For scan data in antagonist or adjacent modes, the distance is measured on another
            // part instead. A ray starts at the scan-data hit and follows the mouse ray direction,
            // and the closest hit along it on any part that is not ignored, not scan data and not
            // antagonist scan data replaces info. info is set to null first so the first hit is
            // accepted. If nothing is hit, null is returned and the finally block raises no event.
            if (part.PartType == ToothPartType.ScanData && ModeIsDistanceToAntagonistOrDistanceToAdjacent)
            {
                Ray ray = ((Viewer)part.Scene).MouseRay;
                ray = new Ray(info.LocationGlobal, ray.Direction);
                info = null;
                List<ToothPart> checkedParts = new List<ToothPart>();
                foreach (Tooth tooth in m_Jaw.Teeth)
                {
                    foreach (ToothPart other in tooth.Parts)
                    {
                        if (AlwaysIgnoreParts.Contains(other.PartType) || other.PartType == ToothPartType.ScanData || other.PartType == ToothPartType.ScanDataAntagonist || checkedParts.Contains(other))
                            continue;
                        checkedParts.Add(other);
                        ObjectPartInfo hit = other.findRayIntersection(ray);
                        if (hit == null || hit.LocationGlobal.isNaN_Or_Infinity)
                            continue;
                        if (info == null || ray.GetParameter(info.LocationGlobal, true) > ray.GetParameter(hit.LocationGlobal, true))
                            info = hit;
                    }
                }
                if (info == null)
                    return null;
                part = info.obj as ToothPart;
            }

            List<RangeImageObject> antagonistImages = new List<RangeImageObject>();
            List<ToothList> toothLists = new List<ToothList>();
            // A part that is itself in the work list uses its own teeth. Otherwise each work-list
            // part sharing a tooth with it adds its teeth as a separate list.
            if (m_ToothPartsToDo != null && m_ToothPartsToDo.ContainsKey(part))
            {
                toothLists.Add(new ToothList(part.Teeth));
            }
            else
            {
                foreach (ToothPart todoPart in m_ToothPartsToDo.Keys)
                {
                    if (todoPart.ToothSharedWith(part) != null)
                        toothLists.Add(new ToothList(todoPart.Teeth));
                }
            }

            // Images are collected from every tooth list without duplicates.
            if (ModeUsesRangeImages)
            {
                foreach (ToothList teeth in toothLists)
                {
                    List<RangeImageObject> images = GetAntagonistImagesForToothNumber(teeth, true, true, false, false);
                    if (images != null && images.Count > 0)
                    {
                        foreach (RangeImageObject image in images)
                        {
                            if (!antagonistImages.Contains(image))
                                antagonistImages.Add(image);
                        }
                    }
                }
            }

            // Outside range-image modes the list stays empty, so the method returns null here. Any
            // nearest-point distance computed in the finally block reaches listeners only through
            // the event, because the return value is already fixed.
            if (antagonistImages.Count == 0)
                return null;

            if (GPUAccelerationEnabled)
            {
                // Each image is synced with its GPU copy before it is read.
                foreach (RangeImageObject image in antagonistImages)
                    image.RangeImageGPURendererAutoSyncToGPUVersionIfRequired();
            }

            // The largest distance strictly between -10000 and 10000 wins, and values outside that
            // range are skipped. For example, images reporting -0.2, 0.5 and 20000 give 0.5. If
            // every value is out of range, null is returned.
            double maxDistance = double.MinValue;
            foreach (RangeImageObject image in antagonistImages)
            {
                double value = image.GetDistance(info.LocationGlobal);
                if (value > -10000d && value < 10000d && maxDistance < value)
                {
                    distance = value;
                    maxDistance = value;
                }
            }
            return distance;
        }
        catch (Exception)
        {
            // Any exception turns the return value into null, but the finally block still runs and
            // may still raise the event.
            return null;
        }
        finally
        {
            // The event is raised whenever info is non-null at this point. That includes early
            // returns made after a hit was found.
            List<ViewerObject> objectsTo = null;
            if (info != null)
            {
                ToothPartToDoInfo todoInfo = null;
                ToothPart infoPart = info.ViewerObject as ToothPart;
                lock (m_ToothPartsToDo)
                {
                    if (infoPart != null && m_ToothPartsToDo != null && m_ToothPartsToDo.ContainsKey(infoPart))
                        todoInfo = m_ToothPartsToDo[infoPart];

                    // In special modes that do not use range images, the distance is recomputed
                    // here by a nearest-point search, replacing whatever the try block found.
                    if (IsSpecialMode && !ModeUsesRangeImages)
                    {
                        ToothPart partUnderCursor = null;
                        List<ViewerObject> objectsFrom = null;
                        List<ToothPart> todoParts = new List<ToothPart>(m_ToothPartsToDo.Keys);
                        // For an external call, the part in info is used when it is in the work
                        // list. Otherwise the first work-list part that the scene reports under
                        // the cursor, meaning a result other than -1, is used, and that part may
                        // be null.
                        if (isExternalEventOrPossiblyFromSecondaryScene && info != null && todoParts.Contains(info.ViewerObject as ToothPart))
                        {
                            partUnderCursor = info.ViewerObject as ToothPart;
                        }
                        else
                        {
                            foreach (ToothPart todoPart in todoParts)
                            {
                                if (Scene.IsObjectUnderCursor(todoPart) != -1)
                                {
                                    partUnderCursor = todoPart;
                                    break;
                                }
                            }
                        }
                        GetObjectsForVisualization(partUnderCursor, out objectsFrom, out objectsTo);
                        int signedDistanceMode = GetSignedDistanceMode(Mode, partUnderCursor);
                        if (objectsTo != null && objectsTo.Count != 0 && objectsFrom != null && objectsFrom.Count != 0)
                        {
                            ObjectPartInfo hitInfo = info;
                            // When the hit object is not one of the source objects, the same ray
                            // is cast against the visible source objects, and the hit closest to
                            // the ray origin is used.
                            if (!objectsFrom.Contains(hitInfo.ViewerObject))
                            {
                                hitInfo = null;
                                foreach (ViewerObject obj in objectsFrom)
                                {
                                    if (!obj.Visible)
                                        continue;
                                    ObjectPartInfo hit = obj.findRayIntersection(info.RayGlobal);
                                    if (hit != null && (hitInfo == null || hitInfo.DistanceToRayOriginIfApplicable > hit.DistanceToRayOriginIfApplicable))
                                        hitInfo = hit;
                                }
                            }
                            // The distance is set only when a nearest point is found. Otherwise it
                            // keeps the value from the try block.
                            if (hitInfo != null && FindNearestPoint(objectsTo, hitInfo.LocationGlobal, ModeUsesSignedDistance, out Vec3 nearestPoint, out double nearestDistance, signedDistanceMode))
                                distance = nearestDistance;
                        }
                        else
                        {
                            distance = null;
                        }
                        // In this branch the event carries objectsTo and no work-list info.
                        todoInfo = null;
                    }
                }
                OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent(this, info, distance, todoInfo, objectsTo);
            }
        }
    }

    /// <summary>
    /// SignedDistanceMode selects the rule for comparing results. At 0 or below, the smallest
    /// signed value wins. Above 0, the smallest absolute value wins. At 0 or above, objects are
    /// sorted by how far their location is from the point, and every improvement tightens
    /// maxSearchDistance to its absolute value for the later searches. For example, results 0.3 and
    /// -0.5 give -0.5 in mode -1 and 0.3 in mode 1.
    /// </summary>
    private static bool FindNearestPoint(List<ViewerObject> lst, Vec3 clickedPoint, bool signedDistance, out Vec3 nearestPoint, out double distance, int SignedDistanceMode)
    {
        bool found = false;
        nearestPoint = Vec3.Zero;
        distance = double.MaxValue;
        // For a null or empty list the method returns false, with distance at double.MaxValue and
        // nearestPoint at zero.
        if (lst == null || lst.Count == 0)
            return found;
        double best = double.MaxValue;
        double maxSearchDistance = double.MaxValue;
        if (SignedDistanceMode >= 0 && lst.Count > 1)
            lst = lst.OrderBy(vo => vo.Location.distanceTo(clickedPoint)).ToList();
        foreach (ViewerObject obj in lst)
        {
            double value = PointSearch.find_nearest_point(obj, clickedPoint, signedDistance, maxSearchDistance, out Vec3 point);
            if ((SignedDistanceMode <= 0 && value < best) || (SignedDistanceMode > 0 && Math.Abs(value) < Math.Abs(best)))
            {
                if (SignedDistanceMode >= 0)
                    maxSearchDistance = Math.Min(maxSearchDistance, Math.Abs(value));
                nearestPoint = point;
                distance = value;
                best = value;
                found = true;
            }
        }
        return found;
    }

    private void m_Scene_MouseLeave(object sender, EventArgs e)
    {
        // The same three guards used by UpdateDistanceUnderMouse apply. When they pass, all-null
        // arguments tell listeners to clear the display.
        if (!_IsUpdateDistanceUnderMouse)
            return;
        if (OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent == null)
            return;
        if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
            return;
        OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent?.Invoke(this, null, null, null, null);
    }

    private void m_Scene_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
    {
        // Move and mouse-down events both forward the hit as a local, non-external call, and are
        // dropped while IgnoreEvents is set.
        if (argsMayBeNull == null || IgnoreEvents)
            return;
        UpdateDistanceUnderMouse(argsMayBeNull.ObjectPartInfo, false);
    }

    private void m_Scene_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
    {
        if (argsMayBeNull == null || IgnoreEvents)
            return;
        UpdateDistanceUnderMouse(argsMayBeNull.ObjectPartInfo, false);
    }

    public void Dispose()
    {
        // The static events are always detached. Everything after this runs only when a jaw is
        // attached, so a second Dispose stops here.
        UndoRedoControlInformation.OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime -= UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime;
        IJawMovementControl.JawMovementControlLaunchedOrFinishedEvent -= IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent;
        IJawMovementControl.ApplyJawMovementStepEvent -= IJawMovementControl_ApplyJawMovementStepEvent;
        RenderEffectProvider.OnRenderEffectProviderTemporaryDisabled -= RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled;
        if (m_Jaw == null)
            return;
        // The timer is stopped and set to null before Cleanup runs, so Cleanup skips both its stop
        // and its restart steps.
        if (_Timer != null)
        {
            _Timer.Stop();
            _Timer = null;
        }
        Cleanup(true);
        try
        {
            // Any exception while clearing ActiveDistanceToAntagonists is swallowed, so the
            // remaining teardown still runs.
            if (ActiveDistanceToAntagonists == this)
                ActiveDistanceToAntagonists = null;
        }
        catch (Exception)
        {
        }
        m_Jaw = null;
        Scene = null;
        // The mode-changed event is raised after the jaw and scene are cleared, so handlers see
        // the detached state.
        InvokeDistanceToAntagonistsModeChanged();
    }

    private void UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime(UndoRedoControlInformation sender, bool undo_otherwise_redo)
    {
        // Only the ToothPart objects of the undo or redo action are marked as changed. Other
        // viewer objects are ignored, and nothing happens when none remain.
        if (sender != null)
        {
            List<ViewerObject> objects = sender.Parts;
            if (objects != null && objects.Count > 0)
            {
                List<ToothPart> parts = new List<ToothPart>();
                foreach (ViewerObject obj in objects)
                {
                    ToothPart part = obj as ToothPart;
                    if (part != null)
                        parts.Add(part);
                }
                if (parts.Count > 0)
                    MarkAsChanged(parts, false);
            }
        }
    }

    private void RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled(Jaw jaw, Scene scene, bool isTruSmileTemporaryDisabled)
    {
        // Every temporary disable schedules an update that rebuilds everything, whatever jaw,
        // scene or flag is passed.
        UpdateEverythingSoon(true);
    }

    private int GetSignedDistanceMode(IDistanceToAntagonistVisualizationMode Mode, ToothPart part)
    {
        // Returns 0 for unsigned modes, -1 for DistanceToScanData and 1 for every other signed
        // mode. These values select the comparison rules in FindNearestPoint.
        if (!ModeUsesSignedDistance)
            return 0;
        if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToScanData)
            return -1;
        return 1;
    }
}
