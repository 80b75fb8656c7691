// Stand-in for the host program's DentalData.DrillHandle; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DrillHandle
    {
    }
}
