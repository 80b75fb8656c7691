// Stand-in for the host program's DentalBaseDotNet.BoundingBox; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class BoundingBox
    {
    }
}
