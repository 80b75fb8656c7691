// Stand-in for the host program's DentalBaseDotNet.ViewerObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ViewerObject : System.IDisposable
    {
        public class Backup_TemporarilyDisabledLock : System.IDisposable
        {
            public Backup_TemporarilyDisabledLock(ViewerObject viewerObject) { }
            public void Dispose() { }
        }
        public class DisappearLock : System.IDisposable
        {
            public DisappearLock(ViewerObject viewerObject) { }
            public void Dispose() { }
        }
        public class RenderEffectDisabledLock : System.IDisposable
        {
            public RenderEffectDisabledLock(ViewerObject viewerObject) { }
            public void Dispose() { }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        public string FileName { get; set; }
        public bool IsConfidential { get; set; }

        public bool Wireframe { get; set; }
    }
}
