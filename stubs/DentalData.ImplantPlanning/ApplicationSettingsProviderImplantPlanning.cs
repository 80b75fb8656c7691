// Stand-in for the host program's DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ApplicationSettingsProviderImplantPlanning
    {
        public static ApplicationSettingsProviderImplantPlanning Instance { get; set; } = new ApplicationSettingsProviderImplantPlanning();
        public double ToothPartRenderDepthOffsetProsthesisBottom { get; set; }
        public double ImplantPlanningInitialSafetyDistanceAnchorPins { get; set; }
        public bool StartImplantPlanningInInspectionMode { get; set; }
        public bool ShowImplantInImplantCrossViewsAs3DSurface { get; set; }
        public string ImplantPlanningViewUserArrangementFileName { get; set; }
        public bool SaveImplantPlanningViewUserArrangement { get; set; }
        public bool AlsoDrawImplantMarkerDirections { get; set; }
        public bool AlsoDrawImplantProstheticConnectionDirectionsInSecondaryViews { get; set; }
        public double CurveCutViewDefaultStepSize { get; set; }
        public double CurveCutViewMaxStepSize { get; set; }
        public double DefaultSuggestionDensityBone { get; set; }
        public bool FlipPanoramicCurveDefinitionPerspective { get; set; }
        public double ImplantPlanningViewOutlineThickness { get; set; }
        public int PanoramaCurveThicknessSliderMaxValue { get; set; }
        public bool SecondaryViewShowGridDefault { get; set; }
        public bool SynchronizeImplantCrossViewsDefault { get; set; }

        public bool HideSignatureFieldOnCoverPageOfSurgicalGuideReport { get; set; }
        public int OffscreenScenesPoolSize { get; set; }
        public bool SurgicalProtocolGenerateFullDrillSequencePagesIfPossible { get; set; }
        public double StepSizeInReportCrosssectionalImages { get; set; }
        public bool DisplayBoneLevelInReportCrosssectionalImages { get; set; }
        public bool DisplayImplantAxesInReportCrosssectionalImages { get; set; }
        public bool DisplaySafetyDistanceInReportCrosssectionalImages { get; set; }
        public bool SurgicalGuideOutputManagerSaveModifiedBaseMeshIfNoProsthesis { get; set; }
    }
}
