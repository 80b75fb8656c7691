/*
 * Builds one implant planning view: a user control whose secondary scene shows the jaw's CT scan
 * and tooth parts from the angle of one view type, linked to a primary scene. The main constructor
 * validates the inputs and wires the secondary view control. It then adds the scans and parts,
 * picks panoramic or planar settings, and subscribes to helper and planning-data events. Custom
 * views also get a draggable cut texture and eight rotation handles. These handles are shown on
 * mouse move, released on mouse up and placed around the cut rectangle and its frame corners by
 * PositionCustomViewHelperObjects. The fields declared here hold the view's camera, cut texture,
 * scrolling and marker state, which the constructor and handlers read and write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib.ImplantPlanning;
using DentalData.ImplantPlanning;
using System.Windows.Controls.Primitives;
using Point = System.Drawing.Point;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : UserControl
    {
        /// <summary>
        /// Gets or sets the current mouse wheel mode.
        /// </summary>
        public MouseWheelMode CurrentMouseWheelMode { get; set; } = MouseWheelMode.ChangeCutTextureHeight;

        double crossectionalangledifference = double.NaN;

        /// <summary>
        /// True if the indicator frame of this instance should be visible.
        /// </summary>
        bool _showIndicatorFrame = true;

        /// <summary>
        /// Factor that inverts the cut plane.
        /// </summary>
        double _invertCutplaneParameter = 1;

        /// <summary>
        /// True if the context menu in the secondary view is disabled.
        /// </summary>
        bool _disableContextMenuInSecondaryView = true;

        /// <summary>
        /// True if the orientation preview is active.
        /// </summary>
        bool _activateOrientationPreview = true;

        /// <summary>
        /// True if the implant is drawn in 3D in the implant cross section views.
        /// </summary>
        private bool _drawImplantInImplantCrossSectionViewIn3DMode = true;

        /// <summary>
        /// Number of horizontal steps if crossline should be drawn.
        /// </summary>
        private int _hSteps = -1;

        /// <summary>
        /// Number of vertical steps if crossline should be drawn.
        /// </summary>
        private int _vSteps = -1;

        /// <summary>
        /// Horizontal step with.
        /// </summary>
        private Vec3 _hStep = Vec3.NaN;

        /// <summary>
        /// Vertical step height
        /// </summary>
        private Vec3 _vStep = Vec3.NaN;

        /// <summary>
        /// Origin of the crossline.
        /// </summary>
        private Vec3 _stepOrigin = Vec3.NaN;

        /// <summary>
        /// Holds the last mouse position while scrolling in the view.
        /// </summary>
        private Point _lastScrollingMousePosition = Point.Empty;

        /// <summary>
        /// Stores the original mouse position on click while scrolling.
        /// </summary>
        private Point _cursorOriginalPosition = Point.Empty;

        /// <summary>
        /// Stores the original local mouse position on click while scrolling.
        /// </summary>
        private Point _cursorOriginalLocalPosition = Point.Empty;

        /// <summary>
        /// True if the scale should be drawn.
        /// </summary>
        bool _drawScale = true;

        /// <summary>
        /// Backup to avoid unnecessary operations
        /// </summary>
        private ImplantPlanningViewArrangement _previousarrangement = ImplantPlanningViewArrangement.Focused;

        /// <summary>
        /// Factor to transform a movemnt in Dicom-CanonicalSectionCutRectanlge to a movement [0, 1] along 3DCurve for CanonicalSectionCutRectanlge movement.
        /// </summary>
        double _splineAttachedCutRectangleMoveFactor = 0.003;

        /// <summary>
        /// Stores the aspect ratio for the cut area.
        /// </summary>
        double _cutTextureWidthToHeightRatio = 1;

        /// <summary>
        /// Stores the height of the cut area.
        /// </summary>
        double _cutTextureHeight = _initialCutTextureHeight;

        /// <summary>
        /// Stores the center position of the second view.
        /// </summary>
        Vec3 _secondaryCenter = Vec3.NaN;

        /// <summary>
        /// Stores the normal look direction of the second view.
        /// </summary>
        Vec3 _secondaryNormal = Vec3.NaN;

        /// <summary>
        /// Stores the up direction of the second view.
        /// </summary>
        Vec3 _secondaryDirectionUp = Vec3.NaN;

        /// <summary>
        /// Stores the type of this view.
        /// Used to determine a frame color by default.
        /// </summary>
        ImplantPlanningViewType _implantPlanningViewType = ImplantPlanningViewType.Front;

        /// <summary>
        /// Stores a color that is used when visualizing the indicator frame.
        /// </summary>
        System.Drawing.Color _assignedColor = System.Drawing.Color.Magenta;

        /// <summary>
        /// Stores the slice thickness of the secondary view scan.
        /// </summary>
        double _secondaryViewSliceThickness = Double.NaN;

        /// <summary>
        /// Backup of the last dicom visualization mode used.
        /// </summary>
        DentalBaseDotNet.VoxelationObject.VisualizationMode _dicomVisualizationMode = (DentalBaseDotNet.VoxelationObject.VisualizationMode)15;

        /// <summary>
        /// Stores the current position of the cut texture.
        /// </summary>
        double _cutTexturePosition = 0.5;

        /// <summary>
        /// List of corners of the primary view.
        /// </summary>
        List<Vec3> _primaryFrameCorners = new List<Vec3>();

        /// <summary>
        /// Stores the current Position of the object that indicates the panorama cut clickable helper object.
        /// </summary>
        double _panoramaCutIndicatorPosition = Double.NaN;

        /// <summary>
        /// Holds the helper objects that visualize a custum clipping plane for this panoramic view that is aligned to the jawridge spline.
        /// </summary>
        public List<ViewerObject> WidgetObjects = new List<ViewerObject>();

        /// <summary>
        /// The world coordinate that has been clicked on with the middle mouse button pressed.
        /// </summary>
        Vec3 _middleMouseDownPosition = Vec3.NaN;

        /// <summary>
        /// The distance in mm moving the mouse from and back to the position on the spline that corresponds to <see cref="_middleMouseDownPosition"/>.
        /// </summary>
        double _splineScrollStepDistance = 1d;

        /// <summary>
        /// Holds the scroll steps since middle mouse down, one for each scroll click. When moving back the the middle mouse down position, the stack is popped.
        /// </summary>
        Stack<double> _backScrollSteps = new Stack<double>();

        /// <summary>
        /// Movement intensity for movements in spline scrolling mode that has been move with in the last processed Mouse Event.
        /// </summary>
        double? _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = 0;

        /// <summary>
        /// Mouse collider states recorded per viewer object while a drag is in progress;
        /// ScenePrimary_MouseUp writes each stored state back to its object and then empties the
        /// dictionary.
        /// </summary>
        private Dictionary<ViewerObject, MouseColliderState> mousecollidersforViewerObjects = new();
        /// <summary>
        /// The eight rotation handles that only Custom views create. Indices 0–3 sit beside the cut
        /// rectangle's edges and 4–7 at its frame corners, as laid out in
        /// PositionCustomViewHelperObjects.
        /// </summary>
        public List<DentalBaseDotNet.ViewerObject> customRotationWidget = new();

        /// <summary>
        /// Unscaled size of the dicom object used in the orientation preview.
        /// </summary>
        Vec3 _orientationPreviewDicomObjectSizeUnscaled = Vec3.NaN;

        Vec3 centeroffset = Vec3.Zero;

        Vec3 previousclickpoint = Vec3.NaN;

        /// <summary>
        /// Loads the XAML content; the full constructor chains to this one through this() so the
        /// secondary view exists before any setup uses it.
        /// </summary>
        public ImplantPlanningView()
        {
            InitializeComponent();
            // The secondary view is taken from the control's resources, so this lookup has to run
            // after InitializeComponent has loaded them.
            secondaryView = (ImplantPlanningViewControl)FindResource("secondaryView");
        }

        /// <summary>
        /// Sets up a view of the given type for the jaw's scans and parts. The order matters: the
        /// secondary scene must be initialized before its colors, objects and events are touched,
        /// and the scans must be added before DicomObject is configured.
        /// </summary>
        public ImplantPlanningView(Scene primaryScene, Jaw jaw, ImplantPlanningViewType type) : this()
        {
            // The view can only be built while the application runs in implant planning mode;
            // otherwise construction fails at once.
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                throw new Exception("Using this class is only allowed in ImplantPlanningMode.");
            }

            // MainViewer is not a valid type for this view and is rejected.
            if (type == ImplantPlanningViewType.MainViewer)
            {
                throw new Exception("Never instantiate an ImplantPlanningView with this type!");
            }

            // A missing scene or jaw throws only under an attached debugger. Otherwise the
            // constructor returns early, leaving a control with just its XAML content and the
            // secondary view resource.
            if (primaryScene == null || jaw == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Primary scene or jaw was null when initializing ImplantPlanningView.");
                }
                return;
            }

            _currentSolidCriticalMode = SolidCriticalMode.RedBlue;
            _implantPlanningViewType = type;
            // The secondary view needs a back reference to this view before its scene is
            // initialized from the primary scene and jaw.
            this.secondaryView.ImplantPlanningView = this;
            this.secondaryView.InitializeSceneViewControl(primaryScene, jaw, true, false, IntPtr.Zero, true);
            // The suppress-draw lock taken from the secondary scene is kept in a field; nothing in
            // this constructor releases it.
            m_SuppressDrawLockDuringInitialization = this.secondaryView.SceneSecondary.GetSuppressDrawLock();
            AssignedColor = ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(type);
            SceneSecondary.BackColor = AssignedColor;
            _secondaryViewControl = new SecondaryViewControl(this, false, false);
            if (!this.secondaryView.UseD3D)
            {
                ((System.Windows.Forms.Integration.WindowsFormsHost)this.secondaryView.SceneContainer).Child = _secondaryViewControl;
            }

            // One slot per view type name minus one, indexed by each type's integer value;
            // MainViewer is skipped in the loop below.
            ViewIntersectionMarkers = new ViewIntesectionMarker[Enum.GetNames(typeof(ImplantPlanningViewType)).Count() - 1];
            foreach (ImplantPlanningViewType implantPlanningView in ListUtils.GetEnumValues<ImplantPlanningViewType>())
            {
                if (implantPlanningView == ImplantPlanningViewType.MainViewer)
                {
                    continue;
                }

                // A view gets no intersection marker for its own type, and panoramic views get
                // none at all; those slots stay null.
                if (implantPlanningView == this.ImplantPlanningViewType || IsPanoramic)
                {
                    ViewIntersectionMarkers[(int)implantPlanningView] = null;
                    continue;
                }

                ViewIntersectionMarkers[(int)implantPlanningView] = new ViewIntesectionMarker(this, implantPlanningView);
            }

            _showViewIntersectionMarkersInSceneSecondary = ViewIntersectionMarkerVisibleByDefault;

            // The panorama intersection marker is switched on only when markers are visible by
            // default and this type is in the ShowPanoramaViewIntersection collection.
            if (_showViewIntersectionMarkersInSceneSecondary && ImplantPlanningViewTypeCollection.ShowPanoramaViewIntersection.Contains(this.ImplantPlanningViewType))
            {
                ShowViewIntersectionMarkerPanoramaSecondary = true;
            }

            _showGrid = ApplicationSettingsProviderImplantPlanning.Instance.SecondaryViewShowGridDefault;

            // add the CTs to the 3D scenes
            if (ImplantPlanningHelper.ForceThisDicomScanToShowInImplantPlanningViews != null)
            {
                // When a scan is forced for all planning views, only that scan is added and the
                // jaw's own head scans are skipped.
                AddObject(ImplantPlanningHelper.ForceThisDicomScanToShowInImplantPlanningViews);
            }
            else
            {
                foreach (DicomScan dicom in jaw.DicomHeadScans)
                {
                    ViewerObject createdVisualizationOfDicomInViewer = this.AddObject(dicom);

                    // In panoramic views each added scan is turned into a panorama: its world
                    // matrix is reset to identity and its visualization set to the type's default.
                    // It is then unrolled along the jaw ridge spline, but only when the jaw has
                    // such a curve.
                    if (IsPanoramic)
                    {
                        DicomScan initializeCreatedVisualizationAsPanorama = createdVisualizationOfDicomInViewer as DicomScan;
                        // The object returned by AddObject is expected to be a DicomScan; a failed
                        // cast throws only under a debugger.
                        if (Debugger.IsAttached && initializeCreatedVisualizationAsPanorama == null)
                        {
                            throw new Exception("Object is no DicomScan.");
                        }

                        initializeCreatedVisualizationAsPanorama.MatrixToWorld = Matrix4.Identity;
                        initializeCreatedVisualizationAsPanorama.VisualizationType = ImplantPlanningHelper.GetDefaultVisualizationModeOfImplantPlanningViewType(this);
                        if (this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                        {
                            initializeCreatedVisualizationAsPanorama.InitPanoramicView(this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve, this.Jaw.ImplantPlanningData.JawAxisTop, this.Jaw.ImplantPlanningData.PanoramaThickness);
                        }

                        // With the panoramic mapping in place, each sphere in the secondary scene
                        // is moved to the secondary coordinate of its primary counterpart. Spheres
                        // without a primary keep their location.
                        foreach (ViewerObject allPlanningObjsInSeconday in SceneSecondary.ViewerObjects)
                        {
                            if (!(allPlanningObjsInSeconday is SphereObject))
                            {
                                continue;
                            }

                            ViewerObject primary = GetPrimary(allPlanningObjsInSeconday);

                            if (primary != null)
                            {
                                allPlanningObjsInSeconday.Location = GetSecondaryCoordinate(primary.Location);
                            }
                        }
                    }
                }
            }

            // Without a debugger attached, a missing DicomObject does not stop construction here.
            if (DicomObject == null && Debugger.IsAttached)
            {
                throw new Exception("No DicomObject found while creating ImplantPlanningView (" + ImplantPlanningViewType.ToString() + ").");
            }

            // add the teeth to the scenes
            foreach (ToothPart part in jaw.AllParts)
            {
                AddObject(part);
            }

            DicomObject.IsoOuterThreshold = 0;
            // Panoramic views copy the black level of the primary scan; all other views use 0. The
            // secondary scan is never a mouse collider.
            DicomObject.XRayBlacklevel = IsPanoramic ? PrimaryDicomObject.XRayBlacklevel : 0;
            DicomObject.IsMouseCollider = MouseColliderState.OFF;
            if (IsPanoramic)
            {
                // Don't show extra frames in main view for panorama views.
                _showIndicatorFrame = false;
                DicomVisualizationMode = ImplantPlanningHelper.GetDefaultVisualizationModeOfImplantPlanningViewType(this);
                // The cut texture of a panoramic view takes the panorama's height instead of the
                // initial cut texture height.
                this._cutTextureHeight = this.PanoramaHeight;
                ImplantPlanningHelper.FocusedImplantChangedEvent += this.FocusedImplantChangedHandling;
            }
            else
            {
                // Non-panoramic views first put the scan into the same mode value that
                // _dicomVisualizationMode starts with. They then take the current slice thickness
                // and the type's default mode and update the implant directions.
                DicomObject.VisualizationType = (DentalBaseDotNet.VoxelationObject.VisualizationMode)15;
                this.SecondaryViewSliceThickness = ImplantPlanningHelper.CurrentSliceThickness;
                DicomVisualizationMode = ImplantPlanningHelper.GetDefaultVisualizationModeOfImplantPlanningViewType(this);
                UpdateImplantDirections();
            }

            // Runs after all scans and parts are added and the visualization mode is chosen, so
            // the secondary scene is set up with the final content.
            InitializeSecondaryScene();
            secondaryView.SetDisplayTitle(secondaryView.DisplayTitleRight, ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(type));
            // Each handler is removed before it is added, so a handler is subscribed at most once
            // per instance even if this code runs again.
            ImplantPlanningHelper.ArrangementOrFocusChangedEvent -= UpdateRulerHeightOffsetInMainWindowHandler;
            ImplantPlanningHelper.ArrangementOrFocusChangedEvent += this.UpdateRulerHeightOffsetInMainWindowHandler;
            ImplantPlanningHelper.OpenImplantPlanningViewEvent -= this.OnOpenImplantPlanningViewEvent;
            ImplantPlanningHelper.OpenImplantPlanningViewEvent += this.OnOpenImplantPlanningViewEvent;
            ImplantPlanningHelper.CloseImplantPlanningViewEvent -= this.OnCloseImplantPlanningViewEvent;
            ImplantPlanningHelper.CloseImplantPlanningViewEvent += this.OnCloseImplantPlanningViewEvent;

            // Freeform movements in either scene go to the implant focus handlers below, which
            // keep the implant cross and axial views in step.
            SceneSecondary.OnViewerFreeformMovement -= SceneSecondary_OnViewerFreeformMovement;
            SceneSecondary.OnViewerFreeformMovement += SceneSecondary_OnViewerFreeformMovement;
            ScenePrimary.OnViewerFreeformMovement -= ScenePrimary_OnViewerFreeformMovement1;
            ScenePrimary.OnViewerFreeformMovement += ScenePrimary_OnViewerFreeformMovement1;

            // The space ruler is marked open exactly when one exists.
            OpenSpaceRuler = SpaceRuler != null;

            // Set through the property, which replaces the field's default of true.
            DisableContextMenuInSecondaryView = false;

            // Custom views make the cut texture in the primary scene draggable. It shares freeform
            // group 801 with the rotation handles and the Custom view markers.
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            {
                this.ShowCutTexture = true;
                this.CutTextureObjectPrimary.IsMouseCollider = MouseColliderState.ON;
                this.CutTextureObjectPrimary.FreeformMovementGroupId = 801;

                // Mouse down and mouse move over both go to the same handler, both on the cut
                // texture and on each rotation handle.
                this.CutTextureObjectPrimary.OnMouseDownObject += Vobj2_OnMouseDownObject;
                this.CutTextureObjectPrimary.OnMouseMoveOverObject += Vobj2_OnMouseDownObject;

                ScenePrimary.MouseUp += ScenePrimary_MouseUp;
                ScenePrimary.MouseMove += ScenePrimary_MouseMove;

                // Custom views subscribe this second primary freeform handler as well, without
                // first removing it.
                ScenePrimary.OnViewerFreeformMovement += this.ScenePrimary_OnViewerFreeformMovement;

                // Eight handles are created, matching the eight positions set in
                // PositionCustomViewHelperObjects. The handle mesh is read from the controls
                // folder only while _rotationControlLoadedOnce is null and is then copied into
                // each handle.
                for (int index = 0; index < 8; ++index)
                {
                    if (_rotationControlLoadedOnce == null)
                    {
                        _rotationControlLoadedOnce = new ViewerObject(ScenePrimary, DentalData.Config.ApplicationSettings.LibDir + "\\controls\\rotationcontrol.off", false, false);
                    }

                    // A rotation control is implemented analog to ImplantPosition.CreateObjects
                    ViewerObject rotationControl = new ViewerObject(ScenePrimary);
                    rotationControl.CopyMeshFrom(_rotationControlLoadedOnce);
                    rotationControl.Visible = true;
                    rotationControl.IsMouseCollider = MouseColliderState.ON;
                    // Handles are helper geometry: excluded from serialization, colored from the
                    // left-right rotation control color, freeformable and pickable.
                    rotationControl.SerializationDisabled = true;
                    rotationControl.ColorDiffuse = DentalData.Config.ColorParams.GetColor("DentalProcessor.RotationControlLeftRight");
                    rotationControl.ColorSpecular = rotationControl.ColorSpecular;
                    rotationControl.ColorAmbient = rotationControl.ColorAmbient;

                    rotationControl.FreeformMovementGroupId = 801;
                    rotationControl.FreeformingAllowed = true;
                    rotationControl.IsAddedToViewer = true;

                    rotationControl.OnMouseDownObject += Vobj2_OnMouseDownObject;

                    rotationControl.OnMouseMoveOverObject += Vobj2_OnMouseDownObject;
                    // The same depth offset of 1000 world units is used for drawing and for mouse
                    // picking, so where a handle is drawn and where it is picked stay together.
                    rotationControl.RenderDepthOffsetInWorldUnits = 1000;
                    rotationControl.MouseColliderDepthOffset = 1000;

                    customRotationWidget.Add(rotationControl);
                }
            }

            // Only types with a nonzero underlying value call AddViewMarker. That method disposes
            // existing markers instead of building new ones when the indicator frame is hidden, as
            // it is for panoramic views.
            if (ImplantPlanningViewType != 0)
            {
                AddViewMarker();
            }

            ShowInvasivePartAs3DSurface = ApplicationSettingsProviderImplantPlanning.Instance.ShowImplantInImplantCrossViewsAs3DSurface;

            // The view starts with the planning data's automatic curve detection setting and
            // follows later changes through the event.
            AutomaticPanoramicCurveDetection = Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection;
            Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent -= ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
            Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent += ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;

            // Only spline-attached views listen for spline state changes and compute their cut
            // rectangle move factor. The null check guards against planning data being absent.
            if (IsSplineAttached)
            {
                if (Jaw?.ImplantPlanningData is not null)
                {
                    Jaw.ImplantPlanningData.OnSplineCurveStateChangedEvent -= ImplantPlanningData_OnSplineCurveStateChangedEvent;
                    Jaw.ImplantPlanningData.OnSplineCurveStateChangedEvent += ImplantPlanningData_OnSplineCurveStateChangedEvent;

                    this.UpdateSplineAttachedCutRectangleMoveFactor();
                }
            }
        }

        /// <summary>
        /// Creates the corner marker mesh once in the primary scene and once in the secondary
        /// scene, colored with the type's default background color, unlit, not pickable and not
        /// serialized. With the indicator frame off it only disposes markers that already exist.
        /// </summary>
        public void AddViewMarker()
        {
            if (!this._showIndicatorFrame)
            {
                if (customViewMarker != null) customViewMarker.Dispose();
                if (customViewMarkerSecondary != null) customViewMarkerSecondary.Dispose();
                return;
            }
            this.customViewMarker = new ViewerObject(this.ScenePrimary, DentalData.Config.ApplicationSettings.LibDir + "\\controls\\cutviewcorner.stl", true, false);
            customViewMarker.ColorDiffuse = ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(ImplantPlanningViewType);
            customViewMarker.SerializationDisabled = true;
            // Custom view markers join freeform group 801 so they can be freeformed with the cut
            // texture and rotation handles.
            if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            {
                customViewMarker.FreeformMovementGroupId = 801;
                customViewMarker.FreeformingAllowed = true;
            }
            customViewMarker.IsMouseCollider = MouseColliderState.OFF;
            customViewMarker.Lighting = false;

            this.customViewMarkerSecondary = new ViewerObject(this.SceneSecondary, DentalData.Config.ApplicationSettings.LibDir + "\\controls\\cutviewcorner.stl", true, false);
            customViewMarkerSecondary.ColorDiffuse = ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(ImplantPlanningViewType);
            customViewMarkerSecondary.SerializationDisabled = true;
            if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            {
                customViewMarkerSecondary.FreeformMovementGroupId = 801;
                customViewMarkerSecondary.FreeformingAllowed = true;
            }
            customViewMarkerSecondary.IsMouseCollider = MouseColliderState.OFF;
            customViewMarkerSecondary.Lighting = false;
        }

        /// <summary>
        /// A freeform movement in the primary scene of an implant cross-section or implant axial
        /// view refocuses the implant in this same view.
        /// </summary>
        private void ScenePrimary_OnViewerFreeformMovement1(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2 || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial)
            {
                this.UpdateImplantFocus(true, true);
            }
        }

        /// <summary>
        /// A freeform movement in the secondary scene refreshes the other open implant views, not
        /// this one. A cross-section view updates the other cross-section view and the axial view,
        /// and the axial view updates both cross-section views.
        /// </summary>
        private void SceneSecondary_OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                // The two cross-section types map onto each other: ImplantCrossSection picks
                // ImplantCrossSection2 and the other way round.
                ImplantPlanningViewType otherCrossView = this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection;
                foreach (ImplantPlanningView implantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (implantPlanningView.ImplantPlanningViewType == otherCrossView || implantPlanningView.ImplantPlanningViewType == DentalHelperLib.ImplantPlanningViewType.ImplantAxial)
                    {
                        implantPlanningView.UpdateImplantFocus(true, true);
                    }
                }
            }
            else if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial)
            {
                foreach (ImplantPlanningView implantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (implantPlanningView.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || implantPlanningView.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                    {
                        implantPlanningView.UpdateImplantFocus(true, true);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the Custom view's rotation handles are shown while the mouse moves over
        /// the primary scene.
        /// </summary>
        private void ScenePrimary_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Vec3 pointOnPlane = Vec3.Zero;
            Ray mouseRay = this.ScenePrimary.MouseRay;
            // The mouse ray is cut with a plane through SecondaryCenter whose normal is the ray's
            // own direction, which gives the ray's point at the depth of the cut rectangle's
            // center.
            mouseRay.Intersect(new CPlane(this.ScenePrimary.MouseRay.Direction, this.SecondaryCenter), ref pointOnPlane);

            double lambdaIn = 0;
            double lambdaOut = 0;

            // We don't want to show corners of rectangle if too far away.

            bool nearbyBox = this.CutTextureObjectPrimary.BoundingBoxO.DistanceTo(pointOnPlane, false) < _rectangleSteps;
            // The handles count as near when that point lies within _rectangleSteps of the cut
            // texture's bounding box, or when the ray hits the box scaled by
            // _limitingFactorSecondaryCenterHeightDistance.
            bool intersectscaledBox = this.CutTextureObjectPrimary.BoundingBoxO.GetScaled(_limitingFactorSecondaryCenterHeightDistance).IntersectRay(this.ScenePrimary.MouseRay, ref lambdaIn, ref lambdaOut);
            // Because && binds tighter than ||, handles show when (cut texture visible or frame
            // shown) and no other freeforming is running and the mouse is near. They also stay
            // visible whenever FreeformingOngoing is true.
            customRotationWidget.ForEach(vo => vo.Visible = (this.CutTextureObjectPrimary.Visible || ShowIndicatorFrame) && !OtherFreeformingOngoing && ((nearbyBox || intersectscaledBox)) || FreeformingOngoing);
        }

        /// <summary>
        /// Ends a left or middle button drag: right button releases are ignored. The others restore
        /// the scene settings and per-object collider states saved for the drag.
        /// </summary>
        private void ScenePrimary_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                return;
            }

            OtherFreeformingOngoing = false;
            this.CutTextureObjectPrimary.FreeformingAllowed = false;
            // Saved freeform settings and polygon selection mode are restored only when a backup
            // was made, and each flag is reset so a second mouse up restores nothing.
            if (freeformSettingsBackupMade)
            {
                ScenePrimary.FreeformSettings = freeformBackup;
                freeformSettingsBackupMade = false;
            }
            if (polygonSelectionModeBackupMade)
            {
                ScenePrimary.PolygonSelectionMode = polygonSelectionModeBackup;
                polygonSelectionModeBackupMade = false;
            }
            // Freeforming is switched off again for the cut texture and every handle after each
            // release.
            customRotationWidget.ForEach(crw => crw.FreeformingAllowed = false);

            // Only objects still present in the primary scene get their saved collider state back;
            // the dictionary is cleared afterwards either way.
            foreach (var vo in ScenePrimary.ViewerObjects)
            {
                if (mousecollidersforViewerObjects.ContainsKey(vo))
                {
                    vo.IsMouseCollider = mousecollidersforViewerObjects[vo];
                }
            }

            mousecollidersforViewerObjects.Clear();
            FreeformingOngoing = false;
        }

        /// <summary>
        /// Places the eight rotation handles around the cut rectangle and then refreshes the Custom
        /// view markers. Each handle's matrix uses axes scaled to len 0.5.
        /// </summary>
        private void PositionCustomViewHelperObjects()
        {
            // Handles are placed only when the list exists and holds more than three entries.
            if (this.customRotationWidget != null && customRotationWidget.Count > 3)
            {
                for (int ii = 0; ii < 8; ii++)
                {
                    double len = 0.5;
                    var rotationControl = customRotationWidget.ElementAt(ii);

                    // Handles 0 and 1 sit above and below the rectangle along
                    // SecondaryDirectionUp, with f flipping the side and the x axis. For example,
                    // with CutTextureHeight 40, handle 0 sits 40/2 + 5 = 25 units above
                    // SecondaryCenter and handle 1 sits 25 units below it.
                    if (ii < 2)
                    {
                        int f = ii < 1 ? 1 : -1;
                        rotationControl.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(SecondaryDirectionRight.GetNormalized() * len * f, SecondaryNormal.GetNormalized() * len, (SecondaryDirectionRight * f).Cross(SecondaryNormal).GetNormalized() * len, SecondaryCenter + SecondaryDirectionUp * f * (CutTextureHeight / 2 + 5));
                    }
                    else if (ii < 4)
                    {
                        // Handles 2 and 3 sit on the left and right along SecondaryDirectionRight,
                        // at half the cut texture width plus 5 units from the center; f = 1 gives
                        // the left side.
                        int f = ii < 3 ? 1 : -1;
                        rotationControl.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(SecondaryDirectionUp.GetNormalized() * len * f, SecondaryNormal.GetNormalized() * len, (SecondaryDirectionUp * f).Cross(SecondaryNormal).GetNormalized() * len, SecondaryCenter - SecondaryDirectionRight * f * (CutTextureWidth / 2 + 5));
                    }
                    else
                    {
                        // Handles 4 to 7 sit at the frame corners. Each one's direction points
                        // diagonally outward from its corner, starting with right plus up for
                        // handle 4, and its normal is chosen to match.
                        Vec3 direction = SecondaryDirectionRight + SecondaryDirectionUp;
                        Vec3 normal = -(SecondaryDirectionUp + SecondaryDirectionUp.Cross(SecondaryNormal));

                        if (ii == 5)
                        {
                            normal = -(SecondaryDirectionUp + SecondaryDirectionUp.Cross(-SecondaryNormal));
                            direction = SecondaryDirectionRight - SecondaryDirectionUp;
                        }

                        if (ii == 6)
                        {
                            normal = (SecondaryDirectionUp + SecondaryDirectionUp.Cross(SecondaryNormal));
                            direction = -SecondaryDirectionRight - SecondaryDirectionUp;
                        }

                        if (ii == 7)
                        {
                            normal = (SecondaryDirectionUp + SecondaryDirectionUp.Cross(-SecondaryNormal));
                            direction = -SecondaryDirectionRight + SecondaryDirectionUp;
                        }

                        // k maps handles 4–7 to PrimaryFrameCorners indices 0–3. Each handle is
                        // pushed twice its diagonal direction away from the corner, with its x
                        // axis along the negated SecondaryNormal.
                        int k = ii - 4;
                        rotationControl.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(-SecondaryNormal.GetNormalized() * len, normal.GetNormalized() * len, -SecondaryNormal.Cross(normal).GetNormalized() * len, PrimaryFrameCorners[k] + direction * 2);
                    }
                }
            }
            // The view markers are updated even when no handles were placed.
            UpdateCustomViewMarkers();
        }
    }
}
