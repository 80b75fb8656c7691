// Stand-in for the host program's DentalBaseDotNet.Viewer; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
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
        }
        public class SuppressUserInputLock : System.IDisposable
        {
            public SuppressUserInputLock(Viewer viewer) { }
            public void Dispose() { }
        }
        public enum ButtonBorderStyle { None }
        public enum ButtonTags { None }
        public class ButtonTextStorage { }
        public enum Touch3DEnabled { Disabled, Enabled }
        public enum TouchScreenButtonVisibility { Never, Always }
        public enum TouchScreenEnabled { Disabled, Enabled }
        public static bool CustomerDisableOutputWriting { get; set; }
        public static int CustomerID { get; set; }
        public static bool IsInternalOrPrototypeVersion { get; set; }
        public bool IsInitialized { get; set; }
        public bool AnimationOfViewIsGoingOn { get; set; }
        public void AnimateFinishNow() { AnimationOfViewIsGoingOn = false; }
        public void EnforceDrawLater() { }
        public void EnforceDrawSoon() { }
        public void EnforceDrawNow() { }
        public Matrix4 ViewMatrix { get; set; } = Matrix4.Identity;
        public Vec3 ViewPosition { get; set; }
        public double ZoomFactor { get; set; } = 1.0;
        public DentalBaseDotNet.FreeformSettings FreeformSettings { get; set; }
        public DentalData.ViewerMouseButtons FreeformButtons { get; set; }
        public int TouchScreenButtonVisibilityByDefault { get; set; }
        public void SetTouchScreenButtonActivationStates(DentalData.TouchScreenButtonActivationStates on, DentalData.TouchScreenButtonActivationStates visible) { }
        public void SetTouchScreenButtonStateAllOff() { }
        public void AddObject(ViewerObject obj) { }
        public void RemoveObject(ViewerObject obj) { }
        public event System.Action<Viewer> OnFinishedFrame;
        public event System.Action<Viewer> OnBeginFrame;
        public event System.Action<Viewer> OnViewerCameraChangedByUserInput;
        public event System.Action<Viewer, DentalConfig.OnViewerInitializationState> OnViewerInitializationStateChanged;
        public event DentalData.OnViewerFreeformMovementEventHandler OnViewerFreeformMovement;
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyDown;
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyUp;
        public float BrushClipValue { get; set; }
        public bool ShowBrushOnMeshes { get; set; }
        public bool ShowFreeformBrushOnMesh { get; set; }
    }
}
