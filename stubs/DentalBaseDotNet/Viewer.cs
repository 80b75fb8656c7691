// Stand-in for the host program's DentalBaseDotNet.Viewer; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class Viewer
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
        public static int CustomerID { get; set; }
        public static void GarbageCollector() { }
        public System.Collections.Generic.List<ViewerObject> ViewerObjects { get; } = new System.Collections.Generic.List<ViewerObject>();
        public void RemoveObject(ViewerObject viewerObject) { ViewerObjects.Remove(viewerObject); }
        public void EnforceDrawNow() { }
        public class LockMapIDToViewerObject : System.IDisposable
        {
            public LockMapIDToViewerObject(Viewer viewer) { }
            public void Dispose() { }
        }
        public SuppressDrawLock GetSuppressDrawLock() => new SuppressDrawLock(this);
        public FreeformSettings FreeformSettings { get; set; } = new FreeformSettings();
        public DentalData.ViewerMouseButtons FreeformButtons { get; set; }
    }
}
