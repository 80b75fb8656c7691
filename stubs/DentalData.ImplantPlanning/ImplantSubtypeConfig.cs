// Stand-in for the host program's DentalData.ImplantPlanning.ImplantSubtypeConfig; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantSubtypeConfig : IImplantLibraryEntry
    {
        public string DisplayInformation { get; set; }
        public double ImplantLength { get; set; }
        public double ImplantPlatformDiameter { get; set; }
        public double? ImplantBodyDiameter { get; set; }
        public double? BoneHeightOffset { get; set; }
        public double? BoneLevelToCatalogOffset { get; set; }
        public double? ReferenceHeightOffset { get; set; }
        public int? RotationLockCount { get; set; }
        public double? ReferenceRotationOffset { get; set; }
        public double? RotationMarkerToReferenceOffset { get; set; }
        public bool IsOrContainsEntryWithRequiredParts(ToothPartType type) { return false; }
    }
}
