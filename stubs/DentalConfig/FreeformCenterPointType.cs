// Stand-in for the host program's DentalConfig.FreeformCenterPointType; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public enum FreeformCenterPointType
    {
        AlwaysInCenterOfGravity,
        Custom
    }
}
