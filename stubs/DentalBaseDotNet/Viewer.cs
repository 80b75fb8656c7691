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
        // Customer licence flags of the engine: plain settings a caller sets.
        public static int CustomerID { get; set; }
        public static bool CustomerPPU { get; set; }
        public static bool CustomerOutputEncrypted { get; set; }
        public static bool CustomerDisableOutputWriting { get; set; }
    }
}
