// Stand-in for the host program's DentalBaseDotNet.Viewer; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// A WinForms user control whose lock classes and draw and touch-screen calls do nothing, and
    /// whose queries give fixed answers. castRay gives an empty list, mouse times give 0,
    /// freeforming gives false, and GetZoomFactor gives the ZoomFactor property whatever the point.
    /// GetViewerObject searches ViewerObjects by ViewerObjectID and gives null when none matches.
    /// ViewerObject's viewer constructor is what fills that list; AddObject and RemoveObject leave
    /// it untouched. The six-argument castRay passes false for the depth-offset flag, and
    /// GetSuppressDrawLock only records the dispose behaviour.
    /// </summary>
    public class Viewer : System.Windows.Forms.UserControl
    {
        public class ContextMenusDisabledLock : System.IDisposable
        {
            public ContextMenusDisabledLock(Viewer viewer) { }
            public void Dispose() { }
        }
        public class SuppressDrawLock : System.IDisposable
        {
            public SuppressDrawLock(Viewer viewer) { }
            public void Dispose() { }
            public enum OnDisposeBehaviour
            {
                DontInvokeDrawNow,
                InvokeDrawNowIfNotOuterSuppressDrawIsPresent,
                DoNotDraw,
                DrawAlways
            }
            public OnDisposeBehaviour DisposeBehaviour { get; set; }
        }
        public class SuppressUserInputLock : System.IDisposable
        {
            public SuppressUserInputLock(Viewer viewer) { }
            public void Dispose() { }
        }
        public enum ButtonBorderStyle { None }
        public enum ButtonTags { None }
        public class ButtonTextStorage { }
        public static int CustomerID { get; set; }
        public static bool RangeImageGPURendererSupportedGlobally { get; set; }
        public DentalConfig.ViewerCamera Camera { get; set; } = new DentalConfig.ViewerCamera();
        public FreeformSettings FreeformSettings { get; set; } = new FreeformSettings();
        public DentalData.ViewerMouseButtons FreeformButtons { get; set; }
        public System.Collections.Generic.List<ViewerObject> FreeformObjectsCurrentlyActive { get; set; }
        public System.Collections.Generic.List<ViewerObject> ViewerObjects { get; set; } = new System.Collections.Generic.List<ViewerObject>();
        public System.Collections.Generic.List<ObjectPartInfo> ObjectsUnderCursor { get; } = new System.Collections.Generic.List<ObjectPartInfo>();
        public int ObjectsUnderCursorCount => ObjectsUnderCursor.Count;
        public Matrix4 ViewMatrix { get; set; } = Matrix4.Identity;
        public Vec3 ViewDirection { get; set; }
        public Ray MouseRay { get; set; }
        public double ZoomFactor { get; set; } = 1.0;
        public bool IsMouseViewIsActivated { get; set; }
        public event DentalConfig.OnFinishedFrameEvent OnFinishedFrame;
        public event DentalData.OnMouseDownObjectEvent OnMouseDownObject;
        public event DentalData.OnMouseMoveOverObjectEvent OnMouseMoveOverObject;
        public event DentalData.OnMouseUpObjectEvent OnMouseUpObject;
        public ViewerObject GetViewerObject(int id)
        {
            return ViewerObjects.Find(v => v.ViewerObjectID == id);
        }
        public SuppressDrawLock GetSuppressDrawLock(SuppressDrawLock.OnDisposeBehaviour behaviour = SuppressDrawLock.OnDisposeBehaviour.InvokeDrawNowIfNotOuterSuppressDrawIsPresent)
        {
            return new SuppressDrawLock(this) { DisposeBehaviour = behaviour };
        }
        // Rendering and the view are engine work: nothing happens, neutral answers.
        public double GetZoomFactor(Vec3 at)
        {
            return ZoomFactor;
        }
        public bool IsFreeformingGoingOnRightNow()
        {
            return false;
        }
        public void EnforceDrawSoon()
        {
        }
        public virtual void EnforceDrawNow() { }
        public System.Collections.Generic.List<ObjectPartInfo> castRay(Ray ray, bool sortByDistance, bool onlyMouseColliders, bool onlyVisible, double minDistance, double maxDistance, bool considerRenderDepthOffsets) { return new System.Collections.Generic.List<ObjectPartInfo>(); }
        public ulong GetLastMouseDownMilliseconds(bool left, bool right, bool middle) { return 0; }
        public ulong GetLastMouseViewModeTimeInMs() { return 0; }
        public void SetTouchScreenButtonStateAllOff() { }
        public ContextMenusDisabledLock GetContextMenusDisabledLock() { return new ContextMenusDisabledLock(this); }
        public SuppressUserInputLock GetSuppressUserInputLock() { return new SuppressUserInputLock(this); }
        public static System.Collections.Generic.List<Viewer> Viewers { get; set; }
        public bool TouchScreenAutoResetToggleButtonsOnLostFocus { get; set; }
        public bool SetTouchScreenButtonDescriptionFromFreeformSettingsAutomatically { get; set; }
        public void SetTouchScreenButtonDescription(string shiftDescription, string ctrlDescription) { }
        public void TouchScreenResetTouchDownFingerDataNow() { }
        public void SetTouchScreenButtonActivationStates(DentalData.TouchScreenButtonActivationStates shiftButton, DentalData.TouchScreenButtonActivationStates ctrlButton) { }
        public static bool CustomerDisableOutputWriting { get; set; }
        public static bool CustomerPPU { get; set; }
        public static bool CustomerOutputEncrypted { get; set; }
        public enum Touch3DEnabled { Disabled, Enabled }
        public static class TouchScreenButtonVisibility { public const int Never = 0; }
        public enum TouchScreenEnabled { Disabled, Enabled }
        public static bool IsInternalOrPrototypeVersion { get; set; }
        public bool IsInitialized { get; set; }
        public bool AnimationOfViewIsGoingOn { get; set; }
        public void AnimateFinishNow() { AnimationOfViewIsGoingOn = false; }
        public void EnforceDrawLater() { }
        public Vec3 ViewPosition { get; set; }
        public int TouchScreenButtonVisibilityByDefault { get; set; }
        public void AddObject(ViewerObject obj) { }
        public void RemoveObject(ViewerObject obj) { }
        public event System.Action<Viewer> OnBeginFrame;
        public event System.Action<Viewer> OnViewerCameraChangedByUserInput;
        public event System.Action<Viewer, DentalConfig.OnViewerInitializationState> OnViewerInitializationStateChanged;
        public event DentalData.OnViewerFreeformMovementEventHandler OnViewerFreeformMovement;
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyDown;
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyUp;
        public float BrushClipValue { get; set; }
        public bool ShowBrushOnMeshes { get; set; }
        public bool ShowFreeformBrushOnMesh { get; set; }
        public static void GarbageCollector() { }
        public class LockMapIDToViewerObject : System.IDisposable
        {
            public LockMapIDToViewerObject(Viewer viewer) { }
            public void Dispose() { }
        }
        public SuppressDrawLock GetSuppressDrawLock() => new SuppressDrawLock(this);
        public static bool OutlineSupported { get; set; }
        public static string Customer { get; set; } = "";
        public static string BuildInfo { get; set; } = "";
        public static ulong DiD { get; set; }
        public static int? CustomerIDForBrandingPurposes { get; set; }
        public static float SerializationFileFormatVersionMaxSupported { get; set; } = 1f;
        public static int SerializationMaxWriteChunkSizeMB { get; set; }
        public static bool SerializationUseTemporaryFile { get; set; }
        // The binder of the engine's own types: it leaves every type to the default binding.
        public static System.Runtime.Serialization.SerializationBinder GetSerializationBinder() { return new DefaultBinder(); }
        private class DefaultBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override System.Type BindToType(string assemblyName, string typeName) { return null; }
        }
        public bool IsFreeformingGoingOnRightNow(bool includeOtherViewers) { return false; }
        public System.Collections.Generic.List<ObjectPartInfo> castRay(Ray ray, bool flag1, bool flag2, bool flag3, double zNear, double zFar) { return castRay(ray, flag1, flag2, flag3, zNear, zFar, false); }
    }
}
