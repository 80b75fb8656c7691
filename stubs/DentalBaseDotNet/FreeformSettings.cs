// Stand-in for the host program's DentalBaseDotNet.FreeformSettings; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Plain settings holder; GetDefaultSettings returns a new instance with every property at its
    /// default.
    /// </summary>
    public class FreeformSettings
    {
        public Vec3 CenterPoint { get; set; }
        public DentalConfig.FreeformCenterPointType CenterPointType { get; set; }
        public Vec3 Direction { get; set; }
        public DentalConfig.FreeformDirectionType DirectionType { get; set; }
        public bool MoveRotateScaleAll { get; set; }
        public bool UseFreeformMovementGroupIds { get; set; }
        public DentalData.FreeformType type { get; set; }
        public bool DisableFreeformAutoBackup { get; set; }
        public bool IsMovementType { get; set; }
        public static FreeformSettings GetDefaultSettings() { return new FreeformSettings(); }
        public DentalData.WeightFunction wfnc { get; set; }
    }
}
