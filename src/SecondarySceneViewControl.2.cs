/*
 * Mirrors objects from a primary 3D scene into a second scene and hosts that scene in either a D3D
 * WPF viewer or a WinForms host, chosen from settings when the control is built. The normal call
 * order is: construct, InitializeSceneViewControl (which takes a pooled scene or creates one,
 * attaches it to the host and registers the control), then AddObject, UpdateObject and
 * RemoveObject to keep primary-to-clone pairs in a concurrent map, and finally Dispose. Dispose
 * unregisters the control, disposes the clones, and either returns the scene to a static pool or
 * disposes it. When the primary viewer's initialization state changes, pooled scenes that share
 * that viewer are disposed.
 */
using DentalBaseDotNet;
using DentalBaseDotNet.DataAccess;
using DentalConfig;
using DentalConfig.UI;
using DentalConfig.AddIn;
using DentalData;
using DentalServices;
using DentalServices.Commands;
using DentalHelperLib.Extension;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Drawing.Color;

namespace DentalHelperLib
{
    public class SecondarySceneViewControl : IDisposable, IScreenshotCapableView, ISecondarySceneViewControl
    {
        public static event SecondarySceneViewControlAddedRemoved SecondarySceneViewControlAdded;

        public static event SecondarySceneViewControlAddedRemoved SecondarySceneViewControlRemoved;

        private WinFormsViewerHost sceneFormsHost;

        private WPFViewer wpfViewer;

        protected bool useD3D;

        /// <summary>
        /// Static registry shared by all instances. A control is added at the end of
        /// InitializeSceneViewControl and removed in Dispose, and no lock guards it.
        /// </summary>
        private static List<SecondarySceneViewControl> _SecondarySceneViewControls = new();

        /// <summary>
        /// Each call creates a new read-only wrapper over the live list, so later additions and
        /// removals show through the wrapper.
        /// </summary>
        public static ReadOnlyCollection<SecondarySceneViewControl> SecondarySceneViewControls => new(_SecondarySceneViewControls);

        public bool UseD3D => useD3D;

        /// <summary>
        /// Returns whichever host the constructor created; the other one stays null.
        /// </summary>
        public FrameworkElement SceneContainer
        {
            get
            {
                if (useD3D)
                {
                    return wpfViewer;
                }
                return sceneFormsHost;
            }
        }

        /// <summary>
        /// Snapshot copies, so callers can iterate them while objects are added or removed.
        /// </summary>
        public List<ViewerObject> PrimaryViewObjects => new List<ViewerObject>(_primaryToSecondary.Keys);

        public List<ViewerObject> SecondaryViewObjects => new List<ViewerObject>(_primaryToSecondary.Values);

        /// <summary>
        /// Arithmetic mean of the primary objects' locations. For example, locations (0,0,0) and
        /// (2,4,6) give (1,2,3). An empty map yields Vec3.Zero instead of dividing by zero.
        /// </summary>
        public Vec3 PrimaryViewObjectCenter
        {
            get
            {
                if (PrimaryViewObjects.Count == 0)
                {
                    return Vec3.Zero;
                }

                var c = Vec3.Zero;
                foreach (var obj in PrimaryViewObjects)
                {
                    c += obj.Location;
                }

                c /= PrimaryViewObjects.Count;

                return c;
            }
        }

        private Jaw _jaw;

        private Jaw _jawSecondary;

        public Jaw Jaw => _jaw;

        /// <summary>
        /// Built lazily on first access. CreateJaw reads Jaw.Teeth and Jaw.smileDesignSettings, so
        /// Jaw must be set by then.
        /// </summary>
        public Jaw JawSecondary
        {
            get
            {
                if (_jawSecondary == null)
                {
                    _jawSecondary = CreateJaw();
                }

                return _jawSecondary;
            }
        }

        protected Scene _myScene;

        private Scene _ScenePrimary;

        /// <summary>
        /// Keys are primary objects and values are their clones living in _myScene. Lookup by
        /// primary is a dictionary hit, while GetPrimary has to scan the values.
        /// </summary>
        private ConcurrentDictionary<ViewerObject, ViewerObject>
            _primaryToSecondary = new ConcurrentDictionary<ViewerObject, ViewerObject>();

        public Scene ScenePrimary => _ScenePrimary;

        public Scene SceneSecondary => _myScene;

        public virtual FrameworkElement WpfControl { get; set; }

        public SecondarySceneViewControl()
        {
            // The D3D choice is fixed here. Initialization, hosting and pooling all branch on it
            // later.
            useD3D = Config.ApplicationSettings.UseD3DInteropForMainViewer;
            if (useD3D)
            {
                wpfViewer = new WPFViewer();
            }
            else
            {
                sceneFormsHost = new WinFormsViewerHost();
            }
        }

        public void FastCleanupOfScenesAndSecondaryViewsBeforeClose() => Clear();

        /// <summary>
        /// Order matters here. The control is unregistered and its clones are disposed first. The
        /// scene is then pooled or disposed, and only after that is the host detached, so a pooled
        /// scene is never disposed together with the host.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _SecondarySceneViewControls.Remove(this);
                SecondarySceneViewControlRemoved?.Invoke(this);

                Clear();

                _primaryToSecondary?.Clear();

                // Pooling happens only on the WinForms path, when the cache setting is on and the
                // scene is initialized.
                if (!useD3D && _myScene != null && Config.ApplicationSettings.SecondarySceneViewControlCacheScenes && _myScene.IsInitialized)
                {
                    lock (sceneCache)
                    {
                        // Only cache if connected to the primary scene, so we can swap between measurement scene and
                        // multi-pano scene, keeping the cache.
                        if (_myScene.ViewerSharingParent == null || (_myScene.ViewerSharingParent == _ScenePrimary && _ScenePrimary.IsInitialized))
                        {
                            // Removing the handler before adding it keeps the static handler
                            // subscribed at most once per primary scene, however many controls get
                            // disposed.
                            _ScenePrimary.OnViewerInitializationStateChanged -= _ScenePrimary_OnViewerInitializationStateChanged;
                            _ScenePrimary.OnViewerInitializationStateChanged += _ScenePrimary_OnViewerInitializationStateChanged;
                            // When the scene is pooled, the field is nulled so the disposal block
                            // below skips it.
                            if (ClearAndReaddSceneToCache(_myScene))
                            {
                                _myScene = null;
                            }
                        }
                    }
                }

                if (_myScene != null)
                {
                    _myScene.Dispose();
                    _myScene = null;
                }

                if (sceneFormsHost != null)
                {
                    sceneFormsHost.Loaded -= SceneFormsHost_Loaded;
                    sceneFormsHost.Child = null;
                    sceneFormsHost.Dispose();
                    sceneFormsHost = null;
                }
                else if (wpfViewer != null)
                {
                    // The WPF viewer is only dropped; nothing is disposed on this path.
                    wpfViewer = null;
                }

                _ScenePrimary = null;
                _jaw = null;
            }
        }

        /// <summary>
        /// Builds a separate jaw whose project file path is the temp folder plus the runtime type
        /// name. It gets a deep copy of the smile design settings and one secondary tooth per
        /// primary tooth.
        /// </summary>
        private Jaw CreateJaw()
        {
            var newJaw = new Jaw(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            newJaw.ProjectFile = Config.ApplicationSettings.TEMP + GetType()?.ToString();
            newJaw.smileDesignSettings = Jaw.smileDesignSettings.CloneDeep();
            foreach (Tooth t in Jaw.Teeth)
            {
                CreateInJawSecondary(newJaw, t);
            }

            return newJaw;
        }

        /// <summary>
        /// Creates a tooth with the same number and material settings, then moves in the existing
        /// secondary clones of qualifying parts. A part qualifies if it is a mesh with triangles or
        /// an abutment with a non-zero vertex count. Parts that have no clone in the map are
        /// skipped.
        /// </summary>
        public void CreateInJawSecondary(Jaw jawSecondary, Tooth toothInPrimaryJaw)
        {
            var t = new Tooth(toothInPrimaryJaw.ToothNumber);
            t.ReconstructionType = toothInPrimaryJaw.ReconstructionType;
            t.MaterialName = toothInPrimaryJaw.MaterialName;
            t.Material = toothInPrimaryJaw.Material;
            t.RenderEffectMaterialName = toothInPrimaryJaw.RenderEffectMaterialName;
            t.RenderEffectMaterialNameAbutment = toothInPrimaryJaw.RenderEffectMaterialNameAbutment;

            foreach (ToothPart tp in toothInPrimaryJaw.Parts)
            {
                if ((tp.IsMeshObject && tp.TriangleCount != 0) || (tp.PartType == ToothPartType.Abutment && (tp.PartType != ToothPartType.Abutment || tp.VertexCount != 0)))
                {
                    var tpSecondary = GetSecondary(tp) as ToothPart;
                    if (tpSecondary != null)
                    {
                        // A clone can belong to only one tooth, so it is detached from its
                        // previous owner before being added.
                        if (tpSecondary.Tooth != null)
                        {
                            tpSecondary.Tooth.RemovePart(tpSecondary);
                        }

                        t.AddPart(tpSecondary);
                    }
                }
            }

            jawSecondary.AddTooth(t);
        }

        /// <summary>
        /// If the secondary jaw has no tooth with this number, the whole tooth is built from the
        /// primary tooth instead, which already covers the added part when it has a clone.
        /// </summary>
        public void AddPartToTeethInJawSecondary(Jaw jawSecondary, ToothPart addedPart, Tooth t)
        {
            var tInSecondaryJaw = jawSecondary.Teeth.FirstOrDefault(tooth => tooth.ToothNumber == t.ToothNumber);
            if (tInSecondaryJaw == null)
            {
                CreateInJawSecondary(jawSecondary, t);
                return;
            }

            // Parts that fail the same qualification test as in CreateInJawSecondary are ignored.
            if (!addedPart.IsMeshObject || addedPart.TriangleCount == 0)
            {
                if (addedPart.PartType != ToothPartType.Abutment || (addedPart.PartType == ToothPartType.Abutment && addedPart.VertexCount == 0))
                {
                    return;
                }
            }

            var newpart = GetSecondary(addedPart) as ToothPart;
            if (newpart != null)
            {
                if (newpart.Tooth != null)
                {
                    newpart.Tooth.RemovePart(newpart);
                }

                tInSecondaryJaw.AddPart(newpart);
            }
        }

        /// <summary>
        /// Resets a scene to a neutral, hibernated state and adds it to the pool once. The primary
        /// scene itself is refused and yields false, which makes Dispose dispose it normally
        /// instead.
        /// </summary>
        private bool ClearAndReaddSceneToCache(Scene sceneToClear)
        {
            if (_ScenePrimary is not null && sceneToClear == _ScenePrimary)
                return false;

            sceneToClear.Controls.Clear();
            sceneToClear.ClearScene();
            sceneToClear.ViewerHibernation = true;
            sceneToClear.ViewerInputFocus = false;
            sceneToClear.Camera.SetViewMode(ViewerCamera.ViewMode.FreeCamera);
            // This acts on _myScene, which is the scene being pooled when called from Dispose.
            // With no titles, it removes the title overlay.
            SetDisplayTitle(null);
            sceneToClear.BackgroundGradient = default;
            sceneToClear.BackgroundImage = null;
            sceneToClear.DestroyOverlayImage();
            sceneToClear.DestroyUnderlayImage();
            if (!sceneCache.Contains(sceneToClear))
            {
                sceneCache.Add(sceneToClear);
            }

            return true;
        }

        /// <summary>
        /// Runs on any state change of a primary viewer. It disposes and evicts every pooled scene
        /// sharing that viewer, then unsubscribes itself. Iterating a copy allows removal from the
        /// pool inside the loop.
        /// </summary>
        private static void _ScenePrimary_OnViewerInitializationStateChanged(Viewer viewer, OnViewerInitializationState stateChange)
        {
            if (viewer is null)
                return;

            lock (sceneCache)
            {
                foreach (var scene in new List<Scene>(sceneCache))
                {
                    if (scene.ViewerSharingParent == viewer)
                    {
                        scene.Dispose();
                        sceneCache.Remove(scene);
                    }
                }

                viewer.OnViewerInitializationStateChanged -= _ScenePrimary_OnViewerInitializationStateChanged;
            }
        }

        /// <summary>
        /// Warms the pool by building controls that share the primary scene and disposing them
        /// immediately, so their scenes return to the pool when Dispose's caching conditions hold.
        /// At most 10 are built per call. For example, nScenes 4 with 1 pooled scene builds 3. If
        /// the pool already holds enough, the loop does not run.
        /// </summary>
        public static void PrepareSecondarySceneCache(Scene primaryScene, int nScenes)
        {
            if (nScenes <= 0)
                return;

            // The nested constructors lock the same object again on this thread, which Monitor
            // allows.
            lock (sceneCache)
            {
                int nAdd = nScenes - sceneCache.Count;
                List<SecondarySceneViewControl> svcs = new();
                for (int i = 0; i < Math.Min(10, nAdd); i++)
                {
                    svcs.Add(new SecondarySceneViewControl(primaryScene, null, true));
                }

                foreach (SecondarySceneViewControl svc in svcs)
                {
                    svc.Dispose();
                }
            }
        }

        /// <summary>
        /// Pool of reusable scenes. It also serves as the lock object for every pool access.
        /// </summary>
        private static List<Scene> sceneCache = new();
        public SecondarySceneViewControl(Scene primaryScene, Jaw jawIfExists, bool ShareRenderContextWithMainScene) : this()
        {
            InitializeSceneViewControl(primaryScene, jawIfExists, ShareRenderContextWithMainScene);
        }

        /// <summary>
        /// Disposes every pooled scene and empties the pool.
        /// </summary>
        public static void ClearSecondarySceneCache()
        {
            lock (sceneCache)
            {
                foreach (var scene in new List<Scene>(sceneCache))
                {
                    scene.Dispose();
                }

                sceneCache.Clear();
            }
        }

        /// <summary>
        /// First tries the pool when caching is enabled. Disposed or uninitialized entries are
        /// purged along the way. The first entry that matches is reset, woken from hibernation and
        /// taken out of the pool. Otherwise a new scene is created with the primary scene's size.
        /// </summary>
        public void InitializeSceneViewControl(Scene primaryScene, Jaw jawIfExists, bool ShareRenderContextWithMainScene, bool isModalOrFullView = false, nint windowHandle = default, bool initializeWPFControl = true)
        {
            _jaw = jawIfExists;
            _ScenePrimary = primaryScene;

            if (Config.ApplicationSettings.SecondarySceneViewControlCacheScenes)
            {
                lock (sceneCache)
                {
                    foreach (var cachedscene in new List<Scene>(sceneCache))
                    {
                        if (cachedscene.IsDisposed || !cachedscene.IsInitialized)
                        {
                            cachedscene.Dispose();
                            sceneCache.Remove(cachedscene);
                            continue;
                        }

                        // Without render-context sharing, any live pooled scene is accepted,
                        // including one that shares another primary viewer.
                        if (!ShareRenderContextWithMainScene || cachedscene.ViewerSharingParent == primaryScene)
                        {
                            _myScene = cachedscene;
                            _myScene.ViewerEnforceDrawSoonFPS = null;
                            _myScene.ViewerEnforceDrawSoonFPSAllowBeginInvokeIfRequired = Config.ApplicationSettings.ViewerEnforceDrawSoonAllowBeginInvokeIfRequired;
                            _myScene.ClearScene();
                            _myScene.ConfigureScene();
                            SetDisplayTitle(null);
                            cachedscene.ViewerHibernation = false;
                            sceneCache.Remove(cachedscene);
                            break;
                        }
                    }
                }
            }

            if (_myScene is null)
            {
                using (BenchmarkToken bt = new BenchmarkToken("InitializeSceneViewControl.Scene.Constructor"))
                {
                    _myScene = new Scene();
                }

                var scene = _myScene;
                scene.Size = primaryScene.Size;
                scene.DebugName = "Secondary Scene";
                scene.ContextMenuToolStripRenderer = SolverenToolStripRenderer.Instance;
                scene.VisualizeSelectedDisabled = true;

                // The primary scene must already exist here, because the new scene adopts it as
                // its sharing parent.
                if (ShareRenderContextWithMainScene)
                {
                    // scenes will share owner graphics window, ressources etc
                    scene.ViewerSharingParent = ScenePrimary;
                }

                using (BenchmarkToken bt = new BenchmarkToken("InitializeSceneViewControl.Scene.Initialize"))
                {
                    // On the D3D path the scene is not initialized here; the WPF viewer receives
                    // it uninitialized in SetScene below.
                    if (!useD3D && !scene.IsInitialized)
                    {
                        scene.Initialize();
                    }
                }
            }

            if (!isModalOrFullView)
            {
                // simple is beautiful
                _myScene.Input3DMouseEnabled = 0;
                _myScene.TouchScreenButtonVisibilityByDefault = 0;
            }
            else if (_myScene.TouchScreenEnabled > 0)
            {
                // fullscreen is complicated
                // handle touchscreen button placement for system dpi settings != 100%
                SolverenSystemHelper.GetDPISettingsForWindow(out var dpiX, out var dpiY, (Window)null);
                // Configured button sizes are scaled by the DPI relative to 96. For example, a
                // width of 40 at dpiX 144 becomes 60.
                double deviceIndependentButtonWidth = Config.ApplicationSettings.TouchScreenButtonWidth * (dpiX / 96d);
                double deviceIndependentButtonHeight = Config.ApplicationSettings.TouchScreenButtonHeight * (dpiY / 96d);
                // The casts truncate, so 60.9 becomes 60.
                int deviceDependentButtonWidth = (int)deviceIndependentButtonWidth;
                int deviceDependentButtonHeight = (int)deviceIndependentButtonHeight;
                Rectangle touchButtonsReservedScreenRectangle = new Rectangle(
                    Config.ApplicationSettings.TouchScreenButtonLeftWhenNoDockingPossible,
                    Config.ApplicationSettings.TouchScreenButtonTopWhenNoDockingPossible,
                    deviceDependentButtonWidth, deviceDependentButtonHeight);
                _myScene.TouchScreenButtonAreaScreenRectangle = touchButtonsReservedScreenRectangle;
                _myScene.ClearTouchScreenButtonDescription(true);
            }

            _myScene.BorderStyle = BorderStyle.None;

            if (useD3D)
            {
                wpfViewer.SetCursorToCrosshair();
                wpfViewer.SetHandle(windowHandle);

                wpfViewer.SetScene(_myScene, initializeWPFControl);
            }
            else
            {
                // Re-subscribing after removal keeps a single Loaded handler when a control is
                // initialized more than once.
                sceneFormsHost.Child = _myScene;
                sceneFormsHost.Loaded -= SceneFormsHost_Loaded;
                sceneFormsHost.Loaded += SceneFormsHost_Loaded;
            }

            _myScene.BackgroundGradientAllowed = Config.ApplicationSettings.SecondarySceneViewControlAllowBackgroundGradient;

            // Registration happens only after the scene is attached, so listeners see a usable
            // control.
            _SecondarySceneViewControls.Add(this);
            SecondarySceneViewControlAdded?.Invoke(this);
        }

        /// <summary>
        /// Runs once per subscription. It passes the window handle to the scene only when the host
        /// sits in the application's main window.
        /// </summary>
        private void SceneFormsHost_Loaded(object sender, RoutedEventArgs e)
        {
            // Remove the Loaded event as we only need to do this once
            sceneFormsHost.Loaded -= SceneFormsHost_Loaded;

            Window window = Window.GetWindow(sceneFormsHost);

            if (window != System.Windows.Application.Current.MainWindow)
                return;

            WindowInteropHelper interopHelper = new WindowInteropHelper(window);
            _myScene.SetMainWindowHandle(interopHelper.Handle);
        }

        public string DisplayTitleLeft => _currentDisplayTitleLeft;
        private string _currentDisplayTitleLeft;

        public string DisplayTitleRight => _currentDisplayTitleRight;
        private string _currentDisplayTitleRight;

        /// <summary>
        /// Only stores the titles; nothing is drawn until DrawDisplayTitle runs. On an
        /// uninitialized scene it throws when Viewer.CustomerID is 0 and otherwise returns
        /// silently. When both titles are null or empty, the stored titles and overlay are cleared
        /// and a redraw is requested, but only if a left title or an overlay image exists.
        /// </summary>
        public void SetDisplayTitle(string titleright, string titleleft = null)
        {
            if (_myScene == null || !_myScene.IsInitialized)
            {
                if (Viewer.CustomerID == 0)
                {
                    throw new Exception("SetDisplayTitle called without initialized scene");
                }

                return;
            }

            if ((titleright == null || titleright.Length == 0) && (titleleft == null || titleleft.Length == 0))
            {
                if (_currentDisplayTitleLeft != null || _myScene.GetOverlayImage(false) != null)
                {
                    _currentDisplayTitleRight = null;
                    _currentDisplayTitleLeft = null;
                    _myScene.DestroyOverlayImage();
                    _myScene.EnforceDrawSoon();
                }

                return;
            }

            _currentDisplayTitleRight = titleright;
            _currentDisplayTitleLeft = titleleft;
        }

        /// <summary>
        /// Uses an off-screen WinForms Label only to measure the right title with the theme font.
        /// The font, colour and margin come from application resources, so a missing or wrongly
        /// typed resource throws. It then draws both titles on a transparent strip as wide as the
        /// view and as tall as the label. For example, a view width of 800 and a label width of 120
        /// place the right title at x 680.
        /// </summary>
        public void DrawDisplayTitle(int secondaryviewwidth)
        {
            Label l = new Label();
            l.BackColor = Color.FromArgb(0, 0, 0, 0);
            l.Text = _currentDisplayTitleRight;
            l.Dock = DockStyle.Top;
            l.AutoSize = true;

            SolidColorBrush c = (SolidColorBrush)System.Windows.Application.Current.Resources["SecondarySceneViewTitleFontColor"];
            l.ForeColor = Color.FromArgb(c.Color.A, c.Color.R, c.Color.G, c.Color.B);

            string fname = (string)System.Windows.Application.Current.Resources["SecondarySceneTitleFontName"];
            float fsize = (float)(double)System.Windows.Application.Current.Resources["SecondarySceneTitleFontSize"];
            System.Drawing.FontStyle fstyle = (System.Drawing.FontStyle)(int)System.Windows.Application.Current.Resources["SecondarySceneTitleFontStyle"];

            l.Font = new Font(fname, fsize, fstyle);
            Thickness fmargin = (Thickness)System.Windows.Application.Current.Resources["SecondarySceneTitleFontMargin"];
            l.Margin = new System.Windows.Forms.Padding((int)fmargin.Left, (int)fmargin.Top, (int)fmargin.Right, (int)fmargin.Bottom);

            l.Size = l.GetPreferredSize(new System.Drawing.Size());
            l.PerformLayout();

            int h = l.Height;
            int w = l.Width;

            // Create image of given size
            Bitmap bitmap = new Bitmap(secondaryviewwidth, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Clear(l.BackColor);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                g.DrawString(_currentDisplayTitleLeft, l.Font, new SolidBrush(l.ForeColor), new PointF(0, 0));
                g.DrawString(_currentDisplayTitleRight, l.Font, new SolidBrush(l.ForeColor), new PointF(secondaryviewwidth - w, 0));
            }

            _myScene.SetOverlayOrUnderlayImage(true, bitmap);
            _myScene.SetOverlayOrUnderlayImagePosition(true, "TopLeft", bitmap);
        }

        /// <summary>
        /// Each mapped clone is disposed through RemoveObject before the secondary scene is
        /// cleared. Iterating over a copy of the keys allows removal inside the loop.
        /// </summary>
        public void Clear()
        {
            if (_primaryToSecondary != null)
            {
                foreach (ViewerObject vobj in new List<ViewerObject>(_primaryToSecondary.Keys))
                {
                    RemoveObject(vobj);
                }

                _primaryToSecondary.Clear();
            }

            if (SceneSecondary != null)
            {
                SceneSecondary.ClearScene();
            }
        }

        /// <summary>
        /// Linear scan of the map values by reference equality. It returns null when the object is
        /// not a mapped clone.
        /// </summary>
        public ViewerObject GetPrimary(ViewerObject secondary)
        {
            if (secondary == null || _primaryToSecondary == null)
            {
                return null;
            }

            foreach (KeyValuePair<ViewerObject, ViewerObject> kvp in _primaryToSecondary)
            {
                if (kvp.Value == secondary)
                {
                    return kvp.Key;
                }
            }

            return null;
        }

        public ViewerObject GetSecondary(ViewerObject primary)
        {
            if (primary == null || _primaryToSecondary == null)
            {
                return null;
            }

            ViewerObject vobj = null;
            if (_primaryToSecondary.TryGetValue(primary, out vobj))
            {
                return vobj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Pairs a primary object with a clone the caller built in the secondary scene. Both must
        /// be non-null, the clone must belong to SceneSecondary, and it must not already be mapped.
        /// The mesh is copied only when the clone has no vertices and the primary has some.
        /// </summary>
        public virtual void AddObjectManualCreatedSecondary(ViewerObject vobj, ViewerObject forceObjectToThis)
        {
            if (vobj == null || forceObjectToThis == null)
            {
                throw new NullReferenceException();
            }

            if (forceObjectToThis.Viewer != SceneSecondary)
            {
                throw new System.InvalidOperationException();
            }

            // This guard stops one clone from being mapped to two primaries.
            if (GetPrimary(forceObjectToThis) != null)
            {
                throw new Exception();
            }

            forceObjectToThis.IsAddedToViewer = true;
            ViewerObject secondary = forceObjectToThis;

            if (vobj.VertexCount > 0 && secondary.VertexCount == 0)
            {
                secondary.CopyMeshFrom(vobj);
            }

            secondary.SharedPropertyReferenceObject = new WeakReferenceT<ViewerObject>(vobj);

            secondary.Visible = vobj.Visible;

            _primaryToSecondary[vobj] = secondary;
            UpdateObject(vobj);
        }

        /// <summary>
        /// Rejects objects from the secondary scene and disposes any earlier clone of vobj. It then
        /// clones through CloneForSecondaryView, which must return an object in SceneSecondary. The
        /// transform is copied and the pair mapped, and a full update copies the render material
        /// and opacity.
        /// </summary>
        public virtual ViewerObject AddObject(ViewerObject vobj)
        {
            if (vobj == null)
            {
                return null;
            }

            if (vobj.Viewer == SceneSecondary)
            {
                throw new Exception("Don't add secondary");
            }

            RemoveObject(vobj);

            ViewerObject secondary = vobj.CloneForSecondaryView(this);
            if (secondary == null)
            {
                throw new Exception("No Secondary correspondance for vobj");
            }

            if (!(secondary.Viewer == SceneSecondary))
            {
                throw new Exception();
            }

            secondary.MatrixToWorld = vobj.MatrixToWorld;

            secondary.IsAddedToViewer = true;
            // Mesh accelerators are copied from the primary only outside implant planning mode.
            if (!Config.ApplicationSettings.ImplantPlanningMode)
            {
                secondary.InitMeshAcceleratorsOfSameTypes(vobj);
            }

            secondary.SharedPropertyReferenceObject = new WeakReferenceT<ViewerObject>(vobj);
            _primaryToSecondary[vobj] = secondary;

            return UpdateObject(vobj, updateRenderMaterial: true, refreshVisualProperties: true);
        }

        /// <summary>
        /// Returns null for null or unmapped objects. Otherwise the primary object pushes its state
        /// into the clone, and the clone's render material and opacity are overwritten only when
        /// the matching flag is set.
        /// </summary>
        public ViewerObject UpdateObject(
            ViewerObject vobj,
            bool updateRenderMaterial = false,
            bool refreshVisualProperties = false)
        {
            if (vobj == null)
            {
                return null;
            }

            if (!_primaryToSecondary.ContainsKey(vobj))
            {
                return null;
            }

            ViewerObject secondaryClone = _primaryToSecondary[vobj];
            if (secondaryClone == null)
            {
                return null;
            }

            vobj.UpdateSecondaryViewClone(secondaryClone, this, updateRenderMaterial, refreshVisualProperties);
            if (updateRenderMaterial)
            {
                secondaryClone.RenderMaterial = vobj.RenderMaterial;
            }

            if (refreshVisualProperties)
            {
                secondaryClone.Opacity = vobj.Opacity;
            }

            return secondaryClone;
        }

        /// <summary>
        /// Identity mapping by default; subclasses can override it to map coordinates between the
        /// two scenes.
        /// </summary>
        public virtual DentalBaseDotNet.Vec3 GetSecondaryCoordinate(DentalBaseDotNet.Vec3 primaryCoordinate)
        {
            return primaryCoordinate;
        }

        /// <summary>
        /// Unmapped objects are ignored silently. The secondary check runs only after the map
        /// lookup, so a clone that is not itself a key also returns without throwing.
        /// </summary>
        public virtual void RemoveObject(ViewerObject vobj)
        {
            if (vobj == null || !_primaryToSecondary.ContainsKey(vobj))
            {
                return;
            }

            if (vobj.Viewer == SceneSecondary)
            {
                // this is the secondary view!
                throw new Exception("Don't remove secondary!");
            }

            ViewerObject secondary = _primaryToSecondary[vobj];
            if (secondary != null)
            {
                secondary.Dispose();
            }

            // The discarded value was already disposed above.
            _primaryToSecondary.TryRemove(vobj, out var _);
        }

        /// <summary>
        /// Enumerating a ConcurrentDictionary does not throw if entries change during the loop. The
        /// final redraw requires SceneSecondary to be non-null.
        /// </summary>
        public void UpdateAllObjects(bool updateRenderMaterial = false, bool refreshVisualProperties = false)
        {
            foreach (ViewerObject primary in _primaryToSecondary.Keys)
            {
                UpdateObject(primary, updateRenderMaterial, refreshVisualProperties);
            }

            SceneSecondary.EnforceDrawNow();
        }

        /// <summary>
        /// No finalizer exists, so callers must call Dispose for the control to be unregistered and
        /// its scene pooled or disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        public virtual void MakeScreenshot(ScreenshotsSettings settings)
        {
            GetScreenshot(settings, true);
        }

        public virtual ScreenshotItemInformation GetScreenshot(ScreenshotsSettings settings = null, bool addScreenshotInScreenshotsData = false)
        {
            // The screenshot is tied to the primary jaw, not to JawSecondary.
            return SceneSecondary.GenerateScreenshotPersistent(Jaw, settings, addScreenshotInScreenshotsData);
        }

        public Viewer GetViewer() => SceneSecondary;

        public delegate void SecondarySceneViewControlAddedRemoved(SecondarySceneViewControl sender);
    }
}
