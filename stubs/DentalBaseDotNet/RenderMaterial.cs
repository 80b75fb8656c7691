// Stand-in for the host program's DentalBaseDotNet.RenderMaterial; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    [System.Serializable]
    public class RenderMaterial
    {
    }
}
