// Stand-in for the host program's DentalConfig.RenderEffectSettings.RenderEffectSettings; it declares what DentalHelperLib uses of it.
namespace DentalConfig.RenderEffectSettings
{
    [System.Serializable]
    public class RenderEffectSettings
    {
    }
}
