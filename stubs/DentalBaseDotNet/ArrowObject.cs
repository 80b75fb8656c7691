// Stand-in for the host program's DentalBaseDotNet.ArrowObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ArrowObject : ViewerObject
    {
        public Vec3 End { get; set; }
        public Vec3 Start { get; set; }
    }
}
