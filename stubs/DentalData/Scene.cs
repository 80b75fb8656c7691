// Stand-in for the host program's DentalData.Scene; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using DentalBaseDotNet;
namespace DentalData
{
    /// <summary>
    /// In this stub the scene keeps the values callers set, the view axes, the clip-plane tables
    /// and the three serialized values, while most drawing, zoom, marker and picking members do
    /// nothing or return empty, null or fixed results.
    /// </summary>
    [System.Serializable]
    public class Scene : DentalBaseDotNet.Viewer, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Neither constructor hides anything in this stub, and both dispose methods are empty.
        /// </summary>
        public class TemporaryHideChildWindows : System.IDisposable
        {
            public TemporaryHideChildWindows(Scene scene) { }
            public TemporaryHideChildWindows(System.Windows.Window window, bool keepTopMost) { }
            public void DisposeTopmostProperty() { }
            public void Dispose() { }
        }
        public event DentalBaseDotNet.GetContextMenuStripContentEvent GetContextMenuStripContent;
        public event OnContextMenuImmediatlyBeforeShowEvent OnContextMenuImmediatlyBeforeShow;
        public event OnContextMenuBeforePerformLayoutEvent OnContextMenuBeforePerformLayout;
        public event OnMouseUpObjectEvent OnMouseUpObject;
        public bool VisualizeSelectedDisabled { get; set; }
        public ViewMoveType KeyboardViewMove { get; set; }
        public bool IsUsingD3DInterop { get; set; }
        public bool? IsFreeformingDisallowedGrayOutEnabled { get; set; }

        public int TouchScreenButtonVisibilityByDefault { get; set; }

        public DentalConfig.ViewerCamera Camera { get; set; } = new DentalConfig.ViewerCamera();

        public ViewDefinition ViewDefinition { get; set; }

        public System.Collections.Generic.List<ViewDefinition> CustomViews { get; set; } = new System.Collections.Generic.List<ViewDefinition>();

        public DentalBaseDotNet.OBox3 SceneBox { get; set; }

        public DentalBaseDotNet.Vec3 ViewAxisRight { get; set; }

        public DentalBaseDotNet.Vec3 ViewAxisUp { get; set; }

        public DentalBaseDotNet.Vec3 ViewAxisZ { get; set; }
        public DentalBaseDotNet.Vec3 ViewPosition { get; set; }


        public Scene ViewerSharingParent { get; set; }

        /// <summary>Engine: the host computes the view axes for a default view angle; the stand-in knows none.</summary>
        public bool GetDefaultViewByAngleValue(double angle, bool zoomToFullScene, bool animate, bool keepCenter, double margin, out DentalBaseDotNet.Vec3 axisRight, out DentalBaseDotNet.Vec3 axisUp, out DentalBaseDotNet.Vec3 axisLook)
        {
            // The out values are the current axes and the result is false, so a caller that checks
            // the result keeps its view.
            axisRight = ViewAxisRight;
            axisUp = ViewAxisUp;
            axisLook = ViewAxisZ;
            return false;
        }

        public void SetViewAxes(DentalBaseDotNet.Vec3 axisRight, DentalBaseDotNet.Vec3 axisUp, DentalBaseDotNet.Vec3 axisLook)
        {
            ViewAxisRight = axisRight;
            ViewAxisUp = axisUp;
            ViewAxisZ = axisLook;
        }

        public void ZoomToFullScene(bool immediately = false)
        {
        }



        public DentalBaseDotNet.ViewerObject AddBoxMarker(DentalBaseDotNet.OBox3 box, System.Drawing.Color color)
        {
            return new DentalBaseDotNet.ViewerObject();
        }

        public void Initialize()
        {
        }

        /// <summary>Engine: renders a region of the scene; the stand-in draws no objects, the image (resolution
        /// pixels wide, axisY/axisX in proportion) holds only the background colour.</summary>
        public System.Drawing.Bitmap DrawToImage(DentalBaseDotNet.Vec3 origin, DentalBaseDotNet.Vec3 axisX, DentalBaseDotNet.Vec3 axisY, int resolution)
        {
            // A zero or negative resolution, or a zero-length axis, gives null instead of an
            // image.
            if (resolution <= 0 || axisX.Length <= 0.0 || axisY.Length <= 0.0)
            {
                return null;
            }
            // Height follows the axis ratio: resolution 400 with axis lengths 20 and 10 gives 400
            // by 200 pixels, and Max keeps at least one row.
            var image = new System.Drawing.Bitmap(resolution, System.Math.Max(1, (int)System.Math.Round(resolution * axisY.Length / axisX.Length)));
            using (var g = System.Drawing.Graphics.FromImage(image))
            {
                g.Clear(BackColor);
            }
            return image;
        }

        public System.Drawing.Size Size { get; set; }

        public System.Drawing.Color BackColor { get; set; }

        public void Dispose()
        {
        }

        public int ViewWidth { get; set; }

        public int ViewHeight { get; set; }

        public void EnforceDrawNow()
        {
        }

        /// <summary>Engine: exports the scene as U3D; the stand-in has no meshes to export.</summary>
        public byte[] CreateU3D(System.Collections.Generic.Dictionary<DentalBaseDotNet.ViewerObject, System.Collections.Generic.List<string>> treePathes)
        {
            return null;
        }

        /// <summary>Engine: renders a tiled screenshot; the stand-in renders nothing.</summary>
        public System.Drawing.Bitmap ScreenshotHuge(int tilesX, int tilesY, System.Drawing.Color backgroundColor)
        {
            return null;
        }
        public void ClearScene() { }
        public bool IsDisposed { get; set; }
        public ToothPart LoadToothPartByDialogOrFileName(string fileName, ToothPartType type, string alternativeFileName) { return null; }
        /// <summary>
        /// Only removes the object from ViewerObjects, and the dispose flag is ignored here.
        /// </summary>
        public void RemoveObject(ViewerObject viewerObject, bool dispose = true) { ViewerObjects.Remove(viewerObject); }
        public void SetRotationCenter(DentalBaseDotNet.Vec3 center) { }
        public DentalBaseDotNet.Vec3 ViewDirection { get; set; }
        public void ZoomToBox(DentalBaseDotNet.OBox3 box) { }
        public event OnViewerDrawingAfterFreformEvent OnViewerDrawingAfterFreeform;
        public bool Input3DMouseEnabled { get; set; }
        public bool RangeImageGPURendererSupported { get; set; }
        public bool LockMapIDToViewerObjectIsAcquiredByThisThread { get; set; }
        public int ShowViewAxisRotationArea { get; set; }
        public double ViewAxisRotationAreaSize { get; set; }
        public int IsObjectUnderCursor(ToothPart part)
        {
            return ObjectsUnderCursor.FindIndex(o => o.ViewerObject == part);
        }
        /// <summary>No mouse input here: the last mouse-down lies infinitely far back.</summary>
        public int GetLastMouseDownOrMouseHoldTimeDistanceInMs(bool down, bool hold, bool anyButton)
        {
            return int.MaxValue;
        }
        // The view is engine work: nothing happens.
        public void SetRotationCenter(System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> objects, bool animate, bool redraw)
        {
        }
        public void SetRotationCenterDefault(bool animate, bool redraw)
        {
        }
        public void ZoomToFullScene()
        {
        }
        public void ZoomToObjects(System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> objects)
        {
        }
        public static System.Collections.Generic.List<DentalBaseDotNet.ObjectPartInfo> FindViewerObjectsHitByRay(DentalBaseDotNet.Ray ray, System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> objects, bool onlyFirst)
        {
            // This is always an empty list in this stub, as castRay's is, so no hit is ever
            // reported.
            return new System.Collections.Generic.List<DentalBaseDotNet.ObjectPartInfo>();
        }
        public DentalBaseDotNet.BackgroundGradient BackgroundGradient { get; set; }
        public bool BackgroundGradientAllowed { get; set; }
        public void ClearTouchScreenButtonDescription(bool all) { }
        public void ConfigureScene() { }
        public System.Windows.Forms.ToolStripRenderer ContextMenuToolStripRenderer { get; set; }
        public string DebugInformationDeveloperTag { get; set; }
        public string DebugName { get; set; }
        public void DestroyOverlayImage() { }
        public void DestroyUnderlayImage() { }
        public System.Drawing.Bitmap GetOverlayImage(bool create) { return null; }
        public void SetOverlayOrUnderlayImage(bool overlay, System.Drawing.Bitmap image) { }
        public void SetOverlayOrUnderlayImagePosition(bool overlay, string position, System.Drawing.Bitmap image) { }
        public DentalData.ScreenshotItemInformation GenerateScreenshotPersistent(Jaw jaw, DentalConfig.ScreenshotsSettings settings, bool addScreenshotInScreenshotsData) { return null; }
        public DentalBaseDotNet.Viewer.SuppressDrawLock GetSuppressDrawLock() { return new DentalBaseDotNet.Viewer.SuppressDrawLock(this); }
        public bool? HasShaderSupport { get; set; }
        public DentalBaseDotNet.Viewer.TouchScreenEnabled TouchScreenEnabled { get; set; }
        public System.Drawing.Rectangle TouchScreenButtonAreaScreenRectangle { get; set; }
        public ToothPart LoadToothPartByDialogOrFileName(string dialogKey, ToothPartType toothPartType) { return null; }
        public DentalBaseDotNet.Ray MouseRay { get; set; }
        public System.Collections.Generic.List<DentalBaseDotNet.ObjectPartInfo> castRay(DentalBaseDotNet.Ray ray, bool onlyVisible) { return new System.Collections.Generic.List<DentalBaseDotNet.ObjectPartInfo>(); }
        public event OnMouseDownObjectEvent OnMouseDownObject;
        public void SetMainWindowHandle(System.IntPtr handle) { }
        public double? ViewerEnforceDrawSoonFPS { get; set; }
        public bool ViewerEnforceDrawSoonFPSAllowBeginInvokeIfRequired { get; set; }
        public bool ViewerHibernation { get; set; }
        public bool ViewerInputFocus { get; set; }
        public System.IntPtr WndProc_OfContainingWindowProcessMouseWheelOfSceneIfRequired(System.Windows.Window w, System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled) { return System.IntPtr.Zero; }
        public DentalBaseDotNet.ViewerObject AddArrowMarker(DentalBaseDotNet.Vec3 from, DentalBaseDotNet.Vec3 to, System.Drawing.Color color) { return new DentalBaseDotNet.ViewerObject(); }
        public void AddSphereMarker(DentalBaseDotNet.Vec3 center, double radius, System.Drawing.Color color, bool b) { }
        public void AddTextMarker(DentalBaseDotNet.Vec3 position, string text, double size, System.Drawing.Color color) { }
        public bool IsInitialized { get; set; }
        public Scene() { }
        public Scene(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : this(info, context, false)
        {
        }
        public Scene(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context, bool delayViewerData)
        {
            // The delayViewerData flag is ignored, and reading a name that GetObjectData did not
            // write throws SerializationException before the flag below is set.
            ViewerObjects = (System.Collections.Generic.List<DentalBaseDotNet.ViewerObject>)info.GetValue("ViewerObjects", typeof(System.Collections.Generic.List<DentalBaseDotNet.ViewerObject>));
            SerializationProductInfo = info.GetString("SerializationProductInfo");
            SerializationLastLoadFileFormatVersion = info.GetSingle("SerializationFileFormatVersion");
            SerializationLastLoadConstructorFinished = true;
        }
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("ViewerObjects", ViewerObjects);
            info.AddValue("SerializationProductInfo", SerializationProductInfo);
            // With no minimum version set, 1 is written, so a scene saved by this stub loads back
            // with version 1.
            info.AddValue("SerializationFileFormatVersion", SerializationNextFileFormatMinVersion ?? 1f);
        }
        public void ViewerDeserializeCreateAndSetDataNow(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
        public void SceneDeserializeCreateAndSetDataNow(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
        public void OnDeserialization(object sender) { }
        public DentalBaseDotNet.Vec3 ViewCenter { get; set; }
        public bool DrawScale { get; set; }
        public static string LastSaveMeshSceneDir { get; set; }
        public string SerializationProductInfo { get; set; }
        public float? SerializationNextFileFormatMinVersion { get; set; }
        public float? SerializationLastLoadFileFormatVersion { get; private set; }
        public System.Exception SerializationLastLoadException { get; private set; }
        public bool? SerializationLastLoadConstructorFinished { get; private set; }
        public System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> ViewerObjectsKnown => ViewerObjects;
        // Engine work (drawing, mouse handling, clip planes): plain stand-ins; settings are kept.
        public void EnforceDrawSoon() { }
        public void ClearViewClipPlanes() { }
        public System.Windows.Forms.Cursor CursorOnFocus { get; set; }
        public DentalBaseDotNet.FreeformSettings FreeformSettings { get; set; }
        public bool InputDeviceHotKeysEnabled { get; set; }
        public void MouseMoveHandlingDoNotForceObjectsUnderMouseUpdateUntilNextMouseUp() { }
        public ViewerMouseButtons MouseViewMove { get; set; }
        public ViewerMouseButtons MouseViewRotate { get; set; }
        public ViewerMouseButtons MouseWheelZoom { get; set; }
        public event OnMouseDownObjectEvent OnMouseLeaveObject;
        public event OnMouseMoveOverObjectEvent OnMouseMoveOverObject;
        public event OnViewerFreeformMovementEventHandler OnViewerFreeformMovement;
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyDown;
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyUp;
        public DentalConfig.PolygonSelectionMode PolygonSelectionMode { get; set; }
        public DentalBaseDotNet.Matrix4 RenderMatrix { get; set; }
        public DentalBaseDotNet.Matrix4 ScreenMatrix { get; set; }
        public ScaleSettings ScaleSettings { get; set; }
        public void SetContextMenuDisabledForNextMouseUpEvent() { }
        public bool SetRotationCenterByMouseWheelClickDisabled { get; set; }
        public System.Collections.Generic.Dictionary<int, DentalBaseDotNet.CPlane> ViewClipPlanes { get; } = new System.Collections.Generic.Dictionary<int, DentalBaseDotNet.CPlane>();
        public System.Collections.Generic.Dictionary<int, bool> ViewClipPlanesEnabled { get; } = new System.Collections.Generic.Dictionary<int, bool>();
        /// <summary>
        /// Adds or replaces the entry for the index, and nothing applies the planes or flags to
        /// drawing here.
        /// </summary>
        public void set_ViewClipPlanes(int index, DentalBaseDotNet.CPlane plane) { ViewClipPlanes[index] = plane; }
        public void set_ViewClipPlanesEnabled(int index, bool enabled) { ViewClipPlanesEnabled[index] = enabled; }
        public void ZoomToBox(DentalBaseDotNet.OBox3 box, DentalBaseDotNet.Vec3 viewDirection, DentalBaseDotNet.Vec3 viewAxisUp, System.Windows.Forms.Padding zoomSpacing) { }
        /// <summary>Engine: as the four-argument DrawToImage; the stand-in keeps no projection state to restore.</summary>
        public System.Drawing.Image DrawToImage(DentalBaseDotNet.Vec3 origin, DentalBaseDotNet.Vec3 axisX, DentalBaseDotNet.Vec3 axisY, int resolution, bool restoreProjectionSettingsAndMatrices, int maximumVerticalResolution = int.MaxValue)
        {
            // Both extra arguments are ignored, so maximumVerticalResolution does not cap the
            // height, and the result is the four-argument image or null.
            return DrawToImage(origin, axisX, axisY, resolution);
        }
        public void EnforceDrawNow(bool updateProjectionPlanes, bool recalcBoundingBox, bool forceUpdate) { }
    }
}
