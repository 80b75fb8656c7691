// Stand-in for the host program's DentalData.ConstraintBounds; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstraintBounds
    {
    }
}
