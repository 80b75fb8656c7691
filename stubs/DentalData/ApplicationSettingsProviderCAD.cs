// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    /// <summary>
    /// Holds settings as plain auto-properties with no loading, validation or change notification,
    /// so every value keeps its C# default (false, zero, null) until a caller assigns it. The
    /// exceptions are the two SliderState properties and the two string lists, which start as new
    /// empty objects. The path helpers work only on the LibDir string and the file system and do
    /// not read any other setting.
    /// </summary>
    public class ApplicationSettingsProviderCAD : DentalConfig.ApplicationSettingsProviderBase
    {

        /// <summary>
        /// Static, so one value is shared by every instance and can be read without one.
        /// </summary>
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
        public void LibDir_MakePathRelativeTo(ref string path, Jaw jaw) { if (path != null && !string.IsNullOrEmpty(LibDir) && path.StartsWith(LibDir, System.StringComparison.OrdinalIgnoreCase)) path = path.Substring(LibDir.Length).TrimStart('\\', '/'); }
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

        public bool PDFSaveKeepWindowTopMost { get; set; }

        public override string VendorProductName { get; set; }

        public string VendorProductVersion { get; set; }

        public bool UseLetterFormatInsteadOfA4 { get; set; }
        public bool DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix { get; set; }
        public bool? DentalProjectLoadToothModelsPreferForImmediateLoad { get; set; }
        public int ImmediateLoadForEdentulousCaseProsthesisMeshImportOption { get; set; }
        public bool ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject { get; set; }
        public int ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption { get; set; }
        public bool ImplantPlanningDebugMode { get; set; }
        public int ImportImplantPlanningInformationLoadModifiedJawScanFromGuideDesignDefaultOption { get; set; }
        public int ImportImplantPlanningInformationLoadVirtualToothExtractionMeshInformationDefaultOption { get; set; }
        /// <summary>
        /// Strips LibDir from the front of path when path starts with it, ignoring case, and then
        /// removes leading slashes or backslashes. For example, LibDir "C:\Lib" and path
        /// "C:\lib\Teeth\a.stl" give "Teeth\a.stl" and true. An empty or null LibDir, a null path
        /// or a path outside LibDir returns false and leaves path unchanged.
        /// </summary>
        public bool LibDir_MakePathRelativeTo(ref string path) { if (string.IsNullOrEmpty(LibDir) || path == null || !path.StartsWith(LibDir, System.StringComparison.OrdinalIgnoreCase)) return false; path = path.Substring(LibDir.Length).TrimStart('\\', '/'); return true; }
        /// <summary>
        /// Never changes path, ignores jaw and signalizeFileNotFounds, and only reports whether a
        /// file exists at path as given.
        /// </summary>
        public bool LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref string path, Jaw jaw = null, bool signalizeFileNotFounds = false) { return System.IO.File.Exists(path); }
        public bool LoadToothPartSaveHash { get; set; }
        public bool DistanceToAntagonistDebugMode { get; set; }
        public bool DistanceToAntagonistFastUpdateOnAntagonistMovement { get; set; }
        public bool DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages { get; set; }
        public bool DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesAlsoForToothParts { get; set; }
        public double DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle { get; set; }
        /// <summary>
        /// Each provider gets its own SliderState objects, so reading MinSlider or MaxSlider
        /// without an assignment gives 0 rather than a null reference.
        /// </summary>
        public SliderState DistanceToAntagonistFreeLowerInitialSliderState { get; set; } = new SliderState();
        public SliderState DistanceToAntagonistFreeUpperInitialSliderState { get; set; } = new SliderState();
        public int DistanceToAntagonistMaxThreadsForRenderModel { get; set; }
        public int DistanceToAntagonistMaxThreadsForRenderModelPerDeformable { get; set; }
        public bool DistanceToAntagonistMoveRotateAllHandling { get; set; }
        public bool DistanceToAntagonistMoveRotateAllHandlingAlsoForCorrectScanData { get; set; }
        public bool DistanceToAntagonistMoveRotateAllHandlingAlwaysOnInAnyFreeformMovement { get; set; }
        public bool DistanceToAntagonistMultithreadedUpdate { get; set; }
        public bool DistanceToAntagonistProstheticToothIgnoreProstheticBaseInDeformableAntagonistImage { get; set; }
        public bool DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts { get; set; }
        public bool DistanceToAntagonistShouldAlwaysAlsoShowAnatomicPartsIfFalseThenStillVisualizeOnAnatomicSurface { get; set; }
        public bool DistanceToAntagonistShouldHideToothModelsWhenWaxupsExistInSameReconstruction { get; set; }
        public bool DistanceToAntagonistShowDistanceUnderMouse { get; set; }
        public bool DistanceToAntagonistUpdateEnforceDrawNow { get; set; }
        public int DistanceToAntagonistUpdateOnAntagonistDelay { get; set; }
        public int DistanceToAntagonistUpdateTimer { get; set; }
        public bool DistanceToAntagonistUseFalseColorWithoutGreen { get; set; }
        public bool DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero { get; set; }
        public bool DistanceToAntagonistVisualizeBarToAnatomicMergedPonticsInBarUseOriginalBarInstead { get; set; }
        public bool? DistanceToAntagonistVisualizeReductionAllowedAlsoVisualizeOnReducedParts { get; set; }
        public int DistanceToAntagonistVisualizeReductionNonReducedPartsColorMode { get; set; }
        public bool DistanceToAntagonistVisualizeThicknessAllowReverseColors { get; set; }
        public bool DistanceToAntagonist_DebugShowDeformableAntagonistCache { get; set; }
        public int? DistanceToAntagonist_DeformableAntagonistRenderModelAlgorithmType { get; set; }
        public bool DistanceToAntagonist_GPURenderingAllowed { get; set; }
        public bool DistanceToAntagonist_GPURenderingAllowedEnforceDuringFreeform { get; set; }
        public bool DistanceToAntagonist_GPURenderingAllowedEnforceDuringJawMovementInstantAlways { get; set; }
        public bool? DistanceToAntagonist_GPURenderingWithShaderVisualizationAllowed { get; set; }
        public int? DistanceToAntagonist_GPURendering_DistanceToAntagonistUpdateTimer { get; set; }
        public bool DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandata { get; set; }
        public bool DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCache { get; set; }
        public bool DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCacheAsSubMesh { get; set; }
        public bool DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCacheDebugShowSegmentation { get; set; }
        public bool DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCachePrefetchToIgnoreScanData { get; set; }
        public bool DistanceToAntagonist_InlayUseSegmentationToIgnoreScandata { get; set; }
        public bool DistanceToAntagonist_InlayUseSegmentationToIgnoreScandataUseCacheAsSubMesh { get; set; }
        public bool DistanceToAntagonistsUseTextures { get; set; }
        public double ExtraBiteRegistrationRestrictToDistanceNearClickpointRadius { get; set; }
        public double ExtraBiteRegistrationRestrictToDistanceNearClickpointRadiusDigitialImpression { get; set; }
        public bool FalseColorBarCrispRenderingMode { get; set; }
        public bool FalseColorBarShowCurrentValueMarker { get; set; }
        public bool FalseColorBarShowHalfHeight { get; set; }
        public bool FalseColorBarShowLabelsForIntersectionsOnlyAndProximity { get; set; }
        public bool FalseColorBarShowSeperateNumbers { get; set; }
        public bool FalseColorBarShowXNullPosition { get; set; }
        public int FalseColorBarTextOutlineFontWeight { get; set; }
        public double FalseColorBarTextOutlineThickness { get; set; }
        public bool InputMouse3D { get; set; }
        public double JawRegistrationSurfaceNormalsMayBeInvertedBacksideColorScaling { get; set; }
        public int? MultiThreadingLimitCPUCount { get; set; }
        public bool OrthoModeAllowForRestorative { get; set; }
        public bool OutlineMeasurementLabels { get; set; }
        public double PointCloudRendererRadius { get; set; }
        public bool PreoperativeRestorativeTreatmentPlanningMode { get; set; }
        public bool RangeImageGPU { get; set; }
        public bool RangeImageGPUViewerSupport { get; set; }
        public double RegistrationDieMatching_MaxDistanceDefault { get; set; }
        public double RegistrationDieMatching_OverlapFactorDefault { get; set; }
        public double RegistrationDieMatching_PointRegistrationRadiusDefault { get; set; }
        public double RegistrationScanMergeMatching_MaxDistanceDefault { get; set; }
        public double RegistrationScanMergeMatching_OverlapFactorDefault { get; set; }
        public double RegistrationScanMergeMatching_PointRegistrationRadiusDefault { get; set; }
        public double RegistrationScanMergeMatching_PreCollapseEdgeLength { get; set; }
        public double RegistrationScanMergeMatching_PreCollapseQuality { get; set; }
        public double RegistrationScanMergeMatching_SurfaceNormalUseForPrealignRadius { get; set; }
        public bool RegistrationToolControlKeyAddsPoints { get; set; }
        public int RegistrationToolShowGhostObject { get; set; }
        public int RegistrationToolSingleClickDisplayAnimation { get; set; }
        public double ScanRegistrationTextureDistanceVisualizationMax { get; set; }
        public double ScanRegistrationTextureDistanceVisualizationMaxForMerging { get; set; }
        public double ScanRegistrationTextureDistanceVisualizationMin { get; set; }
        public double ScanRegistrationTextureDistanceVisualizationMinForMerging { get; set; }
        public bool SingleClickRegistrationInitAvoidWindowsHangDetection { get; set; }
        public bool SolverenOrthoMode { get; set; }
        public bool SpaceRulerAllowThicknessForAdaptedProstheticBase { get; set; }
        public bool SpaceRulerShowThicknessForBiteSplintTop { get; set; }
        public int SpaceRulerSurfaceAngleMaxEdges { get; set; }
        public double SpaceRulerSurfaceAngleNormalRadius { get; set; }
        /// <summary>
        /// A plain pair of doubles with no check that MinSlider is at most MaxSlider.
        /// </summary>
        public class SliderState
        {
            public double MinSlider { get; set; }
            public double MaxSlider { get; set; }
        }
        public bool BridgeSplitVisualizeAsMetalWithoutTruSmile { get; set; }
        public bool CubeMapSupport { get; set; }
        public bool DebugShowVisualizeToothModelFeatureLabelAllowEditing { get; set; }
        public bool DebugShowVisualizeToothModelFeatureLabelIgnorePartTypesWhenSelectingAll { get; set; }
        public string FilenameTemplate { get; set; }
        public bool LoadSceneWithRenderEffectSettings { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so callers can enumerate or add to them without
        /// a null check.
        /// </summary>
        public System.Collections.Generic.List<string> RenderEffectMaterialNameFolderIgnoredSuffixes { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> RenderEffectMaterialNameFolderIgnoredSuffixesOEM { get; set; } = new System.Collections.Generic.List<string>();
        public string RenderEffectsDir { get; set; }
        public bool SaveFileToProductionDisabledDeleteSuperfluousFiles { get; set; }
        public bool SaveSceneWithRenderEffectSettings { get; set; }
        public bool SecondarySceneViewControlAllowBackgroundGradient { get; set; }
        public bool SecondarySceneViewControlCacheScenes { get; set; }
        public bool SmileDesignApplyMouthShadingOnPreview { get; set; }
        public double SmileDesignShininessDefault { get; set; }
        public bool SmileDesignSupportSmileDesignToothEffect { get; set; }
        public double TouchScreenButtonHeight { get; set; }
        public int TouchScreenButtonLeftWhenNoDockingPossible { get; set; }
        public int TouchScreenButtonTopWhenNoDockingPossible { get; set; }
        public double TouchScreenButtonWidth { get; set; }
        public bool TruSmileAllowAllCeramic { get; set; }
        public bool TruSmileAllowAllCeramicIncludeScans { get; set; }
        public bool TruSmileAllowAllDistinguished { get; set; }
        public bool TruSmileAllowAllNatural { get; set; }
        public bool TruSmileAllowAllNaturalInSmileDesign { get; set; }
        public bool TruSmileAllowAllPlaster { get; set; }
        public bool TruSmileAllowIgnoreMaterials { get; set; }
        public bool TruSmileAllowSpecialModesToIgnoreTextures { get; set; }
        public bool TruSmileAlwaysIgnoreMaterialForBridgesOnPartialFrameWork { get; set; }
        public bool TruSmileAlwaysUseAnatomicCrownEffectForMockupToothAnatomicWaxup { get; set; }
        public bool TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPontics { get; set; }
        public bool? TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPonticsForMergedPontics { get; set; }
        public string TruSmileDefaultDrawModeOnFirstActivate { get; set; }
        public string TruSmileDefaultDrawModeOnStart { get; set; }
        public bool TruSmileLite { get; set; }
        public bool UseD3DInteropForMainViewer { get; set; }
        public bool UseTruSmileSettingsOfSourcePartForSingleToothMergedParts { get; set; }
        public bool UseTruSmileSettingsOfSourcePartForSingleToothMergedPartsButAlwaysMaterialSpecific { get; set; }
        public bool ViewerEnforceDrawSoonAllowBeginInvokeIfRequired { get; set; }
        public bool WaxupBottomAllowOnBarDesign { get; set; }
        public bool WaxupBottomAllowOnBarDesignRenderEffectForceAnatomicIfSameAsBar { get; set; }
        public bool CervicalBorderVisualizationAllowed { get; set; }
        public double CervicalBorderVisualizationLineWidth { get; set; }
        public string CryptoMeshSaveExtension { get; set; }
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
        public bool LibDirIsStandardFolder { get; set; }
        public string LoadSaveSceneCompatibilityTestingInputFolder { get; set; }
        public string LoadSaveSceneCompatibilityTestingOutputFolder { get; set; }
        public float LoadSaveSceneCompatibilityTestingSaveVersion { get; set; }
        public bool LoadSceneShortenFileNames { get; set; }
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
        public int ImplantPlanningLibraryLengthDecimalPrecision { get; set; }
        public bool SaveSceneScreenshotInSceneFile { get; set; }
        public string SaveSceneScreenshotFormat { get; set; }
    }
}
