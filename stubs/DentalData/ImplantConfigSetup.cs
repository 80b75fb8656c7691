// Stand-in for the host program's DentalData.ImplantConfigSetup; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantConfigSetup
    {
    }
}
