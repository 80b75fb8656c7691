// Stand-in for the host program's DentalBaseDotNet.Viewer; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    // The engine's 3D viewer: here it keeps its objects; settings of the customer and build are plain
    // properties a caller sets; drawing does nothing.
    [System.Serializable]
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
        public class LockMapIDToViewerObject : System.IDisposable
        {
            public LockMapIDToViewerObject(Viewer viewer) { }
            public void Dispose() { }
        }
        private System.Collections.Generic.List<ViewerObject> _viewerObjects = new System.Collections.Generic.List<ViewerObject>();
        public System.Collections.Generic.List<ViewerObject> ViewerObjects => _viewerObjects;
        public void EnforceDrawLater() { }
        public static bool OutlineSupported { get; set; }
        public static string Customer { get; set; } = "";
        public static string BuildInfo { get; set; } = "";
        public static ulong DiD { get; set; }
        public static int CustomerID { get; set; }
        public static int? CustomerIDForBrandingPurposes { get; set; }
        public static bool CustomerPPU { get; set; }
        public static bool CustomerDisableOutputWriting { get; set; }
        public static bool CustomerOutputEncrypted { get; set; }
        public static float SerializationFileFormatVersionMaxSupported { get; set; } = 1f;
        public static int SerializationMaxWriteChunkSizeMB { get; set; }
        public static bool SerializationUseTemporaryFile { get; set; }
        public static void GarbageCollector() { }
        // The binder of the engine's own types: it leaves every type to the default binding.
        public static System.Runtime.Serialization.SerializationBinder GetSerializationBinder() { return new DefaultBinder(); }
        private class DefaultBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override System.Type BindToType(string assemblyName, string typeName) { return null; }
        }
    }
}
