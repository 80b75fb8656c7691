/*
 * Handles the mouse, keyboard, menu and icon events of an implant planning view that pairs a
 * primary 3D scene with a secondary cut scene. The mouse wheel does one of two jobs. With Shift or
 * Control held it changes the DICOM display parameters of the active visualization mode. With no
 * modifier it moves the cut rectangle or zooms the cut texture. Opening and closing sibling views
 * is routed through shared ImplantPlanningHelper state: the jaw-ridge spline controller, the list
 * of opened views, and the pairing of the two implant cross-section views. Most menu handlers flip
 * one boolean property, and that property's setter carries the effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig.MathUtils;
using DentalGUIHelper;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using Grid = System.Windows.Controls.Grid;
using UserControl = System.Windows.Controls.UserControl;

namespace DentalHelperLib;

public partial class ImplantPlanningView :
    UserControl
{
    #region private fields

    /// <summary>
    /// Panoramic modes whose wheel windowing is handled like volume reconstruction:
    /// Shift/Control+wheel moves the DICOM window min/max instead of a mode-specific parameter.
    /// </summary>
    private static List<VoxelationObject.VisualizationMode> PanoramicCutViewVisualizationModes = new()
    {
        VoxelationObject.VisualizationMode.PANORAMIC_RECONSTRUCTION,
        VoxelationObject.VisualizationMode.KERNEL_CORRECTED_PANORAMIC_CUT,
        VoxelationObject.VisualizationMode.KERNEL_CORRECTED_PANORAMIC_RECONSTRUCTION,
        VoxelationObject.VisualizationMode.DENTALMORPHIC_PANORAMIC_CUT,
    };

    /// <summary>
    /// Maps each panoramic visualization mode to its counterpart mode for the primary viewer, for
    /// example KERNEL_CORRECTED_PANORAMIC_CUT to KERNEL_CORRECTED_3D.
    /// </summary>
    private static Dictionary<VoxelationObject.VisualizationMode, VoxelationObject.VisualizationMode> PrimaryViewerPanoramicEquivalents = new()
    {
        { VoxelationObject.VisualizationMode.PANORAMIC_RECONSTRUCTION, VoxelationObject.VisualizationMode.VOLUMEN_RECONSTRUCTION },
        { VoxelationObject.VisualizationMode.KERNEL_CORRECTED_PANORAMIC_RECONSTRUCTION, VoxelationObject.VisualizationMode.KERNEL_CORRECTED_VOLUMEN_RECONSTRUCTION },
        { VoxelationObject.VisualizationMode.KERNEL_CORRECTED_PANORAMIC_CUT, VoxelationObject.VisualizationMode.KERNEL_CORRECTED_3D },
        { VoxelationObject.VisualizationMode.DENTALMORPHIC_PANORAMIC_CUT, VoxelationObject.VisualizationMode.DENTAL_MORPHIC_3D },
    };

    #endregion

    #region static fields and consts

    /// <summary>
    /// Static, so one value is shared by every ImplantPlanningView instance; it starts out false.
    /// </summary>
    static bool _synchronizeSplineDependentViews = false;

    /// <summary>
    /// Read once from the implant planning settings when the type is initialised, and then shared
    /// by all views.
    /// </summary>
    public static bool SyncImpantCrossViews = DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.SynchronizeImplantCrossViewsDefault;

    #endregion

    #region properties

    /// <summary>
    /// Set to true in ScenePrimary_OnMouseDownObject when an editable object other than the
    /// rotation widget is clicked.
    /// </summary>
    public bool OtherFreeformingOngoing
    {
        get => _otherFreeformingOngoing;
        set => _otherFreeformingOngoing = value;
    }

    #endregion

    #region debug functions

    /// <summary>
    /// Um den Panoramapatch zu debuggen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void togglePanoramaPatchArea_Menu_Click(object sender, EventArgs e)
    {
        // The patch-area overlay only exists for the panoramic view, and it is toggled only when
        // implant planning debug mode is on.
        if (!IsPanoramic)
        {
            return;
        }
        if (DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode)
        {
            _debugPanoramaDisplayPanoramaPatchArea = !_debugPanoramaDisplayPanoramaPatchArea;
            Debug_Panorama_ToggleMappedPanoramaBox(_debugPanoramaDisplayPanoramaPatchArea);
        }
    }

    private enum Direction : int { UpOrLeft, DownOrRight, UpRight, UpLeft, DownRight, DownLeft }

    #endregion

    #region ui interactivity

    private void SceneSecondary_MouseWheel(object? sender, MouseEventArgs e)
    {
        // The wheel is ignored without both scenes, for a zero delta, while
        // _lastScrollingMousePosition holds a point, or while another mouse button is pressed.
        if (ScenePrimary == null || SceneSecondary == null || e.Delta == 0 || !_lastScrollingMousePosition.IsEmpty || MouseHelper.AnyOtherMouseButtonPressed())
        {
            return;
        }
        else if (System.Windows.Forms.Control.ModifierKeys == Keys.Shift || System.Windows.Forms.Control.ModifierKeys == Keys.Control)
        {
            // Both modifiers held at once match neither this branch nor the no-modifier branch, so
            // only the helper objects are repositioned at the end.
            if (_disableMouseWheelBrigthnessContrastModification
                || PrimaryDicomObject == null
                || PrimaryDicomObject.LoadedSeries == null
                || PrimaryDicomObject.LoadedSeries.FullRangeWindow == null
                || System.Windows.Forms.Control.MouseButtons != MouseButtons.None)
            {
                return;
            }
            //windowing mit antreiben
            double factorBrightness = Math.Sign(e.Delta) * 0.002;
            // Each notch moves by 0.2 % of a range no matter how large e.Delta is. For example, a
            // full window width of 4000 gives 8 units per notch.
            if (DicomVisualizationMode == VoxelationObject.VisualizationMode.VOLUMEN_RECONSTRUCTION
                || DicomVisualizationMode == VoxelationObject.VisualizationMode.KERNEL_CORRECTED_VOLUMEN_RECONSTRUCTION
                || PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode))
            {
                //Update the Window Width
                double factor = factorBrightness;

                // With full range 0..4000 and window 1000..2000, one notch up with Shift gives min
                // 992 and max 2008 (wider), while Control gives min 1008 and max 2008 (shifted
                // up).
                double min = PrimaryDicomObject.CurrentWindow.Min;
                DicomWindow full = PrimaryDicomObject.LoadedSeries.FullRangeWindow;
                // Shift changes the window width: min moves opposite to max, so a positive delta
                // widens the window and a negative one narrows it.
                if (System.Windows.Forms.Control.ModifierKeys == Keys.Shift)
                {
                    // No change when narrowing an already collapsed window (max equals min, or
                    // width below 2), or when widening while min or max already sits at the edge
                    // of the full range.
                    if ((Math.Abs(min - PrimaryDicomObject.CurrentWindow.Max) < MathExtensions.DEpsilon && factor < 0) ||
                        ((Math.Abs(min - full.Min) < MathExtensions.DEpsilon && factor >= 0) ||
                        ((Math.Abs(PrimaryDicomObject.CurrentWindow.Max - full.Max) < MathExtensions.DEpsilon && factor >= 0) || ((PrimaryDicomObject.CurrentWindow.Max - PrimaryDicomObject.CurrentWindow.Min) < 2 && factor < 0))))

                    {
                        return;
                    }
                    else
                    {
                        min = ImplantPlanningHelper.ClampValue(min - factor * full.Width, full.Min, full.Max);
                    }
                }
                else
                {
                    // Control shifts the window level instead. Moving down stops once min reaches
                    // full.Min, and moving up stops once max reaches full.Max.
                    if ((Math.Abs(min - full.Min) < MathExtensions.DEpsilon && factor < 0) || Math.Abs(PrimaryDicomObject.CurrentWindow.Max - full.Max) < MathExtensions.DEpsilon && factor >= 0)
                    {
                        return;
                    }
                    else
                    {
                        min = ImplantPlanningHelper.ClampValue(min + factor * full.Width, full.Min, full.Max);
                    }
                }
                // Max is clamped to the full range. Min is then clamped against the current max,
                // not the new one, and both are rounded to whole values.
                double max = Math.Round(ImplantPlanningHelper.ClampValue(PrimaryDicomObject.CurrentWindow.Max + factor * full.Width, full.Min, full.Max));
                min = Math.Round(ImplantPlanningHelper.ClampValue(min, full.Min, PrimaryDicomObject.CurrentWindow.Max));
                // The modified window is written back as a whole through the CurrentWindow setter.
                var w = PrimaryDicomObject.CurrentWindow;
                w.Max = max;
                w.Min = min;
                PrimaryDicomObject.CurrentWindow = w;
            }
            else if (DicomVisualizationMode == VoxelationObject.VisualizationMode.DENTAL_MORPHIC_3D)
            {
                // False-colour contrast is not adjusted in the panoramic view. A debugger session
                // turns this state into an exception, and otherwise the wheel is ignored.
                if (IsPanoramic)
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("Visualization mode not allowed in panorama.");
                    }
                    return;
                }

                // The contrast stays in 0..1 and changes by 0.002 per notch.
                PrimaryDicomObject!.FalseColorGradientContrast = (float)ImplantPlanningHelper.ClampValue(PrimaryDicomObject.FalseColorGradientContrast + factorBrightness, 0, 1);
            }
            else if (DicomVisualizationMode == VoxelationObject.VisualizationMode.KERNEL_CORRECTED_3D
                || DicomVisualizationMode == VoxelationObject.VisualizationMode.KERNEL_CORRECTED_VOLUMEN_RECONSTRUCTION)
            {
                // noop
            }
            else if (DicomVisualizationMode == VoxelationObject.VisualizationMode.XRAY_PANORAMIC)
            {
                // X-ray black level is only meaningful in the panoramic secondary view. Elsewhere
                // this branch throws under a debugger and otherwise returns.
                if (!IsPanoramic)
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("XRAY_PANORAMIC visualization mode active in other secondary view than panorama.");
                    }
                    return;
                }

                // The step is 0.2 % of the X-ray range length, clamped to that range. The result
                // is mirrored into the jaw's DICOM settings, so the threshold slider value stays
                // consistent.
                PrimaryDicomObject!.XRayBlacklevel = (float)ImplantPlanningHelper.ClampValue(PrimaryDicomObject.XRayBlacklevel + PrimaryDicomObject.XRayRange.Length * factorBrightness, PrimaryDicomObject.XRayRange.Min, PrimaryDicomObject.XRayRange.Max);
                if (Jaw != null && Jaw.DicomDataSettings != null)
                {
                    Jaw.DicomDataSettings.CurrentXRayThreshold = PrimaryDicomObject.XRayBlacklevel;
                }
            }
            else
            {
                // An unexpected mode only throws while a debugger is attached. Without one,
                // execution falls through to the redraw below.
                if (Debugger.IsAttached)
                {
                    throw new Exception("This DICOM visualization mode (" + DicomVisualizationMode.ToString() + ") is not allowed (" + ImplantPlanningViewType.ToString() + ").");
                }
            }
            // After any accepted display change, the primary scene is redrawn and listeners of the
            // DICOM object are notified.
            ScenePrimary.EnforceDrawSoon();
            PrimaryDicomObject!.NotifyParametersChanged();
        }
        else if (System.Windows.Forms.Control.ModifierKeys == Keys.None)
        {
            switch (CurrentMouseWheelMode)
            {
                case MouseWheelMode.MoveCutRectangle:
                    // One standard notch of 120 moves the cut rectangle by -18, so wheel up moves
                    // it in the negative direction.
                    MoveCutRectangle(e.Delta * -0.15);
                    // A movement recorded by MoveCutRectangle is forwarded once to
                    // OnCutRectangleOfAlignedViewMoved and then cleared, so the next notch does
                    // not resend it.
                    if (_movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith != null)
                    {
                        OnCutRectangleOfAlignedViewMoved?.Invoke(this, (double)_movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith);
                        _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = null;
                    }
                    break;

                case MouseWheelMode.ChangeCutTextureHeight:
                    // zoomingongoing is true only while CutTextureHeight is assigned, so the
                    // property setter runs with the zoom flag set.
                    zoomingongoing = true;
                    // Wheel down enlarges the height by 25 % and wheel up shrinks it to 80 %. For
                    // example, a height of 100 becomes 125 or 80.
                    CutTextureHeight = CutTextureHeight * ((e.Delta < 0) ? 1.25 : 1 / 1.25);
                    zoomingongoing = false;
                    break;
            }
        }
        // This runs on every path that gets past the early returns, including the case where both
        // modifiers are held.
        PositionCustomViewHelperObjects();
    }

    public enum MouseWheelMode
    {
        MoveCutRectangle,
        ChangeCutTextureHeight,
    }

    /// <summary>
    /// Called by the secondary scene when the cursor leaves one of its objects; argsMayBeNull may
    /// be null.
    /// </summary>
    private void SceneSecondary_OnMouseLeaveObject(ViewerMouseEventArgs? argsMayBeNull)
    {
        if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null)
        {
            return;
        }
        // The tag-2 drawings on the primary canvas are removed only once the cursor is over no
        // object at all, so moving between two objects keeps them.
        if (SceneSecondary.ObjectsUnderCursorCount == 0)
        {
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(2);
            ScenePrimary.EnforceDrawSoon();
        }
    }

    /// <summary>
    /// Behandelt Bild-auf/Bild-ab als Scrollschritt
    /// </summary>
    /// <param name="e"></param>
    private void SceneSecondary_OnViewerKeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.PageUp:
            case Keys.PageDown:
                // Only unmodified PageUp/PageDown count as a scroll step. PageUp passes true as
                // the direction argument.
                if (e.Modifiers == Keys.None)
                {
                    DoScrollStep(e.KeyCode == Keys.PageUp, true, false);
                }
                break;
        }
    }

    /// <summary>
    /// Schaltet das temporäre Panorama beim Loslassen einer Taste aus
    /// </summary>
    /// <param name="e"></param>
    private void SceneSecondary_OnViewerKeyUp(object? sender, KeyEventArgs e)
    {
        // Any key release turns the temporary panorama off, not only the key that turned it on.
        SwitchTemporaryPanorama(false);
    }

    /// <summary>
    /// Wenn ein Objekt in der primären Ansicht geklickt wurde
    /// </summary>
    /// <param name="argsMayBeNull"></param>
    private void ScenePrimary_OnMouseDownObject(ViewerMouseEventArgs? argsMayBeNull)
    {
        // Clicks are ignored without both scenes, without object-part info, or in view types that
        // are aligned to and dependent on an implant.
        if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null || ImplantPlanningViewTypeCollection.ImplantAlignedImplantDependents.Contains(this.ImplantPlanningViewType))
        {
            return;
        }

        // A middle click moves the focus to the clicked global position and stops further handling
        // of this event.
        if (argsMayBeNull.Button == MouseButtons.Middle)
        {
            SetFocusToPosition(argsMayBeNull.ObjectPartInfo.LocationGlobal);
            argsMayBeNull.IgnoreFurtherEvents = true;
        }

        // A click on an editable object that is not part of a non-empty rotation widget hides
        // every widget part and marks another freeform edit as running; during an ongoing freeform
        // edit nothing changes.
        if (argsMayBeNull.ViewerObject is BasicEditInterface && !FreeformingOngoing)
            if (customRotationWidget != null)
            {
                if (customRotationWidget.Count > 0)
                {
                    if (!customRotationWidget.Contains(argsMayBeNull?.ObjectPartInfo?.ViewerObject))
                    {
                        customRotationWidget.ForEach((vo) => vo.Visible = false);
                        OtherFreeformingOngoing = true;
                    }
                }
            }
    }

    /// <summary>
    /// Wenn Mausbewegungen ueber der ScenePrimary auftreten
    /// </summary>
    private void ScenePrimary_OnMouseMoveOverObject(ViewerMouseEventArgs? argsMayBeNull)
    {
        if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null)
        {
            return;
        }

        // Dragging with the middle button keeps moving the focus to the point under the cursor.
        // Unlike the mouse-down handler, this applies in every view type.
        if (argsMayBeNull.Button == MouseButtons.Middle)
        {
            SetFocusToPosition(argsMayBeNull.ObjectPartInfo.LocationGlobal);
            argsMayBeNull.IgnoreFurtherEvents = true;
        }
    }

    private void SecondaryView_SizeChanged(object? sender, EventArgs e)
    {
        if (_secondaryViewControl == null)
        {
            return;
        }

        // A null EventArgs marks a direct call; such a call only proceeds when the secondary scene
        // has a positive width and height.
        if (e == null)
        {
            if (secondaryView.SceneSecondary.Width <= 0 || secondaryView.SceneSecondary.Height <= 0)
            {
                return;
            }
        }

        // Order matters: the title width is updated first, then the cut texture aspect ratio,
        // before the view is rebuilt with that ratio. Custom views finally re-place their helper
        // objects.
        _secondaryViewControl.UpdateDisplayTitleWidth();
        UpdateCutTextureWidthToHeightRatio();
        UpdateView(true);
        if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
        {
            PositionCustomViewHelperObjects();
        }
    }

    public void FocusedImplantChangedHandling()
    {
        UpdateOutliningRenderEffect();
    }

    /// <summary>
    /// Raised when any implant planning view opens. args.ipv is the opened view, which need not be
    /// this instance.
    /// </summary>
    private void OnOpenImplantPlanningViewEvent(object? sender, EventArgs e)
    {
        var args = e as ImplantPlanningEventArgs;
        if (Jaw != null && args != null && args.ipv != null)
        {
            if (ImplantPlanningHelper.AllowJawRidgeModification == true)
            {
                // Only one jaw-ridge spline controller exists, held on ImplantPlanningHelper, and
                // it is created only when a Top view opens while none exists. A panorama view
                // opening later only gets its panorama settings applied.
                if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController == null)
                {
                    if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Top)
                    {
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = new ImplantPlanning.ImplantJawRidgeSplineCurveController(args.ipv.ScenePrimary, Jaw, args.ipv);
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.InitializeSplineCurve();
                    }
                }
                if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                {
                    if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Panorama)
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.InitSettingsForPanoramaView();
                }
            }
            // In inspection-mode start, the opened view shows the view intersection marker in its
            // secondary scene.
            if (DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode)
            {
                args.ipv.ShowViewIntersectionMarkerSecondary = true;
            }

            // Deferred to Loaded priority so the visual tree of the newly opened view exists when
            // it is searched.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var passiveImplantsOpen = UIHelper.VisualTreeFindDependencyObjectsOfSameType(
                    Application.Current.MainWindow,
                    typeof(IProcessorControl),
                    true,
                    int.MaxValue,
                    int.MaxValue,
                    typeIsNotExactMatch: false, 
                    itemTypeIsParent: false,
                    0).ToList();

                var surgicalGuidedProcessorControlsOpenInInspectionMode = UIHelper.VisualTreeFindDependencyObjectsOfSameType(
                     Application.Current.MainWindow,
                     typeof(IWizardControls),
                     true,
                     int.MaxValue,
                     int.MaxValue,
                     false,
                     false,
                     0).ToList();

                var controlHostDialogsOpen = UIHelper.VisualTreeFindDependencyObjectsOfSameType(
                     Application.Current.MainWindow,
                     typeof(IControlHostDialog),
                     true,
                     int.MaxValue,
                     int.MaxValue,
                     false,
                     false,
                     0).ToList();

                // passiveImplantsOpen is extended in place, so one list ends up holding all three
                // kinds of open controls and dialogs.
                var processorControlsOpen = passiveImplantsOpen;
                processorControlsOpen.AddRange(surgicalGuidedProcessorControlsOpenInInspectionMode);
                processorControlsOpen.AddRange(controlHostDialogsOpen);

                // Only when no processor control, wizard or host dialog is open is a
                // direction-aligned view resized to cover the DICOM object with a 5 % margin
                // (factor 1.05).
                if (processorControlsOpen.Count == 0 || ((ImplantPlanningHelper.IsInspectionModeRunning) && processorControlsOpen.Count == 0))
                {
                    if (ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(args.ipv.ImplantPlanningViewType))
                    {
                        args.ipv.AdjustCutTextureSizeToCoverDicomObject(1.05);
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);

            // When one implant cross-section view opens, this view takes over the rotation angle
            // of the open view of the other cross-section type. It then rebuilds and reports the
            // initialisation once per match.
            if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection
                || args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                ImplantPlanningViewType other = (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection);
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (ipv.ImplantPlanningViewType == other)
                    {
                        CutTextureRotationAngle = ipv.CutTextureRotationAngle;
                        UpdateView(true);
                        ImplantPlanningHelper.OnImplantPlanningViewInitialized();
                    }
                }
            }
        }
        // Runs even when the jaw or the arguments are missing, so the ruler offset is refreshed on
        // every open event.
        UpdateRulerHeightOffsetInMainWindowHandler(sender, e);
    }

    private void OnCloseImplantPlanningViewEvent(object? sender, EventArgs e)
    {
        var args = e as ImplantPlanningEventArgs;
        if (Jaw != null && args != null && args.ipv != null)
        {
            // Closing the Top view disposes the shared spline controller and clears it, so a later
            // Top view can create a new one. Closing the panorama only removes its depth
            // indicators.
            if (ImplantPlanningHelper.AllowJawRidgeModification == true && ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
            {
                if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Top)
                {
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.Dispose();
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                }
                if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Panorama)
                {
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.RemovePanoramicViewDepthIndicators();
                }
            }
        }
        UpdateRulerHeightOffsetInMainWindowHandler(sender, e);
    }

    /// <summary>
    /// Called after both opening and closing views. The main window ruler offset is updated when
    /// the window implements IDentalCADWindow.
    /// </summary>
    private void UpdateRulerHeightOffsetInMainWindowHandler(object? sender, EventArgs e)
    {
        if (ImplantPlanningHelper.DentalCADWindow is IDentalCADWindow dentalCADWindow)
        {
            dentalCADWindow.UpdateRulerHeightOffset();
        }
        if (e is ImplantPlanningEventArgs ipve)
        {
            // When a cross-section view opens or closes, every open cross-section view
            // re-evaluates whether its reset option can be enabled.
            if (ipve.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection
                || ipve.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2
                        || ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection)
                    {
                        ipv.UpdateImplantCrossSyncOption(e as ImplantPlanningEventArgs);
                    }
                }
            }
        }
    }

    private void ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged()
    {
        // Copies the jaw's flag into the local field and then updates the matching control, so the
        // menu shows the stored value.
        _automaticPanoramicCurveDetection = Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection;
        _secondaryViewControl?.SyncControlState(ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
    }

    public delegate void OnDicomVisualizationModeChangeEventHandler(ImplantPlanningView ipv, VoxelationObject.VisualizationMode mode);

    /// <summary>
    /// Setzt den Fokus auf diese Ansicht bzw. nimmt ihn wieder zurück
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SetFocus_clickIcon_click(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // The target arrangement alternates: SecondDICOMViewFocused unless that is already active,
        // in which case SecondDICOMView.
        ImplantPlanningViewArrangement prefomattedArrangement = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != ImplantPlanningViewArrangement.SecondDICOMViewFocused ? ImplantPlanningViewArrangement.SecondDICOMViewFocused : ImplantPlanningViewArrangement.SecondDICOMView;
        if (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != ImplantPlanningViewArrangement.Focused && ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != ImplantPlanningViewArrangement.Undefined)
        {
            _previousarrangement = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement;
            // In the PanoramaBelow arrangement, only the panorama view changes the arrangement;
            // other views only change the focus target.
            if (!(ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement == ImplantPlanningViewArrangement.PanoramaBelow && this.ImplantPlanningViewType != ImplantPlanningViewType.Panorama))
            {
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement = prefomattedArrangement;
            }
        }
        // When this view already has focus, the remembered arrangement is restored and the target
        // arrangement becomes the remembered one.
        if (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn == this.ImplantPlanningViewType)
        {
            ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement = _previousarrangement!;
            _previousarrangement = prefomattedArrangement;
        }
        ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn == this.ImplantPlanningViewType ? ImplantPlanningViewType.MainViewer : this.ImplantPlanningViewType;
        // The secondary scene is re-zoomed for the new layout.
        ZoomSecondaryScene(true);
    }

    /// <summary>
    /// Invokes the DICOM Visualization Mode which is connected to the Icon
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void changeVisualizationMode_clickIcon_click(object? sender, MouseEventArgs e)
    {
        // The icon's PictureBox Tag must hold a VisualizationMode, because it is cast directly
        // below; only left clicks count.
        if (!(sender is PictureBox) || e.Button != MouseButtons.Left)
        {
            return;
        }

        PictureBox pb = sender as PictureBox;

        DicomVisualizationMode = (VoxelationObject.VisualizationMode)pb.Tag;
        // The change event is raised only when it has subscribers, and it passes this view and the
        // new mode.
        if (DicomVisualizationModeChangeEvent != null)
        {
            OnDicomVisualizationModeChange(this, DicomVisualizationMode);
        }
        ScenePrimary.EnforceDrawSoon();
    }

    #endregion

    #region settings

    /// <summary>
    /// eventhandler - Schaltet das Kontextmenü der sekundären Ansicht ein bzw. aus
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toggleDisableContextMenu_Menu_Click(object sender, EventArgs e)
    {
        DisableContextMenuInSecondaryView = !DisableContextMenuInSecondaryView;
    }

    /// <summary>
    /// Eventhandler - Schaltet ShowViewIntersectionMarkerSecondary um.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toggleShowViewIntersectionMarkersInSceneSecondary_Menu_Click(object sender, EventArgs e)
    {
        ShowViewIntersectionMarkerSecondary = !ShowViewIntersectionMarkerSecondary;
    }

    /// <summary>
    /// Eventhandler, invertiert die Schnittebene.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void invertCutPlane_Menu_Click(object sender, EventArgs e)
    {
        InvertCutPlane = !InvertCutPlane;
    }

    /// <summary>
    /// Schaltet ApplyCutPlane um
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toggleApplyCutPlane_Menu_Click(object sender, EventArgs e)
    {
        ApplyCutPlane = !ApplyCutPlane;
    }
    /// <summary>
    /// Schaltet das Gitter in der sekundären Ansicht um
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toggleShowGrid_Menu_Click(object sender, EventArgs e)
    {
        ShowGrid = !ShowGrid;
    }

    /// <summary>
    /// Schaltet die Umrandung (IndicatorFrame) um
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toggleShowIndicatorFrame_Menu_Click(object sender, EventArgs e)
    {
        // Without a primary scene the frame flag is left unchanged.
        if (ScenePrimary == null)
        {
            return;
        }
        ShowIndicatorFrame = !ShowIndicatorFrame;
    }

    /// <summary>
    /// Versteckt alle Umrandungen bzw. zeigt sie wieder an
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void toggleHideAllIndicatorFrames_Menu_Click(object sender, EventArgs e)
    {
        if (ScenePrimary == null)
        {
            return;
        }
        HideAllIndicatorFrames = !HideAllIndicatorFrames;
    }

    /// <summary>
    /// Richtet diese Ansicht an der gegenüberliegenden Implantat-Querschnittsansicht aus
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void alignImplantCrossViews_Menu_Click(object sender, EventArgs e)
    {
        // Copies the rotation angle of the open view of the other cross-section type into this
        // view. Any view that is not ImplantCrossSection pairs with ImplantCrossSection. Listeners
        // are notified once after the loop.
        foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            ImplantPlanningViewType other = (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection);
            if (ipv.ImplantPlanningViewType == other)
            {
                CutTextureRotationAngle = ipv.CutTextureRotationAngle;
                UpdateView(true);
            }
        }
        ImplantPlanningHelper.OnImplantPlanningViewSettingChanged();
    }

    /// <summary>
    /// Schaltet ShowInvasivePartAs3DSurface um
    /// </summary>
    public void ShowInvasivePartAs3DSurface_Menu_Click(object sender, EventArgs e)
    {
        ShowInvasivePartAs3DSurface = !ShowInvasivePartAs3DSurface;
    }

    /// <summary>
    /// Gleicht das Bedienelement für HideAllIndicatorFrames mit dem aktuellen Wert ab.
    /// </summary>
    public void SyncHideAllIndicatorFrame()
    {
        // _syncHideAllIndicatorFrames is true only while the control is updated, and false again
        // afterwards. The control is disabled while all frames are hidden.
        _syncHideAllIndicatorFrames = true;
        _secondaryViewControl?.SetControlEnabled(ImplantPlanningViewSettingType.HideAllIndicatorFrames, !HideAllIndicatorFrames);
        _secondaryViewControl?.SyncControlState(ImplantPlanningViewSettingType.HideAllIndicatorFrames);
        _syncHideAllIndicatorFrames = false;
    }

    private void UpdateImplantCrossSyncOption(ImplantPlanningEventArgs e)
    {
        if (_secondaryViewControl != null && e != null)
        {
            var isClosingTask = e.Closing;
            // The reset option needs both cross-section types open and is disabled during a close
            // event, since the closing view may still be listed as opened.
            var hasOtherImplantCross = ImplantPlanningHelper.OpenedImplantPlanningViews.Any(ipv => ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) && ImplantPlanningHelper.OpenedImplantPlanningViews.Any(ipv => ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2);
            _secondaryViewControl.SetControlEnabled(ImplantPlanningViewSettingType.ResetImplantCrosssectionalViews, hasOtherImplantCross && !isClosingTask);
        }
    }

    /// <summary>
    /// Gleicht HideAllIndicatorFrames in allen geöffneten Ansichten ab.
    /// </summary>
    private void SyncAllHideAllIndicatorFrame()
    {
        // Calls SyncHideAllIndicatorFrame on every opened view, including this one.
        foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            ipv.SyncHideAllIndicatorFrame();
        }
    }

    /// <summary>
    /// Schaltet die Orientierungsvorschau um
    /// </summary>
    private void ToggleOrientationPreview_Menu_Click(object sender, EventArgs e)
    {
        ActivateOrientationPreview = !ActivateOrientationPreview;
    }

    #endregion

    #region uninteresting

    #region UI events

    private void toggleShowCutTexture_ClickIcon_Click(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        ShowCutTexture = !ShowCutTexture;
    }

    private void MoveMenuDebug_Menu_Click(object sender, EventArgs e)
    {
        // Bit 1 means the menu is at top/left and bit 2 means it is horizontal. Each click moves
        // to the next placement: 0 to 1, 1 to 2, 2 to 3 and 3 back to 0.
        int styleCode = 0;
        if (_secondaryViewControl.MenuAtTopOrLeft)
        {
            styleCode += 1;
        }
        if (_secondaryViewControl.HorizontalMenu)
        {
            styleCode += 2;
        }
        switch (styleCode)
        {
            case 0:
                _secondaryViewControl.MenuAtTopOrLeft = true;
                _secondaryViewControl.HorizontalMenu = false;
                break;

            case 1:
                _secondaryViewControl.MenuAtTopOrLeft = false;
                _secondaryViewControl.HorizontalMenu = true;
                break;

            case 2:
                _secondaryViewControl.MenuAtTopOrLeft = true;
                _secondaryViewControl.HorizontalMenu = true;
                break;

            case 3:
                _secondaryViewControl.MenuAtTopOrLeft = false;
                _secondaryViewControl.HorizontalMenu = false;
                break;
        }

        // The scene is re-zoomed because moving the menu changes the space left for it.
        ZoomSecondaryScene(true);
    }

    private void testEntry_Menu_Click(object sender, EventArgs e)
    {
        UpdateView(true);
    }

    private void XRayThresholdSlider_ValueChanged(object? sender, EventArgs e)
    {
        if (Jaw != null && Jaw.DicomDataSettings != null)
        {
            // The slider value becomes the jaw's stored threshold and the live black level. The
            // label shows the translated caption followed by the value.
            TrackBar? tb = sender as TrackBar;
            if (tb != null)
            {
                if (PrimaryDicomObject != null)
                {
                    Jaw.DicomDataSettings.CurrentXRayThreshold = tb.Value;
                    PrimaryDicomObject.XRayBlacklevel = tb.Value;
                    PrimaryDicomObject.InvokeVisualizationParameterChangedEvent();
                    _xRayThresholdMenuLabel.Text = DentalConfig.ConfigBase.Translation["DentalProcessorControls.JawRidgeDefinitionProcessor.XRayContrastSlider.Text"] + $": {tb.Value}";
                }
            }
        }
    }

    /// <summary>
    /// Öffnet den Abstandsmesser, sodass man schnell Messen kann.
    /// </summary>
    private void OpenSpaceRuler_Click(object sender, MouseEventArgs e)
    {
        // Only left clicks open or close the space ruler for the primary scene, and the main
        // window must implement IDentalCADWindow.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        (Application.Current.MainWindow as IDentalCADWindow)!.OpenCloseSpaceRuler(ScenePrimary);
    }
    /// <summary>
    /// When Closed we remove this instance.
    /// </summary>
    private static void SpaceRuler_Closed(object? sender, EventArgs e)
    {
        // Clears the static SpaceRuler reference, which all views share.
        SpaceRuler = null;
    }

    #endregion

    #region Screenshot

    /// <summary>
    /// Erstellt einen Screenshot
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MakeScreenshot(object sender, EventArgs e)
    {
        // Delegates to the secondary view, passing null as its argument.
        secondaryView.MakeScreenshot(null);
    }

    #endregion

    private void ToggleAutomaticPanoramicCurveDetection_Click(object sender, EventArgs e)
    {
        AutomaticPanoramicCurveDetection = !AutomaticPanoramicCurveDetection;
    }

    private void ToggleFlip_Click(object? sender, EventArgs e)
    {
        // The flag is toggled before the view is rebuilt, and FlipToggled receives the new state
        // afterwards.
        IsFlipped = !IsFlipped;

        UpdateView(true);
        FlipToggled?.Invoke(IsFlipped);
    }

    #endregion

    /// <summary>
    /// Signature for listeners of cut-rectangle movement; movementIntensity is the value recorded
    /// when the rectangle moved.
    /// </summary>
    public delegate void OnSecondaryCenterMovedEventHandler(ImplantPlanningView sender, double movementIntensity);
}
