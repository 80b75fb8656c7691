// Stand-in for the host program's DentalData.TemporaryViewSetupGuard; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class TemporaryViewSetupGuard
    {
    }
}
