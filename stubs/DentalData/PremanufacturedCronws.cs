// Stand-in for the host program's DentalData.PremanufacturedCronws; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PremanufacturedCronws
    {
    }
}
