// Stand-in for the host program's DentalBaseDotNet.BackgroundGradient; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class BackgroundGradient
    {
    }
}
