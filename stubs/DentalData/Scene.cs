// Stand-in for the host program's DentalData.Scene; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Scene : DentalBaseDotNet.Viewer
    {
        public class TemporaryHideChildWindows : System.IDisposable
        {
            public TemporaryHideChildWindows(Scene scene) { }
            public void Dispose() { }
        }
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
            return new System.Collections.Generic.List<DentalBaseDotNet.ObjectPartInfo>();
        }
    }
}
