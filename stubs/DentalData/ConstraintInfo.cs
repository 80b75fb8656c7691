// Stand-in for the host program's DentalData.ConstraintInfo; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstraintInfo
    {
    }
}
