// Stand-in for the host program's DentalData.BooleanOperationType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum BooleanOperationType
    {
        Difference,
        Union
    }
}
