/*
 * Partial code-behind for a WPF implant planning view that holds the state of one secondary cut
 * plane: a center, a normal, an up direction, a cut texture size and rotation, and the
 * visualization mode of the DICOM scan shown in it. Most geometry setters reject NaN input, clamp
 * or normalize the value, and clear the cached primary frame corners, so PrimaryFrameCorners
 * rebuilds them on the next read. Several setters go on to call InitializeSecondaryView,
 * UpdateImplantFocus or redraw requests, so assigning a property can rebuild the view. Behaviour
 * differs by view type, which is looked up in ImplantPlanningViewTypeCollection sets. Panoramic
 * views take their size limits from the extents of the scan's bounding box.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalGUIHelper;
using DentalProcessors.Filter;
using DentalProcessors.ImplantPlanning;
using DentalProcessors.Segmentation;
using DentalServices.Utils;
using ExoNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using Key = ExoNet.VirtualKeys;
using Vec3 = DentalBaseDotNet.Vec3;


namespace DentalHelperLib
{
    public partial class ImplantPlanningView : System.Windows.Controls.UserControl
    {
        private const bool _drawInnerLinesOnPanoramaIndicator = true;
        private const double _epsilon = 1e-5;
        private const float _intersectionMarkerThickness = 1.0f;
        private const float _intersectionMarkerThicknessPrimary = 2.0f;
        private const float _primaryFrameLineThickness = 3.0f;
        private const double _initialCutTextureOpacitySecondary = 0.6;
        private const double _initialCutTextureOpacityPrimary = 0.8;
        private const double _rectangleSteps = 15.0;
        private const bool _enableBorderCutplanes = false;
        private const bool _enableSliceCutplanes = true;
        private const double _initialCutTextureHeight = 50.0;
        private const double _ImplantAxialCutPlaneDistanceTolerance = 25.0;
        private const double _minimumCutTextureHeight = 4.0;
        private const double _maximumCutTextureHeight = 200.0;
        private const double _scrollStepIncrease = 0.2;
        private const int _cursorJumpBackThreshold = 20;
        private const double _movementToleranceForAlignedView = 0.4;



        /// <summary>
        /// Used by the ImplantToothPart and DicomVisualizationMode setters; the view is only
        /// reinitialized and retitled from the tooth part setter when this is non-null.
        /// </summary>
        private SecondaryViewControl _secondaryViewControl;
        private bool _switchedPanoramaMode = false;
        private bool _savedPanoramaCutTextureVisibility;
        public ViewIntesectionMarker[] ViewIntersectionMarkers;
        private bool _currentlyInTemporaryPanorama = false;
        private bool _renderedImplantPlanningView = false;
        private Viewer.SuppressDrawLock m_SuppressDrawLockDuringInitialization;
        private MouseCursorHideLock _MouseCursorHideLock;
        /// <summary>
        /// Source of SceneSecondary, ScenePrimary and Jaw below; while it is null, all three return
        /// null.
        /// </summary>
        private ImplantPlanningViewControl secondaryView;
        public ArrowObject boneLevelIndicator;
        private SphereObject[] _panoramaCutIndicatorSpheres;
        private double _secondaryCenterDistanceToJawRidge;
        private double _secondaryCenterHeightDistance;
        private CanvasObject _sceneSecondaryCanvas;
        private CanvasObject _sceneSecondaryCanvasOverlay;
        private ImplantPlanningToothPart _implantToothPart;
        private ViewerObject _cutTextureObject;
        private ViewerObject _cutTextureObjectPrimary;
        /// <summary>
        /// Set in the SecondaryCenter setter as the secondary center's offset along
        /// ImplantAxisOcclusal from the tooth part's center, e.g. projections of 12 and 10 give 2.
        /// </summary>
        private double _ImplantAxialSignedDistanceOfSecondaryCenter;
        /// <summary>
        /// When positive, the CutTextureWidthToHeightRatio getter returns this value and ignores
        /// the value stored by that property's setter.
        /// </summary>
        private double _customCutTextureWidthToHeightRatio;

        internal System.Windows.Controls.Border SecondaryViewerBorder;
        internal System.Windows.Controls.Grid wpfGrid;

        /// <summary>
        /// Builds the visual tree by hand: a Border that holds a Grid becomes the control's
        /// content, and ImplantPlanningViewBorder exposes that Border.
        /// </summary>
        private void InitializeComponent()
        {
            SecondaryViewerBorder = new System.Windows.Controls.Border();
            wpfGrid = new System.Windows.Controls.Grid();
            SecondaryViewerBorder.Child = wpfGrid;
            this.Content = SecondaryViewerBorder;
        }

        /// <summary>
        /// The attribute targets the event's backing field, so the subscriber list is left out of
        /// binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event OnDicomVisualizationModeChangeEventHandler DicomVisualizationModeChangeEvent;

        /// <summary>
        /// Subscribers are notified only when at least one is attached; with none, raising does
        /// nothing instead of throwing.
        /// </summary>
        private void OnDicomVisualizationModeChange(ImplantPlanningView ipv, VoxelationObject.VisualizationMode mode)
        {
            if (DicomVisualizationModeChangeEvent != null)
            {
                DicomVisualizationModeChangeEvent(ipv, mode);
            }
        }

        /// <summary>
        /// NaN assignments are dropped and the previous distance is kept; infinities are still
        /// accepted.
        /// </summary>
        private double SecondaryCenterDistanceToJawRidge
        {
            get { return _secondaryCenterDistanceToJawRidge; }
            set
            {
                if (double.IsNaN(value)) return;
                _secondaryCenterDistanceToJawRidge = value;
            }
        }

        /// <summary>
        /// Same rule as SecondaryCenterDistanceToJawRidge: a NaN assignment leaves the stored value
        /// unchanged.
        /// </summary>
        private double SecondaryCenterHeightDistance
        {
            get { return _secondaryCenterHeightDistance; }
            set
            {
                if (double.IsNaN(value)) return;
                _secondaryCenterHeightDistance = value;
            }
        }

        /// <summary>
        /// Oriented box over the scan's corners, aligned with the secondary up and right
        /// directions; the SecondaryCenter setter uses it to snap out-of-range centers back onto
        /// the scan.
        /// </summary>
        private OBox3 SecondaryBoundingBox
        {
            get
            {
                // Any missing, disposed or empty scan, or undefined secondary directions, yields
                // an empty box, and callers then skip clamping.
                if (this.DicomObject == null || this.DicomObject.IsDisposedViewerObject || this.DicomObject.BoundingBoxO.IsEmpty || !SecondaryDirectionsDefined)
                {
                    return OBox3.EmptyBox;
                }
                return new OBox3(this.DicomObject.BoundingBoxO.Corners, SecondaryDirectionUp, SecondaryDirectionRight);
            }
        }

        /// <summary>
        /// Equals 3% of the cut texture width (half width times 0.06); a width of 100 gives 3.
        /// </summary>
        private double BorderCutPlaneDistanceToCutTexture
        {
            get { return CutTextureWidth * 0.5 * 0.06; }
        }

        /// <summary>
        /// Box of the cut texture object expressed in the plane spanned by the secondary normal and
        /// normal × up; empty while directions are undefined.
        /// </summary>
        private OBox3 CutTextureBoundingBox
        {
            get
            {
                if (!SecondaryDirectionsDefined) return OBox3.EmptyBox;
                return CutTextureObject.GetBoundingBoxO_XY(SecondaryNormal, SecondaryNormal.Cross(SecondaryDirectionUp));
            }
        }

        private double MinimumCutTextureHeight
        {
            get { return _minimumCutTextureHeight; }
        }

        /// <summary>
        /// Upper limit used when clamping CutTextureHeight.
        /// </summary>
        private double MaximumCutTextureHeight
        {
            get
            {
                if (IsPanoramic)
                {
                    // NaN signals that a panoramic view lacks data; the CutTextureHeight setter
                    // then drops the new height if clamping yields NaN.
                    if (this.DicomObject == null || this.Jaw == null || this.Jaw.ImplantPlanningData == null || this.Jaw.ImplantPlanningData.JawAxisTop.isNaN_Or_Infinity)
                    {
                        return double.NaN;
                    }
                    // Twice the larger of the panorama height and the height the panorama length
                    // needs at the current ratio, e.g. height 40, length 120, ratio 2 gives 2 ×
                    // max(40, 60) = 120.
                    return 2.0 * Math.Max(PanoramaHeight, PanoramaLength / CutTextureWidthToHeightRatio);
                }
                return _maximumCutTextureHeight;
            }
        }

        /// <summary>
        /// Created lazily on first read and added to the secondary scene once; returns null until a
        /// secondary scene exists.
        /// </summary>
        public CanvasObject SceneSecondaryCanvas
        {
            get
            {
                if (_sceneSecondaryCanvas == null && this.SceneSecondary != null)
                {
                    _sceneSecondaryCanvas = new CanvasObject(this.SceneSecondary);
                    // Not a mouse collider, not serialized and with fixed opacity, so the canvas
                    // does not take input, is not saved, and users cannot change its opacity.
                    _sceneSecondaryCanvas.IsMouseCollider = MouseColliderState.Disabled;
                    _sceneSecondaryCanvas.NameShort = "SceneSecondaryCanvas_ImplantPlanningView_" + this.ImplantPlanningViewType.ToString();
                    _sceneSecondaryCanvas.SerializationDisabled = true;
                    _sceneSecondaryCanvas.OpacityIsFixedForUsers = true;
                    this.SceneSecondary.AddObject(_sceneSecondaryCanvas);
                }
                return _sceneSecondaryCanvas;
            }
        }

        /// <summary>
        /// Same lazy creation as SceneSecondaryCanvas, but drawn above other objects via
        /// SetDrawZTop and without fixed opacity.
        /// </summary>
        public CanvasObject SceneSecondaryCanvasOverlay
        {
            get
            {
                if (_sceneSecondaryCanvasOverlay == null && this.SceneSecondary != null)
                {
                    _sceneSecondaryCanvasOverlay = new CanvasObject(this.SceneSecondary);
                    _sceneSecondaryCanvasOverlay.IsMouseCollider = MouseColliderState.Disabled;
                    _sceneSecondaryCanvasOverlay.SetDrawZTop(true);
                    _sceneSecondaryCanvasOverlay.NameShort = "SceneSecondaryCanvasOverlay_ImplantPlanningView_" + this.ImplantPlanningViewType.ToString();
                    _sceneSecondaryCanvasOverlay.SerializationDisabled = true;
                    this.SceneSecondary.AddObject(_sceneSecondaryCanvasOverlay);
                }
                return _sceneSecondaryCanvasOverlay;
            }
        }

        public float IntersectionMarkerThickness { get { return _intersectionMarkerThickness; } }
        public float IntersectionMarkerThicknessPrimary { get { return _intersectionMarkerThicknessPrimary; } }

        /// <summary>
        /// Inner lines are wanted only while the cut texture is hidden.
        /// </summary>
        private bool DrawInnerLinesOnPanoramaIndicator
        {
            get { return !ShowCutTexture; }
        }

        public ImplantPlanningToothPart ImplantToothPart
        {
            get { return _implantToothPart; }
            // Ignored for view types outside the implant-dependent set or while either scene is
            // missing; a null value falls back to an arbitrary part chosen by the helper.
            set
            {
                if (!IsImplantDependent || this.ScenePrimary == null || this.SceneSecondary == null) return;
                _implantToothPart = value;
                if (_implantToothPart == null && this.SceneSecondary != null)
                {
                    _implantToothPart = ImplantPlanningHelper.GetArbitraryImplantPlanningPartToFocus();
                }
                // With a control present, the view is rebuilt and refocused first, so the title
                // and rotation below refer to the new part.
                if (_secondaryViewControl != null)
                {
                    this.InitializeSecondaryView();
                    this.UpdateImplantFocus(true, true);
                    if (_implantToothPart == null)
                    {
                        secondaryView.SetDisplayTitle(null, secondaryView.DisplayTitleLeft);
                    }
                    else
                    {
                        // An anchor pin gets a pin label only if it belongs to a jaw and appears
                        // in the helper's pin list; any other part is titled by its tooth number.
                        if (_implantToothPart is AnchorPin && _implantToothPart.Jaw != null && ImplantPlanningHelper.AnchorPins != null && ImplantPlanningHelper.AnchorPins.Contains(_implantToothPart as AnchorPin))
                        {
                            secondaryView.SetDisplayTitle(ConfigBase.Translation["AnchorPin"] + " " + (_implantToothPart as AnchorPin).PinIndexWithArrow, secondaryView.DisplayTitleLeft);
                        }
                        else
                        {
                            secondaryView.SetDisplayTitle(ConfigBase.Translation["Tooth"] + " " + _implantToothPart.ToothNumberStringForDisplay, secondaryView.DisplayTitleLeft);
                        }
                        if (_titleMenuItem != null)
                        {
                            _titleMenuItem.Text = ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(this.ImplantPlanningViewType) + " (" + this.ImplantToothPart.ToothNumberStringForDisplay + ")";
                        }
                        // For cross-section views, the cut is turned toward the point of the jaw
                        // ridge spline nearest the part's center; anchor pins keep their current
                        // angle.
                        if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                        {
                            if (this.Jaw != null && this.Jaw.ImplantPlanningData != null && this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null)
                            {
                                // Both indices start at -1 and are filled by GetNearestRenderPoint
                                // through ref.
                                int segmentIndex = -1;
                                int renderPointIndex = -1;
                                Vec3 nearestPoint = this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(_implantToothPart.GetCenter(), ref segmentIndex, ref renderPointIndex);
                                if (!(this.ImplantToothPart is AnchorPin))
                                {
                                    // Assigning through the property normalizes the angle into
                                    // 0..2π and refocuses the implant.
                                    this.CutTextureRotationAngle = this.GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(nearestPoint, true);
                                }
                            }
                        }
                    }
                }
                this.UpdateOutliningRenderEffect();
                _secondaryViewControl.UpdateDisplayTitleWidth();
            }
        }

        public double CutTextureWidthToHeightRatio
        {
            get
            {
                if (_customCutTextureWidthToHeightRatio > 0)
                {
                    return _customCutTextureWidthToHeightRatio;
                }
                else
                {
                    return _cutTextureWidthToHeightRatio;
                }

            }
            // Writes the default ratio; the getter still returns the custom ratio while that is
            // positive.
            set { _cutTextureWidthToHeightRatio = value; }
        }

        public double CutTextureHeight
        {
            get { return _cutTextureHeight; }
            // Clamped to between MinimumCutTextureHeight and MaximumCutTextureHeight before being
            // stored.
            set
            {
                double newValue = ImplantPlanningHelper.ClampValue(value, MinimumCutTextureHeight, MaximumCutTextureHeight);
                // A NaN clamp result, as with missing panoramic data, leaves the height unchanged.
                if (double.IsNaN(newValue)) return;
                // Compares the requested value, not the clamped one, so asking for 2 while 4 is
                // stored clamps to 4 and still clears the corners and reinitializes.
                if (_cutTextureHeight == value) return;
                _primaryFrameCorners.Clear();
                _cutTextureHeight = newValue;
                this.InitializeSecondaryView();
            }
        }

        public double CutTextureWidth
        {
            get
            {
                // Panoramic widths are capped at 1.4 × PanoramaLength, e.g. height 100, ratio 2,
                // length 120 gives 200 > 168, so 168; a NaN length never triggers the cap.
                if (IsPanoramic)
                {
                    if (CutTextureHeight * CutTextureWidthToHeightRatio > PanoramaLength * 1.4)
                    {
                        return PanoramaLength * 1.4;
                    }
                }

                return CutTextureHeight * CutTextureWidthToHeightRatio;
            }
        }
        public ViewerObject CutTextureObject { get { return _cutTextureObject; } }
        public ViewerObject CutTextureObjectPrimary { get { return _cutTextureObjectPrimary; } }

        public double CutTextureRotationAngle
        {
            get { return _cutTextureRotationAngle; }
            set
            {
                // NaN is ignored, and only Custom and the two implant cross-section types accept a
                // rotation.
                if (double.IsNaN(value)) return;
                if (this.ImplantPlanningViewType != ImplantPlanningViewType.Custom && ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection && ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection2) return;
                _cutTextureRotationAngle = value;
                // Wraps the angle into 0..2π one turn at a time: -π/2 becomes 3π/2 and 7 becomes
                // about 0.717; exactly 2π is kept.
                while (_cutTextureRotationAngle > Math.PI * 2 || _cutTextureRotationAngle < 0)
                {
                    _cutTextureRotationAngle += (_cutTextureRotationAngle < 0 ? 1 : -1) * 2 * Math.PI;
                }
                _primaryFrameCorners.Clear();
                // The new angle takes effect through UpdateImplantFocus, after the stale corners
                // are discarded.
                this.UpdateImplantFocus(true, false);
            }
        }
        private double _cutTextureRotationAngle;

        public Vec3 SecondaryCenter
        {
            get { return _secondaryCenter; }
            set
            {
                // Non-finite centers are dropped and the previous center is kept.
                if (value.isNaN_Or_Infinity)
                {
                    return;
                }

                // Outside Custom views, a center outside a non-empty scan box is replaced by the
                // nearest point on that box, keeping the cut within the scan.
                if (this.ImplantPlanningViewType != ImplantPlanningViewType.Custom &&
                    this.SecondaryBoundingBox.IsEmpty == false &&
                    this.SecondaryBoundingBox.Contains(value) == false)
                {
                    _secondaryCenter = this.SecondaryBoundingBox.GetNearestPoint(value, false);
                }
                else
                {
                    _secondaryCenter = value;
                }
                _primaryFrameCorners.Clear();
                // The axial offset is refreshed only while a tooth part is set; otherwise it keeps
                // its previous value.
                if (this.ImplantToothPart != null)
                {
                    _ImplantAxialSignedDistanceOfSecondaryCenter = _secondaryCenter.Dot(this.ImplantAxisOcclusal) - ImplantToothPart.GetCenter().Dot(this.ImplantAxisOcclusal);
                }
            }
        }

        public Vec3 SecondaryNormal
        {
            // Multiplies the stored normal by _invertCutplaneParameter, so every reader, including
            // SecondaryDirectionRight, sees the adjusted normal.
            get { return _secondaryNormal * _invertCutplaneParameter; }
            set
            {
                _secondaryNormal = value;
                // Non-unit vectors are normalized; NaN or infinite input is stored as is, and
                // SecondaryDirectionsDefined then reports false.
                if (!SecondaryNormal.isNaN_Or_Infinity && _secondaryNormal.SquareLength != 1)
                {
                    _secondaryNormal.Normalize();
                }
                _primaryFrameCorners.Clear();
            }
        }

        public Vec3 SecondaryDirectionUp
        {
            get { return _secondaryDirectionUp; }
            set
            {
                // Normalized like the normal, and clears the frame corners because they are built
                // from this direction.
                _secondaryDirectionUp = value;
                if (!_secondaryDirectionUp.isNaN_Or_Infinity && _secondaryDirectionUp.SquareLength != 1)
                {
                    _secondaryDirectionUp.Normalize();
                }
                _primaryFrameCorners.Clear();
            }
        }

        public Vec3 SecondaryDirectionRight
        {
            get
            {
                // Derived as normal × up, normalized; NaN if either input is undefined.
                if (SecondaryDirectionUp.isNaN_Or_Infinity || SecondaryNormal.isNaN_Or_Infinity) return Vec3.NaN;
                return SecondaryNormal.Cross(SecondaryDirectionUp).GetNormalized();
            }
        }

        public bool SecondaryDirectionsDefined
        {
            // Requires all three of up, normal and center to be finite; the bounding boxes and
            // frame corners use this as their guard.
            get { return !this.SecondaryDirectionUp.isNaN_Or_Infinity && !this.SecondaryNormal.isNaN_Or_Infinity && !this.SecondaryCenter.isNaN_Or_Infinity; }
        }

        public ImplantPlanningViewType ImplantPlanningViewType { get { return _implantPlanningViewType; } }

        public Color AssignedColor
        {
            get { return _assignedColor; }
            // Requests a redraw of the primary scene so frames drawn in this color update.
            set { _assignedColor = value; this.ScenePrimary.EnforceDrawSoon(); }
        }

        private Color ManipulationOrScrollingArrowAndStopSingColor
        {
            get { return Config.ColorParams.GetColor("ManipulationScrollingArrowStopSignColor"); }
        }
        private float ManipulationOrScrollingArrowAndStopSignLineThickness
        {
            get
            {
                float width;
                // Sized from the scene width for left/right manipulation and from the height
                // otherwise.
                if (this.ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight ||
                    this.ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft)
                {
                    width = this.secondaryView.SceneSecondary.Width;
                }
                else
                {
                    width = this.secondaryView.SceneSecondary.Height;
                }
                // 0.5% of that size, capped at 2 and defaulting to 1.5 on NaN: 300 gives 1.5, 600
                // gives 3 capped to 2.
                var lineThickness = width * 0.005f;
                if (float.IsNaN(lineThickness)) { lineThickness = 1.5f; }
                else if (lineThickness > 2) { lineThickness = 2.0f; }
                return lineThickness;
            }
        }


        public DicomScan DicomObject
        {
            get
            {
                // Resolved from the primary scan via GetSecondary on first use; while that returns
                // null it is retried on every read, and the first non-null result is kept.
                if (_dicomObject == null)
                {
                    _dicomObject = this.GetSecondary(this.PrimaryDicomObject) as DicomScan;
                }
                return _dicomObject;
            }
        }
        private DicomScan _dicomObject;

        private DicomScan PrimaryDicomObject
        {
            get
            {
                var primaryDicomObject = ImplantPlanningHelper.PrimaryDicomObject;
                // Treats a disposed primary scan the same as none.
                if (primaryDicomObject == null || primaryDicomObject.IsDisposedViewerObject) return null;
                return primaryDicomObject;
            }
        }

        public double SecondaryViewSliceThickness
        {
            get { return _secondaryViewSliceThickness; }
            set
            {
                // Panoramic views ignore slice thickness; other types store it and rebuild the
                // secondary cut planes.
                if (IsPanoramic)
                {
                    return;
                }
                _secondaryViewSliceThickness = value;
                this.UpdateCutplanesInSceneSecondary();
            }
        }

        /// <summary>
        /// These flags are each true when the view type is in the matching static type collection.
        /// </summary>
        public bool SpaceRulerFullSupport
        {
            get { return ImplantPlanningViewTypeCollection.SpaceRulerFullSupport.Contains(this.ImplantPlanningViewType); }
        }

        public bool SpaceRulerAllSupport
        {
            get { return ImplantPlanningViewTypeCollection.All.Contains(this.ImplantPlanningViewType); }
        }

        public bool IsSplineDependent
        {
            get { return ImplantPlanningViewTypeCollection.SplineDependent.Contains(this.ImplantPlanningViewType); }
        }
        public bool IsImplantDependent { get { return ImplantPlanningViewTypeCollection.ImplantDependent.Contains(this.ImplantPlanningViewType); } }
        public bool IsPanoramic { get { return ImplantPlanningViewTypeCollection.Panoramics.Contains(this.ImplantPlanningViewType); } }

        public bool CanDisplaySolidCriticalMode { get { return ImplantPlanningViewTypeCollection.CanDisplayDicomObjectInSolidCriticalMode.Contains(this.ImplantPlanningViewType); } }

        /// <summary>
        /// Extent of the scan box along the world X axis for panoramic views; NaN otherwise, which
        /// disables the width cap in CutTextureWidth.
        /// </summary>
        public double PanoramaLength
        {
            get
            {
                if (IsPanoramic && this.DicomObject != null)
                {
                    return ImplantPlanningHelper.GetExtentOfBoxAlongDirection(this.DicomObject.BoundingBoxO, Vec3.AxisX);
                }
                return double.NaN;
            }
        }

        /// <summary>
        /// Extent along world Z for panoramic views, NaN otherwise; used by
        /// MaximumCutTextureHeight.
        /// </summary>
        public double PanoramaHeight
        {
            get
            {
                if (IsPanoramic && this.DicomObject != null)
                {
                    return ImplantPlanningHelper.GetExtentOfBoxAlongDirection(this.DicomObject.BoundingBoxO, Vec3.AxisZ);
                }
                return double.NaN;
            }
        }

        /// <summary>
        /// Only these two types accept CutTexturePosition.
        /// </summary>
        public bool IsSplineAttached { get { return this.ImplantPlanningViewType == ImplantPlanningViewType.SplineCut || this.ImplantPlanningViewType == ImplantPlanningViewType.SplineTangent; } }

        public VoxelationObject.VisualizationMode DicomVisualizationMode
        {
            get { return _dicomVisualizationMode; }
            set
            {
                // Without jaw planning data the mode is not changed at all.
                if (this.Jaw == null || this.Jaw.ImplantPlanningData == null) return;

                // Bone density in a cross section needs a threshold reference; without one the
                // user sees an error box and the old mode is kept.
                if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                {
                    if (value == VoxelationObject.VisualizationMode.BoneDensity)
                    {
                        if (this.Jaw.DicomDataSettings.ReferenceForThreshold == null)
                        {
                            ExoMessageBox.Show(ConfigBase.Translation["BoneDensityReferenceForThresholdNotDefined_Message"], ConfigBase.Translation["BoneDensityReferenceForThresholdNotDefined_Caption"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            return;
                        }
                    }
                }

                // Stored before the panoramic handling, so the early returns below leave the new
                // mode recorded while skipping the render parameter updates further down.
                _dicomVisualizationMode = value;

                _secondaryViewControl.UpdateVisualizationModeIndicator(_dicomVisualizationMode);

                if (this.IsPanoramic)
                {
                    // Panoramic views are reinitialized and the scan switched to the new
                    // visualization type before visibility is chosen.
                    this.InitializeSecondaryView();

                    if (this.DicomObject != null)
                    {
                        this.DicomObject.VisualizationType = value;
                    }

                    // Cut-based modes show the cut texture instead of the scan, and only when a
                    // jaw ridge spline is available.
                    if (PanoramicCutViewVisualizationModes.Contains(value))
                    {
                        if (this.DicomObject == null)
                        {
                            return;
                        }

                        this.DicomObject.Visible = false;
                        this.CutTextureObject.Visible = this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable;
                    }
                    else if (value == VoxelationObject.VisualizationMode.Panorama)
                    {
                        if (this.DicomObject == null || this.CutTextureObject == null)
                        {
                            return;
                        }
                        this.DicomObject.Visible = this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable;
                        this.CutTextureObject.Visible = false;
                    }
                    else
                    {
                        // Unknown modes throw only under an attached debugger; otherwise the
                        // method continues.
                        if (Debugger.IsAttached) throw new Exception("Unhandled VisualizationMode.");
                    }

                    // Implants and anchor pins in the secondary scene are drawn as outlines in
                    // every mode but Panorama.
                    foreach (var obj in this.SceneSecondary.ViewerObjects)
                    {
                        if (obj is PlanningImplant)
                        {
                            (obj as PlanningImplant).IsInOutliningView = value != VoxelationObject.VisualizationMode.Panorama;
                        }

                        if (obj is AnchorPin)
                        {
                            (obj as AnchorPin).IsInOutliningView = value != VoxelationObject.VisualizationMode.Panorama;
                        }
                    }

                    // The cut texture takes mouse input only outside Panorama mode.
                    this.CutTextureObject.IsMouseCollider = value == VoxelationObject.VisualizationMode.Panorama ? MouseColliderState.Disabled : MouseColliderState.Enabled;

                    this.UpdateMandibularNerveManipulationFlag();
                    this.ZoomSecondaryScene(true);
                    this.UpdateOutliningRenderEffect();
                    this.UpdateImplantMouseColliderStates();

                    this._secondaryViewControl.ChangeXrayPanoramicModeMenuItems(value == VoxelationObject.VisualizationMode.Panorama);
                }

                // Tells the cut texture's render effect which mode to draw through its "mode"
                // parameter.
                if (this.CutTextureObject != null)
                {
                    this.CutTextureObject.SetRenderEffectParameter("mode", (int)value);
                }

                if (CutTextureObjectPrimary != null)
                {
                    // The primary texture of a panoramic view cannot show Panorama mode: it falls
                    // back to XRayGray, and other modes are mapped through
                    // PrimaryViewerPanoramicEquivalents.
                    if (this.IsPanoramic)
                    {
                        if (value == VoxelationObject.VisualizationMode.Panorama)
                        {
                            CutTextureObjectPrimary.SetRenderEffectParameter("mode", (int)VoxelationObject.VisualizationMode.XRayGray);
                        }
                        else
                        {
                            CutTextureObjectPrimary.SetRenderEffectParameter("mode", (int)PrimaryViewerPanoramicEquivalents[value]);
                        }
                    }
                    else
                    {
                        CutTextureObjectPrimary.SetRenderEffectParameter("mode", (int)value);
                    }
                }

                this.UpdateSecondaryViewOrientationPreview();

                this.SceneSecondary.EnforceDrawSoon();
            }
        }
        public Scene SceneSecondary
        {
            get
            {
                if (secondaryView == null) { return null; }
                return this.secondaryView.SceneSecondary;
            }
        }
        public Scene ScenePrimary
        {
            get
            {
                if (secondaryView == null) { return null; }
                return this.secondaryView.ScenePrimary;
            }
        }
        public Jaw Jaw
        {
            get
            {
                if (secondaryView == null) { return null; }
                return secondaryView.Jaw;
            }
        }
        private List<Tooth> SecondaryTeeth
        {
            get
            {
                return _secondaryTeeth;
            }
        }

        /// <summary>
        /// Static, so the setting is shared by every view; CutTexturePosition reads it to decide
        /// whether to propagate.
        /// </summary>
        public static bool SynchronizeSplineDependentViews
        {
            get { return _synchronizeSplineDependentViews; }
            set { _synchronizeSplineDependentViews = value; }
        }

        public double CutTexturePosition
        {
            get { return _cutTexturePosition; }
            set
            {
                // Only spline-attached views react; the position is a 0..1 fraction, so 1.3
                // becomes 1.
                if (!this.IsSplineAttached) return;
                _cutTexturePosition = ImplantPlanningHelper.ClampValue(value, 0, 1);
                _primaryFrameCorners.Clear();
                this.RecalculateCutRectangle();
                this.UpdateView(true);
                // Other open spline-attached views receive the same position through
                // SetCutTexturePosition.
                if (SynchronizeSplineDependentViews)
                {
                    foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (this != ipv && ipv.IsSplineAttached)
                        {
                            ipv.SetCutTexturePosition(_cutTexturePosition);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each view type to a fixed integer tag; an unknown type throws under a debugger and
        /// otherwise yields 0.
        /// </summary>
        private int FrameOrScaleTag
        {
            get
            {
                switch (this.ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.Top: return 24;
                    case ImplantPlanningViewType.Side: return 25;
                    case ImplantPlanningViewType.Front: return 26;
                    case ImplantPlanningViewType.Panorama: return 27;
                    case ImplantPlanningViewType.SplineCut: return 28;
                    case ImplantPlanningViewType.SplineTangent: return 29;
                    case ImplantPlanningViewType.ImplantAxial: return 30;
                    case ImplantPlanningViewType.ImplantCrossSection: return 31;
                    case ImplantPlanningViewType.Custom: return 37;
                    case ImplantPlanningViewType.ImplantCrossSection2: return 45;
                    default:
                        if (Debugger.IsAttached) throw new Exception("Unknown ImplantPlanningViewType.");
                        return 0;
                }
            }
        }

        /// <summary>
        /// Rebuilt lazily whenever the cache does not hold four points and the directions are
        /// defined; otherwise the current list, possibly empty, is returned.
        /// </summary>
        private List<Vec3> PrimaryFrameCorners
        {
            get
            {
                if (_primaryFrameCorners.Count != 4 && SecondaryDirectionsDefined)
                {
                    _primaryFrameCorners.Clear();
                    // Corners run +right+up, +right−up, −right−up, −right+up; center at the
                    // origin, right = X, up = Z, width 100, height 50 gives (50,0,25), (50,0,−25),
                    // (−50,0,−25), (−50,0,25).
                    _primaryFrameCorners.Add(SecondaryCenter + (SecondaryDirectionRight * CutTextureWidth * 0.5) + (SecondaryDirectionUp * CutTextureHeight * 0.5));
                    _primaryFrameCorners.Add(SecondaryCenter + (SecondaryDirectionRight * CutTextureWidth * 0.5) - (SecondaryDirectionUp * CutTextureHeight * 0.5));
                    _primaryFrameCorners.Add(SecondaryCenter - (SecondaryDirectionRight * CutTextureWidth * 0.5) - (SecondaryDirectionUp * CutTextureHeight * 0.5));
                    _primaryFrameCorners.Add(SecondaryCenter - (SecondaryDirectionRight * CutTextureWidth * 0.5) + (SecondaryDirectionUp * CutTextureHeight * 0.5));
                }
                return _primaryFrameCorners;
            }
        }

        public bool HideCursorIndicator
        {
            get { return _hideCursorIndicatorInScenePrimary; }
            // Setting true clears the cursor indicator by updating it with Vec3.Zero; setting
            // false only stores the flag.
            set
            {
                _hideCursorIndicatorInScenePrimary = value;
                if (_hideCursorIndicatorInScenePrimary)
                {
                    this.UpdateCursorIndicatorInScenePrimary(Vec3.Zero);
                }
            }
        }

        private bool _hideCursorIndicatorInScenePrimary;
        private ImplantPlanningViewFreeFormType _implantPlanningViewFreeFormType;
        private ToolStripMenuItem _titleMenuItem;
        private bool _disableMouseWheelBrigthnessContrastModification = false;
        public ImplantPlanningViewControl SecondaryView { get { return secondaryView; } }
        private bool _isFlipped = false;
        public System.Windows.Controls.Border ImplantPlanningViewBorder { get { return SecondaryViewerBorder; } }

        public const float MinOutlineThickness = 1.0f;
        public const float MaxOutlineThickness = 5.0f;

        /// <summary>
        /// Readonly, so it can only be assigned in a constructor or initializer.
        /// </summary>
        private readonly DicomBrightnessContrastHelper _dicomBrightnessContrastHelper;
        private bool _isBrightnessContrastChangingNow = false;
        private bool _syncHideAllIndicatorFrames = false;
        private bool _showCutTexture;

        private bool _applyCutPlane;
        private bool _showGrid;
        private bool _showViewIntersectionMarkersInSceneSecondary = false;
        private bool _openSpaceRuler = false;
        /// <summary>
        /// Static, so one space ruler window is shared by all views.
        /// </summary>
        private static DentalToolWindow _spaceRuler;
        private bool _automaticPanoramicCurveDetection = false;
        private ImplantPlanningView _otherViewToManipulate = null;
        private bool zoomingongoing = false;
        private ViewerObject _viewIntersectionMarkerPanorama_Panorama;
        private ViewerObject _viewIntersectionMarkerPanorama_Primary;
        private ViewerObject _viewIntersectionMarkerPanorama_Secondary;
        private bool _showViewIntersectionMarkerPanoramaSecondary;
        public ViewerObject customViewMarker;
        public ViewerObject customViewMarkerSecondary;
        private ViewerObject _rotationControlLoadedOnce;
        private FreeformSettings freeformBackup;
        private bool freeformSettingsBackupMade = false;

        private PolygonSelectionMode polygonSelectionModeBackup;
        private bool polygonSelectionModeBackupMade = false;

        private const double _orientationPreviewProportion = 0.12;
        private System.Windows.Forms.TrackBar _xRayThresholdMenuSlider;
        private System.Windows.Forms.Label _xRayThresholdMenuLabel;
        private System.Windows.Forms.TrackBar _brightnessMenuSlider;
        private System.Windows.Forms.Label _brightnessMenuLabel;
        private System.Windows.Forms.TrackBar _contrastMenuSlider;
        private System.Windows.Forms.Label _contrastMenuLabel;

        private float? _orientationPreviewDicomObjectThreshold;
        private DicomScan _orientationPreviewDicomObject;
        private bool _debugPanoramaDisplayPanoramaPatchArea = false;
        public bool FreeformingOngoing;
        private bool _otherFreeformingOngoing;

        /// <summary>
        /// Two display modes for the scan; CanDisplaySolidCriticalMode tells whether a view type
        /// supports them.
        /// </summary>
        public enum SolidCriticalMode
        {
            Solid,
            Critical
        };

        /// <summary>
        /// Starts in Solid and can only be changed from inside the class.
        /// </summary>
        private SolidCriticalMode _currentSolidCriticalMode = SolidCriticalMode.Solid;
        public SolidCriticalMode CurrentSolidCriticalMode { get { return _currentSolidCriticalMode; } }
    }
}
