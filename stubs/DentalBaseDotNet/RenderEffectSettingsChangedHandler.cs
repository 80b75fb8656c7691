// Stand-in for the host program's DentalBaseDotNet.RenderEffectSettingsChangedHandler; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public delegate void RenderEffectSettingsChangedHandler(object sender, System.EventArgs e);
}
