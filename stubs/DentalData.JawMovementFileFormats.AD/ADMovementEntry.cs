// Stand-in for the host program's DentalData.JawMovementFileFormats.AD.ADMovementEntry; it declares what DentalHelperLib uses of it.
namespace DentalData.JawMovementFileFormats.AD
{
    public class ADMovementEntry
    {
        public DentalBaseDotNet.Vec3 Left { get; set; }
        public DentalBaseDotNet.Vec3 Right { get; set; }
        public DentalBaseDotNet.Vec3 Ant { get; set; }
    }
}
