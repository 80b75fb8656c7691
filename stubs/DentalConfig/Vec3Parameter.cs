// Stand-in for the host program's DentalConfig.Vec3Parameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Vec3Parameter
    {
    }
}
