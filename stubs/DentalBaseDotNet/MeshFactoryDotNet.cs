// Stand-in for the host program's DentalBaseDotNet.MeshFactoryDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class MeshFactoryDotNet
    {
        public static void morphological_feature_label_dilation(ViewerObject obj, FeatureLabel label, int amount) { }
        public static void morphological_feature_label_erosion(ViewerObject obj, FeatureLabel label, int amount) { }
        public static ViewerObject CreateSharedMesh(ViewerObject source) { return new ViewerObject(); }
    }
}
