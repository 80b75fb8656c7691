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

        public bool PDFSaveKeepWindowTopMost { get; set; }

        public string VendorProductName { get; set; }

        public string VendorProductVersion { get; set; }

        public bool UseLetterFormatInsteadOfA4 { get; set; }
    }
}
