/*
 * Base class for processors that run inside implant planning mode. PrepareAction checks that a
 * jaw, applicable teeth, a scene and, if required, loaded DICOM data exist. It then sets up the
 * jaw ridge controller, DICOM visualization limits, the stored or default view arrangement, preset
 * buttons, visibilities and mouse colliders from the protected virtual defaults that derived
 * processors override. ShutDownImplantProcessor undoes most of that setup and relies on
 * _priorDicomVisualizationMode, which PrepareAction records, so PrepareAction must run first for
 * the DICOM mode to be restored. The static helpers delete planning and surgical guide output
 * after asking the user, and report refusal or failure by returning false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using static DentalConfig.Utils.FileUtil;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib.ImplantPlanning;
using DentalHelperLib.SurgicalGuide;
using Alphaleonis.Win32.Filesystem;
using DentalData.ControlAdmin;
using DentalConfig;
using DentalHelperLib.TSI;

namespace DentalHelperLib
{
    /// <summary>
    /// Derived processors change behaviour mainly by overriding the virtual default properties
    /// below. PrepareAction reads each of them during a run, so an override that builds a new
    /// object gives a fresh instance on every step start.
    /// </summary>
    public abstract class ImplantPlanningProcessorBase : IProcessor
    {
        //fields
        public bool UserViewArrangementLoaded = false;
        public override bool IsAvailableInImplantPlanning => true;

        public override bool IsAvailableInSurgicalGuideStandaloneMode => false;

        /// <summary>
        /// When true, DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically runs the
        /// full confirmation and deletion flow. When false, that method returns true and touches no
        /// files.
        /// </summary>
        public virtual bool IsCriticallyInfluencingOutputData => true;
        /// <summary>
        /// Derived processors returning false skip the arrangement file in PrepareAction, and
        /// UserViewArrangementLoaded keeps whatever value it already had.
        /// </summary>
        protected virtual bool LoadImplantPlanningViewUserArrangementsInBaseClass => true;

        /// <summary>
        /// Handed to the output manager's confirmation question as the flag that lets the user keep
        /// files instead of deleting them.
        /// </summary>
        public virtual bool UserMayKeepOutputData => false;
        /// <summary>
        /// Yields the first DICOM head scan of the current jaw, or null when there is no jaw or the
        /// jaw has no scans. GetJaw is called again on each access, so the result follows the
        /// current jaw.
        /// </summary>
        public DicomScan DicomObject
        {
            get
            {
                if (GetJaw() == null || GetJaw().DicomHeadScans.Count == 0)
                    return null;

                return GetJaw().DicomHeadScans[0];
            }
        }
        /// <summary>
        /// Bit mask compared with DicomVisualizationRestrictions.NoRestrictions. With that value,
        /// RestrictDicomVisualizationMode only records the prior mode and disables nothing.
        /// </summary>
        protected virtual int DisabledDicomVisualizationTypes => DicomVisualizationRestrictions.NoRestrictions;
        /// <summary>
        /// Fallback used by SetImplantPlanningViewUserArrangementsFromFile when no usable stored
        /// arrangement exists. Null leaves the current preset unchanged.
        /// </summary>
        protected virtual ImplantPlanningVisualizationPreset DefaultVisualizationPreset => null;
        /// <summary>
        /// Passed along as the mode to fall back to when DisabledDicomVisualizationTypes disables
        /// some modes.
        /// </summary>
        protected virtual VoxelationObject.VisualizationMode DefaultVisualizationType => VoxelationObject.VisualizationMode.IsoSurface;
        /// <summary>
        /// Null leaves every tooth part's Visible flag as it is. Secondary view copies are still
        /// synced to the parts' current flags.
        /// </summary>
        protected virtual ToothPartTypeCollection DefaultToothPartVisibilities => null;
        /// <summary>
        /// Upper or Lower hides listed parts of teeth on the opposite jaw. For implant labels and
        /// direction objects, only implants whose jaw type is Both or equals this value stay
        /// visible.
        /// </summary>
        public virtual JawType DefaultJawTypeForVisibleToothParts => JawType.Unidentified;
        /// <summary>
        /// Null skips the whole block that sets DICOM, registration mesh, panoramic curve, implant
        /// label, direction, markup and stipple settings.
        /// </summary>
        protected virtual ViewerObjectVisibilities DefaultViewerObjectVisibilities => null;
        /// <summary>
        /// Null leaves tooth part collider states untouched. Otherwise, listed part types become
        /// Always colliders and every other part becomes Never.
        /// </summary>
        protected virtual ToothPartTypeCollection DefaultToothPartMouseColliders => null;
        protected virtual ViewerObjectMouseColliders DefaultViewerObjectMouseColliders => null;
        /// <summary>
        /// When true, PrepareAction refuses to run unless ImplantPlanningHelper reports that DICOM
        /// data is available and loaded.
        /// </summary>
        protected virtual bool DicomObjectRequiredForProcessor => true;
        /// <summary>
        /// Surgical guide design parts minus library parts, so library parts survive a deletion
        /// caused by a critical change.
        /// </summary>
        protected virtual ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted => ToothPartTypeCollection.SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor.Minus(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts);

        /// <summary>
        /// Exposes the protected virtual set to outside callers, so they see the concrete
        /// processor's override.
        /// </summary>
        public ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeletedInstance => SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted;
        /// <summary>
        /// When true, PrepareAction ends with a check that the applicable teeth belong to a single
        /// jaw.
        /// </summary>
        protected virtual bool ProcessorNeedsToRunOnSingleJaw => false;
        public InspectionModeState CurrentInspectionModeState
        {
            get
            {
                // Without a jaw or planning data there is nothing to store the state in. The
                // getter derives a state from the application setting, and the setter discards the
                // value.
                if ((GetJaw() == null) || (GetJaw().ImplantPlanningData == null))
                {
                    // Example: no planning data and StartImplantPlanningInInspectionMode true
                    // gives PermanentInspectionModeWithoutEssentialLicense; with the setting false
                    // the result is PermanentlyDisabled.
                    if (ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode)
                    {
                        return InspectionModeState.PermanentInspectionModeWithoutEssentialLicense;
                    }
                    else
                    {
                        return InspectionModeState.PermanentlyDisabled;
                    }
                }

                return GetJaw().ImplantPlanningData.CurrentInspectionModeState;
            }

            set
            {
                if ((GetJaw() == null) || (GetJaw().ImplantPlanningData == null))
                    return;

                GetJaw().ImplantPlanningData.CurrentInspectionModeState = value;

            }
        }
        /// <summary>
        /// Returns a new empty list on each access. PrepareAction only changes the main window
        /// preset buttons when an override returns at least one preset.
        /// </summary>
        protected virtual List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets => new List<ImplantPlanningVisualizationPreset>();

        /// <summary>
        /// Written through a ref parameter in PrepareAction and read back in
        /// ShutDownImplantProcessor. If no DICOM scan existed or planning mode was off, it stays
        /// Unknown, and the restore step then keeps the scan's current mode.
        /// </summary>
        VoxelationObject.VisualizationMode _priorDicomVisualizationMode = VoxelationObject.VisualizationMode.Unknown;

        /// <summary>
        /// When false, FinalizeAction does not store the current preset as this processor's
        /// arrangement.
        /// </summary>
        public bool SaveUserViewArrangementForWholeStep = true;
        //methods
        public override void PrepareAction()
        {
            // If any precondition fails, the method throws while a debugger is attached and
            // otherwise returns quietly. In the quiet case base.PrepareAction and every later
            // setup step are skipped.
            if (GetJaw() == null || ApplicableTeeth.Count == 0 || GetScene() == null || (DicomObjectRequiredForProcessor && !ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded()))
            {
                if (Debugger.IsAttached)
                    throw new Exception("PrepareAction called but essential preconditions not fulfilled.");
                else
                    return;
            }

            base.PrepareAction();

            // Outside the inspection state without license, any live jaw ridge controller is
            // disposed and the DICOM scan is pinned. In that inspection state, every processor
            // except the jaw ridge definition processor disposes the controller and turns off
            // automatic panoramic curve detection in the top view.
            if (CurrentInspectionModeState != InspectionModeState.PermanentInspectionModeWithoutEssentialLicense)
            {
                if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                {
                    // Flag cleared, controller disposed, static reference nulled, so later null
                    // checks see no controller. ShutDownImplantProcessor sets the flag back to
                    // null and recreates the controller if required.
                    ImplantPlanningHelper.AllowJawRidgeModification = false;
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.Dispose();
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                }

                // Keeps the scan from being unloaded while this processor runs and records its
                // series UID in the planning data.
                DisableUnloadingDicomData(GetJaw(), DicomObject);
            }
            else
            {
                // Exact string match on the processor name. The jaw ridge definition processor
                // keeps its controller and top view menu items.
                if (ProcessorName != "DentalProcessors.JawRidgeDefinitionProcessor")
                {
                    if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                    {
                        ImplantPlanningHelper.AllowJawRidgeModification = false;
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.Dispose();
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                    }

                    // Only the first top view found is changed; the loop stops there.
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (ipv.ImplantPlanningViewType == ImplantPlanningViewType.Top)
                        {
                            ipv.AutomaticPanoramicCurveDetection = false;
                            ipv.RemoveJawRidgeSplineCurveControllerMenuItems();
                            break;
                        }
                    }
                }
            }
            // Runs on every path that passed the guard. It stores the scan's mode before any
            // restriction into _priorDicomVisualizationMode for ShutDownImplantProcessor to
            // restore.
            RestrictDicomVisualizationMode(
                DicomObject,
                DisabledDicomVisualizationTypes,
                DefaultVisualizationType,
                ref _priorDicomVisualizationMode);


            if (LoadImplantPlanningViewUserArrangementsInBaseClass)
            {
                UserViewArrangementLoaded = SetImplantPlanningViewUserArrangementsFromFile(ProcessorName, DefaultVisualizationPreset);
            }

            // Read once into a local because the default property builds a new list on each
            // access.
            List<ImplantPlanningVisualizationPreset> presets = DefaultArrangementPresets;
            if (presets.Count > 0)
            {
                // If the main window does not implement the interface, the buttons are left as
                // they are.
                IDentalCADWindow MainWindow = Application.Current.MainWindow as IDentalCADWindow;

                if (MainWindow != null)
                    MainWindow.ChangeImplantPlanningPresetButtonsContentAndBehaviour(presets);
            }

            // Visibilities and colliders are applied after the arrangement is chosen, using the
            // processor's virtual defaults.
            ApplyViewerObjectVisibilityForProcessor(GetJaw(), DefaultToothPartVisibilities, DefaultViewerObjectVisibilities, DefaultJawTypeForVisibleToothParts);
            ApplyViewerObjectMouseColliderStateForProcessor(GetJaw(), DefaultToothPartMouseColliders, DefaultViewerObjectMouseColliders);

            if (ProcessorNeedsToRunOnSingleJaw)
                ImplantPlanningHelper.SanityCheckIfProcessorIsRunningForOneJawOtherwiseExceptionWithAttachedDebugger(GetType().ToString(), ApplicapleTeethAreLowerOrUpper);
        }

        public override void FinalizeAction()
        {
            // Saves only when the setting is on, secondary views are allowed and
            // SaveUserViewArrangementForWholeStep is true. The save happens before
            // base.FinalizeAction runs.
            if (ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews && SaveUserViewArrangementForWholeStep)
            {
                ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(ProcessorName, ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset);
            }

            base.FinalizeAction();
        }

        /// <summary>
        /// Returns true only when a stored arrangement was applied. A jaw with imported planning
        /// that has precise registration returns false at once, without reading the file or
        /// changing the preset.
        /// </summary>
        public static bool SetImplantPlanningViewUserArrangementsFromFile(string ProcessorName, ImplantPlanningVisualizationPreset DefaultVisualizationPreset)
        {
            if (ImplantPlanningHelper.Jaw != null)
            {
                if (ImplantPlanningHelper.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true)
                {
                    return false;
                }
            }

            bool ArrangementFromFileIsLoaded = false;

            // Re-reads the file on every call, so entries reflect the last saved state.
            ImplantPlanningHelper.ImplantPlanningViewUserArrangements.ReadFromFile();

            ImplantPlanningHelper.ImplantPlanningViewUserArrangement userarr = null;

            // Picks the first entry whose DentalProcessorUsed equals the name, using
            // case-sensitive string.Equals.
            if (ImplantPlanningHelper.ImplantPlanningViewUserArrangements.Entries != null &&
                ImplantPlanningHelper.ImplantPlanningViewUserArrangements.Entries.Any(e => e.DentalProcessorUsed.Equals(ProcessorName)))
            {
                userarr = ImplantPlanningHelper.ImplantPlanningViewUserArrangements.Entries.Where(e => e.DentalProcessorUsed.Equals(ProcessorName)).FirstOrDefault();

                // An entry without a main viewer flag takes it from the default preset, or true
                // when there is none. The value is written into the entry, so the .Value read
                // below has a value.
                if (userarr.isMainViewerOpened == null)
                    userarr.isMainViewerOpened = DefaultVisualizationPreset?.IsMainViewerOpened ?? true;
            }

            // The stored arrangement is used only if secondary views are allowed and DICOM data is
            // loaded. Otherwise the default preset applies, and a null default keeps the current
            // preset.
            if (userarr != null && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
            {
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = new ImplantPlanningVisualizationPreset(userarr.openedViews, userarr.usedArrangement, userarr.viewToFocus, null, userarr.isMainViewerOpened.Value);
                ArrangementFromFileIsLoaded = true;
            }
            else
            {
                if (DefaultVisualizationPreset != null)
                {
                    ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = DefaultVisualizationPreset;
                }
            }

            return ArrangementFromFileIsLoaded;
        }

        /// <summary>
        /// Overridden to do nothing, so implant planning processors are not marked as used through
        /// this call.
        /// </summary>
        public override void MarkProcessorUsed()
        {
            return;
        }

        /// <summary>
        /// Reverses PrepareAction: restores the DICOM mode, shows parts without a type filter,
        /// makes everything clickable, runs the cleanup hook, re-enables the jaw ridge controller
        /// and resets the preset buttons.
        /// </summary>
        public virtual void ShutDownImplantProcessor()
        {
            ResetAndRestoreDicomVisualizationModeProperties(
                DicomObject,
                _priorDicomVisualizationMode
                );
            // With a null part collection no part visibility changes, but secondary views are
            // still synced to each part's Visible flag.
            ApplyViewerObjectVisibilityForProcessor(
                GetJaw(),
                null);
            // Every tooth part, and every non-text viewer object with a visibility group, becomes
            // an Always collider.
            ResetMouseCollidersToAlways(
                GetJaw(),
                GetScene());

            // Hook for derived processors; empty by default.
            CleanupOutputDataManagers();

            // Set to null rather than false before the controller is initialised again.
            ImplantPlanningHelper.AllowJawRidgeModification = null;
            ImplantPlanningHelper.InitImplantJawRidgeSplineCurveControllerIfRequired();

            IDentalCADWindow MainWindow = Application.Current.MainWindow as IDentalCADWindow;

            if (MainWindow != null)
            {
                // Puts the main window back on the default preset button set, replacing any
                // presets installed by PrepareAction.
                MainWindow.ChangeImplantPlanningPresetButtonsContentAndBehaviour(ImplantPlanningVisualizationPresetSet.DefaultMainWindowPresetButtonsSet4);
            }
        }

        /// <summary>
        /// No-op outside planning mode or with a null jaw or scan. The series UID is added only if
        /// it is not already listed, so repeated calls do not duplicate it.
        /// </summary>
        public static void DisableUnloadingDicomData(Jaw jaw, DicomScan dicomScan)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || dicomScan == null || jaw == null)
                return;

            dicomScan.DisableUnloadingThisObject = true;

            if (dicomScan.DisableUnloadingThisObject &&
                jaw.ImplantPlanningData != null &&
                !jaw.ImplantPlanningData.UsedDicomSeriesUID.Contains(dicomScan.LoadedSeriesUID))
            {
                jaw.ImplantPlanningData.UsedDicomSeriesUID.Add(dicomScan.LoadedSeriesUID);
            }
        }

        /// <summary>
        /// Returns false only when a critical processor's deletion was cancelled or failed. Every
        /// other case returns true.
        /// </summary>
        public bool DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically()
        {
            if (IsCriticallyInfluencingOutputData)
            {
                if (!DeleteImplantPlanningOutputData(
                    GetJaw(),
                    UserMayKeepOutputData,
                    SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
                    ))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false when the user declines or when deletion throws, which also shows an error
        /// message. Returns true after deleting, including when there was nothing to ask about.
        /// </summary>
        public static bool DeleteSurgicalGuideOutputFiles(
            Jaw jaw,
            ToothPartTypeCollection tptc,
            JawType checkForThisJaw = JawType.Both,
            bool keepSurgicalGuideParts = false)
        {
            // True when no data was found, when parts are kept and no output files exist, in debug
            // mode, or when the user chose OK.
            if (AskToDeleteSurgicalGuideDataFromWorkflow(jaw,
                tptc,
                checkForThisJaw,
                keepSurgicalGuideParts))
            {
                try
                {
                    DeleteSurgicalGuideProgress(jaw, tptc, checkForThisJaw, keepSurgicalGuideParts);
                }
                catch (Exception)
                {
                    ExoMessageBox.Show(ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Message"], ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Header"]);
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true without doing anything outside planning mode, with a null jaw, or for
        /// imported planning with precise registration. Otherwise it asks, deletes, updates
        /// approval and then handles surgical guide data for the jaw selected for planning.
        /// </summary>
        public static bool DeleteImplantPlanningOutputData(Jaw jaw, bool UserMayKeepFiles = false, ToothPartTypeCollection tptToBeDeleted = null)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || jaw == null || jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true)
                return true;

            ImplantPlanningOutputDataManager outputManager = ImplantPlanningOutputDataManager.Instance(jaw);
            try
            {
                // Three-way answer: true deletes the files, false keeps them and continues, and
                // null means the user aborted, so the method returns false.
                bool? DeleteOutputFiles = outputManager.AskToDeletePlanningRelatedOutputFilesFromProjectDir(UserMayKeepFiles);

                if (DeleteOutputFiles.HasValue && DeleteOutputFiles.Value)
                    outputManager.DeletePlanningRelatedOutputFilesFromProjectDir();
                else if (!DeleteOutputFiles.HasValue)
                    return false;

                // Approval is cleared only when no planning files remain. If the user kept the
                // files, the planning stays approved.
                if (jaw?.ImplantPlanningData != null && !outputManager.ProjectDirectoryContainsPlanningFiles)
                    jaw.ImplantPlanningData.PlanningIsApproved = false;

                // Surgical guide data is checked and deleted only for the jaw selected for
                // planning, using the given part types.
                if (!DeleteSurgicalGuideOutputFiles(
                    jaw,
                    tptToBeDeleted,
                    jaw.ImplantPlanningData.SelectedJawForPlanning))
                {
                    return false;
                }

            }
            catch (ImplantPlanningHelper.ProjectDirectoryNotFoundException e)
            {
                // With a debugger attached, the exception is rethrown as a plain Exception
                // carrying only the message. Otherwise the user sees the project directory with
                // its UNC marker removed.
                if (Debugger.IsAttached)
                {
                    throw new Exception(e.Message);
                }

                ExoMessageBox.Show(ConfigBase.Translation.StringFormat("ImplantPlanningInfoGenerationProcessorControl.ProjectDirectoryNotFound.Description", FileIOLongPath.RemoveUNCMarker(outputManager.ProjectDirUNC)),
                ConfigBase.Translation["ImplantPlanningInfoGenerationProcessor.ProjectDirectoryNotFound.Title"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
                );
                return false;
            }
            catch (ImplantPlanningHelper.FailedDeletionOfOutputFileException e)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception(e.Message);
                }

                // Builds a bullet list from the shared list of files that could not be deleted.
                // Two files a and b give "•a", newline, "•b", newline.
                string notDeletedFiles = string.Empty;
                ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.ForEach(fileName => notDeletedFiles += '•' + fileName + Environment.NewLine);
                ExoMessageBox.Show(ConfigBase.Translation.StringFormat("ImplantPlanning.DeletionOfGeneratedOutputDataFailed.Description", notDeletedFiles),
        ConfigBase.Translation["ImplantPlanning.DeletionOfGeneratedOutputDataFailed.Title"],
        MessageBoxButton.OK,
        MessageBoxImage.Error
        );
                return false; //Abort implant workflow step.
            }
            catch (Exception)
            {
                // Any other failure shows a generic message and aborts with false.
                ExoMessageBox.Show(ConfigBase.Translation["ImplantPlanningProcessorBase.DeleteOutputDataFailed.Message"], ConfigBase.Translation["ImplantPlanningProcessorBase.DeleteOutputDataFailed.Header"]);

                return false;
            }
            finally
            {
                // The finally block runs on every exit, including returns from the catch blocks
                // and debugger rethrows, so warning indicators are always refreshed.
                IDentalCADWindow dentalCADWindow = Application.Current.MainWindow as IDentalCADWindow;
                if (dentalCADWindow != null)
                    dentalCADWindow.UpdateWarningIndicatorsInOpenScreenshotImageEditor();
            }

            return true;
        }

        public static void ResetMouseCollidersToAlways(Jaw jaw, Scene scene)
        {
            // No-op outside planning mode or when the jaw or scene is null.
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || jaw == null || scene == null)
                return;


            foreach (ToothPart tp in jaw.AllParts)
            {
                tp.IsMouseCollider = MouseColliderState.Always;
            }


            //Only Viewer objeccts in scene port
            foreach (ViewerObject vo in scene.ViewerObjects)
            {
                // Only scene objects that have a visibility group name and are not text objects
                // are reset.
                if (vo.VisibilityGroupName != null && !(vo is TextObject))
                {
                    vo.IsMouseCollider = MouseColliderState.Always;
                }
            }
        }

        public static void RestrictDicomVisualizationMode(
            DicomScan dobj,
            int _DisabledDicomVisualizationTypes,
            VoxelationObject.VisualizationMode _DefaultVisualisationType,
            ref VoxelationObject.VisualizationMode priorDicomVisualizationMode
            )
        {
            // Outside planning mode or with a null scan, the ref value is left untouched, so the
            // caller's Unknown stays Unknown.
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || dobj == null)
                return;

            // Recorded before any restriction, so the mode the user had is what gets restored
            // later.
            priorDicomVisualizationMode = dobj.VisualizationType;

            if (_DisabledDicomVisualizationTypes != DicomVisualizationRestrictions.NoRestrictions)
            {
                DicomHelper.SetDisabledDicomVisualizationModes(dobj, _DisabledDicomVisualizationTypes, _DefaultVisualisationType);
            }
        }

        public static void ResetAndRestoreDicomVisualizationModeProperties(
            DicomScan dobj,
            VoxelationObject.VisualizationMode voviz
            )
        {
            // Restrictions are reset first, then the mode is restored. An Unknown value keeps
            // whatever mode the scan now has.
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || dobj == null)
                return;

            DicomHelper.ResetDicomVisualizationModes(dobj);

            if (voviz != VoxelationObject.VisualizationMode.Unknown)
                dobj.VisualizationType = voviz;
        }

        /// <summary>
        /// Forwards with a fresh ViewerObjectVisibilities and Unidentified, so parts of both jaws
        /// stay visible.
        /// </summary>
        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                return;

            ApplyViewerObjectVisibilityForProcessor(jaw, tptCollection, new ViewerObjectVisibilities(), JawType.Unidentified);
        }

        /// <summary>
        /// Forwards with Unidentified as the jaw filter.
        /// </summary>
        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection, ViewerObjectVisibilities viewerObjectVisibilities)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                return;

            ApplyViewerObjectVisibilityForProcessor(jaw, tptCollection, viewerObjectVisibilities, JawType.Unidentified);
        }

        /// <summary>
        /// Null visibilities skip the object block, and a null part collection skips the part
        /// filtering. Secondary view syncing always runs for each live part.
        /// </summary>
        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection, ViewerObjectVisibilities viewerObjectVisibilities, JawType applicableJawForToothPartVisibilities)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || jaw == null)
                return;


            //Additional styles and visualization properties
            if (jaw.ImplantPlanningData != null && viewerObjectVisibilities != null)
            {
                // Only the first head scan's visibility is set. Nullable fields without a value
                // leave the matching property unchanged.
                if (jaw.DicomHeadScans.Count > 0 && viewerObjectVisibilities.DicomObjectVisible.HasValue)
                    jaw.DicomHeadScans[0].Visible = viewerObjectVisibilities.DicomObjectVisible.Value;

                if (jaw.ImplantPlanningData.RegistrationInformation != null)
                {
                    if (jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh != null && viewerObjectVisibilities.DicomRegistrationMeshVisible.HasValue)
                        jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh.Visible = viewerObjectVisibilities.DicomRegistrationMeshVisible.Value;
                }

                if (jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null)
                {
                    if (viewerObjectVisibilities.PanoramicCurveVisible.HasValue)
                        jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.Visible = viewerObjectVisibilities.PanoramicCurveVisible.Value;
                }

                if (jaw.ImplantPlanningData.ImplantTextObjects != null)
                {
                    foreach (KeyValuePair<PlanningImplant, TextObject> impTextobj in jaw.ImplantPlanningData.ImplantTextObjects)
                    {
                        // Unlike the other fields, a null ImplantTextObjectsVisible hides every
                        // label. Example: filter Upper and an implant of type Lower makes its
                        // label hidden even when the flag is true.
                        bool show = impTextobj.Key.JawType == JawType.Both || impTextobj.Key.JawType == applicableJawForToothPartVisibilities;
                        impTextobj.Value.Visible = viewerObjectVisibilities.ImplantTextObjectsVisible == true && show;
                    }
                }

                if (jaw.ImplantPlanningData.ImplantDirectionObjects != null)
                {
                    foreach (KeyValuePair<PlanningImplant, CanvasObject> impDirObjs in jaw.ImplantPlanningData.ImplantDirectionObjects)
                    {
                        bool show = impDirObjs.Key.JawType == JawType.Both || impDirObjs.Key.JawType == applicableJawForToothPartVisibilities;
                        impDirObjs.Value.Visible = viewerObjectVisibilities.ImplantDirectionObjectsVisible == true && show;
                    }

                    // Secondary views are refreshed once, after all direction objects are updated.
                    ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
                }

                if (jaw.MarkupObjects != null && viewerObjectVisibilities.DentalMarkupObjectsVisible.HasValue)
                {
                    foreach (DentalMarkupObject markupObject in jaw.MarkupObjects)
                    {
                        markupObject.Visible = viewerObjectVisibilities.DentalMarkupObjectsVisible.Value;
                    }
                }

                if (jaw.DicomHeadScans.Count > 0 && viewerObjectVisibilities.ShowDicomInStippleAlpha.HasValue)
                    jaw.DicomHeadScans[0].StippleAlpha = viewerObjectVisibilities.ShowDicomInStippleAlpha.Value;
            }

            //Tooth part visibilities
            foreach (ToothPart tp in jaw.AllParts)
            {
                // Null and disposed parts are skipped entirely, including secondary view syncing.
                if (tp == null || tp.IsDisposedViewerObject)
                    continue;

                if (tptCollection != null)
                {
                    // Example: filter Lower and an upper tooth's listed part is first made
                    // visible, then hidden by the next check.
                    tp.Visible = tptCollection.Contains(tp.PartType);

                    if (tp.Visible && tp.Tooth != null && ((tp.Tooth.IsUpper == true && applicableJawForToothPartVisibilities == JawType.Lower) || (tp.Tooth.IsLower == true && applicableJawForToothPartVisibilities == JawType.Upper)))
                    {
                        tp.Visible = false;
                    }
                }

                // Secondary view copies of allowed part types mirror the part's final Visible flag
                // in every open planning view.
                if (ToothPartTypeCollection.AllowedInImplantPlanningsSecondaryViews.Contains(tp.PartType))
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (ipv.GetSecondary(tp) != null)
                            ipv.GetSecondary(tp).Visible = tp.Visible;
                    }
                }
            }
        }

        protected static void ApplyViewerObjectMouseColliderStateForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                return;

            // Forwards with a fresh ViewerObjectMouseColliders.
            ApplyViewerObjectMouseColliderStateForProcessor(jaw, tptCollection, new ViewerObjectMouseColliders());
        }

        protected static void ApplyViewerObjectMouseColliderStateForProcessor(Jaw jaw, ToothPartTypeCollection tptCollection, ViewerObjectMouseColliders viewerObjectMouseColliders)
        {
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode || jaw == null)
                return;



            if (viewerObjectMouseColliders != null)
            {
                // The DICOM collider setting applies to every head scan, whereas visibility only
                // touches the first.
                if (jaw.DicomHeadScans != null && jaw.DicomHeadScans.Count > 0 && viewerObjectMouseColliders.DicomObjectMouseCollider != null)
                {
                    foreach (DicomScan dicomObj in jaw.DicomHeadScans)
                    {
                        dicomObj.IsMouseCollider = viewerObjectMouseColliders.DicomObjectMouseCollider.Value;
                    }
                }

                if (jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformation != null && jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh != null && viewerObjectMouseColliders.DicomRegistrationMeshMouseCollider.HasValue)
                    jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMesh.IsMouseCollider = viewerObjectMouseColliders.DicomRegistrationMeshMouseCollider.Value;
            }

            if (tptCollection != null)
            {
                foreach (ToothPart tp in jaw.AllParts)
                {
                    if (tp == null || tp.IsDisposedViewerObject)
                        continue;

                    // Each live part is set explicitly, so parts not listed lose mouse
                    // interaction.
                    tp.IsMouseCollider = tptCollection.Contains(tp.PartType) ? MouseColliderState.Always : MouseColliderState.Never;
                }
            }
        }

         /// <summary>
         /// Always deletes the output files from the project directory. Unless parts are kept, it
         /// then creates the delete processor by type name and removes the parts for the given jaw.
         /// If creating or casting the processor fails, a debugger attached throws; otherwise the
         /// failure is ignored.
         /// </summary>
         static void DeleteSurgicalGuideProgress(Jaw jaw,
            ToothPartTypeCollection tptToBeDeleted,
            JawType deleteForThisJaw = JawType.Both,
            bool keepSurgicalGuideParts = false)
        {
            if (jaw == null)
                return;
            SurgicalGuideOutputManager soManager = SurgicalGuideOutputManager.Instance(jaw);

            soManager.DeleteSurgicalGuideOutputDataFromProjectDir();

            DentalProcessorInfo dpInfoSGParts = new DentalProcessorInfo();
            dpInfoSGParts.ProcessorType = "DentalProcessors.DeleteReconstructionsForImplantPlanningProcessor";

            if(!keepSurgicalGuideParts)
            {
                bool deleteType = false;
                try
                {
                    // The type is resolved from the ProcessorType string through
                    // DentalProcessorInfo.Type and created by reflection.
                    IProcessor deleteSGPartsForIp = (IProcessor)Activator.CreateInstance(dpInfoSGParts.Type);

                    if (deleteSGPartsForIp != null)
                    {
                        ((IDeleteReconstructionsForImplantPlanning)deleteSGPartsForIp).DeleteExistingSurgicalGuidePartsFromExternal(jaw, tptToBeDeleted, deleteForThisJaw);
                        deleteType = true;
                    }
                }
                catch (Exception)
                {
                    deleteType = false;
                }

                if (!deleteType)
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Could not create processor instance: " + dpInfoSGParts.ProcessorType);
                }
            }
        }
    
        /// <summary>
        /// Returns false for a null jaw or when the user cancels. Returns true when no surgical
        /// guide data exists, so callers then go ahead with deletion.
        /// </summary>
        public static bool AskToDeleteSurgicalGuideDataFromWorkflow(
            Jaw jaw,
            ToothPartTypeCollection tptToBeDeleted, 
            JawType checkForThisJaw = JawType.Both, 
            bool keepSurgicalGuideParts = false)
        {
            if (jaw == null)
                return false;

            bool deleteSGOutputData = true;
            bool hasOutputFiles = false;
            bool hasRelatedToothParts = false;

            //check if there is any surgical guide related workflow progress
            if (HasSurgicalGuideDataFromWorkflow(jaw, tptToBeDeleted, checkForThisJaw, ref hasOutputFiles, ref hasRelatedToothParts))
            {
                // The default message is used for tooth parts only. With output files, it switches
                // to a variant that lists each file name on its own line.
                string problemContext = ConfigBase.Translation["ImplantPlanningProcessorBase.CriticalModificationForcesDeletionOfSurgicalGuideData.Message3"];

                if (hasOutputFiles)
                {
                    problemContext = ConfigBase.Translation["ImplantPlanningProcessorBase.CriticalModificationForcesDeletionOfSurgicalGuideDataIncludingOutputFiles.Message3"];

                    foreach (string outputFilePath in SurgicalGuideOutputManager.Instance(jaw).SurgicalGuideRelatedOutputFilesWithCompletePathUNC)
                    {
                        problemContext += Environment.NewLine + Path.GetFileName(outputFilePath);
                    }
                }

                // Keeping parts with no output files means nothing needs confirming, so the prompt
                // is skipped.
                if (keepSurgicalGuideParts && !hasOutputFiles)
                {
                    return true;
                }

                // Debug mode skips the prompt. Only a Cancel result blocks the deletion.
                if (!(DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode) && (MessageBoxResult.Cancel == ExoMessageBox.Show(problemContext, ConfigBase.Translation["ImplantPlanningProcessorBase.CriticalModificationForcesDeletionOfSurgicalGuideData.Header"], MessageBoxButton.OKCancel)))
                {
                    deleteSGOutputData = false;
                }
            }
            return deleteSGOutputData;
        }

        /// <summary>
        /// Each ref flag is overwritten for Upper, Lower and Both. For any other jaw type both
        /// flags keep the caller's values, and the result reflects those values.
        /// </summary>
        public static bool HasSurgicalGuideDataFromWorkflow(Jaw jaw, ToothPartTypeCollection typesToBeChecked, JawType checkForThisJaw, ref bool hasOutputFiles, ref bool hasRelatedToothParts)
        {
            if (jaw == null || jaw.ImplantPlanningData == null)
                return false;

            List<string> sgRelatedOutputFiles = SurgicalGuideOutputManager.Instance(jaw).SurgicalGuideRelatedOutputFilesWithCompletePathUNC;

            switch (checkForThisJaw)
            {
                case JawType.Upper:
                    // In dual-jaw planning only file paths containing "-upperjaw" count. In
                    // single-jaw planning any surgical guide output file counts.
                    hasOutputFiles = jaw.ImplantPlanningData.IsDualJawPlanning ? sgRelatedOutputFiles.Any(file => file.Contains("-upperjaw")) : sgRelatedOutputFiles.Count > 0;
                    hasRelatedToothParts = jaw.AllPartsOfTypes(typesToBeChecked).Any(tp => tp.IsUpper.GetValueOrDefault(false));
                    break;

                case JawType.Lower:
                    // Example: dual-jaw planning whose only file path contains "-upperjaw" gives
                    // hasOutputFiles false for Lower.
                    hasOutputFiles = jaw.ImplantPlanningData.IsDualJawPlanning ? sgRelatedOutputFiles.Any(file => file.Contains("-lowerjaw")) : sgRelatedOutputFiles.Count > 0;
                    hasRelatedToothParts = jaw.AllPartsOfTypes(typesToBeChecked).Any(tp => tp.IsLower.GetValueOrDefault(false));
                    break;

                case JawType.Both:
                    hasOutputFiles = sgRelatedOutputFiles.Count > 0;
                    hasRelatedToothParts = jaw.AllPartsOfTypes(typesToBeChecked).Count > 0;
                    break;
            }

            return (hasOutputFiles || hasRelatedToothParts);
        }


        /// <summary>
        /// Unlike CurrentInspectionModeState, a missing jaw or planning data gives
        /// PermanentlyDisabled without consulting the application setting.
        /// </summary>
        public InspectionModeState GetCurrentInspectionModeState(Jaw jaw)
        {
            if (jaw == null || jaw.ImplantPlanningData == null)
                return InspectionModeState.PermanentlyDisabled;

            return jaw.ImplantPlanningData.CurrentInspectionModeState;
        }

        /// <summary>
        /// Called by ShutDownImplantProcessor; derived processors override it to release their
        /// output data managers.
        /// </summary>
        public virtual void CleanupOutputDataManagers()
        {
        }
    }
}
