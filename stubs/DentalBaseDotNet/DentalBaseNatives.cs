// Stand-in for the host program's DentalBaseDotNet.DentalBaseNatives; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DentalBaseNatives
    {
    }
}
