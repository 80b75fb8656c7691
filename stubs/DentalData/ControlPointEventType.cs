// Stand-in for the host program's DentalData.ControlPointEventType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ControlPointEventType
    {
        Insert,
        Set
    }
}
