// Stand-in for the host program's DentalData.IJawMovementControl; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IJawMovementControl
    {
    }
}
