// Stand-in for the host program's DentalData.FreeformType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum FreeformType
    {
        Constant,
        DragAndDropRotation,
        Move,
        NoFreeforming,
        None,
        Rotate,
        SMOOTH,
        Translate,
        off
    }
}
