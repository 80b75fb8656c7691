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
    }
}
