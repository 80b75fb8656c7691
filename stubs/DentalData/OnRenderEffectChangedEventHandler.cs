// Stand-in for the host program's DentalData.OnRenderEffectChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnRenderEffectChangedEventHandler(DentalBaseDotNet.ViewerObject vo);
}
