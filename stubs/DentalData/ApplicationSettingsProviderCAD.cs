// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD : DentalConfig.ApplicationSettingsProviderBase
    {
        public static int CustomerID { get; set; }
        public int MenuItemHeight { get; set; }
        public bool MenuItemDropdownPostponeTranslationAndStyle { get; set; }
        public bool MenuItemImageUseCache { get; set; }
        public bool ColorizeMenuIcons { get; set; }
        public int MenuIconFrameColorCount { get; set; }
        public double MenuColorsDarkThemeTargetContrast { get; set; }
        public bool ColorizeMenuIconFrames { get; set; }
        public int MenuIconFrameWidth { get; set; }
        public bool InvertIconsInMenu { get; set; }
        public bool RecolorMenuIcons { get; set; }
        public bool MenuItemCenterText { get; set; }
        public bool MenuScaleByDpi { get; set; }
        public bool ShowMenuItemFilter { get; set; }
        public string OutputDisabledFileExtensionMarker { get; set; }
        public bool ActivateInternalUnsupportedCommands { get; set; }
        public bool HideProcessorsInContextMenuThatWouldBeForbiddenToLaunch { get; set; }
        public int? MenuItemHeightToolStripHeaderTopBottomPadding { get; set; }
        public bool PrefetchProcessorPrioritiesAllowMultiThreaded { get; set; }
        public bool ProcessorContextMenuMultiThreading { get; set; }
        public double ShortcutToggleOpacity { get; set; }
        public bool ShowExpertMenu { get; set; }
        public bool ShowHideObjectsWithMouseButtonClicks { get; set; }
        public bool ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderParts { get; set; }
        public bool ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderPartsConsiderRenderDepthOffsets { get; set; }
        public bool ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderPartsRequireTriangles { get; set; }
        public int ShowHideObjectsWithMouseButtonClicksShowNotificationCount { get; set; }
        public int ShowHideObjectsWithMouseButtonClicksShowOpaqueNotificationCount { get; set; }
        public int ShowHideObjectsWithMouseButtonClicksShowTransparentNotificationCount { get; set; }
        public bool ShowHideObjectsWithMouseButtonClicksUseMiddle { get; set; }
        public string ShowHideObjectsWithMouseButtonDisplayString { get; set; }
        public bool ShowViewerInternalObjectsForDebugging { get; set; }
        public bool SmileDesignDisableAllContextMenuProcessors { get; set; }
        public bool AutoExit { get; set; }
        public bool AutoRun { get; set; }
        public bool AutoRunBenchmark { get; set; }
        public int AutoRunRepeatCount { get; set; }
        public bool AutoRunRespectAutoExitWhenWizardIsDone { get; set; }
        public int? AutoRunWizardSteps { get; set; }
        public bool DontAskUserOnCloseAndSaveSceneAutomatically { get; set; }
        public string ErrorReportingWriteToFileAndExitForUnitTests { get; set; }
        public bool UseNonInteractiveControlIfNoInteractivityRequired { get; set; }
        public bool WizardManagerDebugAsyncTasksRunning { get; set; }
        public int WizardManagerDebugAsyncTasksRunning_NumberOfAsyncTasksToWarn { get; set; }
        public bool WizardManagerSecretlyAddedProcessorsRepeatLastOpenedWizardStep { get; set; }
        public bool WizardManagerSecretlyAddedProcessorsShowControlOnWizardBack { get; set; }
        public string AppDir { get; set; }
        public int SoftwareInteractionStatisticsInMeshMetaDataAllowed { get; set; }
        public string WebViewExportDir { get; set; }

        public bool ToolbarShowDefaultViewsZoomsToFullScene { get; set; }

        public double DefaultViewAngle1 { get; set; }

        public double DefaultViewAngle2 { get; set; }

        public double DefaultViewAngle3 { get; set; }

        public double DefaultViewAngle4 { get; set; }

        public double DefaultViewAngle5 { get; set; }

        public double DefaultViewAngle6 { get; set; }

        public bool WebViewMeshSimplificationEnabled { get; set; }

        public double WebViewMeshSimplificationFirstQuality { get; set; }

        public double WebViewMeshSimplificationFirstEdgeLength { get; set; }

        public double WebViewMeshSimplificationSecondQuality { get; set; }

        public double WebViewMeshSimplificationSecondEdgeLength { get; set; }

        public double WebViewMeshSimplificationSecondEdgeLengthColorTexture2D { get; set; }

        public string LanguageId { get; set; }

        public bool WebViewExportTruSmile { get; set; }

        public bool WebViewExportScreenshots { get; set; }

        public int WebViewDicomImageExportImageCountPerImplant { get; set; }

        public double WebViewDicomImageExportSpaceAroundImplant { get; set; }

        public double WebViewDicomImageExportImageResolutionFactor { get; set; }
        public bool AutoImporterTimerEnabled { get; set; }
        public int AutoImporterTimerMilliseconds { get; set; }
        public bool AutoImporterUseFileSystemWatcher { get; set; }
        public int AutoImporterUseFileSystemWatcherWaitTimerMilliseconds { get; set; }
        public bool AutoImporterWatchApplicationActivated { get; set; }
        public bool AutoImporterWatchMainWindowActivated { get; set; }
        public bool BarDesignModeForAnyReconstructionTypeAllowed { get; set; }
        public bool? BarDesignModeForAnyReconstructionTypeBarPillarForAdaptedCopingOrCrown { get; set; }
        public bool? BarDesignModeForAnyReconstructionTypeBarPillarForOffsetCoping { get; set; }
        public bool? BarDesignModeForAnyReconstructionTypeBarPillarForPrimaryTelescope { get; set; }
        public bool BarDesignModeForAnyReconstructionTypeInExpertModeForDefault { get; set; }
        public bool BarSplitDentureDesignAllowForThimbleGingiva { get; set; }
        public bool BarSplitDentureDesignAllowForVirtualGingiva { get; set; }
        public bool ChairsideMode { get; set; }
        public bool DebugConstructionParamBackups { get; set; }
        public int DicomDataSelectionHistoryMaxCount { get; set; }
        public int DicomDataSelectionHistoryMaxDays { get; set; }
        public bool DicomDataSelectionHistoryOrderByLastUseDate { get; set; }
        public string DicomDataSelectionHistoryUserSettingsStorageFileName { get; set; }
        public bool DicomDataSelectionMode { get; set; }
        public int DicomViewControlBrightnessContrastDecimals { get; set; }
        public double DicomViewControlBrightnessContrastSmallChange { get; set; }
        public int EngineBuild { get; set; }
        public bool ExoOrthoMode { get; set; }
        public bool? ExportScanInfo { get; set; }
        public bool? ExportScanInfo_AfterExportToothModelToProjectDir { get; set; }
        public bool ExportScanInfo_InAllHealthyCase { get; set; }
        public bool ExportScanInfo_InDuplicateDentureCase { get; set; }
        public bool ExportScanInfo_InPartialFrameworkCase { get; set; }
        public bool ExportScanInfo_ProstheticDesignInfo { get; set; }
        public bool ExportScanInfo_ShowNotificationOnWrite { get; set; }
        public bool ExportScanInfo_WhenSceneSaveButtonIsClickedInScanFinalizationMode { get; set; }
        public bool ImplantTypeSubstructurScanIsDisabled { get; set; }
        public bool ImplantTypeSubstructureScanVirtualGingivaBottomInWizard { get; set; }
        public bool ImplantTypeSubstructureScanVirtualGingivaDesignInWizard { get; set; }
        public bool ImplantTypeSubstructureScanVirtualGingivaDesignInWizardForceWhenNoConnectors { get; set; }
        public int ImportScanInfoAlsoFromConstructionInfoAndModelInfo { get; set; }
        public bool ImportScanInfo_AxisInsertion { get; set; }
        public bool ImportScanInfo_AxisInsertionDefinedFlagDirectly { get; set; }
        public bool ImportScanInfo_AxisInsertionFallBackToAxis { get; set; }
        public bool ImportScanInfo_AxisInsertionOnlyIfNotEstimatedOrChecked { get; set; }
        public bool ImportScanInfo_AxisNasalFromDirectionToFrontTeeth { get; set; }
        public bool ImportScanInfo_PreparationMargin { get; set; }
        public bool ImportScanInfo_PreparationMarginWinsOverMarginFiles { get; set; }
        public bool ImportScanInfo_PreparationMarginWinsOverMarginFilesDeleteOtherMargin { get; set; }
        public bool? ImportScanInfo_ProstheticDesignInfo { get; set; }
        public bool ImportScanInfo_SmileDesignColor { get; set; }
        public bool ImportScanInfo_ToothSegmentationClickPoint { get; set; }
        public bool ImportScanInfo_VirtualPreparationMargins { get; set; }
        public bool JawMovementPathAdjustColorToBackground { get; set; }
        public bool JawMovementPathUseViewerForegroundColor { get; set; }
        public string LibDir { get; set; }
        // Makes a path inside LibDir relative to it (the host's jaw-specific rules are not modelled).
        public bool MockupToothModuleDeactivated { get; set; }
        public bool ModelCreatorMode { get; set; }
        public bool OffsetSubstructureVirtualWaxupBottomAfterWaxupPreparation { get; set; }
        public bool OffsetSubstructureVirtualWaxupBottomAfterWaxupPreparationAlsoForOffsetCoping { get; set; }
        public bool OrthoMode { get; set; }
        public bool OrthoMoveableToothModeConsiderToothAlignmentEngineProductType { get; set; }
        public int OrthoMoveableToothModeDefault { get; set; }
        public bool OrthoSaveToothModels { get; set; }
        public bool PartialFrameworkImportAutomatically { get; set; }
        public string PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx { get; set; }
        public bool PartialFrameworkImportConsiderUsedReconstructionSessionLog { get; set; }
        public bool PartialFrameworkImportToothInfos { get; set; }
        public bool PartialFrameworkImportToothInfosSessionLog { get; set; }
        public bool PartialFrameworkImportedTriggersVirtualWaxup { get; set; }
        public bool PartialFrameworkVirtualGingivaAlwaysAllowOverdenture { get; set; }
        public bool SaveFileToProductionDisabled { get; set; }
        public bool SaveSegmentedToothModelAutomatically { get; set; }
        public bool SaveSegmentedToothModels { get; set; }
        public bool SaveSegmentedToothModelsAlsoSaveSegmentedGingiva { get; set; }
        public bool SaveToothModelsAutomaticallyAlsoAfterCrownGeneration { get; set; }
        public bool SaveToothModelsAutomaticallyAskUserToOverwrite { get; set; }
        public bool SaveToothModelsAutomaticallyForAllWorkflows { get; set; }
        public bool SaveToothModelsAutomaticallyForMockupTooth { get; set; }
        public bool SaveToothModelsAutomaticallyForbidden { get; set; }
        public bool SaveToothModelsAutomaticallyForbiddenForProstheticTooth { get; set; }
        public bool SaveToothModelsAutomaticallyInSmileDesignWorkflows { get; set; }
        public bool SaveToothModelsAutomaticallyShowNotification { get; set; }
        public bool SaveToothModelsAutomaticallyShowNotificationAdvanced { get; set; }
        public bool SaveToothModelsAutomaticallyWhenTheyWereSavedBefore { get; set; }
        public bool SaveToothModelsAutomaticallyWhenTheyWereSavedBeforeOnlyIfSceneDesignGuidMatches { get; set; }
        public bool ScanFinalizationMode { get; set; }
        public bool SolverenOrthoFiposProcessorResultsAreReadOnly { get; set; }
        public bool StudyModelUseModelCreatorLibraryFolder { get; set; }
        public double VirtualGingivaDesignModeDefaultForAllReconstructions { get; set; }
        public bool VirtualGingivaDesignModeDisabled { get; set; }
        public bool VirtualGingivaDesignModeDisabledForBars { get; set; }
        public bool VirtualGingivaForbiddenForInlaysOnlaysVeneersByDefault { get; set; }
        public bool VirtualWaxupBottomAllowOnlyForMockupToothInChairsideMode { get; set; }
        public bool VirtualWaxupVirtualWaxupBottomAfterWaxupPreparation { get; set; }
        public bool DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix { get; set; }
        public bool? DentalProjectLoadToothModelsPreferForImmediateLoad { get; set; }
        public int ImmediateLoadForEdentulousCaseProsthesisMeshImportOption { get; set; }
        public bool ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject { get; set; }
        public int ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption { get; set; }
        public bool ImplantPlanningDebugMode { get; set; }
        public bool ImplantPlanningMode { get; set; }
        public int ImportImplantPlanningInformationLoadModifiedJawScanFromGuideDesignDefaultOption { get; set; }
        public int ImportImplantPlanningInformationLoadVirtualToothExtractionMeshInformationDefaultOption { get; set; }
        public bool LibDir_MakePathRelativeTo(ref string path) { if (string.IsNullOrEmpty(LibDir) || path == null || !path.StartsWith(LibDir, System.StringComparison.OrdinalIgnoreCase)) return false; path = path.Substring(LibDir.Length).TrimStart('\\', '/'); return true; }
        public bool LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref string path, Jaw jaw = null, bool signalizeFileNotFounds = false) { return System.IO.File.Exists(path); }
        public bool LoadToothPartSaveHash { get; set; }
        public bool UnitTestMode { get; set; }
        public bool LibDir_MakePathRelativeTo(ref string path, Jaw jaw) => LibDir_MakePathRelativeTo(ref path);

        public bool PDFSaveKeepWindowTopMost { get; set; }

        public string VendorProductName { get; set; }

        public string VendorProductVersion { get; set; }

        public bool UseLetterFormatInsteadOfA4 { get; set; }
    }
}
