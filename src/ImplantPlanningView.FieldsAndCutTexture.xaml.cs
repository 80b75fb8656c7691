/*
 * Holds the state and properties of an implant planning view that defines a rectangular cut (the
 * cut texture) through the scan: a center, a normal and an up direction set its plane, and a
 * height and a width-to-height ratio set its size. Setters reject NaN or non-finite input, clamp
 * values to their ranges and clear the cached corner list, so PrimaryFrameCorners rebuilds it on
 * its next read. Many setters then call InitializeSecondaryView, UpdateImplantFocus or
 * RecalculateCutRectangle and UpdateView, so one assignment can redraw dependent views. The scenes
 * and the jaw resolve through secondaryView and are null until it is assigned. The canvases and
 * the scan object are created or looked up lazily on first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalGUIHelper;

namespace DentalHelperLib
{
	public partial class ImplantPlanningView : UserControl, IComponentConnector
	{
		public const float MinOutlineThickness = 1f;

		public const float MaxOutlineThickness = 5f;

		private const bool _drawInnerLinesOnPanoramaIndicator = true;

		private const double _epsilon = 1E-05;

		private const float _intersectionMarkerThickness = 1f;

		private const float _intersectionMarkerThicknessPrimary = 2f;

		private const float _primaryFrameLineThickness = 3f;

		private const double _initialCutTextureOpacitySecondary = 0.6;

		private const double _initialCutTextureOpacityPrimary = 0.8;

		private const double _rectangleSteps = 15.0;

		private const bool _enableBorderCutplanes = false;

		private const bool _enableSliceCutplanes = true;

		private const double _initialCutTextureHeight = 50.0;

		private const double _ImplantAxialCutPlaneDistanceTolerance = 25.0;

		/// <summary>
		/// Lower clamp bound for CutTextureHeight; the upper bound below applies only to
		/// non-panoramic views.
		/// </summary>
		private const double _minimumCutTextureHeight = 4.0;

		private const double _maximumCutTextureHeight = 200.0;

		private const double _scrollStepIncrease = 0.2;

		private const double _minimumSecondaryCenterDistanceToJawRidge = -20.0;

		private const double _maximumSecondaryCenterDistanceToJawRidge = 60.0;

		/// <summary>
		/// Multiplier on half the scan's extent along the jaw axis, used by
		/// SecondaryCenterHeightDistance.
		/// </summary>
		private const double _limitingFactorSecondaryCenterHeightDistance = 1.5;

		private const int _cursorJumpBackThreshold = 20;

		private const double _movementToleranceForAlignedView = 0.4;

		private SecondaryViewControl _secondaryViewControl;

		private bool _syncHideAllIndicatorFrames;

		private bool _switchedPanoramaMode;

		private bool _savedPanoramaCutTextureVisibility;

		public ViewIntesectionMarker[] ViewIntersectionMarkers;

		private bool _currentlyInTemporaryPanorama;

		private bool _showCutTexture;

		private bool _applyCutPlane;

		private bool _showGrid;

		private bool _renderedImplantPlanningView;

		private bool _showViewIntersectionMarkersInSceneSecondary;

		private bool _openSpaceRuler;

		/// <summary>
		/// Static, so one instance is shared by every view.
		/// </summary>
		private static DentalToolWindow _spaceRuler;

		private bool _automaticPanoramicCurveDetection;

		private ImplantPlanningView _otherViewToManipulate;

		private Viewer.SuppressDrawLock m_SuppressDrawLockDuringInitialization;

		private MouseCursorHideLock _MouseCursorHideLock;

		private ImplantPlanningViewControl secondaryView;

		private DentalBaseDotNet.ViewerObject _viewIntersectionMarkerPanorama_Panorama;

		private DentalBaseDotNet.ViewerObject _viewIntersectionMarkerPanorama_Primary;

		private DentalBaseDotNet.ViewerObject _viewIntersectionMarkerPanorama_Secondary;

		private bool _showViewIntersectionMarkerPanoramaSecondary;

		private DentalBaseDotNet.ViewerObject customViewMarker;

		private DentalBaseDotNet.ViewerObject customViewMarkerSecondary;

		private DentalBaseDotNet.ViewerObject _rotationControlLoadedOnce;

		private FreeformSettings freeformBackup;

		private bool freeformSettingsBackupMade;

		private PolygonSelectionMode polygonSelectionModeBackup;

		private bool polygonSelectionModeBackupMade;

		public ArrowObject boneLevelIndicator;

		private SphereObject[] _panoramaCutIndicatorSpheres;

		private System.Windows.Forms.TrackBar _xRayThresholdMenuSlider;

		private System.Windows.Forms.Label _xRayThresholdMenuLabel;

		private bool zoomingongoing;

		private const double _orientationPreviewProportion = 0.12;

		private float? _orientationPreviewDicomObjectThreshold;

		private DicomScan _orientationPreviewDicomObject;

		private SolidCriticalMode _currentSolidCriticalMode;

		private double _secondaryCenterDistanceToJawRidge;

		private double _secondaryCenterHeightDistance;

		private CanvasObject _sceneSecondaryCanvas;

		private CanvasObject _sceneSecondaryCanvasOverlay;

		private double _cutTextureRotationAngle;

		private ImplantPlanningToothPart _implantToothPart;

		private ViewerObject _cutTextureObject;

		private ViewerObject _cutTextureObjectPrimary;

		/// <summary>
		/// Offset of SecondaryCenter from the focused part's center along ImplantAxisOcclusal,
		/// refreshed by the SecondaryCenter setter.
		/// </summary>
		private double _ImplantAxialSignedDistanceOfSecondaryCenter;

		private DicomScan _dicomObject;

		private bool _hideCursorIndicatorInScenePrimary;

		private bool _debugPanoramaDisplayPanoramaPatchArea;

		private ImplantPlanningViewFreeFormType _implantPlanningViewFreeFormType;

		private System.Windows.Forms.ToolStripMenuItem _titleMenuItem;

		private bool _disableMouseWheelBrigthnessContrastModification;

		public bool FreeformingOngoing;

		private bool _otherFreeformingOngoing;

		private bool _isFlipped;

		/// <summary>
		/// Overrides the computed ratio in CutTextureWidthToHeightRatio only when greater than
		/// zero.
		/// </summary>
		private double _customCutTextureWidthToHeightRatio;

		public SolidCriticalMode CurrentSolidCriticalMode => _currentSolidCriticalMode;

		[field: NonSerialized]
		public event OnDicomVisualizationModeChangeEventHandler DicomVisualizationModeChangeEvent;

		/// <summary>
		/// Raises DicomVisualizationModeChangeEvent with the given view and mode; nothing happens
		/// when no handler is attached.
		/// </summary>
		private void OnDicomVisualizationModeChange(ImplantPlanningView ipv, VoxelationObject.VisualizationMode mode)
		{
			if (this.DicomVisualizationModeChangeEvent != null)
			{
				this.DicomVisualizationModeChangeEvent(ipv, mode);
			}
		}

		private double SecondaryCenterDistanceToJawRidge
		{
			get
			{
				return _secondaryCenterDistanceToJawRidge;
			}
			set
			{
				// NaN is dropped and the old value kept; any other value is clamped to [-20, 60],
				// so 75 is stored as 60 and -30 as -20.
				if (!double.IsNaN(value))
				{
					_secondaryCenterDistanceToJawRidge = ImplantPlanningHelper.ClampValue(value, _minimumSecondaryCenterDistanceToJawRidge, _maximumSecondaryCenterDistanceToJawRidge);
				}
			}
		}

		private double SecondaryCenterHeightDistance
		{
			get
			{
				return _secondaryCenterHeightDistance;
			}
			set
			{
				if (!double.IsNaN(value))
				{
					// DicomObject and Jaw are read without null checks, so both must be available
					// when a non-NaN value is assigned.
					OBox3 xRayExtent = DicomObject.BoundingBoxO;
					var jawAxisTop = Jaw.ImplantPlanningData.JawAxisTop;
					double extentOfBoxAlongDirection = ImplantPlanningHelper.GetExtentOfBoxAlongDirection(xRayExtent, jawAxisTop) * 0.5;
					// The bound is symmetric: a scan extent of 80 along the jaw axis gives a half
					// of 40, which clamps heights to [-60, 60].
					_secondaryCenterHeightDistance = ImplantPlanningHelper.ClampValue(value, -_limitingFactorSecondaryCenterHeightDistance * extentOfBoxAlongDirection, _limitingFactorSecondaryCenterHeightDistance * extentOfBoxAlongDirection);
				}
			}
		}

		/// <summary>
		/// Six percent of half the width: a cut texture width of 100 gives 3.
		/// </summary>
		private double BorderCutPlaneDistanceToCutTexture => CutTextureWidth * 0.5 * 0.06;

		private OBox3 CutTextureBoundingBox
		{
			get
			{
				// Without a center, normal and up direction there is no plane, so an empty box is
				// returned.
				if (!SecondaryDirectionsDefined)
				{
					return OBox3.EmptyBox;
				}
				// The second axis passed is normal crossed with up, the same vector
				// SecondaryDirectionRight yields before normalizing.
				return CutTextureObject.GetBoundingBoxO_XY(SecondaryNormal, SecondaryNormal.Cross(SecondaryDirectionUp));
			}
		}

		private double MinimumCutTextureHeight => _minimumCutTextureHeight;

		private double MaximumCutTextureHeight
		{
			get
			{
				// Panoramic caps are twice the larger of the panorama height and the length
				// divided by the ratio: height 40, length 120 and ratio 2 give 2 × max(40, 60) =
				// 120. NaN means no bound can be computed yet.
				if (IsPanoramic)
				{
					if (DicomObject == null || Jaw == null || Jaw.ImplantPlanningData == null || Jaw.ImplantPlanningData.JawAxisTop.isNaN_Or_Infinity)
					{
						return double.NaN;
					}
					return 2.0 * Math.Max(PanoramaHeight, PanoramaLength / CutTextureWidthToHeightRatio);
				}
				return _maximumCutTextureHeight;
			}
		}

		public CanvasObject SceneSecondaryCanvas
		{
			get
			{
				// Created on first read once a secondary scene exists and added to that scene;
				// before then it returns null.
				if (_sceneSecondaryCanvas == null && SceneSecondary != null)
				{
					_sceneSecondaryCanvas = new CanvasObject(SceneSecondary);
					_sceneSecondaryCanvas.IsMouseCollider = MouseColliderState.Disabled;
					_sceneSecondaryCanvas.NameShort = "SceneSecondaryCanvas_ImplantPlanningView_" + this.ImplantPlanningViewType.ToString();
					_sceneSecondaryCanvas.SerializationDisabled = true;
					_sceneSecondaryCanvas.OpacityIsFixedForUsers = true;
					SceneSecondary.AddObject(_sceneSecondaryCanvas);
				}
				return _sceneSecondaryCanvas;
			}
		}

		public CanvasObject SceneSecondaryCanvasOverlay
		{
			get
			{
				if (_sceneSecondaryCanvasOverlay == null && SceneSecondary != null)
				{
					_sceneSecondaryCanvasOverlay = new CanvasObject(SceneSecondary);
					_sceneSecondaryCanvasOverlay.IsMouseCollider = MouseColliderState.Disabled;
					// Unlike SceneSecondaryCanvas, this canvas is drawn on top in depth and does
					// not fix its opacity for users.
					_sceneSecondaryCanvasOverlay.SetDrawZTop(true);
					_sceneSecondaryCanvasOverlay.NameShort = "SceneSecondaryCanvasOverlay_ImplantPlanningView_" + this.ImplantPlanningViewType.ToString();
					_sceneSecondaryCanvasOverlay.SerializationDisabled = true;
					SceneSecondary.AddObject(_sceneSecondaryCanvasOverlay);
				}
				return _sceneSecondaryCanvasOverlay;
			}
		}

		public float IntersectionMarkerThickness => _intersectionMarkerThickness;

		public float IntersectionMarkerThicknessPrimary => _intersectionMarkerThicknessPrimary;

		private bool DrawInnerLinesOnPanoramaIndicator
		{
			get
			{
				// Inner lines are drawn only while the cut texture is hidden.
				if (ShowCutTexture)
				{
					return false;
				}
				return true;
			}
		}

		public double CutTextureRotationAngle
		{
			get
			{
				return _cutTextureRotationAngle;
			}
			set
			{
				// Only the two implant cross-section view types accept a rotation; NaN and other
				// view types leave the angle unchanged.
				if (double.IsNaN(value) || (this.ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection && this.ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection2))
				{
					return;
				}
				_cutTextureRotationAngle = value;
				// Wraps the angle into [0, 2π] by whole turns: -1 becomes about 5.283, and 7
				// becomes about 0.717.
				while (_cutTextureRotationAngle > Math.PI * 2.0 || _cutTextureRotationAngle < 0.0)
				{
					_cutTextureRotationAngle += ((_cutTextureRotationAngle < 0.0) ? 1.0 : (-1.0)) * (Math.PI * 2.0);
				}
				// Clearing the cached corners makes PrimaryFrameCorners rebuild them with the new
				// angle before UpdateImplantFocus redraws.
				_primaryFrameCorners.Clear();
				UpdateImplantFocus(true, false);
			}
		}

		public ImplantPlanningToothPart ImplantToothPart
		{
			get
			{
				return _implantToothPart;
			}
			set
			{
				// Only implant-dependent views with both scenes available accept a new part;
				// otherwise the assignment is ignored.
				if (!IsImplantDependent || ScenePrimary == null || SceneSecondary == null)
				{
					return;
				}
				_implantToothPart = value;
				if (_implantToothPart == null && SceneSecondary != null)
				{
					// The fallback part may itself be null, which the branches below handle by
					// clearing the title.
					_implantToothPart = ImplantPlanningHelper.GetArbitraryImplantPlanningPartToFocus();
				}
				if (_secondaryViewControl != null)
				{
					InitializeSecondaryView();
					UpdateImplantFocus(true, true);
					if (_implantToothPart == null)
					{
						secondaryView.SetDisplayTitle(null, secondaryView.DisplayTitleLeft);
					}
					else
					{
						// Anchor pins listed in ImplantPlanningHelper.AnchorPins are titled by pin
						// index; every other part is titled by tooth number.
						if (_implantToothPart is AnchorPin && _implantToothPart.Jaw != null && ImplantPlanningHelper.AnchorPins != null && ImplantPlanningHelper.AnchorPins.Contains(_implantToothPart as AnchorPin))
						{
							secondaryView.SetDisplayTitle(ConfigBase.Translation["AnchorPin"] + " " + (_implantToothPart as AnchorPin).PinIndex, secondaryView.DisplayTitleLeft);
						}
						else
						{
							secondaryView.SetDisplayTitle(ConfigBase.Translation["Tooth"] + " " + _implantToothPart.ToothNumberStringForDisplay, secondaryView.DisplayTitleLeft);
						}
						if (_titleMenuItem != null)
						{
							_titleMenuItem.Text = ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(this.ImplantPlanningViewType) + " (" + ImplantToothPart.ToothNumberStringForDisplay + ")";
						}
						// Cross-section views take their rotation from the jaw ridge spline point
						// nearest the part's center. Anchor pins keep their current angle.
						// Assigning the angle refocuses the view again through its setter.
						if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
						{
							if (Jaw != null && Jaw.ImplantPlanningData != null && Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null)
							{
								// The spline lookup fills these two indices by reference; -1 is
								// only their starting value.
								int tangentNode = -1;
								int interpolationStep = -1;
								Vec3 nearestPoint = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(_implantToothPart.GetCenter(), ref tangentNode, ref interpolationStep);
								if (!(ImplantToothPart is AnchorPin))
								{
									CutTextureRotationAngle = GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(nearestPoint, true);
								}
							}
						}
					}
				}
				// The outline effect is refreshed on every accepted assignment, even when the
				// secondary view control is not set.
				UpdateOutliningRenderEffect();
				// This runs only when _secondaryViewControl has been assigned.
				if (_secondaryViewControl != null)
				{
					_secondaryViewControl.UpdateDisplayTitleWidth();
				}
			}
		}

		public double CutTextureWidthToHeightRatio
		{
			get
			{
				// The negated comparison also sends NaN to the computed ratio, so an unset or NaN
				// custom ratio falls back. The setter writes only the computed ratio.
				if (!(_customCutTextureWidthToHeightRatio > 0.0))
				{
					return _cutTextureWidthToHeightRatio;
				}
				return _customCutTextureWidthToHeightRatio;
			}
			set
			{
				_cutTextureWidthToHeightRatio = value;
			}
		}

		public double CutTextureHeight
		{
			get
			{
				return _cutTextureHeight;
			}
			set
			{
				// Clamped to [4, MaximumCutTextureHeight]; for a non-panoramic view, 250 becomes
				// 200.
				double clampedHeight = ImplantPlanningHelper.ClampValue(value, MinimumCutTextureHeight, MaximumCutTextureHeight);
				// A NaN clamp result, or a request equal to the stored height, changes nothing;
				// otherwise the corner cache is cleared and the secondary view rebuilt.
				if (!(double.IsNaN(clampedHeight) || _cutTextureHeight == value))
				{
					_primaryFrameCorners.Clear();
					_cutTextureHeight = clampedHeight;
					InitializeSecondaryView();
				}
			}
		}

		public double CutTextureWidth
		{
			get
			{
				// Panoramic width is capped at 1.4 times the panorama length: height 100, ratio 2
				// and length 120 give 200, which is capped to 168.
				if (IsPanoramic && _cutTextureHeight * CutTextureWidthToHeightRatio > 1.4 * PanoramaLength)
				{
					return 1.4 * PanoramaLength;
				}
				return _cutTextureHeight * CutTextureWidthToHeightRatio;
			}
		}

		public ViewerObject CutTextureObject => _cutTextureObject;

		public ViewerObject CutTextureObjectPrimary => _cutTextureObjectPrimary;

		public Vec3 SecondaryCenter
		{
			get
			{
				return _secondaryCenter;
			}
			set
			{
				// Non-finite centers are ignored and the previous center is kept.
				if (!value.isNaN_Or_Infinity)
				{
					_secondaryCenter = value;
					_primaryFrameCorners.Clear();
					if (ImplantToothPart != null)
					{
						// For example, if the center dotted with the axis gives 12 and the part
						// center gives 10, the stored offset is 2.
						_ImplantAxialSignedDistanceOfSecondaryCenter = value.Dot(ImplantAxisOcclusal) - ImplantToothPart.GetCenter().Dot(ImplantAxisOcclusal);
					}
				}
			}
		}

		public Vec3 SecondaryNormal
		{
			get
			{
				// Readers get the stored normal multiplied by _invertCutplaneParameter, while the
				// setter stores the value as given.
				return _secondaryNormal * _invertCutplaneParameter;
			}
			set
			{
				_secondaryNormal = value;
				// Finite vectors whose squared length is not exactly 1 are normalized in place;
				// non-finite ones are stored unchanged.
				if (!SecondaryNormal.isNaN_Or_Infinity && _secondaryNormal.SquareLength != 1.0)
				{
					_secondaryNormal.Normalize();
				}
				_primaryFrameCorners.Clear();
			}
		}

		public Vec3 SecondaryDirectionUp
		{
			get
			{
				return _secondaryDirectionUp;
			}
			set
			{
				_secondaryDirectionUp = value;
				if (!_secondaryDirectionUp.isNaN_Or_Infinity && _secondaryDirectionUp.SquareLength != 1.0)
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
				// Right is normal crossed with up, then normalized, so it follows any inversion of
				// the normal. It is NaN when either input is undefined.
				if (SecondaryDirectionUp.isNaN_Or_Infinity || SecondaryNormal.isNaN_Or_Infinity)
				{
					return Vec3.NaN;
				}
				Vec3 vec = SecondaryNormal;
				vec = vec.Cross(SecondaryDirectionUp);
				return vec.GetNormalized();
			}
		}

		public bool SecondaryDirectionsDefined
		{
			get
			{
				// Up, normal and center must all be finite; PrimaryFrameCorners and
				// CutTextureBoundingBox depend on this check.
				if (!SecondaryDirectionUp.isNaN_Or_Infinity && !SecondaryNormal.isNaN_Or_Infinity)
				{
					return !SecondaryCenter.isNaN_Or_Infinity;
				}
				return false;
			}
		}

		public ImplantPlanningViewType ImplantPlanningViewType => _implantPlanningViewType;

		public System.Drawing.Color AssignedColor
		{
			get
			{
				return _assignedColor;
			}
			set
			{
				_assignedColor = value;
				// ScenePrimary must be non-null here, because the setter schedules a redraw of
				// that scene.
				ScenePrimary.EnforceDrawSoon();
			}
		}

		private System.Drawing.Color ManipulationOrScrollingArrowAndStopSingColor
		{
			get
			{
				return DentalData.Config.ColorParams.GetColor("ManipulationScrollingArrowStopSignColor");
			}
		}

		private float ManipulationOrScrollingArrowAndStopSignLineThickness
		{
			get
			{
				// Half a percent of the scene width for horizontal manipulation, and of its height
				// otherwise: 300 gives 1.5, and 600 gives 3, which is capped to 2. NaN falls back
				// to 1.5.
				float thickness = ((ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft) ? secondaryView.SceneSecondary.Width : secondaryView.SceneSecondary.Height) * 0.005f;
				if (float.IsNaN(thickness))
				{
					thickness = 1.5f;
				}
				else if (thickness > 2f)
				{
					thickness = 2f;
				}
				return thickness;
			}
		}

		public DicomScan DicomObject
		{
			get
			{
				// Looked up from the primary scan and cached; a null result is looked up again on
				// the next read.
				if (_dicomObject == null)
				{
					_dicomObject = GetSecondary(PrimaryDicomObject) as DicomScan;
				}
				return _dicomObject;
			}
		}

		private DicomScan PrimaryDicomObject
		{
			get
			{
				DicomScan primaryDicomObject = ImplantPlanningHelper.PrimaryDicomObject;
				// A disposed primary scan counts as absent.
				if (primaryDicomObject == null || primaryDicomObject.IsDisposedViewerObject)
				{
					return null;
				}
				return primaryDicomObject;
			}
		}

		public double SecondaryViewSliceThickness
		{
			get
			{
				return _secondaryViewSliceThickness;
			}
			set
			{
				// Panoramic views ignore slice thickness changes; other views store the value and
				// update their cut planes.
				if (!IsPanoramic)
				{
					_secondaryViewSliceThickness = value;
					UpdateCutplanesInSceneSecondary();
				}
			}
		}

		public bool SpaceRulerFullSupport => ImplantPlanningViewTypeCollection.SpaceRulerFullSupport.Contains(this.ImplantPlanningViewType);

		public bool SpaceRulerAllSupport => ImplantPlanningViewTypeCollection.All.Contains(this.ImplantPlanningViewType);

		public bool IsSplineDependent => ImplantPlanningViewTypeCollection.SplineDependent.Contains(this.ImplantPlanningViewType);

		public bool IsImplantDependent => ImplantPlanningViewTypeCollection.ImplantDependent.Contains(this.ImplantPlanningViewType);

		public bool IsPanoramic => ImplantPlanningViewTypeCollection.Panoramics.Contains(this.ImplantPlanningViewType);

		public bool CanDisplaySolidCriticalMode => ImplantPlanningViewTypeCollection.CanDisplayDicomObjectInSolidCriticalMode.Contains(this.ImplantPlanningViewType);

		public double PanoramaLength
		{
			get
			{
				// Scan box extent along X for panoramic views with a scan; NaN otherwise.
				// PanoramaHeight does the same along Z.
				if (IsPanoramic && DicomObject != null)
				{
					return ImplantPlanningHelper.GetExtentOfBoxAlongDirection(DicomObject.BoundingBoxO, Vec3.AxisX);
				}
				return double.NaN;
			}
		}

		public double PanoramaHeight
		{
			get
			{
				if (IsPanoramic && DicomObject != null)
				{
					return ImplantPlanningHelper.GetExtentOfBoxAlongDirection(DicomObject.BoundingBoxO, Vec3.AxisZ);
				}
				return double.NaN;
			}
		}

		public bool IsSplineAttached => (this.ImplantPlanningViewType == ImplantPlanningViewType.SplineCut || this.ImplantPlanningViewType == ImplantPlanningViewType.SplineTangent) ? true : false;

		public VoxelationObject.VisualizationMode DicomVisualizationMode
		{
			get
			{
				return _dicomVisualizationMode;
			}
			set
			{
				// Without jaw planning data the mode is not changed.
				if (Jaw == null || Jaw.ImplantPlanningData == null)
				{
					return;
				}
				if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
				{
					// Density mode in cross-section views needs a threshold reference; without one
					// an error box is shown and the mode stays.
					if (value == VoxelationObject.VisualizationMode.Density && !Jaw.DicomDataSettings.ReferenceForThreshold.HasValue)
					{
						ExoMessageBox.Show(ConfigBase.Translation["BoneDensityReferenceForThresholdNotDefined_Message"], ConfigBase.Translation["BoneDensityReferenceForThresholdNotDefined_Caption"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
						return;
					}
				}
				_dicomVisualizationMode = value;
				// _secondaryViewControl is used without a null check, so it must be set before
				// this setter runs.
				_secondaryViewControl.UpdateVisualizationModeIndicator(_dicomVisualizationMode);
				if (IsPanoramic)
				{
					InitializeSecondaryView();
					// The visualization type is applied only while a scan is loaded.
					if (DicomObject != null)
					{
						DicomObject.VisualizationType = value;
					}
					// Cut-view modes hide the scan object and show the cut texture only when the
					// ridge spline exists; Labeling does the reverse. Any other mode throws, but
					// only under a debugger.
					if (PanoramicCutViewVisualizationModes.Contains(value))
					{
						if (DicomObject == null)
						{
							return;
						}
						DicomObject.Visible = false;
						CutTextureObject.Visible = Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable;
					}
					else if (value == VoxelationObject.VisualizationMode.Labeling)
					{
						if (DicomObject == null || CutTextureObject == null)
						{
							return;
						}
						DicomObject.Visible = Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable;
						CutTextureObject.Visible = false;
					}
					else if (Debugger.IsAttached)
					{
						throw new Exception("Unhandled VisualizationMode.");
					}
					foreach (ViewerObject viewerObject in SceneSecondary.ViewerObjects)
					{
						// Implants and anchor pins in the secondary scene are drawn outlined in
						// every mode except Labeling.
						if (viewerObject is PlanningImplant)
						{
							(viewerObject as PlanningImplant).IsInOutliningView = value != VoxelationObject.VisualizationMode.Labeling;
						}
						if (viewerObject is AnchorPin)
						{
							(viewerObject as AnchorPin).IsInOutliningView = value != VoxelationObject.VisualizationMode.Labeling;
						}
					}
					// In Labeling mode the cut texture no longer takes mouse hits.
					CutTextureObject.IsMouseCollider = ((value == VoxelationObject.VisualizationMode.Labeling) ? MouseColliderState.Disabled : MouseColliderState.Enabled);
					UpdateMandibularNerveManipulationFlag();
					ZoomSecondaryScene(true);
					UpdateOutliningRenderEffect();
					UpdateImplantMouseColliderStates();
				}
				if (CutTextureObject != null)
				{
					// The secondary cut texture's render effect receives the mode's integer value.
					CutTextureObject.SetRenderEffectParameter("mode", (int)value);
				}
				if (CutTextureObjectPrimary != null)
				{
					if (IsPanoramic)
					{
						// On the primary cut texture of panoramic views, Labeling sets mode 7 and
						// other modes are mapped through PrimaryViewerPanoramicEquivalents.
						if (value == VoxelationObject.VisualizationMode.Labeling)
						{
							CutTextureObjectPrimary.SetRenderEffectParameter("mode", 7);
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
				UpdateSecondaryViewOrientationPreview();
				SceneSecondary.EnforceDrawSoon();
			}
		}

		public Scene SceneSecondary
		{
			get
			{
				// Null until secondaryView is assigned; ScenePrimary and Jaw follow the same rule.
				if (secondaryView != null)
				{
					return secondaryView.SceneSecondary;
				}
				return null;
			}
		}

		public Scene ScenePrimary
		{
			get
			{
				if (secondaryView != null)
				{
					return secondaryView.ScenePrimary;
				}
				return null;
			}
		}

		public Jaw Jaw
		{
			get
			{
				if (secondaryView != null)
				{
					return secondaryView.Jaw;
				}
				return null;
			}
		}

		public static bool SynchronizeSplineDependentViews
		{
			get
			{
				return _synchronizeSplineDependentViews;
			}
			set
			{
				// Static, so the flag applies to all views at once.
				_synchronizeSplineDependentViews = value;
			}
		}

		public double CutTexturePosition
		{
			get
			{
				return _cutTexturePosition;
			}
			set
			{
				// Only SplineCut and SplineTangent views accept a position. It is clamped to [0,
				// 1], so 1.3 becomes 1, and this view is recalculated and redrawn first.
				if (IsSplineAttached)
				{
					_cutTexturePosition = ImplantPlanningHelper.ClampValue(value, 0.0, 1.0);
					_primaryFrameCorners.Clear();
					RecalculateCutRectangle();
					UpdateView(true);
					// Each other open spline-attached view receives the same clamped position
					// through SetCutTexturePosition.
					if (SynchronizeSplineDependentViews)
					{
						foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
						{
							if (this != openedImplantPlanningView && openedImplantPlanningView.IsSplineAttached)
							{
								openedImplantPlanningView.SetCutTexturePosition(_cutTexturePosition);
							}
						}
					}
				}
			}
		}

		private int FrameOrScaleTag
		{
			get
			{
				// Each known view type maps to a fixed tag; unknown types throw under a debugger
				// and otherwise yield 0.
				switch (this.ImplantPlanningViewType)
				{
				case ImplantPlanningViewType.Top:
					return 24;
				case ImplantPlanningViewType.Side:
					return 25;
				case ImplantPlanningViewType.Front:
					return 26;
				case ImplantPlanningViewType.Panorama:
					return 27;
				case ImplantPlanningViewType.SplineCut:
					return 28;
				case ImplantPlanningViewType.SplineTangent:
					return 29;
				case ImplantPlanningViewType.ImplantAxial:
					return 30;
				case ImplantPlanningViewType.ImplantCrossSection:
					return 31;
				case ImplantPlanningViewType.Custom:
					return 37;
				case ImplantPlanningViewType.ImplantCrossSection2:
					return 45;
				default:
					if (Debugger.IsAttached)
					{
						throw new Exception("Unknown ImplantPlanningViewType.");
					}
					return 0;
				}
			}
		}

		private List<Vec3> PrimaryFrameCorners
		{
			get
			{
				// Rebuilt whenever the list does not hold four corners and the plane is defined.
				// The corners run right-up, right-down, left-down, left-up around the center, each
				// half a width and half a height away. If the plane is undefined, the list is
				// returned as it is, possibly empty.
				if (_primaryFrameCorners.Count != 4 && SecondaryDirectionsDefined)
				{
					_primaryFrameCorners.Clear();
					_primaryFrameCorners.Add(SecondaryCenter + SecondaryDirectionRight * CutTextureWidth * 0.5 + SecondaryDirectionUp * CutTextureHeight * 0.5);
					_primaryFrameCorners.Add(SecondaryCenter + SecondaryDirectionRight * CutTextureWidth * 0.5 - SecondaryDirectionUp * CutTextureHeight * 0.5);
					_primaryFrameCorners.Add(SecondaryCenter - SecondaryDirectionRight * CutTextureWidth * 0.5 - SecondaryDirectionUp * CutTextureHeight * 0.5);
					_primaryFrameCorners.Add(SecondaryCenter - SecondaryDirectionRight * CutTextureWidth * 0.5 + SecondaryDirectionUp * CutTextureHeight * 0.5);
				}
				return _primaryFrameCorners;
			}
		}

		public bool HideCursorIndicator
		{
			get
			{
				return _hideCursorIndicatorInScenePrimary;
			}
			set
			{
				_hideCursorIndicatorInScenePrimary = value;
				// Hiding passes Vec3.Zero to UpdateCursorIndicatorInScenePrimary right away;
				// unhiding makes no call here.
				if (_hideCursorIndicatorInScenePrimary)
				{
					UpdateCursorIndicatorInScenePrimary(Vec3.Zero);
				}
			}
		}

		public Border ImplantPlanningViewBorder => SecondaryViewerBorder;
	}
}
