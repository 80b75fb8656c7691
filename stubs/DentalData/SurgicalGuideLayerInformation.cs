// Stand-in for the host program's DentalData.SurgicalGuideLayerInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideLayerInformation
    {
        public bool IsBaseLayer { get; set; }
        public JawType JawType { get; set; }
        public ToothPart MergedSurgicalGuide { get; set; }
        public bool IsStandaloneGuide { get; set; }
        public bool IsUsedAsStackableLayer { get; set; }
        public string Name { get; set; }
        public bool IsMergedSurgicalGuideAvailable { get; set; }
        public System.Collections.Generic.List<ToothPart> GetContainedParts() { return new System.Collections.Generic.List<ToothPart>(); }
        public bool HasAnyFixationGuideDesignedPart() { return false; }
        public bool HasAnyProstheticDesignedPart() { return false; }
        public const string MeshMetaData_SurgicalGuideLayerName = "SurgicalGuideLayerName";
    }
}
