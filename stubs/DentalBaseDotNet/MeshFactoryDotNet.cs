// Stand-in for the host program's DentalBaseDotNet.MeshFactoryDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class MeshFactoryDotNet
    {
        // Mesh algorithms are engine work: no sub-mesh.
        public static ViewerObject CreateSubMesh(DentalData.ToothPart source, FeatureLabel include, FeatureLabel exclude, int mode, bool keepLabels)
        {
            return null;
        }
    }
}
