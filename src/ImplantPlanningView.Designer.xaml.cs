/*
 * Provides the state and settings properties of an implant planning view control. The view type
 * picks the manipulation direction, and the default visibility of its intersection marker. A
 * horizontal cut indicator line, with two end spheres, is drawn in the panoramic secondary scene.
 * Implant and pin axes are read from the selected tooth part. Most setters store a backing field
 * first, then refresh the scenes, then push the new state to the secondary view control through
 * SyncControlState. Several setters walk ImplantPlanningHelper.OpenedImplantPlanningViews to
 * update or redraw every open view. The panorama intersection markers are built lazily from a
 * panoramic view's primary cut texture object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using filters_visualization;
using DentalBase;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib.ImplantPlanningDocumentSerialization;
using DentalHelperLib.ImplantPlanningViewControlSynchronization;
using OpenTK;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfigControl;
using OpenTK.Mathematics;
using PdfSharp.Drawing;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using DentalConfig.MathUtils;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : UserControl
    {
        /// <summary>
        /// Maps each view type to the drag direction used when manipulating a part. Cross sections
        /// normally use RightLeft but switch to UpDown when the selected part is an AnchorPin. For
        /// example, ImplantCrossSection2 with a PlanningImplant gives RightLeft, and with an
        /// AnchorPin gives UpDown.
        /// </summary>
        private ImplantPlanningViewManipulationDirection ManipulationDirection
        {
            get
            {
                switch (ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.ImplantCrossSection:
                    case ImplantPlanningViewType.ImplantCrossSection2:

                        if (ImplantToothPart != null && ImplantToothPart is AnchorPin) // return up/down for pins
                        {
                            return ImplantPlanningViewManipulationDirection.UpDown;
                        }

                        return ImplantPlanningViewManipulationDirection.RightLeft;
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
                        return ImplantPlanningViewManipulationDirection.RightLeft;
                    default:
                        // An unknown view type throws only while a debugger is attached; otherwise
                        // callers receive Unsupported and must cope with it.
                        if (Debugger.IsAttached)
                        {
                            throw new Exception("Unsupported ImplantPlanningViewType while determining manipulation direction.");
                        }
                        return ImplantPlanningViewManipulationDirection.Unsupported;
                }
            }
        }

        /// <summary>
        /// Returns NaN for non-panoramic views or when jaw or planning data is missing. Otherwise
        /// the result sits just below half the panorama thickness, e.g. thickness 10 gives 10 * 0.5
        /// * 0.99999 = 4.99995.
        /// </summary>
        private double PanoramaThicknessFactorLimit
        {
            get
            {
                if(!IsPanoramic
                || Jaw == null
                || Jaw.ImplantPlanningData == null)
                {
                    return double.NaN;
                }

                return Jaw.ImplantPlanningData.PanoramaThickness * 0.5 * 0.99999;
            }
        }

        /// <summary>
        /// Write-only: places a horizontal line at height z = value across the cut texture, with a
        /// sphere at each end, in the panoramic secondary overlay. NaN removes the spheres. When
        /// any precondition fails the setter returns before storing the value, so the old position
        /// is kept.
        /// </summary>
        public double PanoramaCutIndicatorPosition
        {
            set
            {
                if(!IsPanoramic || DicomObject == null || SceneSecondaryCanvasOverlay == null 
                || SecondaryCenter.isNaN_Or_Infinity || Double.IsNaN(this.CutTextureWidth) || Double.IsNaN(this.PanoramaLength)) return;

                _panoramaCutIndicatorPosition = value;

                // Overlay items carrying tag 32 belong to this indicator; clearing them first
                // keeps at most one indicator line drawn.
                SceneSecondaryCanvasOverlay.ClearAllWithTag(32);

                // The line is drawn only within half the cut texture height of the secondary
                // center, e.g. center z 5 and height 20 accept positions from -5 to 15. A non-NaN
                // position outside that band clears the line but does not touch existing spheres.
                if(!double.IsNaN(_panoramaCutIndicatorPosition)
                   && Math.Abs(_panoramaCutIndicatorPosition - SecondaryCenter.z) <= CutTextureHeight * 0.5 )
                {
                    // Both ends are clamped to the panorama extent of plus or minus
                    // PanoramaLength/2. Example: center x 40, width 30, length 100 gives left 25
                    // and right 55, which is clamped to 50.
                    double xLeft = SecondaryCenter.x - CutTextureWidth * 0.5 < PanoramaLength * -0.5 ? PanoramaLength * -0.5 : SecondaryCenter.x - CutTextureWidth * 0.5;
                    double xRight = SecondaryCenter.x + CutTextureWidth * 0.5 > PanoramaLength * 0.5 ? PanoramaLength * 0.5 : SecondaryCenter.x + CutTextureWidth * 0.5;
                    
                    var leftPoint = new DentalBaseDotNet.Vec3(xLeft, 0, _panoramaCutIndicatorPosition);
                    var rightPoint = new DentalBaseDotNet.Vec3(xRight, 0, _panoramaCutIndicatorPosition);

                    // Tagging before AddLine marks the new line so the next ClearAllWithTag(32)
                    // call removes it.
                    SceneSecondaryCanvasOverlay.SetTag(32);
                    if(!leftPoint.isNaN_Or_Infinity && !rightPoint.isNaN_Or_Infinity)
                    {
                        SceneSecondaryCanvasOverlay.AddLine(leftPoint, rightPoint, DentalData.Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor"));
                    }

                    // The two spheres are created once and only moved afterwards. Index 0 is the
                    // left end and uses the "End" color, index 1 is the right end and uses the
                    // "Start" color.
                    if (_panoramaCutIndicatorSpheres == null)
                    {
                        _panoramaCutIndicatorSpheres = new SphereObject[2];

                        for (int i = 0; i < 2; i++)
                        {
                            _panoramaCutIndicatorSpheres[i] = new SphereObject(this.SceneSecondary, i == 0 ? leftPoint : rightPoint, 2, false);
                            _panoramaCutIndicatorSpheres[i].SetColorDiffuseAndSpecular(
                                DentalData.Config.ColorParams.GetColor(i == 0 ? "JawRidgeSideTextObjectEnd" : "JawRidgeSideTextObjectStart")
                            );
                            _panoramaCutIndicatorSpheres[i].IsAddedToViewer = true;
                            _panoramaCutIndicatorSpheres[i].Visible = true;
                            _panoramaCutIndicatorSpheres[i].IsMouseCollider = MouseColliderState.IntersectionTest;
                        }
                    }
                    else
                    {
                        _panoramaCutIndicatorSpheres[0].Location = leftPoint;
                        _panoramaCutIndicatorSpheres[1].Location = rightPoint;
                    }
                    
                }
                else if(_panoramaCutIndicatorSpheres != null && double.IsNaN(_panoramaCutIndicatorPosition))
                {
                    // Disposing and nulling the array makes the next valid position recreate both
                    // spheres from scratch.
                    for (int i = 0; i < 2; i++)
                    {
                        _panoramaCutIndicatorSpheres[i].Dispose();
                        _panoramaCutIndicatorSpheres[i] = null;
                    }
                    _panoramaCutIndicatorSpheres = null;
                }

                // Every open spline-dependent view with a secondary scene is redrawn immediately,
                // not only this view.
                foreach(var ipv in DentalHelperLib.ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if(ipv.IsSplineDependent && ipv.SceneSecondary != null)
                        ipv.SceneSecondary.EnforceDrawNow();
                }
            }
        }

        /// <summary>
        /// Returns AxisUp for a PlanningImplant or an AnchorPin. Unlike ImplantAxisMesial, it
        /// throws in all builds when the view is not implant dependent, has no part, or the part is
        /// some other type.
        /// </summary>
        protected Vec3 ImplantAxisOcclusal
        {
            get
            {
                if (IsImplantDependent && ImplantToothPart != null)
                {
                    if (ImplantToothPart is PlanningImplant)
                    {
                        return (ImplantToothPart as PlanningImplant).AxisUp;
                    }
                    else if (ImplantToothPart is AnchorPin)
                    {
                        return (ImplantToothPart as AnchorPin).AxisUp;
                    }
                    else
                    {
                        throw new Exception("Unknown ImplantToothPart type");
                    }
                }
                else
                {
                    throw new Exception("Tried to acquire ImplantAxis but no ImplantDependant or no ImplantToothPart defined.");
                }
            }
        }

        /// <summary>
        /// Turns the part's local mesial axis into world space with a direction-only transform, so
        /// translation is ignored, then normalizes it. Without a part, it throws under a debugger
        /// and otherwise returns a NaN vector that callers must check.
        /// </summary>
        private Vec3 ImplantAxisMesial
        {
            get
            {
                if (IsImplantDependent && ImplantToothPart != null)
                {
                    return (ImplantToothPart.MatrixToWorld.MultDirMatrix(ImplantToothPart.AxisMesial)).GetNormalized();
                }
                else
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("Tried to acquire ImplantAxis but no ImplantDependant or no ImplantToothPart defined.");
                    }
                    
                    return DentalBaseDotNet.Vec3.NaN;
                }
            }
        }

        /// <summary>
        /// Reads false and ignores writes while no secondary view control exists.
        /// </summary>
        public bool HideCutTextureIconInSecondaryViewControl
        {
            get
            {
                return _secondaryViewControl == null ? false : _secondaryViewControl.HideCutTextureIcon;
            }
            set
            {
                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.HideCutTextureIcon = value;
                }
            }
        }

        /// <summary>
        /// True only for implant-dependent views whose type is listed in
        /// ImplantAlignedImplantDependents.
        /// </summary>
        private bool AlignImplantDependentViewToImplant
        {
            get
            {
                return IsImplantDependent && ImplantPlanningViewTypeCollection.ImplantAlignedImplantDependents.Contains(ImplantPlanningViewType);
            }
        }

        /// <summary>
        /// Reads a single global flag, so the answer is the same for every view.
        /// </summary>
        public bool IsSettingFocusAllowed
        {
            get { return ImplantPlanningHelper.IsSettingFocusInSecondaryViewsAllowed; }
        }

        public ImplantPlanningViewFreeFormType ImplantPlanningViewFreeFormType
        {
            get => _implantPlanningViewFreeFormType; 
            set => _implantPlanningViewFreeFormType = value;
        }

        public bool DisableMouseWheelBrigthnessContrastModification
        {
            set => _disableMouseWheelBrigthnessContrastModification = value; 
            get => _disableMouseWheelBrigthnessContrastModification;
        }
        
        public Vec3 MiddleMouseDownPosition
        {
            set {_middleMouseDownPosition = value; }
            get { return _middleMouseDownPosition; }
        }

        /// <summary>
        /// The raw step is scaled by the move factor before being tested against the 0..1 cut
        /// texture position. Near an end it returns only the remaining distance, in unscaled units.
        /// Example: step 0.1, factor 0.5, position 0.98 with the left nerve active gives 0.98 +
        /// 0.05 &gt; 1, so it returns 0.02 / 0.5 = 0.04. The left nerve is checked first.
        /// </summary>
        public double SplineScrollStepDistance
        {
            get
            {
                double scrollStep = _splineScrollStepDistance * _splineAttachedCutRectangleMoveFactor;

                if (ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && CutTexturePosition + scrollStep > 1)
                {
                    return (1 - CutTexturePosition) / _splineAttachedCutRectangleMoveFactor;
                }

                // Mirror case toward 0: position 0.03 with the same step and factor gives 0.03 -
                // 0.05 < 0, so it returns 0.03 / 0.5 = 0.06.
                if (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && CutTexturePosition - scrollStep < 0)
                {
                    return CutTexturePosition / _splineAttachedCutRectangleMoveFactor;
                }

                return _splineScrollStepDistance;
            }
            set
            {
                _splineScrollStepDistance = value;
            }
        }

        public bool IsSplineScrollStepDistanceAuto { get; set;} = true;

        public event Action<double> OnScrollStepDoneEvent;
        /// <summary>
        /// Exposes the stack itself, so callers push and pop the shared history directly.
        /// </summary>
        public Stack<double> BackScrollSteps => _backScrollSteps;

        /// <summary>
        /// The position is rounded to two decimals, so 0.996 counts as 1 and blocks forward
        /// scrolling for the left nerve. The left nerve scrolls forward toward 1 and the right
        /// nerve toward 0.
        /// </summary>
        public bool CanScrollForward => (ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && Math.Round(CutTexturePosition, 2) < 1) 
                                        || (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && Math.Round(CutTexturePosition, 2) > 0);
        
        /// <summary>
        /// Backward scrolling is allowed only on the far side of the midpoint 0.5 relative to each
        /// nerve's forward direction.
        /// </summary>
        public bool CanScrollBackward => (ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && Math.Round(CutTexturePosition, 2) > 0.5) 
                                        || (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && Math.Round(CutTexturePosition, 2) < 0.5);

        /// <summary>
        /// Setting the flag only syncs the secondary control; this setter does not raise
        /// FlipToggled.
        /// </summary>
        public bool IsFlipped
        {
            get
            {
                return _isFlipped;
            }
            set 
            {
                _isFlipped = value;

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.Flip);
                }
            }
        }

        [field: NonSerialized]
        public event Action<bool> FlipToggled;

        public int AdditionalAllSidePadding { get; set;} = 0;

        /// <summary>
        /// Writing the ratio immediately recomputes the cut texture proportions through
        /// UpdateCutTextureWidthToHeightRatio.
        /// </summary>
        public double CustomCutTextureWidthToHeightRatio
        {
            get
            {
                return _customCutTextureWidthToHeightRatio;
            }
            set
            {
                _customCutTextureWidthToHeightRatio = value;
                UpdateCutTextureWidthToHeightRatio();
            }
        }

        [field: NonSerialized]
        public event OnSecondaryCenterMovedEventHandler OnCutRectangleOfAlignedViewMoved;

        [field: NonSerialized]
        public  event OnSideScrollingDoneEventHandler OnSideScrollingDone;

        public static float OutlineThickness
        {
            get
            {
                // Clip thickness to 1.0f - 5.0f
                return  ((float) DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.ImplantPlanningViewOutlineThickness).Clamp(MinOutlineThickness, MaxOutlineThickness);
            }
        }

        /// <summary>
        /// Doubles the already clamped thickness, so its range is twice the clamp range of
        /// OutlineThickness.
        /// </summary>
        public static double OutlineThicknessBigger
        {
            get { return OutlineThickness * 2; }
        }

        /// <summary>
        /// The getter combines the stored flag with readiness checks. Reading it back can therefore
        /// give false after setting true, when directions are undefined, the spline curve is
        /// missing for spline-dependent views, or no part is set for implant-dependent views.
        /// </summary>
        public bool ShowIndicatorFrame
        {
            get
            {
                return _showIndicatorFrame 
                && SecondaryDirectionsDefined 
                && (!IsSplineDependent || Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                && (!IsImplantDependent || ImplantToothPart != null);
            }
            // Order: panorama indicator (panoramic views only), primary frame, intersection
            // markers, a scheduled redraw, control sync, and finally the global hide-all state.
            set
            {
                _showIndicatorFrame = value;

                if(IsPanoramic)
                    UpdatePanoramaCutIndicator();
                
                UpdateFrameInPrimaryScene();

                ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);

                ScenePrimary.EnforceDrawSoon();

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowIndicatorFrame);
                }

                SyncAllHideAllIndicatorFrame();
            }
        }

        /// <summary>
        /// True only when at least one view is open and none of them shows its frame; with no open
        /// views it returns false. The getter may also call SyncAllHideAllIndicatorFrame as a side
        /// effect when _syncHideAllIndicatorFrames is false.
        /// </summary>
        public bool HideAllIndicatorFrames
        {
            get 
            {
                if (ImplantPlanningHelper.OpenedImplantPlanningViews.Count > 0)
                {
                    bool anyFrameShown = false;

                    foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        anyFrameShown |= ipv.ShowIndicatorFrame;
                    }

                    if (!_syncHideAllIndicatorFrames)
                    {
                        SyncAllHideAllIndicatorFrame();
                    }
                    
                    return !anyFrameShown;
                }

                return false;
            }
            // Each view's ShowIndicatorFrame setter already syncs the hide-all state; the final
            // call runs once more after all views have changed.
            set
            {
                foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ipv.ShowIndicatorFrame = !value;
                }
                
                SyncAllHideAllIndicatorFrame();
            }
        }

        public bool ShowCutTexture
        {
            get { return _showCutTexture; }
            // A full view update is forced so the cut texture appears or disappears at once.
            set
            {
                _showCutTexture = value;
                UpdateView(true);

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowCutTexture);
                }
            }
        }

        public bool ApplyCutPlane 
        {
            get { return _applyCutPlane; }
            set
            {
                _applyCutPlane = value;
                UpdateCutplaneInScenePrimary();

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ApplyCutPlane);
                }
            }
        }

        public bool ShowGrid
        {
            get { return _showGrid; }
            set
            {
                _showGrid = value;
                UpdateScale();

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowGrid);
                }
            }
        }

        /// <summary>
        /// Stored as a sign, -1 or +1, that the cut plane math uses; the getter reports true for
        /// the negative sign.
        /// </summary>
        public bool InvertCutPlane
        {
            get 
            {
                return _invertCutplaneParameter < 0;
            }
            set
            {
                // Panoramic views ignore the request, so their sign never changes through this
                // setter.
                if(IsPanoramic)
                    return;

                _invertCutplaneParameter = value ? -1 : +1;
                UpdateView(true);

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.InvertCutPlane);
                }

                UpdateCustomViewMarkers();
            }
        }

        /// <summary>
        /// Toggles every intersection marker that has an intersected view, for all view types
        /// except MainViewer. ViewIntersectionMarkers is indexed by the enum value cast to int.
        /// </summary>
        public bool ShowViewIntersectionMarkerSecondary
        {
            get { return _showViewIntersectionMarkersInSceneSecondary; }
            set
            {
                _showViewIntersectionMarkersInSceneSecondary = value;

                foreach (ImplantPlanningViewType type in ListUtils.GetEnumValues<ImplantPlanningViewType>())
                {
                    if (type == ImplantPlanningViewType.MainViewer)
                    {
                        continue;
                    }

                    if (ViewIntersectionMarkers[(int)type] != null && ViewIntersectionMarkers[(int)type].IntersectedIPV != null)
                    {
                        ViewIntersectionMarkers[(int)type].Visible = _showViewIntersectionMarkersInSceneSecondary;
                    }
                }

                ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);

                // Reading ViewIntersectionMarkerPanorama_Secondary may build the marker lazily.
                // Its visibility then needs both the new value and the view type being listed in
                // ShowPanoramaViewIntersection.
                if(!IsPanoramic && ViewIntersectionMarkerPanorama_Secondary != null)
                    _viewIntersectionMarkerPanorama_Secondary.Visible = value && ImplantPlanningViewTypeCollection.ShowPanoramaViewIntersection.Contains(this.ImplantPlanningViewType);

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ShowViewIntersectionMarkersSecondary);
                }
            }
        }

        public bool DisableContextMenuInSecondaryView
        {
            get
            {
                return _disableContextMenuInSecondaryView;
            }
            // The context menu manager is added or removed only when the main window implements
            // IDentalCADWindow. The flag and the control sync happen either way.
            set
            {
                if (Application.Current.MainWindow != null && Application.Current.MainWindow is IDentalCADWindow)
                {
                    if (value)
                    {
                        (Application.Current.MainWindow as IDentalCADWindow).RemoveProcessorContextMenuManagerForSecondaryScene(this.SceneSecondary);
                    }
                    else
                    {
                        (Application.Current.MainWindow as IDentalCADWindow).CreateProcessorContextMenuManagerForSecondaryScene(this.SceneSecondary);
                    }
                }
                _disableContextMenuInSecondaryView = value;

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.DisableContextMenu);
                }
            }
        }

        public bool ActivateOrientationPreview
        {
            // Panoramic views always report false, whatever was stored.
            get
            {
                return _activateOrientationPreview && !IsPanoramic;
            }
            set
            {
                _activateOrientationPreview = value;

                UpdateSecondaryViewOrientationPreview();
                UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);

                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.ActivateOrientationPreview);
                }
            }
        }

        public bool OpenSpaceRuler
        {
            get 
            {
                return _openSpaceRuler;
            }
            set 
            {
                // Ignored for the main viewer, for unchanged values, and when no secondary control
                // exists, so the click icon never gets out of step.
                if(ImplantPlanningViewType == ImplantPlanningViewType.MainViewer 
                    || value == _openSpaceRuler 
                    || _secondaryViewControl == null)
                {
                    return;
                }

                _openSpaceRuler = value;

                _secondaryViewControl.SetClickIconActive("SpaceRuler", value);
            }
        }

        /// <summary>
        /// Shared by all views: assigning a window marks the ruler as open in every open view, and
        /// null marks it closed. Each non-null assignment subscribes SpaceRuler_Closed to the
        /// window's Closed event.
        /// </summary>
        public static DentalToolWindow SpaceRuler
        {
            get
            {
                return _spaceRuler;
            }
            set
            {
                _spaceRuler = value;

                foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ipv.OpenSpaceRuler = _spaceRuler != null;
                }

                if(_spaceRuler != null)
                {
                    _spaceRuler.Closed += SpaceRuler_Closed;
                }
            }
        }

        /// <summary>
        /// Builds a rotation whose columns are right, up and normal. Right is normal × up,
        /// normalized; up and normal are used exactly as given.
        /// </summary>
        private DentalBaseDotNet.Matrix4 TransformMatrix
        {
            get
            {
                DentalBaseDotNet.Matrix4 transform = DentalBaseDotNet.Matrix4.Identity;
                Vec3 directionRight = SecondaryNormal;
                directionRight = directionRight.Cross(SecondaryDirectionUp);

                transform.SetColumn(0, directionRight.GetNormalized());
                transform.SetColumn(1, SecondaryDirectionUp);
                transform.SetColumn(2, SecondaryNormal);

                return transform;
            }
        }

        public bool ShowInvasivePartAs3DSurface
        {
            get
            {
                return _drawImplantInImplantCrossSectionViewIn3DMode;
            }
            // Refreshes the render effect of every invasive planning part in the secondary scene.
            // When 3D mode is switched off, the outlining effect is reapplied after each such
            // part.
            set
            {
                _drawImplantInImplantCrossSectionViewIn3DMode = value;

                foreach (ViewerObject viewerObject in SceneSecondary.ViewerObjects)
                {
                    var toothPart = viewerObject as ImplantPlanningToothPart;

                    if (toothPart != null && ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(toothPart.PartType))
                    {
                        ImplantPlanningToothPartVisualizationUpdater.UpdateRenderEffect(toothPart);

                        if (!value)
                        {
                            UpdateOutliningRenderEffect();
                        }
                    }
                }

                _secondaryViewControl?.SyncControlState(ImplantPlanningViewSettingType.ShowInvasivePartAs3DSurface);
            }
        }

        // automatic panoramic curve detection
        
        public bool AutomaticPanoramicCurveDetection
        {
            get
            {
                return _automaticPanoramicCurveDetection;
            }
            // Writes both the view field and the jaw's planning data, so Jaw and its
            // ImplantPlanningData must be non-null here.
            set
            {
                _automaticPanoramicCurveDetection = value; 
                Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection = value;
                
                if (_secondaryViewControl != null)
                {
                    _secondaryViewControl.SyncControlState(ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
                }
            }
        }

        /// <summary>
        /// Built once in InitializeRectanglePatchForPanoramaIntersection and read-only from
        /// outside.
        /// </summary>
        public DentalBaseDotNet.ViewerObject ViewIntersectionMarkerPanorama_Panorama => _viewIntersectionMarkerPanorama_Panorama;

        /// <summary>
        /// Null for panoramic views. Otherwise a mesh sharing a panoramic view's primary cut
        /// texture is created on demand and added to the primary scene, hidden, with the primary
        /// marker color. It is rebuilt whenever it is missing or has no vertices.
        /// </summary>
        public DentalBaseDotNet.ViewerObject ViewIntersectionMarkerPanorama_Primary
        {
            get
            {
                if(IsPanoramic)
                    return null;
                
                if(_viewIntersectionMarkerPanorama_Primary == null || _viewIntersectionMarkerPanorama_Primary.VertexCount == 0)
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if(ipv.IsPanoramic && ipv.CutTextureObjectPrimary != null)
                        {
                            _viewIntersectionMarkerPanorama_Primary = MeshFactoryDotNet.CreateSharedMesh(ipv.CutTextureObjectPrimary);

                            if (_viewIntersectionMarkerPanorama_Primary != null)
                            {
                                this.ScenePrimary.AddObject(_viewIntersectionMarkerPanorama_Primary);

                                _viewIntersectionMarkerPanorama_Primary.ColorAmbient = Config.ColorParams.GetColor("ViewIntersectionMarkerPrimary");
                                _viewIntersectionMarkerPanorama_Primary.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ViewIntersectionMarkerPrimary"));

                                _viewIntersectionMarkerPanorama_Primary.IsMouseCollider = MouseColliderState.NoIntersection;
                                _viewIntersectionMarkerPanorama_Primary.Visible = false;
                                _viewIntersectionMarkerPanorama_Primary.LineThickness = IntersectionMarkerThicknessPrimary;
                                _viewIntersectionMarkerPanorama_Primary.NameShort = "ViewIntersectionMarkerPanoramaPrimary_ImplantPlanningView_" + ImplantPlanningViewType.ToString();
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
        /// Null for panoramic views or without a secondary scene. A fresh viewer object is passed
        /// into CreateSharedMesh as its target. It is rebuilt only when the field is null, not when
        /// the mesh is empty. Its color comes from the panoramic view's AssignedColor.
        /// </summary>
        public DentalBaseDotNet.ViewerObject ViewIntersectionMarkerPanorama_Secondary
        {
            get
            {
                if(IsPanoramic || SceneSecondary == null)
                    return null;

                if(_viewIntersectionMarkerPanorama_Secondary == null)
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if(ipv.IsPanoramic && ipv.CutTextureObjectPrimary != null)
                        {
                            _viewIntersectionMarkerPanorama_Secondary =  new ViewerObject(SceneSecondary);

                            _viewIntersectionMarkerPanorama_Secondary = MeshFactoryDotNet.CreateSharedMesh(ipv.CutTextureObjectPrimary, _viewIntersectionMarkerPanorama_Secondary);

                            if (_viewIntersectionMarkerPanorama_Secondary != null)
                            {
                                this.SceneSecondary.AddObject(_viewIntersectionMarkerPanorama_Secondary);

                                _viewIntersectionMarkerPanorama_Secondary.ColorAmbient = ipv.AssignedColor;
                                _viewIntersectionMarkerPanorama_Secondary.SetColorDiffuseAndSpecular(ipv.AssignedColor);

                                _viewIntersectionMarkerPanorama_Secondary.LineThickness = IntersectionMarkerThickness;

                                _viewIntersectionMarkerPanorama_Secondary.IsMouseCollider = MouseColliderState.NoIntersection;
                                _viewIntersectionMarkerPanorama_Secondary.NameShort = "ViewIntersectionMarkerPanoramaSecondary_ImplantPlanningView_" + ImplantPlanningViewType.ToString();

                                _viewIntersectionMarkerPanorama_Secondary.SetRenderEffect("IntersectionLine");

                                _viewIntersectionMarkerPanorama_Secondary.SerializationDisabled = true;
                                _viewIntersectionMarkerPanorama_Secondary.Visible = ShowViewIntersectionMarkerPanoramaSecondary;
                            }
                        }
                    }
                }

                return _viewIntersectionMarkerPanorama_Secondary;
            }
            // Setting null forces the getter to rebuild the marker on its next read.
            set
            {
                this._viewIntersectionMarkerPanorama_Secondary = value;
            }
        }

        public bool ShowViewIntersectionMarkerPanoramaSecondary 
        { 
            get
            {
                return _showViewIntersectionMarkerPanoramaSecondary;
            }
            // The getter may build the marker; the setter does nothing when none can be obtained.
            // The stored value is ShowViewIntersectionMarkerSecondary AND (value OR view type
            // listed). For example, a listed type stays visible even when false is passed, as long
            // as secondary markers are shown.
            set
            {
                if(ViewIntersectionMarkerPanorama_Secondary == null)
                    return;

                _showViewIntersectionMarkerPanoramaSecondary = ShowViewIntersectionMarkerSecondary 
                                                                && (value || ImplantPlanningViewTypeCollection.ShowPanoramaViewIntersection.Contains(this.ImplantPlanningViewType));

                ViewIntersectionMarkerPanorama_Secondary.Visible = _showViewIntersectionMarkerPanoramaSecondary;

                SceneSecondary.EnforceDrawSoon();
            }
        }
        
        /// <summary>
        /// True whenever the frame or the cut texture is shown in the primary scene.
        /// </summary>
        public bool ShowViewIntersectionMarkerPrimary
        {
            get
            {
                return this.ShowIndicatorFrame || this.ShowCutTexture;
            }
        }

        /// <summary>
        /// Creates the panorama rectangle patch only once, on a grid of _rectangleSteps by
        /// _rectangleSteps samples.
        /// </summary>
        private void InitializeRectanglePatchForPanoramaIntersection()
        {
            if(_viewIntersectionMarkerPanorama_Panorama != null)
                return;

            _viewIntersectionMarkerPanorama_Panorama = MeshFactoryDotNet.CreateParametricPatch(SceneSecondary, (int)_rectangleSteps, (int)_rectangleSteps, ComputePointOnRectangle);
            
            _viewIntersectionMarkerPanorama_Panorama.IsMouseCollider = MouseColliderState.NoIntersection;

            _viewIntersectionMarkerPanorama_Panorama.NameShort = "ViewIntersectionMarkerPanoramaPanorama_ImplantPlanningView_" + ImplantPlanningViewType.ToString();

            _viewIntersectionMarkerPanorama_Panorama.SerializationDisabled = true;
        }

        /// <summary>
        /// Maps grid indices onto a unit square centered at the origin in the z = 0 plane. With
        /// _rectangleSteps = 4, index 0 gives -0.5, index 2 gives 0, and index 4 gives 0.5.
        /// </summary>
        private Vec3 ComputePointOnRectangle(int a, int b)
        {
            return new Vec3(-0.5 + (a / _rectangleSteps), -0.5 + (b / _rectangleSteps), 0);
        }

        /// <summary>
        /// Of the listed view types, only ImplantAxial shows its intersection marker by default.
        /// Unknown types throw under a debugger and otherwise return false.
        /// </summary>
        private bool ViewIntersectionMarkerVisibleByDefault
        {
            get
            {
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
                        {
                            throw new Exception("Default visibility of view intersection marker could not be determined for this ImplantPlanningViewType.");
                        }
                        return false;
                }
            }
        }

        public ImplantPlanningViewControl SecondaryView => secondaryView;
    }
}
