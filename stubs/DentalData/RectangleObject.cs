// Stand-in for the host program's DentalData.RectangleObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RectangleObject : DentalBaseDotNet.ViewerObject
    {
    }
}
