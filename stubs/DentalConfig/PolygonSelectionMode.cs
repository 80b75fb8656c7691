// Stand-in for the host program's DentalConfig.PolygonSelectionMode; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public enum PolygonSelectionMode
    {
        None
    }
}
