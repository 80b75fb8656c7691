// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD : DentalConfig.ApplicationSettingsProviderBase
    {
        public bool AsyncAwaitHelperDisableTracing { get; set; }
        public bool CervicalBorderVisualizationAllowed { get; set; }
        public double CervicalBorderVisualizationLineWidth { get; set; }
        public string CryptoMeshSaveExtension { get; set; }
        public bool DebugConstructionParamBackups { get; set; }
        public bool DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogBeforeSaveScene { get; set; }
        public bool ExtraOutlineVisualizationAllowed { get; set; }
        public double ExtraOutlineVisualizationLineWidth { get; set; }
        public string FreeformAndEditScandataResaveToFileAddFileNameTag { get; set; }
        public bool FreeformAndEditScandataResaveToFileForceEncryptedOutput { get; set; }
        public bool FreeformAndEditScandataResaveToFilePrefereOriginalTransformation { get; set; }
        public bool FreeformAndEditScandataResaveToFileRaiseForProductionEvent { get; set; }
        public string ImplantLibDir { get; set; }
        public bool ImplantLibDirIsStandardFolder { get; set; }
        public bool ImplantPlanningImportFromSceneTypesIncludeImage2DPart { get; set; }
        public bool ImplantPlanningImportFromSceneTypesIncludeSmileDesignParts { get; set; }
        public bool JawRegistrationProcessorDeleteUnregisteredFiles { get; set; }
        public bool JawRegistrationProcessorResaveUnregisteredFiles { get; set; }
        public bool JawRegistrationProcessorResaveUnregisteredFiles_ForceAll { get; set; }
        public bool JawRegistrationProcessorResaveUnregisteredFiles_InAllHealthyCase { get; set; }
        public bool JawRegistrationProcessorResaveUnregisteredFiles_InPartialFrameworkCase { get; set; }
        public bool JawRegistrationProcessorResaveUnregisteredFiles_NeverWithImplantPositionOrImplantReference { get; set; }
        public bool JawRegistrationProcessorResaveUnregisteredFiles_NeverWithMarginFiles { get; set; }
        public string LibDir { get; set; }
        public bool LibDirIsStandardFolder { get; set; }
        public string LoadSaveSceneCompatibilityTestingInputFolder { get; set; }
        public string LoadSaveSceneCompatibilityTestingOutputFolder { get; set; }
        public float LoadSaveSceneCompatibilityTestingSaveVersion { get; set; }
        public bool LoadSceneShortenFileNames { get; set; }
        public bool LoadToothPartSaveHash { get; set; }
        public int SaveSceneMaxChunkSizeMB { get; set; }
        public int SaveSceneRetryCountOnShareViolations { get; set; }
        public int SaveSceneRetryCountOnShareViolationsDelay { get; set; }
        public int SaveSceneScreenshotHeight { get; set; }
        public string SaveSceneScreenshotPostfix { get; set; }
        public bool SaveSceneScreenshotToImageFile { get; set; }
        public bool SaveSceneScreenshotToImageFileUseAsPreviewOnLoad { get; set; }
        public int SaveSceneScreenshotWidth { get; set; }
        public bool SaveSceneUseNativeReplaceMethod { get; set; }
        public bool? SaveSceneUseTemporaryFile { get; set; }
        public float SaveSceneVersion { get; set; }
        public float SaveSceneVersionMaxAllowed { get; set; }
        public float SaveSceneVersionMinAllowed { get; set; }
        public string SceneInformationProviderLogFileName { get; set; }
        public long SceneInformationProviderMemoryLimitInMB { get; set; }
        public string SceneInformationProviderOutputPath { get; set; }
        public string SceneInformationProviderPathToTest { get; set; }
        public bool SceneInformationProviderRestartAfterMemoryLimitAchieved { get; set; }
        public string SceneInformationProviderSeekAfterThisScene { get; set; }
        public string TEMP { get; set; }

    }
}
