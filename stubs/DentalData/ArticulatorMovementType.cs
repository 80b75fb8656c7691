// Stand-in for the host program's DentalData.ArticulatorMovementType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ArticulatorMovementType
    {
    }
}
