// Stand-in for the host program's DentalData.SurgicalGuideConfigurationAfterImplantPlanningInformationImport; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideConfigurationAfterImplantPlanningInformationImport
    {
        public string DrillProtocolCAMDescriptor { get; set; }
        public bool ImportedSleeveDiffersFromPlannedSleeveButUseAnyway { get; set; }
        public string KitKeyword { get; set; }
        public string SleeveKeyword { get; set; }
        public float SleeveManualRotationAngle { get; set; }
        public float SleevePositionOffset { get; set; }
        public string SleeveSubTypeKeyword { get; set; }
        public string SleeveTypeKeyword { get; set; }
    }
}
