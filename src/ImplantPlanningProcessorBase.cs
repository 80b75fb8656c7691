using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Alphaleonis.Win32.Filesystem;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib.ImplantPlanning;
using DentalHelperLib.SurgicalGuide;
using static DentalConfig.Utils.FileUtil;

namespace DentalHelperLib
{
    /// <summary>
    /// This class provides methods that are globally beneficial to every DentalProcessor that is active in the implant planning mode
    /// </summary>
    public abstract class ImplantPlanningProcessorBase : IProcessor
    {
        #region Properties

        /// <summary>
        /// Info property identifiying processors that are allowed to run in the implant planning
        /// </summary>
        public override bool IsAvailableInImplantPlanning => true;

        /// <summary>
        /// Info property identifiying processors that are allowed to run in the surgical guide standalone mode
        /// </summary>
        public override bool IsAvailableInSurgicalGuideStandaloneMode => false;

        /// <summary>
        /// Defines whether the progress of this processor is reset once the output of a predecessor processor is modified
        /// </summary>
        /// <remark>
        /// Ensure override for each derived processor that it will automatically include new changed preconditions and output
        /// data if a former processor gets rearranged in the Dental Processor collection.
        /// </remark>
        public virtual bool IsCriticallyInfluencingOutputData => true;

        /// <summary>
        /// Load the user's ImplantPlanningViewUserArrangement in Base class already, to prevent calling it each time in other processors
        /// </summary>
        protected virtual bool LoadImplantPlanningViewUserArrangementsInBaseClass => true;

        /// <summary>
        /// Indicates whether the user is allowed to keep the output data, when a critical Preconditon or predecessor Output is changed.
        /// </summary>
        /// <remarks>The possibility to keep output data and still execute a critically influenced processor pops up if pressed
        /// the deletion-key while the processors wizard button is focused and the preconditions or predecessor outputs are changed.</remarks>
        public virtual bool UserMayKeepOutputData => false;

        /// <summary>
        /// Get the 'priorDicomVisualizationMode' state in a private field
        /// </summary>
        /// <remarks>To restore this state ShutDownImplantProcessor() calls 'ResetAndRestoreDicomVisualizationModeProperties()'</remarks>
        private VoxelationObject.VisualizationMode _priorDicomVisualizationMode = VoxelationObject.VisualizationMode.IsNull;

        /// <summary>
        /// Get the current jaws DicomScan
        /// </summary>
        public DicomScan DicomObject => GetJaw() != null && GetJaw().DicomHeadScans.Count > 0 ? GetJaw().DicomHeadScans[0] : null;

        /// <summary>
        /// Annulments disabled ImplantPlanning visualization modes, for example surface-only mode that is now no longer available in ImplantPlanning mode.
        /// </summary>
        protected virtual int DisabledDicomVisualizationTypes => DicomVisualizationRestrictions.NoRestrictions;

        /// <summary>
        /// Changes to default visualization mode, if the property is defined here for override
        /// </summary>
        protected virtual VoxelationObject.VisualizationMode DefaultVisualizationType => VoxelationObject.VisualizationMode.IsThreadedEntireVolume;

        /// <summary>
        /// Changes the default visualization arrangements for the ImplantPlanningViews after acitvation of the Processor
        /// </summary>
        /// <example>
        /// To apply the mainviewer instead of panoramic view, use it like this.
        /// 
        /// <code>
        /// new ActiveImplantPlanningArrangementImages(new List&lt;ImplantPlanningViewType&gt; { ImplantPlanningViewType.Main, ImplantPlanningViewType.Panoramic }, LayoutArrangementDouble.TwoRelativeToThirdAndFourthRow, ImplantPlanningViewType.Top);
        /// </code>
        /// </example>
        protected virtual ImplantPlanningVisualizationPreset DefaultVisualizationPreset => null;

        /// <summary>
        /// Sets the default tooth parts to be visible in Implant Planning to all except the opponent jaw.
        /// Use ToothPartTypes.DeleteReconstructionsForImplantPlanningDeleteableParts as your default return value to
        ///   ensure that all deleteable parts are visible.
        /// </summary>
        /// <returns>List of ToothPartTypes that are visible by default</returns>
        protected virtual ToothPartTypeCollection DefaultToothPartVisibilities => null;

        /// <summary>
        /// Defines onto which jaw the DefaultToothPartVisibilities should apply.
        /// </summary>
        /// <remark>
        /// This is helpful to show/hide SurgicalGuide parts that were already generated and are kept stored on the project drive.
        /// Just switch to where the CloseJaw is and the visibilities of STL parts on this jaw are derived from the related processor.
        /// </remark>
        public virtual JawType DefaultJawTypeForVisibleToothParts => JawType.error;

        /// <summary>
        /// Sets the default visibility for all viewer objects that are no tooth parts
        /// </summary>
        /// <returns>ViewerObjectVisibilityProperties class including most of the basic ViewerObject visibility states</returns>
        /// <example>
        /// <code>
        /// return new ViewerObjectVisibilities() {
        ///   DicomObjectVisible = false,
        ///   AnchorPinTextObjectsVisible = false };
        /// </code>
        /// </example>
        /// <remarks>
        /// You may set all properties on null that should not be changed in this specific Processor's scope.
        /// (i.e. used in progressing) Values from a predecessor/progressed processor are read then.
        /// Not specifying values to null, will hide all other viewer objects or show them explicitly.
        /// If your processor uses specific visibilities, you could prevent showing viewer objects from progressed predecessor processors
        /// by setting them on false in ShutDownAction().
        /// </remarks>
        protected virtual ViewerObjectVisibilities DefaultViewerObjectVisibilities => null;

        /// <summary>
        /// Sets the default 3D context menu availabilities to all tooth parts types
        /// </summary>
        /// <returns>List of ToothPartTypes that show a 3D context menu on default</returns>
        protected virtual ToothPartTypeCollection DefaultToothPartMouseColliders => null;

        /// <summary>
        /// Sets the default 3D context menu availabilities for all viewer objects that are no tooth parts
        /// </summary>
        /// <returns>ViewerObjectMouseCollider class including most of the basic ViewerObject mouse collider states</returns>
        /// <example>
        /// <code>
        /// return new ViewerObjectMouseColliderStates() {
        ///   DicomObjectMouseCollider = false,
        ///   AnchorPinTextObjectsMouseCollider = false };
        /// </code>
        /// </example>
        /// <remarks>
        /// You may set all properties on null that should not be changed in this specific Processor's scope.
        /// (i.e. used in progressing) Values from a predecessor/progressed processor are read then.
        /// Not specifying values to null, will hide all other viewer objects or show them explicitly.
        /// If your processor uses specific visibilities, you could prevent showing viewer objects from progressed predecessor processors
        /// by Disabling 'MouseColliders' behaviour / Calling the base ShutDownAction() at the end of the derived processor (will be made possible in future releases).
        /// </remarks>
        protected virtual ViewerObjectMouseColliders DefaultViewerObjectMouseColliders => null;

        /// <summary>
        /// Property to indicate whether a DICOM object will be neccessary to run the processor.
        /// </summary>
        /// <remarks>Please set to false, if the processor will also run without dicom data imported</remarks>
        protected virtual bool DicomObjectRequiredForProcessor => true;

        /// <summary>
        /// Defines which SurgicalGuideParts will be deleted when an implant planning precondition or output file is affected by
        /// deletion of the surgical guide parts. (will also raise a confirmation message and the concerned files will be removed
        /// from the project directory)
        /// </summary>
        /// <value>
        /// 'DeleteReconstructionsForImplantPlanningDeleteableParts' -PartSet without (SurgicalGuide library parts) and
        /// 'ToothPartType.DentalMarkupObject' -type elements
        /// </value>
        protected virtual ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted => ToothPartTypeCollection.SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor.Minus(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts).Minus(ToothPartType.DentalMarkupObject);

        /// <summary>
        /// Get the SurgicalGuideToothPartTypes that shall be deleted if user selected a deletion of certain output data.
        /// </summary>
        /// <remarks>Helper property that is needed if the base class instance property will not be available due to progress in a secondary processor.</remarks>
        public ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeletedInstance => SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted;

        /// <summary>
        /// Property to indicate processors that need to run on single jaw
        /// i.e. Implant planning processors that derive from ImplantPlanningProcessorBase or
        /// Surgical Guide processors that derive from SurgicalGuideProcessorBase
        /// </summary>
        /// <remarks>Please set to true, if the processor only runs for one jaw, so we can enable a selection of the jaw to design.</remarks>
        protected virtual bool ProcessorNeedsToRunOnSingleJaw => false;

        /// <summary>
        /// Get the inspectionModeState from the Jaw object
        /// </summary>
        /// <remarks>This is the property each secondary IProcessor must use instead of linking a global variable that is subject to global changes from other processors.</remarks>
        public InspectionModeState CurrentInspectionModeState {
            // Without a jaw or planning data the state comes from the application setting
            // (enableByConditions or disable) and is not stored anywhere.
            get {
                if(GetJaw()?.ImplantPlanningData == null) {
                    return ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode
                      ? InspectionModeState.enableByConditions
                      : InspectionModeState.disable;
                }
                return GetJaw().ImplantPlanningData.CurrentInspectionModeState;
            }
            set {
                // Without planning data the assignment is dropped, and the next get returns the
                // settings fallback instead of the value that was set.
                if(GetJaw()?.ImplantPlanningData == null) {
                    return;
                }
                GetJaw().ImplantPlanningData.CurrentInspectionModeState = value;
            }
        }

        /// <summary>
        /// Variable to show if loading of the ImplantPlanningViewUserArrangement was successful
        /// </summary>
        public bool UserViewArrangementLoaded = false;

        /// <summary>
        /// Defines a global that is activated by default.
        /// But will be deactivated individually, if one of the following processors overrides this setting.
        /// </summary>
        /// <remarks>Indicates whether the current arrangement of active Views and windows shall be saved to 'UserPreferencesImplantPlanningViewUserArrangements' file.</remarks>
        public bool SaveUserViewArrangementForWholeStep = true;

        /// <summary>
        /// Default arrangements to be selectable in Implant Planning mode
        /// </summary>
        /// <remarks>Implement preset arrangements for a specific processor</remarks>
        protected virtual List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets => new List<ImplantPlanningVisualizationPreset>();

        /// <summary>
        /// Defines which jaw of a dual jaw seletion shall have their surgical guide parts deleted.
        /// </summary>
        /// <remarks>
        /// If the parts are not to be deleted, please set this value to 'error'.<br />
        /// Else this property shall be controlled the following way.<br />
        /// - XRay Template Generation Processor - deletes with this property 'JawType.both'<br />
        /// - SelectJawDesignProcessor        - Normally sets it to 'JawType.Error' to allow progressing to Surgical Guide Designer after selecting the closeJaw, to make sure<br />
        ///                                                       that the DefaultJawTypeForVisibleToothParts control the visibility of all available surgical guide tooth parts.<br />
        ///                                                       If the user initiates the new drop down menu item 'Restart Selection'.<br />
        ///                                                       That property is controlled to return 'Jaw.Both' after user confirmation in an Solveren dialog.<br />
        /// - Base Implant Planning processors (except the XRayTemplateGenerator) return 'JawType.error'.<br />
        /// - I.e. AnchorPinDefinitionProcessor has to return the property value 'JawType.error', if SurgicalGuideData is non-existing otherwise call ImplantPlanningHelper::DeleteSurgicalGuideProgress(jaw)'<br />
        /// </remarks>
        public virtual JawType DeleteSurgicalGuidePartsForThisJawTypeIfRequested => JawType.error;

        #endregion

        #region Methods


        /// <summary>
        /// Manages the preparation of any processor in a standardised manner and handles Implant Planning modes jaws, inspections modes.
        /// </summary>
        public override void PrepareAction()
        {
            // The order is important! 

            if(GetJaw() == null || ApplicableTeeth.Count == 0 || GetScene() == null
                || (DicomObjectRequiredForProcessor && !ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())) {
                // If the preconditions fail, a debugger session throws; otherwise all preparation
                // is skipped, including the base call. Views, visibilities and the previous step's
                // display state stay as they were, and _priorDicomVisualizationMode stays IsNull,
                // so shutdown only resets the modes.
                if(Debugger.IsAttached) {
                  throw new Exception("PrepareAction called but essential preconditions not fulfilled.");
                }
                return;
            }

            //set generate jaw ridge to true if preconditions are matched.
            base.PrepareAction();

            // reload the jawRidge to the viewer object, because we unloaded it in the ShutDownAction() Method of the JawRidgeDefinitionProcessor.
            if(CurrentInspectionModeState != InspectionModeState.enableByConditions) {
                // Outside inspection mode, ridge editing goes back to undecided (null). The
                // controller is disposed before its reference is cleared, so no live controller is
                // left behind.
                ImplantPlanningHelper.AllowJawRidgeModification = null;
                if(ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null) {
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.Dispose();
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                }
                // The DICOM scan is pinned against unloading only on this branch.
                DisableUnloadingDicomData(GetJaw(), DicomObject);
            } else if(ProcessorName != "DentalProcessors.JawRidgeDefinitionProcessor") {
                // In inspection mode every step except the jaw ridge definition step blocks ridge
                // editing and drops the spline controller. The match is an exact comparison with
                // the full type name string.
                ImplantPlanningHelper.AllowJawRidgeModification = false;
                if(ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null) {
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.Dispose();
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                }
                // delete possible menu items, they will be recreated in the JawRidgeDefinitionProcessorControl
                foreach(ImplantPlanningView iPV in ImplantPlanningHelper.OpenedImplantPlanningViews) {
                    // Only the first Top view is handled because of the break. Automatic curve
                    // detection is switched off before the menu items are removed.
                    if(iPV.ImplantPlanningViewType == ImplantPlanningViewType.Top) {
                        // continue with choice of jaw ridge definition mode (using AutomaticPanoramicCurveDetection (true) or not(false))
                        iPV.AutomaticPanoramicCurveDetection = false;
                        iPV.RemoveJawRidgeSplineCurveControllerMenuItems();
                        break;
                    }
                }
            }

            // set prior visualisation mode and save it in private variable to restore this state in 'ShutDownAction()'
            RestrictDicomVisualizationMode(DicomObject, DisabledDicomVisualizationTypes, DefaultVisualizationType, ref _priorDicomVisualizationMode);

            // When a derived step turns this off, UserViewArrangementLoaded keeps its previous
            // value (false by default).
            if(LoadImplantPlanningViewUserArrangementsInBaseClass) {
                this.UserViewArrangementLoaded = SetImplantPlanningViewUserArrangementsFromFile(this.ProcessorName, DefaultVisualizationPreset);
            }

            // Set default sets of buttons in MainWindow Bottom left toolbar (User can change that and program will remember/load transiently stored arrangements).
            // So we want to fall back to these DefaultArrangementPresets after each change then.
            if(DefaultArrangementPresets.Count > 0) {
                // The count check and this line each read DefaultArrangementPresets, so an
                // override that builds a new list evaluates it twice.
                List<ImplantPlanningVisualizationPreset> processorPresets = DefaultArrangementPresets;
                // If the main window does not implement IDentalCADWindow, the preset buttons stay
                // unchanged.
                IDentalCADWindow mainWindow = Application.Current.MainWindow as IDentalCADWindow;
                if(mainWindow != null) {
                    mainWindow.ChangeImplantPlanningPresetButtonsContentAndBehaviour(processorPresets);
                }
            }

            // Tooth-part visibility is mirrored into the views in OpenedImplantPlanningViews at
            // this moment. A null default collection leaves tooth parts unchanged, and a null
            // visibilities object leaves the other viewer objects unchanged.
            ApplyViewerObjectVisibilityForProcessor(GetJaw(), DefaultToothPartVisibilities, DefaultViewerObjectVisibilities, DefaultJawTypeForVisibleToothParts);
            // Null defaults leave the current collider states as they are.
            ApplyViewerObjectMouseColliderStateForProcessor(GetJaw(), DefaultToothPartMouseColliders, DefaultViewerObjectMouseColliders);

            // If this gets called on processors running on dual jaws errors would occur and the implant planning would crash completely.
            if(ProcessorNeedsToRunOnSingleJaw) {
                // This runs last, after every visibility and collider change of this step has
                // already been applied.
                ImplantPlanningHelper.SanityCheckIfProcessorIsRunningForOneJawOtherwiseExceptionWithAttachedDebugger(GetType().ToString(), ApplicapleTeethAreLowerOrUpper);
            }
        }

        /// <summary>
        /// Finalizes any processor in a standardised manner. Currently only stores the current state of implantPlanningViews
        /// into the ImplantPlanningHelper.ImplantPlanningViewUserArrangements list.
        /// </summary>
        public override void FinalizeAction()
        {
            // Only persistent an arrangement if closing of open secondary windows is not prevented AND if the user did not disable 'Save my Arrangement' from Hamburger Menu.
            if(ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement 
                && (!ImplantPlanningHelper.DisallowOpeningOfSecondaryViews 
                && SaveUserViewArrangementForWholeStep)) {
                // All three conditions must hold. The current preset is recorded under this
                // ProcessorName before the base finalization runs.
                ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(ProcessorName, ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset);
            }

            base.FinalizeAction();
        }

        /// <summary>
        /// Helper method to initialize the custom open state from user preferences if they have been stored.
        /// </summary>
        /// <param name="ProcessorName">The name of the processor that is regarded</param>
        /// <param name="DefaultVisualizationPreset">The default arrangement to use if no state could be restored.</param>
        /// <remarks>This will force the closing of all currently open secondary windows!</remarks>
        /// <returns><c>true</c> indicates that the user's last layout arrangement was found in stored last or user selected configuration.</returns>
        public static bool SetImplantPlanningViewUserArrangementsFromFile(string ProcessorName, ImplantPlanningVisualizationPreset DefaultVisualizationPreset)
        {
            // For imported planning with precise registration, neither the file nor the current
            // preset is touched, so the preset from the previous step stays active and false is
            // returned.
            if(ImplantPlanningHelper.Jaw?.HasImportedImplantPlanningInformationWithPreciseRegistration == true) {
                return false;
            }

            bool returnState = false;

            // Re-read on every call, so the entries reflect the file as it is at this moment.
            ImplantPlanningHelper.ImplantPlanningViewUserArrangements.ReadFromFile();

            //if the UserPreferences in ImplantPlanningViewUserArrangements contains an arrangement for our processor
            ImplantPlanningHelper.ImplantPlanningViewUserArrangement arrangment = null;
            if(ImplantPlanningHelper.ImplantPlanningViewUserArrangements.Entries != null
                && ImplantPlanningHelper.ImplantPlanningViewUserArrangements.Entries.Any(e => e.DentalProcessorUsed.Equals(ProcessorName))) {
                // If several entries share the processor name, only the first one is used.
                arrangment = ImplantPlanningHelper.ImplantPlanningViewUserArrangements.Entries.Where(e => e.DentalProcessorUsed.Equals(ProcessorName)).FirstOrDefault();
                //if the MainViewerState is undefined take it from the DefaultVisualizationPreset
                if(arrangment.isMainViewerOpened == null) {
                    // A missing main-viewer state is written back into the stored entry: it comes
                    // from the default preset, or is true when there is no default preset. The
                    // (bool) cast below depends on this.
                    arrangment.isMainViewerOpened = DefaultVisualizationPreset?.IsMainViewerOpened ?? true;
                }
            }

            //if a special ImplantPlanningVisualizationPreset is associated to the processor set the current ImplantPlanningVisualizationPreset
            if(arrangment != null && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded()) {
                // View settings always come from the default preset, never from the stored entry,
                // and are null when the default preset is null.
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = new ImplantPlanningVisualizationPreset(
                  arrangment.openedViews,
                  arrangment.usedArrangement,
                  arrangment.viewToFocus,
                  DefaultVisualizationPreset?.ImplantPlanningViewSettings,
                  (bool)arrangment.isMainViewerOpened);
                // True only when a stored arrangement was applied. Applying the default preset
                // still returns false.
                returnState = true;
            }
            //else the default ImplantPlanningVisualizationPreset from the processors will be used if not null
            else if(DefaultVisualizationPreset != null) {
                // A stored arrangement is also bypassed when secondary views are disallowed or no
                // DICOM data is loaded. With no default preset the current preset stays unchanged.
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = DefaultVisualizationPreset;
            }

            return returnState;
        }

        /// <summary>
        /// This method in not used in Implant Planning to avoid that we can't progress to a secondary step if another
        /// step has been progressed before visiting the first step (in scenario of simply re-using ai generated data provided by our service)
        /// </summary>
        public override void MarkProcessorUsed()
        { }

        /// <summary>
        /// Manages the shutdown of the DentalProcessor in the implant planning mode in a standardized manner.
        /// </summary>
        public virtual void ShutDownImplantProcessor()
        {
            // restore the priorDicomVisualizationMode stored in a private field of PrepareAction()
            ResetAndRestoreDicomVisualizationModeProperties(DicomObject, _priorDicomVisualizationMode);

            // hide all viewer objects in the main viewer
            ApplyViewerObjectVisibilityForProcessor(GetJaw(), null);
            // The hiding call above passes no tooth-part collection, so tooth-part visibility is
            // not changed by it. Colliders are then reset to always, so the next step starts from
            // clickable objects.
            ResetMouseCollidersToAlways(GetJaw(), GetScene());


            // First ensure no file locks are blocking acces
            CleanupOutputDataManagers();

            // reload the jawRidge to the viewer object, because we unloaded it in the ShutDownAction() Method of the JawRidgeDefinitionProcessor.
            if(CurrentInspectionModeState == InspectionModeState.enableByConditions && GetJaw()?.ImplantPlanningData != null && !GetJaw().ImplantPlanningData.JawRidgeSplineCurveWasDeletedAndMustBeGeneratedInJawRidgeDefinitionProcessorAgain) {
                // The ridge controller is restored only in inspection mode, with planning data
                // present, and when the curve is not marked for regeneration in the jaw ridge
                // step. This happens after CleanupOutputDataManagers.
                ImplantPlanningHelper.AllowJawRidgeModification = null;
                ImplantPlanningHelper.InitImplantJawRidgeSplineCurveControllerIfRequired();
            }

            // Reset up default sets of buttons in MainWindow Bottom left toolbar (User can change that and program will remember/load transiently stored arrangements).
            // So we want to fall back to the DefaultMainWindowPresetButtonsSet4 after each change.
            IDentalCADWindow mainWindow = Application.Current.MainWindow as IDentalCADWindow;
            if(mainWindow != null) {
                // On shutdown the buttons always go back to the default set, even when the step
                // set no presets of its own.
                mainWindow.ChangeImplantPlanningPresetButtonsContentAndBehaviour(ImplantPlanningVisualizationPresetSet.DefaultMainWindowPresetButtonsSet4);
            }
        }

        /// <summary>
        /// Disables Unloading of the DICOM data
        /// </summary>
        /// <param name="jaw">The current jaw</param>
        /// <param name="dicomScan">The current DICOM scan</param>
        public static void DisableUnloadingDicomData(Jaw jaw, DicomScan dicomScan)
        {
            // Outside implant planning mode nothing is pinned or recorded.
            if(!Config.ApplicationSettings.ImplantPlanningMode || dicomScan == null || jaw == null) {
                return;
            }

            dicomScan.DisableUnloadingThisObject = true;

            // happens only in non-ProcessorDebugMode after reload of data from disk ... 
            // fix for a specific ProcessorDebugScope is located in the ImplantPlanningProcessorControlBase.GenerateButton_Click() Method
            if(dicomScan.DisableUnloadingThisObject && jaw.ImplantPlanningData != null && !jaw.ImplantPlanningData.UsedDicomSeriesUID.Contains(dicomScan.LoadedSeriesUID)) {
                // The series UID is recorded only once; the Contains check keeps the list free of
                // duplicates.
                jaw.ImplantPlanningData.UsedDicomSeriesUID.Add(dicomScan.LoadedSeriesUID);
            }
        }



        /// <summary>
        /// Manages the deletion of generated output data in the corresponding project file (path from app.config ImplantPlanningProjectFilesFolder) for the current jaw, when a 'critical' processor like a
        /// processor in the ImplantPlanningMode modifies an output file or precondition property of another processor.
        /// </summary>
        /// <returns><c>true</c> if deletion was confirmed and processed or a deletion is out of scope, <c>false</c> if the execution of the processor shall be stopped.</returns>
        /// <remarks>
        /// The function must not be called in inspection mode to prevent accidental deletion of files while another concurrent visualization is still processing.
        /// If the call is preceded by a e.g. overridden 'PrepareAction' method, that always checks if ProcessorDebugMode is active or inspection mode is disabled,
        /// this directly so this function will keep queued itself safe from unwanted file deletions.
        /// </remarks>
        public bool DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically()
          => (!IsCriticallyInfluencingOutputData || DeleteImplantPlanningOutputData(GetJaw(), UserMayKeepOutputData, SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted, DeleteSurgicalGuidePartsForThisJawTypeIfRequested));

        /// <summary>
        /// Manages the query of deletion of generated surgical guide output data when a 'critical' surgical guide precondition or predecessor surgical guide output is modified.
        /// </summary>
        /// <param name="jaw">The Jaw object to receive related surgical guide informations</param>
        /// <param name="surgicalGuideToothPartTypesToBeDeleted">All toothParttypes that shall be deleted after confirmation (for performance reason could be prefiltered to the set of the folowing type: ThePLDesignDeleteableByDeleteConstructedPartProcessor)</param>
        /// <param name="checkForThisJaw">Choose whether only the toothParts on selectedJaws or on both jaws with item could be satisfied.</param>
        /// <returns>
        /// <list type="bullet">
        /// <item><c>True</c>  if either parts shall not get deleted or deletion from files and procedural chain was completed.</item>
        /// <item><c>False</c> if user denied deletion or an exception appeared during deletion.</item>
        /// </list>
        /// </returns>
        /// <example>Controlled by member DeleteSurgicalGuidePartsForThisJawTyperequested</example>
        public static bool DeleteSurgicalGuideOutputFiles(Jaw jaw, ToothPartTypeCollection surgicalGuideToothPartTypesToBeDeleted, JawType checkForThisJaw = JawType.both, bool keepSurgicalGuideParts = false)
        {
            // If the user refuses, nothing is deleted and false is returned. If deletion throws,
            // files already removed stay removed and false is returned after the message.
            if(AskToDeleteSurgicalGuideDataFromWorkflow(jaw, surgicalGuideToothPartTypesToBeDeleted, checkForThisJaw, keepSurgicalGuideParts)) {
                try {
                    DeleteSurgicalGuideProgress(jaw, surgicalGuideToothPartTypesToBeDeleted, checkForThisJaw, keepSurgicalGuideParts);
                }
                catch(Exception) {
                    SolverenMessageBox.Show(ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Message"],
                        ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Header"]);
                    return false;
                }
            }
            else {
                return false;
            }
            // True also when there was no surgical guide data to delete.
            return true;
        }

        /// <summary>
        /// Reverts the surgical guide state of main viewer for unused jaw after a residual surgical guide data is found in workflow, but the set jawType selection (closeJaw) was changed afterwards
        /// </summary>
        public static void DeleteSurgicalGuideProgressFromUnusedJaw(Jaw jaw)
        {
            if(jaw == null || jaw.ImplantPlanningData == null || jaw.SurgicalGuideData == null) {
                return;
            }

            JawType jawType = jaw.ImplantPlanningData.SelectedJawForSurgicalGuideWorkflow;
            // Maps the jaw in use to the jaw to clean up: lower gives upper, upper gives lower,
            // error (nothing selected) gives both, and both gives error, which means both jaws are
            // in use and nothing is reverted.
            JawType unUsedJaw = jawType == JawType.lower ? JawType.upper : jawType == JawType.upper ? JawType.lower : jawType == JawType.error ? JawType.both : JawType.error;

            if(unUsedJaw == JawType.error)
                return;

            // Design information for the unused jaw is removed before its parts and files, and no
            // confirmation is asked, unlike in DeleteSurgicalGuideOutputFiles.
            jaw.SurgicalGuideData.SurgicalGuideDesignInformation.RemoveForJaw(unUsedJaw);
            DeleteSurgicalGuideProgress(jaw, ToothPartTypeCollection.CriticalPartsInSurgicalGuideSelectBaseMeshProcessor, unUsedJaw);
        }
        /// <summary>
        /// Manages the deletion of generated output data in the corresponding project directory (config.app: ImplantPlanningProjectFilesFolder->ProjectPath)
        /// </summary>
        /// <param name="jaw">The jaw to observe</param>
        /// <param name="userMayKeepImplantPlanningOutputFiles">
        /// A true value indicates that the user is able to cancel the deletion of output files if he wants to process output data that is based on the predecessor/precondition
        /// data in his choice once he pops up a modifying related processor.
        /// </param>
        /// <param name="surgicalGuideToothPartTypesToBeDeleted">All toothParttypes that shall be deleted after confirmation (for performance reason could be prefiltered to the set of the folowing type: ThePLDesignDeleteableByDeleteConstructedPartProcessor)</param>
        /// <returns></returns>
        public static bool DeleteImplantPlanningOutputData(Jaw jaw, bool userMayKeepImplantPlanningOutputFiles = false, ToothPartTypeCollection surgicalGuideToothPartTypesToBeDeleted = null, JawType deleteSurgicalGuidePartsForThisJawType = JawType.error)
        {
            // Imported planning with precise registration returns success before any prompt, so
            // neither planning nor surgical guide files are touched.
            if(Config.ApplicationSettings.ImplantPlanningMode && jaw?.HasImportedImplantPlanningInformationWithPreciseRegistration == true) {
                return true; // planning is imported, no need to delete anything
            }

            // get a snapshot of all valid planning files that are assigned to the passed jaw object
            var implantPlanningOutputDataManager = ImplantPlanningOutputDataManager.Instance(jaw);

            try {
                // Three outcomes: true deletes the planning files, false keeps them and goes on
                // with the surgical guide check, and null stops the processor.
                bool? deleteOutputFilesFromProjectDir = implantPlanningOutputDataManager.AskToDeletePlanningRelatedOutputFilesFromProjectDir(userMayKeepImplantPlanningOutputFiles);

                if(deleteOutputFilesFromProjectDir == true) {
                    implantPlanningOutputDataManager.DeletePlanningRelatedOutputFilesFromProjectDir();
                } else if(deleteOutputFilesFromProjectDir == null) {
                    // user chose  not to continue processor execution on an outdated modified jaw
                    return false;
                }


                // Approval is cleared whenever no planning files remain in the project directory,
                // whether they were deleted just now or earlier. The bone-supported-guide
                // permission on both registrations goes back to null, i.e. undecided.
                if(jaw?.ImplantPlanningData != null && !implantPlanningOutputDataManager.ProjectDirectoryContainsPlanningFiles) {
                    jaw.ImplantPlanningData.PlanningIsApproved = false;
                    if(jaw.ImplantPlanningData.RegistrationInformation != null)
                        jaw.ImplantPlanningData.RegistrationInformation.AllowBoneSupportedGuideWithoutPerformedAndPreciseRegistration = null;
                    if(jaw.ImplantPlanningData.RegistrationInformationForMovingJaw != null)
                        jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.AllowBoneSupportedGuideWithoutPerformedAndPreciseRegistration = null;
                }

                // JawType.error means "no explicit jaw", and the jaw selected for planning is used
                // instead. This surgical guide step runs after the planning files may already have
                // been deleted, so cancelling it returns false while those files stay deleted.
                if(!DeleteSurgicalGuideOutputFiles(jaw, surgicalGuideToothPartTypesToBeDeleted, deleteSurgicalGuidePartsForThisJawType == JawType.error ? jaw.ImplantPlanningData.SelectedJawForPlanning : deleteSurgicalGuidePartsForThisJawType)) {
                    return false;
                }
            }
            catch(ImplantPlanningHelper.ProjectDirectoryNotFoundException ex) {
                // With a debugger attached the error is rethrown as a plain Exception carrying
                // only the message; the finally block still refreshes the indicators.
                if(Debugger.IsAttached) {
                    throw new Exception(ex.Message);
                }

                SolverenMessageBox.Show(
                    ConfigBase.Translation.StringFormat("ImplantPlanningInfoGenerationProcessorControl.ProjectDirectoryNotFound.Description",
                        FileIOLongPath.RemoveUNCMarker(implantPlanningOutputDataManager.ProjectDirUNC)),
                    ConfigBase.Translation["ImplantPlanningInfoGenerationProcessor.ProjectDirectoryNotFound.Title"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                return false;
            }
            catch(ImplantPlanningHelper.FailedDeletionOfOutputFileException ex) {
                if(Debugger.IsAttached) {
                    throw new Exception(ex.Message);
                }

                // The file list comes from the helper's NotDeletedTemporaryOutputFiles, not from
                // the exception. Each name gets its own line, e.g. two names give "•a" newline
                // "•b" newline.
                string notDeletedFiles = string.Empty;
                ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.ForEach(
                    fileName => {
                        notDeletedFiles += "•" + fileName + Environment.NewLine;
                    });

                SolverenMessageBox.Show(
                    ConfigBase.Translation.StringFormat("ImplantPlanning.DeletionOfGeneratedOutputDataFailed.Description", notDeletedFiles),
                    ConfigBase.Translation["ImplantPlanning.DeletionOfGeneratedOutputDataFailed.Title"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                return false;
            }
            catch(Exception) {
                // Any other failure shows a generic message and returns false, and is never
                // rethrown, even under a debugger.
                SolverenMessageBox.Show(ConfigBase.Translation["ImplantPlanningProcessorBase.DeleteOutputDataFailed.Message"],
                    ConfigBase.Translation["ImplantPlanningProcessorBase.DeleteOutputDataFailed.Header"]);
                return false;
            }
            finally {
                (Application.Current.MainWindow as IDentalCADWindow)?.UpdateWarningIndicatorsInOpenScreenshotImageEditor();
            }

            return true;
        }

        /// <summary>
        /// Resets the context menu availability for jaw teeth, dicom objects etc. to disable requires context menu types at the shutdown of a		processor to make sure
        /// that following processors will get suitable definitions
        /// </summary>
        public static void ResetMouseCollidersToAlways(Jaw jaw, Scene scene)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode || jaw == null || scene == null) {
                return;
            }

            // Reset teeth mouse collider states
            foreach(ToothPart tp in jaw.AllParts) {
                // Every part is reset, including disposed ones; the apply methods skip those.
                tp.IsMouseCollider = MouseColliderState.always;
            }

            // Reset viewer object mouse collider states that are no tooth parts
            foreach(ViewerObject vo in scene.ViewerObjects) {
                // Only objects that have a visibility group name and are not TextObjects are
                // reset; labels and ungrouped objects keep their collider state.
                if(vo.VisibilityGroupName != null && !(vo is TextObject)) {
                    vo.IsMouseCollider = MouseColliderState.always;
                }
            }
        }

        /// <summary>
        /// Applies the specified visualization mode to every visible DicomScan of the jaw.
        /// </summary>
        /// <param name="dobj">The DicomScan object.</param>
        /// <param name="_DisabledDicomVisualizationTypes">Defines the visualization modes that shall be disabled for the passed dicomscan.</param>
        /// <param name="_DefaultVisualisationType">The visualization mode to apply as main visualization mode for the passed dicomscan object.</param>
        /// <param name="priorDicomVisualizationMode">Provides a reference to the visualization mode that has been set up in the first time Dicom data was imported to the app,
        /// (by default threaded entire volume or smoothed surface only), that is afterwards overridden to 'threadedEntireVolume' (to ensure that following processors that rely on
        /// visualization modes are running correctly), in case of the 'surfaceOnly' mode was set up initially except the IVT checkbox was checked in the MainWindow.</param>
        /// <example>
        /// To apply the mode of the jaw, use it like this:
        /// <code>
        /// RestrictDicomVisualizationMode(dobj, DicomVisualizationRestrictions.RestrictToSurfaceOnly, VoxelationObject.VisualizationMode.IsSmoothedSurfaceOnly, ref priorDicomVisualizationMode);
        /// </code>
        /// </example>
        public static void RestrictDicomVisualizationMode(DicomScan dobj,
                                                          int _DisabledDicomVisualizationTypes,
                                                          VoxelationObject.VisualizationMode _DefaultVisualisationType,
                                                          ref VoxelationObject.VisualizationMode priorDicomVisualizationMode)
        {
            // On an early return the ref argument is not written, so the caller's field keeps
            // IsNull and the restore step only resets.
            if(!Config.ApplicationSettings.ImplantPlanningMode || dobj == null) {
                return;
            }

            // Here we have to set the priorDicomVisualizationMode to restore this state later on
            priorDicomVisualizationMode = dobj.VisualizationType;

            // If DisabledDicomVisualizationTypes has been set to return value: NoRestrictions then no mode in SurfaceRenderer is disabled
            if(_DisabledDicomVisualizationTypes != DicomVisualizationRestrictions.NoRestrictions) {
                // With NoRestrictions neither the disabled set nor _DefaultVisualisationType is
                // applied, so a derived step's DefaultVisualizationType only takes effect when it
                // also restricts some modes.
                DicomHelper.SetDisabledDicomVisualizationModes(dobj, _DisabledDicomVisualizationTypes, _DefaultVisualisationType);
            }
        }

        /// <summary>
        /// Resets the visualization modes that have been adjusted by the 'RestrictDicomVisualizationMode' method, and updates 'priorDicomVisualizationMode'
        /// eventually that otherwise allows to restore and apply the prior visualization type of the jaw (i.e. if IVT checkbox in MainWindow was checked before Dicom data was loaded)
        /// </summary>
        /// <param name="dobj">The Dicom object to reset settings at</param>
        /// <param name="voviz">The prior state of the visualisation mode</param>
        public static void ResetAndRestoreDicomVisualizationModeProperties(DicomScan dobj, VoxelationObject.VisualizationMode voviz)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode || dobj == null) {
                return;
            }

            DicomHelper.ResetDicomVisualizationModes(dobj);
            // IsNull means nothing was captured, so the type is left as the reset set it.
            if(voviz != VoxelationObject.VisualizationMode.IsNull) {
                dobj.VisualizationType = voviz;
            }
        }

        /// <summary>
        /// Applies provided visualization settings by Default derived from the Jaw and p.DefaultToothPartVisibilities and p.DefaultViewerObjectVisibilities
        /// </summary>
        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode) {
                return;
            }
            // A fresh visibilities object with JawType.error. Text and direction objects stay
            // visible only for owners on both jaws, and the tooth-part jaw filter hides nothing.
            ApplyViewerObjectVisibilityForProcessor(jaw, tptCollection, new ViewerObjectVisibilities(), JawType.error);

        }

        /// <summary>
        /// Applies provided visualization settings by stored properties in 'DefaultToothPartVisibilities'
        /// and 'DefaultViewerObjectVisibilities' in the 'ImplantPlanningProcessorBase' class
        /// </summary>
        /// <param name="jaw">Current jaw object to get the physical preInformation from</param>
        /// <param name="ViewerObjectVisibilities">Customized viewer object visibility settings</param>
        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection, ViewerObjectVisibilities viewerObjectVisibilities)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode) {
                return;
            }
            // JawType.error: the tooth-part jaw filter below only acts on lower or upper.
            ApplyViewerObjectVisibilityForProcessor(jaw, tptCollection, viewerObjectVisibilities, JawType.error);

        }

        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection, ViewerObjectVisibilities viewerObjectVisibilities, JawType applicableJawForToothPartVisibilities)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode || jaw == null) {
                return;
            }

            // Apply viewerObjectVisibilities
            if(jaw.ImplantPlanningData != null && viewerObjectVisibilities != null) {
                // A null flag leaves the object unchanged; only the first DICOM scan is affected.
                if(jaw.DicomHeadScans.Count > 0 && viewerObjectVisibilities.DicomObjectVisible != null) {
                    jaw.DicomHeadScans[0].Visible = (bool)viewerObjectVisibilities.DicomObjectVisible;
                }

                if(jaw.ImplantPlanningData.RegistrationInformation != null && jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh != null && viewerObjectVisibilities.DicomRegistrationMeshVisible != null) {
                    jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh.Visible = (bool)viewerObjectVisibilities.DicomRegistrationMeshVisible;
                }

                if(jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null && viewerObjectVisibilities.PanoramicCurveVisible != null) {
                    jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.Visible = (bool)viewerObjectVisibilities.PanoramicCurveVisible;
                }

                if(jaw.ImplantPlanningData.ImplantTextObjects != null) {
                    foreach(KeyValuePair<PlanningImplant, TextObject> pair in jaw.ImplantPlanningData.ImplantTextObjects) {
                        var isOnApplicableJaw = pair.Key.JawType == JawType.both || pair.Key.JawType == applicableJawForToothPartVisibilities;
                        // Unlike the other flags, a null ImplantTextObjectsVisible hides the
                        // labels instead of leaving them alone. A label also stays hidden unless
                        // its implant is on both jaws or on the applicable jaw; for example, with
                        // upper applicable, a lower implant's label is hidden even when the flag
                        // is true.
                        pair.Value.Visible = viewerObjectVisibilities.ImplantTextObjectsVisible.GetValueOrDefault() && isOnApplicableJaw;
                    }
                }

                if(jaw.ImplantPlanningData.AnchorPinTextObjects != null) {
                    foreach(KeyValuePair<AnchorPin, TextObject> pair in jaw.ImplantPlanningData.AnchorPinTextObjects) {
                        var isOnApplicableJaw = pair.Key.JawType == JawType.both || pair.Key.JawType == applicableJawForToothPartVisibilities;
                        pair.Value.Visible = viewerObjectVisibilities.AnchorPinTextObjectsVisible.GetValueOrDefault() && isOnApplicableJaw;
                    }
                }

                if(jaw.ImplantPlanningData.ImplantDirectionObjects != null) {
                    foreach(KeyValuePair<PlanningImplant, CanvasObject> pair in jaw.ImplantPlanningData.ImplantDirectionObjects) {
                        var isOnApplicableJaw = pair.Key.JawType == JawType.both || pair.Key.JawType == applicableJawForToothPartVisibilities;
                        pair.Value.Visible = viewerObjectVisibilities.ImplantDirectionObjectsVisible.GetValueOrDefault() && isOnApplicableJaw;
                    }
                    // Secondary views are refreshed after the direction objects have their new
                    // visibility.
                    ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
                }

                if(jaw.MarkupObjects != null && viewerObjectVisibilities.DentalMarkupObjectsVisible != null) {
                    foreach(DentalMarkupObject dmo in jaw.MarkupObjects) {
                        dmo.Visible = (bool)viewerObjectVisibilities.DentalMarkupObjectsVisible;
                    }
                }

                //Apply visibility modes related to the DICOM scan
                if(jaw.DicomHeadScans.Count > 0 && viewerObjectVisibilities.ShowDicomInStippleAlpha.HasValue) {
                    jaw.DicomHeadScans[0].StippleAlpha = viewerObjectVisibilities.ShowDicomInStippleAlpha.Value;
                }
            }

            // toothParts
            foreach(ToothPart tp in jaw.AllParts) {
                if(tp != null && !tp.IsDisposedViewerObject) {
                    // Availability of teethparts
                    if(tptCollection != null) {
                        // Parts whose type is not in the collection are hidden. A null collection
                        // leaves tooth-part visibility alone.
                        tp.Visible = tptCollection.Contains(tp.PartType);

                        if(tp.Visible && tp.Tooth != null) {
                            // Upper-jaw parts are hidden when lower is applicable, and the
                            // reverse. Parts without a Tooth, or with both or error as applicable
                            // jaw, are not filtered.
                            if(tp.Tooth.IsUpper.HasValue && tp.Tooth.IsUpper.Value && applicableJawForToothPartVisibilities == JawType.lower
                                || tp.Tooth.IsLower.HasValue && tp.Tooth.IsLower.Value && applicableJawForToothPartVisibilities == JawType.upper) {
                                tp.Visible = false;
                            }
                        }
                    }

                    // additional logic for teeth parts
                    if(ToothPartTypeCollection.AllowedInImplantPlanningsSecondaryViews.Contains(tp.PartType)) {
                        foreach(ImplantPlanningView iPV in ImplantPlanningHelper.OpenedImplantPlanningViews) {
                            if(iPV.GetSecondary(tp) != null) {
                                iPV.GetSecondary(tp).Visible = tp.Visible;
                            }
                        }
                    }
                }
            }
        }

        protected static void ApplyViewerObjectMouseColliderStateForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode) {
                return;
            }
            // A fresh colliders object is passed in.
            ApplyViewerObjectMouseColliderStateForProcessor(jaw, tptCollection, new ViewerObjectMouseColliders());
        }

        protected static void ApplyViewerObjectMouseColliderStateForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection, ViewerObjectMouseColliders viewerObjectMouseColliders)
        {
            if(!Config.ApplicationSettings.ImplantPlanningMode || jaw == null) {
                return;
            }

            if(viewerObjectMouseColliders != null) {
                // Unlike visibility, which only touches the first scan, the collider state goes to
                // every DICOM scan.
                if(jaw.DicomHeadScans != null && jaw.DicomHeadScans.Count > 0 && viewerObjectMouseColliders.DicomObjectMouseCollider != null) {
                    foreach(DicomScan dicomScan in jaw.DicomHeadScans) {
                        dicomScan.IsMouseCollider = (MouseColliderState)viewerObjectMouseColliders.DicomObjectMouseCollider;
                    }
                }

                if(jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformation != null
                  && jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh != null && viewerObjectMouseColliders.DicomRegistrationMeshMouseCollider != null) {
                    jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh.IsMouseCollider = (MouseColliderState)viewerObjectMouseColliders.DicomRegistrationMeshMouseCollider;
                }
            }

            if(tptCollection != null) {
                foreach(ToothPart tp in jaw.AllParts) {
                    if(tp != null && !tp.IsDisposedViewerObject) {
                        // Parts not in the collection become disabled. A null collection leaves
                        // tooth-part colliders unchanged.
                        tp.IsMouseCollider = tptCollection.Contains(tp.PartType) ? MouseColliderState.always : MouseColliderState.disabled;
                    }
                }
            }
        }

        /// <summary>
        /// Manages the deletion of generated surgical guide output data in the corresponding project file (path from app.config ImplantPlanningProjectFilesFolder)
        /// for the current jaw, when a surgical guide process was progessed.
        /// </summary>
        /// <param name="jaw">The jaw related output data shall be deleted from project directory.</param>
        /// <param name="surgicalGuideToothPartTypesToBeDeleted">A cached collection of tooth part types that shall get deleted if jaw or/and <paramref name="deleteForThisJaw"></paramref>> got modified afterwards and produce outdated surgical guide data </param>
        /// <param name="deleteForThisJaw">
        /// Chooses whether outdated surgical guide progress data of jaw (one of possible simple jaw set) or both (global selection) shall be deleted
        /// <list type="bullet">
        ///   <item><term>Lower</term> - false</item>
        ///   <item><term>Upper</term> - false</item>
        ///   <item><term>Both</term>  - true</item>
        /// </list>
        /// </param>
        /// <param name="keepSurgicalGuideParts">Indicates whether all other surgical guide STL parts shall remain visible in surgical guide workflow but still preserving the progress too.</param>
        private static void DeleteSurgicalGuideProgress(Jaw jaw, ToothPartTypeCollection tptToBeDeleted, JawType deleteForThisJaw = JawType.both, bool keepSurgicalGuideParts = false)
        {
            if(jaw == null) {
                return;
            }

            // Output files are deleted before anything else and always, even when
            // keepSurgicalGuideParts is true; that flag only skips removing the parts. The call
            // takes no jaw argument, so it is not narrowed to deleteForThisJaw.
            SurgicalGuideOutputManager.Instance(jaw).DeleteSurgicalGuideOutputDataFromProjectDir();
            DentalProcessorInfo deleteReconstructionsForImplantPlanningProcessorInfo = new DentalProcessorInfo() { ProcessorType = "DentalProcessors.DeleteReconstructionsForImplantPlanningProcessor" };

            if(!keepSurgicalGuideParts) {
                bool deleteReconstructionsProcessorCreated = false;
                try {
                    // The deletion processor is instantiated by reflection from its type name, so
                    // renaming or moving that type only fails here at run time.
                    IProcessor mDeleteReconstructionsForImplantPlanningProcessor = (IProcessor)Activator.CreateInstance(deleteReconstructionsForImplantPlanningProcessorInfo.Type);
                    if(mDeleteReconstructionsForImplantPlanningProcessor != null) {
                        ((IDeleteReconstructionsForImplantPlanning)mDeleteReconstructionsForImplantPlanningProcessor).DeleteExistingSurgicalGuidePartsFromExternal(jaw, tptToBeDeleted, deleteForThisJaw);
                        // The flag is set only after the deletion call returns, so an exception
                        // thrown inside that call is handled the same way as a failed creation.
                        deleteReconstructionsProcessorCreated = true;
                    }
                }
                catch(Exception) {
                    deleteReconstructionsProcessorCreated = false;
                }
                if(!deleteReconstructionsProcessorCreated) {
                    // Without a debugger the failure is silent, and the caller carries on as if
                    // the parts had been deleted.
                    if(Debugger.IsAttached) {
                        throw new Exception("Could not create processor instance: DentalProcessors.DeleteReconstructionsForImplantPlanningProcessor");
                    }
                }
            }
        }

        /// <summary>
        /// Manages the generation of the SolverenMessage-Window that inquiries of the user's deletion criterion related to surgical guide output or parts that shall be deleted.
        /// </summary>
        /// <param name="jaw">The jaw that should be checked for (saved and shown to the user) surgical guide data.</param>
        /// <param name="tptToBeDeleted">The ToothPartTypeCollection containing everything from surgical guides that is following a designing step to simulate a suboptimal correction of the user in the system (This function can't erase any surgical guide related libraries!).</param>
        /// <param name="checkForThisJaw">Define if only specific jaw data or the whole jaw series should be checked for related folders.</param>
        /// <param name="keepSurgicalGuideParts">Declares if only output files shall be deleted or the surgical guide parts alters are preserved.</param>
        /// <returns><c>True</c> if all surgical guide data was successfully deleted, <c>false</c> if the pop-up question was answered with 'no' and the processor shall not progress.</returns>
        public static bool AskToDeleteSurgicalGuideDataFromWorkflow(Jaw jaw, ToothPartTypeCollection tptToBeDeleted, JawType checkForThisJaw = JawType.both, bool keepSurgicalGuideParts = false)
        {
            if(jaw == null) {
                // A null jaw counts as a refusal, so DeleteSurgicalGuideOutputFiles returns false
                // and the caller stops.
                return false;
            }

            bool deletionSynced = true;

            // throw message if there is a surgical guide output
            bool hasOutputFiles = false;
            bool hasRelatedToothParts = false;
            // Without any matching files or parts the method returns true without asking.
            if(HasSurgicalGuideDataFromWorkflow(jaw, tptToBeDeleted, checkForThisJaw, ref hasOutputFiles, ref hasRelatedToothParts)) {
                string message = ConfigBase.Translation["ImplantPlanningProcessorBase.CriticalModificationForcesDeletionOfSurgicalGuideData.Message3"];
                if(hasOutputFiles) {
                    // The dialog lists one file name per line, without the directory part of the
                    // path.
                    message = ConfigBase.Translation["ImplantPlanningProcessorBase.CriticalModificationForcesDeletionOfSurgicalGuideDataIncludingOutputFiles.Message3"];
                    foreach(string file in SurgicalGuideOutputManager.Instance(jaw).SurgicalGuideRelatedOutputFilesWithCompletePathUNC)
                        message = message + Environment.NewLine + Path.GetFileName(file);
                }

                // no message if user does not want to keep related steps to be deleted (here surgical guide parts)
                if(keepSurgicalGuideParts && !hasOutputFiles) {
                    return true;
                }

                // In ImplantPlanningDebugMode no dialog is shown and the deletion counts as
                // confirmed. Only an explicit Cancel result counts as a refusal.
                if(!Config.ApplicationSettings.ImplantPlanningDebugMode && SolverenMessageBox.Show(message,
                    ConfigBase.Translation["ImplantPlanningProcessorBase.CriticalModificationForcesDeletionOfSurgicalGuideData.Header"],
                    MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) {
                    deletionSynced = false;
                }
            }

            return deletionSynced;
        }

        /// <summary>
        /// Checks the condition of surgical guide files of the jaw and passes the result to the reference arguments.
        /// </summary>
        /// <param name="jaw">The jaw that should be checked for (saved and shown to the user) surgical guide data.</param>
        /// <param name="typesToBeChecked">The ToothPartTypeCollection containing everything from surgical guides that is following a designing step to simulate a suboptimal correction of the user in the system (This function can't erase any surgical guide related libraries!).</param>
        /// <param name="checkForThisJaw">Define if only specific jaw data or the whole jaw series should be checked for related folders.</param>
        /// <param name="hasOutputFiles">Gets <c>true</c> if jaw-related surgical guide output files exist.</param>
        /// <param name="hasRelatedToothParts">Gets <c>true</c> if jaw-related surgical guide parts exist</param>
        /// <returns><c>true</c> if either chosen output data <paramref name="hasOutputFiles"/> or surgical guide parts that resulted from previous workflow steps <paramref name="hasRelatedToothParts"/> exist.</returns>
        public static bool HasSurgicalGuideDataFromWorkflow(Jaw jaw, ToothPartTypeCollection typesToBeChecked, JawType checkForThisJaw, ref bool hasOutputFiles, ref bool hasRelatedToothParts)
        {
            if(jaw == null || jaw.ImplantPlanningData == null) {
                return false;
            }

            // The file list is read once, before the jaw cases are checked.
            List<string> surgicalGuideRelatedOutputFilesWithCompletePathUNC = SurgicalGuideOutputManager.Instance(jaw).SurgicalGuideRelatedOutputFilesWithCompletePathUNC;

            // Any other value, such as JawType.error, matches no case: both ref flags keep the
            // values the caller passed in and the result is built from them, so callers must pass
            // false to get a meaningful answer.
            switch(checkForThisJaw) {
                case JawType.upper:
                    // gets the global switch state whether 'both-jaws' series was selected or only a single jaw
                    hasOutputFiles = jaw.ImplantPlanningData.IsDualJawPlanning // dual jaw workflow
                        ? surgicalGuideRelatedOutputFilesWithCompletePathUNC.Any(file => file.Contains("-upperjaw"))
                        : surgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0;

                    // Does study contain relevant tooth parts?
                    hasRelatedToothParts = jaw.AllPartsOfTypes(typesToBeChecked).Any(tp => tp.IsUpper.GetValueOrDefault());
                    break;
                case JawType.lower:
                    // gets the global switch state whether 'both-jaws' series was selected or only a single jaw
                    hasOutputFiles = jaw.ImplantPlanningData.IsDualJawPlanning // dual jaw workflow
                        ? surgicalGuideRelatedOutputFilesWithCompletePathUNC.Any(file => file.Contains("-lowerjaw"))
                        : surgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0;

                    // Does study contain relevant tooth parts?
                    hasRelatedToothParts = jaw.AllPartsOfTypes(typesToBeChecked).Any(tp => tp.IsLower.GetValueOrDefault());
                    break;
                case JawType.both:
                    // With both jaws, any file or any part of the checked types counts.
                    hasOutputFiles = surgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0;

                    // Does study contain relevant tooth parts?
                    hasRelatedToothParts = jaw.AllPartsOfTypes(typesToBeChecked).Count > 0;
                    break;
            }
            return hasOutputFiles || hasRelatedToothParts;
        }

        /// <summary>
        /// Get the current InspectionModeState from the Jaw object
        /// </summary>
        /// <remarks>This is the method each secondary IProcessor must use instead of linking a global variable that is subject to global changes from other processors.</remarks>
        public InspectionModeState GetCurrentInspectionModeState(Jaw jaw)
        {
            // Unlike CurrentInspectionModeState, a missing jaw or planning data gives disable here
            // and ignores the start-in-inspection-mode setting.
            if(jaw == null || jaw.ImplantPlanningData == null) {
                return InspectionModeState.disable;
            }

            return jaw.ImplantPlanningData.CurrentInspectionModeState;
        }

        #endregion //Methods

        /// <summary>
        /// Can be overriden to clean up IO managers or other resources before writing protected ImplantPlanning resources.
        /// </summary>
        public virtual void CleanupOutputDataManagers()
        {}
    }
}
