// Stand-in for the host program's DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ApplicationSettingsProviderImplantPlanning
    {
        public static ApplicationSettingsProviderImplantPlanning Instance { get; set; } = new ApplicationSettingsProviderImplantPlanning();
        public int OffscreenScenesPoolSize { get; set; }

        public bool HideSignatureFieldOnCoverPageOfSurgicalGuideReport { get; set; }
        public double ToothPartRenderDepthOffsetProsthesisBottom { get; set; }
        public double ImplantPlanningInitialSafetyDistanceAnchorPins { get; set; }
        public bool StartImplantPlanningInInspectionMode { get; set; }
        public bool ShowImplantInImplantCrossViewsAs3DSurface { get; set; }
        public string ImplantPlanningViewUserArrangementFileName { get; set; }
        public bool SaveImplantPlanningViewUserArrangement { get; set; }
        public bool SurgicalProtocolGenerateFullDrillSequencePagesIfPossible { get; set; }
        public double StepSizeInReportCrosssectionalImages { get; set; }
        public bool DisplayBoneLevelInReportCrosssectionalImages { get; set; }
        public bool DisplayImplantAxesInReportCrosssectionalImages { get; set; }
        public bool DisplaySafetyDistanceInReportCrosssectionalImages { get; set; }
        public double DefaultSuggestionDensityBone { get; set; }
        public bool SurgicalGuideOutputManagerSaveModifiedBaseMeshIfNoProsthesis { get; set; }
    }
}
