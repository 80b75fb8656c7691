// Stand-in for the host program's DentalBaseDotNet.CircularProfileCurve; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class CircularProfileCurve
    {
    }
}
