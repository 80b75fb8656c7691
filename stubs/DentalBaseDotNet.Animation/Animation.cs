// Stand-in for the host program's DentalBaseDotNet.Animation.Animation; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet.Animation
{
    public class Animation
    {
    }
}
