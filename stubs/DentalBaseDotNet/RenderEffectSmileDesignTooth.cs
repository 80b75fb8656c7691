// Stand-in for the host program's DentalBaseDotNet.RenderEffectSmileDesignTooth; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class RenderEffectSmileDesignTooth
    {
    }
}
