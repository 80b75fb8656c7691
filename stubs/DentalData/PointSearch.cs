// Stand-in for the host program's DentalData.PointSearch; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PointSearch
    {
        // Mesh search is engine work: nothing is found.
        public static double find_nearest_point(DentalBaseDotNet.ViewerObject obj, DentalBaseDotNet.Vec3 point, bool global, double maxDistance, out DentalBaseDotNet.Vec3 nearest)
        {
            nearest = DentalBaseDotNet.Vec3.NaN;
            return double.MaxValue;
        }
    }
}
