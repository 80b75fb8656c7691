// Stand-in for the host program's DentalBaseDotNet.ObjectPartInfo; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ObjectPartInfo
    {
        public ObjectPartInfo() { }
        public ObjectPartInfo(ViewerObject obj) { this.obj = obj; }
        public ViewerObject obj { get; set; }
        public ViewerObject ViewerObject { get { return obj; } }
        public Viewer Viewer { get; set; }
        public Ray RayGlobal { get; set; }
        public object Tag { get; set; }
        public double DistanceToRayOriginIfApplicable { get; set; } = double.NaN;
        public Vec3 LocationLocal { get; set; }
        public Vec3 LocationGlobal { get; set; }
        public Vec3 NormalGlobal { get; set; }
        public ObjectPartInfo(ViewerObject obj, bool ispartOfScene, Vec3 locationGlobal) { this.obj = obj; LocationGlobal = locationGlobal; }
    }
}
