/*
 * Hosts one secondary implant-planning view that shows a slice or panorama of the jaw's DICOM scan
 * next to the main 3D scene, which is called the primary scene. The typed constructor builds the
 * secondary scene from the primary scene and jaw, copies the DICOM scans and tooth parts into it,
 * and sets up intersection markers, visualization modes and shared helper events. For the Custom
 * view type it also makes the cut texture draggable in the primary scene and adds eight rotation
 * widgets. Mouse-move and mouse-up handlers in the primary scene show those widgets and restore
 * the state changed during a drag. Freeform movement handlers pass implant focus updates between
 * the cross-section views and the axial view.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Application = System.Windows.Application;
using Color = System.Drawing.Color;
using DataSelection = DentalData.DataSelection;
using Image = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using TextAlignment = DentalBaseDotNet.TextAlignment;
using UserControl = System.Windows.Controls.UserControl;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Loads the XAML and fetches the secondaryView resource; the typed constructor chains
        /// here, so secondaryView exists before any other setup uses it.
        /// </summary>
        public ImplantPlanningView()
        {
            InitializeComponent();
            secondaryView = (ImplantPlanningViewControl)FindResource("secondaryView");
        }

        /// <summary>
        /// Throws unless ImplantPlanningMode is on and the type is not MainViewer. A null scene or
        /// jaw throws only under a debugger; otherwise the constructor returns with nothing beyond
        /// the XAML set up. The later steps depend on their order: the scans are added before
        /// DicomObject is configured, and the DICOM settings come before InitializeSecondaryScene.
        /// </summary>
        public ImplantPlanningView(Scene primaryScene, Jaw jaw, ImplantPlanningViewType type)
            : this()
        {
            if (!Config.ApplicationSettings.ImplantPlanningMode) throw new Exception("Using this class is only allowed in ImplantPlanningMode.");
            if (type == ImplantPlanningViewType.MainViewer) throw new Exception("Never instantiate an ImplantPlanningView with this type!");
            if (primaryScene == null || jaw == null)
            {
                if (Debugger.IsAttached) throw new Exception("Primary scene or jaw was null when initializing ImplantPlanningView.");
                return;
            }

            _dicomBrightnessContrastHelper = new DicomBrightnessContrastHelper(jaw);
            _currentSolidCriticalMode = SolidCriticalMode.RedBlue;
            _implantPlanningViewType = type;
            secondaryView.ImplantPlanningView = this;
            secondaryView.InitializeSceneViewControl(primaryScene, jaw, true, false, 0, true);
            m_SuppressDrawLockDuringInitialization = secondaryView.SceneSecondary.GetSuppressDrawLock();

            AssignedColor = ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(type);
            SceneSecondary.BackColor = AssignedColor;
            _secondaryViewControl = new SecondaryViewControl(this, false, false);

            // Without D3D the scene container is a WindowsFormsHost, and the WinForms
            // SecondaryViewControl becomes its child.
            if (!secondaryView.UseD3D) ((WindowsFormsHost)secondaryView.SceneContainer).Child = _secondaryViewControl;

            // There is one slot per enum name except MainViewer, indexed by (int)viewtype. Every
            // value other than MainViewer must therefore lie below the array length; with six
            // names, for example, the five other values must be 0 to 4.
            ViewIntersectionMarkers = new ViewIntesectionMarker[Enum.GetNames(typeof(ImplantPlanningViewType)).Length - 1];
            foreach (ImplantPlanningViewType viewtype in ListUtils.GetEnumValues<ImplantPlanningViewType>())
            {
                if (viewtype == ImplantPlanningViewType.MainViewer) continue;
                // A view gets no marker for its own type, and a panoramic view gets no markers at
                // all. Those slots stay null, so readers of the array must check for null.
                if (viewtype == this.ImplantPlanningViewType || IsPanoramic) ViewIntersectionMarkers[(int)viewtype] = null;
                else ViewIntersectionMarkers[(int)viewtype] = new ViewIntesectionMarker(this, viewtype);
            }
            _showViewIntersectionMarkersInSceneSecondary = ViewIntersectionMarkerVisibleByDefault;
            // if intersection markers are shown by default, enable the panorama intersection marker here
            if (_showViewIntersectionMarkersInSceneSecondary && ImplantPlanningViewTypeCollection.ShowPanoramaViewIntersection.Contains(ImplantPlanningViewType))
            {
                // Set only when markers are visible by default and this view type is in
                // ShowPanoramaViewIntersection.
                ShowViewIntersectionMarkerPanoramaSecondary = true;
            }

            _showGrid = ApplicationSettingsProviderImplantPlanning.Instance.SecondaryViewShowGridDefault;

            // A forced scan replaces the jaw's own head scans, so only that one scan is added.
            if (ImplantPlanningHelper.ForceThisDicomScanToShowInImplantPlanningViews != null)
            {
                AddObject(ImplantPlanningHelper.ForceThisDicomScanToShowInImplantPlanningViews);
            }
            else
            {
                foreach (DicomScan dicom in jaw.DicomHeadScans)
                {
                    ViewerObject newObj = AddObject(dicom);

                    if (IsPanoramic)
                    {
                        DicomScan newDicomObj = newObj as DicomScan;
                        if (Debugger.IsAttached && newDicomObj == null) throw new Exception("Object is no DicomScan.");
                        // The panoramic copy gets an identity world matrix before its
                        // visualization mode and panorama are set up.
                        newDicomObj.MatrixToWorld = Matrix4.Identity;
                        newDicomObj.VisualizationType = ImplantPlanningHelper.GetDefaultVisualizationModeOfImplantPlanningViewType(this);
                        // Without a jaw ridge spline, InitPanoramicView is not called, and the
                        // copy stays without panorama data.
                        if (Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                        {
                            newDicomObj.InitPanoramicView(Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve, Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.PanoramaThickness);
                        }
                        // Within the same iteration and after the panorama setup, each sphere in
                        // the secondary scene is moved to its primary counterpart's location,
                        // mapped through GetSecondaryCoordinate. Spheres with no primary
                        // counterpart keep their place.
                        foreach (ViewerObject allPlanningObjsInSeconday in SceneSecondary.ViewerObjects)
                        {
                            if (allPlanningObjsInSeconday is SphereObject)
                            {
                                ViewerObject correspondingObject = GetPrimary(allPlanningObjsInSeconday);
                                if (correspondingObject != null)
                                {
                                    allPlanningObjsInSeconday.Location = GetSecondaryCoordinate(correspondingObject.Location);
                                }
                            }
                        }
                    }
                }
            }

            // This check throws only under a debugger.
            if (DicomObject == null && Debugger.IsAttached) throw new Exception("No DicomObject found while creating ImplantPlanningView (" + ImplantPlanningViewType + ").");

            // Tooth parts are added after the DICOM scans, so they join a scene that already holds
            // DicomObject.
            foreach (ToothPart part in jaw.AllParts)
                AddObject(part);


            DicomObject.IsoOuterThreshold = 0.0f;
            // Only panoramic views take the primary scan's X-ray black level; every other view
            // uses 0.
            DicomObject.XRayBlacklevel = IsPanoramic ? PrimaryDicomObject.XRayBlacklevel : 0.0f;
            // The scan is excluded from mouse picking in the secondary scene.
            DicomObject.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NoColliding;

            // Panoramic views hide the indicator frame, use PanoramaHeight as the cut texture
            // height and follow focused-implant changes. The other views enable all four
            // visualization flags, take the shared slice thickness and update their implant
            // directions.
            if (IsPanoramic)
            {
                _showIndicatorFrame = false;
                DicomVisualizationMode = ImplantPlanningHelper.GetDefaultVisualizationModeOfImplantPlanningViewType(this);
                _cutTextureHeight = PanoramaHeight;
                ImplantPlanningHelper.FocusedImplantChangedEvent += FocusedImplantChangedHandling;
            }
            else
            {
                DicomObject.VisualizationType = VoxelationObject.VisualizationMode.IsoSurface | VoxelationObject.VisualizationMode.XRay | VoxelationObject.VisualizationMode.ProjectedXRay | VoxelationObject.VisualizationMode.SolidColorBlend;
                SecondaryViewSliceThickness = ImplantPlanningHelper.CurrentSliceThickness;
                DicomVisualizationMode = ImplantPlanningHelper.GetDefaultVisualizationModeOfImplantPlanningViewType(this);
                UpdateImplantDirections();
            }
            InitializeSecondaryScene();

            secondaryView.SetDisplayTitle(secondaryView.DisplayTitleRight, ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(type));

            // Removing a handler before adding it keeps exactly one subscription, even if this
            // handler was already attached; a duplicate subscription would run the handler twice
            // per event.
            ImplantPlanningHelper.ArrangementOrFocusChangedEvent -= UpdateRulerHeightOffsetInMainWindowHandler;
            ImplantPlanningHelper.ArrangementOrFocusChangedEvent += UpdateRulerHeightOffsetInMainWindowHandler;

            ImplantPlanningHelper.OpenImplantPlanningViewEvent -= OnOpenImplantPlanningViewEvent;
            ImplantPlanningHelper.OpenImplantPlanningViewEvent += OnOpenImplantPlanningViewEvent;

            ImplantPlanningHelper.CloseImplantPlanningViewEvent -= OnCloseImplantPlanningViewEvent;
            ImplantPlanningHelper.CloseImplantPlanningViewEvent += OnCloseImplantPlanningViewEvent;

            SceneSecondary.OnViewerFreeformMovement -= SceneSecondary_OnViewerFreeformMovement;
            SceneSecondary.OnViewerFreeformMovement += SceneSecondary_OnViewerFreeformMovement;

            ScenePrimary.OnViewerFreeformMovement -= ScenePrimary_OnViewerFreeformMovement1;
            ScenePrimary.OnViewerFreeformMovement += ScenePrimary_OnViewerFreeformMovement1;
            // True only when a SpaceRuler exists.
            OpenSpaceRuler = SpaceRuler != null;
            DisableContextMenuInSecondaryView = false;

            // Custom views make the primary cut texture a bounding-box mouse collider in freeform
            // group 801. The rotation widgets below and the Custom view markers in AddViewMarker
            // use the same group id.
            if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            {
                ShowCutTexture = true;
                CutTextureObjectPrimary.IsMouseCollider = MouseColliderState.BoundingBoxIsCollider;
                CutTextureObjectPrimary.FreeformMovementGroupId = 801;
                CutTextureObjectPrimary.OnMouseDownObject += Vobj2_OnMouseDownObject;
                ScenePrimary.MouseUp -= ScenePrimary_MouseUp;
                ScenePrimary.MouseUp += ScenePrimary_MouseUp;
                ScenePrimary.MouseMove -= ScenePrimary_MouseMove;
                ScenePrimary.MouseMove += ScenePrimary_MouseMove;
                ScenePrimary.OnViewerFreeformMovement += ScenePrimary_OnViewerFreeformMovement;
                // Creates eight widgets. PositionCustomViewHelperObjects relies on their order: 0
                // and 1 sit above and below the cut, 2 and 3 sit left and right, and 4 to 7 sit at
                // the corners. The mesh is loaded from the controls folder only while
                // _rotationControlLoadedOnce is null, and each widget copies it from there.
                for (int i = 0; i < 8; i++)
                {
                    if (_rotationControlLoadedOnce == null) _rotationControlLoadedOnce = new ViewerObject(ScenePrimary, Config.ApplicationSettings.LibDir + "\\controls\\rotationcontrol.off", false, false);
                    ViewerObject vo = new ViewerObject(ScenePrimary);
                    vo.CopyMeshFrom(_rotationControlLoadedOnce);
                    vo.Visible = true;
                    vo.IsMouseCollider = MouseColliderState.BoundingBoxIsCollider;
                    vo.SerializationDisabled = true;
                    vo.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("DentalProcessor.RotationControlLeftRight"));
                    vo.ColorAmbient = Color.White;
                    vo.FreeformMovementGroupId = 801;
                    vo.FreeformingAllowed = true;
                    vo.IsAddedToViewer = true;
                    vo.OnMouseDownObject += Vobj2_OnMouseDownObject;
                    // The render offset and the mouse collider offset use the same value, so what
                    // is drawn and what is picked shift alike.
                    vo.RenderDepthOffsetInWorldUnits = 1000;
                    vo.MouseColliderDepthOffset = 1000;
                    customRotationWidget.Add(vo);
                }
            }

            // Custom views skip the corner markers here.
            if (ImplantPlanningViewType != ImplantPlanningViewType.Custom) AddViewMarker();

            ShowInvasivePartAs3DSurface = ApplicationSettingsProviderImplantPlanning.Instance.ShowImplantInImplantCrossViewsAs3DSurface;

            AutomaticPanoramicCurveDetection = Jaw.ImplantPlanningData.AutomaticPanoramicCurveDetection;
            Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent -= ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
            Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent += ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;

            // The spline subscription and the move factor update happen only for spline-attached
            // views whose jaw has implant planning data.
            if (IsSplineAttached)
            {
                if (Jaw?.ImplantPlanningData != null)
                {
                    Jaw.ImplantPlanningData.OnSplineCurveStateChangedEvent -= ImplantPlanningData_OnSplineCurveStateChangedEvent;
                    Jaw.ImplantPlanningData.OnSplineCurveStateChangedEvent += ImplantPlanningData_OnSplineCurveStateChangedEvent;
                    UpdateSplineAttachedCutRectangleMoveFactor();
                }
            }

            UpdateImplantMouseColliderStates();
        }

        /// <summary>
        /// With the indicator frame hidden, disposes any existing markers and returns; the fields
        /// keep their references. Otherwise it creates two corner markers from the same STL, one in
        /// the primary scene and one in the secondary scene. Both take the view's default
        /// background color, are not serialized and are not mouse colliders. With lighting off, the
        /// color is drawn flat.
        /// </summary>
        public void AddViewMarker()
        {
            if (!_showIndicatorFrame)
            {
                if (customViewMarker != null) customViewMarker.Dispose();
                if (customViewMarkerSecondary != null) customViewMarkerSecondary.Dispose();
                return;
            }

            customViewMarker = new ViewerObject(ScenePrimary, Config.ApplicationSettings.LibDir + "\\controls\\cutviewcorner.stl", true);
            customViewMarker.ColorDiffuse = ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(ImplantPlanningViewType);
            customViewMarker.SerializationDisabled = true;
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            {
                customViewMarker.FreeformMovementGroupId = 801;
                customViewMarker.FreeformingAllowed = true;
            }
            customViewMarker.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NoColliding;
            customViewMarker.Lighting = false;

            customViewMarkerSecondary = new ViewerObject(SceneSecondary, Config.ApplicationSettings.LibDir + "\\controls\\cutviewcorner.stl", true);
            customViewMarkerSecondary.ColorDiffuse = ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(ImplantPlanningViewType);
            customViewMarkerSecondary.SerializationDisabled = true;
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.Custom)
            {
                customViewMarkerSecondary.FreeformMovementGroupId = 801;
                customViewMarkerSecondary.FreeformingAllowed = true;
            }
            customViewMarkerSecondary.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NoColliding;
            customViewMarkerSecondary.Lighting = false;
        }

        /// <summary>
        /// Reacts only to tooth parts moved in the primary scene, and only in the two cross-section
        /// views and the axial view.
        /// </summary>
        private void ScenePrimary_OnViewerFreeformMovement1(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (!(vobj is ToothPart)) return;
            if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2 || ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial)
                UpdateImplantFocus(true, true);
        }

        /// <summary>
        /// A move in one cross-section view refocuses the other cross-section view and the axial
        /// view. A move in the axial view refocuses both cross-section views. The view that moved
        /// never refocuses itself, and other view types do nothing.
        /// </summary>
        private void SceneSecondary_OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                ImplantPlanningViewType otherCrossSection = ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection;
                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (view.ImplantPlanningViewType == otherCrossSection || view.ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial)
                        view.UpdateImplantFocus(true, true);
                }
            }
            else if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial)
            {
                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (view.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || view.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                        view.UpdateImplantFocus(true, true);
                }
            }
        }

        /// <summary>
        /// Intersects the mouse ray with a plane through SecondaryCenter whose normal is the ray
        /// direction, then measures that point's distance to the cut texture's bounding box.
        /// Widgets are shown when the cut texture or frame is visible, no other freeform move is
        /// running, and the point is closer than _rectangleSteps or the ray hits the box scaled by
        /// 1.5. Because of operator precedence, an ongoing freeform move of this view shows them
        /// whatever else is true.
        /// </summary>
        private void ScenePrimary_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Vec3 intersection = Vec3.Zero;
            Ray mouseRay = ScenePrimary.MouseRay;
            mouseRay.Intersect(new CPlane(ScenePrimary.MouseRay.Direction, SecondaryCenter), ref intersection);
            double tNear = 0;
            double tFar = 0;
            bool nearbyBox = CutTextureObjectPrimary.BoundingBoxO.DistanceTo(intersection, false) < _rectangleSteps;
            bool intersectScaledBox = CutTextureObjectPrimary.BoundingBoxO.GetScaled(1.5).IntersectRay(ScenePrimary.MouseRay, ref tNear, ref tFar);
            customRotationWidget.ForEach(vo => vo.Visible = (CutTextureObjectPrimary.Visible || ShowIndicatorFrame) && (!OtherFreeformingOngoing && (nearbyBox || intersectScaledBox)) || FreeformingOngoing);
        }

        /// <summary>
        /// Right-button releases are ignored. Otherwise freeforming is turned off on the cut
        /// texture and all widgets, and saved state is restored. Each backup flag pairs one saved
        /// value with one restore, so settings are restored at most once per backup.
        /// </summary>
        private void ScenePrimary_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right || ScenePrimary == null) return;

            OtherFreeformingOngoing = false;
            if (CutTextureObjectPrimary != null) CutTextureObjectPrimary.FreeformingAllowed = false;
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
            customRotationWidget.ForEach(crw => crw.FreeformingAllowed = false);
            // Only objects with a saved collider state are restored. Clearing the dictionary
            // afterwards means the next drag starts with no saved states.
            foreach (ViewerObject vo in ScenePrimary.ViewerObjects)
            {
                if (mousecollidersforViewerObjects.ContainsKey(vo)) vo.IsMouseCollider = mousecollidersforViewerObjects[vo];
            }
            mousecollidersforViewerObjects.Clear();
            FreeformingOngoing = false;
        }

        /// <summary>
        /// Does nothing for views without widgets; only Custom views get widgets, eight of them.
        /// Each widget uses scale 0.5 on every axis. Widgets 0 and 1 sit at SecondaryCenter plus or
        /// minus up times (CutTextureHeight / 2 + 5); for a height of 50 that is 30 units above or
        /// below the center. Widgets 2 and 3 sit at the center minus or plus right times
        /// (CutTextureWidth / 2 + 5), so widget 2 is on the left. The sign also flips each widget's
        /// orientation.
        /// </summary>
        private void PositionCustomViewHelperObjects()
        {
            if (customRotationWidget != null && customRotationWidget.Count > 3)
            {
                for (int i = 0; i < 8; i++)
                {
                    double scale = 0.5;
                    ViewerObject widget = customRotationWidget[i];
                    if (i < 2)
                    {
                        double sign = i < 1 ? 1 : -1;
                        widget.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                            SecondaryDirectionRight.GetNormalized() * scale * sign,
                            SecondaryNormal.GetNormalized() * scale,
                            (SecondaryDirectionRight * sign).Cross(SecondaryNormal).GetNormalized() * scale,
                            SecondaryCenter + SecondaryDirectionUp * sign * (CutTextureHeight / 2 + 5));
                    }
                    else if (i < 4)
                    {
                        double sign = i < 3 ? 1 : -1;
                        widget.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                            SecondaryDirectionUp.GetNormalized() * scale * sign,
                            SecondaryNormal.GetNormalized() * scale,
                            (SecondaryDirectionUp * sign).Cross(SecondaryNormal).GetNormalized() * scale,
                            SecondaryCenter - SecondaryDirectionRight * sign * (CutTextureWidth / 2 + 5));
                    }
                    else
                    {
                        // Widget 4 points toward right plus up. Widgets 5, 6 and 7 override this
                        // with right minus up, minus right minus up, and minus right plus up. Each
                        // is placed at PrimaryFrameCorners[i - 4] pushed out by twice its corner
                        // direction. PrimaryFrameCorners therefore needs at least four corners, in
                        // an order that matches these directions.
                        Vec3 cornerDirection = SecondaryDirectionRight + SecondaryDirectionUp;
                        Vec3 widgetUp = -(SecondaryDirectionUp + SecondaryDirectionUp.Cross(SecondaryNormal));
                        if (i == 5)
                        {
                            widgetUp = -(SecondaryDirectionUp + SecondaryDirectionUp.Cross(-SecondaryNormal));
                            cornerDirection = SecondaryDirectionRight - SecondaryDirectionUp;
                        }
                        if (i == 6)
                        {
                            widgetUp = SecondaryDirectionUp + SecondaryDirectionUp.Cross(SecondaryNormal);
                            cornerDirection = -SecondaryDirectionRight - SecondaryDirectionUp;
                        }
                        if (i == 7)
                        {
                            widgetUp = SecondaryDirectionUp + SecondaryDirectionUp.Cross(-SecondaryNormal);
                            cornerDirection = -SecondaryDirectionRight + SecondaryDirectionUp;
                        }
                        int cornerIndex = i - 4;
                        widget.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                            -SecondaryNormal.GetNormalized() * scale,
                            widgetUp.GetNormalized() * scale,
                            -SecondaryNormal.Cross(widgetUp).GetNormalized() * scale,
                            PrimaryFrameCorners[cornerIndex] + cornerDirection * 2.0);
                    }
                }
            }
            // Runs even when no widgets exist, so the view markers are updated for every view.
            UpdateCustomViewMarkers();
        }

        bool _drawImplantInImplantCrossSectionViewIn3DMode = true;

        /// <summary>
        /// A step count of -1 and NaN vectors mean the step grid has not been computed yet.
        /// </summary>
        private int _hSteps = -1;
        private int _vSteps = -1;
        private Vec3 _hStep = Vec3.NaN;
        private Vec3 _vStep = Vec3.NaN;
        private Vec3 _stepOrigin = Vec3.NaN;
        Point _lastScrollingMousePosition = Point.Empty;
        Point _cursorOriginalPosition = Point.Empty;
        Point _cursorOriginalLocalPosition = Point.Empty;
        private bool _drawScale = true;
        private ImplantPlanningViewArrangement _previousarrangement = ImplantPlanningViewArrangement.Focused;
        /// <summary>
        /// Starting value only; UpdateSplineAttachedCutRectangleMoveFactor recomputes it for
        /// spline-attached views.
        /// </summary>
        private double _splineAttachedCutRectangleMoveFactor = 0.003;


        private double _cutTextureWidthToHeightRatio = 1;
        /// <summary>
        /// Default height; panoramic views replace it with PanoramaHeight in the constructor.
        /// </summary>
        private double _cutTextureHeight = 50;

        /// <summary>
        /// NaN marks the cut plane as not yet set.
        /// </summary>
        private Vec3 _secondaryCenter = Vec3.NaN;
        private Vec3 _secondaryNormal = Vec3.NaN;
        private Vec3 _secondaryDirectionUp = Vec3.NaN;
        private ImplantPlanningViewType _implantPlanningViewType = ImplantPlanningViewType.Front;

        /// <summary>
        /// Overwritten in the constructor through AssignedColor with the view type's default
        /// background color.
        /// </summary>
        private Color _assignedColor = Color.Magenta;

        /// <summary>
        /// NaN until set; the constructor sets it from the shared slice thickness for non-panoramic
        /// views.
        /// </summary>
        private double _secondaryViewSliceThickness = double.NaN;

        private VoxelationObject.VisualizationMode _dicomVisualizationMode = VoxelationObject.VisualizationMode.IsoSurface | VoxelationObject.VisualizationMode.XRay | VoxelationObject.VisualizationMode.ProjectedXRay | VoxelationObject.VisualizationMode.SolidColorBlend;

        private List<Tooth> _secondaryTeeth = new List<Tooth>();

        private List<Vec3> _primaryFrameCorners = new List<Vec3>();

        private bool _disableContextMenuInSecondaryView = true;

        private bool _activateOrientationPreview = true;

        /// <summary>
        /// Holds mouse collider states saved during a drag. ScenePrimary_MouseUp restores them and
        /// then clears the dictionary.
        /// </summary>
        private Dictionary<ViewerObject, MouseColliderState> mousecollidersforViewerObjects = new Dictionary<ViewerObject, MouseColliderState>();

        public List<ViewerObject> WidgetObjects = new List<ViewerObject>();
        /// <summary>
        /// Holds eight widgets for Custom views and stays empty otherwise; the list order fixes
        /// where each widget is placed.
        /// </summary>
        public List<ViewerObject> customRotationWidget = new List<ViewerObject>();
        Vec3 initialNormalCustom = Vec3.AxisX;
        Vec3 _orientationPreviewDicomObjectSizeUnscaled = Vec3.NaN;

        /// <summary>
        /// Default cut position of 0.5.
        /// </summary>
        private double _cutTexturePosition = 0.5;
        private double _panoramaCutIndicatorPosition = double.NaN;

        private Vec3 _middleMouseDownPosition = Vec3.NaN;
        private double _splineScrollStepDistance = 1;
        /// <summary>
        /// Holds scroll steps as a stack, so the last step pushed is the first popped.
        /// </summary>
        private Stack<double> _backScrollSteps = new Stack<double>();
        private double? _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = 0;
        private double crossectionalangledifference = double.NaN;

        private bool _showIndicatorFrame = true;

        private double _invertCutplaneParameter = 1.0f;

        Vec3 centeroffset = Vec3.Zero;
        Vec3 previousclickpoint = Vec3.NaN;
        public enum MouseWheelMode
        {
            ChangeCutPosition,
            ChangeCutTextureHeight
        }

        /// <summary>
        /// What happens when mouse wheel scrolled while mouse hovers over this ImplantPlanningView?
        /// </summary>
        public MouseWheelMode CurrentMouseWheelMode { get; set; } = MouseWheelMode.ChangeCutTextureHeight;
    }
}
