// Stand-in for the host program's DentalBaseDotNet.FreeformSettings; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class FreeformSettings
    {
    }
}
