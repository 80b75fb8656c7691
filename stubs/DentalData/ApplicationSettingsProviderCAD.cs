// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD
    {
        public int? RunOnObjectsMaxThreadCount { get; set; }
        public bool ProcessorAvoidWindowsHangDetection { get; set; }
        public bool ProcessorAvoidWindowsHangDetectionDoWPFRedraw { get; set; }
        public bool ImplantPlanningMode { get; set; }
        public bool? GroupSelectorSupportTreatmentOptionFocusMode { get; set; }
        public bool UnitTestMode { get; set; }
        public bool ProcessorControlsAsyncUseRenderCopiesForModifiedPartsByDefault { get; set; }
        public bool NoMultiThreading { get; set; }
        public bool DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogInIProcessorInitMeshAcceleratorsForModifiedParts { get; set; }
        public bool DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogInIProcessorDispose { get; set; }
        public bool DebugConstructionParamBackups { get; set; }
        public bool AutoShowDistanceToAntagonistsWithToothModels { get; set; }
        public bool AutoShowDistanceToAntagonistsWithToothModels_DisableForBiteSplints { get; set; }
        public bool AutoShowDistanceToAntagonistsWithToothModels_DisableForBiteSplints_UnlessRaisedBiteIsAppliedOrRealToothModelsAreModified { get; set; }
        public bool AutoSaveSceneUseStepSpecificNames { get; set; }
        public bool AutoSaveSceneDiscardTemporaryBackup { get; set; }
        public bool DebugUndoRedoControl { get; set; }
        public bool ProcessorBackupIgnoreTiltProjectMatrixChangesEnabled { get; set; }
        public string ConfigDir { get; set; }
        public bool Registration3DToolForbidOtherProcessorsInParallel { get; set; }
        public bool AsyncAwaitHelperDisableTracing { get; set; }
        public bool ProcessorControlSliderInitializeAlsoTheDefaultValuePropertyFromOriginallyLoadedParameters { get; set; }
    }
}
