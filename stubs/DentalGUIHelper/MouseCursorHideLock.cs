// Stand-in for the host program's DentalGUIHelper.MouseCursorHideLock; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class MouseCursorHideLock : System.IDisposable
    {
        public void Dispose() { }
    }
}
