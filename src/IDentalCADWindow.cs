/*
 * Declares the main-window contract that processors and tools call through, on top of
 * ProcessorLauncher. It covers saving the scene to a chosen file or to the project directory, in
 * synchronous and Task-based forms, and closing the software. It also covers opening, finding and
 * closing tool and processor windows, button and wizard state, and the notification bell,
 * screenshot editor and align-meshes tool. Implementers also raise a color-scan button event whose
 * argument and delegate types are nested here.
 */
using System.Collections.Generic;

namespace DentalHelperLib
{
    public interface IDentalCADWindow : ProcessorLauncher
    {
        bool NestingActiveInMainWindow { get; set; }

        #region Saving and Closing
        /// <summary>
        /// Returns the save outcome paired with a string; flags default to None, so callers passing
        /// only a file name get the default behaviour.
        /// </summary>
        public KeyValuePair<SaveSceneResult, string> SaveScene(string filenameOrNullToSelect,
            SaveSceneFlags flags = SaveSceneFlags.None);

        /// <summary>
        /// Task-based form of SaveScene returning the same pair; useAwait defaults to true.
        /// </summary>
        System.Threading.Tasks.Task<KeyValuePair<SaveSceneResult, string>> SaveSceneAsync(string filenameOrNullToSelect,
            SaveSceneFlags flags = SaveSceneFlags.None, bool useAwait= true);

        /// <summary>
        /// Saves into the project directory; by default it does not ask before saving but does ask
        /// whether to continue if problems occur, with a null postfix and a null overwrite mode as
        /// defaults.
        /// </summary>
        public KeyValuePair<SaveSceneResult, string> SaveSceneToProjectDir(
            bool askUserIfHeWantsToSave = false, bool askUserToContinueWithoutSavingIfProblemsOccur = true, string useThisPostfixForFileName = null,
            SaveSceneFlags Flags = SaveSceneFlags.None, int? automaticallyOverwriteSceneMode = null);

        System.Threading.Tasks.Task<KeyValuePair<SaveSceneResult, string>> SaveSceneToProjectDirAsync(
            bool askUserIfHeWantsToSave = false, bool askUserToContinueWithoutSavingIfProblemsOccur = true,
            string useThisPostfixForFileName = null, SaveSceneFlags Flags = SaveSceneFlags.None, bool useAwait = true, int? automaticallyOverwriteSceneMode = null);

        bool CloseSoftware(bool askForConfirmation);

        bool IsScanWizardOpen { get; }

        bool IsSmileDesignOpen { get; }

        bool? DoesControlWriteDataToHardDiscOnAccept_MessageBoxResultFromMainWindow { get; }

        bool IsMainWindowClosingGoingOn { get; }
        #endregion

        #region Processor Control functions
        bool CloseToolWindow(System.Type t, bool traceForTypeInWholeInheritanceDeep);

        /// <summary>
        /// This overload takes acceptChanges and returns a nullable bool; the void overload below
        /// has neither.
        /// </summary>
        bool? CloseProcessorWindow(System.Type typeOfProcessor, bool acceptChanges);

        void CloseProcessorWindow(System.Type typeOfProcessor);

        DentalToolWindow OpenToolWindow(DentalToolWindowParameters parameters);

        DentalToolWindow OpenToolWindow(System.Windows.Controls.UserControl control);

        bool IsProcessorOpen(System.Type processorType);

        /// <summary>
        /// Returns a Window rather than a bool; by default it also searches owned child windows,
        /// with unlimited tree depth via int.MaxValue and no debug output.
        /// </summary>
        System.Windows.Window IsToolWindowOpen(System.Type type, bool searchAlsoInOwnedChildWindows = true, int maxVisualTreeDepth = int.MaxValue, bool debuggingOutputSearchingTree = false);

        /// <summary>
        /// T is restricted to DependencyObject types.
        /// </summary>
        T FindControlHost<T>(System.Windows.DependencyObject hostedObject) where T : System.Windows.DependencyObject;

        DentalData.ReconstructionTypeCollection ForbiddenReconstructionTypes { get; }
        #endregion

        #region Buttons
        /// <summary>
        /// Changes the content and behaviour of the generic implant planning preset buttons,
        /// so the processor can set own buttons without pale grayed-out controls.
        /// </summary>
        /// <param name="ipvpList"></param>
        void ChangeImplantPlanningPresetButtonsContentAndBehaviour(System.Collections.Generic.List<ImplantPlanningVisualizationPreset> ipvpList);

        bool  AreDefaultViewButtonsEnabled { get; set; }

        System.Windows.FrameworkElement VerticalButtonContainer { get; }

        void UpdateButtonStates(bool defered);

        void ClearRestartWizardProcessorType(System.Type restrictToThisProcessorTypeOrNullForAll);

        /// <summary>
        /// Asynchronous; reattachOrUseOldProcessorsIfPossible is tri-state, and
        /// enforceUsingThisAsNewProcessor defaults to null.
        /// </summary>
        System.Threading.Tasks.Task ShowWizard(bool? reattachOrUseOldProcessorsIfPossible, ProcessorArgs enforceUsingThisAsNewProcessor = null);

        #endregion

        #region GUI Control functions
        void UpdateTouchScreenOneFingerRotationModeButton(bool trueToUseOneFingerModeFalseOtherwise);
        #endregion

        #region Reporting, Distance To Antagonists Control functions
        System.Windows.Controls.UserControl ShowDistanceToAntagonistsControlFromInterface(object sender, System.EventArgs e);
     
        System.Windows.Controls.UserControl IsDistanceToAntagonistOpen();

        #endregion

        System.Collections.Generic.List<AutoImporter> AutoImporterTriggerChecks(object sender, bool allowRaiseEventsNow = true);

        void MinimizeDicomViewer();

        void UpdateRulerHeightOffset();

        bool ShowApprovedImplantPlanningWarningInToolbar { get; set; }

        DentalToolWindow OpenCloseSpaceRuler(DentalBaseDotNet.Viewer viewer);

        ProcessorContextMenuManager CreateProcessorContextMenuManagerForSecondaryScene(DentalData.Scene secondaryScene);

        void RemoveProcessorContextMenuManagerForSecondaryScene(DentalData.Scene secondaryScene);

        void ShowScreenshotImageEditor(object sender, System.EventArgs e);

        void UpdateWarningIndicatorsInOpenScreenshotImageEditor();

        void ShowNotificationBell(bool closeBellWindowShowBellToolBar = false, double XModifier = 0.0);


        void UpdateNotificationBellPosition(bool reconfigureDalbeNoWindow = false);

        string AdjustHTTPSDownloadMoreWebSiteURL(string URL, string DescriptionKeyword, string LibraryManagerFilterString = null);

        string ComputeSN();

        /// <summary>
        /// Nested in the interface, so outside code names it
        /// IDentalCADWindow.ColorScanButtonEventArgs; it is a value type with public mutable
        /// fields.
        /// </summary>
        public struct ColorScanButtonEventArgs
        {
            public bool enabled;
            public double lightInfluence;
        }

        public delegate void OnColorScanButtonChangedEventHandler(object sender, ColorScanButtonEventArgs e);
        /// <summary>
        /// Handlers receive the sender plus the enabled flag and lightInfluence value.
        /// </summary>
        event OnColorScanButtonChangedEventHandler OnColorScanButtonChanged;

        void RaiseClosingSoftwareMayHappenSoonDueToSelectNextStep(object sender, string ReasonKeyword, System.EventArgs args);
    
        /// <summary>
        /// Show, close and query the align-meshes tool; showing and querying both return
        /// IRegistration3DTool.
        /// </summary>
        IRegistration3DTool ShowAlignMeshesTool();
        
        bool CloseAlignMeshesTool();

        IRegistration3DTool IsAlignMeshesToolOpened();
    }
}
