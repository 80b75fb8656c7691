// Stand-in for the host program's DentalBaseDotNet.PanoramaMapMesh; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class PanoramaMapMesh
    {
    }
}
