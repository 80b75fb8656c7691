// Stand-in for the host program's DentalData.DrawStyle3D; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum DrawStyle3D
    {
        BgWall,
        Flat,
        PointsAndLines,
        Wireframe
    }
}
