// Stand-in for the host program's DentalConfig.Vec4Parameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Vec4Parameter
    {
    }
}
