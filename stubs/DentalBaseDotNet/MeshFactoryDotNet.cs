// Stand-in for the host program's DentalBaseDotNet.MeshFactoryDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class MeshFactoryDotNet
    {
        public static DentalData.ToothPart CreateCylinder(DentalData.Scene scene, Vec3 start, Vec3 direction, double radius, double length, int segments, int capSegments) { return null; }
        public static DentalData.ToothPart CreateSphere(DentalData.Scene scene, Vec3 center, float radius) { return null; }
        public static void BooleanOperationOnMesh(DentalData.BooleanOperationType type, DentalData.ToothPart a, DentalData.ToothPart b) { }
        // Mesh algorithms are engine work: no sub-mesh.
        public static ViewerObject CreateSubMesh(DentalData.ToothPart source, FeatureLabel include, FeatureLabel exclude, int mode, bool keepLabels)
        {
            return null;
        }
        public static void morphological_feature_label_dilation(ViewerObject obj, FeatureLabel label, int amount) { }
        public static void morphological_feature_label_erosion(ViewerObject obj, FeatureLabel label, int amount) { }
        public static ViewerObject CreateSharedMesh(ViewerObject source) { return new ViewerObject(); }
        // The child shows the parent's mesh: both hold the same mesh data.
        public static ViewerObject CreateSharedMesh(ViewerObject parent, ViewerObject child) { child = child ?? new ViewerObject(parent?.Viewer); child.ShareMeshOf(parent); return child; }
        public static ViewerObject CreateSharedMesh(ViewerObject parent, ViewerObject child, bool flag) { return CreateSharedMesh(parent, child); }
        // Engine work (building the patch mesh): an empty object stands for the patch.
        public static ViewerObject CreateParametricPatch(DentalData.Scene scene, int uSteps, int vSteps, System.Func<int, int, Vec3> pointFunction, ViewerObject reuse) { return reuse ?? new ViewerObject(); }
    }
}
