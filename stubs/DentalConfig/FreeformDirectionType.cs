// Stand-in for the host program's DentalConfig.FreeformDirectionType; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public enum FreeformDirectionType
    {
        Alignment,
        Axis,
        Custom,
        None,
        PlaneNormal,
        UseVector,
        ViewerObjectRotation
    }
}
