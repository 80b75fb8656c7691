// Stand-in for the host program's DentalBaseDotNet.LineSegment; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct LineSegment
    {
    }
}
