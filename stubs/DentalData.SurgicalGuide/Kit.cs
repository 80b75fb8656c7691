// Stand-in for the host program's DentalData.SurgicalGuide.Kit; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class Kit
    {
    }
}
