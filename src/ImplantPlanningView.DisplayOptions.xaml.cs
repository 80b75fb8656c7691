/*
 * Holds the display and interaction options of an implant planning view. These include the implant
 * axes, indicator frame, cut texture, cut plane, grid, flip, scroll-step limits along the nerve,
 * the panorama cut indicator and the view intersection markers. Most setters follow the same
 * order: store the backing field, refresh the affected scene or overlay, then call
 * _secondaryViewControl.SyncControlState with the matching setting type so the control's icons
 * mirror the new state. Several members read or write every view in
 * ImplantPlanningHelper.OpenedImplantPlanningViews, so one view's change can alter the others.
 * Panorama intersection meshes are built lazily on first get by sharing the primary cut texture
 * mesh of an open panoramic view.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.MathUtils;
using DentalConfigControl;
using DentalData;
using DentalData.ImplantPlanning;
using DentalServices;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : UserControl
    {
        #region ImplantQuickPlan

        /// <summary>
        /// Returns the implant's up axis from AxisUp, for a PlanningImplant or an AnchorPin only.
        /// It throws for any other part type, and also when the view is not implant dependent or
        /// has no part, whether or not a debugger is attached.
        /// </summary>
        protected Vec3 ImplantAxisOcclusal
        {
            get
            {
                if (IsImplantDependent && ImplantToothPart != null)
                {
                    if (ImplantToothPart is PlanningImplant)
                        return (ImplantToothPart as PlanningImplant).AxisUp;
                    else
                    {
                        if (ImplantToothPart is AnchorPin)
                            return (ImplantToothPart as AnchorPin).AxisUp;
                        else
                            throw new Exception("Unknown ImplantToothPart type");
                    }
                }
                else
                    throw new Exception("Tried to acquire ImplantAxis but no ImplantDependant or no ImplantToothPart defined.");
            }
        }
        /// <summary>
        /// Turns the part's local AxisMesial into world space with MultDirMatrix, which handles it
        /// as a direction, and normalizes it. Without an implant it throws only while a debugger is
        /// attached; otherwise it returns Vec3.NaN, so callers must check for NaN before using the
        /// result.
        /// </summary>
        private Vec3 ImplantAxisMesial
        {
            get
            {
                if (IsImplantDependent && ImplantToothPart != null)
                    return ImplantToothPart.MatrixToWorld.MultDirMatrix(ImplantToothPart.AxisMesial).GetNormalized();
                else
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Tried to acquire ImplantAxis but no ImplantDependant or no ImplantToothPart defined.");
                    else
                        return Vec3.NaN;
                }
            }
        }
        #endregion //! ImplantQuickPlan


        #region Properties

        public bool HideCutTextureIconInSecondaryViewControl
        {
            // Reads false when no secondary control exists; the setter is then silently ignored,
            // so the value does not persist until a control is attached.
            get { return _secondaryViewControl != null && _secondaryViewControl.HideCutTextureIcon; }
            set
            {
                if (_secondaryViewControl != null)
                    _secondaryViewControl.HideCutTextureIcon = value;
            }
        }

        private bool AlignImplantDependentViewToImplant
        {
            // True only for implant-dependent views whose type is listed in
            // ImplantAlignedImplantDependents; other dependent view types keep their own
            // orientation.
            get { return IsImplantDependent && ImplantPlanningViewTypeCollection.ImplantAlignedImplantDependents.Contains(ImplantPlanningViewType); }
        }


        /// <summary>
        /// Dependent on ReslicePreview mouse setting
        /// </summary>
        public bool IsSettingFocusAllowed
        {
            // Read from a static helper, so every view gets the same answer.
            get { return ImplantPlanningHelper.IsSettingFocusInSecondaryViewsAllowed; }
        }

        public ImplantPlanningViewFreeFormType ImplantPlanningViewFreeFormType
        {
            get { return _implantPlanningViewFreeFormType; }
            set { _implantPlanningViewFreeFormType = value; }
        }
        /// <summary>
        /// if true mouse wheel can no longer be used in any way with this ImplantPlanningView
        /// </summary>
        public bool DisableMouseWheelBrigthnessContrastModification
        {
            get { return _disableMouseWheelBrigthnessContrastModification; }
            set { _disableMouseWheelBrigthnessContrastModification = value; }
        }

        /// <summary>
        /// if true view is flipped horizontally so right is left and vice versa
        /// </summary>
        public bool IsFlipped
        {
            get { return _isFlipped; }
            set
            {
                // The flag is stored before syncing, so SyncControlState reads the new value when
                // it updates the control.
                _isFlipped = value;

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.Flip);
            }
        }
        [field: NonSerialized]
        public event Action<bool> FlipToggled;

        public int AdditionalAllSidePadding { get; set; }

        /// <summary>
        /// the World position of the mouse at time of middle mouse button press
        /// </summary>
        public Vec3 MiddleMouseDownPosition
        {
            get { return _middleMouseDownPosition; }
            set { _middleMouseDownPosition = value; }
        }

        public double SplineScrollStepDistance
        {
            get
            {
                // The raw step is scaled by the move factor to get the change in normalized
                // CutTexturePosition. If that change would leave the 0..1 range, the step is
                // shortened so it lands exactly on the bound. Example: step 0.1, factor 0.5,
                // position 0.98, left nerve active: stepToCheck is 0.05, and 0.98 + 0.05 > 1, so
                // 0.04 is returned, which moves the position by 0.02 to 1. The left nerve is
                // checked first and bounds the increase; the right nerve bounds the decrease
                // toward 0.
                double stepToCheck = _splineScrollStepDistance * _splineAttachedCutRectangleMoveFactor;

                //only allowing normalized coordinates of cutrectangle on nerv....
                if (ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && CutTexturePosition + stepToCheck > 1)
                    return (1 - CutTexturePosition) / _splineAttachedCutRectangleMoveFactor;
                else if (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && CutTexturePosition - stepToCheck < 0)
                    return CutTexturePosition / _splineAttachedCutRectangleMoveFactor;
                else
                    return _splineScrollStepDistance;
            }
            set { _splineScrollStepDistance = value; }
        }
        public bool IsSplineScrollStepDistanceAuto { get; set; }

        public Stack<double> BackScrollSteps
        {
            // Returns the stack itself, not a copy, so callers push and pop the recorded steps
            // directly.
            get { return _backScrollSteps; }
        }

        /// <summary>
        /// True if cut rectangle position can be increased by scrolling in the correct direction
        /// </summary>
        public bool CanScrollForward
        {
            get
            {
                // Which way counts as forward depends on the active nerve: increasing toward 1 for
                // the left, decreasing toward 0 for the right. Rounding to two decimals treats
                // 0.996 as 1, so a position within half a hundredth of the end counts as at the
                // end. With no nerve activated, the result is false.
                return ((ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && Math.Round(CutTexturePosition, 2) < 1) ||
                        (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && Math.Round(CutTexturePosition, 2) > 0));
            }
        }

        /// <summary>
        /// True if cut rectangle position can be descreased by scrolling in the correct direction
        /// </summary>
        public bool CanScrollBackward
        {
            get
            {
                // The backward limit is the midpoint 0.5, not the far end. The left nerve allows
                // stepping back only above 0.5, and the right only below it. Example: 0.504 rounds
                // to 0.5 and returns false.
                return ((ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && Math.Round(CutTexturePosition, 2) > 0.5) ||
                        (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && Math.Round(CutTexturePosition, 2) < 0.5));
            }
        }

        public event Action<double> OnScrollStepDoneEvent;

        /// <summary>
        /// When not NaN this double is used regardless of implant and/or diameter.
        /// </summary>
        public double CustomCutTextureWidthToHeightRatio
        {
            get { return _customCutTextureWidthToHeightRatio; }
            set
            {
                _customCutTextureWidthToHeightRatio = value;
                // The ratio is recomputed immediately, so an assignment, including one back to
                // NaN, takes effect without a further call.
                UpdateCutTextureWidthToHeightRatio();
            }
        }

        [field: NonSerialized]
        public event ImplantPlanningView.OnSecondaryCenterMovedEventHandler OnCutRectangleOfAlignedViewMoved;

        [field: NonSerialized]
        public event ImplantPlanningView.OnSideScrollingDoneEventHandler OnSideScrollingDone;

        private float OutlineThickness
        {
            // The application setting is clamped into [MinOutlineThickness, MaxOutlineThickness]
            // on every read, so out-of-range settings never reach rendering.
            get { return MathExtensions.Clamp((float)ApplicationSettingsProviderImplantPlanning.Instance.ImplantPlanningViewOutlineThickness, MinOutlineThickness, MaxOutlineThickness); }
        }

        private double OutlineThicknessBigger
        {
            // Twice the clamped thickness, so it is at most 2 * MaxOutlineThickness.
            get { return OutlineThickness * 2f; }
        }

        public bool ShowIndicatorFrame
        {
            get
            {

                // The stored flag is necessary but not sufficient. The frame also needs defined
                // secondary directions, an available ridge spline for spline-dependent views, and
                // an implant part for implant-dependent views. So the getter can return false
                // right after true was set.
                if (_showIndicatorFrame && SecondaryDirectionsDefined)
                    return (!IsSplineDependent || Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                        && (!IsImplantDependent || ImplantToothPart != null);
                else
                    return false;
            }
            set
            {
                // The flag must be stored before the updates below, because each of them reads
                // ShowIndicatorFrame to decide whether to draw.
                _showIndicatorFrame = value;
                if (IsPanoramic)
                    UpdatePanoramaCutIndicator();

                UpdateFrameInPrimaryScene();

                ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);
                ScenePrimary.EnforceDrawSoon();

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowIndicatorFrame);

                // Runs last, after the control sync, so the shared hide-all state reflects this
                // view's final value.
                SyncAllHideAllIndicatorFrame();
            }
        }

        public bool HideAllIndicatorFrames
        {
            get
            {
                // Returns true only when none of the open views currently shows its frame; with no
                // open views it returns false. The getter can also trigger
                // SyncAllHideAllIndicatorFrame when _syncHideAllIndicatorFrames is false, so
                // reading it may have side effects.
                if (ImplantPlanningHelper.OpenedImplantPlanningViews.Count > 0)
                {
                    bool showIndFrame = false;
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        showIndFrame |= ipv.ShowIndicatorFrame;

                    if (!_syncHideAllIndicatorFrames)
                        SyncAllHideAllIndicatorFrame();

                    return !showIndFrame;
                }
                else
                    return false;
            }
            set
            {
                // Each assignment runs the full ShowIndicatorFrame setter of that view, including
                // its own redraw and sync; the final sync runs once more after all views are
                // changed.
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    ipv.ShowIndicatorFrame = !value;

                SyncAllHideAllIndicatorFrame();
            }
        }

        public bool ShowCutTexture
        {
            get { return _showCutTexture; }
            set
            {
                _showCutTexture = value;
                // UpdateView(true) rebuilds the view so the cut texture appears or disappears.
                UpdateView(true);

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowCutTexture);
            }
        }

        public bool ApplyCutPlane
        {
            get { return _applyCutPlane; }
            set
            {
                _applyCutPlane = value;
                // Only the primary scene's cut plane is refreshed here; the secondary view is left
                // as is.
                UpdateCutplaneInScenePrimary();

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ApplyCutPlane);
            }
        }

        public bool ShowGrid
        {
            get { return _showGrid; }
            set
            {
                _showGrid = value;
                // Grid visibility is applied through UpdateScale rather than a dedicated grid
                // call.
                UpdateScale();

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowGrid);
            }
        }

        public double PanoramaCutIndicatorPosition
        {
            // Write-only. It draws a horizontal marker line plus two end spheres at height value
            // across the cut texture's width in the panorama overlay.
            set
            {
                // When any input is missing or NaN, the method returns before storing, so the
                // value is dropped, not kept for later.
                if (!IsPanoramic || DicomObject == null || SceneSecondaryCanvasOverlay == null || SecondaryCenter.isNaN_Or_Infinity || double.IsNaN(CutTextureWidth) || double.IsNaN(PanoramaLength))
                    return;

                _panoramaCutIndicatorPosition = value;
                // Tag 32 marks the marker line set below with SetTag(32). Clearing it first keeps
                // only one line on the overlay.
                SceneSecondaryCanvasOverlay.ClearAllWithTag(32);

                //only draw Spheres if drawn on panorama
                if (!double.IsNaN(_panoramaCutIndicatorPosition) && Math.Abs(_panoramaCutIndicatorPosition - SecondaryCenter.z) <= CutTextureHeight * 0.5)
                {
                    // The line spans the cut texture width but is clamped to the panorama ends.
                    // Example: PanoramaLength 100, center x 45, width 20 gives 35..55, and posX2
                    // is clamped to 50.
                    double posX1 = SecondaryCenter.x - CutTextureWidth * 0.5 < -PanoramaLength * 0.5 ? -PanoramaLength * 0.5 : SecondaryCenter.x - CutTextureWidth * 0.5;
                    double posX2 = SecondaryCenter.x + CutTextureWidth * 0.5 > PanoramaLength * 0.5 ? PanoramaLength * 0.5 : SecondaryCenter.x + CutTextureWidth * 0.5;
                    Vec3 pos1 = new Vec3(posX1, 0, _panoramaCutIndicatorPosition);
                    Vec3 pos2 = new Vec3(posX2, 0, _panoramaCutIndicatorPosition);

                    SceneSecondaryCanvasOverlay.SetTag(32);
                    if (!pos1.isNaN_Or_Infinity && !pos2.isNaN_Or_Infinity)
                        SceneSecondaryCanvasOverlay.AddLine(pos1, pos2, Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor"), 1);

                    // The spheres are created once and only moved afterwards; the first uses the
                    // end color and the second the start color. Both are collidable, so the mouse
                    // can hit them.
                    if (_panoramaCutIndicatorSpheres == null)
                    {
                        _panoramaCutIndicatorSpheres = new SphereObject[2];
                        for (int i = 0; i < 2; i++)
                        {
                            _panoramaCutIndicatorSpheres[i] = new SphereObject(SceneSecondary, (i == 0) ? pos1 : pos2, 2, false);
                            _panoramaCutIndicatorSpheres[i].SetColorDiffuseAndSpecular(Config.ColorParams.GetColor((i == 0) ? "JawRidgeSideTextObjectEnd" : "JawRidgeSideTextObjectStart"));
                            _panoramaCutIndicatorSpheres[i].IsAddedToViewer = true;
                            _panoramaCutIndicatorSpheres[i].Visible = true;
                            _panoramaCutIndicatorSpheres[i].IsMouseCollider = MouseColliderState.Collidable;
                        }
                    }
                    else
                    {
                        _panoramaCutIndicatorSpheres[0].Location = pos1;
                        _panoramaCutIndicatorSpheres[1].Location = pos2;
                    }
                }
                else if (_panoramaCutIndicatorSpheres != null && double.IsNaN(_panoramaCutIndicatorPosition))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        _panoramaCutIndicatorSpheres[i].Dispose();
                        _panoramaCutIndicatorSpheres[i] = null;
                    }
                    _panoramaCutIndicatorSpheres = null;
                }

                //explicitly draw dependants
                foreach (ImplantPlanningView v in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    if (v.IsSplineDependent && v.SceneSecondary != null)
                        v.SceneSecondary.EnforceDrawNow();
            }
        }

        public bool ShowViewIntersectionMarkerSecondary
        {
            get { return _showViewIntersectionMarkersInSceneSecondary; }
            set
            {
                _showViewIntersectionMarkersInSceneSecondary = value;

                // The enum value is used as the index into ViewIntersectionMarkers. The MainViewer
                // slot and markers without an intersected view are skipped.
                foreach (ImplantPlanningViewType ipvt in ListUtils.GetEnumValues<ImplantPlanningViewType>())
                {
                    if (ipvt != ImplantPlanningViewType.MainViewer && ViewIntersectionMarkers[(int)ipvt] != null && ViewIntersectionMarkers[(int)ipvt].IntersectedIPV != null)
                    {
                        ViewIntersectionMarkers[(int)ipvt].Visible = _showViewIntersectionMarkersInSceneSecondary;
                    }
                }

                ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);

                // Reading ViewIntersectionMarkerPanorama_Secondary may create that marker. It
                // becomes visible only if this view type is also listed in
                // ShowPanoramaViewIntersection.
                if (!IsPanoramic && ViewIntersectionMarkerPanorama_Secondary != null)
                    ViewIntersectionMarkerPanorama_Secondary.Visible = (value && ImplantPlanningViewTypeCollection.ShowPanoramaViewIntersection.Contains(ImplantPlanningViewType));

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowViewIntersectionMarkersSecondary);
            }
        }

        public bool OpenSpaceRuler
        {
            get { return _openSpaceRuler; }
            set
            {
                // Ignored for the main viewer, when the value is unchanged, or when there is no
                // secondary control. Only the click icon changes; no window is opened here.
                if (ImplantPlanningViewType == ImplantPlanningViewType.MainViewer || value == _openSpaceRuler || _secondaryViewControl == null)
                    return;

                _openSpaceRuler = value;

                _secondaryViewControl.SetClickIconActive("SpaceRuler", value);
            }
        }

        public static DentalToolWindow SpaceRuler
        {
            get { return _spaceRuler; }
            // Static, so a single ruler window is shared by all views. Assigning it sets every
            // open view's icon on when a window is given, or off for null, and subscribes
            // SpaceRuler_Closed to the window's Closed event.
            set
            {
                _spaceRuler = value;
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    ipv.OpenSpaceRuler = _spaceRuler != null;

                if (_spaceRuler != null)
                    _spaceRuler.Closed += SpaceRuler_Closed;
            }
        }

        public bool InvertCutPlane
        {
            // Stored as a sign in _invertCutplaneParameter, -1 when inverted and 1 otherwise, so
            // callers can multiply by it; the getter reports a negative value as true.
            get { return _invertCutplaneParameter < 0; }
            set
            {
                // Panoramic views cannot be inverted; the assignment is ignored and the stored
                // sign stays as it was.
                if (IsPanoramic)
                    return;

                _invertCutplaneParameter = value ? -1 : 1;
                UpdateView(true);

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.InvertCutPlane);

                UpdateCustomViewMarkers();
            }
        }

        public bool DisableContextMenuInSecondaryView
        {
            get { return _disableContextMenuInSecondaryView; }
            set
            {
                // The menu manager is removed or created only when the main window implements
                // IDentalCADWindow. The flag below is stored either way, so it can differ from the
                // real menu state.
                if (Application.Current.MainWindow != null && Application.Current.MainWindow is IDentalCADWindow)
                {
                    if (value)
                        (Application.Current.MainWindow as IDentalCADWindow).RemoveProcessorContextMenuManagerForSecondaryScene(SceneSecondary);
                    else
                        (Application.Current.MainWindow as IDentalCADWindow).CreateProcessorContextMenuManagerForSecondaryScene(SceneSecondary);
                }

                _disableContextMenuInSecondaryView = value;

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.DisableContextMenu);
            }
        }


        public bool ActivateOrientationPreview
        {
            // Always false for panoramic views, whatever was stored.
            get { return _activateOrientationPreview && !IsPanoramic; }
            set
            {
                _activateOrientationPreview = value;
                // The preview is refreshed before the hints, which are updated with
                // ManipulationHintType.None.
                UpdateSecondaryViewOrientationPreview();
                UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);

                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ActivateOrientationPreview);
            }
        }

        /// <summary>
        /// Property describing the direction / way a secondary view can be manipulated
        /// </summary>
        private ImplantPlanningViewManipulationDirection ManipulationDirection
        {
            get
            {
                // Cross-section views depend on the part: UpDown for an AnchorPin, RightLeft
                // otherwise, including when no part exists. An unlisted type throws under a
                // debugger and otherwise yields Unsupported.
                switch (ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.ImplantCrossSection:
                    case ImplantPlanningViewType.ImplantCrossSection2:
                        return (ImplantToothPart != null && ImplantToothPart is AnchorPin) ? ImplantPlanningViewManipulationDirection.UpDown : ImplantPlanningViewManipulationDirection.RightLeft;
                    case ImplantPlanningViewType.ImplantAxial:
                        return ImplantPlanningViewManipulationDirection.DownUp;
                    case ImplantPlanningViewType.Front:
                        return ImplantPlanningViewManipulationDirection.UpDown;
                    case ImplantPlanningViewType.Panorama:
                        return ImplantPlanningViewManipulationDirection.UpDown;
                    case ImplantPlanningViewType.Side:
                        return ImplantPlanningViewManipulationDirection.LeftRight;
                    case ImplantPlanningViewType.Top:
                        return ImplantPlanningViewManipulationDirection.DownUp;
                    case ImplantPlanningViewType.SplineCut:
                        return ImplantPlanningViewManipulationDirection.RightLeft;
                    case ImplantPlanningViewType.SplineTangent:
                        return ImplantPlanningViewManipulationDirection.RightLeft;
                    case ImplantPlanningViewType.Custom:
                        return ImplantPlanningViewManipulationDirection.UpDown;
                    default:
                        if (Debugger.IsAttached)
                            throw new Exception("Unsupported ImplantPlanningViewType while determining manipulation direction.");
                        else
                            return ImplantPlanningViewManipulationDirection.Unsupported;
                }
            }
        }

        private double PanoramaThicknessFactorLimit
        {
            get
            {
                // Half the panorama thickness scaled by 0.99999, so the limit lies just inside the
                // slab. Example: thickness 10 gives 4.99995. NaN when the view is not panoramic or
                // has no planning data.
                return IsPanoramic && Jaw != null && Jaw.ImplantPlanningData != null ? Jaw.ImplantPlanningData.PanoramaThickness * 0.5 * 0.99999 : double.NaN;
            }
        }

        private Matrix4 TransformMatrix
        {
            get
            {
                // Builds a basis with columns of the normalized Normal × Up, then Up, then Normal.
                // Only the first column is normalized; Up and Normal are used as stored. The
                // fourth column keeps its identity value, so the matrix carries no translation.
                Matrix4 mat = Matrix4.Identity;
                int vec = 0;
                Vec3 nw = SecondaryNormal;
                nw = nw.Cross(SecondaryDirectionUp);
                mat.SetColumn(vec, nw.GetNormalized());
                mat.SetColumn(1, SecondaryDirectionUp);
                mat.SetColumn(2, SecondaryNormal);
                return mat;
            }
        }

        #endregion //! Properties

        #region Settings
        public bool ShowInvasivePartAs3DSurface
        {
            get { return _drawImplantInImplantCrossSectionViewIn3DMode; }
            set
            {
                _drawImplantInImplantCrossSectionViewIn3DMode = value;
                // Only invasive planning parts in the secondary scene get their render effect
                // refreshed. When switching back from the 3D surface, outlining is reapplied once
                // for each such part.
                foreach (ViewerObject o in SceneSecondary.ViewerObjects)
                {
                    if (o is ImplantPlanningToothPart ipToothPart && ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(ipToothPart.PartType))
                    {
                        ImplantPlanningToothPartVisualizationUpdater.UpdateRenderEffect(ipToothPart);
                        if (!value)
                            UpdateOutliningRenderEffect();
                    }
                }

                _secondaryViewControl?.SyncControlState(ImplantPlanningViewSettingType.ShowInvasivePartAs3DSurface);
            }
        }


        /// <summary>
        /// Flag for automatic setting of the panoramic spline.
        /// </summary>
        public bool AutomaticPanoramicCurveDetection
        {
            get { return _automaticPanoramicCurveDetection; }
            set
            {
                _automaticPanoramicCurveDetection = value;
                // Written to the jaw's planning data as well, so Jaw and its ImplantPlanningData
                // must be non-null when this is set.
                Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection = value;
                if (_secondaryViewControl != null)
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
            }
        }


        /// <summary>
        /// In Panorama-View-Scene
        /// </summary>
        public ViewerObject ViewIntersectionMarkerPanorama_Panorama { get { return _viewIntersectionMarkerPanorama_Panorama; } }

        /// <summary>
        /// ViewIntersectionMarker in Scene-Primary. Has no other ImplantPlanningView or is just not in a panoramic scene
        /// </summary>
        public ViewerObject ViewIntersectionMarkerPanorama_Primary
        {
            get
            {
                // Panoramic views have no marker of their own here. The marker is rebuilt when
                // missing or empty (VertexCount 0) by sharing the mesh of an open panoramic view's
                // primary cut texture. Any earlier object is disposed first, and the new one is
                // added to ScenePrimary hidden, non-collidable and excluded from serialization.
                if (IsPanoramic) return null;
                if (_viewIntersectionMarkerPanorama_Primary == null || _viewIntersectionMarkerPanorama_Primary.VertexCount == 0)
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (ipv.IsPanoramic && ipv.CutTextureObjectPrimary != null)
                        {
                            if (_viewIntersectionMarkerPanorama_Primary != null)
                                _viewIntersectionMarkerPanorama_Primary.Dispose();
                            _viewIntersectionMarkerPanorama_Primary = MeshFactoryDotNet.CreateSharedMesh(ipv.CutTextureObjectPrimary, null);

                            if (_viewIntersectionMarkerPanorama_Primary != null)
                            {
                                ScenePrimary.AddObject(_viewIntersectionMarkerPanorama_Primary);
                                _viewIntersectionMarkerPanorama_Primary.ColorAmbient = Config.ColorParams.GetColor("ViewIntersectionMarkerPrimary");
                                _viewIntersectionMarkerPanorama_Primary.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ViewIntersectionMarkerPrimary"));
                                _viewIntersectionMarkerPanorama_Primary.IsMouseCollider = MouseColliderState.NonCollidable;
                                _viewIntersectionMarkerPanorama_Primary.Visible = false;
                                _viewIntersectionMarkerPanorama_Primary.LineThickness = IntersectionMarkerThicknessPrimary;
                                _viewIntersectionMarkerPanorama_Primary.NameShort = "ViewIntersectionMarkerPanoramaPrimary_ImplantPlanningView_" + ImplantPlanningViewType;
                                _viewIntersectionMarkerPanorama_Primary.SerializationDisabled = true;

                                _viewIntersectionMarkerPanorama_Primary.SetRenderEffect("IntersectionLine");
                            }
                        }
                    }
                }
                return _viewIntersectionMarkerPanorama_Primary;
            }
        }

        /// <summary>
        /// ViewIntersectionMarker in SceneSecondary. Does not go in the view you are in
        /// </summary>
        public ViewerObject ViewIntersectionMarkerPanorama_Secondary
        {
            get
            {
                // Returns null for panoramic views or without a secondary scene. The marker is
                // built only while the field is null, colored with the panoramic view's
                // AssignedColor, and starts with the current
                // ShowViewIntersectionMarkerPanoramaSecondary value.
                if (IsPanoramic || SceneSecondary == null) return null;
                if (_viewIntersectionMarkerPanorama_Secondary == null)
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (ipv.IsPanoramic && ipv.CutTextureObjectPrimary != null)
                        {
                            _viewIntersectionMarkerPanorama_Secondary = new ViewerObject(SceneSecondary);
                            _viewIntersectionMarkerPanorama_Secondary = MeshFactoryDotNet.CreateSharedMesh(ipv.CutTextureObjectPrimary, _viewIntersectionMarkerPanorama_Secondary);

                            if (_viewIntersectionMarkerPanorama_Secondary != null)
                            {
                                SceneSecondary.AddObject(_viewIntersectionMarkerPanorama_Secondary);
                                _viewIntersectionMarkerPanorama_Secondary.ColorAmbient = ipv.AssignedColor;
                                _viewIntersectionMarkerPanorama_Secondary.SetColorDiffuseAndSpecular(ipv.AssignedColor);
                                _viewIntersectionMarkerPanorama_Secondary.LineThickness = IntersectionMarkerThickness;
                                _viewIntersectionMarkerPanorama_Secondary.IsMouseCollider = MouseColliderState.NonCollidable;
                                _viewIntersectionMarkerPanorama_Secondary.NameShort = "ViewIntersectionMarkerPanoramaSecondary_ImplantPlanningView_" + ImplantPlanningViewType;
                                _viewIntersectionMarkerPanorama_Secondary.SetRenderEffect("IntersectionLine");
                                _viewIntersectionMarkerPanorama_Secondary.SerializationDisabled = true;
                                _viewIntersectionMarkerPanorama_Secondary.Visible = ShowViewIntersectionMarkerPanoramaSecondary;
                            }
                        }
                    }
                }
                return _viewIntersectionMarkerPanorama_Secondary;
            }
            set
            {
                // Assigning null makes the next get build the marker again.
                _viewIntersectionMarkerPanorama_Secondary = value;
            }
        }

        public bool ShowViewIntersectionMarkerPanoramaSecondary
        {
            get { return _showViewIntersectionMarkerPanoramaSecondary; }
            set
            {
                // Reading the marker here may create it; the setter is ignored only when no
                // panoramic view can supply one.
                if (ViewIntersectionMarkerPanorama_Secondary == null)
                    return;

                // Effective visibility needs ShowViewIntersectionMarkerSecondary, and then either
                // the requested value or a view type listed in ShowPanoramaViewIntersection. For
                // listed types, assigning false does not hide the marker.
                _showViewIntersectionMarkerPanoramaSecondary = ShowViewIntersectionMarkerSecondary && (value || ImplantPlanningViewTypeCollection.ShowPanoramaViewIntersection.Contains(ImplantPlanningViewType));
                ViewIntersectionMarkerPanorama_Secondary.Visible = _showViewIntersectionMarkerPanoramaSecondary;
                SceneSecondary.EnforceDrawSoon();
            }
        }
        /// <summary>
        /// Derived only: the primary marker is shown while either the indicator frame or the cut
        /// texture is shown.
        /// </summary>
        public bool ShowViewIntersectionMarkerPrimary { get { return ShowIndicatorFrame || ShowCutTexture; } }
        #endregion //! Settings

        private bool ViewIntersectionMarkerVisibleByDefault
        {
            get
            {
                // Of the listed types, only ImplantAxial shows its intersection marker by default;
                // an unlisted type throws under a debugger and otherwise returns false.
                switch (ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.Panorama:
                    case ImplantPlanningViewType.Top:
                    case ImplantPlanningViewType.Side:
                    case ImplantPlanningViewType.Front:
                    case ImplantPlanningViewType.SplineCut:
                    case ImplantPlanningViewType.SplineTangent:
                    case ImplantPlanningViewType.ImplantCrossSection:
                    case ImplantPlanningViewType.Custom:
                    case ImplantPlanningViewType.ImplantCrossSection2:
                        return false;
                    case ImplantPlanningViewType.ImplantAxial:
                        return true;
                    default:
                        if (Debugger.IsAttached)
                            throw new Exception("Default visibility of view intersection marker could not be determined for this ImplantPlanningViewType.");
                        else
                            return false;
                }
            }
        }

        private void InitializeRectanglePatchForPanoramaIntersection()
        {
            // Built once per view as a parametric patch sampled _rectangleSteps times along each
            // side, with points from ComputePointOnRectangle; it is excluded from serialization
            // and mouse hits.
            if (ViewIntersectionMarkerPanorama_Panorama != null) return;
            _viewIntersectionMarkerPanorama_Panorama = MeshFactoryDotNet.CreateParametricPatch(SceneSecondary, (int)_rectangleSteps, (int)_rectangleSteps, ComputePointOnRectangle, null);
            ViewIntersectionMarkerPanorama_Panorama.IsMouseCollider = MouseColliderState.NonCollidable;
            ViewIntersectionMarkerPanorama_Panorama.NameShort = "ViewIntersectionMarkerPanoramaPanorama_ImplantPlanningView_" + ImplantPlanningViewType;
            ViewIntersectionMarkerPanorama_Panorama.SerializationDisabled = true;
        }

        private Vec3 ComputePointOnRectangle(int a, int b)
        {
            // Maps grid indices onto a unit square centered at the origin in the z = 0 plane.
            // Example with 10 steps: a = 0 gives -0.5 and a = 10 gives 0.5.
            return new Vec3((-0.5 + (a / _rectangleSteps)), (-0.5 + (b / _rectangleSteps)), 0);
        }

        public ImplantPlanningViewControl SecondaryView
        {
            get { return secondaryView; }
        }
    }
}
