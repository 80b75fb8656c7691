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
        public ObjectPartInfo(ViewerObject obj, DentalData.Vertex vertex)
        {
            this.obj = obj;
            Viewer = obj?.Viewer;
            Vertex = vertex;
        }
        public ObjectPartInfo(ViewerObject obj, bool global, Vec3 location, Vec3 normal, int vertexID, int triangleID)
        {
            this.obj = obj;
            Viewer = obj?.Viewer;
            if (global)
            {
                LocationGlobal = location;
                NormalGlobal = normal;
            }
            else
            {
                LocationLocal = location;
                NormalLocal = normal;
                LocationGlobal = obj != null ? obj.MatrixToWorld * location : location;
                NormalGlobal = obj != null ? obj.MatrixToWorld.MultDirMatrix(normal) : normal;
            }
            VertexID = vertexID;
            TriangleID = triangleID;
        }
        public Vec3 NormalLocal { get; set; }
        public int TriangleID { get; set; } = -1;
        public int VertexID { get; set; } = -1;
        public DentalData.Vertex Vertex { get; set; }
    }
}
