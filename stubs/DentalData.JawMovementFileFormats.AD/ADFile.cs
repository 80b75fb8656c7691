// Stand-in for the host program's DentalData.JawMovementFileFormats.AD.ADFile; it declares what DentalHelperLib uses of it.
namespace DentalData.JawMovementFileFormats.AD
{
    public class ADFile
    {
        // The AD file coordinate system in scene coordinates: a setting of the host, identity until set.
        public static DentalBaseDotNet.Matrix4 ADFileCoordinateSystem { get; set; } = DentalBaseDotNet.Matrix4.Identity;
    }
}
