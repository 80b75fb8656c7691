// Stand-in for the host program's DentalBaseDotNet.MeshFactoryDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class MeshFactoryDotNet
    {
        // The child shows the parent's mesh: both hold the same mesh data.
        public static void CreateSharedMesh(ViewerObject parent, ViewerObject child) { child.ShareMeshOf(parent); }
    }
}
