using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

using DentalBaseDotNet;

using DentalData;
using static DentalData.Config;

using DentalConfig;


using System.Diagnostics;

namespace DentalHelperLib
{
    /// <summary>
    /// Each instance is bound to one Scene; once Dispose has nulled that scene, most handlers and
    /// GetViewMatrix return early.
    /// </summary>
    public class Registration3DToolSingleClick : IDisposable, IRegistration3DTool
    {
        /// <summary>
        /// Raised from SceneSecondary_OnMouseDownObject after its null, disposal and navigation
        /// checks, before any marker handling. Because scene_OnMouseDownObject forwards to that
        /// handler, it fires for clicks in the main scene as well as in the secondary views.
        /// </summary>
        public OnMouseDownObjectEvent OnMouseDownObjectInSecondaryScene;
        /// <summary>
        /// Used only when TextureColorsForWaxupOverlapMode is set and the false-color textures are
        /// built. Transparent means fall back to the diffuse color of the first from or to part.
        /// </summary>
        public System.Drawing.Color TextureColorsForWaxupOverlapModeInsideColorFrom = System.Drawing.Color.Transparent;
        public System.Drawing.Color TextureColorsForWaxupOverlapModeInsideColorTo = System.Drawing.Color.Transparent;
        /// <summary>
        /// Outside color for the odd texture slots in waxup overlap mode; Transparent falls back to
        /// the first part's color on the side that is not moved.
        /// </summary>
        public System.Drawing.Color TextureColorsForWaxupOverlapModeOutsideColor = System.Drawing.Color.Transparent;
        Matrix4 scene_viewMatrixLast = Matrix4.Zero;
        Matrix4 viewFrom_viewMatrixLast = Matrix4.Zero;
        Matrix4 viewTo_viewMatrixLast = Matrix4.Zero;

        /// <summary>
        /// Lower and upper distance bounds handed to Registration3D.SetDistanceVisualization for
        /// the false coloring; InitializeDefaultSettingsForScanMerging replaces both with the
        /// merging values.
        /// </summary>
        public double TextureForDistanceVisualizationMin = ApplicationSettings.ScanRegistrationTextureDistanceVisualizationMin;
        public double TextureForDistanceVisualizationMax = ApplicationSettings.ScanRegistrationTextureDistanceVisualizationMax;
        /// <summary>
        /// Fractions of DentalCADWindow's actual size used for a newly created secondary view. With
        /// InitSecondaryWindowSquared the smaller result is used for both sides: a 1600x900 window
        /// gives 960x540, and therefore a 540x540 view.
        /// </summary>
        public double InitSecondaryWindowSizeFactorWidth = 0.6;
        public double InitSecondaryWindowSizeFactorHeight = 0.6;
        public bool InitSecondaryWindowSquared = true;

        public System.Windows.Window DentalCADWindow;
        /// <summary>
        /// Created lazily in StartUpdateTimer. OnAutoUpdateTimer stops it on every tick and then
        /// either reschedules it or starts the registration, so it behaves as a one-shot delay.
        /// </summary>
        System.Windows.Threading.DispatcherTimer _AutoUpdateTimer;
        /// <summary>
        /// Parts being moved. ResetRegistrationTool replaces this list with a copy of its argument,
        /// so Clear never empties the caller's list.
        /// </summary>
        List<ViewerObject> _CurrentFromParts = new List<ViewerObject>();
        List<ViewerObject> _CurrentToParts = new List<ViewerObject>();
        /// <summary>
        /// Parts passed to ResetRegistrationTool that belong to neither side. They are hidden in
        /// the main scene during the session, but they still get ray accelerators and material and
        /// opacity backups.
        /// </summary>
        List<ViewerObject> _OtherParts = new List<ViewerObject>();
        /// <summary>
        /// Render material and opacity of every part before ResetRegistrationTool changed them.
        /// Clear(true) writes them back; Clear(false), used by Dispose, only forgets them.
        /// </summary>
        Dictionary<ViewerObject, DentalBaseDotNet.RenderMaterial> _RenderMaterialBackup = new Dictionary<ViewerObject, DentalBaseDotNet.RenderMaterial>();
        Dictionary<ViewerObject, double> _OpacityBackup = new Dictionary<ViewerObject, double>();
        /// <summary>
        /// Switches the false-color textures to inside and outside colors and keeps ColorSecondary
        /// off the secondary-view copies.
        /// </summary>
        public bool TextureColorsForWaxupOverlapMode;
        /// <summary>
        /// Secondary viewers. Each reset builds at most one of them, chosen by InitSeperateView,
        /// and both may stay null; once built, a view is reused by later resets.
        /// </summary>
        SecondarySceneViewControl viewTo;
        SecondarySceneViewControl viewFrom;
        /// <summary>
        /// True when the static ghost is the one that moves (InitSeperateView &lt; 0). Every
        /// transform step then applies the inverse matrix to currentStaticGhostObject instead of
        /// moving currentMovingGhostObject.
        /// </summary>
        public bool currentMovingGhostObjectInverse;
        /// <summary>
        /// Simplified single-mesh copies of all from parts (moving) and all to parts (static),
        /// built by ResetRegistrationTool. Registration transforms these copies, not the parts, and
        /// DoRegistration does nothing while either of them is null.
        /// </summary>
        public ViewerObject currentMovingGhostObject;
        public ViewerObject currentStaticGhostObject;
        /// <summary>
        /// Six false-color textures built on the first successful registration: slots 0 and 1 for
        /// the main scene, 2 and 3 for viewFrom, 4 and 5 for viewTo. Within each pair the even slot
        /// is passed first to SetDistanceVisualization unless currentMovingGhostObjectInverse swaps
        /// them.
        /// </summary>
        ITexture[] falseColorTextures = new ITexture[6];

        /// <summary>
        /// Texture slot on the parts that receives the distance coloring; a negative value turns
        /// the coloring off in Internal_DoRegistration.
        /// </summary>
        public int iTextureForDistanceVisualization = 2;
        /// <summary>
        /// Selects which side gets its own secondary view. Positive builds viewFrom for the from
        /// parts; negative builds viewTo for the to parts and makes the static ghost the moving
        /// one; zero builds no view.
        /// </summary>
        public int InitSeperateView = 1;
        /// <summary>
        /// When set, and a pre-registration found no marker pair, Internal_DoRegistration skips the
        /// best fit and keeps the pre-alignment result.
        /// </summary>
        public bool RegistrationWithoutPointsIsIdentityMatrix;
        /// <summary>
        /// Stays null until a pre-registration decides. It becomes true when there was no marker
        /// pair and the ghost was reset from its own matrix, and false once markers were used or a
        /// best fit ran.
        /// </summary>
        private bool? _CurrentResultRegistrationWithoutPointsIsIdentityMatrix = null;
        private Scene _scene;

        /// <summary>
        /// When set, the mesh baking and ghost creation in ResetRegistrationTool run through
        /// ThreadPowerAcquiration.RunThisFunctionAvoidWindowsHangDetection instead of being called
        /// directly.
        /// </summary>
        public bool InitAvoidWindowsHangDetection = DentalData.Config.ApplicationSettings.SingleClickRegistrationInitAvoidWindowsHangDetection;
        private bool _AutoRunInBackground;
        /// <summary>
        /// When set, the registration animation is suppressed unless Shift is held at the moment
        /// the best-fit settings are built.
        /// </summary>
        public bool RegistrationAnimationOnlyWithShift;

        /// <summary>
        /// NaN skips the quadric edge-collapse simplification of that ghost. Any other value is
        /// passed to MeshSimplificationQuadricEdgeCollapse together with the matching edge length.
        /// </summary>
        public double PreCollapseFromQuality = double.NaN;
        public double PreCollapseToQuality = double.NaN;
        public double PreCollapseFromEdgeLength = 0.3;
        public double PreCollapseToEdgeLength = 0.3;
        /// <summary>
        /// Diffuse color given to the secondary-view copies. Transparent leaves their color
        /// unchanged and makes the false-color texture fall back to a part color.
        /// </summary>
        public Color ColorSecondary = ColorSecondaryDefaultGreen;
        public static readonly Color ColorSecondaryDefaultGreen = Color.YellowGreen;

        /// <summary>
        /// Mesh-data key under which each part stores its view matrix at the end of a registration;
        /// applyOldViewMatrix and GetLastViewMatrixAfterDoneRegistration read it back.
        /// </summary>
        public string RegistrationSingleClick_LastViewMatrixName = "RegistrationSingleClick_LastViewMatrix";

        /// <summary>
        /// The scene's view-axis rotation size, saved by the constructor and restored in Dispose;
        /// NaN here, like null in _ShowViewAxisRotationAreaOld, means there is nothing to restore.
        /// </summary>
        double _ViewAxisRotationAreaSizeOld = double.NaN;

        private string _currentSuggestedTitle;
        private List<ViewerObject> _allPartsIncludingNonAffected;
        private int? _ShowViewAxisRotationAreaOld;



        public bool SkipBestFit;


        List<SphereObject> pointMarkersFrom = new List<SphereObject>();
        List<SphereObject> pointMarkersTo = new List<SphereObject>();
        /// <summary>
        /// Marker colors by index. Their count, five, also caps how many markers each side can
        /// hold, because a new marker is added only while the list is shorter than this one.
        /// </summary>
        List<Color> pointColors = new List<Color>() { Color.Violet, Color.Blue, Color.Yellow, Color.Orange, Color.Turquoise };
        /// <summary>
        /// Selected marker: 0 means none, k &gt; 0 means pointMarkersFrom[k - 1], and -k means
        /// pointMarkersTo[k - 1]. For example, -2 selects the second to marker.
        /// </summary>
        int _iCurrentPoint = 0;

        /// <summary>
        /// Raises the back-face color scaling on every shown mesh and ghost and is passed on to the
        /// best fit. It also disables the surface-normal pre-alignment.
        /// </summary>
        public bool SurfaceNormalsMayBeInverted;
        /// <summary>
        /// When set, neither the pre-registration nor the timer runs until both sides have at least
        /// three markers. Until then, clicks keep adding markers instead of moving existing ones.
        /// </summary>
        public bool Require3ClickPoints;
        /// <summary>
        /// NaN or non-positive values keep the best-fit defaults; positive values set maxDistance
        /// and overlapFactor in every pass.
        /// </summary>
        public double MaxDistanceDefault = double.NaN;
        public double OverlapFactorDefault = double.NaN;
        /// <summary>
        /// Growth radius around the clicked points in the first of two registration steps; values
        /// outside (0, float.MaxValue) fall back to 4.
        /// </summary>
        public double PointRegistrationRadius = double.NaN;
        /// <summary>
        /// Smoothing radius for the surface normals at the first clicked points in the
        /// pre-alignment; NaN or a non-positive value disables that normal-based rotation.
        /// </summary>
        public double SurfaceNormalUseForPrealignRadius = double.NaN;
        /// <summary>
        /// Restricts the best fit to regions grown from the markers. It also limits showing and
        /// undoing results to parts that carry a clicked point.
        /// </summary>
        public bool RestrictToTopologicalComponents;
        /// <summary>
        /// ShowResultsInMainViewer and ShowResultAfterRegistrationInsteadOfColoring copy the result
        /// matrix onto the original parts. Either of them, or UndoExternalMatrixChangesOnStart,
        /// makes every pre-registration first revert that copy.
        /// </summary>
        public bool ShowResultsInMainViewer;
        public bool UndoExternalMatrixChangesOnStart;
        public bool ShowResultAfterRegistrationInsteadOfColoring;


        /// <summary>
        /// Nesting counter maintained by IsRunningLock. IsRunning is true while it is positive,
        /// which covers both synchronous and background runs.
        /// </summary>
        protected InterlockedInteger m_IsRunningInt = new InterlockedInteger(0);

        /// <summary>
        /// Background registration thread and its cancellation watchdog; CancelRegistration waits
        /// for the thread to end and then nulls both fields.
        /// </summary>
        Thread m_Thread;
        AsyncOperationWatchDog wd;

        /// <summary>
        /// Saves the scene's view-axis rotation settings, then sets the size to 0.2 and the show
        /// mode to 0, and subscribes to the main scene's mouse and frame events. Dispose undoes
        /// both, so each instance must be disposed to leave the scene as it was.
        /// </summary>
        public Registration3DToolSingleClick(System.Windows.Window DentalCADWindow, Scene scene)
        {
            this.DentalCADWindow = DentalCADWindow;
            this._scene = scene;

            _ViewAxisRotationAreaSizeOld = scene.ViewAxisRotationAreaSize;
            _ShowViewAxisRotationAreaOld = scene.ShowViewAxisRotationArea;
            scene.ViewAxisRotationAreaSize = 0.2;
            scene.ShowViewAxisRotationArea = 0;


            scene.OnMouseDownObject += new OnMouseDownObjectEvent(scene_OnMouseDownObject);
            scene.MouseUp += new System.Windows.Forms.MouseEventHandler(scene_MouseUp);
            scene.MouseMove += new System.Windows.Forms.MouseEventHandler(scene_MouseMove);
            scene.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(scene_OnMouseMoveOverObject);
            scene.OnFinishedFrame += new OnFinishedFrameEvent(scene_OnFinishedFrame);
        }

        /// <summary>
        /// Fires after every secondary-view frame. While the user navigates that view and neither
        /// side has three markers yet, it keeps restarting the update timer, because the
        /// pre-alignment then follows the view orientation; StartUpdateTimer also runs that
        /// pre-alignment at once.
        /// </summary>
        private void SceneSecondary_OnFinishedFrame(Viewer view)
        {
            if (GetScene() == null)
                return;
            if (view == null)
                return;

            if (view.IsMouseViewIsActivated && pointMarkersFrom != null && pointMarkersFrom.Count < 3 && pointMarkersTo != null && pointMarkersTo.Count < 3)
                StartUpdateTimer(true);
        }

        private Matrix4 _LastMatrix = Matrix4.Zero;
        public Matrix4 LastMatrix
        {
            get { return _LastMatrix; }
        }


        /// <summary>
        /// Returns the view matrix a part is shown with: its side's secondary view if that exists,
        /// otherwise the main scene. It returns Matrix4.Zero for a part on neither side or after
        /// disposal.
        /// </summary>
        public Matrix4 GetViewMatrix(ViewerObject forThisPart)
        {
            var psc = GetScene();
            if (psc == null)
                return Matrix4.Zero;
            if (CurrentFromParts.Contains(forThisPart))
            {
                if (viewFrom != null)
                    return viewFrom.SceneSecondary.ViewMatrix;
                else
                    return psc.ViewMatrix;
            }
            else if (CurrentToParts.Contains(forThisPart))
            {
                if (viewTo != null)
                    return viewTo.SceneSecondary.ViewMatrix;
                else
                    return psc.ViewMatrix;
            }
            else
                return Matrix4.Zero;
        }

        /// <summary>
        /// Same rule as SceneSecondary_OnFinishedFrame, applied to the main scene; frames from any
        /// other viewer are ignored.
        /// </summary>
        private void scene_OnFinishedFrame(Viewer viewer)
        {
            if (this.Scene == null)
                return;
            if (this.Scene != viewer)
                return;
            if (viewer.IsMouseViewIsActivated && pointMarkersFrom != null && pointMarkersFrom.Count < 3 && pointMarkersTo != null && pointMarkersTo.Count < 3)
                StartUpdateTimer(true);
        }

        private void scene_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Hovering in the main scene is handled like hovering in a secondary view, so markers can
        /// be dragged in either place.
        /// </summary>
        private void scene_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            SceneSecondary_OnMouseMoveOverObject(argsMayBeNull);
        }

        /// <summary>
        /// Releasing the mouse ends any marker drag by clearing the selection.
        /// </summary>
        private void scene_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            CurrentPointIndex = 0;
        }

        /// <summary>
        /// The secondary view in use, preferring viewFrom; null when neither view exists.
        /// </summary>
        public SecondarySceneViewControl SecondarySceneViewControl
        {
            get
            {
                if (viewFrom == null) return viewTo;
                return viewFrom;
            }
        }

        public Scene Scene
        {
            get { return this._scene; }
        }

        /// <summary>
        /// Disposes every marker on both sides and empties both lists.
        /// OnControlPointModificationDone is raised only if at least one marker existed.
        /// </summary>
        public void ClearPointMarker()
        {
            bool somethingModified = false;
            if (pointMarkersFrom != null)
            {
                foreach (var pm in pointMarkersFrom)
                {
                    DisposePointMarker(pm);
                    somethingModified = true;
                }
                pointMarkersFrom.Clear();
            }
            if (pointMarkersTo != null)
            {
                foreach (var pm in pointMarkersTo)
                {
                    DisposePointMarker(pm);
                    somethingModified = true;
                }
                pointMarkersTo.Clear();
            }
            if (somethingModified)
                RaiseOnControlPointModificationDone();
        }

        public Scene GetScene()
        {
            return this.Scene;
        }

        public List<ViewerObject> CurrentFromParts
        { get { return _CurrentFromParts; } }
        public List<ViewerObject> CurrentToParts
        { get { return _CurrentToParts; } }
        public List<ViewerObject> OtherParts
        { get { return _OtherParts; } }
        /// <summary>
        /// Each call builds a fresh list of the from parts followed by the to parts;
        /// AllPartsIncludingOther also appends OtherParts. Changing the returned list does not
        /// change the tool.
        /// </summary>
        public List<ViewerObject> CurrentParts
        { get { var currentParts = new List<ViewerObject>(); currentParts.AddRange(CurrentFromParts); currentParts.AddRange(CurrentToParts); return currentParts; } }
        public List<ViewerObject> AllPartsIncludingOther
        { get { var currentParts = new List<ViewerObject>(); currentParts.AddRange(CurrentFromParts); currentParts.AddRange(CurrentToParts); currentParts.AddRange(OtherParts); return currentParts; } }

        /// <summary>
        /// Removes the distance texture from the parts. A set slot 0 or 1 shows that the main-scene
        /// coloring was applied to the from or to parts, while every object in both secondary views
        /// is cleared regardless. Passing true also frees all six textures, which
        /// Internal_DoRegistration builds again on its next success.
        /// </summary>
        private void ClearFalseColors(bool disposeTextures)
        {
            if (falseColorTextures != null)
            {
                if (falseColorTextures[0] != null)
                {
                    foreach (var tp in this.CurrentFromParts)
                        (tp as ToothPart).SetTexture(iTextureForDistanceVisualization, false, null);
                }
                if (falseColorTextures[1] != null)
                {
                    foreach (var tp in this.CurrentToParts)
                        (tp as ToothPart).SetTexture(iTextureForDistanceVisualization, false, null);
                }
                if (viewFrom != null && viewFrom.SceneSecondary != null)
                {
                    foreach (var vo in viewFrom.SceneSecondary.ViewerObjects)
                        vo.SetTexture(iTextureForDistanceVisualization, false, null);
                }
                if (viewTo != null && viewTo.SceneSecondary != null)
                {
                    foreach (var vo in viewTo.SceneSecondary.ViewerObjects)
                        vo.SetTexture(iTextureForDistanceVisualization, false, null);
                }

                if (disposeTextures)
                {
                    for (int i = 0; i < falseColorTextures.Length; i++)
                    {
                        if (falseColorTextures[i] != null)
                        {
                            falseColorTextures[i].Dispose();
                            falseColorTextures[i] = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores the collider states changed to show results and stops any running registration.
        /// With resetRenderMaterialsAndOpacities it also restores materials and opacities, and it
        /// then forgets all part lists and backups. Markers, ghosts and views stay as they are.
        /// </summary>
        private void Clear(bool resetRenderMaterialsAndOpacities)
        { //do not dispose the parts for which the objects were already created
            ClearFalseColors(true);
            foreach (var k in m_MouseColliderStateBackups.Keys)
                k.IsMouseCollider = m_MouseColliderStateBackups[k];
            m_MouseColliderStateBackups.Clear();

            CancelRegistration();

            if (resetRenderMaterialsAndOpacities)
            {
                foreach (var k in _RenderMaterialBackup.Keys)
                    k.RenderMaterial = _RenderMaterialBackup[k];
                foreach (var k in _OpacityBackup.Keys)
                    k.Opacity = _OpacityBackup[k];
            }

            this._OtherParts.Clear();
            this._CurrentFromParts.Clear();
            this._CurrentToParts.Clear();
            this._RenderMaterialBackup.Clear();
            this._OpacityBackup.Clear();
        }

        public bool? CurrentResultRegistrationWithoutPointsIsIdentityMatrix
        {
            get => _CurrentResultRegistrationWithoutPointsIsIdentityMatrix;
            private set => _CurrentResultRegistrationWithoutPointsIsIdentityMatrix = value;
        }

        /// <summary>
        /// Cancels any running registration and starts a background one. Without evenWithoutPoints
        /// it starts only when both sides have parts and at least one marker each.
        /// </summary>
        public void AutoStartNow(bool evenWithoutPoints)
        {
            if (IsRunning)
                CancelRegistration();
            if (evenWithoutPoints || (_CurrentFromParts.Count > 0 && this._CurrentToParts.Count > 0 && pointMarkersFrom.Count > 0 && pointMarkersTo.Count > 0))
                DoRegistration(true);
        }
        /// <summary>
        /// Turning auto-run off cancels the running registration first. Both directions then update
        /// the visibility of the ghost that moves, because ShowGhostObjectNow depends on
        /// AutoRunInBackground.
        /// </summary>
        public bool AutoRunInBackground
        {
            get { return this._AutoRunInBackground; }
            set
            {
                if (this._AutoRunInBackground && !value)
                {//free data after auto run has been stopped
                    this._AutoRunInBackground = false;
                    CancelRegistration();
                }
                this._AutoRunInBackground = value;
                if (currentMovingGhostObjectInverse)
                {
                    if (currentStaticGhostObject != null)
                        currentStaticGhostObject.Visible = ShowGhostObjectNow;
                }
                else if (currentMovingGhostObject != null)
                    currentMovingGhostObject.Visible = ShowGhostObjectNow;

            }
        }

        /// <summary>
        /// Auto-run may start only with parts and markers on both sides and equal marker counts;
        /// for example, 2 from markers and 1 to marker block it until the second to marker is
        /// placed.
        /// </summary>
        private bool AutoRunInBackgroundNowPossible
        {
            get
            {
                return AutoRunInBackground && _CurrentFromParts.Count > 0 && _CurrentToParts.Count > 0 && pointMarkersFrom.Count > 0 && pointMarkersTo.Count > 0 && pointMarkersFrom.Count == pointMarkersTo.Count;
            }
        }


        /// <summary>
        /// Restores the view saved by the last registration. For each part, the stored matrix times
        /// the MatrixToWorld of its secondary copy (or of the part itself) is tried, and the first
        /// finite, non-zero product with a positive 3x3 determinant is applied to that object's
        /// viewer before the loop stops.
        /// </summary>
        private void applyOldViewMatrix(List<ViewerObject> objs)
        {
            if (objs == null) return;
            var oldsvc = this.SecondarySceneViewControl;
            foreach (var vo in objs)
            {
                var o = vo;
                if (oldsvc != null && oldsvc.GetSecondary(o) != null)
                    o = oldsvc.GetSecondary(o);

                var m = vo.GetMeshData_Matrix4(RegistrationSingleClick_LastViewMatrixName) ?? Matrix4.Zero;
                if (!m.isNaN_Or_Infinity && !m.isZero)
                {
                    var toApply = m * o.MatrixToWorld;
                    if (toApply.Det3 > 0)
                    {
                        o.Viewer.ViewMatrix = toApply;
                        break;
                    }
                }
            }
        }
        public string CurrentSuggestedTitle
        { get { return _currentSuggestedTitle; } }

        /// <summary>
        /// Raises the material's back-side color scaling to at least the configured value; the
        /// material is read into a local, changed, and assigned back to the object.
        /// </summary>
        private void ChangeRenderingForSurfaceNormalsMayBeInverted(ViewerObject vo)
        {
            if (vo == null)
                return;
            DentalBaseDotNet.RenderMaterial mat = vo.RenderMaterial;
            mat.BackSideColorScaling = Math.Max(mat.BackSideColorScaling, DentalData.Config.ApplicationSettings.JawRegistrationSurfaceNormalsMayBeInvertedBacksideColorScaling);
            vo.RenderMaterial = mat;
        }

        /// <summary>
        /// Starts a new session for the given parts. It disposes the previous ghosts and markers,
        /// bakes the part transforms into the meshes, builds the secondary view and both ghosts,
        /// hides the parts not shown, and zooms the main scene. If the scene is gone or either side
        /// is empty it returns right after clearing, leaving the ghosts null so DoRegistration does
        /// nothing.
        /// </summary>
        public void ResetRegistrationTool(List<ViewerObject> fromParts, List<ViewerObject> toParts, List<ViewerObject> allPartsIncludingNonAffected)
        {
            if (Scene == null)
                return;
            Clear(true);

            if (currentMovingGhostObject != null)
            {
                currentMovingGhostObject.Dispose();
                currentMovingGhostObject = null;
            }
            if (currentStaticGhostObject != null)
            {
                currentStaticGhostObject.Dispose();
                currentStaticGhostObject = null;
            }

            ClearPointMarker();

            this._CurrentFromParts = new List<ViewerObject>(fromParts);
            this._CurrentToParts = new List<ViewerObject>(toParts);
            var vfrom = this._CurrentFromParts;
            var vto = this._CurrentToParts;

            // Views are only emptied here, not disposed, so the same controls and their handlers
            // serve the next session.
            if (viewFrom != null)
                viewFrom.Clear();
            if (viewTo != null)
                viewTo.Clear();

            if (this.CurrentToParts.Count == 0 || this.CurrentFromParts.Count == 0)
                return;

            // Stores a backup of each part and bakes its current transformation into the mesh. Ray
            // accelerators are then built for every part, including other parts, for the ray and
            // nearest-point queries used later.
            Action bakeTransformationsIntoMeshes = delegate
            {
                foreach (var vo in CurrentToParts)
                {
                    vo.Backup_StoreData(true);
                    vo.ApplyTransformationToMesh();
                }
                foreach (var vo in CurrentFromParts)
                {
                    vo.Backup_StoreData(true);
                    vo.ApplyTransformationToMesh();
                }
                foreach (var vo in this.AllPartsIncludingOther)
                    vo.InitMeshAcceleratorsForRays();
            };
            if (InitAvoidWindowsHangDetection)
                DentalBaseDotNet.ThreadPowerAcquiration.RunThisFunctionAvoidWindowsHangDetection(bakeTransformationsIntoMeshes, null, null);
            else
                bakeTransformationsIntoMeshes();


            if (allPartsIncludingNonAffected != null)
            {
                foreach (var vo in allPartsIncludingNonAffected)
                    if (!CurrentFromParts.Contains(vo) && !CurrentToParts.Contains(vo))
                        _OtherParts.Add(vo);
            }
            // Runs at most one of the two iterations: iTry 0 when InitSeperateView > 0 (view for
            // the from parts), iTry 1 when it is < 0 (view for the to parts, with vf and vt
            // swapped).
            for (int iTry = 0; iTry < 2; iTry++)
            {
                if (iTry == 0 && this.InitSeperateView <= 0)
                    continue;
                if (iTry == 1 && this.InitSeperateView >= 0)
                    continue;
                var vf = iTry == 0 ? vfrom : vto;
                var vt = iTry == 1 ? vfrom : vto;
                var view = iTry == 0 ? viewFrom : viewTo;
                if (vf.Count > 0)
                {
                    if (vt.Count == 0)
                    {
                        // Title built from a translated key plus the translated name of the first
                        // part on this side.
                        var key = iTry == 0 ? "RegistrationFrom" : "RegistrationTo";
                        var title = DentalConfig.ConfigBase.Translation[key] + " " + DentalConfig.ConfigBase.Translation[vf[0].Name ?? ""];
                        _currentSuggestedTitle = title;
                    }
                    else
                    {
                        // When the first part is an opposite jaw, the title names the first part
                        // of the other side instead.
                        var part = vf[0];
                        if (part is DentalData.ToothPart && (part as DentalData.ToothPart).PartType == DentalData.ToothPartType.OppositeJaw)
                            part = vt[0];
                        var title = DentalConfig.ConfigBase.Translation.StringFormat("MeshRegistrationOfPart", part.Name);
                        _currentSuggestedTitle = title;
                    }
                    // The view, its center button and its handler subscriptions are created only
                    // when the view does not exist yet, so a reused view never gets the handlers
                    // twice.
                    if (view == null)
                    {
                        view = new SecondarySceneViewControl(GetScene(), null, false);
                        if (!view.UseD3D)
                            view.SetDisplayTitle(_currentSuggestedTitle, null);
                        else
                            view.SceneContainer.Loaded += delegate { view.SetDisplayTitle(_currentSuggestedTitle, null); };
                        if (iTry == 0)
                            viewFrom = view;
                        else
                            viewTo = view;
                        view.SceneSecondary.Input3DMouseEnabled = DentalData.Config.ApplicationSettings.InputMouse3D;
                        // Bottom-right button that zooms the secondary view back to its full
                        // scene; anchoring keeps it in the corner when the view is resized.
                        var centerbtn = new System.Windows.Forms.Button();
                        centerbtn.Image = DentalConfig.ConfigBase.Icon.GetBitmap("imageCenter");
                        centerbtn.Click += delegate
                        {
                            if (view != null && view.SceneSecondary != null)
                            {
                                view.SceneSecondary.ZoomToFullScene();
                                view.SceneSecondary.EnforceDrawNow();
                            }
                        };
                        view.SceneSecondary.Controls.Add(centerbtn);
                        centerbtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                        centerbtn.AutoSize = true;
                        centerbtn.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                        centerbtn.Left = view.SceneSecondary.Width - centerbtn.Width - 2;
                        centerbtn.Top = view.SceneSecondary.Height - centerbtn.Height - 2;
                        centerbtn.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
                        // Initial size as fractions of the main window; the squared mode takes the
                        // smaller side, as in the field example.
                        int iInitWidth = (int)(DentalCADWindow.ActualWidth * this.InitSecondaryWindowSizeFactorWidth);
                        int iInitHeight = (int)(DentalCADWindow.ActualHeight * this.InitSecondaryWindowSizeFactorHeight);
                        if (!InitSecondaryWindowSquared)
                        {
                            view.SceneContainer.Width = iInitWidth;
                            view.SceneContainer.Height = iInitHeight;
                        }
                        else
                        {
                            var iInitWidthHeight = Math.Min(iInitWidth, iInitHeight);
                            view.SceneContainer.Width = iInitWidthHeight;
                            view.SceneContainer.Height = iInitWidthHeight;
                        }
                        // Starts the secondary view with the main scene's orientation;
                        // applyOldViewMatrix below may replace it with the view saved from the
                        // last registration.
                        view.SceneSecondary.ViewMatrix = this.Scene.ViewMatrix;

                        view.SceneSecondary.OnMouseDownObject += new OnMouseDownObjectEvent(SceneSecondary_OnMouseDownObject);
                        view.SceneSecondary.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(SceneSecondary_OnMouseMoveOverObject);
                        view.SceneSecondary.OnMouseUpObject += new OnMouseUpObjectEvent(SceneSecondary_OnMouseUpObject);
                        view.SceneSecondary.MouseUp += new System.Windows.Forms.MouseEventHandler(SceneSecondary_MouseUp);
                        view.SceneSecondary.MouseLeave += new EventHandler(SceneSecondary_MouseLeave);
                        view.SceneSecondary.MouseMove += new System.Windows.Forms.MouseEventHandler(SceneSecondary_MouseMove);
                    }
                    // Unsubscribed while objects are added and the view is zoomed and drawn, so
                    // these draws do not reach SceneSecondary_OnFinishedFrame; it is subscribed
                    // again at the end. The -= also prevents a duplicate subscription when the
                    // view is reused.
                    view.SceneSecondary.OnFinishedFrame -= new OnFinishedFrameEvent(SceneSecondary_OnFinishedFrame);
                    foreach (var vo in vf)
                    {
                        // AddObject returns the view's copy, and color, opacity and back-face
                        // changes apply to that copy, not to the original part. Point clouds,
                        // meaning vertices without triangles, are drawn with a negative line
                        // thickness equal to the configured point radius.
                        var vop = view.AddObject(vo);
                        vop.Visible = true;
                        vop.Opacity = 1;
                        if (SurfaceNormalsMayBeInverted)
                            ChangeRenderingForSurfaceNormalsMayBeInverted(vop);
                        if (ColorSecondary != Color.Transparent && !TextureColorsForWaxupOverlapMode)
                            vop.ColorDiffuse = iTry == 0 || InitSeperateView != 0 ? ColorSecondary : Color.LightGray;
                        if (vop.TriangleCount == 0 && vop.VertexCount > 0)
                            vop.LineThickness = -DentalData.Config.ApplicationSettings.PointCloudRendererRadius;
                    }
                    view.SceneSecondary.ViewAxisRotationAreaSize = Scene.ViewAxisRotationAreaSize;
                    view.SceneSecondary.ShowViewAxisRotationArea = Scene.ShowViewAxisRotationArea;

                    applyOldViewMatrix(vf);

                    view.SceneSecondary.SetRotationCenterDefault(false, true);
                    view.SceneSecondary.ZoomToFullScene();
                    view.SceneSecondary.EnforceDrawNow();
                    view.SceneSecondary.OnFinishedFrame += new OnFinishedFrameEvent(SceneSecondary_OnFinishedFrame);
                }
                else if (view != null)
                    view.Clear();
            }

            // Backs up the opacity and material of each part once, before any change. A side stays
            // visible in the main scene unless it has its own secondary view: with only viewFrom,
            // the to parts are shown and the from parts hidden. Everything else is hidden but
            // keeps its ray accelerators.
            foreach (var vo in this.AllPartsIncludingOther)
            {
                if (!this._OpacityBackup.ContainsKey(vo))
                    this._OpacityBackup[vo] = vo.Opacity;
                if (!this._RenderMaterialBackup.ContainsKey(vo))
                    this._RenderMaterialBackup[vo] = vo.RenderMaterial;
                if (this.CurrentToParts.Contains(vo) && (viewTo == null || viewFrom != null))
                {
                    vo.Visible = true;
                    vo.Opacity = 1.0;
                    if (SurfaceNormalsMayBeInverted)
                        ChangeRenderingForSurfaceNormalsMayBeInverted(vo);
                }
                else if (this.CurrentFromParts.Contains(vo) && (viewFrom == null || viewTo != null))
                {
                    vo.Visible = true;
                    vo.Opacity = 1.0;
                    if (SurfaceNormalsMayBeInverted)
                        ChangeRenderingForSurfaceNormalsMayBeInverted(vo);
                }
                else
                {
                    vo.Visible = false;
                    vo.InitMeshAcceleratorsForRays();
                }
            }
            // Each ghost is one mesh merging all parts of its side. A mesh with triangles is
            // simplified only when a quality is set; a mesh without triangles is treated as a
            // point cloud and reduced with 0.1. Both ghosts start hidden, unserialized,
            // non-colliding, 30% opaque and with the first part's material, and only the ghost
            // that moves is added to the viewer.
            Action createGhostObjects = delegate
            {
                currentMovingGhostObject = new ViewerObject(GetScene());
                // The inverse mode is fixed here, when the ghosts are built, from the current
                // InitSeperateView; changing that field later has no effect on this session.
                currentMovingGhostObjectInverse = InitSeperateView < 0;
                currentMovingGhostObject.CopyIntoMesh(vfrom);
                if (currentMovingGhostObject != null)
                {
                    if (currentMovingGhostObject.TriangleCount > 0)
                    {
                        if (!double.IsNaN(PreCollapseFromQuality))
                        {
                            currentMovingGhostObject.MeshSimplificationQuadricEdgeCollapse(PreCollapseFromQuality, PreCollapseFromEdgeLength,
                                0, false);
                        }
                    }
                    else
                    {
                        currentMovingGhostObject.ReducePointCloud(0.1);
                    }
                    currentMovingGhostObject.IsMouseCollider = MouseColliderState.NonCollider;
                    currentMovingGhostObject.SerializationDisabled = true;
                    currentMovingGhostObject.RenderMaterial = vfrom[0].RenderMaterial;
                    currentMovingGhostObject.Opacity = 0.3;
                    currentMovingGhostObject.IsAddedToViewer = !currentMovingGhostObjectInverse;
                    currentMovingGhostObject.Visible = false;
                    currentMovingGhostObject.VisibilityGroupName = "";
                    currentMovingGhostObject.NameShort = "RegistrationMovingObjectName";
                    if (SurfaceNormalsMayBeInverted)
                        ChangeRenderingForSurfaceNormalsMayBeInverted(currentMovingGhostObject);
                }
                currentStaticGhostObject = new ViewerObject(GetScene());
                currentStaticGhostObject.CopyIntoMesh(vto);
                if (currentStaticGhostObject != null)
                {
                    if (currentStaticGhostObject.TriangleCount > 0)
                    {
                        if (!double.IsNaN(PreCollapseToQuality))
                        {
                            currentStaticGhostObject.MeshSimplificationQuadricEdgeCollapse(PreCollapseToQuality, PreCollapseToEdgeLength,
                                0, false);
                        }
                    }
                    else
                    {
                        currentStaticGhostObject.ReducePointCloud(0.1);
                    }
                    currentStaticGhostObject.SerializationDisabled = true;
                    currentStaticGhostObject.RenderMaterial = vto[0].RenderMaterial;
                    currentStaticGhostObject.Opacity = 0.3;
                    currentStaticGhostObject.IsMouseCollider = MouseColliderState.NonCollider;
                    if (SurfaceNormalsMayBeInverted)
                        ChangeRenderingForSurfaceNormalsMayBeInverted(currentStaticGhostObject);
                    currentStaticGhostObject.IsAddedToViewer = currentMovingGhostObjectInverse;
                    currentStaticGhostObject.Visible = false;
                    currentStaticGhostObject.VisibilityGroupName = "";
                    currentStaticGhostObject.NameShort = "RegistrationStaticObjectName";
                }
            };
            if (InitAvoidWindowsHangDetection)
                DentalBaseDotNet.ThreadPowerAcquiration.RunThisFunctionAvoidWindowsHangDetection(createGhostObjects, null, null);
            else
                createGhostObjects();

            // The main scene restores its saved view and is zoomed and centred on the side it
            // still shows: the to parts normally, the from parts in inverse mode.
            if (!currentMovingGhostObjectInverse)
            {
                applyOldViewMatrix(CurrentToParts);
                GetScene().ZoomToObjects(CurrentToParts);
                GetScene().SetRotationCenter(CurrentToParts, false, true); //To don't take alignment axis into account if it is set later
            }
            else
            {
                applyOldViewMatrix(CurrentFromParts);
                GetScene().ZoomToObjects(CurrentFromParts);
                GetScene().SetRotationCenter(CurrentFromParts, false, true); //To don't take alignment axis into account if it is set later
            }
            // If markers survive from before, the auto-run starts right away.
            if (AutoRunInBackgroundNowPossible)
                StartUpdateTimer(true);
        }

        /// <summary>
        /// Schedules an automatic registration. It returns at once unless auto-run is possible and,
        /// with Require3ClickPoints, both sides have three markers. Otherwise it runs the quick
        /// pre-alignment so the ghost follows the markers immediately, and then (re)starts the 300
        /// ms timer.
        /// </summary>
        public void StartUpdateTimer(bool restartTime)
        {
            if (!AutoRunInBackground || !this.AutoRunInBackgroundNowPossible)
                return;
            if (Require3ClickPoints && (PointsClickedFrom.Count < 3 || PointsClickedTo.Count < 3))
                return;
            // A queued background run is asked to stop first. TryEnter returns immediately, so
            // while a registration holds the lock the quick pre-alignment is skipped instead of
            // blocking the UI thread.
            AsyncOperationWatchDog _wd = this.wd;
            if (_wd != null)
                _wd.CancelAsync();
            if (System.Threading.Monitor.TryEnter(lock_preregistrationObject))
            {
                try
                {
                    this.Intern_DoPreregistration();
                }
                finally
                {
                    System.Threading.Monitor.Exit(lock_preregistrationObject);
                }
            }
            if (_AutoUpdateTimer == null)
            {
                // Input priority on the window's dispatcher, so the ticks run on the UI thread.
                _AutoUpdateTimer = new System.Windows.Threading.DispatcherTimer(new TimeSpan(0, 0, 0, 0, 300), System.Windows.Threading.DispatcherPriority.Input, new EventHandler(OnAutoUpdateTimer), this.DentalCADWindow.Dispatcher);
                _AutoUpdateTimer.Start();
            }
            // Start is called again when restartTime is set or when the timer was stopped by a
            // tick or by CancelRegistration.
            if (restartTime || !_AutoUpdateTimer.IsEnabled)
                _AutoUpdateTimer.Start();
        }

        object lock_preregistrationObject = new Object();

        /// <summary>
        /// Timer tick: stops the timer and either postpones the run or cancels the previous one and
        /// starts a new background registration.
        /// </summary>
        public void OnAutoUpdateTimer(object o, EventArgs args)
        {
            if (_AutoUpdateTimer == null)
                return;
            _AutoUpdateTimer.Stop();
            if (!AutoRunInBackground)
                return;
            // Any mouse navigation, or any mouse press or hold within the last 100 ms, in either
            // secondary view or the main scene, or unequal marker counts, postpones the run by
            // another interval. If auto-run is no longer possible, StartUpdateTimer returns early
            // and the timer stays stopped.
            if ((viewFrom != null && (viewFrom.SceneSecondary.IsMouseViewIsActivated || viewFrom.SceneSecondary.GetLastMouseDownOrMouseHoldTimeDistanceInMs(true, true, true) < 100)) ||
                (viewTo != null && (viewTo.SceneSecondary.IsMouseViewIsActivated || viewTo.SceneSecondary.GetLastMouseDownOrMouseHoldTimeDistanceInMs(true, true, true) < 100)) ||
                (GetScene().IsMouseViewIsActivated || GetScene().GetLastMouseDownOrMouseHoldTimeDistanceInMs(true, true, true) < 100) ||
                (PointsClickedFrom.Count != PointsClickedTo.Count || !AutoRunInBackgroundNowPossible)) //allow different numbers of points while user marks points
            {
                AsyncOperationWatchDog __wd = this.wd;
                if (__wd != null)
                    __wd.CancelAsync();
                this.StartUpdateTimer(true);
                return;
            }
            CancelRegistration();
            DoRegistration(true);
        }

        private void SceneSecondary_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }
        #region IDisposable Members


        /// <summary>
        /// Stops auto-run and the timer and clears without restoring materials, then disposes the
        /// ghosts. It restores the scene's view-axis settings, unsubscribes and disposes the
        /// markers and both views; the scene reference is nulled even if one of these steps throws,
        /// so later handler calls return early.
        /// </summary>
        public void Dispose()
        {
            AutoRunInBackground = false;
            if (_AutoUpdateTimer != null)
            {
                _AutoUpdateTimer.Stop();
                _AutoUpdateTimer = null;
            }
            this.Clear(false);
            if (currentMovingGhostObject != null)
            {
                currentMovingGhostObject.Dispose();
                currentMovingGhostObject = null;
            }
            if (currentStaticGhostObject != null)
            {
                currentStaticGhostObject.Dispose();
                currentStaticGhostObject = null;
            }
            var scene = GetScene();
            if (scene != null)
            {
                try
                {
                    if (_ShowViewAxisRotationAreaOld != null)
                        scene.ShowViewAxisRotationArea = (int)_ShowViewAxisRotationAreaOld;
                    if (!double.IsNaN(_ViewAxisRotationAreaSizeOld))
                        scene.ViewAxisRotationAreaSize = _ViewAxisRotationAreaSizeOld;
                    scene.OnMouseDownObject -= new OnMouseDownObjectEvent(scene_OnMouseDownObject);
                    scene.MouseUp -= new System.Windows.Forms.MouseEventHandler(scene_MouseUp);
                    scene.MouseMove -= new System.Windows.Forms.MouseEventHandler(scene_MouseMove);
                    scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(scene_OnMouseMoveOverObject);
                    scene.OnFinishedFrame -= new OnFinishedFrameEvent(scene_OnFinishedFrame);
                    ClearPointMarker();
                    if (viewTo != null)
                    {
                        viewTo.Dispose();
                        viewTo = null;
                    }
                    if (viewFrom != null)
                    {
                        viewFrom.Dispose();
                        viewFrom = null;
                    }
                }
                finally
                {
                    this._scene = null;
                }
            }
        }

        #endregion
        /// <summary>
        /// Leaving a secondary view, or releasing the mouse in one, ends any marker drag.
        /// </summary>
        private void SceneSecondary_MouseLeave(object sender, EventArgs e)
        {
            CurrentPointIndex = 0;
        }
        private void SceneSecondary_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            CurrentPointIndex = 0;
        }

        private void SceneSecondary_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
        {
            CurrentPointIndex = 0;
        }

        /// <summary>
        /// Drags the selected marker while the left button is held and the view is not being
        /// navigated. The event's Button and the live Control.MouseButtons must both be exactly
        /// Left.
        /// </summary>
        private void SceneSecondary_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull == null || argsMayBeNull.ViewerObject == null || argsMayBeNull.ViewerObject.IsDisposedViewerObject || argsMayBeNull.IgnoreFurtherEvents)
                return;
            if (GetScene() == null)
                return;
            if (argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left || argsMayBeNull.ViewerObject.Viewer.IsMouseViewIsActivated)
                return;
            if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.Left)
                return;
            // Only a marker selected by an earlier mouse-down can be dragged. The sign of
            // CurrentPointIndex chooses the side, and the hit object must be one of that side's
            // parts or its copy in that side's view.
            SphereObject _CurrentPointMarker = CurrentPointMarker;
            if (_CurrentPointMarker == null)
                return;
            bool somethingHasBeenModified = false;
            // A background registration that was running counts as a modification, so the finally
            // block notifies listeners and restarts the timer even when the marker does not move.
            if (this.IsRunningAsync)
                somethingHasBeenModified = true;
            this.CancelRegistration();
            try
            {
                int iFromTo = CurrentPointIndex < 0 ? 1 : 0;
                List<ViewerObject> vo = iFromTo == 0 ? CurrentFromParts : CurrentToParts;
                SecondarySceneViewControl view = iFromTo == 0 ? viewFrom : viewTo;
                foreach (var _vo in vo)
                {
                    if (_vo == argsMayBeNull.ViewerObject || view != null && _vo == view.GetPrimary(argsMayBeNull.ViewerObject))
                    {
                        // The hit info is kept as the marker's Tag; the ObjectPartInfo properties
                        // and the registration steps read it from there.
                        _CurrentPointMarker.Location = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                        _CurrentPointMarker.Tag = argsMayBeNull.ObjectPartInfo;
                        if (view != null)
                            view.UpdateObject(_CurrentPointMarker, false, false);
                        argsMayBeNull.IgnoreFurtherEvents = true;
                        somethingHasBeenModified = true;
                        break;
                    }
                }
                // The return inside try still runs the finally block, which notifies listeners
                // and, with auto-run, schedules the next registration.
                return;
            }
            finally
            {
                if (somethingHasBeenModified)
                    this.RaiseOnControlPointModificationDone();
                if (this.AutoRunInBackgroundNowPossible & somethingHasBeenModified)
                    this.StartUpdateTimer(true);
            }
        }

        /// <summary>
        /// Snapshot of the marker locations. The pre-registration and the best fit multiply these
        /// by the ghost's MatrixToWorld before using them.
        /// </summary>
        public List<Vec3> PointsClickedFrom
        {
            get { return pointMarkersFrom.Select(s => s.Location).ToList(); }
        }
        public List<Vec3> PointsClickedTo
        {
            get { return pointMarkersTo.Select(s => s.Location).ToList(); }
        }


        /// <summary>
        /// Hit information of each marker; markers without an ObjectPartInfo tag are skipped. A hit
        /// recorded in viewFrom is rebuilt to refer to the original part, reusing its local
        /// location, normal, vertex and triangle ids.
        /// </summary>
        public List<ObjectPartInfo> PointsClickedFromObjectPartInfo
        {
            get
            {
                var lon = new List<ObjectPartInfo>();
                foreach (var p in pointMarkersFrom)
                {
                    if (p.Tag is ObjectPartInfo)
                    {
                        var op = p.Tag as ObjectPartInfo;
                        if (viewFrom != null && op.Viewer == viewFrom.SceneSecondary)
                        {
                            var prim = viewFrom.GetPrimary(op.ViewerObject);
                            if (prim != null)
                                op = new ObjectPartInfo(prim, false, op.LocationLocal, op.NormalLocal, op.VertexID, op.TriangleID);
                        }
                        lon.Add(op);
                    }
                }
                return lon;
            }
        }
        public List<ObjectPartInfo> PointsClickedToObjectPartInfo
        {
            get
            {
                var lon = new List<ObjectPartInfo>();
                foreach (var p in pointMarkersTo)
                {
                    if (p.Tag is ObjectPartInfo)
                    {
                        var op = p.Tag as ObjectPartInfo;
                        if (viewTo != null && op.Viewer == viewTo.SceneSecondary)
                        {
                            var prim = viewTo.GetPrimary(op.ViewerObject);
                            if (prim != null)
                                op = new ObjectPartInfo(prim, false, op.LocationLocal, op.NormalLocal, op.VertexID, op.TriangleID);
                        }
                        lon.Add(op);
                    }
                }
                return lon;
            }
        }
        private void scene_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            SceneSecondary_OnMouseDownObject(argsMayBeNull);
        }


        public int CurrentPointIndex
        {
            get { return this._iCurrentPoint; }
            set { this._iCurrentPoint = value; }
        }
        /// <summary>
        /// Resolves CurrentPointIndex to a marker. It returns null for 0 or for an index past the
        /// end of the list, for example 3 when only two from markers exist.
        /// </summary>
        public SphereObject CurrentPointMarker
        {
            get
            {
                if (CurrentPointIndex == 0) return null;
                if (CurrentPointIndex < 0)
                {
                    int iIndex = -CurrentPointIndex - 1;
                    if (this.pointMarkersTo.Count <= iIndex)
                        return null;
                    return this.pointMarkersTo[iIndex];
                }
                else
                {
                    int iIndex = CurrentPointIndex - 1;
                    if (this.pointMarkersFrom.Count <= iIndex)
                        return null;
                    return this.pointMarkersFrom[iIndex];
                }
            }
        }

        /// <summary>
        /// Removes the marker's copies from both views before disposing it; removing it from the
        /// marker lists is left to the caller.
        /// </summary>
        private void DisposePointMarker(SphereObject pointMarker)
        {
            if (pointMarker == null)
                return;
            if (viewTo != null)
                viewTo.RemoveObject(pointMarker);
            if (viewFrom != null)
                viewFrom.RemoveObject(pointMarker);
            pointMarker.Dispose();
        }

        /// <summary>
        /// Raised after markers are added, moved, deleted or cleared; listeners run on the thread
        /// that made the change.
        /// </summary>
        public event EventHandler OnControlPointModificationDone;
        public void RaiseOnControlPointModificationDone()
        {
            if (OnControlPointModificationDone != null)
                OnControlPointModificationDone(this, new EventArgs());
        }

        /// <summary>
        /// Mouse-down handler for the main scene and both secondary views. A right click deletes
        /// the selected marker. A left click picks a marker under the ray, adds a new marker, or
        /// moves the nearest marker on the part that was hit.
        /// </summary>
        private void SceneSecondary_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull == null || argsMayBeNull.ViewerObject == null || argsMayBeNull.ViewerObject.IsDisposedViewerObject || argsMayBeNull.IgnoreFurtherEvents)
                return;
            if (GetScene() == null)
                return;
            if (argsMayBeNull.ViewerObject.Viewer.IsMouseViewIsActivated)
                return;
            bool somethingHasBeenModified = false;
            if (this.IsRunningAsync)
                somethingHasBeenModified = true;

            if (OnMouseDownObjectInSecondaryScene != null)
                OnMouseDownObjectInSecondaryScene(argsMayBeNull);
            Viewer viewer = argsMayBeNull.ViewerObject.Viewer;
            if (viewer.IsMouseViewIsActivated)
                return;
            // Deletion happens only while the right button is the only one pressed and a marker is
            // selected; otherwise the right click is handled no further.
            if (argsMayBeNull.Button == System.Windows.Forms.MouseButtons.Right)
            {
                if ((System.Windows.Forms.Control.MouseButtons & ~System.Windows.Forms.MouseButtons.Right) != System.Windows.Forms.MouseButtons.None)
                    return;
                if (CurrentPointIndex != 0 && CurrentPointMarker != null)
                {
                    CancelRegistration();
                    DisposePointMarker(CurrentPointMarker);
                    // Removing marker k shifts the later markers down, so they are recoloured and
                    // relabelled to keep color and label tied to the index. For example, deleting
                    // marker 2 of 4 turns the former marker 3 into a blue " 2".
                    if (CurrentPointIndex < 0)
                    {
                        int iIndex = -CurrentPointIndex - 1;
                        this.CurrentPointIndex = 0;
                        if (pointMarkersTo.Count > iIndex)
                            pointMarkersTo.RemoveAt(iIndex);
                        for (int i = iIndex; i < pointMarkersTo.Count; i++)
                        {
                            var pm = pointMarkersTo[i];
                            pm.ColorDiffuse = pointColors[i];
                            pm.Text = " " + (i + 1).ToString();
                            if (viewTo != null)
                                viewTo.UpdateObject(pm, true, false);
                        }
                    }
                    else
                    {
                        int iIndex = CurrentPointIndex - 1;
                        this.CurrentPointIndex = 0;
                        if (pointMarkersFrom.Count > iIndex)
                            pointMarkersFrom.RemoveAt(iIndex);
                        for (int i = iIndex; i < pointMarkersFrom.Count; i++)
                        {
                            var pm = pointMarkersFrom[i];
                            pm.ColorDiffuse = pointColors[i];
                            pm.Text = " " + (i + 1).ToString();
                            if (viewFrom != null)
                                viewFrom.UpdateObject(pm, true, false);
                        }
                    }
                    RaiseOnControlPointModificationDone();
                    if (AutoRunInBackgroundNowPossible)
                        StartUpdateTimer(true);
                    return;
                }
            }
            else if (argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left)
                return;
            if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.Left)
                return;
            somethingHasBeenModified = somethingHasBeenModified || this.IsRunningAsync;
            this.CancelRegistration();
            bool bCtrl = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0;
            // Clicks in the secondary view edit that view's side, and clicks elsewhere, meaning
            // the main scene, edit the other side; for example, with only viewFrom a main-scene
            // click edits the to markers. Without any secondary view both sides are searched.
            bool? iLimitToFromOrTo = null;//false-only from, true-only to, null both
            if (viewer != null)
            {
                if (viewFrom != null || viewTo != null)
                {
                    if (this.SecondarySceneViewControl != null && viewer == this.SecondarySceneViewControl.SceneSecondary)
                    {
                        if (viewTo == this.SecondarySceneViewControl)
                            iLimitToFromOrTo = true;
                        else
                            iLimitToFromOrTo = false;
                    }
                    else
                    {
                        if (viewTo == null)
                            iLimitToFromOrTo = true;
                        else
                            iLimitToFromOrTo = false;
                    }
                }
            }
            var ifromOrTo = iLimitToFromOrTo == null ? new int[] { 0, 1 } : new int[] { (bool)iLimitToFromOrTo ? 1 : 0 };
            try
            {
                int fromOrToHit = -1, markerIndexHit = -1;
                // A marker still counts if its hit is up to 10 units behind the surface point that
                // was clicked; among all markers hit by the ray, the closest wins.
                double fMinDist = argsMayBeNull.ObjectPartInfo.DistanceToRayOriginIfApplicable + 10.0;
                foreach (int fromOrTo in ifromOrTo)
                {
                    List<SphereObject> pointMarkers = fromOrTo == 0 ? pointMarkersFrom : pointMarkersTo;
                    SecondarySceneViewControl view = fromOrTo == 0 ? viewFrom : viewTo;
                    for (int i = 0; i < pointMarkers.Count; i++)
                    {
                        SphereObject oriobj = pointMarkers[i];
                        SphereObject obj = oriobj;
                        if (view != null && viewer == view.SceneSecondary)
                        {
                            // In a secondary view the ray has to be tested against the view's copy
                            // of the marker, not the original.
                            obj = view.GetSecondary(oriobj) as SphereObject;
                        }
                        if (obj != null)
                        {
                            var hit = obj.findRayIntersection(argsMayBeNull.ObjectPartInfo.RayGlobal);
                            if (hit != null && hit.DistanceToRayOriginIfApplicable < fMinDist)
                            {
                                fMinDist = hit.DistanceToRayOriginIfApplicable;
                                fromOrToHit = fromOrTo;
                                markerIndexHit = i;
                            }
                        }
                    }
                }
                // A hit marker becomes selected and jumps to the clicked surface point, so a
                // following drag moves it further.
                if (markerIndexHit >= 0)
                {
                    if (fromOrToHit == 0)
                        CurrentPointIndex = markerIndexHit + 1;
                    else
                        CurrentPointIndex = -(markerIndexHit + 1);
                    CurrentPointMarker.Location = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                    CurrentPointMarker.Tag = argsMayBeNull.ObjectPartInfo;
                    SecondarySceneViewControl view = fromOrToHit == 0 ? viewFrom : viewTo;
                    if (view != null)
                        view.UpdateObject(CurrentPointMarker, false, false);
                    somethingHasBeenModified = true;
                    argsMayBeNull.IgnoreFurtherEvents = true;
                }
                else
                {
                    // No marker was hit: the click applies only if it landed on a part of an
                    // allowed side.
                    CurrentPointIndex = 0;
                    if (CurrentPointIndex == 0)
                    {
                        foreach (int fromOrTo in ifromOrTo)
                        {
                            List<ViewerObject> vparts = fromOrTo == 0 ? this.CurrentFromParts : this.CurrentToParts;
                            SecondarySceneViewControl view = fromOrTo == 0 ? viewFrom : viewTo;
                            List<SphereObject> pointMarkers = fromOrTo == 0 ? pointMarkersFrom : pointMarkersTo;
                            foreach (var vo in vparts)
                            {
                                if (vo == argsMayBeNull.ViewerObject || view != null && vo == view.GetPrimary(argsMayBeNull.ViewerObject))
                                {
                                    // A new marker is added when the side has none, when Ctrl is
                                    // held, when the setting that makes Ctrl add points is off, or
                                    // while Require3ClickPoints still needs markers; otherwise the
                                    // nearest marker is moved.
                                    if (pointMarkers.Count == 0 || bCtrl || !DentalData.Config.ApplicationSettings.RegistrationToolControlKeyAddsPoints || (Require3ClickPoints && pointMarkers.Count < 3)) //add a new point marker
                                    {
                                        // At five markers no more can be added, so the click falls
                                        // through to moving the nearest marker.
                                        if (pointMarkers.Count < pointColors.Count)
                                        {
                                            argsMayBeNull.IgnoreFurtherEvents = true;
                                            var pm = new SphereObject(GetScene(), argsMayBeNull.ObjectPartInfo.LocationGlobal, 0.025, true);
                                            pm.SerializationDisabled = true;
                                            pm.Tag = argsMayBeNull.ObjectPartInfo;
                                            pm.IsAddedToViewer = true;
                                            pm.ColorDiffuse = pointColors[pointMarkers.Count];
                                            pm.Text = " " + (pointMarkers.Count + 1).ToString();
                                            pm.FontSize = 0.2;
                                            pm.IsMouseCollider = MouseColliderState.NonCollider;
                                            if (view != null)
                                                (view.AddObject(pm) as SphereObject).IsMouseCollider = MouseColliderState.NonCollider;
                                            // A marker placed on a hidden part starts hidden as
                                            // well.
                                            if (!vo.Visible)
                                                pm.Visible = false;
                                            pointMarkers.Add(pm);
                                            somethingHasBeenModified = true;
                                            argsMayBeNull.IgnoreFurtherEvents = true;
                                            // The new marker is selected at once, so dragging
                                            // right after the click moves it.
                                            this.CurrentPointIndex = pointMarkers.Count * (fromOrTo == 0 ? 1 : -1);
                                            // The break leaves the part loop, which also skips the
                                            // move step below.
                                            break;
                                        }
                                    }
                                    // move the nearest marker to clicked position
                                    {
                                        // Scanning from the last marker with a strict comparison
                                        // keeps the highest index on ties.
                                        int iUseIndex = pointMarkers.Count - 1;
                                        double fMinDistMarker = double.MaxValue;
                                        for (int i = pointMarkers.Count - 1; i >= 0; i--)
                                        {
                                            double dist = pointMarkers[i].Location.distanceTo(argsMayBeNull.ObjectPartInfo.LocationGlobal);
                                            if (dist < fMinDistMarker)
                                            {
                                                fMinDistMarker = dist;
                                                iUseIndex = i;
                                            }
                                        }
                                        ViewerObject voMarke = pointMarkers[iUseIndex];
                                        voMarke.Location = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                                        voMarke.Tag = argsMayBeNull.ObjectPartInfo;
                                        if (fromOrTo == 0)
                                            CurrentPointIndex = iUseIndex + 1;
                                        else
                                            CurrentPointIndex = -(iUseIndex + 1);
                                        somethingHasBeenModified = true;
                                        argsMayBeNull.IgnoreFurtherEvents = true;
                                        if (view != null)
                                            view.UpdateObject(CurrentPointMarker, false, false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs however the try block ended, so every change notifies listeners and, when
                // auto-run is possible, schedules a new registration.
                if (somethingHasBeenModified)
                    RaiseOnControlPointModificationDone();
                if (AutoRunInBackgroundNowPossible && somethingHasBeenModified)
                    StartUpdateTimer(true);
            }
        }

        /// <summary>
        /// True only while the background thread is alive; a synchronous run is reported by
        /// IsRunning instead.
        /// </summary>
        public bool IsRunningAsync
        {
            get { return m_Thread != null && m_Thread.IsAlive; }
        }

        /// <summary>
        /// Stops the timer and blocks the calling thread until the background thread has ended,
        /// asking the watchdog to cancel every 10 ms. The thread and watchdog fields are cleared
        /// even if the wait throws.
        /// </summary>
        public void CancelRegistration()
        {
            if (this._AutoUpdateTimer != null)
                _AutoUpdateTimer.Stop();
            if (m_Thread != null)
            {
                try
                {
                    while (m_Thread.IsAlive)
                    {
                        if (wd != null)
                            wd.CancelAsync();
                        Thread.Sleep(10);
                    }
                }
                finally
                {
                    m_Thread = null;
                    wd = null;
                }
            }
        }
        public void DoRegistration()
        {
            DoRegistration(false);
        }
        /// <summary>
        /// Runs the full registration inline or on a background thread. Nothing happens without
        /// both ghosts, and an async request is dropped while a background run is still alive; a
        /// synchronous request cancels such a run through CancelRegistration instead.
        /// </summary>
        public void DoRegistration(bool async)
        {
            if (currentMovingGhostObject == null || currentStaticGhostObject == null)
                return;
            if (async && m_Thread != null && m_Thread.IsAlive)
                return;
            // Holds the running counter during the call, so IsRunning is true even before the
            // thread starts.
            using (IsRunningLock runner = new IsRunningLock(this))
            {
                CurrentResultRegistrationWithoutPointsIsIdentityMatrix = null;

                this.CancelRegistration();
                if (async)
                {
                    this.wd = new AsyncOperationWatchDog();
                    // A background thread does not keep the process alive; it is stopped only
                    // through the watchdog polled inside the registration.
                    this.m_Thread = new Thread(Internal_DoRegistration);
                    this.m_Thread.IsBackground = true;
                    this.m_Thread.Start();
                }
                else
                {
                    Internal_DoRegistration();
                }
            }
        }

        public event OnRegistrationFinishedEventHandler OnRegistrationFinished;
        public event OnRegistrationStateChangedEventHandler OnRegistrationStateChanged;

        public bool IsRunning
        {
            get { return this.m_IsRunningInt.get() > 0; }
        }

        /// <summary>
        /// Forwards the running state to listeners, using BeginInvoke on the scene when called from
        /// another thread. IsRunning is read only when the handler runs, not when the call was
        /// queued.
        /// </summary>
        public void InvokeOnRegistrationStateChanged()
        {
            OnRegistrationStateChangedEventHandler h = this.OnRegistrationStateChanged;
            if (h == null)
                return;
            var scene = GetScene();
            if (scene == null)
                return;
            if (scene.InvokeRequired)
            {
                ((System.Windows.Forms.Control)GetScene()).BeginInvoke(new Action(() =>
                {
                    h(this, this.IsRunning);
                }));
            }
            else
            {
                h(this, this.IsRunning);
            }
        }

        /// <summary>
        /// Scoped counter. Construction increments m_IsRunningInt and raises the state event on the
        /// first increment. Dispose decrements once (rs is nulled, so a second Dispose does
        /// nothing) and raises the event again when the count falls to zero or below. On the
        /// synchronous path DoRegistration, Internal_DoRegistration and Intern_DoPreregistration
        /// nest, and only the outermost level raises the event.
        /// </summary>
        class IsRunningLock : IDisposable
        {
            Registration3DToolSingleClick rs;
            public void Dispose()
            {
                Registration3DToolSingleClick rs = this.rs;
                this.rs = null;
                if ((rs != null) && ((rs.m_IsRunningInt = rs.m_IsRunningInt - 1) <= 0))
                    rs.InvokeOnRegistrationStateChanged();
            }
            internal IsRunningLock(Registration3DToolSingleClick rs)
            {
                if (rs != null)
                {
                    this.rs = rs;
                    if ((rs.m_IsRunningInt = rs.m_IsRunningInt + 1) == 1)
                        rs.InvokeOnRegistrationStateChanged();
                }
            }
        }

        /// <summary>
        /// Original collider state of parts whose collider mode was changed to show a result;
        /// UndoExternalMatrixChanges and Clear write these back.
        /// </summary>
        Dictionary<ViewerObject, MouseColliderState> m_MouseColliderStateBackups = new Dictionary<ViewerObject, MouseColliderState>();

        /// <summary>
        /// Reverts a displayed result: each affected original part takes back the MatrixToWorld of
        /// its copy in the secondary view, is hidden again, and gets its saved collider state. With
        /// RestrictToTopologicalComponents only parts carrying a clicked point are touched, and for
        /// the from side the copy's opacity is also reset to 1.
        /// </summary>
        public void UndoExternalMatrixChanges()
        {
            if (this.viewFrom != null)
            {
                foreach (var objOrig in this.CurrentFromParts)
                {
                    var obj = viewFrom.GetSecondary(objOrig);
                    if (obj != null)
                    {
                        if (!RestrictToTopologicalComponents || this.PointsClickedFromObjectPartInfo.Exists(p => p.ViewerObject == obj || p.ViewerObject == objOrig))
                        {
                            objOrig.MatrixToWorld = obj.MatrixToWorld;
                            objOrig.Visible = false;
                            if (m_MouseColliderStateBackups.ContainsKey(objOrig))
                            {
                                objOrig.IsMouseCollider = m_MouseColliderStateBackups[objOrig];
                                m_MouseColliderStateBackups.Remove(objOrig);
                            }
                            if (RestrictToTopologicalComponents)
                                obj.OpacitySignedWithVisibility = 1.0;
                        }
                    }
                }
            }
            if (this.viewTo != null)
            {
                foreach (var objOrig in this.CurrentToParts)
                {
                    var obj = viewTo.GetSecondary(objOrig);
                    if (obj != null)
                    {
                        if (!RestrictToTopologicalComponents || this.PointsClickedToObjectPartInfo.Exists(p => p.ViewerObject == obj || p.ViewerObject == objOrig))
                        {
                            objOrig.MatrixToWorld = obj.MatrixToWorld;
                            objOrig.Visible = false;
                            if (m_MouseColliderStateBackups.ContainsKey(objOrig))
                            {
                                objOrig.IsMouseCollider = m_MouseColliderStateBackups[objOrig];
                                m_MouseColliderStateBackups.Remove(objOrig);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Quick pre-alignment of the ghost from the markers and the view orientations. It returns
        /// false when the ghosts are missing, when three required markers are missing, when the
        /// result is NaN or zero, or when an exception occurs, and true otherwise.
        /// </summary>
        bool Intern_DoPreregistration()
        {
            CurrentResultRegistrationWithoutPointsIsIdentityMatrix = null;
            if (currentStaticGhostObject == null || currentMovingGhostObject == null)
                return false;
            if (Require3ClickPoints && (PointsClickedFrom.Count < 3 || PointsClickedTo.Count < 3))
                return false;
            using (IsRunningLock runner = new IsRunningLock(this))
            {
                try
                {

                    // Monitor locks are re-entrant, so this works when called from
                    // StartUpdateTimer's TryEnter or from Internal_DoRegistration, which already
                    // hold the lock.
                    lock (lock_preregistrationObject)
                    {
                        if (this.UndoExternalMatrixChangesOnStart || ShowResultAfterRegistrationInsteadOfColoring || ShowResultsInMainViewer)
                            this.UndoExternalMatrixChanges();
                        Matrix4 viewregmat = Matrix4.Identity;
                        bool pointMarkersCountNot3 = true;
                        // With three or more markers on both sides, the pairs are matched by index
                        // up to the shorter list and fitted point to point in world coordinates.
                        if (pointMarkersFrom.Count >= 3 && pointMarkersTo.Count >= 3)
                        {
                            var pointsClickedFromTo = new List<KeyValuePair<Vec3, Vec3>>();
                            for (int i = 0; i < Math.Min(pointMarkersFrom.Count, pointMarkersTo.Count); i++)
                                pointsClickedFromTo.Add(new KeyValuePair<Vec3, Vec3>(currentMovingGhostObject.MatrixToWorld * pointMarkersFrom[i].Location, currentStaticGhostObject.MatrixToWorld * pointMarkersTo[i].Location));
                            Matrix4 transform = Matrix4.Zero;
                            // The fit is accepted only with a finite error and a finite, non-zero
                            // transform whose 3x3 determinant is within 0.01 of 1, which rejects
                            // mirrored or volume-changing results.
                            if (Registration3D.PointToPointRegistration(pointsClickedFromTo, ref transform, false) < double.MaxValue && !transform.isNaN_Or_Infinity && !(transform.isZero) && Math.Abs(transform.Det3 - 1) < 0.01)
                            {
                                viewregmat = transform;
                                pointMarkersCountNot3 = false;
                            }
                            else
                                pointMarkersCountNot3 = true;
                        }

                        bool alternate = false;
                        // Whenever the point fit was not used, the first marker pair fixes a
                        // translation. For example, a to marker at (5,0,0) and a from marker at
                        // (2,1,0) in world give a translation of (3,-1,0).
                        if (pointMarkersFrom.Count >= 1 && pointMarkersTo.Count >= 1)
                        {
                            CurrentResultRegistrationWithoutPointsIsIdentityMatrix = false;
                            if ((pointMarkersFrom.Count <= 1 || pointMarkersTo.Count <= 1) || pointMarkersCountNot3)
                            {
                                viewregmat = Matrix4.Translation(currentStaticGhostObject.MatrixToWorld * pointMarkersTo[0].Location - currentMovingGhostObject.MatrixToWorld * pointMarkersFrom[0].Location);
                            }

                        }
                        else
                        {
                            // A side without markers resets the ghost using its own matrix, which
                            // marks the result as the without-points case.
                            viewregmat = Matrix4.Identity;
                            if (currentMovingGhostObjectInverse)
                                viewregmat = currentStaticGhostObject.MatrixToWorld;
                            else
                                viewregmat = currentMovingGhostObject.MatrixFromWorld;
                            alternate = true;
                            CurrentResultRegistrationWithoutPointsIsIdentityMatrix = true;
                        }

                        if (!alternate)
                        {
                            // The view-based rotation is added only when the point fit was not
                            // used and the from and to viewers are two different viewers.
                            if (pointMarkersFrom.Count < 3 || pointMarkersTo.Count < 3 || pointMarkersCountNot3)
                            {
                                var secviewFrom = viewFrom == null ? GetScene() : viewFrom.SceneSecondary;
                                var secviewTo = viewTo == null ? GetScene() : viewTo.SceneSecondary;
                                if (secviewFrom != null && secviewTo != null && secviewFrom != secviewTo)
                                {
                                    bool done = false;
                                    // The normal-based variant needs a positive smoothing radius,
                                    // normals that are not marked invertible, at least one hit per
                                    // side, and fewer than three hits on some side.
                                    if (!double.IsNaN(this.SurfaceNormalUseForPrealignRadius) && SurfaceNormalUseForPrealignRadius > 0 &&
                                        !this.SurfaceNormalsMayBeInverted && PointsClickedToObjectPartInfo.Count > 0 && PointsClickedFromObjectPartInfo.Count > 0)
                                    {
                                        if (this.PointsClickedToObjectPartInfo.Count < 3 || this.PointsClickedFromObjectPartInfo.Count < 3)
                                        {
                                            Vec3 normalTo = PointsClickedToObjectPartInfo[0].ViewerObject.MatrixToWorld.MultDirMatrix(PointsClickedToObjectPartInfo[0].ViewerObject.CalculateSmoothedNormal(PointsClickedToObjectPartInfo[0].Vertex, int.MaxValue, this.SurfaceNormalUseForPrealignRadius)).GetNormalized();
                                            Vec3 normalFrom = PointsClickedFromObjectPartInfo[0].ViewerObject.MatrixToWorld.MultDirMatrix(PointsClickedFromObjectPartInfo[0].ViewerObject.CalculateSmoothedNormal(PointsClickedFromObjectPartInfo[0].Vertex, int.MaxValue, this.SurfaceNormalUseForPrealignRadius)).GetNormalized();
                                            if (!normalTo.isNaN_Or_Infinity && !(normalTo.isZeroVector) && !normalFrom.isNaN_Or_Infinity && !(normalFrom.isZeroVector))
                                            {
                                                if (this.currentMovingGhostObjectInverse)
                                                    throw new NotImplementedException("viewRegistration matrix for currentMovingGhostObjectInverse for SurfaceNormalUseForPrealignRadius implementation not checked");
                                                else
                                                {
                                                    Vec3 fromBasis = Vec3.Zero;
                                                    var fromBasisPrefer = secviewFrom.ViewDirection;
                                                    {
                                                        var pl0 = new CPlane(normalFrom);
                                                        var basis0 = pl0.BasisVector0;
                                                        var pl1 = new CPlane(normalFrom);
                                                        var basis1 = pl1.BasisVector1;
                                                        // Picks the in-plane basis vector less aligned with
                                                        // the from view's direction, that is, the one lying
                                                        // more in the screen plane.
                                                        if (Math.Abs(basis0.Dot(fromBasisPrefer)) < Math.Abs(basis1.Dot(fromBasisPrefer)))
                                                            fromBasis = basis0;
                                                        else
                                                            fromBasis = basis1;
                                                    }

                                                    Vec3 toBasis;
                                                    {
                                                        var plOnSurface = new CPlane(normalTo);
                                                        // The rotation between the two views carries the
                                                        // chosen direction from the from view into the to
                                                        // view, and projecting it onto the to surface's
                                                        // plane gives the matching in-plane direction. If
                                                        // the projection is shorter than 0.001 (the
                                                        // direction is nearly along the normal), this
                                                        // variant is dropped and the plain view rotation
                                                        // below is used.
                                                        var viewMatrixDiff = secviewFrom.ViewMatrix * secviewTo.ViewMatrix.Inverse();
                                                        viewMatrixDiff = viewMatrixDiff.GetRotationMatrix3();
                                                        toBasis = plOnSurface.projectVector(viewMatrixDiff.MultDirMatrix(fromBasis).GetNormalized());
                                                    }
                                                    if (toBasis.GetLength() > 0.001)
                                                    {
                                                        toBasis.Normalize();
                                                        // Rotation mapping the from frame (fromBasis,
                                                        // normalFrom) onto the to frame (toBasis, normalTo),
                                                        // combined with the rotation of the ghost's
                                                        // MatrixFromWorld.
                                                        Matrix4 addToViewMatrix = (currentMovingGhostObject.MatrixFromWorld.GetRotationMatrix3() *
                                                            Matrix4.TransformationFromCoordinateSystem(fromBasis, Vec3.Zero, normalFrom) *
                                                            Matrix4.TransformationToCoordinateSystem(toBasis, Vec3.Zero, normalTo));
                                                        Vec3 movingAround = Vec3.Zero;
                                                        for (int i = 0; i < pointMarkersFrom.Count; i++)
                                                            movingAround += (currentMovingGhostObject.MatrixToWorld * pointMarkersFrom[i].Location);
                                                        // The rotation is applied about the world centroid
                                                        // of the from markers, so markers at (0,0,0) and
                                                        // (2,0,0) rotate about (1,0,0); without markers it
                                                        // turns about the ghost's location.
                                                        if (pointMarkersFrom.Count == 0)
                                                            movingAround = currentMovingGhostObject.Location;
                                                        else
                                                            movingAround /= pointMarkersFrom.Count;
                                                        viewregmat = Matrix4.Translation(-movingAround) * addToViewMatrix * Matrix4.Translation(movingAround) * viewregmat;
                                                        done = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Plain view-based rotation: the rotation between the from and
                                    // to views is applied about the marker centroid, so turning
                                    // one view turns the ghost with it.
                                    if (!done)
                                    {
                                        if (currentMovingGhostObjectInverse)
                                        {
                                            // In inverse mode the static ghost's rotation and the
                                            // centroid of the to markers are used, and the factor
                                            // order is reversed, because the inverse of viewregmat
                                            // is later applied to the static ghost.
                                            var addToViewMatrix = ((secviewFrom.ViewMatrix * secviewTo.ViewMatrix.Inverse()).GetRotationMatrix3() * currentStaticGhostObject.MatrixToWorld.GetRotationMatrix3());
                                            Vec3 movingAround = Vec3.Zero;
                                            for (int i = 0; i < pointMarkersTo.Count; i++)
                                                movingAround += (currentStaticGhostObject.MatrixToWorld * pointMarkersTo[i].Location);
                                            if (pointMarkersTo.Count == 0)
                                                movingAround = currentStaticGhostObject.Location;
                                            else
                                                movingAround /= pointMarkersTo.Count;
                                            viewregmat = viewregmat * Matrix4.Translation(-movingAround) * addToViewMatrix * Matrix4.Translation(movingAround);
                                        }
                                        else
                                        {
                                            var addToViewMatrix = ((currentMovingGhostObject.MatrixFromWorld.GetRotationMatrix3() *
                                                (secviewFrom.ViewMatrix * secviewTo.ViewMatrix.Inverse()).GetRotationMatrix3()));
                                            Vec3 movingAround = Vec3.Zero;
                                            for (int i = 0; i < pointMarkersFrom.Count; i++)
                                                movingAround += (currentMovingGhostObject.MatrixToWorld * pointMarkersFrom[i].Location);
                                            if (pointMarkersFrom.Count == 0)
                                                movingAround = currentMovingGhostObject.Location;
                                            else
                                                movingAround /= pointMarkersFrom.Count;
                                            viewregmat = Matrix4.Translation(-movingAround) * addToViewMatrix * Matrix4.Translation(movingAround) * viewregmat;
                                        }
                                    }
                                }
                            }
                        }
                        // A NaN or zero matrix aborts without moving the ghost. An identity result
                        // within float.Epsilon also leaves the ghost untouched but still counts as
                        // success.
                        if (viewregmat.isNaN_Or_Infinity || viewregmat.isZero)
                            return false;
                        if (!viewregmat.Equals(Matrix4.Identity, float.Epsilon))
                        {
                            var parts = new List<ViewerObject>();
                            var partsTarget = new List<ViewerObject>();
                            if (currentMovingGhostObjectInverse)
                            {
                                parts.Add(currentStaticGhostObject);
                                partsTarget.AddRange(CurrentFromParts);
                            }
                            else
                            {
                                parts.Add(currentMovingGhostObject);
                                partsTarget.AddRange(CurrentToParts);
                            }
                            // The old coloring is removed from the parts, but the textures are
                            // kept for reuse.
                            if (!this.ShowResultAfterRegistrationInsteadOfColoring)
                                ClearFalseColors(false);
                            if (currentMovingGhostObjectInverse)
                            {
                                currentStaticGhostObject.MatrixToWorld *= viewregmat.Inverse();
                                currentStaticGhostObject.Visible = ShowGhostObjectNow;
                            }
                            else
                            {
                                currentMovingGhostObject.MatrixToWorld *= viewregmat;
                                currentMovingGhostObject.Visible = ShowGhostObjectNow;
                            }
                            // Only a redraw is requested here, because this code may run on the
                            // background thread.
                            GetScene().EnforceDrawSoon();
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // Failures are reported through ErrorReporting without rethrowing, so both the
                    // timer path and the registration thread continue.
                    DentalConfig.ErrorReporting.HandleException(new Exception("Intern_DoPreregistration failed", e), false);
                    return false;
                }
            }

            
        }

        /// <summary>
        /// Presets for scan merging. Single-die matching uses the die-matching distances, two-step
        /// registration and the topological restriction; full merging uses the merging distances
        /// with both turned off. Both use the merging pre-collapse settings, the normal
        /// pre-alignment radius, a transparent secondary color and the merging texture bounds.
        /// </summary>
        public void InitializeDefaultSettingsForScanMerging(bool isSingleDieMatchingOnly)
        {
            this.MaxDistanceDefault = double.NaN;
            this.OverlapFactorDefault = double.NaN;
            this.PointRegistrationRadius = double.NaN;
            this.SurfaceNormalsMayBeInverted = false;
            this.PreCollapseFromQuality = double.NaN;
            this.PreCollapseToQuality = double.NaN;
            this.ColorSecondary = Color.Transparent;
            this.PreCollapseFromQuality = ApplicationSettings.RegistrationScanMergeMatching_PreCollapseQuality;
            this.PreCollapseFromEdgeLength = ApplicationSettings.RegistrationScanMergeMatching_PreCollapseEdgeLength;
            this.PreCollapseToQuality = ApplicationSettings.RegistrationScanMergeMatching_PreCollapseQuality;
            this.PreCollapseToEdgeLength = ApplicationSettings.RegistrationScanMergeMatching_PreCollapseEdgeLength;
            this.SurfaceNormalUseForPrealignRadius = ApplicationSettings.RegistrationScanMergeMatching_SurfaceNormalUseForPrealignRadius;
            if (isSingleDieMatchingOnly)
            {
                this.MaxDistanceDefault = ApplicationSettings.RegistrationDieMatching_MaxDistanceDefault;
                this.OverlapFactorDefault = ApplicationSettings.RegistrationDieMatching_OverlapFactorDefault;
                this.PointRegistrationRadius = ApplicationSettings.RegistrationDieMatching_PointRegistrationRadiusDefault;
                this.TwoStepRegistration = true;
                this.RestrictToTopologicalComponents = true;
            }
            else
            {
                this.MaxDistanceDefault = ApplicationSettings.RegistrationScanMergeMatching_MaxDistanceDefault;
                this.OverlapFactorDefault = ApplicationSettings.RegistrationScanMergeMatching_OverlapFactorDefault;
                this.PointRegistrationRadius = ApplicationSettings.RegistrationScanMergeMatching_PointRegistrationRadiusDefault;
                this.TwoStepRegistration = false;
                this.RestrictToTopologicalComponents = false;
            }

            this.TextureForDistanceVisualizationMin = ApplicationSettings.ScanRegistrationTextureDistanceVisualizationMinForMerging;
            this.TextureForDistanceVisualizationMax = ApplicationSettings.ScanRegistrationTextureDistanceVisualizationMaxForMerging;
        }

        /// <summary>
        /// Reads the view matrix stored by the last registration, optionally combined with the
        /// part's current MatrixToWorld; it returns null for a null part or a stored value that is
        /// missing, NaN or zero.
        /// </summary>
        public Matrix4? GetLastViewMatrixAfterDoneRegistration(ToothPart tp, bool inWorldCoordinates)
        {
            if (tp == null)
                return null;
            var matDataV = tp.GetMeshData_Matrix4(RegistrationSingleClick_LastViewMatrixName);
            var matDataValue = matDataV ?? Matrix4.Zero;
            if (!matDataValue.isNaN_Or_Infinity && !matDataValue.isZero)
            {
                if (inWorldCoordinates)
                    return matDataValue * tp.MatrixToWorld;
                else
                    return matDataValue;
            }
            else
                return null;
        }

        /// <summary>
        /// Ghost visibility rule. While a side has no markers, the ghost stays hidden until a
        /// pre-registration has run. It is shown once both sides have three markers. With fewer
        /// markers it is hidden when three are required, and otherwise the setting decides: a
        /// positive value shows it, a negative value shows it only when neither auto-run nor result
        /// display is on, and zero hides it.
        /// </summary>
        bool ShowGhostObjectNow
        {
            get
            {
                if (pointMarkersFrom == null || pointMarkersTo == null || pointMarkersFrom.Count == 0 || pointMarkersTo.Count == 0)
                {
                    if (this.CurrentResultRegistrationWithoutPointsIsIdentityMatrix == null)
                        return false;
                }
                if (pointMarkersFrom.Count >= 3 && pointMarkersTo.Count >= 3)
                    return true;
                else if (this.Require3ClickPoints)
                    return false;
                if (ApplicationSettings.RegistrationToolShowGhostObject > 0)
                    return true;
                else if (ApplicationSettings.RegistrationToolShowGhostObject < 0)
                {
                    if (!AutoRunInBackground && !ShowResultAfterRegistrationInsteadOfColoring)
                        return true;
                }
                return false;
            }
        }

        public bool TwoStepRegistration;

        /// <summary>
        /// Full registration: re-runs the pre-alignment, then one or two best-fit passes on the
        /// ghosts. After the last pass it applies the result to the moving ghost, builds the false
        /// coloring or shows the result on the parts, stores the view matrices and raises
        /// OnRegistrationFinished on the UI thread.
        /// </summary>
        private void Internal_DoRegistration()
        {
            using (IsRunningLock runner = new IsRunningLock(this))
            {
                try
                {
                    CurrentResultRegistrationWithoutPointsIsIdentityMatrix = null;

                    if (currentStaticGhostObject == null || currentMovingGhostObject == null)
                        return;
                    // Holds the lock for the whole run, so StartUpdateTimer's TryEnter skips its
                    // quick pre-alignment meanwhile; the pre-registration here resets the ghost's
                    // start pose from the current markers.
                    lock (lock_preregistrationObject)
                    {
                        if (!Intern_DoPreregistration())
                            return;
                        Matrix4 mat = Matrix4.Identity;
                        double errLast = double.NaN;
                        bool success = false;
                        int iCount = 1;
                        double restrictDistance = double.MaxValue;
                        ToothPart matWithThis = null;
                        // A waxup-merging part switches to two passes with special labels, and the
                        // first one found ends the search. An extra-bite part with a jaw and
                        // clicked points on both sides limits the fit to the surface near the
                        // click points, using the smaller of two configured radii for the one
                        // antagonist type checked here.
                        foreach (var vo in this.CurrentParts)
                        {
                            var tp = vo as DentalData.ToothPart;
                            if (tp != null)
                            {
                                if (tp.PartType == ToothPartType.MergingMatWaxup)
                                {
                                    matWithThis = tp;
                                    iCount = 2;
                                    break;
                                }
                                else if (tp.PartType == ToothPartType.ExtraBite && tp.Jaw != null && PointsClickedFrom.Count >= 1 && PointsClickedTo.Count >= 1)
                                {
                                    if (tp.Jaw.AntagonistType == AntagonistType.DigitizerOnDigitizerBlanarcharBohnenkampResinPlateRegistrationWithoutColorsSimulated)
                                        restrictDistance = Math.Min(DentalData.Config.ApplicationSettings.ExtraBiteRegistrationRestrictToDistanceNearClickpointRadius,
                                            DentalData.Config.ApplicationSettings.ExtraBiteRegistrationRestrictToDistanceNearClickpointRadiusDigitialImpression);
                                    else
                                        restrictDistance = DentalData.Config.ApplicationSettings.ExtraBiteRegistrationRestrictToDistanceNearClickpointRadius;
                                }
                            }
                        }
                        // TwoStepRegistration alone also gives two passes: a coarse first pass
                        // guided by the clicks and a fine second pass.
                        if (matWithThis == null && this.TwoStepRegistration)
                            iCount = 2;
                        for (int iTry = 0; iTry < iCount; iTry++)
                        {
                            success = false;
                            // Base settings for every pass: 800 iterations and mesh sampling
                            // disabled on both models; the branches below change them.
                            var settings = new Registration3DSettings(400, 0.001, 10.3, 0.2);
                            settings.model_sampling_static_edge_length = double.PositiveInfinity;
                            settings.model_sampling_moving_edge_length = double.PositiveInfinity;
                            settings.disable_model_sampling_moving = true;
                            settings.disable_model_sampling_static = true;
                            settings.nIterations = 800;
                            // Second waxup pass: both ghosts get their labels cleared and
                            // recomputed, and the fit is restricted to the labeled regions with
                            // 3000 iterations.
                            if (matWithThis != null && iTry == 1)
                            {
                                for (int i = 0; i < 2; i++)
                                {
                                    var mod = i == 0 ? currentMovingGhostObject : currentStaticGhostObject;
                                    mod.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Label25);
                                    // Every stage checks the watchdog so a cancelled run stops
                                    // early; the break after the inner loop then also leaves the
                                    // pass loop.
                                    if (wd != null && wd.CancellationPending)
                                        break;
                                    Matrix4 matToOther = mod.MatrixToWorld * matWithThis.MatrixFromWorld;
                                    for (int v = 0; v < mod.VertexCount; v++)
                                    {
                                        if (wd != null && wd.CancellationPending)
                                            break;
                                        var vertex = mod.GetVertexAt(v);
                                        // Labels boundary vertices and vertices whose smoothed
                                        // normal, in matWithThis's coordinates, has |z| below 0.5;
                                        // for unit normals that is more than 60 degrees away from
                                        // both +z and -z.
                                        if (vertex.IsBoundaryPoint || Math.Abs(matToOther.MultDirMatrix(vertex.GetSmoothedSurfaceNormal()).z) < 0.5)
                                            vertex.ActivateFeatureLabel(FeatureLabel.Label25);
                                    }
                                    if (wd != null && wd.CancellationPending)
                                        break;
                                    mod.RegionGrowingOfFeatureLabels(FeatureLabel.Label25, 2, FeatureLabel.None, FeatureLabel.None);
                                    if (wd != null && wd.CancellationPending)
                                        break;
                                    settings.disable_model_sampling_moving = false;
                                    settings.disable_model_sampling_static = false;
                                    settings.restrict_to_these_feature_labels_in_moving_model = FeatureLabel.Label25;
                                    settings.restrict_to_these_feature_labels_in_static_model = FeatureLabel.Label25;
                                    settings.nIterations = 3000;
                                    settings.stopError = 0.001;
                                }
                                if (wd != null && wd.CancellationPending)
                                    break;
                            }
                            else if (RestrictToTopologicalComponents || (this.TwoStepRegistration && iTry == 0))
                            {
                                // Labels the region around each marker on both ghosts and
                                // restricts the fit to it; inverse mode throws here, and the catch
                                // below reports a failed registration.
                                for (int i = 0; i < 2; i++)
                                {
                                    List<SphereObject> handleMarkers = i == 0 ? pointMarkersFrom : pointMarkersTo;
                                    var mod = i == 0 ? currentMovingGhostObject : currentStaticGhostObject;
                                    mod.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Label25);
                                    bool labelPositiveUsed = false;
                                    if (this.currentMovingGhostObjectInverse)
                                        throw new NotImplementedException("currentMovingGhostObjectInverse not checked with RestrictToTopologicalComponents || (TwoStepRegistration && iTry == 0)");
                                    Matrix4 m11 = Matrix4.Identity;
                                    if (i == 0)
                                        m11 = this.currentMovingGhostObject.MatrixToWorld;
                                    else
                                        m11 = this.currentStaticGhostObject.MatrixToWorld;
                                    foreach (SphereObject s in handleMarkers)
                                    {
                                        // Each marker is mapped to world through its ghost and
                                        // snapped to the nearest mesh point; only points with a
                                        // triangle get labeled, so a pure point cloud gets no
                                        // label.
                                        Vec3 vglobalCoordinateOfMarker = m11 * s.Location;
                                        ObjectPartInfo oPartInfo = mod.findNearestPoint(vglobalCoordinateOfMarker);
                                        if (oPartInfo != null && oPartInfo.TriangleID >= 0)
                                        {
                                            labelPositiveUsed = true;
                                            oPartInfo.Vertex.ActivateFeatureLabel(FeatureLabel.Label25);
                                            // In the first of two steps with fewer than three
                                            // markers, the smoothed normal at the first to marker
                                            // becomes a rotation axis for a search in 12 steps
                                            // with no error stop and up to 100000 iterations.
                                            if (i == 1 && this.TwoStepRegistration && iTry == 0 && handleMarkers.Count < 3 && settings.thetaSteps == 0)
                                            {
                                                var normalMax = mod.MatrixToWorld.MultDirMatrix(mod.CalculateSmoothedNormal(oPartInfo.Vertex, int.MaxValue, 2.5)).GetNormalized();
                                                if (!normalMax.isNaN_Or_Infinity && !(normalMax.isZeroVector))
                                                {
                                                    settings.rotationAxis = normalMax;
                                                    settings.thetaSteps = 12;
                                                    settings.stopError = 0.0;
                                                    settings.nIterations = 100000;
                                                }
                                            }
                                        }
                                    }
                                    if (labelPositiveUsed)
                                    {
                                        // The grow radius is unlimited except in the first of two
                                        // steps, where it is PointRegistrationRadius or 4 and the
                                        // static side is widened. For example, a radius of 4 gives
                                        // 4 * 1.5 + 1 = 7.
                                        double dGrowRadius = double.MaxValue;
                                        if (this.TwoStepRegistration && iTry == 0)
                                        {
                                            if (this.PointRegistrationRadius > 0 && this.PointRegistrationRadius < float.MaxValue)
                                                dGrowRadius = this.PointRegistrationRadius;
                                            else
                                                dGrowRadius = 4;
                                            if (i == 1)
                                                dGrowRadius = dGrowRadius * 1.5 + 1.0;
                                        }
                                        mod.RegionGrowingOfFeatureLabels(FeatureLabel.Label25, int.MaxValue, FeatureLabel.None, FeatureLabel.None, dGrowRadius);
                                        if (i == 1)
                                        {
                                            settings.restrict_to_these_feature_labels_in_moving_model = FeatureLabel.Label25;
                                            settings.disable_model_sampling_moving = false;
                                        }
                                        else
                                        {
                                            settings.restrict_to_these_feature_labels_in_static_model = FeatureLabel.Label25;
                                            settings.disable_model_sampling_static = false;
                                        }

                                    }
                                    else
                                    {
                                        if (i == 1)
                                        {
                                            settings.restrict_to_these_feature_labels_in_moving_model = FeatureLabel.None;
                                            settings.disable_model_sampling_moving = false;
                                        }
                                        else
                                        {
                                            settings.restrict_to_these_feature_labels_in_static_model = FeatureLabel.None;
                                            settings.disable_model_sampling_static = false;
                                        }
                                    }
                                }

                            }
                            // In the first waxup pass, maxDistance is forced to 3.0 and sampling
                            // is turned on for both ghosts.
                            if (this.MaxDistanceDefault > 0)
                            {
                                settings.maxDistance = this.MaxDistanceDefault;
                                if (matWithThis != null && iTry == 0)
                                {
                                    settings.maxDistance = 3.0;
                                    settings.disable_model_sampling_moving = false;
                                    settings.disable_model_sampling_static = false;
                                }
                            }
                            if (this.OverlapFactorDefault > 0)
                            {//when overlap factor has value match factor
                                settings.overlapFactor = this.OverlapFactorDefault;
                            }
                            settings.surfaceNormalsMayBeInverted = SurfaceNormalsMayBeInverted;
                            // Two steps without waxup: the first pass is coarse (overlap 0.5,
                            // unlimited distance) and the second is fine (maxDistance at most
                            // 0.5); both sample the meshes.
                            if (matWithThis == null && this.TwoStepRegistration)
                            {
                                settings.disable_model_sampling_moving = false;
                                settings.disable_model_sampling_static = false;
                                if (iTry == 1)
                                {
                                    settings.maxDistance = Math.Min(settings.maxDistance, 0.5);
                                }
                                else
                                {
                                    settings.overlapFactor = 0.5;
                                    settings.maxDistance = (double.MaxValue);
                                }
                            }
                            // The click pairs, mapped to world through the ghosts and matched by
                            // index, guide the first of two steps and any extra-bite distance
                            // restriction.
                            bool adviceStep1UseClickPointsInformation = this.TwoStepRegistration && iTry == 0;

                            if (adviceStep1UseClickPointsInformation || (restrictDistance > 0 && restrictDistance < double.MaxValue))
                            {
                                settings.fromPointToPointInGlobalSpaceManually = new List<KeyValuePair<Vec3, Vec3>>();
                                for (int i = 0; i < Math.Min(pointMarkersFrom.Count, pointMarkersTo.Count); i++)
                                {
                                    var A = currentMovingGhostObject.MatrixToWorld * pointMarkersFrom[i].Location;
                                    var B = currentStaticGhostObject.MatrixToWorld * pointMarkersTo[i].Location;
                                    settings.fromPointToPointInGlobalSpaceManually.Add(new KeyValuePair<Vec3, Vec3>(A, B));
                                }
                                if (adviceStep1UseClickPointsInformation)
                                    settings.fromPointToPointInGlobalSpaceManuallyGraceRadius = 2.5; //Note disable_model_sampling_moving etc. is set to false above to let it having an effect
                                settings.useOnlySurfaceInDistanceToClickPoints = restrictDistance;
                                if (restrictDistance > 0 && restrictDistance < double.MaxValue)
                                {
                                    settings.disable_model_sampling_moving = false;
                                    settings.disable_model_sampling_static = false;
                                }
                            }
                            if (wd != null && wd.CancellationPending)
                                break;


                            // Visualization type comes from the settings and is negated in inverse
                            // mode. The first of two steps runs without animation unless the debug
                            // command-line switch is present with CustomerID 0, in which case
                            // Ctrl+Shift selects a fixed debug type.
                            settings.visualizationType = ApplicationSettings.RegistrationToolSingleClickDisplayAnimation;
                            settings.visualizationModelVisibilityRestriction = currentMovingGhostObjectInverse ? -1 : 1;
                            if (currentMovingGhostObjectInverse)
                                settings.visualizationType = -settings.visualizationType;
                            if (TwoStepRegistration)
                            {
                                if (Viewer.CustomerID == 0 && Environment.CommandLine.Contains("/RegistrationToolSingleClickDebugAlignment"))
                                {
                                    bool ctrl = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0;
                                    bool shiftKey = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
                                    if (ctrl && shiftKey)
                                    {
                                        settings.visualizationType = 524324;
                                        settings.visualizationModelVisibilityRestriction = 0;
                                    }
                                    else if (!ctrl && !shiftKey && iTry == 0)
                                        settings.visualizationType = 0;
                                }
                                else if (iTry == 0)
                                    settings.visualizationType = 0;
                            }
                            if (RegistrationAnimationOnlyWithShift && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == 0)
                                settings.visualizationType = 0;
                            if (restrictDistance > 0 && restrictDistance < double.MaxValue)
                            {
                                settings.visualizationType = 2; //show distance colors
                            }
                            double errminCalc = 0;
                            // In the without-points case, when
                            // RegistrationWithoutPointsIsIdentityMatrix is set, the best fit is
                            // skipped; the placeholder error 100 passes the failure check below.
                            if (CurrentResultRegistrationWithoutPointsIsIdentityMatrix == true && RegistrationWithoutPointsIsIdentityMatrix)
                            {
                                errminCalc = 100;
                                errLast = double.NaN;
                            }
                            else
                            {
                                CurrentResultRegistrationWithoutPointsIsIdentityMatrix = false;
                                // mat is passed by ref and is not reset between passes.
                                errminCalc = Registration3D.BestFitRegistration(currentStaticGhostObject, currentMovingGhostObject, ref mat, settings, wd);
                                errLast = errminCalc;
                            }
                            // A NaN error, an error of 10000 or more, or a cancellation stops all
                            // passes with success false; the ghost then keeps its pre-alignment
                            // pose.
                            if (double.IsNaN(errminCalc) || errminCalc >= 10000 || (wd != null && wd.CancellationPending))
                                break;
                            // Only the last pass applies the accumulated transform to the ghost
                            // that moves.
                            if (iTry >= iCount - 1)
                            {
                                success = true;
                                if (currentMovingGhostObjectInverse)
                                {
                                    currentStaticGhostObject.MatrixToWorld *= mat.Inverse();
                                    currentStaticGhostObject.Visible = ShowGhostObjectNow;
                                }
                                else
                                {
                                    currentMovingGhostObject.MatrixToWorld *= mat;
                                    currentMovingGhostObject.Visible = ShowGhostObjectNow;
                                }
                                // mat is reset here; after the loop it is reassigned from the
                                // ghost's final matrix.
                                mat = Matrix4.Identity;
                                if (iTextureForDistanceVisualization >= 0 && !ShowResultAfterRegistrationInsteadOfColoring)
                                {
                                    for (int i = 0; i < falseColorTextures.Length; i++)
                                    {
                                        if (falseColorTextures[i] == null)
                                        {
                                            // Slots 0 and 1 are created on the main scene, 2 and 3
                                            // on viewFrom, and 4 and 5 on viewTo; a slot whose
                                            // view is missing stays null and is retried on the
                                            // next success.
                                            var viewTextures = i < 2 ? GetScene() :
                                                i < 4 ? (viewFrom == null ? null : viewFrom.SceneSecondary) : (viewTo == null ? null : viewTo.SceneSecondary);
                                            if (viewTextures != null)
                                            {
                                                var cto = this.ColorSecondary;
                                                if (cto == Color.Transparent)
                                                {
                                                    if (this.TextureColorsForWaxupOverlapMode)
                                                        cto = ColorSecondaryDefaultGreen;
                                                    else
                                                        cto = currentMovingGhostObjectInverse ? CurrentToParts[0].RenderMaterial.ColorDiffuse : CurrentFromParts[0].RenderMaterial.ColorDiffuse;
                                                }
                                                var cfrom = currentMovingGhostObjectInverse ? CurrentFromParts[0].RenderMaterial.ColorDiffuse : CurrentToParts[0].RenderMaterial.ColorDiffuse;

                                                // In waxup mode the even slots take the inside color
                                                // of the side being moved and the odd slots take the
                                                // outside color.
                                                if (TextureColorsForWaxupOverlapMode)
                                                {
                                                    if (i % 2 == 0)
                                                    {
                                                        cfrom = !currentMovingGhostObjectInverse ?
                                                            (this.TextureColorsForWaxupOverlapModeInsideColorFrom != Color.Transparent ? TextureColorsForWaxupOverlapModeInsideColorFrom : CurrentFromParts[0].RenderMaterial.ColorDiffuse) :
                                                            (this.TextureColorsForWaxupOverlapModeInsideColorTo != Color.Transparent ? TextureColorsForWaxupOverlapModeInsideColorTo : CurrentToParts[0].RenderMaterial.ColorDiffuse);
                                                    }
                                                    else
                                                    {
                                                        if (this.TextureColorsForWaxupOverlapModeOutsideColor == Color.Transparent)
                                                            cfrom = currentMovingGhostObjectInverse ? CurrentFromParts[0].RenderMaterial.ColorDiffuse : CurrentToParts[0].RenderMaterial.ColorDiffuse;
                                                        else
                                                            cfrom = this.TextureColorsForWaxupOverlapModeOutsideColor;
                                                    }
                                                }
                                                // Largest channel difference between the two colors.
                                                // Below 30 the target becomes a green variant of the
                                                // source and bright greens are darkened: cfrom
                                                // (200,230,200) gives cto (200,255,200) and, with
                                                // power 10, cfrom (190,220,190).
                                                var dif = (Math.Max(Math.Abs(cfrom.R - cto.R), Math.Max(Math.Abs(cfrom.G - cto.G), Math.Abs(cfrom.B - cto.B))));
                                                if (dif < 30)
                                                {
                                                    cto = Color.FromArgb(cfrom.A, cfrom.R, 255, cfrom.B);
                                                    int power = cfrom.G - 220;
                                                    if (power > 0)
                                                        cfrom = Color.FromArgb(cfrom.A, Math.Max(cfrom.R - power, 0), Math.Max(cfrom.G - power, 0), Math.Max(cfrom.B - power, 0));
                                                }
                                                var tex = ITexture.CreateTwoColorTexture1D(viewTextures, cto, cfrom);
                                                // Limits the texture's custom user area to the first
                                                // half of its width along x.
                                                tex.CustomUserArea = new ABox3(new Vec3(0, 0, 0), new Vec3(tex.Width / 2, 0, 0));
                                                falseColorTextures[i] = tex;
                                            }
                                        }
                                    }

                                    List<ViewerObject> otherParts = new List<ViewerObject>();
                                    List<ViewerObject> partsTarget = new List<ViewerObject>();
                                    if (currentMovingGhostObjectInverse)
                                    {
                                        otherParts.Add(currentStaticGhostObject);
                                        partsTarget.AddRange(CurrentFromParts);
                                    }
                                    else
                                    {
                                        otherParts.Add(currentMovingGhostObject);
                                        partsTarget.AddRange(CurrentToParts);
                                    }
                                    // Match mode 2 is used in waxup mode or without views; with a
                                    // view it is plus or minus 1 depending on which view exists
                                    // and on the inverse mode.
                                    int iMatchMode = 2;
                                    if (this.TextureColorsForWaxupOverlapMode)
                                        iMatchMode = 2;
                                    else if (viewTo != null)
                                        iMatchMode = currentMovingGhostObjectInverse ? -1 : 1;
                                    else if (viewFrom != null)
                                        iMatchMode = currentMovingGhostObjectInverse ? 1 : -1;
                                    // Main-scene coloring: the ghost that moved against the
                                    // original parts of the other side, with an identity matrix.
                                    Registration3D.SetDistanceVisualization(iMatchMode, iTextureForDistanceVisualization, otherParts, partsTarget, Matrix4.Identity,
                                        TextureForDistanceVisualizationMin, TextureForDistanceVisualizationMax,
                                        (currentMovingGhostObjectInverse ? falseColorTextures[1] : falseColorTextures[0]),
                                        (currentMovingGhostObjectInverse ? falseColorTextures[0] : falseColorTextures[1]), wd);
                                    // Each secondary view colors the copies of the moving side
                                    // against the other ghost, using that ghost's matrix; a view
                                    // showing none of these copies is skipped.
                                    for (int j = 0; j < 2; j++)
                                    {
                                        SecondarySceneViewControl view = (j == 0 ? viewFrom : viewTo);
                                        if (view != null)
                                        {
                                            otherParts.Clear(); partsTarget.Clear();
                                            Matrix4 mToWorld = Matrix4.Identity;
                                            if (currentMovingGhostObjectInverse)
                                            {
                                                otherParts.AddRange(CurrentToParts.Select(p => view.GetSecondary(p)).Where(p => p != null));
                                                mToWorld = currentStaticGhostObject.MatrixToWorld;
                                                partsTarget.Add(currentMovingGhostObject);
                                                if (otherParts.Count == 0)
                                                    continue;
                                            }
                                            else
                                            {
                                                otherParts.AddRange(CurrentFromParts.Select(p => view.GetSecondary(p)).Where(p => p != null));
                                                mToWorld = currentMovingGhostObject.MatrixToWorld;
                                                partsTarget.Add(currentStaticGhostObject);
                                                if (otherParts.Count == 0)
                                                    continue;
                                            }

                                            Registration3D.SetDistanceVisualization(2, iTextureForDistanceVisualization, otherParts, partsTarget, mToWorld,
                                                TextureForDistanceVisualizationMin, TextureForDistanceVisualizationMax,
                                                (currentMovingGhostObjectInverse ? falseColorTextures[1 + j * 2 + 2] : falseColorTextures[j * 2 + 2]),
                                                (currentMovingGhostObjectInverse ? falseColorTextures[j * 2 + 2] : falseColorTextures[1 + j * 2 + 2]), wd);
                                        }
                                    }
                                }
                                // Shows the result on the original parts. Each affected part takes
                                // the ghost's matrix, becomes visible, and gets a collider mode
                                // for external picking, with its old mode saved for
                                // UndoExternalMatrixChanges.
                                if (ShowResultAfterRegistrationInsteadOfColoring || this.ShowResultsInMainViewer)
                                {
                                    if (this.viewFrom != null)
                                    {
                                        foreach (var objOrig in this.CurrentFromParts)
                                        {
                                            var obj = viewFrom.GetSecondary(objOrig);
                                            if (obj != null)
                                            {
                                                if (!RestrictToTopologicalComponents || this.PointsClickedFromObjectPartInfo.Exists(p => p.ViewerObject == obj || p.ViewerObject == objOrig))
                                                {
                                                    objOrig.MatrixToWorld = currentMovingGhostObject.MatrixToWorld;
                                                    objOrig.Visible = true;
                                                    if (!m_MouseColliderStateBackups.ContainsKey(objOrig))
                                                        m_MouseColliderStateBackups[objOrig] = objOrig.IsMouseCollider;
                                                    objOrig.IsMouseCollider = MouseColliderState.UsedForExternalPickingForMeasurementPointPlacement;
                                                }
                                            }
                                        }
                                    }
                                    else if (this.viewTo != null)
                                    {
                                        foreach (var objOrig in this.CurrentToParts)
                                        {
                                            var obj = viewTo.GetSecondary(objOrig);
                                            if (obj != null)
                                            {
                                                if (!RestrictToTopologicalComponents || this.PointsClickedToObjectPartInfo.Exists(p => p.ViewerObject == obj || p.ViewerObject == objOrig))
                                                {
                                                    if (currentMovingGhostObjectInverse)
                                                        objOrig.MatrixFromWorld = currentStaticGhostObject.MatrixFromWorld;
                                                    else
                                                        objOrig.MatrixToWorld = currentMovingGhostObject.MatrixToWorld;
                                                    objOrig.Visible = true;
                                                    if (!m_MouseColliderStateBackups.ContainsKey(objOrig))
                                                        m_MouseColliderStateBackups[objOrig] = objOrig.IsMouseCollider;
                                                    objOrig.IsMouseCollider = MouseColliderState.UsedForExternalPickingForMeasurementPointPlacement;
                                                }
                                            }
                                        }
                                    }
                                }
                                currentMovingGhostObject.Viewer.EnforceDrawNow();
                            }
                        }
                        // The final pose handed to listeners: the moving ghost's MatrixToWorld, or
                        // the static ghost's MatrixFromWorld in inverse mode.
                        if (currentMovingGhostObjectInverse)
                            mat = currentStaticGhostObject.MatrixFromWorld;
                        else
                            mat = currentMovingGhostObject.MatrixToWorld;
                        // Only a successful run updates LastMatrix. A failure hides both ghosts
                        // only if no valid result has ever been stored.
                        if (success && !mat.isNaN_Or_Infinity && !mat.isZero)
                            _LastMatrix = mat;
                        else if (LastMatrix.isNaN_Or_Infinity || LastMatrix.isZero)
                        {
                            currentMovingGhostObject.Visible = false;
                            currentStaticGhostObject.Visible = false;
                        }
                        {
                            if (!(LastMatrix.isNaN_Or_Infinity || LastMatrix.isZero))
                            {
                                // While any valid result exists, each part stores the view it was
                                // shown with. The from parts store the orthonormalized view
                                // matrix; the to parts store it multiplied by the shown object's
                                // MatrixFromWorld, which applyOldViewMatrix later multiplies by
                                // MatrixToWorld.
                                foreach (var vo in CurrentFromParts)
                                {
                                    var v = vo;
                                    if (this.viewFrom != null && viewFrom.GetSecondary(v) != null)
                                        v = viewFrom.GetSecondary(v);
                                    var mat2 = v.Viewer.ViewMatrix.GetOrthonormalized3(true);
                                    Trace.WriteLine("viewregmat of " + v.Name + "  matv=" + mat2 + " res=" + mat2);
                                    vo.SetMeshData_Matrix4(RegistrationSingleClick_LastViewMatrixName, mat2);
                                }
                                foreach (var vo in CurrentToParts)
                                {
                                    var v = vo;
                                    if (this.viewTo != null && viewTo.GetSecondary(v) != null)
                                        v = viewTo.GetSecondary(v);
                                    var mat2 = v.Viewer.ViewMatrix.GetOrthonormalized3(true);
                                    Trace.WriteLine("viewregmat of " + v.Name + "  matv=" + mat2 + " res=" + mat2);
                                    vo.SetMeshData_Matrix4(RegistrationSingleClick_LastViewMatrixName, v.Viewer.ViewMatrix * v.MatrixFromWorld);
                                }
                            }

                            // Listeners are called on the scene's UI thread. BeginInvoke lets the
                            // background thread finish without waiting for them.
                            if (OnRegistrationFinished != null)
                            {
                                if (GetScene().InvokeRequired)
                                {
                                    GetScene().BeginInvoke(new Action(() =>
                                    {
                                        if (OnRegistrationFinished != null)
                                            OnRegistrationFinished(this, CurrentFromParts, CurrentToParts, success, errLast, mat);
                                    }));
                                }
                                else
                                    OnRegistrationFinished(this, CurrentFromParts, CurrentToParts, success, errLast, mat);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception is reported to listeners as success null, error
                    // double.MaxValue and Matrix4.Zero, and both ghosts are hidden.
                    if (OnRegistrationFinished != null)
                    {
                        if (GetScene().InvokeRequired)
                        {
                            GetScene().BeginInvoke(new Action(() =>
                            {
                                if (OnRegistrationFinished != null)
                                    OnRegistrationFinished(this, CurrentFromParts, CurrentToParts, null, double.MaxValue, Matrix4.Zero);
                            }));
                        }
                        else
                            OnRegistrationFinished(this, CurrentFromParts, CurrentToParts, null, double.MaxValue, Matrix4.Zero);
                    }
                    currentMovingGhostObject.Visible = false;
                    currentStaticGhostObject.Visible = false;


                }
            }
        }



    }
}
