// Stand-in for the host program's DentalData.SelectableViewerObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SelectableViewerObject
    {
    }
}
