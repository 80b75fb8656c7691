// Stand-in for the host program's DentalBaseDotNet.FreeformSettings; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class FreeformSettings
    {
        public DentalData.FreeformType type { get; set; }
        public bool IsMovementType { get; set; }
        public bool MoveRotateScaleAll { get; set; }
        public bool UseFreeformMovementGroupIds { get; set; }
    }
}
