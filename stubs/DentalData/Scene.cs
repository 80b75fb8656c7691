// Stand-in for the host program's DentalData.Scene; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

using DentalBaseDotNet;

namespace DentalData
{
    public class Scene : System.IDisposable
    {
        public class TemporaryHideChildWindows : System.IDisposable
        {
            public TemporaryHideChildWindows(Scene scene) { }
            public void Dispose() { }
        }
        public void Initialize() { }
        public bool IsDisposed { get; set; }
        public void Dispose() { IsDisposed = true; }
        public ToothPart LoadToothPartByDialogOrFileName(string fileName, ToothPartType type, string alternativeFileName) { return null; }
        public List<ViewerObject> ViewerObjects { get; set; } = new List<ViewerObject>();
        public void RemoveObject(ViewerObject viewerObject, bool dispose = true) { ViewerObjects.Remove(viewerObject); }
        public void SetRotationCenter(DentalBaseDotNet.Vec3 center) { }
        public DentalBaseDotNet.Vec3 ViewDirection { get; set; }
        public DentalBaseDotNet.Vec3 ViewPosition { get; set; }
        public void ZoomToBox(DentalBaseDotNet.OBox3 box) { }
    }
}
