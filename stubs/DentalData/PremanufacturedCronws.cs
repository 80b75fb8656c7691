// Stand-in for the host program's DentalData.PremanufacturedCronws; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PremanufacturedCronws
    {
        public static System.IDisposable VisualizeConstraintsForPremanufacturedTooth(ToothPart partToConstrain, DentalBaseDotNet.Vec3 axisOcclusal, ToothPart preManufacturedPart, int textureID, System.IDisposable accel, double minDev, double maxDev) { return accel; }
    }
}
