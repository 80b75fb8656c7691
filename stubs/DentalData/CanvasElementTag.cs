// Stand-in for the host program's DentalData.CanvasElementTag; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum CanvasElementTag
    {
        ViewIntersectionMarker
    }
}
