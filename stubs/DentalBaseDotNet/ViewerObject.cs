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
        public bool IsDisposedViewerObject { get; protected set; }
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject other) { }
        public bool Visible { get; set; }
        public string VisibilityGroupName { get; set; }
        public MouseColliderState IsMouseCollider { get; set; }
    }
}
