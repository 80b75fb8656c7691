// Stand-in for the host program's DentalData.MovementRegisterInfo; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MovementRegisterInfo
    {
        // The three points of the register plane.
        public System.Collections.Generic.List<DentalBaseDotNet.Vec3> Plane;
    }
}
