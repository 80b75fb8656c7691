// Stand-in for the host program's DentalData.ViewMoveType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ViewMoveType
    {
        None
    }
}
