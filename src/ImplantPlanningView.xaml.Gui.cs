/*
 * Event handlers behind an implant planning view's secondary scene and its menus. The mouse wheel
 * with exactly Shift or Control changes how the DICOM volume is shown: contrast and brightness,
 * false-colour contrast or the X-ray black level, depending on the visualization mode. Without
 * modifiers it moves the cut rectangle or rescales the cut texture height. Open and close events
 * manage the jaw-ridge spline controller, which is held on ImplantPlanningHelper and shared by all
 * views, and keep the two implant cross-section views in step through
 * ImplantPlanningHelper.OpenedImplantPlanningViews. Focus toggling edits the shared
 * CurrentImplantPlanningVisualizationPreset, and the brightness and contrast sliders use
 * _isBrightnessContrastChangingNow to guard against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalGUIHelper;
using DentalHelperLib.ImplantPlanning;
using Application = System.Windows.Application;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using ColorDialog = System.Windows.Forms.ColorDialog;
using Control = System.Windows.Forms.Control;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Label = System.Windows.Forms.Label;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Drawing.Size;
using Type = System.Type;
using UIHelper = DentalGUIHelper.UIHelper;

namespace DentalHelperLib;

public partial class ImplantPlanningView
{
    private void SceneSecondary_MouseWheel(object sender, MouseEventArgs e)
    {
        // The wheel is ignored for a zero delta, while a scroll-drag start position is recorded
        // (_lastScrollingMousePosition not empty), or when the helper reports another mouse button
        // pressed.
        if (ScenePrimary == null || SceneSecondary == null || e.Delta == 0 || !_lastScrollingMousePosition.IsEmpty || MouseHelper.AnyOtherMouseButtonPressed(MouseButtons.None))
            return;

        // Only exactly Shift or exactly Control enters this branch. Shift+Control matches neither
        // branch, so only the helper-object repositioning at the end runs.
        if (Control.ModifierKeys == Keys.Shift || Control.ModifierKeys == Keys.Control)
        {
            if (_disableMouseWheelBrigthnessContrastModification)
                return;

            if (PrimaryDicomObject == null)
                return;

            if (PrimaryDicomObject.LoadedSeries == null)
                return;

            if (PrimaryDicomObject.LoadedSeries.FullRangeWindow == null)
                return;

            if (Control.MouseButtons != MouseButtons.None)
                return;

            // Only the sign of the delta is used, so each wheel event is one fixed step. A delta
            // of -120 or -240 both give -RelativeValueSmallChange.
            double relativeChangeValue = Math.Sign(e.Delta) * _dicomBrightnessContrastHelper.RelativeValueSmallChange;

            if (DicomVisualizationMode == VoxelationObject.VisualizationMode.INTRA_ORAL_CAMERA ||
                DicomVisualizationMode == VoxelationObject.VisualizationMode.DENTAL_SCAN_COLORS_SCAN_REALTIME ||
                PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode))
            {
                // In these modes Shift changes contrast and Control changes brightness, by the
                // same signed step.
                if (Control.ModifierKeys == Keys.Shift)
                    _dicomBrightnessContrastHelper.RelativeContrast += relativeChangeValue;
                else if (Control.ModifierKeys == Keys.Control)
                    _dicomBrightnessContrastHelper.RelativeBrightness += relativeChangeValue;
            }
            else if (DicomVisualizationMode == VoxelationObject.VisualizationMode.FALSE_COLOR)
            {
                // False colour inside a panorama throws only under an attached debugger. Otherwise
                // the event is dropped before any redraw.
                if (IsPanoramic)
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Visualization mode not allowed in panorama.");
                    return;
                }

                // False-colour gradient contrast is kept within [0, 1] after adding the step.
                PrimaryDicomObject.FalseColorGradientContrast = (float)ImplantPlanningHelper.ClampValue(PrimaryDicomObject.FalseColorGradientContrast + (relativeChangeValue), 0, 1);
            }
            else if (DicomVisualizationMode == VoxelationObject.VisualizationMode.PERSPECTIVE_RAY_MARCHING || DicomVisualizationMode == VoxelationObject.VisualizationMode.DENTAL_SCAN_COLORS_SCAN_REALTIME)
            {
            }
            else if (DicomVisualizationMode == VoxelationObject.VisualizationMode.XRAY_PANORAMIC)
            {
                if (!IsPanoramic)
                {
                    if (Debugger.IsAttached)
                        throw new Exception("XRAY_PANORAMIC visualization mode active in other secondary view than panorama.");
                    return;
                }

                // The step is scaled by the width of XRayRange and then clamped to it. With an
                // example range of 0..4000 and a step of 0.01, each notch moves the black level by
                // 40.
                PrimaryDicomObject.XRayBlacklevel = (float)ImplantPlanningHelper.ClampValue(PrimaryDicomObject.XRayBlacklevel + (PrimaryDicomObject.XRayRange.Length * relativeChangeValue), PrimaryDicomObject.XRayRange.Min, PrimaryDicomObject.XRayRange.Max);
                // The new black level is copied to the jaw's DICOM settings, which
                // XRayThresholdSlider_ValueChanged also writes.
                if (Jaw != null && Jaw.DicomDataSettings != null)
                    Jaw.DicomDataSettings.CurrentXRayThreshold = PrimaryDicomObject.XRayBlacklevel;
            }
            else if (Debugger.IsAttached)
            {
                // Modes with no branch throw only while debugging. Otherwise they fall through to
                // the redraw below with nothing changed.
                throw new Exception("This DICOM visualization mode (" + DicomVisualizationMode + ") is not allowed (" + ImplantPlanningViewType + ").");
            }

            // The scene redraw and the parameter notification run for every mode branch that did
            // not return early.
            ScenePrimary.EnforceDrawSoon();
            PrimaryDicomObject.NotifyParametersChanged();
        }
        else if (Control.ModifierKeys == Keys.None)
        {
            // Without modifiers the wheel's effect depends on CurrentMouseWheelMode. Other modes
            // do nothing here.
            switch (CurrentMouseWheelMode)
            {
                case MouseWheelMode.MoveCutTexturePosition:
                    // The delta is negated and scaled by 0.15. A delta of +120 moves the cut
                    // rectangle by -18 and -120 by +18.
                    MoveCutRectangle(e.Delta * -0.15);
                    // If a movement intensity was recorded, it is sent to
                    // OnCutRectangleOfAlignedViewMoved subscribers once. It is then reset to null,
                    // so the next wheel step does not resend it.
                    if (_movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith.HasValue)
                    {
                        OnCutRectangleOfAlignedViewMoved?.Invoke(this, _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith.Value);
                        _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = default(double?);
                    }

                    break;
                case MouseWheelMode.ChangeCutTextureHeight:
                    // zoomingongoing is true only while the CutTextureHeight setter runs for a
                    // wheel step.
                    zoomingongoing = true;
                    // Wheel down enlarges the height by 1.25 and wheel up multiplies it by 0.8.
                    // Since 0.8 = 1/1.25, one step each way restores the value: 100 → 125 → 100.
                    CutTextureHeight *= e.Delta < 0 ? 1.25 : 0.8;
                    zoomingongoing = false;
                    break;
            }
        }

        // Helper objects are repositioned after every path that got past the first guard and the
        // modifier-branch returns, including unmatched modifier combinations.
        PositionCustomViewHelperObjects();
    }

    private void SceneSecondary_OnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
    {
        if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null)
            return;

        // Overlays tagged 2 on the primary canvas are cleared only when the cursor has left the
        // last object under it in the secondary scene.
        if (SceneSecondary.ObjectsUnderCursorCount == 0)
        {
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(2);
            ScenePrimary.EnforceDrawSoon();
        }
    }

    private void SceneSecondary_OnViewerKeyDown(object sender, KeyEventArgs e)
    {
        // Only unmodified PageUp or PageDown scroll. PageUp passes true to DoScrollStep and
        // PageDown passes false.
        if (e.KeyCode is Keys.PageDown or Keys.PageUp && e.Modifiers == Keys.None)
            DoScrollStep(e.KeyCode == Keys.PageUp);
    }

    private void SceneSecondary_OnViewerKeyUp(object sender, KeyEventArgs e)
    {
        // Releasing any key ends the temporary panorama, whichever key it was.
        SwitchTemporaryPanorama(false);
    }

    private void ScenePrimary_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
    {
        // Views whose type is in ImplantAlignedImplantDependents ignore primary-scene clicks
        // entirely.
        if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null || ImplantPlanningViewTypeCollection.ImplantAlignedImplantDependents.Contains(this.ImplantPlanningViewType))
            return;

        // A middle click moves the focus to the clicked global location and marks the event so
        // later handlers skip it.
        if (argsMayBeNull.Button is MouseButtons.Middle)
        {
            SetFocusToPosition(argsMayBeNull.ObjectPartInfo.LocationGlobal);
            argsMayBeNull.IgnoreFurtherEvents = true;
        }

        // The property pattern also rejects a null widget list. Clicking an editable object that
        // is not part of the rotation widget hides every widget part and sets
        // OtherFreeformingOngoing.
        if (argsMayBeNull.ViewerObject is BasicEditInterface && !FreeformingOngoing && customRotationWidget is { Count: > 0 })
        {
            if (!customRotationWidget.Contains(argsMayBeNull?.ObjectPartInfo?.ViewerObject))
            {
                customRotationWidget.ForEach(vo => vo.Visible = false);
                OtherFreeformingOngoing = true;
            }
        }
    }

    private void ScenePrimary_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
    {
        if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null)
            return;

        // Moving with the middle button held keeps moving the focus point along with the cursor.
        if (argsMayBeNull.Button is MouseButtons.Middle)
        {
            SetFocusToPosition(argsMayBeNull.ObjectPartInfo.LocationGlobal);
            argsMayBeNull.IgnoreFurtherEvents = true;
        }
    }

    private void SecondaryView_SizeChanged(object sender, EventArgs e)
    {
        if (_secondaryViewControl == null)
            return;

        // A null EventArgs means a direct call rather than a real resize. Such calls are skipped
        // while the scene has no area, whereas real events always proceed.
        if (e == null && (secondaryView.SceneSecondary.Width <= 0 || secondaryView.SceneSecondary.Height <= 0))
            return;

        _secondaryViewControl.UpdateDisplayTitleWidth();

        // The width-to-height ratio is refreshed before UpdateView, so the redrawn view uses the
        // new size.
        UpdateCutTextureWidthToHeightRatio();
        UpdateView(true);

        if (this.ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            PositionCustomViewHelperObjects();
    }

    public void FocusedImplantChangedHandling()
    {
        UpdateOutliningRenderEffect();
    }

    private void OnOpenImplantPlanningViewEvent(object sender, EventArgs e)
    {
        var args = e as ImplantPlanningEventArgs;

        // args.ipv is the view that was opened, which need not be this instance. Nothing here runs
        // without a jaw.
        if (Jaw != null && args != null && args.ipv != null)
        {
            if (ImplantPlanningHelper.AllowJawRidgeModification == true)
            {
                // One controller is shared through ImplantPlanningHelper. It is created and
                // initialized only when a Top view opens and none exists yet.
                if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController == null)
                {
                    if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Top)
                    {
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = new ImplantJawRidgeSplineCurveController(args.ipv.ScenePrimary, Jaw, args.ipv);
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.InitializeSplineCurve();
                    }
                }

                if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Panorama)
                {
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController?.InitSettingsForPanoramaView();
                }

                // Depth indicators are removed whenever no opened view is a panorama.
                if (!ImplantPlanningHelper.OpenedImplantPlanningViews.Exists(ipv => ipv.ImplantPlanningViewType == ImplantPlanningViewType.Panorama))
                {
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController?.RemovePanoramicViewDepthIndicators();
                }
            }

            if (ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode)
            {
                // With inspection mode as the start setting, each newly opened view shows its
                // intersection markers.
                args.ipv.ShowViewIntersectionMarkerSecondary = true;
            }

            // Runs later at Loaded priority, so the check below sees the main window's visual tree
            // after the current work has finished.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var processControlList = Application.Current.MainWindow.VisualTreeFindDependencyObjectsOfSameType(typeof(IProcessorControl));
                var wizardControlsList = Application.Current.MainWindow.VisualTreeFindDependencyObjectsOfSameType(typeof(IWizardControls));
                var controlHostDialogList = Application.Current.MainWindow.VisualTreeFindDependencyObjectsOfSameType(typeof(IControlHostDialog));
                // Despite its name, 'intersection' is the process-control list with the other two
                // appended. Its count is zero only when none of the three control types is found
                // in the main window.
                List<DependencyObject> intersection = processControlList;
                intersection.AddRange(wizardControlsList);
                intersection.AddRange(controlHostDialogList);

                // The cut texture is fitted to 105% of the DICOM object only when no processor,
                // wizard or host-dialog control is present, and only for direction-aligned view
                // types.
                if ((intersection.Count == 0) || (ImplantPlanningHelper.IsInspectionModeRunning && intersection.Count == 0))
                {
                    if (ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(args.ipv.ImplantPlanningViewType))
                    {
                        args.ipv.AdjustCutTextureSizeToCoverDicomObject(1.05);
                    }
                }
            }, DispatcherPriority.Loaded);

            // When an implant cross-section view opens, this view copies the rotation angle of any
            // open view of the other cross-section type and redraws.
            if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                var mirroredViewType = args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection
                    ? ImplantPlanningViewType.ImplantCrossSection2
                    : ImplantPlanningViewType.ImplantCrossSection;

                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (ipv.ImplantPlanningViewType == mirroredViewType)
                    {
                        this.CutTextureRotationAngle = ipv.CutTextureRotationAngle;
                        this.UpdateView(true);
                        ImplantPlanningHelper.OnImplantPlanningViewInitialized();
                    }
                }
            }
        }

        // The ruler offset and cross-section sync run after every open event, even when the checks
        // above fail.
        UpdateRulerHeightOffsetInMainWindowHandler(sender, e);
    }

    private void OnCloseImplantPlanningViewEvent(object sender, EventArgs e)
    {

        var args = e as ImplantPlanningEventArgs;

        if (Jaw != null && args != null && args.ipv != null)
        {
            // start of Implant Jawridge Panorama
            if (ImplantPlanningHelper.AllowJawRidgeModification == true)
            {
                if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                {
                    // Closing the Top view disposes the shared controller and clears the
                    // reference, so the next Top view to open creates a new one.
                    if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Top)
                    {
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.Dispose();
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                    }

                    // Closing a panorama removes its depth indicators from the controller if one
                    // is still present.
                    if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.Panorama)
                    {
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.RemovePanoramicViewDepthIndicators();
                    }
                }
            }
            // end of Implant Jawridge Panorama

        }

        UpdateRulerHeightOffsetInMainWindowHandler(sender, e);
    }

    private void UpdateRulerHeightOffsetInMainWindowHandler(object sender, EventArgs e)
    {
        // The 'as' cast gives null when the helper's window does not implement IDentalCADWindow,
        // and the update is then skipped.
        IDentalCADWindow w = ImplantPlanningHelper.DentalCADWindow as IDentalCADWindow;

        if (w != null)
        {
            w.UpdateRulerHeightOffset();
        }

        var args = e as ImplantPlanningEventArgs;

        // For cross-section open or close events, every open cross-section view re-evaluates its
        // reset option.
        if (args != null)
        {
            if (args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || args.ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2 || ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection)
                        ipv.UpdateImplantCrossSyncOption(e as ImplantPlanningEventArgs);
                }
            }
        }
    }

    private void ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged()
    {
        // The detection flag is cached from the jaw's planning data before the control is synced,
        // so a jaw must be present when this fires.
        _automaticPanoramicCurveDetection = Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection;

        if (_secondaryViewControl != null)
        {
            _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
        }
    }


    private void SetFocus_clickIcon_click(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        // This is the target arrangement. It is Focused when the current arrangement is
        // SecondDICOMViewFocused, and SecondDICOMViewFocused otherwise.
        ImplantPlanningViewArrangement secondDICOMViewFocusedWithFocusedArrangement = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement == ImplantPlanningViewArrangement.SecondDICOMViewFocused ? ImplantPlanningViewArrangement.Focused : ImplantPlanningViewArrangement.SecondDICOMViewFocused;

        // An arrangement that is neither Focused nor the enum default is remembered in
        // _previousarrangement and replaced by the target. PanoramaBelow is replaced only when
        // this view is the panorama.
        if (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != ImplantPlanningViewArrangement.Focused && (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != default(ImplantPlanningViewArrangement)))
        {
            _previousarrangement = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement;

            if (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != ImplantPlanningViewArrangement.PanoramaBelow || this.ImplantPlanningViewType == ImplantPlanningViewType.Panorama)
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement = secondDICOMViewFocusedWithFocusedArrangement;
        }

        // If this view already holds the focus, the arrangement is set to _previousarrangement as
        // updated above, and the target is stored in its place.
        if (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn == this.ImplantPlanningViewType)
        {
            ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement = _previousarrangement;
            _previousarrangement = secondDICOMViewFocusedWithFocusedArrangement;
        }

        // The focus target alternates between this view and MainViewer on each left click.
        ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn == this.ImplantPlanningViewType ? ImplantPlanningViewType.MainViewer : this.ImplantPlanningViewType;

        ZoomSecondaryScene(true);
    }

    private void changeVisualizationMode_clickIcon_click(object sender, MouseEventArgs e)
    {
        if (!(sender is PictureBox) || e.Button != MouseButtons.Left) return;
        var senderAsPictureBox = sender as PictureBox;
        // The clicked picture box's Tag carries the visualization mode to switch to. The cast
        // assumes it holds a VoxelationObject.VisualizationMode.
        DicomVisualizationMode = (VoxelationObject.VisualizationMode)senderAsPictureBox.Tag;

        if (DicomVisualizationModeChangeEvent != null)
            OnDicomVisualizationModeChange(this, DicomVisualizationMode);

        ScenePrimary.EnforceDrawSoon();
    }

    private void toggleDisableContextMenu_Menu_Click(object sender, EventArgs e)
    {
        DisableContextMenuInSecondaryView = !DisableContextMenuInSecondaryView;
    }

    private void toggleShowViewIntersectionMarkersInSceneSecondary_Menu_Click(object sender, EventArgs e)
    {
        ShowViewIntersectionMarkerSecondary = !ShowViewIntersectionMarkerSecondary;
    }

    private void invertCutPlane_Menu_Click(object sender, EventArgs e)
    {
        InvertCutPlane = !InvertCutPlane;
    }

    private void toggleApplyCutPlane_Menu_Click(object sender, EventArgs e)
    {
        ApplyCutPlane = !ApplyCutPlane;
    }

    private void toggleShowGrid_Menu_Click(object sender, EventArgs e)
    {
        ShowGrid = !ShowGrid;
    }

    private void toggleShowIndicatorFrame_Menu_Click(object sender, EventArgs e)
    {
        if (ScenePrimary == null)
            return;
        ShowIndicatorFrame = !ShowIndicatorFrame;
    }

    private void toggleHideAllIndicatorFrames_Menu_Click(object sender, EventArgs e)
    {
        if (ScenePrimary == null)
            return;
        HideAllIndicatorFrames = !HideAllIndicatorFrames;
    }

    private void alignImplantCrossViews_Menu_Click(object sender, EventArgs e)
    {
        foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            // The mirrored type is derived from this view on each pass. Any type other than
            // ImplantCrossSection maps to ImplantCrossSection.
            var mirroredViewType = this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection
                ? ImplantPlanningViewType.ImplantCrossSection2
                : ImplantPlanningViewType.ImplantCrossSection;

            if (ipv.ImplantPlanningViewType == mirroredViewType)
            {
                this.CutTextureRotationAngle = ipv.CutTextureRotationAngle;
                this.UpdateView(true);
            }
        }

        // The settings-changed notification fires even if no mirrored view was open.
        ImplantPlanningHelper.OnImplantPlanningViewSettingChanged();
    }

    private void alignToDirectionObject_Menu_Click(object sender, EventArgs e)
    {
        // The clicked menu item's Tag holds the reference object. The difference of its two
        // handles gives the direction used below.
        ImplantPlanningReferenceDirectionObject referenceDirectionObject = (sender as ToolStripMenuItem).Tag as ImplantPlanningReferenceDirectionObject;

        // The plane's normal is the handle direction and its point is the object's centre.
        CPlane alignmentPlane = new CPlane(referenceDirectionObject.Handles.Key - referenceDirectionObject.Handles.Value, referenceDirectionObject.GetCenter());

        this.SecondaryCenter = referenceDirectionObject.GetCenter();
        // The view's up direction becomes the handle axis, and its normal becomes the plane's
        // first basis vector.
        this.SecondaryDirectionUp = referenceDirectionObject.Handles.Key - referenceDirectionObject.Handles.Value;
        this.SecondaryNormal = alignmentPlane.BasisVector0;
        // initialNormalCustom is set to the same vector as SecondaryNormal.
        this.initialNormalCustom = alignmentPlane.BasisVector0;

        this.UpdateView(true);
        this.PositionCustomViewHelperObjects();
    }

    public void ShowInvasivePartAs3DSurface_Menu_Click(object sender, EventArgs e)
    {
        ShowInvasivePartAs3DSurface = !ShowInvasivePartAs3DSurface;
    }

    public void SyncHideAllIndicatorFrame()
    {
        // _syncHideAllIndicatorFrames is true only while the two control calls below run.
        _syncHideAllIndicatorFrames = true;

        if (_secondaryViewControl != null)
        {
            // This view's own indicator-frame control is disabled while all indicator frames are
            // hidden.
            _secondaryViewControl.SetControlEnabled(ImplantPlanningViewSettingType.HideAllIndicatorFrames, !HideAllIndicatorFrames);
            _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.HideAllIndicatorFrames);
        }

        _syncHideAllIndicatorFrames = false;
    }

    private void UpdateImplantCrossSyncOption(ImplantPlanningEventArgs e)
    {
        if (_secondaryViewControl != null && e != null) {

            var closing = e.Closing;

            var bothImplantCrossSectionalViews = ImplantPlanningHelper.OpenedImplantPlanningViews.Any(ipv => ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) &&
                                                 ImplantPlanningHelper.OpenedImplantPlanningViews.Any(ipv => ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2);
            // The reset option is enabled only when both cross-section types are open and the
            // event is not a close.
            _secondaryViewControl.SetControlEnabled(ImplantPlanningViewSettingType.ResetImplantCrosssectionalViews, bothImplantCrossSectionalViews && !closing);
        }
    }

    private void SyncAllHideAllIndicatorFrame()
    {
        foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            // Each open view, including this one, re-syncs its hide-all control.
            ipv.SyncHideAllIndicatorFrame();
        }
    }

    private void ToggleOrientationPreview_Menu_Click(object sender, EventArgs e)
    {
        ActivateOrientationPreview = !ActivateOrientationPreview;
    }

    private void toggleShowCutTexture_ClickIcon_Click(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        ShowCutTexture = !ShowCutTexture;
    }

    private void MoveMenuDebug_Menu_Click(object sender, EventArgs e)
    {
        // Bit 0 is MenuAtTopOrLeft and bit 1 is HorizontalMenu. The switch steps the code 0 → 1 →
        // 2 → 3 → 0, cycling through the four menu placements.
        int styleCode = ((_secondaryViewControl.MenuAtTopOrLeft) ? 1 : 0) + (_secondaryViewControl.HorizontalMenu ? 2 : 0);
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

        // The scene is re-zoomed after the menu moves.
        ZoomSecondaryScene(true);
    }

    private void testEntry_Menu_Click(object sender, EventArgs e)
    {
        UpdateView(true);
    }

    public bool OtherFreeformingOngoing
    {
        // A plain backing field. It is set by ScenePrimary_OnMouseDownObject when another object
        // is clicked while the rotation widget shows.
        get => _otherFreeformingOngoing;
        set
        {
            _otherFreeformingOngoing = value;
        }
    }

    private void togglePanoramaPatchArea_Menu_Click(object sender, EventArgs e)
    {
        // The patch-area overlay toggles only in a panoramic view with planning debug mode on.
        // Otherwise the click does nothing.
        if (IsPanoramic && ApplicationSettings.ImplantPlanningDebugMode)
        {
            _debugPanoramaDisplayPanoramaPatchArea = !_debugPanoramaDisplayPanoramaPatchArea;
            Debug_Panorama_ToggleMappedPanoramaBox(_debugPanoramaDisplayPanoramaPatchArea);
        }
    }

    private void OpenSpaceRuler_Click(object sender, MouseEventArgs e)
    {
        // Only a left click opens or closes the space ruler. The main window is cast to
        // IDentalCADWindow without a null check.
        if (e.Button != MouseButtons.Left)
            return;

        (Application.Current.MainWindow as IDentalCADWindow).OpenCloseSpaceRuler(this.ScenePrimary);
    }

    private static void SpaceRuler_Closed(object sender, EventArgs e)
    {
        // SpaceRuler is static, so clearing it on close affects every view.
        SpaceRuler = null;
    }

    private void MakeScreenshot(object sender, EventArgs e)
    {
        secondaryView.MakeScreenshot();
    }

    private void XRayThresholdSlider_ValueChanged(object sender, EventArgs e)
    {
        if (Jaw == null || Jaw.DicomDataSettings == null)
            return;

        TrackBar senderAsTrackBar = sender as TrackBar;

        if (senderAsTrackBar == null)
            return;

        if (PrimaryDicomObject == null)
            return;

        // The slider's integer value is written to both the jaw's settings and the DICOM object
        // before the label text is rebuilt.
        int value = senderAsTrackBar.Value;
        Jaw.DicomDataSettings.CurrentXRayThreshold = value;
        PrimaryDicomObject.XRayBlacklevel = value;
        PrimaryDicomObject.InvokeVisualizationParameterChangedEvent();
        _xRayThresholdMenuLabel.Text = ConfigBase.Translation["DentalProcessorControls.JawRidgeDefinitionProcessor.XRayContrastSlider.Text"] + $": {value}";
    }

    private void BrightnessSlider_ValueChanged(object sender, EventArgs e)
    {
        if (Jaw == null || PrimaryDicomObject == null)
            return;

        // Setting the slider's Value below raises ValueChanged again. The
        // _isBrightnessContrastChangingNow flag makes that nested call return at once.
        if (!(sender is TrackBar senderAsTrackBar && !_isBrightnessContrastChangingNow))
            return;

        _isBrightnessContrastChangingNow = true;
        _dicomBrightnessContrastHelper.RelativeBrightness1000 = senderAsTrackBar.Value;
        // The value is read back from the helper, so the slider shows whatever value the helper
        // kept after the assignment.
        senderAsTrackBar.Value = _dicomBrightnessContrastHelper.RelativeBrightness1000;
        _brightnessMenuLabel.Text = $"{ConfigBase.Translation["Dicom.BrightnessValueSliderDescription"]}: {_dicomBrightnessContrastHelper.RelativeBrightness:F3}";

        ScenePrimary.EnforceDrawSoon();
        PrimaryDicomObject.NotifyParametersChanged();
        _isBrightnessContrastChangingNow = false;
    }

    private void ContrastSlider_ValueChanged(object sender, EventArgs e)
    {
        if (Jaw == null || PrimaryDicomObject == null)
            return;

        if (!(sender is TrackBar senderAsTrackBar && !_isBrightnessContrastChangingNow))
            return;

        _isBrightnessContrastChangingNow = true;
        _dicomBrightnessContrastHelper.RelativeContrast1000 = senderAsTrackBar.Value;
        // As with brightness, the helper's stored contrast is written back to the slider so both
        // agree.
        senderAsTrackBar.Value = _dicomBrightnessContrastHelper.RelativeContrast1000;
        _contrastMenuLabel.Text = $"{ConfigBase.Translation["Dicom.ContrastValueSliderDescription"]}: {_dicomBrightnessContrastHelper.RelativeContrast:F3}";

        ScenePrimary.EnforceDrawSoon();
        PrimaryDicomObject.NotifyParametersChanged();
        // The guard is cleared only after the redraw and the notification.
        _isBrightnessContrastChangingNow = false;
    }

    private void ToggleAutomaticPanoramicCurveDetection_Click(object sender, EventArgs e)
    {
        AutomaticPanoramicCurveDetection = !AutomaticPanoramicCurveDetection;
    }

    private void ToggleFlip_Click(object sender, EventArgs e)
    {
        // UpdateView runs before FlipToggled fires, so subscribers see the flipped view already
        // redrawn.
        IsFlipped = !IsFlipped;
        UpdateView(true);
        FlipToggled?.Invoke(IsFlipped);
    }
}
