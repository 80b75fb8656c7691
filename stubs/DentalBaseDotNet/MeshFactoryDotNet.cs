// Stand-in for the host program's DentalBaseDotNet.MeshFactoryDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class MeshFactoryDotNet
    {
    }
}
