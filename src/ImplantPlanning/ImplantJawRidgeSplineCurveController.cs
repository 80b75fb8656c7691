/*
 * Lets the user define the jaw ridge spline that the panoramic views follow, on a cut plane whose
 * normal is the jaw's top axis. The main spline is stored in ImplantPlanningData and drawn in the
 * main viewer. An editable copy is drawn in the secondary view, and SynchronizeSplines keeps the
 * two equal. Every change goes through SplineCurveHasChanged, which updates the dependent views
 * and the helper objects: the translation sphere, side labels, panorama thickness bounds and depth
 * handles. Moving the cut plane either re-runs PanoramicCurveDetector, when automatic detection is
 * on, or shifts the curve onto the plane. InitializeSplineCurve must run before the mouse handlers
 * can act, and Dispose detaches them again.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalConfig;

namespace DentalHelperLib.ImplantPlanning
{
    /// <summary>
    /// Holds the state shared between the mouse handlers, the detection steps and the helper
    /// objects. It implements INotifyPropertyChanged so bound UI sees changes to
    /// AutomaticPanoramicCurveDetection and PanoramaThickness.
    /// </summary>
    public class ImplantJawRidgeSplineCurveController : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Gets the dicom data context which hosts the image data the spline curve runs over and much more.
        /// </summary>
        Jaw Jaw { get; }

        /// <summary>
        /// The viewer of SecondaryView, on which the editable spline copy, the helper spheres and
        /// the labels live. It is assigned only through the SecondaryView setter, so both are null
        /// together.
        /// </summary>
        Viewer SecondaryViewer { get; set; }

        /// <summary>
        /// Viewer the main spline is created in when a new curve is needed.
        /// </summary>
        public Viewer MainViewer { get; }
        /// <summary>
        /// First head scan of the jaw, or null when there is no jaw or no scan. Most geometry below
        /// dereferences it without a check, so it must exist while the controller is initialized.
        /// </summary>
        public DicomScan DicomObject { get { return null == Jaw || Jaw.DicomHeadScans.Count == 0 ? null : Jaw.DicomHeadScans[0]; } }
        /// <summary>
        /// The curve lives in ImplantPlanningData rather than in this controller, so it outlives
        /// the controller. The setter silently does nothing when there is no jaw or no planning
        /// data.
        /// </summary>
        public SplineCurveDrawingInterface SplineCurve { get { return null == Jaw || null == Jaw.ImplantPlanningData ? null : Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve; } set { if (null == Jaw || null == Jaw.ImplantPlanningData) return; Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = value; } }

        /// <summary>
        /// Passed to both splines as the minimum count left after removing a point by click.
        /// EvaluateDetectedCurve reads detected points up to index 6, so detection relies on
        /// AutoPanoramaCurvePoints being 7.
        /// </summary>
        const int _minimumNumberOfControlPoints = 3;
        /// <summary>
        /// Fraction of the in-plane diagonal of the scan's bounding box used as the control point
        /// radius. For example, a diagonal of 200 gives a radius of 1, and 1.5 with the near-mouse
        /// factor below.
        /// </summary>
        const double _controlPointRadius = 0.005;
        const double _controlPointRadiusNearMouse = 0.0075;
        const float _panoramaBoundsLineThickness = 2;
        /// <summary>
        /// Two marker spheres that follow the first and the last control point, added by
        /// AddColoredStartEndPointsToSpline and removed by ClearJawRidgeDependentObjects.
        /// </summary>
        List<SphereObject> _splineStartEndPoints = new List<SphereObject>();
        /// <summary>
        /// Jaw position in the scan's local voxel coordinates, found by
        /// DetermineCurveCandidateSlice. AutoExtractPanoramicCurve measures slice distances from
        /// its z.
        /// </summary>
        Vec3 _jawPositionLocal = Vec3.NaN;
        /// <summary>
        /// Bone density threshold passed to the curve detector. It starts from the jaw's reference
        /// value or the default setting and is then replaced by the density found at the candidate
        /// slice.
        /// </summary>
        int _boneDensity = 0;
        /// <summary>
        /// Grown and shrunk in steps of _sceneScaleStep between _defaultSceneScale and
        /// _maxSceneScale by CalculateSceneScale.
        /// </summary>
        double _currentSceneScale = 1;
        const double _defaultSceneScale = 1;
        const double _maxSceneScale = 2.8;
        const double _sceneScaleStep = 0.05;
        const double _mainViewerModeSceneAdditionalScale = 0.2;
        /// <summary>
        /// Sampling margin along the local z axis handed to DetermineCurveCandidatePosition. It is
        /// set to 30 on initialization.
        /// </summary>
        int _zAxisSamplingMargin = 0;
        /// <summary>
        /// Set once a detection result has been stored as the reference curve. From then on,
        /// EvaluateDetectedCurve compares new results against _initiallyDetectedCurvePoints and
        /// _initiallyDetectedCurveLength.
        /// </summary>
        bool _initiallyDetectedCurve = false;
        List<Vec3> _initiallyDetectedCurvePoints = null;
        float _initiallyDetectedCurveLength = 0;
        /// <summary>
        /// Distance along the cut plane normal by which the curve and the bound lines are lifted,
        /// so they are not drawn at exactly the same depth as the cut texture.
        /// </summary>
        double _zFightingOffset = 0.001;
        /// <summary>
        /// Local z and result of the last accepted detection. When a new detection fails or is
        /// rejected within 5 slices of that z, AutoExtractPanoramicCurve reuses this result.
        /// </summary>
        double _previouslyDetectedCurvePositionZ = 0;
        PanoramicCurveDetectorResult _previouslyDetectedResult;
        bool _clickedTranslationSphere = false;
        /// <summary>
        /// Guard for SynchronizeSplines. The SplineCurveHasChanged call inside a synchronization
        /// calls SynchronizeSplines again, and that nested call returns at once because of this
        /// flag.
        /// </summary>
        bool _areSplinesSynchronizing = false;
        bool _secondarySplineControlPointMovedByUser = false; // this bool is needed to detect the end of mouse move since spline curve implements mouse interaction as well
        SplineCurveDrawingInterface _secondarySplineCurve = null;
        CanvasObject _panoramaVisualizationBounds;
        bool _leftButtonPressedInPanorama = false;
        SphereObject _jawRidgeTranslationSphere;
        /// <summary>
        /// Direction perpendicular in XY to the end segment of the spline, computed when a depth
        /// handle is clicked. Mouse and handle positions are projected onto it to judge whether
        /// thickness changes move the handle towards the mouse.
        /// </summary>
        Vec3 _projectionVector = Vec3.Zero;
        /// <summary>
        /// Four thickness handles. Indices 0 and 1 sit at the first ends of the back and front
        /// bound lines, and 2 and 3 at the last ends of the front and back lines.
        /// </summary>
        SphereObject[] _viewDepthHandles = null;
        SphereObject _clickedViewDepthHandle = null;
        TextObject _vestibularTextObject;
        TextObject _oralTextObject;
        TextObject _patientLeftTextObject;
        TextObject _patientRightTextObject;
        bool _rightMouseDownScene = false;
        /// <summary>
        /// Starts as CPlane.Zero, which PrimaryCutPlane treats as not valid, so the jaw plane is
        /// used until a plane is assigned here.
        /// </summary>
        private CPlane _localPrimaryCutPlane = CPlane.Zero;
        private bool _automaticPanoramicCurveDetection = false;
        /// <summary>
        /// Last accepted positions of the secondary spline's control points, index for index. A
        /// drag that leaves the allowed region is reverted to these positions.
        /// </summary>
        List<Vec3> _previousControlPoints = new List<Vec3>();
        private ImplantPlanningView _secondaryView;

        /// <summary>
        /// Only stores references and mirrors the detection flag from the planning data. The
        /// unsubscribe before subscribing keeps the data event handler attached at most once. The
        /// constructor dereferences Jaw.ImplantPlanningData, so both must be set.
        /// </summary>
        public ImplantJawRidgeSplineCurveController(Viewer mainViewer, Jaw jaw, ImplantPlanningView secondaryViewToDisplaySplineCurveOn = null)
        {
            MainViewer = mainViewer;
            Jaw = jaw;
            SecondaryView = secondaryViewToDisplaySplineCurveOn;
            AutomaticPanoramicCurveDetection = Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection;
            Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent -= ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
            Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent += ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
        }

        /// <summary>
        /// Visibility group shared by all helper objects created here, so they can be shown or
        /// hidden together.
        /// </summary>
        private string HelpingElementsVisbilityGroupName => "ImplantPlanningAdditionalItemsVisibilityGroupName\\JawRidgeDefinitionProcessorHelpingElements$";

        /// <summary>
        /// The setter writes the value through to ImplantPlanningData as well, so it persists with
        /// the jaw. Handlers that need a temporary change write the backing field instead, so the
        /// stored value is left alone.
        /// </summary>
        public bool AutomaticPanoramicCurveDetection
        {
            get => _automaticPanoramicCurveDetection;
            set
            {
                _automaticPanoramicCurveDetection = value;
                Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection = value;
                RaisePropertyChanged(nameof(AutomaticPanoramicCurveDetection));
            }
        }

        public CPlane PrimaryCutPlane
        {
            // Falls back to the jaw plane from the planning data while no local plane has been
            // set, and to NaN when there is no planning data.
            get => _localPrimaryCutPlane.IsValid ? _localPrimaryCutPlane : Jaw.ImplantPlanningData == null ? CPlane.NaN : Jaw.ImplantPlanningData.JawPlane;
            private set => _localPrimaryCutPlane = value;
        }


        /// <summary>
        /// Gets or sets a value determining whether a click onto one of the control points should mark it as currently being projected onto the current cut plane (or if moving the cut plane shall move all control points along) or not.
        /// True means no projection, false means proejction.
        /// </summary>
        public bool SplineProjectionControlPointEditing { get; set; }

        /// <summary>
        /// Gets or sets a value determining whether the spline curve has been initialized before or not.
        /// </summary>
        public bool SplineCurveInitialized { get; private set; }



        /// <summary>
        /// Copied from SecondaryView in InitializeSplineCurve. Code that tests points against the
        /// secondary box returns early or skips the test while it is null.
        /// </summary>
        private Func<Vec3, Vec3> TransformToSecondaryCoordinates { get; set; }

        public event Action ChangedSomething;

        /// <summary>
        /// Event handler for property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        public event Action<bool> FlipToggled;

        /// <summary>
        /// Setting a view also takes its SceneSecondary as SecondaryViewer. Null clears both.
        /// </summary>
        public ImplantPlanningView SecondaryView
        {
            get => _secondaryView;
            set
            {
                if (value != null)
                {
                    _secondaryView = value;
                    SecondaryViewer = value.SceneSecondary;
                    return;
                }
                _secondaryView = null;
                SecondaryViewer = null;
            }
        }

        public int AutoPanoramaCurvePoints { get; set; }

        private bool IsDefaultArrangementOpened => ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement == ImplantPlanningViewArrangement.PanoramaBelow && ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn == ImplantPlanningViewType.Top;

        /// <summary>
        /// Thickness is stored in ImplantPlanningData. The depth handle drag changes it one unit at
        /// a time and raises PropertyChanged on each step.
        /// </summary>
        public float PanoramaThickness
        {
            get => Jaw.ImplantPlanningData.PanoramaThickness;

            set
            {
                Jaw.ImplantPlanningData.PanoramaThickness = value;
                RaisePropertyChanged(nameof(PanoramaThickness));
            }
        }

        /// <summary>
        /// Cut texture box of the secondary view, stretched 100 units down and up along z, so
        /// points slightly off the cut slice still count as inside. Without a view it is a default
        /// ABox3.
        /// </summary>
        private DentalBaseDotNet.ABox3 SecondaryViewCutTextureBoundingBoxExtended => SecondaryView == null ? new ABox3() : new ABox3(SecondaryView.GetMinMaxBoxInSecondaryCoordinates().Min + new Vec3(0, 0, -100), SecondaryView.GetMinMaxBoxInSecondaryCoordinates().Max + new Vec3(0, 0, 100));

        /// <summary>
        /// Initializes the manipulation spline.
        /// This also triggers an auto-detection of the optimal control points positioning.
        /// </summary>
        public void InitializeSplineCurve()
        {
            // Expects SecondaryView, and so SecondaryViewer, to be set, because both are
            // dereferenced before any null check.
            TransformToSecondaryCoordinates = SecondaryView.TransformToSecondaryCoordinates;


            // Each handler is removed before it is added, so calling InitializeSplineCurve again
            // does not attach it twice.
            SecondaryViewer.OnMouseDownObject -= Scene_OnMouseDownObject;
            SecondaryViewer.OnMouseDownObject += Scene_OnMouseDownObject;
            SecondaryViewer.MouseMove -= Scene_MouseMove;
            SecondaryViewer.MouseMove += Scene_MouseMove;
            SecondaryViewer.MouseUp -= Scene_MouseUp;
            SecondaryViewer.MouseUp += Scene_MouseUp;
            SecondaryViewer.MouseDown -= Scene_MouseDown;
            SecondaryViewer.MouseDown += Scene_MouseDown;

            // Seven detected points are expected: EvaluateDetectedCurve reads indices 0, 3 and 6.
            AutoPanoramaCurvePoints = 7;
            _zAxisSamplingMargin = 30;
            _jawPositionLocal = Vec3.NaN;
            // The reference density of the DICOM settings takes priority, and the application
            // default applies when that value is null.
            _boneDensity = (int)(Jaw.DicomDataSettings.ReferenceForBone ?? (int)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityBone);

            var createdNewSplineCurve = false;
            // A new curve is made when none is stored, when it has no points, or when its viewer
            // object was disposed. Only in that case does the detection or default layout below
            // run.
            if (SplineCurve == null || SplineCurve.ControlPointCount == 0 || SplineCurve.IsDisposedViewerObject)
            {
                SplineCurve = new SplineCurveDrawingInterface(MainViewer, true, false, ImplantPlanningData.ImplantPlanningSplineType);
                createdNewSplineCurve = true;
            }
            SplineCurve.ColorOfControlPoints = Config.ColorParams.GetColor("JawRidgeDefinitionControlPointColor");
            SplineCurve.ColorOfControlPointSelected = Config.ColorParams.GetColor("JawRidgeDefinitionControlPointColor");
            SplineCurve.ColorOfLine = Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor");
            SplineCurve.ColorOfErrors = Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor");
            // Diagonal of the scan's box, oriented by the jaw top axis.
            Vec3 box3Size = DicomObject.GetBoundingBoxO_XY(Jaw.ImplantPlanningData.JawAxisTop).Diagonal;
            // Removes the diagonal's component along JawAxisTop, so the length measures only the
            // extent within the cut plane. For example, a diagonal (120, 160, 90) with top axis
            // (0, 0, 1) gives a length of 200.
            var panoramicCurveSize = (box3Size - (Jaw.ImplantPlanningData.JawAxisTop * box3Size.Dot(Jaw.ImplantPlanningData.JawAxisTop))).Length;
            // Radii scale with the scan's in-plane size, so the control points keep the same
            // relative size for large and small volumes.
            SplineCurve.ControlPointRadius = panoramicCurveSize * _controlPointRadius;
            SplineCurve.ControlPointRadiusNearMouse = panoramicCurveSize * _controlPointRadiusNearMouse;
            SplineCurve.AllowAddingPointsAfterLast = false;
            SplineCurve.MinimumAmoutOfControlPointsAfterRemovingByClick = _minimumNumberOfControlPoints;
            SplineCurve.OpacityIsFixedForUsers = true;
            SplineCurve.NameShort = "ImplantPlanningPanoramaCurve";
            SplineCurve.VisibilityGroupName = "ImplantPlanningAdditionalItemsVisibilityGroupName";

            // The bound-line canvas is reused across initializations unless it was disposed.
            if (_panoramaVisualizationBounds == null || _panoramaVisualizationBounds.IsDisposedViewerObject)
            {
                _panoramaVisualizationBounds = new CanvasObject(SecondaryViewer);
            }

            _panoramaVisualizationBounds.SerializationDisabled = true;
            _panoramaVisualizationBounds.OpacityIsFixedForUsers = true;
            _panoramaVisualizationBounds.VisibilityGroupName = HelpingElementsVisbilityGroupName;
            _panoramaVisualizationBounds.IsAddedToViewer = true;

            // Determine an optimal cut position on the z-axis for a first curve extraction. Once an optimal cut s found, we try to also start with panoramic curve detection
            if (createdNewSplineCurve)
            {
                // If automatic detection is off or no acceptable curve is found, the curve gets
                // the default five-point arch from ResetSplineCurve.
                if (!AutomaticPanoramicCurveDetection || !DetermineAndExtractOptimalCurveSlice())
                {
                    ResetSplineCurve();
                }
                else
                {
                    // Runs candidate slice detection again and stores the result as the reference
                    // for later checks, without replacing the control points just extracted.
                    DetermineCurveSliceAndEvaluationParameters();
                }
            }

            // The start and end markers and the depth handles need control points, so they are
            // created only after the curve has been filled.
            AddColoredStartEndPointsToSpline();
            AddPanoramicViewDepthHandles();

            // The main spline is inactive and hides its control points. Point editing happens on
            // the copy in the secondary view.
            SplineCurve.IsActive = false;
            SplineCurve.IsAddedToViewer = true;
            SplineCurve.HideControlPoints = true;

            SplineCurve.OnSplineCurveDrawingInterfaceChangedControlPoint -= SplineCurve_OnSplineCurveDrawingInterfaceChangedControlPointEvent;
            SplineCurve.OnSplineCurveDrawingInterfaceChangedControlPoint += SplineCurve_OnSplineCurveDrawingInterfaceChangedControlPointEvent;
            SplineCurve.Backup_OnUndoRedoEvent -= Spline_Backup_OnUndoRedoEvent;
            SplineCurve.Backup_OnUndoRedoEvent += Spline_Backup_OnUndoRedoEvent;

            // The cut plane passes through the first control point, normal to the jaw top axis.
            PrimaryCutPlane = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, SplineCurve.ControlPoints[0]);

            ImplantPlanningHelper.UpdateSplineDependentViews();
            UpdateJawRidgeDependentsObjectPositions();

            if (SecondaryView != null)
            {
                // AddObject returns the spline object added to the secondary view. It is
                // configured like the main one but is active and shows its control points. Its
                // point events reach the same handler, which tells the two splines apart by
                // sender.
                _secondarySplineCurve = SecondaryView.AddObject(SplineCurve) as SplineCurveDrawingInterface;
                _secondarySplineCurve.Visible = true;
                _secondarySplineCurve.IsActive = true;
                _secondarySplineCurve.IsAddedToViewer = true;
                _secondarySplineCurve.HideControlPoints = false;
                _secondarySplineCurve.OnSplineCurveDrawingInterfaceChangedControlPoint += SplineCurve_OnSplineCurveDrawingInterfaceChangedControlPointEvent;
                _secondarySplineCurve.ColorOfControlPoints = Config.ColorParams.GetColor("JawRidgeDefinitionControlPointColor");
                _secondarySplineCurve.ColorOfControlPointSelected = Config.ColorParams.GetColor("JawRidgeDefinitionControlPointColor");
                _secondarySplineCurve.ColorOfLine = Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor");
                _secondarySplineCurve.ColorOfErrors = Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor");
                _secondarySplineCurve.ControlPointRadius = panoramicCurveSize * _controlPointRadius;
                _secondarySplineCurve.ControlPointRadiusNearMouse = panoramicCurveSize * _controlPointRadiusNearMouse;
                _secondarySplineCurve.AllowAddingPointsAfterLast = false;
                _secondarySplineCurve.MinimumAmoutOfControlPointsAfterRemovingByClick = _minimumNumberOfControlPoints;
                _secondarySplineCurve.OpacityIsFixedForUsers = true;
                // Centres the secondary view on the projection of the scan's box centre onto the
                // cut plane.
                SecondaryView.SecondaryCenter = PrimaryCutPlane.projectPoint(DicomObject.BoundingBoxO.Center);

                SecondaryView.ZoomSecondaryScene(true);
                SecondaryView.CutTextureHeight = 170;
                SecondaryView.AddJawRidgeSplineCurveControllerMenuItems();
                // One-shot handler: it repositions the helper objects on the first frame and then
                // detaches itself.
                SecondaryViewer.OnBeginFrame += SecondaryViewer_OnBeginFrame;
                SecondaryView.OnCutRectangleOfAlignedViewMoved += SecondaryView_OnCutRectangleOfAlignedViewMoved;
                // Must follow the creation of the secondary spline, since the list is filled from
                // it and stays empty while it is null.
                SetPreviousControlPointsList();
                FlipPerspective(ApplicationSettingsProviderImplantPlanning.Instance.FlipPanoramicCurveDefinitionPerspective);
                SecondaryView.FlipToggled -= OnSecondaryViewFlipToggled;
                SecondaryView.FlipToggled += OnSecondaryViewFlipToggled;
            }


            InitSettingsForPanoramaView();

            SplineCurveInitialized = true;
        }

        /// <summary>
        /// Places the cut plane at the detected candidate slice, extracts a curve there, stores it
        /// as the reference, and moves the curve onto the plane. Returns false when no slice is
        /// found or the curve ends up empty.
        /// </summary>
        private bool DetermineAndExtractOptimalCurveSlice()
        {
            var optimalCutPosition = DetermineCurveCandidateSlice();

            // A NaN position means no candidate slice was found, and the caller then falls back to
            // the default arch.
            if(!optimalCutPosition.isNaN)
            {
                PrimaryCutPlane = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, optimalCutPosition);
                // Extract the curve for that optimal position
                var success = AutoExtractPanoramicCurve(PrimaryCutPlane.projectPoint(DicomObject.GetCenter()), true);

                // Detection may leave the curve unchanged or empty. An empty curve counts as
                // failure even if detection reported success.
                if (SplineCurve == null || SplineCurve.ControlPointCount == 0)
                    return false;
                ProjectJawRidgeOntoCurrentPrimaryCutPlane();
                ChangedSomething?.Invoke();
                SplineCurveHasChanged();
                return success;
            }
            return false;
        }

        /// <summary>
        /// Repeats the candidate detection and stores the result as reference data only. Passing
        /// false for _changeCurrentJawRidge keeps the current control points.
        /// </summary>
        private void DetermineCurveSliceAndEvaluationParameters()
        {
            var optimalCutPosition = DetermineCurveCandidateSlice();

            if (!optimalCutPosition.isNaN)
            {
                var cutPlane = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, optimalCutPosition);
                // Extract the curve for that optimal position
                _ = AutoExtractPanoramicCurve(cutPlane.projectPoint(DicomObject.GetCenter()), true, false);
            }
        }

        /// <summary>
        /// Resets the spline curve.
        /// </summary>
        public void ResetSplineCurve()
        {
            // Builds a symmetric five-point arch around the scan centre from the jaw's left and
            // front axes, projects it onto the cut plane and stores it as a backup step. It does
            // nothing without a curve or planning data.
            if (SplineCurve == null || Jaw == null || Jaw.ImplantPlanningData == null)
                return;

            var dicomObjectCenter = Jaw.ImplantPlanningData.DicomCenter;
            var jawAxisLeft = Jaw.ImplantPlanningData.JawAxisLeft;
            var jawAxisFront = Jaw.ImplantPlanningData.JawAxisFront;

            double minLeft = 0, maxLeft = 0;
            double minFront = 0, maxFront = 0;

            // Both calls return entry and exit distances of rays from the centre through the scan
            // box, so max minus min is the box extent along the axis.
            DicomObject.BoundingBoxO.IntersectRay(new Ray(dicomObjectCenter, jawAxisLeft), ref minLeft, ref maxLeft);
            DicomObject.BoundingBoxO.IntersectRay(new Ray(dicomObjectCenter, jawAxisFront), ref minFront, ref maxFront);

            // For example, a left extent of 100 and a front extent of 80 give deltas of 40. The
            // ends then sit 52 units to each side and 40 to the back, the middle point 28 to the
            // front, and the points between them 30 to each side and 10 to the front.
            var deltaJawAxisLeft = (maxLeft - minLeft) * 0.4f;
            var deltaJawAxisFront = (maxFront - minFront) * 0.5f;

            // Projecting the centre first puts all five points in the current cut plane, since the
            // axes used for the offsets are perpendicular to the top axis.
            dicomObjectCenter = PrimaryCutPlane.projectPoint(dicomObjectCenter);

            // Clearing runs with backups disabled, so only the finished layout becomes one undo
            // step in StoreBackupAndRemoveDuplicates.
            ClearSplineCurve();
            SplineCurve.AddControlPoint(dicomObjectCenter - jawAxisLeft * deltaJawAxisLeft * 1.3 - jawAxisFront * deltaJawAxisFront, SecondaryViewer.ViewDirection);
            SplineCurve.AddControlPoint(dicomObjectCenter - jawAxisLeft * deltaJawAxisLeft * 0.75 + jawAxisFront * deltaJawAxisFront * 0.25, SecondaryViewer.ViewDirection);
            SplineCurve.AddControlPoint(dicomObjectCenter + jawAxisFront * deltaJawAxisFront * 0.7, SecondaryViewer.ViewDirection);
            SplineCurve.AddControlPoint(dicomObjectCenter + jawAxisLeft * deltaJawAxisLeft * 0.75 + jawAxisFront * deltaJawAxisFront * 0.25, SecondaryViewer.ViewDirection);
            SplineCurve.AddControlPointManually(dicomObjectCenter + jawAxisLeft * deltaJawAxisLeft * 1.3 - jawAxisFront * deltaJawAxisFront, SecondaryViewer.ViewDirection);

            // Keeps the revert list in sync with the new point count.
            SetPreviousControlPointsList();
            UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);

            UpdateJawRidgeDependentsObjectPositions();
            StoreBackupAndRemoveDuplicates();

            ChangedSomething?.Invoke();
        }

        /// <summary>
        /// Shifts the whole curve along the plane normal so that its first control point lies
        /// _zFightingOffset above the cut plane. Other points keep their offset from the first
        /// point. Bounds are ignored because the shift is along the normal only.
        /// </summary>
        private void ProjectJawRidgeOntoCurrentPrimaryCutPlane()
        {
            if (SplineCurve == null || SplineCurve.ControlPointCount == 0)
                return;

            // For example, with the first point 5 units above the plane, the translation is -5
            // plus 0.001 along the normal.
            var projectionOfClickedPointAlongViewDirection = -PrimaryCutPlane.Normal * PrimaryCutPlane.distanceTo(SplineCurve.ControlPoints[0]) + PrimaryCutPlane.Normal * _zFightingOffset;
            ManipulateSplineCurve(projectionOfClickedPointAlongViewDirection, true);
        }

        /// <summary>
        /// Moves every control point by the same translation and rebuilds the curve. A NaN or
        /// infinite translation is ignored, which covers a mouse ray that missed the plane.
        /// </summary>
        void ManipulateSplineCurve(Vec3 translation, bool ignoreBounds = false)
        {
            if (SplineCurve == null || SplineCurve.ControlPointCount == 0 || translation.isNaN_Or_Infinity)
                return;

            // New positions are computed before clearing, because clearing empties ControlPoints.
            List<Vec3> newPositions = SplineCurve.ControlPoints.Select(point => point + translation).ToList();

            // Unless bounds are ignored, the move is dropped when the translation sphere would
            // leave the allowed region, so the curve stops at the border instead of being clamped.
            if (!ignoreBounds && _jawRidgeTranslationSphere != null && TransformToSecondaryCoordinates != null && IsPointOutsideOfSecondaryDicomObject(_jawRidgeTranslationSphere.Location + translation))
                return;
            else
            {
                // Every point is re-added with the z axis as its direction.
                ClearSplineCurve();
                SplineCurve.AddControlPoints(newPositions, newPositions.Select(p => Vec3.AxisZ).ToList());
                SplineCurveHasChanged();

                SetPreviousControlPointsList();
            }
        }

        /// <summary>
        /// Central update after any curve change. It moves the panorama cut indicator, updates the
        /// stored curve state when asked, refreshes dependent views and helper objects, and copies
        /// the main curve to the secondary copy. The control point handler passes false for
        /// updateImplantPlannigData.
        /// </summary>
        public void SplineCurveHasChanged(bool updateImplantPlannigData = true)
        {
            UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);

            if (updateImplantPlannigData)
            {
                Jaw.ImplantPlanningData.UpdateJawRidgeSplineCurveState();
            }
            ImplantPlanningHelper.UpdateSplineDependentViews();
            UpdateJawRidgeDependentsObjectPositions();

            // Copies the main curve onto the secondary one. When this call comes from a
            // synchronization already running, the guard in SynchronizeSplines makes it return.
            MainSplineChangedControlPoint();
            if (SecondaryView != null)
                SecondaryView.UpdateView(true);
        }

        private void MainSplineChangedControlPoint()
        {
            SynchronizeSplines(SplineCurve, _secondarySplineCurve);
        }

        private void SecondarySplineChangedControlPoint(SplineCurveDrawingInterface drawInterface)
        {
            SynchronizeSplines(drawInterface, SplineCurve);
            _secondarySplineControlPointMovedByUser = true;
        }

        /// <summary>
        /// Copies one spline onto the other. Disposed or missing splines are skipped. When the
        /// source is the secondary copy, the full update runs afterwards so views follow the user's
        /// edit.
        /// </summary>
        private void SynchronizeSplines(SplineCurveDrawingInterface changedSpline, SplineCurveDrawingInterface splineToChange)
        {
            // Returning while _areSplinesSynchronizing is set stops the copy back that
            // SplineCurveHasChanged would otherwise trigger.
            if (_areSplinesSynchronizing || changedSpline == null || splineToChange == null || changedSpline.IsDisposedViewerObject || splineToChange.IsDisposedViewerObject)
                return;

            _areSplinesSynchronizing = true;
            // The flag must be set before this copy, because the update called next runs
            // synchronization again.
            splineToChange.CloneSplineCurve(changedSpline);
            if (changedSpline == _secondarySplineCurve)
                SplineCurveHasChanged();
            _areSplinesSynchronizing = false;
        }

        /// <summary>
        /// Places the translation sphere, the start and end markers, and the vestibular and oral
        /// labels relative to the curve, then updates the panorama bounds and the patient side
        /// labels. A curve with fewer than two points removes the sphere and the two labels
        /// instead. Pass false for updateScale to skip CalculateSceneScale.
        /// </summary>
        public void UpdateJawRidgeDependentsObjectPositions(bool updateScale = true)
        {
            if (SplineCurve == null || SecondaryViewer == null)
            {
                return;
            }

            // Two points are needed to evaluate the curve's midpoint and tangent below.
            if (SplineCurve.ControlPointCount < 2)
            {
                SecondaryViewer.RemoveObject(_jawRidgeTranslationSphere);
                _jawRidgeTranslationSphere = null;
                SecondaryViewer.RemoveObject(_vestibularTextObject);
                _vestibularTextObject = null;
                SecondaryViewer.RemoveObject(_oralTextObject);
                _oralTextObject = null;
                return;
            }

            // Created lazily on first use and moved to the control point centre afterwards. It is
            // the drag handle for translating the whole curve.
            if (_jawRidgeTranslationSphere == null)
            {
                _jawRidgeTranslationSphere = new SphereObject(SecondaryViewer, SplineCurve.ControlPointCenter, SplineCurve.ControlPointRadius * 2);
                _jawRidgeTranslationSphere.ColorAmbient = SplineCurve.ColorOfControlPoints;
                _jawRidgeTranslationSphere.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeTranslationSphere"));
                _jawRidgeTranslationSphere.IsMouseCollider = MouseColliderState.Visible;
                _jawRidgeTranslationSphere.SerializationDisabled = true;
                _jawRidgeTranslationSphere.VisibilityGroupName = HelpingElementsVisbilityGroupName;
                _jawRidgeTranslationSphere.DontCreateContextMenuEntry = true;

                SecondaryViewer.AddObject(_jawRidgeTranslationSphere);
            }
            else
            {
                _jawRidgeTranslationSphere.Location = SplineCurve.ControlPointCenter;
            }

            // The markers exist only after AddColoredStartEndPointsToSpline.
            if (_splineStartEndPoints.Any())
            {
                _splineStartEndPoints.First().Location = SplineCurve.ControlPoints.First();
                _splineStartEndPoints.Last().Location = SplineCurve.ControlPoints.Last();
            }

            Vec3 derivative;
            // Midpoint of the rendered curve at parameter 0.5, with its tangent returned in
            // derivative.
            var centerOnJawRidge = SplineCurve.RenderPointByParameterBetween0And1(0.5, true, out derivative);
            var pLeft = Jaw.ImplantPlanningData.JawAxisTop;
            // The top axis crossed with the tangent gives the in-plane direction across the ridge.
            // Its sign follows the curve's point order.
            pLeft = pLeft.Cross(derivative);
            var vorOral = pLeft.GetNormalized();
            // Half the panorama thickness, so the labels sit just outside the bound lines.
            var thicknessOffset = vorOral * (double)Jaw.ImplantPlanningData.PanoramaThickness * 0.5;

            // Dot products lie in -1..1. Mapping them to 0..1 turns them into text alignments. For
            // example, a direction equal to JawAxisLeft gives a left factor of 1, so the
            // vestibular label gets horizontal alignment 1 and the oral label 0.
            var leftFactor = vorOral.Dot(Jaw.ImplantPlanningData.JawAxisLeft);
            var frontFactor = vorOral.Dot(Jaw.ImplantPlanningData.JawAxisFront);
            var leftFactorNormalized = (leftFactor + 1) / 2;
            var frontFactorNormalized = (frontFactor + 1) / 2;

            if (_vestibularTextObject == null)
            {
                _vestibularTextObject = new TextObject(SecondaryViewer, ConfigBase.Translation["JawRidgeDefinitionProcessorTextObjectVestibular"], SplineCurve.ControlPointRadius * 4);
                _vestibularTextObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeSideTextObjectVestibular"));
                _vestibularTextObject.SerializationDisabled = true;
                _vestibularTextObject.VisibilityGroupName = HelpingElementsVisbilityGroupName;
                _vestibularTextObject.CastShadow = true;
                _vestibularTextObject.DrawInOverlay = true;
                SecondaryViewer.AddObject(_vestibularTextObject);
            }
            // The vestibular label sits on the negative side, three control point radii beyond the
            // bound line. The scene scale check below reads this location, so it must be set
            // first.
            _vestibularTextObject.Location = centerOnJawRidge - thicknessOffset - vorOral * SplineCurve.ControlPointRadius * 3;
            if (updateScale)
                CalculateSceneScale();
            // Opposite alignments for the two labels make each grow away from the curve.
            _vestibularTextObject.HorizontalAlignment = leftFactorNormalized;
            _vestibularTextObject.VerticalAlignment = 1 - frontFactorNormalized;

            if (_oralTextObject == null)
            {
                _oralTextObject = new TextObject(SecondaryViewer, ConfigBase.Translation["JawRidgeDefinitionProcessorTextObjectOral"], SplineCurve.ControlPointRadius * 4);
                _oralTextObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeSideTextObjectOral"));
                _oralTextObject.SerializationDisabled = true;
                _oralTextObject.VisibilityGroupName = HelpingElementsVisbilityGroupName;
                _oralTextObject.CastShadow = true;
                _oralTextObject.DrawInOverlay = true;
                SecondaryViewer.AddObject(_oralTextObject);
            }
            // The oral label mirrors the vestibular one on the positive side.
            // UpdatePanoramaVisualizationBoundingCurves may move it again where the front bound
            // line crosses itself.
            _oralTextObject.Location = centerOnJawRidge + thicknessOffset + vorOral * SplineCurve.ControlPointRadius * 3;
            _oralTextObject.HorizontalAlignment = 1 - leftFactorNormalized;
            _oralTextObject.VerticalAlignment = frontFactorNormalized;

            UpdatePanoramaVisualizationBoundingCurves();
            AddSideTagsToDicomBlock();
        }

        /// <summary>
        /// Calculates the newly defined scene scale.
        /// </summary>
        private void CalculateSceneScale()
        {
            // Adjusts the scale in steps of 0.05 so that the extended cut texture box, scaled,
            // just contains the vestibular label in secondary coordinates. It needs the vestibular
            // label to exist.
            if (TransformToSecondaryCoordinates == null)
                return;

            ABox3 scenScaleBox = SecondaryViewCutTextureBoundingBoxExtended;

            var mainViewerModeSceneAdditionalScale = 0.0;

            // Grows up to 2.8 while the label lies outside. For example, a label first contained
            // at scale 1.1 stops the growth after two steps, at 1.10.
            while (_currentSceneScale < _maxSceneScale && scenScaleBox.GetScaled(_currentSceneScale + mainViewerModeSceneAdditionalScale).Contains(TransformToSecondaryCoordinates(_vestibularTextObject.Location)) == false)
                _currentSceneScale += _sceneScaleStep;
            // Then shrinks towards 1 while a box one step smaller would still contain the label,
            // so the result is the smallest step that fits.
            while (_currentSceneScale > _defaultSceneScale && scenScaleBox.GetScaled(_currentSceneScale - _sceneScaleStep + mainViewerModeSceneAdditionalScale).Contains(TransformToSecondaryCoordinates(_vestibularTextObject.Location)))
                _currentSceneScale -= _sceneScaleStep;
        }

        /// <summary>
        /// Redraws the two lines at plus and minus half the panorama thickness around the curve, as
        /// mapped by the first open panoramic view. It cuts out loops where a line crosses itself
        /// and moves the four depth handles to the line ends. It does nothing without a panoramic
        /// view or for a curve shorter than one unit.
        /// </summary>
        public void UpdatePanoramaVisualizationBoundingCurves()
        {
            if (_panoramaVisualizationBounds == null)
                return;
            _panoramaVisualizationBounds.Clear();

            if (!ImplantPlanningHelper.OpenedImplantPlanningViews.Any())
                return;

            // The bounds come from the panoramic view's coordinate mapping, so the first view with
            // IsPanoramic is the source.
            ImplantPlanningView panoramicView = ImplantPlanningHelper.OpenedImplantPlanningViews.Find(ip => ip.IsPanoramic);
            if (panoramicView == null)
                return;

            System.Drawing.Color boundsColor = Config.ColorParams.GetColor("JawRidgeDefinitionPanoramicBoundsColor");
            // Whole units of curve arc length. The half-count below sets the point range, and the
            // doubled count sets the step width.
            int numberOfBoundPointsInterval = (int)SplineCurve.GetRenderPointArcLength();
            if (numberOfBoundPointsInterval == 0)
                return;

            var numberOfBoundPointsIntervalP = numberOfBoundPointsInterval;

            // For example, an arc length of 60.7 gives 60 and then 120 intervals. Points run from
            // index -60 to 60, which is 121 points 0.506 apart, spanning the arc length centred on
            // the panoramic origin.
            numberOfBoundPointsInterval *= 2;

            double widthOfCurveSegment = SplineCurve.GetRenderPointArcLength() / numberOfBoundPointsInterval;
            double boxOffset = Jaw.ImplantPlanningData.PanoramaThickness / 2d;
            // The mapped points are shifted along the cut plane normal by the distance of the
            // panoramic origin's primary position from the plane, which brings the lines to the
            // depth of the cut plane.
            var secondaryCoordinateOffset = -PrimaryCutPlane.Normal * PrimaryCutPlane.distanceTo(panoramicView.GetPrimaryCoordinate(Vec3.Zero));
            // A small lift so the lines are not drawn at the same depth as the cut texture.
            var upOffsetAlongViewDirectionToAvoidZFighting = PrimaryCutPlane.Normal * _zFightingOffset;

            List<Vec3> boundingPointsFront = new List<Vec3>();
            List<Vec3> boundingPointsBack = new List<Vec3>();

            // In panoramic coordinates x runs along the curve and y across it, so y = +boxOffset
            // gives the front line and -boxOffset the back line.
            for (int i = -numberOfBoundPointsIntervalP; i < numberOfBoundPointsIntervalP + 1; i++)
            {
                boundingPointsFront.Add(panoramicView.GetPrimaryCoordinate(new Vec3(i * widthOfCurveSegment, boxOffset, 0)) + secondaryCoordinateOffset + upOffsetAlongViewDirectionToAvoidZFighting);
                boundingPointsBack.Add(panoramicView.GetPrimaryCoordinate(new Vec3(i * widthOfCurveSegment, -boxOffset, 0)) + secondaryCoordinateOffset + upOffsetAlongViewDirectionToAvoidZFighting);
            }

            var positionOfBiggestYDeviation = double.MaxValue;

            // Search and remove potential intersections
            Vec3 derivative = Vec3.Zero;
            // Same midpoint and across-ridge direction as in
            // UpdateJawRidgeDependentsObjectPositions, used to place the oral label at a removed
            // loop.
            var centerOnJawRidge = SplineCurve.RenderPointByParameterBetween0And1(0.5, true, out derivative);
            var pLeft = Jaw.ImplantPlanningData.JawAxisTop;
            pLeft = pLeft.Cross(derivative);
            var xy = pLeft.GetNormalized();

            // Tests each segment against every later segment that does not share a point with it,
            // using only x and y. On a crossing, the points from i-1 through j-1 are removed,
            // which cuts out the loop between the two segments.
            for (int i = 1; i < boundingPointsFront.Count; i++)
            {
                for (int j = i + 2; j < boundingPointsFront.Count; j++)
                {
                    if (AreSegmentsIntersect(boundingPointsFront[i - 1], boundingPointsFront[i], boundingPointsFront[j - 1], boundingPointsFront[j]))
                    {
                        // Find segment with intersection which is the closest to the spline curve intersection with the scene - so that teh text is moved more to the bottom in that place.
                        var deviation = Math.Abs(boundingPointsFront[i - 1].y - centerOnJawRidge.y);
                        // Of all crossings, the one whose start point lies closest in y to the
                        // curve's midpoint gets the oral label.
                        if (deviation < positionOfBiggestYDeviation)
                        {
                            _oralTextObject.Location = boundingPointsFront[i - 1] + xy * SplineCurve.ControlPointRadius * 3;
                            positionOfBiggestYDeviation = deviation;
                        }
                        // For example, i = 5 and j = 9 removes indices 4 to 8, five points. Point
                        // 9 then follows point 3 directly.
                        boundingPointsFront.RemoveRange(i - 1, j - i + 1);
                    }
                }
            }
            // The back line gets the same loop removal without moving a label.
            for (int i = 1; i < boundingPointsBack.Count; i++)
                for (int j = i + 2; j < boundingPointsBack.Count; j++)
                    if (AreSegmentsIntersect(boundingPointsBack[i - 1], boundingPointsBack[i], boundingPointsBack[j - 1], boundingPointsBack[j]))
                        boundingPointsBack.RemoveRange(i - 1, j - i + 1);


            // Bounds are drawn as separate line segments between consecutive points.
            for (int i = 1; i < boundingPointsFront.Count; i++)
            {
                _panoramaVisualizationBounds.AddLine(boundingPointsFront[i - 1], boundingPointsFront[i], boundsColor, _panoramaBoundsLineThickness);
            }
            for (int i = 1; i < boundingPointsBack.Count; i++)
            {
                _panoramaVisualizationBounds.AddLine(boundingPointsBack[i - 1], boundingPointsBack[i], boundsColor, _panoramaBoundsLineThickness);
            }
            // The handles may have been removed by RemovePanoramicViewDepthIndicators, so they are
            // recreated before being placed.
            if (_viewDepthHandles == null)
            {
                AddPanoramicViewDepthHandles();
            }

            // Handles 0 and 1 take the first ends of the back and front lines, and 2 and 3 the
            // last ends. Scene_OnMouseDownObject relies on this order to tell the first end of the
            // curve from the last.
            _viewDepthHandles[0].Location = boundingPointsBack.First();
            _viewDepthHandles[1].Location = boundingPointsFront.First();
            _viewDepthHandles[2].Location = boundingPointsFront.Last();
            _viewDepthHandles[3].Location = boundingPointsBack.Last();

        }

        /// <summary>
        /// Tests whether q lies inside the x-y bounding rectangle of p and r. Used only after the
        /// points are known to be collinear.
        /// </summary>
        bool IsOnSegment(Vec3 p, Vec3 q, Vec3 r)
        {
            return q.x <= Math.Max(p.x, r.x) && q.x >= Math.Min(p.x, r.x) &&
                   q.y <= Math.Max(p.y, r.y) && q.y >= Math.Min(p.y, r.y);
        }

        /// <summary>
        /// Returns the turn of the triple p, q, r in the XY plane: 0 for collinear and 1 or 2 for
        /// the two turn directions, by the sign of the cross product. For example, p (0,0), q
        /// (1,0), r (1,1) gives -1, so 2.
        /// </summary>
        int GetOrientation(Vec3 p, Vec3 q, Vec3 r)
        {
            double val = ((q.y - p.y) * (r.x - q.x) - (q.x - p.x) * (r.y - q.y));
            return val == 0 ? 0 : (val > 0 ? 1 : 2);
        }

        /// <summary>
        /// Classic segment intersection test in XY, with z ignored. Segments cross when each one's
        /// endpoints lie on different sides of the other. Touching and overlapping collinear cases
        /// are caught by the on-segment checks below.
        /// </summary>
        bool AreSegmentsIntersect(Vec3 p1, Vec3 p2, Vec3 p3, Vec3 p4)
        {
            int o1 = GetOrientation(p1, p2, p3);
            int o2 = GetOrientation(p1, p2, p4);
            int o3 = GetOrientation(p3, p4, p1);
            int o4 = GetOrientation(p3, p4, p2);

            // Endpoints on opposite sides of each other's lines means a proper crossing.
            if (o1 != o2 && o3 != o4)
                return true;

            // Collinear cases: one endpoint lying on the other segment counts as an intersection,
            // so shared or touching points also return true.
            if (o1 == 0 && IsOnSegment(p1, p3, p2)) return true;
            if (o2 == 0 && IsOnSegment(p1, p4, p2)) return true;
            if (o3 == 0 && IsOnSegment(p3, p1, p4)) return true;
            if (o4 == 0 && IsOnSegment(p3, p2, p4)) return true;

            return false;
        }

        /// <summary>
        /// Creates two marker spheres, at the first and the last control point, twice the control
        /// point radius in size. They take no mouse input. UpdateJawRidgeDependentsObjectPositions
        /// keeps them on the curve ends. Each call adds two more to the list.
        /// </summary>
        private void AddColoredStartEndPointsToSpline()
        {
            // The start sphere takes the colour configured as the "end" colour, and the end sphere
            // the "start" colour.
            SphereObject controlPointStart = new SphereObject(SecondaryViewer, SplineCurve.ControlPoints.First(), SplineCurve.ControlPointRadius * 2, false);
            controlPointStart.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeSideTextObjectEnd"));
            controlPointStart.SerializationDisabled = true;
            controlPointStart.IsMouseCollider = MouseColliderState.Off;
            controlPointStart.IsAddedToViewer = true;
            controlPointStart.VisibilityGroupName = HelpingElementsVisbilityGroupName;

            SphereObject controlPointEnd = new SphereObject(SecondaryViewer, SplineCurve.ControlPoints.Last(), SplineCurve.ControlPointRadius * 2, false);
            controlPointEnd.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeSideTextObjectStart"));
            controlPointEnd.SerializationDisabled = true;
            controlPointEnd.IsMouseCollider = MouseColliderState.Off;
            controlPointEnd.IsAddedToViewer = true;
            controlPointEnd.VisibilityGroupName = HelpingElementsVisbilityGroupName;

            _splineStartEndPoints.Add(controlPointStart);
            _splineStartEndPoints.Add(controlPointEnd);
        }

        /// <summary>
        /// Moves the cut plane along the current jaw axis.
        /// </summary>
        /// <param name="intensity">Indicates the amount of movement and its direction.</param>
        void MoveCutPlaneAndSplineCurve(double intensity)
        {
            // Shifts the cut plane along the jaw top axis by intensity, whose sign gives the
            // direction.
            if (DicomObject == null)
                return;
            CPlane potentialNewCutPlane = PrimaryCutPlane.GetTranslated(Jaw.ImplantPlanningData.JawAxisTop * intensity);
            MoveCutPlaneAndSplineCurve(potentialNewCutPlane);
        }

        /// <summary>
        /// Moves the cut plane and subsequently the spline curve setting the potential new cut plane equal to the current one.
        /// </summary>
        void MoveCutPlaneAndSplineCurve(CPlane potentialNewCutPlane)
        {
            // Rejects planes that miss the scan's box, so the curve cannot leave the volume along
            // the top axis. When accepted, the curve is re-detected at the new slice in automatic
            // mode, or else shifted onto it.
            if (!DicomObject.BoundingBoxO.Intersect(potentialNewCutPlane))
                return;
            PrimaryCutPlane = potentialNewCutPlane;

            // Handlers that only want a shift clear the backing field around this call.
            if (AutomaticPanoramicCurveDetection)
                ExtractSplineCurve();
            else
                ProjectJawRidgeOntoCurrentPrimaryCutPlane();
            // Redraws at once so the curve follows the plane during drags.
            SecondaryViewer.EnforceDrawNow();
        }

        /// <summary>
        /// Automatically extracts the ridge using the automated jaw ridge extraction algorithm.
        /// </summary>
        public bool ExtractSplineCurve()
        {
            // Detection starts from the scan centre projected onto the cut plane. The result is
            // not stored as the reference, so it is checked against the earlier reference.
            var success = AutoExtractPanoramicCurve(PrimaryCutPlane.projectPoint(DicomObject.GetCenter()), false);

            // Failure or an empty curve falls back to the default arch. A success is stored as an
            // undo step.
            if (!success || SplineCurve == null || SplineCurve.ControlPointCount == 0)
                ResetSplineCurve();
            else
                StoreBackupAndRemoveDuplicates();
            // Both branches then lift the curve onto the cut plane and run the full update.
            ProjectJawRidgeOntoCurrentPrimaryCutPlane();
            ChangedSomething?.Invoke();
            SplineCurveHasChanged();

            return success;
        }

        /// <summary>
        /// Stores a spline backup, while removing previous backups to make the backup operation moderately performant.
        /// </summary>
        void StoreBackupAndRemoveDuplicates()
        {
            // Stores the current state, then removes the entry at the current backup ID for as
            // long as that ID is not the last index.
            SplineCurve.Backup_StoreData();
            while (SplineCurve.Backup_FindBackupID() != SplineCurve.Backup_GetCount() - 1)
                SplineCurve.Backup_RemoveByID(SplineCurve.Backup_FindBackupID());
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Name of the property which has changed.</param>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Sends PropertyChanged with this controller as sender.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Places the patient left and right labels beside the scan box in the cut plane, on either
        /// side along JawAxisLeft. The labels are created once and only moved on later calls.
        /// </summary>
        private void AddSideTagsToDicomBlock()
        {
            if (DicomObject != null)
            {
                // Box built from the scan box corners with the jaw's left and front axes.
                var frontBox = new OBox3(DicomObject.BoundingBoxO.Corners, Jaw.ImplantPlanningData.JawAxisLeft, Jaw.ImplantPlanningData.JawAxisFront);

                double siderightdistance = 0;
                double sidedistance = 0;
                // The ray from the box centre along JawAxisLeft returns the distance to the side
                // of the box.
                var ray = new Ray(frontBox.Center, Jaw.ImplantPlanningData.JawAxisLeft);
                frontBox.IntersectRay(ray, ref sidedistance, ref siderightdistance);

                // Both offsets are 110% of that distance and are applied with opposite signs
                // below. For example, a side 50 units away puts each label 55 units from the
                // centre.
                var leftOffset = Jaw.ImplantPlanningData.JawAxisLeft * siderightdistance * 1.1;
                var rightOffset = Jaw.ImplantPlanningData.JawAxisLeft * siderightdistance * 1.1;
                if (_patientLeftTextObject == null)
                {
                    // Text height is 14 control point radii, so it scales with the volume.
                    _patientLeftTextObject = new TextObject(SecondaryViewer, ConfigBase.Translation["DentalProcessorControls.JawPalneProcessorControl.PatientLeft"], SplineCurve.ControlPointRadius * 14);
                    _patientLeftTextObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeSideTextObjectLeft"));
                    _patientLeftTextObject.SerializationDisabled = true;
                    _patientLeftTextObject.IsMouseCollider = MouseColliderState.Off;
                    _patientLeftTextObject.IsAddedToViewer = true;
                    _patientLeftTextObject.HorizontalAlignment = 0;
                    _patientLeftTextObject.VisibilityGroupName = HelpingElementsVisbilityGroupName;
                }
                // Left is on the positive JawAxisLeft side and right on the negative side.
                // Alignments 0 and 1 make each label extend outwards from its point.
                _patientLeftTextObject.Location = PrimaryCutPlane.projectPoint(DicomObject.BoundingBoxO.Center) + leftOffset;

                if (_patientRightTextObject == null)
                {
                    _patientRightTextObject = new TextObject(SecondaryViewer, ConfigBase.Translation["DentalProcessorControls.JawPalneProcessorControl.PatientRight"], SplineCurve.ControlPointRadius * 14);
                    _patientRightTextObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeSideTextObjectRight"));
                    _patientRightTextObject.SerializationDisabled = true;
                    _patientRightTextObject.IsMouseCollider = MouseColliderState.Off;
                    _patientRightTextObject.IsAddedToViewer = true;
                    _patientRightTextObject.HorizontalAlignment = 1;
                    _patientRightTextObject.VisibilityGroupName = HelpingElementsVisbilityGroupName;
                }
                _patientRightTextObject.Location = PrimaryCutPlane.projectPoint(DicomObject.BoundingBoxO.Center) - rightOffset;
            }

        }
        /// <summary>
        /// Removes both patient side labels and clears the references, so AddSideTagsToDicomBlock
        /// creates new ones next time.
        /// </summary>
        private void RemoveSideTagsFromDicomBlock()
        {
            if (SecondaryViewer != null)
            {
                SecondaryViewer.RemoveObject(_patientLeftTextObject);
                SecondaryViewer.RemoveObject(_patientRightTextObject);
            }
            _patientLeftTextObject = null; _patientRightTextObject = null;

        }

        /// <summary>
        /// Detaches all handlers and helper objects. The main spline stays in ImplantPlanningData,
        /// still added to its viewer, but hidden, inactive and without selection. Dispose(bool)
        /// also removes the curve itself.
        /// </summary>
        public void Dispose()
        {
            // Updating the curve state here records the final curve in the planning data before
            // the controller goes away.
            if (Jaw.ImplantPlanningData != null)
            {
                if (SplineCurve != null)
                {
                    SplineCurve.Visible = false;
                }
                Jaw.ImplantPlanningData.UpdateJawRidgeSplineCurveState();
                Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent -= ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
            }
            if (SplineCurve != null)
            {
                SplineCurve.OnSplineCurveDrawingInterfaceChangedControlPoint -= SplineCurve_OnSplineCurveDrawingInterfaceChangedControlPointEvent;
                SplineCurve.Backup_OnUndoRedoEvent -= Spline_Backup_OnUndoRedoEvent;

                // Clears the selection, so no control point stays selected.
                SplineCurve.CurrentClickTargetObjectSingle = null; // Clear selection
                SplineCurve.IsActive = false;
                SplineCurve.IsAddedToViewer = true;
                SplineCurve.HideControlPoints = true;
            }


            // Helper objects and secondary view handlers exist only when a secondary view was set.
            if (SecondaryView != null)
            {
                if (_panoramaVisualizationBounds != null)
                    SecondaryViewer.RemoveObject(_panoramaVisualizationBounds);

                SecondaryViewer.OnMouseDownObject -= Scene_OnMouseDownObject;
                SecondaryViewer.MouseMove -= Scene_MouseMove;
                SecondaryViewer.MouseUp -= Scene_MouseUp;
                SecondaryViewer.MouseDown -= Scene_MouseDown;

                SecondaryView.RemoveObject(SplineCurve);
                SecondaryView.CurrentMouseWheelMode = ImplantPlanningView.MouseWheelMode.ChangeCutTextureHeight;
                SecondaryView.OnCutRectangleOfAlignedViewMoved -= SecondaryView_OnCutRectangleOfAlignedViewMoved;
                SecondaryView.FlipToggled -= OnSecondaryViewFlipToggled;
                SecondaryViewer.OnBeginFrame -= SecondaryViewer_OnBeginFrame;
                SecondaryView.OnSideScrollingDone -= SecondaryView_OnSideScrollingDone;
                SecondaryView.RemoveJawRidgeSplineCurveControllerMenuItems();
                SecondaryView.IsFlipped = false;

                // Removes the depth handles, start and end markers, translation sphere and side
                // labels, and also detaches the panoramic view handlers.
                ClearJawRidgeDependentObjects();

                // Redraws only when the viewer still holds objects.
                if (SecondaryViewer.ViewerObjects.Count > 0)
                {
                    SecondaryView.UpdateView(true);
                    SecondaryViewer.EnforceDrawNow();
                }

                _panoramaVisualizationBounds = null;
                _secondarySplineCurve = null;
            }
            // The panoramic view handlers are also detached here, because
            // InitSettingsForPanoramaView attaches them even without the branch above.
            RemoveSideTagsFromDicomBlock();
            foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                if (view.IsPanoramic && view.SceneSecondary != null)
                {
                    view.SceneSecondary.OnMouseDownObject -= PanoramicView_MouseDown;
                    view.SceneSecondary.MouseMove -= PanoramicView_MouseMove;
                    view.SceneSecondary.MouseUp -= PanoramicView_MouseUp;
                }
            }
            // NaN hides the cut indicator in every panoramic view.
            UpdateCutIndicatorInPanorama(Vec3.NaN);
        }

        /// <summary>
        /// Empties the bound lines but keeps the canvas for later redraws. The canvas must exist,
        /// so InitializeSplineCurve must have run.
        /// </summary>
        public void ClearPanoramaVisualizationBounds()
        {
            _panoramaVisualizationBounds.Clear();
        }

        /// <summary>
        /// Creates the four half-transparent depth handles once. Later calls return while they
        /// exist, and UpdatePanoramaVisualizationBoundingCurves moves them to the bound line ends.
        /// </summary>
        private void AddPanoramicViewDepthHandles()
        {
            if (_viewDepthHandles != null)
                return;

            _viewDepthHandles = new SphereObject[4];

            // All four start at the control point centre. They are made opaque on hover by the
            // enter and leave handlers.
            for (int i = 0; i < 4; i++)
            {
                _viewDepthHandles[i] = new SphereObject(SecondaryViewer, SplineCurve.ControlPointCenter, SplineCurve.ControlPointRadius * 2, false);
                _viewDepthHandles[i].SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("JawRidgeDefinitionPanoramicBoundsColor"));
                _viewDepthHandles[i].SerializationDisabled = true;
                _viewDepthHandles[i].IsMouseCollider = MouseColliderState.Visible;
                _viewDepthHandles[i].IsAddedToViewer = true;
                _viewDepthHandles[i].VisibilityGroupName = HelpingElementsVisbilityGroupName;
                _viewDepthHandles[i].FlatShadingOnly = true;
                _viewDepthHandles[i].Opacity = 0.5d;
                // Large render and mouse depth offsets for the handles.
                _viewDepthHandles[i].RenderDepthOffset = 1000;
                _viewDepthHandles[i].MouseColliderDepthOffset = 1000;
                _viewDepthHandles[i].OnMouseEnterObject += ViewDepthHandle_OnMouseEnterObject;
                _viewDepthHandles[i].OnMouseLeaveObject += ViewDepthHandle_OnMouseLeaveObject;
            }
        }

        /// <summary>
        /// Disposes the depth handles, clears the bound lines, detaches the panoramic view mouse
        /// handlers and hides the cut indicator there.
        /// </summary>
        public void RemovePanoramicViewDepthIndicators()
        {
            if (_viewDepthHandles != null)
            {
                // Setting the array to null lets AddPanoramicViewDepthHandles create new handles
                // later.
                for (int i = 0; i < _viewDepthHandles.Length; i++)
                    _viewDepthHandles[i].Dispose();
                _viewDepthHandles = null;
            }

            if (_panoramaVisualizationBounds != null)
                _panoramaVisualizationBounds.Clear();

            foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                if (view.IsPanoramic && view.SceneSecondary != null)
                {
                    view.SceneSecondary.OnMouseDownObject -= PanoramicView_MouseDown;
                    view.SceneSecondary.MouseMove -= PanoramicView_MouseMove;
                    view.SceneSecondary.MouseUp -= PanoramicView_MouseUp;
                    // NaN hides the cut indicator in that view.
                    view.PanoramaCutIndicatorPosition = double.NaN;
                }
            }

            if (SecondaryViewer != null && SecondaryViewer.ViewerObjects.Count > 0)
                SecondaryViewer.EnforceDrawNow();
        }

        /// <summary>
        /// Does nothing when no curve exists. Otherwise it runs the normal Dispose and, when asked,
        /// also empties, disposes and detaches the curve from the planning data.
        /// </summary>
        public void Dispose(bool disposeAlsoPanoramicCurve)
        {
            if (SplineCurve == null)
                return;
            Dispose();
            if (disposeAlsoPanoramicCurve)
            {
                // Points are removed one by one from the front until the curve is empty, before
                // the curve is disposed.
                while (SplineCurve.ControlPointCount > 0)
                    SplineCurve.RemoveControlPoint(0);
                SplineCurve.Dispose();
                SplineCurve = null;
            }
        }

        /// <summary>
        /// Removes every helper object that depends on the curve from the secondary viewer. Helpers
        /// are recreated on their next use, since their fields are set to null here.
        /// </summary>
        private void ClearJawRidgeDependentObjects()
        {
            RemovePanoramicViewDepthIndicators();
            if (_splineStartEndPoints.Any())
            {
                foreach (var spline in _splineStartEndPoints)
                    SecondaryViewer.RemoveObject(spline);
                _splineStartEndPoints.Clear();
            }
            if (SecondaryViewer != null)
            {
                SecondaryViewer.RemoveObject(_jawRidgeTranslationSphere);

                SecondaryViewer.RemoveObject(_vestibularTextObject);
                SecondaryViewer.RemoveObject(_oralTextObject);
            }

            _jawRidgeTranslationSphere = null;
            _vestibularTextObject = null;
            _oralTextObject = null;
        }

        /// <summary>
        /// Attaches the drag handlers to every open panoramic view and shows the cut indicator
        /// there. Removing each handler first keeps it attached at most once.
        /// </summary>
        public void InitSettingsForPanoramaView()
        {
            if (SecondaryViewer == null)
                return;

            foreach (var panoramicView in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                if (panoramicView.IsPanoramic)
                {
                    // Only left-button drags that start on a sphere in the panoramic view move the
                    // cut plane.
                    panoramicView.SceneSecondary.OnMouseDownObject -= PanoramicView_MouseDown;
                    panoramicView.SceneSecondary.OnMouseDownObject += PanoramicView_MouseDown;
                    panoramicView.SceneSecondary.MouseMove -= PanoramicView_MouseMove;
                    panoramicView.SceneSecondary.MouseMove += PanoramicView_MouseMove;
                    panoramicView.SceneSecondary.MouseUp -= PanoramicView_MouseUp;
                    panoramicView.SceneSecondary.MouseUp += PanoramicView_MouseUp;

                    UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);
                }
            }

            // Draws the bounds now that panoramic views are known.
            UpdatePanoramaVisualizationBoundingCurves();
        }

        /// <summary>
        /// Moves the cut plane to the plane built from the jaw top axis and zPosition, if that
        /// plane is valid. The curve follows as in MoveCutPlaneAndSplineCurve, and the panorama
        /// indicator is updated.
        /// </summary>
        public void MoveCutPlaneAndSplineCurveToZPosition(double zPosition)
        {
            if (Jaw != null && Jaw.ImplantPlanningData != null)
            {
                CPlane testCutPlane = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, zPosition);
                if (testCutPlane.isValid())
                {
                    MoveCutPlaneAndSplineCurve(testCutPlane);
                    UpdateCutIndicatorInPanorama(testCutPlane.Point);
                }
            }
        }

        /// <summary>
        /// A point is inside only if, mapped to secondary coordinates, it lies in the extended cut
        /// texture box and also in the scan box. When there is no scan, the first test alone
        /// decides.
        /// </summary>
        private bool IsPointOutsideOfSecondaryDicomObject(Vec3 point)
        {
            bool result = true;
            if (SecondaryViewCutTextureBoundingBoxExtended.Contains(TransformToSecondaryCoordinates(point)))
            {
                if (DicomObject != null)
                    result = !DicomObject.BoundingBoxO.Contains(point);
                else
                    result = false;
            }
            return result;
        }


        /// <summary>
        /// Copies the secondary spline's current control points as the revert positions for drags.
        /// It does nothing while the secondary spline is missing.
        /// </summary>
        private void SetPreviousControlPointsList()
        {
            if (_secondarySplineCurve == null)
                return;

            _previousControlPoints.Clear();
            foreach (Vec3 controlPoint in _secondarySplineCurve.ControlPoints)
                _previousControlPoints.Add(controlPoint);
        }

        /// <summary>
        /// Sets the secondary view's flipped state and redraws it. It does nothing without a
        /// secondary view.
        /// </summary>
        public void FlipPerspective(bool perspectiveFlipped)
        {
            if (SecondaryView != null)
            {
                SecondaryView.IsFlipped = perspectiveFlipped;
                SecondaryView.UpdateView(true);
            }
        }

        /// <summary>
        /// Passes the secondary view's flip change on to listeners of FlipToggled.
        /// </summary>
        private void OnSecondaryViewFlipToggled(bool perspectiveFlipped)
        {
            FlipToggled?.Invoke(perspectiveFlipped);
        }

        /// <summary>
        /// Clears the points under the backup lock, so removing points does not create undo steps
        /// before the new points are added.
        /// </summary>
        void ClearSplineCurve()
        {
            using (SplineCurve.GetBackup_TemporarilyDisabledLock())
                SplineCurve.ClearControlPoints();
        }

        /// <summary>
        /// Returns, in world coordinates, the slice position the detector rates best for the ridge,
        /// and updates _jawPositionLocal and _boneDensity on the way.
        /// </summary>
        private Vec3 DetermineCurveCandidateSlice()
        {
            _jawPositionLocal = PanoramicCurveDetector.DetermineJawsLocation(DicomObject);
            if (_jawPositionLocal == Vec3.NaN)
            {
                return Vec3.NaN;
            }

            // Only the rotation part of the world-to-local matrix is applied to the axes, so they
            // stay directions without translation.
            var localFrontDir = DicomObject.MatrixFromWorld.GetDirMatrix() * Jaw.ImplantPlanningData.JawAxisFront;
            var localLeftDir = DicomObject.MatrixFromWorld.GetDirMatrix() * Jaw.ImplantPlanningData.JawAxisLeft;

            int jawRidgeBoneDensity = 0;
            // The detector also reports the bone density at the chosen position, which later
            // detections then use as their threshold.
            var jawRidgePosition = PanoramicCurveDetector.DetermineCurveCandidatePosition(DicomObject, _jawPositionLocal, _zAxisSamplingMargin, localFrontDir, localLeftDir, out jawRidgeBoneDensity);
            _boneDensity = jawRidgeBoneDensity;

            // The local result is turned back into world coordinates for building the cut plane.
            return DicomObject.MatrixToWorld * jawRidgePosition;
        }

        /// <summary>
        /// Automatically extracts the panoramic curve using the panoramic curve detector.
        /// </summary>
        private bool AutoExtractPanoramicCurve(Vec3 jawPositionGlobal, bool storeResult, bool _changeCurrentJawRidge = true)
        {
            // Detects a curve at the given world position and, unless _changeCurrentJawRidge is
            // false, replaces the control points with it. With storeResult, the result also
            // becomes the reference for EvaluateDetectedCurve. Returns false when the position is
            // too far from the jaw or the result is rejected with no recent result to reuse.
            try
            {
                if (Jaw == null || Jaw.ImplantPlanningData == null)
                {
                    return false;
                }

                var localFrontDir = DicomObject.MatrixFromWorld.GetDirMatrix() * Jaw.ImplantPlanningData.JawAxisFront;
                var localLeftDir = DicomObject.MatrixFromWorld.GetDirMatrix() * Jaw.ImplantPlanningData.JawAxisLeft;
                // The position goes into local coordinates, and its z is rounded to a slice of the
                // input image.
                var newJawPositionLocal = DicomObject.MatrixFromWorld * jawPositionGlobal;
                newJawPositionLocal = PanoramicCurveDetector.RoundJawLocalZToInputImage(DicomObject, newJawPositionLocal);
                // Once a reference exists, slices more than 40 from the detected jaw z are
                // refused.
                if (_initiallyDetectedCurve && Math.Abs(_jawPositionLocal.z - newJawPositionLocal.z) > 40)
                {
                    return false;
                }
                else
                {
                    // Maps the slice into the window of 40 below to 40 above the jaw z, giving 0
                    // to 1. For example, jaw z 100 and slice 120 give (120 - 60) / 80 = 0.75.
                    float uniformSliceWidthNormalized = (float)((newJawPositionLocal.z - (_jawPositionLocal.z - 40)) / 80);

                    // Asks for AutoPanoramaCurvePoints points using the current bone density
                    // threshold.
                    var result = PanoramicCurveDetector.DetectPanoramicCurve(DicomObject, localFrontDir, localLeftDir, newJawPositionLocal, uniformSliceWidthNormalized, AutoPanoramaCurvePoints, _boneDensity);
                    // An invalid result, or one that fails the comparison with the reference, is
                    // replaced by the previous result when that one was taken within 5 slices.
                    // Otherwise the call fails.
                    if (!result.isValid || !EvaluateDetectedCurve(result.panoramicCurve, result.length))
                    {
                        if (_previouslyDetectedResult.isValid && Math.Abs(newJawPositionLocal.z - _previouslyDetectedCurvePositionZ) < 5)
                        {
                            //use previously detected result
                            result = _previouslyDetectedResult;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Only results accepted on their own become the fallback for nearby
                        // slices.
                        _previouslyDetectedCurvePositionZ = newJawPositionLocal.z;
                        _previouslyDetectedResult = result;
                    }

                    // Reused fallback results can be stored as the reference too.
                    if (storeResult)
                    {
                        _initiallyDetectedCurve = result.isValid;
                        _initiallyDetectedCurveLength = result.length;
                        _initiallyDetectedCurvePoints = result.panoramicCurve;
                    }

                    if (_changeCurrentJawRidge && SplineCurve != null)
                    {
                        ClearSplineCurve();
                        for (int i = 0; i < result.panoramicCurve.Count; i++)
                        {
                            // Detected points are in local coordinates and are turned back into
                            // world positions, each with the z axis as its direction.
                            SplineCurve.AddControlPoint(DicomObject.MatrixToWorld * result.panoramicCurve[i], Vec3.AxisZ);
                        }
                        // Refreshes the revert list to the new point count.
                        SetPreviousControlPointsList();
                    }
                }

            }
            catch (Exoception ex)
            {
                ExoceptionHandler.ShowErrorMessage(ex, null);
            }
            return true;
        }

        /// <summary>
        /// Compares a new detection with the stored reference curve in XY and returns false for
        /// results that look wrong. Without a reference, everything passes. It reads indices 0, 3
        /// and 6, so both curves need at least seven points and the new one at least as many as the
        /// reference.
        /// </summary>
        private bool EvaluateDetectedCurve(List<Vec3> panoramicCurvePoints, float panoramicCurvelength)
        {
            if (!_initiallyDetectedCurve)
            {
                return true;
            }
            //Compare first to current and reject false results
            double deviationToInitialCurve = 0;
            // Sum of the XY distances between points with the same index. A total above 200 is
            // rejected.
            for (int i = 0; i < _initiallyDetectedCurvePoints.Count; i++)
            {
                deviationToInitialCurve += Math.Sqrt(Math.Pow(panoramicCurvePoints[i].x - _initiallyDetectedCurvePoints[i].x, 2) + Math.Pow(panoramicCurvePoints[i].y - _initiallyDetectedCurvePoints[i].y, 2));
            }

            if (deviationToInitialCurve > 200)
                return false;

            // Vectors from the ends (0 and 6) towards the middle point (3), made unit length, for
            // the reference (B) and the new curve (P).
            Vec3 leftB = new Vec3(_initiallyDetectedCurvePoints[3].x - _initiallyDetectedCurvePoints[0].x, _initiallyDetectedCurvePoints[3].y - _initiallyDetectedCurvePoints[0].y, 0);
            Vec3 rightB = new Vec3(_initiallyDetectedCurvePoints[3].x - _initiallyDetectedCurvePoints[6].x, _initiallyDetectedCurvePoints[3].y - _initiallyDetectedCurvePoints[6].y, 0);
            Vec3 leftP = new Vec3(panoramicCurvePoints[3].x - panoramicCurvePoints[0].x, panoramicCurvePoints[3].y - panoramicCurvePoints[0].y, 0);
            Vec3 rightP = new Vec3(panoramicCurvePoints[3].x - panoramicCurvePoints[6].x, panoramicCurvePoints[3].y - panoramicCurvePoints[6].y, 0);

            leftB.Normalize();
            rightB.Normalize();
            leftP.Normalize();
            rightP.Normalize();

            // The sum of two unit leg vectors points along the bisector of the angle at the middle
            // point, showing which way the arch opens.
            var directionB = leftB + rightB;
            var directionP = leftP + rightP;
            // Inner angle between the two legs of the new curve, used with the bisector directions
            // in the bend filter below.
            var angleP = leftP.CalculateInnerAngle(rightP);

            //Filter false curves with wrong length
            if (_initiallyDetectedCurveLength * 0.45 > panoramicCurvelength)
            {
                // Reached when the new curve is shorter than 45% of the reference length. For
                // example, with a reference length of 100, anything below 45 is rejected.
                return false;
            }

            //Filter sharp bends
            if (angleP < 2.6f && directionB.Normalize() && directionP.Normalize() && directionB.CalculateInnerAngle(directionP) > 0.5f)
            {
                // Reached when the new curve's legs meet at an inner angle below 2.6 and its
                // bisector differs from the reference's by more than 0.5.
                return false;
            }

            // Second check that does not depend on index alignment: each new point adds its
            // distance to the nearest reference point.
            double deviation = 0;

            for (int i = 0; i < panoramicCurvePoints.Count; i++)
            {
                List<double> deviationPartial = new List<double>();
                for (int j = 0; j < _initiallyDetectedCurvePoints.Count; j++)
                {

                    deviationPartial.Add(Math.Sqrt(Math.Pow(panoramicCurvePoints[i].x - _initiallyDetectedCurvePoints[j].x, 2) + Math.Pow(panoramicCurvePoints[i].y - _initiallyDetectedCurvePoints[j].y, 2)));
                }
                // After sorting, the first entry is the nearest reference point's distance.
                deviationPartial.Sort();
                deviation += deviationPartial[0];
            }

            // A total nearest-point distance above 125 rejects the result.
            if (deviation > 125)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the cut indicator in the panorama.
        /// </summary>
        public void UpdateCutIndicatorInPanorama(Vec3 position)
        {
            // Each panoramic view gets the secondary z of the position as its indicator position.
            // NaN or infinite input hides the indicator.
            foreach (var panoramicView in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                if (panoramicView.IsPanoramic)
                {
                    panoramicView.PanoramaCutIndicatorPosition = position.isNaN_Or_Infinity ? double.NaN : panoramicView.GetSecondaryCoordinate(position).z;
                }
            }
        }

        #region Event Handler

        /// <summary>
        /// Handles events when a curve point was added or removed - this is usually when innerly shifted because of a cut plane movement.
        /// </summary>
        private void SplineCurve_OnSplineCurveDrawingInterfaceChangedControlPointEvent(SplineCurveDrawingInterface drawInterface, int controlPointID, ControlPointEventType eventType)
        {
            if (Jaw == null)
                return;

            // Keeps _previousControlPoints aligned by index when a point is inserted in the
            // secondary spline.
            if (eventType == ControlPointEventType.Insert && drawInterface == _secondarySplineCurve)
            {
                _previousControlPoints.Insert(controlPointID, drawInterface.GetControlPoint(controlPointID));
            }

            // A moved secondary point that leaves the allowed region is put back at its last
            // accepted position, and an accepted move is recorded. Setting the point back raises
            // this event again, and that second event finds the point inside.
            if (eventType == ControlPointEventType.Set && drawInterface == _secondarySplineCurve)
            {
                Vec3 controlPoint = drawInterface.GetControlPoint(controlPointID);
                if (IsPointOutsideOfSecondaryDicomObject(controlPoint))
                {
                    drawInterface.SetControlPoint(controlPointID, _previousControlPoints[controlPointID]);
                }
                else
                {
                    _previousControlPoints[controlPointID] = controlPoint;
                }
            }

            // Unless projection editing is switched on, a point off the cut plane is moved onto it
            // along the normal. The flag is true during that SetControlPoint, so the event it
            // raises skips this step, and it is then cleared again.
            if (!SplineProjectionControlPointEditing)
            {
                Vec3 point = drawInterface.GetControlPoint(controlPointID);
                var distance = PrimaryCutPlane.distanceTo(point);
                if (Math.Abs(distance) > 0)
                {
                    SplineProjectionControlPointEditing = true;
                    drawInterface.SetControlPoint(controlPointID, point - PrimaryCutPlane.Normal * (distance));
                    SplineProjectionControlPointEditing = false;
                }
            }
            ChangedSomething?.Invoke();
            // Main spline changes only update views, with no planning data update. Secondary
            // changes are copied to the main spline first and mark a user edit for Scene_MouseUp.
            if (drawInterface == SplineCurve)
            {
                SplineCurveHasChanged(false);
            }
            else
            {
                SecondarySplineChangedControlPoint(drawInterface);
            }
        }

        private void Spline_Backup_OnUndoRedoEvent(ViewerObject obj)
        {
            if (Jaw == null)
                return;

            // A restored backup may sit at another depth, so the whole curve is shifted until its
            // first point lies on the cut plane, without the z-fighting lift. The translation
            // sphere must already exist here.
            Vec3 projectionOfClickedPointAlongViewDirection = -PrimaryCutPlane.Normal * PrimaryCutPlane.distanceTo(SplineCurve.ControlPoints[0]);
            SplineCurve.TransformCurve(Matrix4.Translation(projectionOfClickedPointAlongViewDirection));
            _jawRidgeTranslationSphere.Location = SplineCurve.ControlPointCenter;

            SplineCurveHasChanged();
            SetPreviousControlPointsList();
        }
        #endregion

        #region Mouse Event Handler
        /// <summary>
        /// Starts a drag of the whole curve on a left click on the translation sphere, or a
        /// thickness drag on a left click on a depth handle.
        /// </summary>
        public void Scene_OnMouseDownObject(ViewerMouseEventArgs viewerMouseEventArgs)
        {
            // Events already handled elsewhere, or without hit part information, are ignored.
            if (viewerMouseEventArgs == null || viewerMouseEventArgs.IgnoreFurtherEvents || viewerMouseEventArgs.ObjectPartInfo == null)
                return;

            if (viewerMouseEventArgs.MouseEventArgs.Button == MouseButtons.Left)
            {
                if (viewerMouseEventArgs.ViewerObject == _jawRidgeTranslationSphere)
                {
                    _clickedTranslationSphere = true;
                }

                if (_viewDepthHandles != null && _viewDepthHandles.Any(h => h == viewerMouseEventArgs.ViewerObject))
                {
                    _clickedViewDepthHandle = viewerMouseEventArgs.ViewerObject as SphereObject;


                    // The secondary spline is made inactive under the backup lock, so the
                    // thickness drag does not also edit its control points and creates no undo
                    // step. Scene_MouseUp makes it active again.
                    using (_secondarySplineCurve.GetBackup_TemporarilyDisabledLock())
                    {
                        _secondarySplineCurve.IsActive = false;
                    }

                    // Handles 0 and 1 belong to the first end of the curve and 2 and 3 to the
                    // last, so the end segment there gives the drag direction.
                    var topPointActive = _viewDepthHandles.Take(2).Any(h => h == _clickedViewDepthHandle);
                    var controlPoint = SplineCurve.ControlPoints[topPointActive ? 0 : SplineCurve.ControlPointCount - 1];
                    var otherPoint = SplineCurve.ControlPoints[topPointActive ? 1 : SplineCurve.ControlPointCount - 2];
                    // Direction of the end segment, pointing towards the curve's end point.
                    _projectionVector = new LineSegment(otherPoint, controlPoint).Direction;
                    // Rotated 90 degrees in XY, (x, y) to (-y, x), so it points across the curve
                    // like the thickness offset. For example, (1, 0, 0) becomes (0, 1, 0).
                    _projectionVector = new Vec3(-_projectionVector.y, _projectionVector.x, _projectionVector.z);
                }
            }
        }

        /// <summary>
        /// Ends the drags started in the secondary viewer.
        /// </summary>
        private void Scene_MouseUp(object sender, MouseEventArgs e)
        {
            var rightMouseButtonPressed = e.Button == MouseButtons.Right;
            // A right-button release, after the view was moved with the right button, repeats the
            // move at the current plane with the normal detection setting, which re-detects or
            // projects the curve.
            if (rightMouseButtonPressed)
            {
                MoveCutPlaneAndSplineCurve(PrimaryCutPlane);
                UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);
                _rightMouseDownScene = false;
            }

            // A finished drag of the translation sphere, or of a control point with the left
            // button, stores an undo step and turns automatic detection off. Otherwise the next
            // plane move would replace the manual edit.
            if (_clickedTranslationSphere || (_secondarySplineControlPointMovedByUser && !rightMouseButtonPressed))
            {
                StoreBackupAndRemoveDuplicates();
                AutomaticPanoramicCurveDetection = false;
            }
            _clickedTranslationSphere = false;
            _secondarySplineControlPointMovedByUser = false;

            // After a thickness drag, the handle returns to half opacity, the secondary spline
            // becomes active again, and all views update once.
            if (_clickedViewDepthHandle != null)
            {
                _clickedViewDepthHandle.Opacity = 0.5;
                _clickedViewDepthHandle = null;
                // Reactivating under the backup lock keeps this state change out of the undo
                // history.
                using (_secondarySplineCurve.GetBackup_TemporarilyDisabledLock())
                {
                    _secondarySplineCurve.IsActive = true;
                }
                SplineCurveHasChanged();
            }
        }

        /// <summary>
        /// Moves the control points of the spline along the current spline normal, using the ray direction ("view direction") to determine the translation distance.
        /// </summary>
        public void Scene_MouseMove(object sender, MouseEventArgs e)
        {
            // With the left button held, this moves the whole curve while the translation sphere
            // is dragged, or changes the panorama thickness while a depth handle is dragged.
            if (e.Button == MouseButtons.Left)
            {
                if (_clickedTranslationSphere)
                {
                    // A sphere that stopped taking mouse input ends the drag.
                    if (_jawRidgeTranslationSphere.IsMouseCollider == MouseColliderState.Off)
                    {
                        _clickedTranslationSphere = false;
                        return;
                    }

                    Vec3 translationSpherePosition = Vec3.NaN;
                    // Where the mouse ray meets the cut plane. If it misses, the position stays
                    // NaN and ManipulateSplineCurve ignores the NaN translation.
                    SecondaryViewer.MouseRay.Intersect(PrimaryCutPlane, ref translationSpherePosition);
                    translationSpherePosition -= _jawRidgeTranslationSphere.Location;
                    // The offset from the sphere to the hit point moves every control point, so
                    // the sphere ends up under the mouse unless the bounds check refuses the move.
                    ManipulateSplineCurve(translationSpherePosition);

                    // Re-centred because the curve may not have moved.
                    _jawRidgeTranslationSphere.Location = SplineCurve.ControlPointCenter;

                    ChangedSomething?.Invoke();
                }
                if (_clickedViewDepthHandle != null)
                {
                    if (_clickedViewDepthHandle.IsMouseCollider == MouseColliderState.Off)
                    {
                        _clickedViewDepthHandle = null;
                        return;
                    }

                    // A zero result means the mouse ray missed the cut plane, and that frame is
                    // skipped.
                    Vec3 mousePosition = Vec3.Zero;
                    SecondaryViewer.MouseRay.Intersect(PrimaryCutPlane, ref mousePosition);
                    if (mousePosition != Vec3.Zero)
                    {
                        // Thickness is kept between 1 and the slider maximum from the settings.
                        int min = 1; //default value as well
                        int max = ApplicationSettingsProviderImplantPlanning.Instance.PanoramaCurveThicknessSliderMaxValue;

                        // Mouse and handle positions are reduced to their components along
                        // _projectionVector, so only movement across the curve counts.
                        var projectedPosition = _projectionVector * (mousePosition.Length * mousePosition.CalculateInnerAngleCos(_projectionVector));
                        var projectedHandle = _projectionVector * (_clickedViewDepthHandle.Location.Length * _clickedViewDepthHandle.Location.CalculateInnerAngleCos(_projectionVector));
                        // Distance at the start of this move, used to decide which direction of
                        // thickness change helps.
                        var initialDistance = projectedPosition.distanceTo(projectedHandle);
                        var prevDistance = initialDistance;
                        var currentDistance = prevDistance;
                        bool firstIteration = true;
                        bool sizeChanged = false;

                        // Searches the thickness that puts the handle nearest the mouse, one unit
                        // at a time. The first step is +1. If that moves the handle away, the
                        // direction flips and the thickness drops. Steps continue while the
                        // distance keeps shrinking and the thickness stays in range.
                        while (PanoramaThickness >= min && PanoramaThickness <= max && prevDistance >= currentDistance)
                        {
                            // Steps +1 while still growing and not at the maximum, or -1 while
                            // shrinking and not at the minimum. At a limit, the loop ends once a
                            // change has happened.
                            if (!firstIteration && PanoramaThickness != min || firstIteration && PanoramaThickness != max)
                                PanoramaThickness += firstIteration ? 1 : -1;
                            else if (sizeChanged)
                                break;

                            EvaluatePanoramaWidthAndCurveChange();

                            // Checks only after the first step whether the chosen direction was
                            // right.
                            if (!sizeChanged)
                            {
                                // Starting at the maximum, the first step could not grow, so one
                                // step down is tried. If that is worse, the thickness is restored
                                // and the search ends. Otherwise shrinking continues.
                                if (PanoramaThickness == max)
                                {
                                    PanoramaThickness -= 1;
                                    EvaluatePanoramaWidthAndCurveChange();
                                    if (currentDistance > initialDistance)
                                    {
                                        PanoramaThickness += 1;
                                        EvaluatePanoramaWidthAndCurveChange();
                                        break;
                                    }
                                    else
                                    {
                                        firstIteration = false;
                                    }
                                }
                                // Growing moved the handle away, so the step is undone and one
                                // more is taken down: 2 units in all, or 1 just above the minimum.
                                // For example, 10 goes to 11 and then to 9.
                                if (currentDistance > initialDistance)
                                {
                                    firstIteration = false;
                                    int subtrValue = PanoramaThickness == min + 1 ? 1 : 2;
                                    PanoramaThickness += -subtrValue;
                                    EvaluatePanoramaWidthAndCurveChange();
                                }
                            }
                            sizeChanged = true;
                        }
                        // The loop stops after a step that made the distance larger, and this
                        // undoes that last step in the current direction.
                        if (prevDistance < currentDistance)
                            PanoramaThickness += firstIteration ? -1 : 1;

                        // A full update of the dependent views happens only once, after the
                        // search. The steps above refresh only the bound lines and handle
                        // positions.
                        EvaluatePanoramaWidthAndCurveChange(true);

                        // Refreshes the bound lines, which moves the handles, then shifts the
                        // current distance into prevDistance and measures the new one. The loop
                        // condition compares the two.
                        void EvaluatePanoramaWidthAndCurveChange(bool full = false)
                        {
                            if (full)
                            {
                                ImplantPlanningHelper.UpdateSplineDependentViews();
                                UpdateJawRidgeDependentsObjectPositions(false);
                            }
                            else
                            {
                                UpdatePanoramaVisualizationBoundingCurves();
                            }
                            projectedHandle = _projectionVector * (_clickedViewDepthHandle.Location.Length * _clickedViewDepthHandle.Location.CalculateInnerAngleCos(_projectionVector));
                            prevDistance = currentDistance;
                            currentDistance = projectedPosition.distanceTo(projectedHandle);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs once on the first frame of the secondary viewer, when the viewer can place the
        /// helper objects, and then removes itself.
        /// </summary>
        private void SecondaryViewer_OnBeginFrame(Viewer viewer)
        {
            UpdateJawRidgeDependentsObjectPositions();
            SecondaryViewer.OnBeginFrame -= SecondaryViewer_OnBeginFrame;
        }

        /// <summary>
        /// Follows a move of the cut rectangle in another view. The new plane passes through the
        /// first control point projected onto the plane at the sender's centre.
        /// </summary>
        private void SecondaryView_OnCutRectangleOfAlignedViewMoved(ImplantPlanningView sender, double movementIntensity)
        {
            // The inner plane through the sender's centre only supplies the projection of the
            // first control point, which then defines the cut plane.
            CPlane destination = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, new CPlane(Jaw.ImplantPlanningData.JawAxisTop, sender.SecondaryCenter).projectPoint(SplineCurve.ControlPoints[0]));
            bool prevPanoramicDetection = _automaticPanoramicCurveDetection;
            // The curve is first only shifted, with detection held off.
            _automaticPanoramicCurveDetection = false;
            MoveCutPlaneAndSplineCurve(destination);
            _automaticPanoramicCurveDetection = prevPanoramicDetection;
            // Without a right-button drag in the secondary scene, detection runs at once. During
            // such a drag, Scene_MouseUp does it on release.
            if (!_rightMouseDownScene)
            {
                MoveCutPlaneAndSplineCurve(PrimaryCutPlane);//recalculates potential outlier in new position
                UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);
            }
        }

        /// <summary>
        /// After the secondary view was scrolled sideways, any sphere or curve control point that
        /// falls outside the extended cut texture box puts the view back at its old centre. The
        /// scene scale is then recomputed.
        /// </summary>
        private void SecondaryView_OnSideScrollingDone(ImplantPlanningView sender, Vec3 oldCenter)
        {
            if (TransformToSecondaryCoordinates == null)
                return;

            // Helper spheres are tested at their world positions.
            foreach (var item in SecondaryViewer.ViewerObjects)
            {
                if (item is SphereObject)
                {
                    // The view is restored once for each object found outside, not once in total.
                    if (!SecondaryViewCutTextureBoundingBoxExtended.Contains(TransformToSecondaryCoordinates(item.Location)))
                    {
                        sender.SecondaryCenter = oldCenter;
                        sender.UpdateView(true);
                    }
                }
                // Curve points are first mapped from the sender's secondary to primary
                // coordinates, then tested in this controller's secondary coordinates.
                SplineCurveDrawingInterface curve = item as SplineCurveDrawingInterface;
                if (curve != null)
                {
                    foreach (Vec3 controlPoint in curve.ControlPoints)
                    {
                        if (!SecondaryViewCutTextureBoundingBoxExtended.Contains(TransformToSecondaryCoordinates(sender.GetPrimaryCoordinate(controlPoint))))
                        {
                            sender.SecondaryCenter = oldCenter;
                            sender.UpdateView(true);
                        }
                    }
                }

            }
            CalculateSceneScale();
        }

        /// <summary>
        /// Starts a cut plane drag only for left clicks on sphere objects in a scene that belongs
        /// to an open planning view.
        /// </summary>
        private void PanoramicView_MouseDown(ViewerMouseEventArgs args)
        {
            // Found before the null check of args, with null-conditional access so that a null
            // args gives no match.
            var panoramicView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(ipv => ipv.SceneSecondary == args?.ViewerObject?.Viewer);
            if (args == null || panoramicView == null || args.ViewerObject == null || !(args.ViewerObject is SphereObject))
            {
                return;
            }
            // Only left clicks start the drag. The flag is cleared by PanoramicView_MouseUp.
            if (args.Button == MouseButtons.Left)
            {
                _leftButtonPressedInPanorama = true;
            }
        }

        /// <summary>
        /// While a panoramic drag is active, moves the cut plane to the depth under the mouse. The
        /// curve is only shifted during the drag, and PanoramicView_MouseUp re-detects it at the
        /// end.
        /// </summary>
        private void PanoramicView_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_leftButtonPressedInPanorama)
            {
                return;
            }

            if (e.Button == MouseButtons.Left)
            {
                // The first panoramic view is used, not necessarily the one that raised the event.
                var panoramicView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(ipv => ipv.IsPanoramic);

                Vec3 position = Vec3.Zero;
                ((Viewer)panoramicView.SceneSecondary).MouseRay.Intersect(new CPlane(((Viewer)panoramicView.SceneSecondary).MouseRay.Direction, panoramicView.SecondaryCenter), ref position);
                // Zero means the ray missed the plane through the panoramic centre, and the
                // current cut plane point is used instead.
                if (position == Vec3.Zero)
                {
                    position = PrimaryCutPlane.Point;
                }
                // The z of the hit point picks the depth: the panoramic point (0, 0, z) is mapped
                // back to primary coordinates and a plane normal to the jaw top axis is built
                // through it.
                CPlane destination = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, panoramicView.GetPrimaryCoordinate(new Vec3(0, 0, position.z)));
                // The secondary view is re-centred on the new plane, so its cut follows the drag.
                SecondaryView.SecondaryCenter = destination.projectPoint(SecondaryView.SecondaryCenter);

                bool prevPanoramicDetection = _automaticPanoramicCurveDetection;
                // Detection is held off during the drag by writing the backing field, so the
                // stored setting is not changed.
                _automaticPanoramicCurveDetection = false;
                MoveCutPlaneAndSplineCurve(destination);
                _automaticPanoramicCurveDetection = prevPanoramicDetection;
                UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);
            }
        }

        /// <summary>
        /// Ends a panoramic drag, then moves to the current plane again with the normal detection
        /// setting.
        /// </summary>
        private void PanoramicView_MouseUp(object sender, MouseEventArgs e)
        {
            if (!_leftButtonPressedInPanorama)
            {
                return;
            }

            if (e.Button == MouseButtons.Left)
            {
                MoveCutPlaneAndSplineCurve(PrimaryCutPlane);//recalculates potential outlier in new position
                UpdateCutIndicatorInPanorama(PrimaryCutPlane.Point);
                _leftButtonPressedInPanorama = false;
            }
        }

        /// <summary>
        /// Highlights a hovered depth handle by making it opaque. This is skipped while a handle is
        /// dragged, so the dragged one keeps its state.
        /// </summary>
        private void ViewDepthHandle_OnMouseEnterObject(ViewerMouseEventArgs args)
        {
            if (args == null || _clickedViewDepthHandle != null)
            {
                return;
            }
            var sphereArgs = args.ViewerObject;
            sphereArgs.Opacity = 1;
        }

        /// <summary>
        /// Returns a depth handle to half opacity when the mouse leaves it, except during a handle
        /// drag.
        /// </summary>
        private void ViewDepthHandle_OnMouseLeaveObject(ViewerMouseEventArgs args)
        {
            if (args == null || _clickedViewDepthHandle != null)
            {
                return;
            }
            var sphereArgs = args.ViewerObject;
            sphereArgs.Opacity = 0.5f;
        }

        /// <summary>
        /// Reacts to the flag changing in the planning data. The backing field is set directly, so
        /// the value is not written back, and turning it on re-extracts the curve at the current
        /// cut plane.
        /// </summary>
        private void ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged()
        {
            _automaticPanoramicCurveDetection = Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection;
            if(_automaticPanoramicCurveDetection && SplineCurve != null)
            {
                ExtractSplineCurve();
            }
            RaisePropertyChanged(nameof(AutomaticPanoramicCurveDetection));
        }


        /// <summary>
        /// Lets a top view move the cut plane to its own centre, with the curve following, and with
        /// or without detection for just this call. Missing data, an invalid top axis or a view
        /// that is not of type Top leave everything unchanged.
        /// </summary>
        public void MoveCutPlaneAndSplineCurveFromExternal(ImplantPlanningView topView, bool withPanoramicCurveDetection = false)
        {

            if (Jaw == null || Jaw.ImplantPlanningData == null || SplineCurve == null || Jaw.ImplantPlanningData.JawAxisTop.isNaN_Or_Infinity || Jaw.ImplantPlanningData.JawAxisTop.isZeroVector || topView == null || topView.ImplantPlanningViewType != ImplantPlanningViewType.Top)
            {
                return;
            }

            // The plane passes through the first control point projected onto the plane at the top
            // view's centre, as in SecondaryView_OnCutRectangleOfAlignedViewMoved.
            CPlane destination = new CPlane(Jaw.ImplantPlanningData.JawAxisTop, new CPlane(Jaw.ImplantPlanningData.JawAxisTop, topView.SecondaryCenter).projectPoint(SplineCurve.ControlPoints[0]));
            bool prevPanoramicDetection = _automaticPanoramicCurveDetection;
            // The detection flag applies only for this move and is restored afterwards.
            _automaticPanoramicCurveDetection = withPanoramicCurveDetection;

            MoveCutPlaneAndSplineCurve(destination);

            _automaticPanoramicCurveDetection = prevPanoramicDetection;
        }

        #endregion

        /// <summary>
        /// Marks a right-button drag in the secondary scene.
        /// SecondaryView_OnCutRectangleOfAlignedViewMoved then skips detection until Scene_MouseUp
        /// clears the flag.
        /// </summary>
        private void Scene_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                _rightMouseDownScene = true;
            }
        }
    }
}
