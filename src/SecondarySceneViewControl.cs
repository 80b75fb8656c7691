using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.UI;
using DentalConfig.Utilities;
using DentalData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ButtonBorderStyle = DentalBaseDotNet.Viewer.ButtonBorderStyle;
using ButtonTags = DentalBaseDotNet.Viewer.ButtonTags;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Image = System.Drawing.Image;
using Color = System.Drawing.Color;
using ButtonTextStorage = DentalBaseDotNet.Viewer.ButtonTextStorage;
using Label = System.Windows.Forms.Label;


namespace DentalHelperLib
{
    /// <summary>
    /// A view control with the secondary mouse handling for primary <see cref="Jaw"/> or, if missing, <see cref="Scene.AllMeshObjects"/>.
    /// </summary>
    /// <remarks>The secondary view, showing the correct dimensions of a case in parallel to perspective or split view.</remarks>
    public class SecondarySceneViewControl : IDisposable, IScreenshotCapableView, ISecondarySceneViewControl
    {
        /// <summary>
        /// A registry of live controls. Entries are added in InitializeSceneViewControl and removed
        /// in Dispose.
        /// </summary>
        private static List<SecondarySceneViewControl> _SecondarySceneViewControls = new List<SecondarySceneViewControl>();

        /// <summary>
        /// A string with the developer claim what this control is used for.
        /// </summary>
        /// <remarks>
        /// Subclasses or outer callers should always set <see cref="DebugInformationDeveloperTag"/> to make object identity clear.
        /// </remarks>
        public string DebugInformationDeveloperTag { get; set; }

        public readonly string DebugInformationConstructedByCallStack = Environment.StackTrace;

        public delegate void SecondarySceneViewControlAddedRemoved(SecondarySceneViewControl sender);

        public static ReadOnlyCollection<SecondarySceneViewControl> SecondarySceneViewControls
        {
            // The wrapper is a view of the live list, not a snapshot, so later additions and
            // removals show through it.
            get { return new ReadOnlyCollection<SecondarySceneViewControl>(_SecondarySceneViewControls); }
        }
        public static event SecondarySceneViewControlAddedRemoved SecondarySceneViewControlAdded;
        public static event SecondarySceneViewControlAddedRemoved SecondarySceneViewControlRemoved;

        /// <summary>
        /// Allows the Viewer to expose a <see cref="Viewer.SuppressDrawLock"/> to external components that
        /// may hold a reference to this Viewer.
        /// </summary>
        public Viewer.SuppressDrawLock SuppressDrawLockExternalReference { get; set; }

        readonly ConcurrentDictionary<ViewerObject, ViewerObject> _primaryToSecondary = new ConcurrentDictionary<ViewerObject, ViewerObject>();

        WinFormsViewerHost sceneFormsHost;

        WPFViewer wpfViewer;

        private Jaw _jaw;
        private Jaw _jawSecondary;
        private Dictionary<int, Tooth> _DummyToothWithReferenceToPrimaryJaw = new Dictionary<int, Tooth>();

        /// <summary>
        /// One of the two scenes owned by this View component. Contains only secondary <see cref="ViewerObject"/>s.
        /// </summary>
        protected Scene _myScene;

        protected bool useD3D;

        public bool UseD3D => useD3D;

        /// <summary>
        /// Should be either a WPFViewer or a WinFormsViewerHost object.
        /// </summary>
        /// <remarks>Can't simply return the _myScene, since we may use the wpfViewer.</remarks>
        public FrameworkElement SceneContainer
        {
            get
            {
                if (useD3D) return wpfViewer;
                return sceneFormsHost;
            }
        }

        public virtual FrameworkElement WpfControl { get; set; }


        /// <summary>
        /// Contains all <see cref="ViewerObject"/>s contained by <see cref="ScenePrimary"/>.
        /// </summary>
        public List<ViewerObject> PrimaryViewObjects
        {
            get { return new List<ViewerObject>(_primaryToSecondary.Keys); }
        }

        /// <summary>
        /// Contains all <see cref="ViewerObject"/>s contained by <see cref="SceneSecondary"/>
        /// </summary>
        public List<ViewerObject> SecondaryViewObjects
        {
            get { return new List<ViewerObject>(_primaryToSecondary.Values); }
        }


        /// <summary>
        /// Returns the center of all <see cref="ViewerObject.Location"/>s as <see cref="Vec3"/> or <see cref="Vec3.Zero"/> if <see cref="PrimaryViewObjects"/> is empty.
        /// </summary>
        public Vec3 PrimaryViewObjectCenter
        {
            get
            {
                // Every access to PrimaryViewObjects copies the keys. The result is the mean
                // location, for example (0,0,0) and (2,4,6) give (1,2,3).
                if (PrimaryViewObjects.Count == 0)
                    return Vec3.Zero;

                Vec3 center = Vec3.Zero;
                foreach (var v in PrimaryViewObjects)
                {
                    center += v.Location;
                }
                center /= PrimaryViewObjects.Count;
                return center;
            }
        }


        /// <summary>
        /// Serves the secondary information for the primary <see cref="Jaw"/>.
        /// </summary>
        public Jaw Jaw
        {
            get { return _jaw; }
        }

        /// <summary>
        /// A jaw Clone of <see cref="Jaw"/> that caches parts that were secondary viewer objects in <see cref="ScenePrimary"/> following the idea that their clones
        /// should also be in only one primary viewer object of <see cref="SceneSecondary"/>.
        /// </summary>
        public Jaw JawSecondary
        {
            get
            {
                if (_jawSecondary == null)
                    _jawSecondary = CreateJawForSecondaryViewPurpose(true, true);
                return _jawSecondary;
            }
        }

        /// <summary>
        /// The primary scene this view component serves.
        /// </summary>
        private Scene _ScenePrimary;
        public Scene ScenePrimary
        {
            get { return _ScenePrimary; }
        }


        /// <summary>
        /// Usual <see cref="Scene"/> of <see cref="Viewer"/> with manipulated mouse and touch screen behavior.
        /// </summary>
        public Scene SceneSecondary
        {
            get { return _myScene; }
        }

        /// <summary>
        /// This constructor creates no scene. InitializeSceneViewControl must run before the scenes
        /// are used.
        /// </summary>
        public SecondarySceneViewControl()
        {
            useD3D = Config.ApplicationSettings.UseD3DInteropForMainViewer;
            if (useD3D)
                wpfViewer = new WPFViewer();
            else
                sceneFormsHost = new WinFormsViewerHost();
        }

        /// <summary>
        /// Should quickly remove all direct dependencies from this View to its <see cref="Scene"/>s,
        /// since we close this view anyway.
        /// </summary>
        public void FastCleanupOfScenesAndSecondaryViewsBeforeClose()
        {
            // Only the object mapping and scene contents are cleared. The control stays registered
            // and keeps its scenes until Dispose.
            this.Clear();
        }


        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The removed event is raised before the objects are cleared, so handlers still
                // see the mapped objects.
                _SecondarySceneViewControls.Remove(this);
                SecondarySceneViewControlRemoved?.Invoke(this);

                this.Clear();

                _primaryToSecondary?.Clear();


                // A scene goes back to the static cache only on the WinForms path, with caching
                // enabled, and once it is initialized. A scene that shares its render context is
                // cached only while that primary scene is still initialized, because a cached
                // scene must not outlive the context it renders with.
                if (!useD3D && _myScene != null && Config.ApplicationSettings.SecondarySceneViewControlCacheScenes && _myScene.IsInitialized)
                {
                    lock (sceneCache)
                    {
                        if (_myScene.ViewerSharingParent == null || (_myScene.ViewerSharingParent == _ScenePrimary && _ScenePrimary.IsInitialized))
                        {
                            //If we cache scenes that are shared by the primary scene, then we need to dispose the cached scene objects as soon as the
                            //primary scene is gone. 
                            _ScenePrimary.OnViewerInitializationStateChanged -= _ScenePrimary_OnViewerInitializationStateChanged;
                            // The handler is removed before it is added so it is subscribed once
                            // per primary scene, however many controls are disposed against it.
                            // The handler is static, so the primary scene keeps no reference to
                            // this control.
                            _ScenePrimary.OnViewerInitializationStateChanged += _ScenePrimary_OnViewerInitializationStateChanged;
                            // On success the scene now belongs to the cache, so _myScene is nulled
                            // and the dispose below skips it.
                            if (ClearAndReaddSceneToCache(_myScene))
                                _myScene = null;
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
                    // The WPF viewer is only released here, not disposed.
                    wpfViewer = null;
                }

                _ScenePrimary = null;

                _jaw = null;
            }
        }

        public Tooth GetDummyToothWithReferenceToPrimaryJaw(int ToothNumber)
        {
            if (this.Jaw == null)
                return null;
            // The dummy teeth are created lazily, one per tooth number, and reused afterwards.
            // They are returned as null while no primary jaw is set.
            lock (_DummyToothWithReferenceToPrimaryJaw)
            {
                Tooth t;
                if (_DummyToothWithReferenceToPrimaryJaw.TryGetValue(ToothNumber, out t))
                {
                    return t;
                }
                t = new Tooth(ToothNumber);
                t.DebugInformationDeveloperTag = "DummyTooth_" + this.DebugInformationDeveloperTag;
                t.Jaw = this.Jaw;
                _DummyToothWithReferenceToPrimaryJaw[ToothNumber] = t;
                return t;
            }
        }
        /// <summary>
        /// The list is a snapshot copy taken under the lock, so callers can iterate it while new
        /// dummy teeth are added.
        /// </summary>
        public List<Tooth> AllDummyToothWithReferenceToPrimaryJaw
        {
            get
            {
                lock (_DummyToothWithReferenceToPrimaryJaw)
                {
                    return new List<Tooth>(_DummyToothWithReferenceToPrimaryJaw.Values);
                }
            }
        }

        public Jaw CreateJawForSecondaryViewPurpose(bool createSecondaryTeeth, bool executeSynchronizeParts)
        {
            //Create a Clone jaw for the secondary view. No new teeth or parts will be added to 'jawPrimary'.
            //Initially the created empty jaw will not contain any teeth or parts at all. 

            //We serve the initial creation of empty teeth and the synchronization of the parts of 'jawPrimary'.
            var jawPrimary = Jaw;

            var jawSecondary = new Jaw(Dispatcher.CurrentDispatcher)
            {
                DebugInformationDeveloperTag = this.DebugInformationDeveloperTag
            };
            // Jaw must be set here, since its project file and settings are read without a null
            // check.
            jawSecondary.ProjectFile = Jaw.ProjectFile;
            // Smile design settings are deep-copied so that the mouth-shading override below
            // changes only the secondary jaw. Treatment plan options are assigned without a copy.
            jawSecondary.smileDesignSettings = Jaw.smileDesignSettings.CloneDeep();
            jawSecondary.smileDesignSettings.IsMouthShadingEnabled = Config.ApplicationSettings.SmileDesignApplyMouthShadingOnPreview;

            
            jawSecondary.TreatmentPlanOptions = Jaw.TreatmentPlanOptions;


            if (createSecondaryTeeth)
                CreateTeethInSecondaryJaw(jawSecondary, jawPrimary.Teeth);
            if (executeSynchronizeParts)
                this.SynchronizePrimaryJawToSecondaryJawWithAllAssignedParts(jawSecondary);

            return jawSecondary;
        }

        public void SynchronizePrimaryJawToSecondaryJawWithAllAssignedParts(Jaw jawSecondary = null)
        {
            if (jawSecondary == null)
                jawSecondary = this.JawSecondary;
            if (jawSecondary == null)
            {
                jawSecondary = CreateJawForSecondaryViewPurpose(false, false);
                return;
            }

            //we always synchronize teeth even if they may not contain any parts.
            CreateTeethInSecondaryJaw(jawSecondary, Jaw.Teeth);

            //Each primary part is added to the secondary counterparts of the teeth it belongs to.
            foreach (ToothPart p in Jaw.AllParts)
            {
                AddPartToTeethInJawSecondary(jawSecondary, p, p.Teeth);
            }
        }

        /// <summary>
        /// Creates the teeth in jawSecondary from the <see cref="Tooth"/>s of <see cref="Jaw"/>.
        /// </summary>
        /// <remarks>If it's already contained, the existing one is used.</remarks>
        public List<Tooth> CreateTeethInSecondaryJaw(Jaw jawSecondary, List<Tooth> teeth)
        {
            var list = new List<Tooth>();
            foreach (var toothPrimary in this.Jaw.Teeth)
            {
                var toothReferred = CreateToothInSecondaryJaw(jawSecondary, toothPrimary);
                if (toothReferred == null)
                    throw new Exception("CreateToothInSecondaryJaw cannot return null");
                list.Add(toothReferred);
            }

            return list;
        }

        /// <summary>
        /// Creates a tooth in jawSecondary from a <see cref="Tooth"/> of another jaw i.e. <see cref="Jaw"/>, that is, if it's not
        /// already contained in jawSecondary.
        /// </summary>
        /// <param name="jawSecondary">A jaw, the supposed secondary tooth should be added to.</param>
        /// <param name="toothPrimary">The primary tooth that shall be replicated in jawSecondary.</param>
        /// <returns>The tooth that was in jawSecondary or created into.</returns>
        public Tooth CreateToothInSecondaryJaw(Jaw jawSecondary, Tooth toothPrimary)
        {
            if (toothPrimary == null)
                return null;
            // An existing secondary tooth with the same number is reused as is. Material and
            // construction data are copied only when the tooth is first created.
            Tooth toothSecondary = jawSecondary[toothPrimary.ToothNumber];
            if (toothSecondary == null)
            {
                toothSecondary = new Tooth(toothPrimary.ToothNumber);
                var toothRef = toothPrimary;
                toothSecondary.DebugInformationDeveloperTag = this.DebugInformationDeveloperTag;
                toothSecondary.ReconstructionType = toothRef.ReconstructionType;
                toothSecondary.MaterialName = toothRef.MaterialName;
                toothSecondary.Material = toothRef.Material;
                toothSecondary.RenderEffectMaterialName = toothRef.RenderEffectMaterialName;
                toothSecondary.RenderEffectMaterialNameAbutment = toothRef.RenderEffectMaterialNameAbutment;
                toothSecondary.CopyConstructionInformationFromTooth(toothRef);
                jawSecondary.AddTooth(toothSecondary);
            }

            return toothSecondary;
        }

        /// <summary>
        /// Retrieves the secondary <see cref="ToothPart"/> of <paramref name="primaryPartWhereSecondaryPartWasAdded"/> and assigns it
        /// to the secondary counterparts of the given teeth in <paramref name="jawSecondary"/>.
        /// </summary>
        /// <param name="jawSecondary">The jaw holding the secondary teeth.</param>
        /// <param name="primaryPartWhereSecondaryPartWasAdded">The primary part whose secondary counterpart is assigned.</param>
        /// <param name="teethToAddToOrNullForAllOfPart">The primary teeth to assign to, or null for all teeth of the part.</param>
        /// <returns>The secondary part, or null if there is none.</returns>
        public ToothPart AddPartToTeethInJawSecondary(Jaw jawSecondary, ToothPart primaryPartWhereSecondaryPartWasAdded, List<Tooth> teethToAddToOrNullForAllOfPart = null)
        {
            // Only parts that already have a clone in the secondary scene can be assigned. Without
            // one the method returns null and leaves the teeth unchanged.
            ToothPart partSecondary = GetSecondary((ViewerObject)primaryPartWhereSecondaryPartWasAdded) as ToothPart;

            if (partSecondary == null)
                return null;
            // The part is returned without tooth assignment when it has no usable mesh (not a mesh
            // object, or zero triangles). Imported margin types are the exception and are assigned
            // as long as they have any vertices.
            if (!primaryPartWhereSecondaryPartWasAdded.IsMeshObject || primaryPartWhereSecondaryPartWasAdded.TriangleCount == 0)
                //always take ImportedMarginsOfAllTypes into account regardless of geometry count
                if (!ToothPartTypeCollection.ImportedMarginsOfAllTypes.Contains(primaryPartWhereSecondaryPartWasAdded.PartType) || primaryPartWhereSecondaryPartWasAdded.VertexCount == 0)
                    return partSecondary;


            if (teethToAddToOrNullForAllOfPart == null)
            {
                teethToAddToOrNullForAllOfPart = primaryPartWhereSecondaryPartWasAdded.Teeth;
            }

            List<Tooth> teethToAddOrContain = new List<Tooth>();
            foreach (var tPrimary in teethToAddToOrNullForAllOfPart)
            {
                // Secondary teeth are matched to primary teeth by tooth number, not by reference.
                Tooth toothSecondary = jawSecondary.Teeth.FirstOrDefault(tooth => tooth.ToothNumber == tPrimary.ToothNumber);
                if (toothSecondary == null)
                {
                    toothSecondary = CreateToothInSecondaryJaw(jawSecondary, tPrimary);
                    if (toothSecondary == null)
                        continue;
                }
                teethToAddOrContain.Add(toothSecondary);
            }

            if (teethToAddOrContain.Count == 0)
                return partSecondary;

            var dummyTeethList = this.AllDummyToothWithReferenceToPrimaryJaw;
            // The part is detached from placeholder teeth, numbered 0 or taken from the
            // dummy-tooth cache, before it is assigned to real secondary teeth.
            foreach (var t in partSecondary.Teeth)
            {
                //Remove the secondary part from placeholder teeth.
                if (t.ToothNumber == 0 || dummyTeethList.Contains(t))
                {
                    t.RemovePart(partSecondary);
                }
            }

            for (var i = 0; i < teethToAddOrContain.Count; i++)
            {
                var tooth = teethToAddOrContain[i];
                // The check keeps a part from being added twice to the same tooth.
                if (!tooth.IsPart(partSecondary))
                    tooth.AddPart(partSecondary);
            }

            return partSecondary;
        }
        
        private bool ClearAndReaddSceneToCache(Scene sceneToClear)
        {
            // Returns false for the primary scene, so the caller keeps ownership and disposes it
            // instead.
            if (_ScenePrimary != null && sceneToClear == _ScenePrimary)
                return false; //The primary scene is never cached.

            var ret = true;

            // The scene is reset to a neutral state (no controls, objects, titles, background or
            // overlays, and single view mode) so the next control that takes it from the cache
            // starts clean.
            sceneToClear.Controls.Clear();
            sceneToClear.ClearScene();
            sceneToClear.ViewerHibernation = true;
            sceneToClear.ViewerInputFocus = false;
            sceneToClear.Camera.SetViewMode(ViewerCamera.ViewMode.SingleView); //only for the case that it was not set prior.
            // Acts on _myScene, which is the scene being cached when called from Dispose.
            SetDisplayTitle(null);
            sceneToClear.BackgroundGradient = new BackgroundGradient();
            sceneToClear.BackgroundImage = null;
            sceneToClear.DestroyOverlayImage();
            sceneToClear.DestroyUnderlayImage();

            if (!SecondarySceneViewControl.sceneCache.Contains(sceneToClear))
                SecondarySceneViewControl.sceneCache.Add(sceneToClear);
            return ret;
        }
        /// <summary>
        /// Any initialization change of a primary viewer disposes every cached scene that shares
        /// its render context. The handler then unsubscribes itself, so it runs at most once per
        /// viewer subscription.
        /// </summary>
        private static void _ScenePrimary_OnViewerInitializationStateChanged(Viewer viewer, OnViewerInitializationState stateChange)
        {
            if (viewer == null)
                return;

            lock (SecondarySceneViewControl.sceneCache)
            {
                // Iterates over a copy because matching scenes are removed from the cache inside
                // the loop.
                foreach (Scene scene in new List<Scene>(SecondarySceneViewControl.sceneCache))
                {
                    if (scene.ViewerSharingParent == viewer)
                    {
                        scene.Dispose();
                        SecondarySceneViewControl.sceneCache.Remove(scene);
                    }
                }
                viewer.OnViewerInitializationStateChanged -= _ScenePrimary_OnViewerInitializationStateChanged;
            }
        }

        private static List<Scene> sceneCache = new List<Scene>();

        /// <summary>
        /// Creates <see cref="Scene"/>s for the static cache of secondary scenes.
        /// </summary>
        /// <param name="primaryScene">The scene the secondary scenes share their render context with.</param>
        /// <param name="nScenes">The amount of scenes to have in the cache. At most 10 scenes are created per call.</param>
        public static void PrepareSecondarySceneCache(Scene primaryScene, int nScenes)
        {
            if (nScenes <= 0)
                return;
            lock (sceneCache)
            {
                var toClear = nScenes - sceneCache.Count;
                var createList = new List<SecondarySceneViewControl>();
                // The cache grows by at most 10 scenes per call. For example, nScenes 15 with 2
                // cached gives toClear 13, so 10 are created. When toClear is zero or negative,
                // nothing is created.
                for (int i = 0; i < Math.Min(10, toClear); i++)
                {
                    // Each control takes a scene, and disposing it below returns that scene to the
                    // cache through Dispose. Monitor locks are reentrant, so the nested locks
                    // taken there on this thread do not deadlock.
                    createList.Add(new SecondarySceneViewControl(primaryScene, null, true, false, "PrepareSecondarySceneCache_" + i.ToString()));
                    
                }
                foreach (var control in createList) control.Dispose();
            }
        }

        public SecondarySceneViewControl(Scene primaryScene, Jaw jawIfExists, bool ShareRenderContextWithMainScene, bool isOffscreenScene = false, string debugInformationDeveloperTag = null)
        {
            DebugInformationDeveloperTag = debugInformationDeveloperTag;
            // Offscreen scenes always use the WinForms host, regardless of the D3D setting.
            useD3D = Config.ApplicationSettings.UseD3DInteropForMainViewer && !isOffscreenScene;
            if (useD3D)
                wpfViewer = new WPFViewer();
            else
                sceneFormsHost = new WinFormsViewerHost();
            InitializeSceneViewControl(primaryScene, jawIfExists, ShareRenderContextWithMainScene);
        }

        public static void ClearSecondarySceneCache()
        {
            lock (SecondarySceneViewControl.sceneCache)
            {
                foreach (Scene scene in new List<Scene>(SecondarySceneViewControl.sceneCache))
                {
                    scene.Dispose();
                }
                SecondarySceneViewControl.sceneCache.Clear();
            }
        }

        public void InitializeSceneViewControl(Scene primaryScene, Jaw jawIfExists, bool ShareRenderContextWithMainScene, bool isModalOrFullView = false, IntPtr windowHandle = default, bool initializeWPFControl = true)
        {
            _jaw = jawIfExists;
            _ScenePrimary = primaryScene;


            if (!useD3D && Config.ApplicationSettings.SecondarySceneViewControlCacheScenes)
            {
                lock (sceneCache)
                {
                    foreach (Scene scene in new List<Scene>(sceneCache))
                    {
                        // Cached scenes that were disposed or never initialized cannot be reused.
                        // They are dropped here so later lookups skip them.
                        if (scene.IsDisposed || !scene.IsInitialized)
                        {
                            scene.Dispose();
                            sceneCache.Remove(scene);
                            continue;
                        }
                        // Without render-context sharing, the first usable cached scene is taken
                        // whatever its sharing parent. With sharing, only a scene sharing with
                        // this primary scene is taken.
                        if (!ShareRenderContextWithMainScene || scene.ViewerSharingParent == primaryScene)
                        {
                            _myScene = scene;
                            _myScene.ViewerEnforceDrawSoonFPS = null;
                            _myScene.ViewerEnforceDrawSoonFPSAllowBeginInvokeIfRequired = Config.ApplicationSettings.ViewerEnforceDrawSoonAllowBeginInvokeIfRequired;
                            _myScene.ClearScene();
                            _myScene.ConfigureScene();
                            SetDisplayTitle(null);
                            // Reverses the hibernation set when the scene was cached.
                            scene.ViewerHibernation = false;
                            sceneCache.Remove(scene);
                            break;
                        }
                    }
                }
            }

            if (_myScene == null)
            {

                using (new BenchmarkToken("InitializeSceneViewControl.Scene.Constructor"))
                    _myScene = new Scene();
                var scene = _myScene;

                scene.Size = primaryScene.Size;
                scene.DebugName = "Secondary Scene";
                scene.DebugInformationDeveloperTag = DebugInformationDeveloperTag;
                scene.ContextMenuToolStripRenderer = ExoToolStripRenderer.Instance;
                scene.VisualizeSelectedDisabled = true;

                if (ShareRenderContextWithMainScene)
                    scene.ViewerSharingParent = ScenePrimary;

                // Only the WinForms path initializes the scene here. On the D3D path the scene is
                // handed to wpfViewer uninitialized.
                using (new BenchmarkToken("InitializeSceneViewControl.Scene.Initialize"))
                    if (!useD3D && !scene.IsInitialized)
                        scene.Initialize();
            }
            else
            {
                _myScene.DebugInformationDeveloperTag = DebugInformationDeveloperTag;
            }

            if (!isModalOrFullView)
            {
                _myScene.Input3DMouseEnabled = false;
                _myScene.TouchScreenButtonVisibilityByDefault = Viewer.TouchScreenButtonVisibility.Never;
            }
            else if (_myScene.TouchScreenEnabled > Viewer.TouchScreenEnabled.Disabled)
            {
                double dpiX, dpiY;
                ExoSystemHelper.GetDPISettingsForWindow(out dpiX, out dpiY);
                // Button sizes are in 96-dpi units and are scaled to the window's DPI. For
                // example, a width of 80 at 144 dpi gives 80 * 1.5 = 120 pixels.
                int w = (int)(Config.ApplicationSettings.TouchScreenButtonWidth * (dpiX / 96.0));
                int h = (int)(Config.ApplicationSettings.TouchScreenButtonHeight * (dpiY / 96.0));
                var rect = new Rectangle(Config.ApplicationSettings.TouchScreenButtonLeftWhenNoDockingPossible, Config.ApplicationSettings.TouchScreenButtonTopWhenNoDockingPossible, w, h);
                _myScene.TouchScreenButtonAreaScreenRectangle = rect;
                _myScene.ClearTouchScreenButtonDescription(true);
            }

            _myScene.BorderStyle = System.Windows.Forms.BorderStyle.None;
            if (useD3D)
            {
                wpfViewer.SetCursorToCrosshair();
                wpfViewer.SetHandle(windowHandle);
                wpfViewer.SetScene(_myScene, initializeWPFControl);
            }
            else
            {
                sceneFormsHost.Child = _myScene;
                // Removing before adding keeps a single subscription when this method runs more
                // than once on the same host.
                sceneFormsHost.Loaded -= SceneFormsHost_Loaded;
                sceneFormsHost.Loaded += SceneFormsHost_Loaded;
            }


            _myScene.BackgroundGradientAllowed = Config.ApplicationSettings.SecondarySceneViewControlAllowBackgroundGradient;

            _SecondarySceneViewControls.Add(this);
            SecondarySceneViewControlAdded?.Invoke(this);
        }

        /// <summary>
        /// Since the Scene must fetch the parent windows WindowHandle, which is unkown at construction time, we subscribe a callback when the this host was corretly loaded.
        /// </summary>
        private void SceneFormsHost_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself, so the window handle is set only on the first load.
            sceneFormsHost.Loaded -= SceneFormsHost_Loaded;

            Window popup = Window.GetWindow(sceneFormsHost);
            
            //Only a scene hosted in the main window takes its handle as main window handle.
            if (popup != System.Windows.Application.Current.MainWindow)
                return;
            WindowInteropHelper helper = new WindowInteropHelper(popup);
            _myScene.SetMainWindowHandle(helper.Handle);
        }

        private string _currentDisplayTitleLeft;
        private string _currentDisplayTitleRight;

        /// <summary>
        /// The current title string set to the left.
        /// </summary>
        public string DisplayTitleLeft => _currentDisplayTitleLeft;

        /// <summary>
        /// The current title string set to the right.
        /// </summary>
        public string DisplayTitleRight => _currentDisplayTitleRight;

        public void SetDisplayTitle(string titleright, string titleleft = null)
        {
            // When no initialized scene exists, this throws, unless Viewer.CustomerID differs from
            // its default, in which case it returns silently.
            if (_myScene == null || !_myScene.IsInitialized)
            {
                if (Viewer.CustomerID != default)
                    return;
                throw new Exception("SetDisplayTitle called without initialized scene");
            }

            // Clearing both titles removes the overlay and redraws only when a title or overlay is
            // actually present. This avoids a needless redraw.
            if (string.IsNullOrEmpty(titleright) && string.IsNullOrEmpty(titleleft))
            {
                if (this._currentDisplayTitleLeft != null || this._myScene.GetOverlayImage(false) != null)
                {
                    _currentDisplayTitleRight = null;
                    _currentDisplayTitleLeft = null;
                    _myScene.DestroyOverlayImage();
                    _myScene.EnforceDrawSoon();
                }
                return;
            }
            // Setting titles only stores them. Nothing is shown until DrawDisplayTitle renders
            // them.
            _currentDisplayTitleRight = titleright;
            _currentDisplayTitleLeft = titleleft;
        }

        public void DrawDisplayTitle(int secondaryviewwidth)
        {
            Label myDisplayTitle = new Label();

            myDisplayTitle.BackColor = Color.FromArgb(0, 0, 0, 0);

            myDisplayTitle.Text = _currentDisplayTitleRight;
            myDisplayTitle.Dock = DockStyle.Top;
            myDisplayTitle.AutoSize = true;

            // The casts require these application resources to exist with exactly these types;
            // otherwise they throw.
            SolidColorBrush foreColor = (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["SecondarySceneViewTitleFontColor"];
            myDisplayTitle.ForeColor = Color.FromArgb(foreColor.Color.A, foreColor.Color.R, foreColor.Color.G, foreColor.Color.B);

            string fontName = (string)System.Windows.Application.Current.Resources["SecondarySceneTitleFontName"];
            float fontSize = (float)(double)System.Windows.Application.Current.Resources["SecondarySceneTitleFontSize"];
            System.Drawing.FontStyle fontStyle = (System.Drawing.FontStyle)(int)System.Windows.Application.Current.Resources["SecondarySceneTitleFontStyle"];
            myDisplayTitle.Font = new Font(fontName, fontSize, fontStyle);
            Thickness margin = (Thickness)System.Windows.Application.Current.Resources["SecondarySceneTitleFontMargin"];
            myDisplayTitle.Margin = new System.Windows.Forms.Padding((int)margin.Left, (int)margin.Top, (int)margin.Right, (int)margin.Bottom);



            // The label is measured from the right title only, since Text holds that string. Its
            // width right-aligns that title.
            myDisplayTitle.Size = myDisplayTitle.GetPreferredSize(default);
            myDisplayTitle.PerformLayout();
            int height = myDisplayTitle.Height;
            int width = myDisplayTitle.Width;

            // The bitmap spans the full view width and is as tall as one title line. Premultiplied
            // ARGB keeps the transparent background.
            Bitmap myBitmap = new Bitmap(secondaryviewwidth, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            using (Graphics myGraphics = Graphics.FromImage(myBitmap))
            {
                myGraphics.Clear(myDisplayTitle.BackColor);
                myGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                myGraphics.DrawString(_currentDisplayTitleLeft, myDisplayTitle.Font, new SolidBrush(myDisplayTitle.ForeColor), new PointF(0, 0));
                // The right title starts at the view width minus its measured width. For example,
                // 400 - 120 = 280. The left title always starts at x 0.
                myGraphics.DrawString(_currentDisplayTitleRight, myDisplayTitle.Font, new SolidBrush(myDisplayTitle.ForeColor), new PointF(secondaryviewwidth - width, 0));
            }
            _myScene.SetOverlayOrUnderlayImage(true, myBitmap);
            _myScene.SetOverlayOrUnderlayImagePosition(true, "TopLeft", myBitmap);

        }


        /// <summary>
        /// Calls ViewerObject.Dispose() on all clones and clears Viewer.SceneSecondary.
        /// </summary>
        public void Clear()
        {
            if (_primaryToSecondary != null)
            {
                // Iterates over a copy of the keys because RemoveObject removes entries while the
                // loop runs.
                foreach (var item in new List<ViewerObject>(_primaryToSecondary.Keys))
                {
                    this.RemoveObject(item);
                }
                _primaryToSecondary.Clear();
            }
            SceneSecondary?.ClearScene();
        }

        /// <summary>
        /// Returns the ViewerObject that is the primary counterpart of <paramref name="secondary"/> from <see cref="AddObject"/>.
        /// </summary>
        public ViewerObject GetPrimary(ViewerObject secondary)
        {
            if (secondary == null || _primaryToSecondary == null)
                return null;

            // A linear search over all pairs, so its cost grows with the number of mapped objects.
            foreach (var kvp in _primaryToSecondary)
            {
                if (kvp.Value == secondary)
                {
                    return kvp.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ViewerObject that is the secondary counterpart of another <see cref="ViewerObject"/> from <see cref="AddObject"/>.
        /// </summary>
        public ViewerObject GetSecondary(ViewerObject primary)
        {
            if (primary == null || _primaryToSecondary == null)
                return null;

            ViewerObject vobj = null;
            if (!_primaryToSecondary.TryGetValue(primary, out vobj))
                return null;

            return vobj;
        }

        /// <summary>
        /// Associates a manually created virtual secondary <see cref="ViewerObject"/> with the SecondaryViewControl.
        /// </summary>
        /// <remarks>The supplied secondary <see cref="ViewerObject"/> must already belong to <see cref="SceneSecondary"/> and must not yet have a primary counterpart.</remarks>
        public virtual void AddObjectManualCreatedSecondary(ViewerObject vobj, ViewerObject forceObjectToThis)
        {
            if (vobj == null || vobj is null)
                throw new NullReferenceException();
            // The secondary object must already belong to the secondary scene and must not be
            // mapped yet. Either violation throws.
            if (forceObjectToThis.Viewer != SceneSecondary)
                throw new InvalidOperationException();
            if (GetPrimary(forceObjectToThis) != null)
                throw new Exception();

            forceObjectToThis.IsAddedToViewer = true;

            ViewerObject clone = forceObjectToThis;
            // The mesh is copied only into an empty secondary object, so geometry that was already
            // built is kept.
            if (vobj.VertexCount > 0 && clone.VertexCount == 0)
                clone.CopyMeshFrom(vobj);

            CopyProperties(vobj, clone);
            clone.Visible = vobj.Visible;

            _primaryToSecondary[vobj] = clone;
            UpdateObject(vobj, false);
        }

        /// <summary>
        /// Adds a object that is a clone of the supplied <see cref="ViewerObject"/> and assigned to <see cref="SceneSecondary"/>.
        /// </summary>
        public virtual ViewerObject AddObject(ViewerObject vobj)
        {
            if (vobj == null)
                return null;
            if (vobj.Viewer == SceneSecondary)
                throw new Exception("Don't add secondary");

            // Any earlier clone of this object is disposed first, so each primary object maps to
            // at most one clone.
            RemoveObject(vobj);

            ViewerObject clone = vobj.CloneForSecondaryView(this);
            if (clone == null)
                throw new Exception("No Secondary correspondance for vobj");
            // A clone created for another viewer would break the primary-to-secondary mapping, so
            // it is rejected.
            if (clone.Viewer != SceneSecondary)
                throw new Exception();

            clone.MatrixToWorld = vobj.MatrixToWorld;

            clone.IsAddedToViewer = true;

            // In implant planning mode the clone does not get mesh accelerators from the primary.
            if (!Config.ApplicationSettings.ImplantPlanningMode)
                clone.InitMeshAcceleratorsOfSameTypes(vobj);

            CopyProperties(vobj, clone);

            _primaryToSecondary[vobj] = clone; 
            
            // Both flags are set so the new clone gets the primary's render material and opacity
            // right away.
            return this.UpdateObject(vobj, true, true);
        }

        private void CopyProperties(ViewerObject vobjSource, ViewerObject vobjTarget)
        {
            var tobj = vobjSource as ToothPart;
            if (tobj != null)
            {
                var to = vobjTarget as ToothPart;
                if (to != null)
                {
                    foreach (var item in tobj.ProcessorsUsed)
                    {
                        to.SetProcessorsUsed(item.Key);
                    }
                }
            }

            // A weak reference lets the clone read shared properties without keeping the primary
            // object alive.
            vobjTarget.SharedPropertyReferenceObject = new WeakReferenceT<ViewerObject>(vobjSource);

            
        }
        public ViewerObject UpdateObject(ViewerObject vobj, bool updateRenderMaterial = false, bool refreshVisualProperties = false)
        {
            if (vobj == null)
                return null;

            if (!_primaryToSecondary.ContainsKey(vobj))
                return null;
            var clone = _primaryToSecondary[vobj];
            if (clone == null)
                return null;

            // The primary updates its clone first. Render material and opacity are then
            // overwritten so they always match the primary afterwards.
            vobj.UpdateSecondaryViewClone(clone, this, updateRenderMaterial, refreshVisualProperties);

            if (updateRenderMaterial)
            {
                clone.RenderMaterial = vobj.RenderMaterial;
            }
            if (refreshVisualProperties)
            {
                clone.Opacity = vobj.Opacity;
            }
            return clone;
        }

        /// <summary>
        /// Identity mapping. Primary and secondary coordinates are the same unless a subclass
        /// overrides this.
        /// </summary>
        public virtual Vec3 GetSecondaryCoordinate(Vec3 primaryCoordinate)
        {
            return primaryCoordinate;
        }

        public virtual void RemoveObject(ViewerObject vobj)
        {
            if (vobj == null)
                return;

            if (!_primaryToSecondary.ContainsKey(vobj))
                return;
            // Only primary objects may be passed. A secondary object given here throws once it is
            // found as a key.
            if (vobj.Viewer == SceneSecondary)
                throw new Exception("Don't remove secondary!");


            var clone = _primaryToSecondary[vobj];

            // The clone is disposed before the mapping is removed, so no disposed clone stays
            // reachable through GetSecondary.
            if (clone != null)
                clone.Dispose();

            ViewerObject vobj_out;
            _primaryToSecondary.TryRemove(vobj, out vobj_out);
        }
        public void UpdateAllObjects(bool updateRenderMaterial = false, bool refreshVisualProperties = false)
        {
            // Enumerating a ConcurrentDictionary tolerates changes made during the loop. The
            // single draw after the loop redraws all updates at once.
            foreach (var item in _primaryToSecondary.Keys)
                UpdateObject(item, updateRenderMaterial, refreshVisualProperties);
            // Throws when no secondary scene exists.
            this.SceneSecondary.EnforceDrawNow();
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Takes a screenshot of <see cref="SceneSecondary"/> and adds it to the screenshots data.
        /// </summary>
        public virtual void MakeScreenshot(ScreenshotsSettings settings)
        {
            GetScreenshot(settings, true);
        }

        /// <summary>
        /// Implements <see cref="ISecondarySceneViewControl"/>.
        /// </summary>
        public virtual ScreenshotItemInformation GetScreenshot(ScreenshotsSettings settings = default(ScreenshotsSettings), bool addScreenshotInScreenshotsData = false)
        {
            // The screenshot is taken with the primary jaw, not JawSecondary.
            return this.SceneSecondary.GenerateScreenshotPersistent(this.Jaw, settings, addScreenshotInScreenshotsData);
        }

        public Viewer GetViewer()
        {
            return SceneSecondary;
        }
    }
}
