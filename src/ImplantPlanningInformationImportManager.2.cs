/*
 * Imports an implant planning information file, which is deserialized XML, into an existing jaw
 * and scene through one lazily created shared instance. Callers first find candidate files in the
 * project folder, optionally filtered by project GUID, and load them. They then validate each file
 * with the checks that return an ImportStates value, collect library availability states, and
 * update the jaw's teeth. After that they load the jaw scan, registration object and prosthesis
 * meshes, and import the panoramic curve, jaw plane, tooth models and modified scans. Most steps
 * return an ImportStates value, and the caller decides whether to proceed, skip or close. The
 * placeholder mesh flags set during the library check decide which mesh file the placeholder
 * implant configs reference.
 */
namespace DentalHelperLib
{
    using Alphaleonis.Win32.Filesystem;

    using DentalBaseDotNet;

    using DentalConfig;

    using DentalData;
    using DentalData.ImplantPlanning;
    using DentalData.SurgicalGuide;

    using DentalHelperLib.ImplantPlanning.Utility;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Singleton implementation.
    /// Purpose: ImplantPlanningInformationImportManager has a pure technical nature
    ///          and is meant to provide helper methods to enable the user 
    ///          (only in case of multithreaded usage with try-catch sync) 
    ///          to import implant planning information.
    /// </summary>
    public partial class ImplantPlanningInformationImportManager
    {
        #region Singleton Implementation
        private static volatile ImplantPlanningInformationImportManager _instance;
        public static ImplantPlanningInformationImportManager Instance
        {
            // Synchronized on a static accessor takes a lock for the whole type, so two threads
            // entering at once cannot both see a null field and create two instances.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                // The instance is created on first access and then kept for the rest of the
                // process, together with every cache and flag held in its fields.
                if (_instance == null)
                {
                    _instance = new ImplantPlanningInformationImportManager();
                }

                return _instance;
            }
        }
        #endregion

        #region Delegates and import states

        /// <summary>
        /// The anchor pin factory is supplied by the caller and is invoked once for each matched
        /// anchor pin state during the anchor pin import. A null result is treated as a failed
        /// creation, and the state's config is cleared so that later inconsistency reporting sees
        /// the pin as unavailable.
        /// </summary>
        public delegate DentalData.ImplantPlanning.AnchorPin CreateAnchorPinDelegate(ImplantConfig implantConfig, Tooth ArtificialTooth, Scene scene, Jaw jaw, bool isupperjaw, ToothProcessorException processorException);

        /// <summary>
        /// Supplied by the caller to load one tooth model file onto a tooth. ImportToothModel
        /// treats a null return as a failed import of that model and reports its library as
        /// missing.
        /// </summary>
        public delegate ToothPart LoadToothModelForToothDelegate(Tooth tooth, Scene scene, string fileName);

        /// <summary>
        /// The checks and import steps return these values, and callers branch on them. The
        /// explicit numbers 1 to 16 keep each value stable, so existing numeric comparisons or
        /// stored values keep their meaning if members are reordered.
        /// </summary>
        public enum ImportStates : int
        {
            CancelImportAndCloseProject = 1,
            SkipImportBecauseOfInconsistency = 2,
            SkipImportBecauseOfIncompatibleCAD = 3,
            ProceedWithImport = 4,
            SkipToothModelDesignImport = 5,
            SkipPanoramicCurveImport = 6,
            PerformToothModelDesignImport = 7,
            CancelImportAndCloseProjectBecauseOfMissingMandatoryLibraryInformation = 8,
            ProceedWithImportButSkipToothModelImport = 9,
            PerformVirtualToothExtractionMeshInformationImport = 10,
            SkipVirtualToothExtractionMeshInformationImport = 11,
            AskForProceedingBecauseOfDICOMDataIssuesBeforePlanning = 12,
            CancelImportAndCloseSoftware = 13,
            PerformModifiedJawScanFromGuideDesignImport = 14,
            SkipModifiedJawScanFromPlanningAndGuideDesignImport = 15,
            SkipModifiedJawScanFromGuideDesignImport = 16,
        }

        #endregion

        #region Import Implementation
        /// <summary>
        /// Both flags are set to true only after both placeholder files were loaded as non-empty
        /// meshes. GetImplantPlaceHolderConfig reads them to choose between the placeholder file
        /// name and the generated cylinder file name.
        /// </summary>
        private bool _placeholderMeshWithRotationMarkerExist;
        private bool _placeholderMeshWithoutRotationMarkerExist;

        /// <summary>
        /// Cached results for the automated test wizard, filled on the first call of the matching
        /// getter. Later calls return the cached value whatever projectDir they pass.
        /// </summary>
        private ImplantPlanningInfoFile.ImplantPlanningInfo _userInputDataToAutomateWizard;
        private ImplantPlanningInfoFile.ImplantPlanningInfo _userInputDataToAutomateWizardForUpperJaw;
        private ImplantPlanningInfoFile.ImplantPlanningInfo _userInputDataToAutomateWizardForLowerJaw;
        /// <summary>
        /// Lazily built list of every planning file in the AutoTestSystem subfolder. Files that
        /// fail to load appear as null entries.
        /// </summary>
        private List<ImplantPlanningInfoFile.ImplantPlanningInfo> _listUserInputDataToAutomateWizard;

        /// <summary>
        /// Tooth parts whose registration transformation was handled during the import.
        /// </summary>
        public List<ToothPart> PartsWithAppliedTransformation = new List<ToothPart>();

        #region constant arguments for creation of placeholder meshes
        /// <summary>
        /// Default placeholder geometry. The occlusal axis times -3 gives the cylinder start point
        /// (0,0,-3), and the rotation marker direction times 0.75 gives the marker sphere centre
        /// (0,-0.75,0).
        /// </summary>
        private Vec3 _defaultPlaceholderReferencePoint = new Vec3(0, 0, 0);
        private Vec3 _defaultPlaceholderOcclusalAxis = new Vec3(0, 0, 1);
        private Vec3 _defaultPlaceholderAsymmetricAxis = new Vec3(1, 0, 0);
        private Vec3 _defaultPlaceholderRotationMarkerDirection = new Vec3(0, -1, 0);

        /// <summary>
        /// FileName for the placeholder mesh with a rotation marker used as a replacement for missing implant configs.
        /// </summary>
        private string _placeholderMeshWithMarkerFileName = @"placeholder_with_rotation_marker.stl";

        /// <summary>
        /// FileName for the placeholder mesh without a rotation marker used as a replacement for missing implant configs.
        /// </summary>
        private string _placeholderMeshWithoutMarkerFileName = @"placeholder_without_rotation_marker.stl";

        /// <summary>
        /// FileName for the cylinder mesh with a rotation marker used when no placeholder meshes exist.
        /// </summary>
        private string _cylinderMeshWithMarkerFileName = @"cylinder_with_rotation_marker.stl";

        /// <summary>
        /// FileName for the cylinder mesh without a rotation marker used when no placeholder meshes exist.
        /// </summary>
        private string _cylinderMeshWithoutMarkerFileName = @"cylinder_without_rotation_marker.stl";

        /// <summary>
        /// Evaluated once when the singleton is constructed. If the library directory setting
        /// changes afterwards, the placeholder folder still points to the old location.
        /// </summary>
        private string _placeholderFullDirName = Path.Combine(ImplantLibrary.LibDir, "Placeholder");
        #endregion

        /// <summary>
        /// Indicates that we hava a placeholder mesh for implant configs being planned
        /// but that are missing. Both placehodlers_meshes (with /without rotation marker)
        /// must be present to set HasImplantPlaceholderMeshes to true.
        /// </summary>
        public bool HasImplantPlaceholderMeshes
        {
            // Both meshes are needed because a placeholder config may reference either file,
            // depending on whether the planned implant has a rotation marker direction.
            get { return _placeholderMeshWithRotationMarkerExist && _placeholderMeshWithoutRotationMarkerExist; }    
        }

        /// <summary>
        /// The private constructor forces every caller to go through Instance, so all import state
        /// lives in the single shared object.
        /// </summary>
        private ImplantPlanningInformationImportManager()
        {
        }

        /* COLLECT PLANNING FILES */

        public List<string> CollectAndReturnImplantPlanningFilesInProjectFolderForProjectGUID(string projectDir, string ProjectGUID)
        {
            // A missing project folder is logged as a session event and yields an empty list
            // rather than an exception, so callers only need a count check.
            if (!Directory.Exists(projectDir))
            {
                ErrorReporting.AddSessionEvent("Error: Passed projectDir: " + projectDir + "does not exist!");
                return new List<string>();
            }

            // Only the top level of the project folder is searched. Subfolders such as
            // AutoTestSystem are not included.
            var allImplantPlanningInfoFilesToImport = new List<string>(Directory.GetFiles(projectDir, "*.implantPlanningInfo"));
            var filesWithMatchingProjectGUID = new List<string>();

            // Without a GUID, every file is returned unparsed. With a GUID, each file is fully
            // deserialized below, so the cost grows with the number and size of the files.
            if (string.IsNullOrWhiteSpace(ProjectGUID))
            {
                return allImplantPlanningInfoFilesToImport;
            }

            foreach (var ipiFile in allImplantPlanningInfoFilesToImport)
            {
                // Files that cannot be read or deserialized come back as null and are silently
                // dropped. The GUID comparison is ordinal and case-sensitive, so a GUID that
                // differs only in letter case does not match.
                var ipi = LoadImplantPlanningInformationFromFile(ipiFile);
                if (ipi != null && ipi.ProjectGUID != null && ipi.ProjectGUID.Equals(ProjectGUID))
                {
                    filesWithMatchingProjectGUID.Add(ipiFile);
                }
            }

            return filesWithMatchingProjectGUID;
        }
        /// <summary>
        /// Checks an implant planning information file for inconsistencies or
        /// compatibility issues in order to validate if the implant planning information 
        /// can be imported.
        /// </summary>
        /// <returns>The import state resulting from the checks.</returns>
        public ImportStates CheckImplantPlanningInfoFileToImport(Jaw jawToUpdate, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo implantPlanningInformation, string implantPlanningInfoFileToImport)
        {
            // Any missing input ends the check before the file is read. With a debugger attached
            // this throws so the faulty call site is found; otherwise it reports an inconsistency.
            if (jawToUpdate == null || scene == null || implantPlanningInformation == null || implantPlanningInformation.GeneralToothInformation == null || ImplantLibraryManager.Instance == null || string.IsNullOrEmpty(implantPlanningInfoFileToImport))
            {
                if (Debugger.IsAttached)
                {
                    throw new System.Exception("Invalid preconditions for import procedure");
                }

                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // 1. Check CAD compatibility version
            // 2. Check file signature
            // 3. Check tilt project matrix
            // 4. Check implant configs and file hashes

            // 1. Check CAD compatibility version

            if (!implantPlanningInformation.CurrentImplantPlanningInfoCompatibilityVersionCADSpecified
                || (implantPlanningInformation.CurrentImplantPlanningInfoCompatibilityVersionCAD != ImplantPlanningInfoFile.ImplantPlanningInfoCompatibilityVersionCAD.Version2019_0
                    && implantPlanningInformation.CurrentImplantPlanningInfoCompatibilityVersionCAD != ImplantPlanningInfoFile.ImplantPlanningInfoCompatibilityVersionCAD.Version2017_2))
            {
                // Compatibility issue -> quit with 'SkipImportBecauseOfIncompatibleCAD' to trigger information message.
                return ImportStates.SkipImportBecauseOfIncompatibleCAD;
            }

            // 2. Check file signature

            if (!this.HasImplantPlanningFileValidHashSignature(implantPlanningInfoFileToImport))
            {
                // The signature is verified against the raw file on disk, not against the already
                // deserialized object. An edited file is therefore rejected even if it still
                // deserializes.
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // 3. Check tilt project matrix

            if (!ImplantPlanningData.AreTwoMatricesEqual(jawToUpdate.TiltProjectMatrix.Inverse(), implantPlanningInformation.TiltProjectMatrix.GetValueOrDefault(Matrix4.Identity)))
            {
                // The planning file stores the inverse of the jaw's tilt project matrix. A file
                // without a matrix is compared as identity, so it passes only when the jaw's tilt
                // matrix is identity as well.
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // 4. Check implant configs and file hashes

            foreach (var implantInfo in implantPlanningInformation.ImplantInfos)
            {
                // When a descriptor no longer resolves to a library entry, the implant can only be
                // shown as a placeholder. GetImplantPlaceHolderConfig needs these offsets and the
                // rotation lock count to build one. The rotation-marker-to-reference offset is
                // required only when a rotation marker direction is given.
                if (ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantInfo.ImplantLibraryEntryDescriptor) == null)
                {
                    // Library item missing - without additional information we cannot use a placeholder implant.
                    if (implantInfo.BoneHeightOffsetSpecified == false
                        || implantInfo.ReferenceHeightOffsetSpecified == false
                        || implantInfo.RotationLockCountSpecified == false
                        || implantInfo.ReferenceRotationOffsetSpecified == false
                        || (implantInfo.ImplantRotationMarkerDirectionInDicomCoordinatesSpecified && implantInfo.RotationMarkerToReferenceOffsetSpecified == false))
                    {
                        // A missing library entry without enough data for a placeholder is treated
                        // as fatal for the whole project, not just skipped.
                        return ImportStates.CancelImportAndCloseProjectBecauseOfMissingMandatoryLibraryInformation;
                    }
                }
            }

            // Check that SHA-256 hashes have been set for the DICOM registration objects and input files
            if (implantPlanningInformation.DicomRegistrationInformation != null)
            {
                // Registration objects and input files are later matched to meshes by their
                // SHA-256 hash, so an entry without a hash could never be matched. That makes the
                // file inconsistent.
                foreach (var availableRegistrationObjects in implantPlanningInformation.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                {
                    if (availableRegistrationObjects.SHA256FileHash == null)
                    {
                        return ImportStates.SkipImportBecauseOfInconsistency;
                    }
                }
            }

            if (implantPlanningInformation.ImplantPlanningInputFiles != null)
            {
                foreach (var implantPlanningInputFile in implantPlanningInformation.ImplantPlanningInputFiles)
                {
                    if (implantPlanningInputFile.SHA256FileHash == null)
                    {
                        return ImportStates.SkipImportBecauseOfInconsistency;
                    }
                }
            }

            // This state is returned only after every other check has passed. The caller can
            // therefore ask the user and, on consent, go on knowing that the file is otherwise
            // importable.
            if (implantPlanningInformation.DicomInformation.DetectedDicomDataIssuesSpecified == true)
            {
                return ImportStates.AskForProceedingBecauseOfDICOMDataIssuesBeforePlanning;
            }

            return ImportStates.ProceedWithImport;
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once UnusedParameter.Global
        private List<Tooth> AddToothCreatedInImplantPlanning(Jaw jawToUpdate, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // Returns only the teeth newly created here.
            // UpdateJawWithImportedImplantPlanningInformation uses this list to force the planned
            // reconstruction type onto these teeth.
            var erg = new List<Tooth>();

            if (jawToUpdate == null || ipi == null || ipi.JawThatWasUsedForPlanning == null || ipi.GeneralToothInformation == null || ipi.GeneralToothInformation.Count == 0)
            {
                return erg;
            }

            List<Tooth> currentTeethList = jawToUpdate.Teeth;

            foreach (ToothSetup toothSetup in ipi.GeneralToothInformation)
            {
                // A tooth is added for each FDI number in the planning that the jaw does not yet
                // have. Numbers that already exist are left for the update loop.
                if (currentTeethList.Find(t => t.ToothNumber == toothSetup.ToothNumberFDI) == null)
                {
                    // If the tooth number does not exist, add it to the jaw
                    var newTooth = new Tooth(toothSetup.ToothNumberFDI);
                    // The template tooth is the first tooth with the same reconstruction type, or
                    // else the first tooth with any construction parameters. For example, a new
                    // pontic copies from an existing pontic if there is one, otherwise from any
                    // tooth that has construction parameters.
                    var toothWithTheSameReconstructionType = currentTeethList.Find(t => t.ReconstructionType == toothSetup.ReconstructionType);
                    if (toothWithTheSameReconstructionType == null)
                    {
                        toothWithTheSameReconstructionType = currentTeethList.Find(t => t.ConstructionParameters != null);
                    }

                    if (toothWithTheSameReconstructionType != null)
                    {
                        // Copy ConstructionInformations
                        newTooth.CopyConstructionInformationFromTooth(toothWithTheSameReconstructionType, null);

                        // Copy parts that are assigned to teeth added in implant planning
                        foreach (
                            ToothPart part in
                                toothWithTheSameReconstructionType.GetPartsOfTypes(
                                    ToothPartTypeCollection.ToothPartsToAssignToNewTeethThatWereAddedInImplantPlanningImport))
                        {
                            // Shared parts are attached only when the part and the new tooth are
                            // on the same jaw side. A null IsUpper or IsLower counts as false, so
                            // a part with no side is not attached.
                            if ((part.IsUpper.GetValueOrDefault(false) && newTooth.IsUpper.GetValueOrDefault(false))
                                || (part.IsLower.GetValueOrDefault(false) && newTooth.IsLower.GetValueOrDefault(false)))
                            {
                                newTooth.AddPart(part);
                            }
                        }
                    }

                    // The tooth is added even without a template. In that case it has only its
                    // number and default construction information.
                    jawToUpdate.AddTooth(newTooth);
                    erg.Add(newTooth);
                }
            }

            return erg;
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// </summary>
        // ReSharper disable once UnusedParameter.Local
        private void RemoveTeethDeletedInImplantPlanning(Jaw jawToUpdate, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // Nothing is removed when the planning lists no teeth, which keeps an empty or partial
            // file from wiping the jaw.
            if (jawToUpdate == null || ipi == null || ipi.JawThatWasUsedForPlanning == null || ipi.GeneralToothInformation == null || ipi.GeneralToothInformation.Count == 0)
            {
                return;
            }

            // The stored jaw name is compared with the lower-case enum name, for example "upper".
            // Any other value, including "dual", selects the lower teeth and lower missing-mesh
            // lists.
            var upperJawWasUsedInPlanning = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant());
            var teethListInformationMustBeUpdated = upperJawWasUsedInPlanning ? jawToUpdate.UpperTeeth : jawToUpdate.LowerTeeth;
            var missingMeshesListOfJaw = upperJawWasUsedInPlanning ? jawToUpdate.MissingMeshsUpperjaw : jawToUpdate.MissingMeshsLowerjaw;

            // Remove teeth that were deleted in implant planning
            foreach (Tooth toothInJaw in teethListInformationMustBeUpdated)
            {
                // Only teeth that the planning no longer lists are considered for removal. Teeth
                // that are still listed keep their parts and settings here.
                if (ipi.GeneralToothInformation.Exists(toothsetup => toothsetup.ToothNumberFDI == toothInJaw.ToothNumber) == false)
                {
                    // Tooth handling: deleted-after-planning teeth are always removed. Missing or
                    // unreconstructed teeth only lose their implant type. Teeth with an implant
                    // planning type lose it and are removed only if their reconstruction type
                    // needs a preparation margin. Every other tooth is kept unchanged.
                    if (toothInJaw.ReconstructionType == ReconstructionType.DeletedAfterRestorativePlanningWithImplantPlanning)
                    {
                        // Teeth deleted after restorative planning are removed completely.
                    }
                    else if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(toothInJaw.ReconstructionType))
                    {
                        toothInJaw.ImplantType = ImplantType.None;
                        continue;
                    }
                    else if (ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(toothInJaw.ImplantType))
                    {
                        // Reset the implant type of teeth that are no longer planned.
                        toothInJaw.ImplantType = ImplantType.None;

                        if (ReconstructionTypeCollection.PreparationMarginReconstructionTypesWhenImplantTypeIsNone.Contains(toothInJaw.ReconstructionType))
                        {
                            // Prepared teeth are removed as well.
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }

                    // Remove all missing items of removed teeth
                    foreach (List<Tooth> teethReferenceWithMissingsFromJaw in missingMeshesListOfJaw.Values)
                    {
                        // The tooth is taken out of every missing-mesh list of that jaw side, so
                        // no list keeps a reference to a tooth that is no longer in the jaw.
                        teethReferenceWithMissingsFromJaw.Remove(toothInJaw);
                    }

                    // After removal, the tooth is stored in the jaw's removed-tooth storage rather
                    // than discarded.
                    jawToUpdate.RemoveTooth(toothInJaw);
                    jawToUpdate.RemovedToothStorageAdd(toothInJaw, false);
                }
            }
        }

        public ImplantPlanningInfoFile.ImplantPlanningInfo GetUserInputForAutoTestSystemAutomation(string projectDir)
        {
            // An empty info object is cached first, so a folder with no matching file returns an
            // empty object. If loading a found file fails, the cache becomes null and the next
            // call searches again.
            if (_userInputDataToAutomateWizard == null)
            {
                _userInputDataToAutomateWizard = new ImplantPlanningInfoFile.ImplantPlanningInfo();
                // The search expects an AutoTestSystem subfolder in the project folder. The
                // pattern also matches the per-jaw files, and the first file returned by the
                // search is used.
                var allImplantPlanningInfoFilesToImport = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*implantplan.implantPlanningInfo"));

                if (allImplantPlanningInfoFilesToImport.Count > 0)
                {
                    ImplantPlanningInformationImportManager instance = ImplantPlanningInformationImportManager.Instance;
                    _userInputDataToAutomateWizard = instance.LoadImplantPlanningInformationFromFile(allImplantPlanningInfoFilesToImport[0]);
                }
            }

            return _userInputDataToAutomateWizard;
        }

        public ImplantPlanningInfoFile.ImplantPlanningInfo GetUserInputForAutoTestSystemAutomationForLowerOrUpperJaw(string projectDir, bool isUpperJaw)
        {
            if (isUpperJaw)
            {
                if (_userInputDataToAutomateWizardForUpperJaw == null)
                {
                    _userInputDataToAutomateWizardForUpperJaw = new ImplantPlanningInfoFile.ImplantPlanningInfo();
                    // The per-jaw files follow the pattern shown, for example
                    // "case-upperjaw-implantplan.implantPlanningInfo". Upper and lower jaws are
                    // cached separately.
                    var allImplantPlanningInfoFilesToImport = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*upperjaw-implantplan.implantPlanningInfo"));
                    if (allImplantPlanningInfoFilesToImport.Count > 0)
                    {
                        ImplantPlanningInformationImportManager instance = ImplantPlanningInformationImportManager.Instance;
                        _userInputDataToAutomateWizardForUpperJaw = instance.LoadImplantPlanningInformationFromFile(allImplantPlanningInfoFilesToImport[0]);
                    }
                }
                return _userInputDataToAutomateWizardForUpperJaw;
            }
            else
            {
                if (_userInputDataToAutomateWizardForLowerJaw == null)
                {
                    _userInputDataToAutomateWizardForLowerJaw = new ImplantPlanningInfoFile.ImplantPlanningInfo();
                    var allImplantPlanningInfoFilesToImport = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*lowerjaw-implantplan.implantPlanningInfo"));
                    if (allImplantPlanningInfoFilesToImport.Count > 0)
                    {
                        ImplantPlanningInformationImportManager instance = ImplantPlanningInformationImportManager.Instance;
                        _userInputDataToAutomateWizardForLowerJaw = instance.LoadImplantPlanningInformationFromFile(allImplantPlanningInfoFilesToImport[0]);
                    }
                }
                return _userInputDataToAutomateWizardForLowerJaw;
            }
        }

        public List<ImplantPlanningInfoFile.ImplantPlanningInfo> GetListUserInputForAutoTestSystemAutomation(string projectDir)
        {
            if (_listUserInputDataToAutomateWizard == null)
            {
                _listUserInputDataToAutomateWizard = new List<ImplantPlanningInfoFile.ImplantPlanningInfo>();
                // Every planning file in the subfolder is loaded in search order. The list is
                // built once and then returned on every later call.
                var allImplantPlanningInfoFilesToImport = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*.ImplantPlanningInfo"));
                foreach (var ipiFile in allImplantPlanningInfoFilesToImport)
                {
                    ImplantPlanningInformationImportManager instance = ImplantPlanningInformationImportManager.Instance;
                    _listUserInputDataToAutomateWizard.Add(instance.LoadImplantPlanningInformationFromFile(ipiFile));
                }
            }
            return _listUserInputDataToAutomateWizard;
        }

        /// <summary>
        /// Loads an implant planning information file.
        /// </summary>
        public ImplantPlanningInfoFile.ImplantPlanningInfo LoadImplantPlanningInformationFromFile(string implantPlanningInfoFileName)
        {
            // Blank names and missing files return null without logging. Only failures while
            // reading or deserializing an existing file are reported.
            if (string.IsNullOrWhiteSpace(implantPlanningInfoFileName) || string.IsNullOrEmpty(implantPlanningInfoFileName))
            {
                return null;
            }

            if (!File.Exists(implantPlanningInfoFileName))
            {
                return null;
            }

            ImplantPlanningInfoFile.ImplantPlanningInfo ipi = null;
            try
            {
                // The `as` cast returns null when the XML root deserializes to another type.
                // Callers therefore must null-check the result even when no exception occurred.
                System.Xml.Serialization.XmlSerializer mySerializer = ConfigBase.GetXmlSerializer(typeof(ImplantPlanningInfoFile.ImplantPlanningInfo));
                using (var myStreamReader = new System.IO.StreamReader(implantPlanningInfoFileName))
                {
                    ipi = mySerializer.Deserialize(myStreamReader) as ImplantPlanningInfoFile.ImplantPlanningInfo;
                }
            }
            catch (System.IO.IOException iex)
            {
                // Both IO and access problems are wrapped as IOException with the file name
                // attached. Every failure path returns null, so callers never see an exception
                // from this method.
                ErrorReporting.HandleException(new System.IO.IOException("LoadImplantPlanningInformationFromFile failed (File=" + implantPlanningInfoFileName + ")", iex), true);
                return null;
            }
            catch (System.UnauthorizedAccessException uex)
            {
                ErrorReporting.HandleException(new System.IO.IOException("LoadImplantPlanningInformationFromFile failed (File=" + implantPlanningInfoFileName + ")", uex), true);
                return null;
            }
            catch (System.Exception ex)
            {
                ErrorReporting.HandleException(new System.Exception("LoadImplantPlanningInformationFromFile failed (File=" + implantPlanningInfoFileName + ")", ex), true);
                return null;
            }
            return ipi;
        }

        /// <summary>
        /// Collects the library states of all planned implant related parts and, in implant planning mode, of all planned anchor pins.
        /// </summary>
        public void CheckAvailabilityOfPlannedLibraries(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo implantPlanningInformation, ref List<ImportedLibraryStateBase> plannedOrMissedImplantConfigs, bool isImplantPlanningSupported = true)
        {
            // The implant states are appended first and the anchor pin states after them. Anchor
            // pins are added only in implant planning mode, and the list is extended, never
            // cleared.
            this.CheckAvailabilityOfPlannedImplantRelatedLibraries(jaw, scene, implantPlanningInformation, ref plannedOrMissedImplantConfigs, isImplantPlanningSupported);

            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                this.CheckAvailabilityOfPlannedAnchorPinRelatedLibraries(jaw, scene, implantPlanningInformation, ref plannedOrMissedImplantConfigs, isImplantPlanningSupported);
            }
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// </summary>
        private void CheckAvailabilityOfPlannedImplantRelatedLibraries(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo implantPlanningInformation, ref List<ImportedLibraryStateBase> plannedOrMissedImplantConfigs, bool isImplantPlanningSupported = true)
        {
            // Without a target list there is nowhere to record states, so the method returns
            // without touching the placeholder meshes.
            if (jaw == null || implantPlanningInformation == null || plannedOrMissedImplantConfigs == null)
            {
                return;
            }

            // Create placeholder meshes (if they are not existing yet). They replace planned implants
            // whose library items are missing.
            bool replacementPartsAvailableForMissingImplantConfigs = this.CheckAndCreateImplantPlaceholderMeshes(scene);

            // The placeholder meshes are prepared once before the loop. Every implant info then
            // yields exactly one state, in file order, even if none of its library items resolve.
            foreach (var implantInfo in implantPlanningInformation.ImplantInfos)
            {
                // The tooth is looked up by FDI number and may be null when the jaw has no such
                // tooth. The state is still created and added.
                ImportedImplantLibraryState plannedConfigs = new ImportedImplantLibraryState(jaw.Teeth.Find(t => t.ToothNumber == implantInfo.ToothNumberFDI), scene);

                /* REGULAR IMPLANT */

                if (implantInfo.ImplantLibraryEntryDescriptor != null)
                {
                    // The descriptor is stored even if the lookup fails, so dialogs can later name
                    // the missing library entry.
                    plannedConfigs.PlannedImplantConfigCAMDescriptor = implantInfo.ImplantLibraryEntryDescriptor;

                    var implantConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantInfo.ImplantLibraryEntryDescriptor);
                    if (implantConfig != null)
                    {
                        // When the lookup fails, a placeholder config is built only if placeholder
                        // or cylinder meshes are available. GetImplantPlaceHolderConfig also
                        // returns null when the implant has no connection IDs.
                        plannedConfigs.PlannedImplantConfig = implantConfig;
                    }
                    else
                    {
                        // A placeholder config also references the placeholder mesh.
                        plannedConfigs.PlaceholderImplantConfig = replacementPartsAvailableForMissingImplantConfigs ? GetImplantPlaceHolderConfig(scene, implantInfo) : null;
                    }

                    // Signature fields are copied only when the file marks them as specified. A
                    // nullable "was correct" flag without a value counts as false.
                    if (implantInfo.ImplantLibrarySignatureSpecified)
                    {
                        plannedConfigs.PlannedImplantLibrarySignature = implantInfo.ImplantLibrarySignature;
                    }

                    if (implantInfo.ImplantLibrarySignatureWasCorrectSpecified)
                    {
                        plannedConfigs.PlannedImplantLibrarySignatureWasCorrect = implantInfo.ImplantLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }
                }

                /* STOCK ABUTMENT */

                if (implantInfo.StockAbutmentLibraryEntryDescriptor != null)
                {
                    // Stock abutments get no placeholder. An unresolved abutment leaves
                    // PlannedAbutmentConfig unset, and that state can later be reported as
                    // unavailable.
                    plannedConfigs.PlannedAbutmentConfigCAMDescriptor = implantInfo.StockAbutmentLibraryEntryDescriptor;
                    ImplantConfig abutment = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantInfo.StockAbutmentLibraryEntryDescriptor);
                    if (abutment != null)
                    {
                        plannedConfigs.PlannedAbutmentConfig = abutment;
                    }

                    if (implantInfo.StockAbutmentLibrarySignatureSpecified)
                    {
                        plannedConfigs.PlannedAbutmentSignature = implantInfo.StockAbutmentLibrarySignature;
                    }

                    if (implantInfo.StockAbutmentLibrarySignatureWasCorrectSpecified)
                    {
                        plannedConfigs.PlannedAbutmentSignatureWasCorrect = implantInfo.StockAbutmentLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }
                }

                /* ABUTMENT INTERFACE */

                if (implantInfo.AbutmentInterfaceLibraryEntryDescriptor != null)
                {
                    plannedConfigs.PlannedAbutmentInterfaceConfigCAMDescriptor = implantInfo.AbutmentInterfaceLibraryEntryDescriptor;

                    ImplantConfig abutmentinterface = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantInfo.AbutmentInterfaceLibraryEntryDescriptor);
                    if (abutmentinterface != null)
                    {
                        plannedConfigs.PlannedAbutmentInterfaceConfig = abutmentinterface;
                    }

                    if (implantInfo.AbutmentInterfaceLibraryEntryDescriptorSpecified)
                    {
                        plannedConfigs.PlannedAbutmentInterfaceSignature = implantInfo.AbutmentInterfaceLibrarySignature;
                    }

                    if (implantInfo.AbutmentInterfaceLibrarySignatureWasCorrectSpecified)
                    {
                        plannedConfigs.PlannedAbutmentInterfaceSignatureWasCorrect = implantInfo.AbutmentInterfaceLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }
                }

                // SLEEVE AND KIT DATA

                ImplantPlanningInfoFile.SleeveAndKitInfo skInformation = implantInfo.SleeveAndKitInformation;
                // Sleeve, kit and drill protocol data are taken over only when the caller supports
                // implant planning and the file contains sleeve information.
                if (isImplantPlanningSupported && skInformation != null)
                {
                    plannedConfigs.PlannedSleeveCAMDescriptor = skInformation.SleeveCAMDescriptor;
                    plannedConfigs.PlannedSleeveKeyword = skInformation.SleeveKeyword;
                    plannedConfigs.PlannedSleeveDisplayName = skInformation.SleeveName;
                    plannedConfigs.PlannedSleeveTypeKeyword = skInformation.SleeveInnerRadiusKeyword;
                    plannedConfigs.PlannedSleeveTypeDisplayName = skInformation.SleeveInnerRadiusName;
                    plannedConfigs.PlannedSleeveSubTypeKeyword = skInformation.SleeveHeightKeyword;
                    plannedConfigs.PlannedSleeveSubtypeDisplayName = skInformation.SleeveHeightName;
                    plannedConfigs.PlannedSleeveLibrarySignature = skInformation.SleeveLibrarySignature;
                    plannedConfigs.PlannedSleeveLibrarySignatureWasCorrect = skInformation.SleeveLibrarySignatureWasCorrect.GetValueOrDefault(false);

                    plannedConfigs.PlannedKitKeyword = skInformation.KitKeyword;
                    plannedConfigs.PlannedKitDisplayName = skInformation.KitName;
                    plannedConfigs.PlannedKitLibrarySignature = skInformation.KitLibrarySignature;
                    plannedConfigs.PlannedKitSignatureWasCorrect = skInformation.KitLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    // The library lookup result is kept only if it has the expected type.
                    // Otherwise PlannedSleeve stays unset, and only the sleeve keywords and names
                    // remain for reporting.
                    Sleeve s = (DentalData.Config.SleeveLibrary.GetLibraryItemFromIdentifier(plannedConfigs.PlannedSleeveCAMDescriptor) as Sleeve);
                    if (s != null)
                    {
                        plannedConfigs.PlannedSleeve = s;
                    }
                    DentalData.SurgicalGuide.Kit k = (DentalData.Config.KitLibrary.GetLibraryItemFromIdentifier(plannedConfigs.PlannedKitKeyword) as DentalData.SurgicalGuide.Kit);
                    if (k != null)
                    {
                        plannedConfigs.PlannedKit = k;
                    }

                    /* DRILL PROTOCOL */

                    if (skInformation.DrillProtocolCAMDescriptorSpecified)
                    {
                        // The drill protocol is looked up only when the file specifies its
                        // descriptor. Otherwise the protocol fields keep their defaults.
                        plannedConfigs.PlannedDrillProtocolCAMDescriptor = skInformation.DrillProtocolCAMDescriptor;
                        plannedConfigs.PlannedDrillProtocolDisplayName = skInformation.DrillProtocolName;
                        plannedConfigs.PlannedDrillProtocolLibrarySignature = skInformation.DrillProtocolLibrarySignature;
                        plannedConfigs.PlannedDrillProtocolLibrarySignatureWasCorrect = skInformation.DrillProtocolLibrarySignatureWasCorrect.GetValueOrDefault(false);
                        DentalData.SurgicalGuide.DrillProtocol p = (DentalData.Config.ProtocolLibrary.GetLibraryItemFromIdentifier(plannedConfigs.PlannedDrillProtocolCAMDescriptor) as DentalData.SurgicalGuide.DrillProtocol);
                        if (p != null)
                        {
                            plannedConfigs.PlannedDrillProtocol = p;
                        }
                    }
                }

                // The state is added whether or not its items resolved.
                // GetImportedLibrariesWithInconsistencies later sorts out the problem states.
                plannedOrMissedImplantConfigs.Add(plannedConfigs);
            }
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// </summary>
        private void CheckAvailabilityOfPlannedAnchorPinRelatedLibraries(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo implantPlanningInformation, ref List<ImportedLibraryStateBase> plannedOrMissedImplantConfigs, bool isImplantPlanningSupported = true)
        {
            if (jaw == null || implantPlanningInformation == null || plannedOrMissedImplantConfigs == null)
            {
                return;
            }

            // Numbers count only pins that have a descriptor. For example, three pins where the
            // second has no descriptor get the numbers 1 and 2.
            var opposingNumber = 1;

            foreach (ImplantPlanningInfoFile.AnchorPinInfo anchorPinInfo in implantPlanningInformation.AnchorPinInfos)
            {
                if (anchorPinInfo.AnchorPinLibraryEntryDescriptor != null)
                {
                    // Anchor pins do not belong to a tooth
                    ImportedAnchorPinLibraryState plannedConfigs = new ImportedAnchorPinLibraryState(new Tooth(0), scene);
                    plannedConfigs.CurrentNumber = opposingNumber;

                    plannedConfigs.PlannedAnchorPinConfigCAMDescriptor = anchorPinInfo.AnchorPinLibraryEntryDescriptor;

                    // An unresolved pin config leaves PlannedAnchorPinConfig null. The anchor pin
                    // import then skips this pin, and it stays in the list as missing.
                    ImplantConfig anchorConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(anchorPinInfo.AnchorPinLibraryEntryDescriptor);
                    if (anchorConfig != null)
                    {
                        plannedConfigs.PlannedAnchorPinConfig = anchorConfig;
                    }

                    if (anchorPinInfo.AnchorPinLibrarySignatureSpecified)
                    {
                        plannedConfigs.PlannedAnchorPinLibrarySignature = anchorPinInfo.AnchorPinLibrarySignature;
                    }

                    if (anchorPinInfo.AnchorPinLibrarySignatureWasCorrectSpecified)
                    {
                        plannedConfigs.PlannedAnchorPinLibrarySignatureWasCorrect = anchorPinInfo.AnchorPinLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }

                    plannedOrMissedImplantConfigs.Add(plannedConfigs);

                    // The counter grows only after a state was added, so the numbers stay
                    // consecutive.
                    opposingNumber++;
                }
            }
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// </summary>
        public void UpdateJawWithImportedImplantPlanningInformation(Jaw jawToUpdate, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool ignoreOpposingTeeth = true, bool useScanCoordinateSystemForDualJawImportCase = false)
        {
            // The update needs teeth and registration information. If any input is missing, the
            // jaw is left completely unchanged.
            if (jawToUpdate == null || jawToUpdate.Teeth == null || jawToUpdate.Teeth.Count == 0 || scene == null || ipi == null || ipi.JawThatWasUsedForPlanning == null || ipi.GeneralToothInformation == null || ipi.DicomRegistrationInformation == null)
            {
                return;
            }

            // These flags are set before any tooth changes, because later steps read them: tooth
            // model import, registration object placement and
            // TransformMeshBackInScanCoordinatesIfRequested.
            jawToUpdate.HasImportedImplantPlanningInformationWithPreciseRegistration = ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable;
            jawToUpdate.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates = useScanCoordinateSystemForDualJawImportCase;

            // The jaw stores the imported objects in a list, so a dual-jaw import that updates the
            // same jaw twice keeps both planning objects.
            if (jawToUpdate.ImportedImplantPlanningInformationObject == null)
            {
                // The imported planning information objects are collected in a list.
                jawToUpdate.ImportedImplantPlanningInformationObject = new List<object>();
            }

            // The planning object is appended only when the stored value is really a list. Any
            // other stored object is left as it is.
            if (jawToUpdate.ImportedImplantPlanningInformationObject is List<object>)
            {
                (jawToUpdate.ImportedImplantPlanningInformationObject as List<object>).Add(ipi);
            }

            // Teeth are added before others are removed, and the returned list of new teeth is
            // checked below to force their reconstruction type.
            var modifiedDeletedOrReconfiguredTeeth = this.AddToothCreatedInImplantPlanning(jawToUpdate, ipi);
            this.RemoveTeethDeletedInImplantPlanning(jawToUpdate, ipi);

            // Scene labels whose text matches no remaining tooth number are removed, so labels of
            // deleted teeth do not stay visible.
            foreach (ViewerObject viewObj in scene.ViewerObjects)
            {
                var vodo = viewObj as ViewerObjectDescriptionObject;
                if (vodo != null &&
                    !jawToUpdate.Teeth.Any(t => vodo.Text == t.ToothNumberForDisplay))
                {
                    scene.RemoveObject(viewObj, true);
                }
            }

            foreach (ToothSetup toothSetup in ipi.GeneralToothInformation)
            {
                // Planning entries for teeth that the jaw lacks are skipped. This happens, for
                // example, with teeth removed just before.
                Tooth toothInJaw = jawToUpdate.Teeth.Find(t => t.ToothNumber == toothSetup.ToothNumberFDI);
                if (toothInJaw == null)
                {
                    continue;
                }

                // Both flags are computed before the implant type is overwritten below. The second
                // one therefore reflects the tooth's previous implant type, not the planned one.
                var toothIsRegularImplantAbutmentMasterOrPontic = ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(toothSetup.ImplantType);
                var toothHasReconstructionTypeSetButImplantPlanningWantsToConvertItIntoImplantAbutmentMasterOrPonticType = ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(toothInJaw.ImplantType) && (toothIsRegularImplantAbutmentMasterOrPontic == false);

                // The planned implant type always wins, and each change is logged as a session
                // event with the old and new values.
                if (toothInJaw.ImplantType != toothSetup.ImplantType)
                {
                    ErrorReporting.AddSessionEvent("ImplantPlanningImportReplacesImplantType(ToothNumber=" + toothInJaw.ToothNumber + ", Old=" + toothInJaw.ImplantType + ", New=" + toothSetup.ImplantType + ")");
                    toothInJaw.ImplantType = toothSetup.ImplantType;
                }

                // Replacement rules: replace when the old type is None or deleted-after-planning,
                // in planning mode, when preserving is disabled, when an implant planning type is
                // dropped, or for newly added teeth. Otherwise replace only when the new type has
                // a reconstruction and the old one does not, or when an immediate load type meets
                // a tooth that now has an implant type.
                if (toothInJaw.ReconstructionType != toothSetup.ReconstructionType)
                {
                    var oldReconstructionType = toothInJaw.ReconstructionType;
                    var newReconstructionType = toothSetup.ReconstructionType;

                    bool replaceReconstructionType = false;

                    if ((oldReconstructionType == ReconstructionType.None
                        || DentalData.Config.ApplicationSettings.ImplantPlanningMode
                        || DentalData.Config.ApplicationSettings.ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject == false
                        || oldReconstructionType == ReconstructionType.DeletedAfterRestorativePlanningWithImplantPlanning)
                        || toothHasReconstructionTypeSetButImplantPlanningWantsToConvertItIntoImplantAbutmentMasterOrPonticType
                        || modifiedDeletedOrReconfiguredTeeth.Contains(toothInJaw))
                    {
                        // The reconstruction type can be replaced unconditionally.
                        replaceReconstructionType = true;
                    }
                    else if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(newReconstructionType) && !ReconstructionTypeCollection.TeethWithReconstructions.Contains(oldReconstructionType))
                    {
                        // If the restorative planning did not have a reconstruction but the implant planning has, we set the new value.
                        replaceReconstructionType = true;
                    }
                    else if (oldReconstructionType == ReconstructionType.AbutmentMasterImmediateLoad || oldReconstructionType == ReconstructionType.PonticImmediateLoad)
                    {
                        // Immediate load reconstruction types are only replaced if an implant type is set.
                        if (toothInJaw.ImplantType != ImplantType.None)
                        {
                            // ImplantType here already holds the planned value set above. For
                            // example, an immediate load pontic whose tooth is planned with an
                            // implant becomes the planned type, while one planned without an
                            // implant keeps its immediate load type.
                            replaceReconstructionType = true;
                        } else
                        {
                            // Preserve immediate load reconstruction type (AbutmentMaster or Pontic)!
                            replaceReconstructionType = false;
                        }
                    }
                    else
                    {
                        // All other reconstruction types are preserved in this case.
                        replaceReconstructionType = false;
                    }

                    if (replaceReconstructionType)
                    {
                        ErrorReporting.AddSessionEvent("ImplantPlanningImportReplacesReconstructionType(ToothNumber=" + toothInJaw.ToothNumber + ", Old=" + toothInJaw.ReconstructionType + ", New=" + newReconstructionType + ")");

                        // Store the original old type as removed reconstruction type (if not yet set) 
                        if (!toothInJaw.RemovedReconstructionType.HasValue)
                        {
                            // Only the first replaced type is stored, so repeated imports keep the
                            // tooth's type from before any import.
                            toothInJaw.RemovedReconstructionType = oldReconstructionType;
                        }

                        toothInJaw.ReconstructionType = newReconstructionType;
                    }
                }

                // Add a temporary missing part and remove it again to update the missing meshes of the jaw.
                ToothPart missingMeshPart = new ToothPart(ToothPartType.Missing, scene);

                // The temporary Missing part exists only so that RemoveMissingMesh can update the
                // jaw's missing-mesh bookkeeping for this tooth. It is removed again right after,
                // so the tooth ends without it.
                toothInJaw.AddPart(missingMeshPart);

                jawToUpdate.RemoveMissingMesh(missingMeshPart);

                missingMeshPart.RemovePart();
            }

            // For a single-jaw planning, the other jaw is marked as antagonist. For example, a
            // planning on "lower" marks the upper jaw. A dual planning marks nothing.
            if (ignoreOpposingTeeth)
            {
                // Ignore Opposing teeth, if there are some.
                if (ipi.JawThatWasUsedForPlanning != JawType.Dual.ToString().ToLowerInvariant())
                {
                    JawType opposingJaw = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? JawType.Lower : JawType.Upper;
                    ImplantPlanningHelper.SetJawAsAntagonist(jawToUpdate, opposingJaw);
                }
            }
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// Use for implants.
        /// </summary>
        public void AddLibraryPartsFromImportedImplantPlanningInformationToScene(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, List<ImportedLibraryStateBase> plannedOrMissingImplantConfigs, CreateAnchorPinDelegate createAnchorPinDelegate, List<ImplantPlanningInfoFile.ImplantPlanningInfo> allIPIFilesToImport)
        {
            // FindAll and ToList build new lists, so later removals from the anchor pin list do
            // not change the caller's list.
            AddImplantPartsFromImportedImplantPlanningInformationToScene(jaw, scene, ipi, plannedOrMissingImplantConfigs.FindAll(iics => iics is ImportedImplantLibraryState).Cast<ImportedImplantLibraryState>().ToList(), allIPIFilesToImport);

            AddAnchorPinPartsFromImportedImplantPlanningInformationToScene(jaw, scene, ipi, plannedOrMissingImplantConfigs.FindAll(iics => iics is ImportedAnchorPinLibraryState).Cast<ImportedAnchorPinLibraryState>().ToList(), createAnchorPinDelegate);
        }

        /// <summary>
        /// Use postprocessing of imported implant planning information for a specific jaw-scene-project-combination.
        /// Use for anchor pin parts.
        /// </summary>
        public void AddAnchorPinPartsFromImportedImplantPlanningInformationToScene(
            Jaw jaw,
            Scene scene,
            ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
            List<ImportedAnchorPinLibraryState> plannedOrMissingAnchorPinLibrariesStates,
            CreateAnchorPinDelegate createAnchorPinDelegate)
        {
            // Anchor pins are placed only in implant planning mode, with a factory delegate and at
            // least one pin and one state. Otherwise nothing happens.
            if (jaw == null
                || jaw.Teeth.Count == 0
                || ipi == null
                || ipi.AnchorPinInfos == null
                || ipi.AnchorPinInfos.Count == 0
                || plannedOrMissingAnchorPinLibrariesStates == null
                || plannedOrMissingAnchorPinLibrariesStates.Count == 0
                || !DentalData.Config.ApplicationSettings.ImplantPlanningMode 
                || createAnchorPinDelegate == null)
            {
                return;
            }

            foreach (ImplantPlanningInfoFile.AnchorPinInfo anchorPinInfo in ipi.AnchorPinInfos)
            {
                // The first state with the same descriptor is used and then removed from the list
                // below. Two pins with the same descriptor therefore take two different states, in
                // list order.
                var plannedConfigsAnchorPin =
                    plannedOrMissingAnchorPinLibrariesStates.Find(
                        state =>
                        state.PlannedAnchorPinConfigCAMDescriptor.Equals(anchorPinInfo.AnchorPinLibraryEntryDescriptor));

                // States without a resolved library config are skipped, so their pins are not
                // created and remain reported as missing.
                if (plannedConfigsAnchorPin != null && plannedConfigsAnchorPin.PlannedAnchorPinConfig != null)
                {
                    try
                    {
                        plannedOrMissingAnchorPinLibrariesStates.Remove(plannedConfigsAnchorPin);

                        // The literal "upper" tells the factory whether the pin belongs to the
                        // upper jaw. Any other value, including "dual", is treated as lower.
                        DentalData.ImplantPlanning.AnchorPin ap =
                            createAnchorPinDelegate.Invoke(plannedConfigsAnchorPin.PlannedAnchorPinConfig, plannedConfigsAnchorPin.PlannedTooth, scene, jaw, ipi.JawThatWasUsedForPlanning.Equals("upper"), new ToothProcessorException());

                        if (ap != null)
                        {
                            ap.ArtificialTooth = plannedConfigsAnchorPin.PlannedTooth;
                            plannedConfigsAnchorPin.PlannedTooth = ap.Tooth;
                            ((ViewerObject)ap.SafetyDistanceObject).Visible = false;
                            ((ViewerObject)ap.SafetyDistanceObject).IsMouseCollider = MouseColliderState.Disable;
                            // Registered plannings give the pin axes in scan coordinates.
                            // Unregistered ones give them in DICOM coordinates and use them as
                            // they are.
                            ImplantLibraryReferenceCoordinateSystem referenceCoordinateSystemAfterImplantPlanning = ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable ? new ImplantLibraryReferenceCoordinateSystem(anchorPinInfo.AnchorPinAxisOcclusalInScanCoordinates, anchorPinInfo.AnchorPinAxisImplantOrientationInScanCoordinates, anchorPinInfo.AnchorPinReferencePointInScanCoordinates, false) : new ImplantLibraryReferenceCoordinateSystem(anchorPinInfo.AnchorPinAxisOcclusalInDicomCoordinates, anchorPinInfo.AnchorPinAxisImplantOrientationInDicomCoordinates, anchorPinInfo.AnchorPinReferencePointInDicomCoordinates, false);
                            // Apply the transformation of the registration object used for planning.
                            if (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable)
                            {
                                // Scan coordinates are moved into the scene by the transformation
                                // of the registration object used for planning.
                                referenceCoordinateSystemAfterImplantPlanning = referenceCoordinateSystemAfterImplantPlanning.GetTransformed(GetTransformationOfRegistrationObjectUsedForPlanning(ipi));
                            }
                            // The pin is first aligned to the reference system and then baked into
                            // its mesh. Doing these steps in the other order would leave the mesh
                            // at its library position.
                            ImplantLibraryReferenceCoordinateSystem.AlignAlreadyLoadedImplantLibraryPartToSpecificReferenceCoordinateSystem(ap, plannedConfigsAnchorPin.PlannedAnchorPinConfig, referenceCoordinateSystemAfterImplantPlanning);
                            ((ViewerObject)ap).ApplyTransformationToMesh();

                            ap.PinIndex = anchorPinInfo.ID.ToString();
                            // The label objects are refreshed after every pin, so each new
                            // PinIndex shows up at once.
                            ImplantPlanningHelper.UpdateAnchorPinTextObjects();
                        }
                        else
                        {
                            ErrorReporting.AddSessionEvent("Import implant planning information: anchor pin creation for + " + plannedConfigsAnchorPin.PlannedAnchorPinConfigCAMDescriptor + " failed!");
                            // Clearing the config marks the pin as unavailable for later
                            // inconsistency reporting.
                            plannedConfigsAnchorPin.PlannedAnchorPinConfig = null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // In debugging or unit test runs the failure is rethrown with its message.
                        // Otherwise it is logged, and the import continues with the next pin.
                        if (Debugger.IsAttached || DentalData.Config.ApplicationSettings.UnitTestMode == true)
                        {
                            throw new System.Exception("Import implant planning information: anchor pin creation failed! Reason: " + ex.Message);
                        }
                        ErrorReporting.AddSessionEvent("Import implant planning information: anchor pin creation failed!");
                        plannedConfigsAnchorPin.PlannedAnchorPinConfig = null;
                    }
                }
            }
        }

        /// <summary>
        /// Implant planning information file needs to be checked if it was manipulated from outside.
        /// </summary>
        private bool HasImplantPlanningFileValidHashSignature(string implantPlanningInfoFileToImport)
        {
            if (File.Exists(implantPlanningInfoFileToImport))
            {
                // The flag separates a file that is not valid XML from a signature that fails
                // verification, so each failure is reported with its own message.
                var pirIsValid = false;
                try
                {
                    var xml = new System.Xml.XmlDocument();
                    xml.Load(implantPlanningInfoFileToImport);
                    pirIsValid = true;

                    var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                    // The verification key comes from the file manager's key string in RSA XML key
                    // format.
                    rsa.FromXmlString(ImplantPlanningInfoFile.ImplantPlanningInfoFileManager.K);

                    // The result comes only from the XML signature check. Any exception while
                    // loading or verifying makes the method return false.
                    return DentalConfig.Crypto.XMLSignatures.VerifyXml(xml, rsa, false);
                }
                catch (System.Exception ex)
                {
                    if (pirIsValid == false)
                    {
                        ErrorReporting.HandleException(new System.Exception("ImplantPlanningInformationDeserializationIssue", ex), true, "FileName:" + implantPlanningInfoFileToImport);
                    }
                    else
                    {
                        ErrorReporting.HandleException(new System.Exception("ImplantPlanningInformationDeserializationRSAValidationIssue", ex), true, "FileName:" + implantPlanningInfoFileToImport);
                    }

                    return false;
                }
            }

            // A missing file is reported and treated as an invalid signature, so the import is not
            // carried out.
            ErrorReporting.HandleException(new System.Exception("ImplantPlanningInformationFileMissing"), true, "FileName:" + implantPlanningInfoFileToImport);
            return false;
        }

        /// <summary>
        /// Clears every planned implant, stock abutment and abutment interface part, with its
        /// config, from each tooth. It then disposes the objects that the library manager queued
        /// for manual disposal.
        /// </summary>
        private void RemoveAddedImplantConfigsAndImplantPartsFromToothAndScene(Jaw jaw, Scene scene)
        {
            foreach (var tooth in jaw.Teeth)
            {
                ToothPart implantPart = tooth[ToothPartType.ImplantForImplantPlanning];
                if (implantPart != null)
                {
                    ToothPart part = implantPart;
                    ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(part, tooth, scene);
                }

                ToothPart stockAbutmentPart = tooth[ToothPartType.StockAbutment];
                if (stockAbutmentPart != null)
                {
                    ToothPart part = stockAbutmentPart;
                    ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(part, tooth, scene);
                }

                ToothPart abutmentInterfacePart = tooth[ToothPartType.AbutmentInterface];
                if (abutmentInterfacePart != null)
                {
                    ToothPart part = abutmentInterfacePart;
                    ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(part, tooth, scene);
                }

                // Remove the implant config of the tooth
                tooth.ImplantConfig = null;
            }

            // The queued objects are disposed only after all teeth are cleared, and the queue is
            // emptied so they are not disposed twice.
            ImplantLibraryManager.Instance.ObjectsToDisposeManually.ForEach(c => c.Dispose());
            ImplantLibraryManager.Instance.ObjectsToDisposeManually.Clear();
        }

        private ImplantConfig GetImplantPlaceHolderConfig(Scene scene, ImplantPlanningInfoFile.ImplantInfo implantInfo)
        {
            // A placeholder needs at least one connection ID. The connection ID list itself must
            // not be null.
            if (implantInfo == null || scene == null || implantInfo.ImplantConnectionIDs.Count == 0)
            {
                return null;
            }

            ImplantLibraryEntry placeholder = new ImplantLibraryEntry();
            IImplantLibraryEntry placeholderEntry = placeholder;

            // The display name is the descriptor text before the first " :" plus a translated
            // hint. For example, "A : B : C" becomes "A" followed by the hint. The descriptor must
            // contain " :", otherwise IndexOf gives -1 and Substring throws.
            placeholderEntry.DisplayInformation = implantInfo.ImplantLibraryEntryDescriptor.Substring(0, implantInfo.ImplantLibraryEntryDescriptor.IndexOf(" :")) + " " + ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.PlannedLibraryFolderNameHint"];

            placeholderEntry.Add(new ImplantTypeConfig());
            IImplantLibraryEntry placeholderType = placeholder.TypeConfig[0];
            placeholderType.Add(new ImplantSubtypeConfig());
            IImplantLibraryEntry placeholderSubtype = placeholder.TypeConfig[0].SubtypeConfig[0];

            placeholderType.DisplayInformation = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPlaceholderTypeSubtypeLabel"];
            placeholderSubtype.DisplayInformation = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPlaceholderTypeSubtypeLabel"];

            placeholderEntry.ImplantConnectionIDs = implantInfo.ImplantConnectionIDs;
            placeholderEntry.ImplantID = implantInfo.ImplantID;
            // Values missing from the file become 0 for length and platform diameter. Body
            // diameter stays null unless it was specified.
            placeholderSubtype.ImplantLength = implantInfo.ImplantOfficialLength.GetValueOrDefault();
            placeholderSubtype.ImplantPlatformDiameter = implantInfo.ImplantOfficialDiameter.GetValueOrDefault();
            placeholderSubtype.ImplantBodyDiameter = implantInfo.ImplantOfficialBodyDiameterSpecified ? (double?)(implantInfo.ImplantOfficialBodyDiameter.Value) : null;
            placeholderSubtype.BoneHeightOffset = implantInfo.BoneHeightOffset;
            placeholderSubtype.BoneLevelToCatalogOffset = implantInfo.BoneLevelToCatalogOffset;
            placeholderSubtype.ReferenceHeightOffset = implantInfo.ReferenceHeightOffset;
            placeholderSubtype.RotationLockCount = implantInfo.RotationLockCount;
            placeholderSubtype.ReferenceRotationOffset = implantInfo.ReferenceRotationOffset;
            placeholderSubtype.RotationMarkerToReferenceOffset = implantInfo.RotationMarkerToReferenceOffset;

            // If we use the library, we know that all position/orientation data is transformed to apply
            // to file coordinates. In this case we must apply the inverse in order to ensure proper work.
            Matrix4 m = implantInfo.MatrixImplantGeometryInDicomCoordinates.GetValueOrDefault().Inverse();

            // The inverse of the implant geometry matrix maps the planned axes and reference point
            // back into the implant's file coordinates, which is the frame that library entries
            // use.
            ImplantLibraryReferenceCoordinateSystem originalCS = new ImplantLibraryReferenceCoordinateSystem(
                m.MultDirMatrix(implantInfo.ImplantAxisOcclusalInDicomCoordinates),
                m.MultDirMatrix(implantInfo.ImplantAxisImplantOrientationInDicomCoordinates),
                m * implantInfo.ImplantReferencePointInDicomCoordinates,
                false);

            // Without a rotation marker the symmetric mesh is used. The real placeholder file is
            // taken when it was found, and the generated cylinder otherwise.
            placeholderEntry.ImplantForImplantPlanningFilename = (_placeholderMeshWithoutRotationMarkerExist) ? _placeholderMeshWithoutMarkerFileName : _cylinderMeshWithoutMarkerFileName;

            if (implantInfo.ImplantRotationMarkerDirectionInDicomCoordinatesSpecified)
            {
                // For example, a planned implant with a rotation marker and existing placeholder
                // files references placeholder_with_rotation_marker.stl. Without those files it
                // references cylinder_with_rotation_marker.stl.
                placeholderEntry.ImplantForImplantPlanningFilename = (_placeholderMeshWithRotationMarkerExist) ? _placeholderMeshWithMarkerFileName : _cylinderMeshWithMarkerFileName;
            }

            // Both placeholder and cylinder files live in the same Placeholder folder under the
            // implant library directory.
            placeholder.FullDirectoryName = _placeholderFullDirName;

            // The keyword copies the display name, so each placeholder is identified by its vendor
            // prefix and hint.
            placeholderEntry.Keyword = placeholderEntry.DisplayInformation;

            placeholder.AxisOcclusal = originalCS.AxisOcclusal;
            // The asymmetric axis is the implant orientation rotated around the occlusal axis by
            // minus the reference rotation offset. For example, an offset of 90 degrees rotates it
            // by -π/2.
            placeholderEntry.AxisAsymmetric = Matrix4.Rotation(originalCS.AxisOcclusal, -(implantInfo.ReferenceRotationOffset.GetValueOrDefault() / 180.0) * System.Math.PI).MultDirMatrix(originalCS.AxisImplantOrientation);
            placeholder.LibraryType = ImplantLibraryType.Implant;
            // The entry is marked as verified, so the library does not try to check a cache for a
            // mesh that exists only as a placeholder.
            placeholder.CacheVerified = true;

            /* Create new dummy related implant config */

            ImplantConfig config = new ImplantConfig();
            // Selecting the only subtype fills the config's selected type and entry as well.
            config.SetSelectedRecursive(placeholder.TypeConfig[0].SubtypeConfig[0]);
            // Sets the non-public field _warningDisplayed to true through reflection. If that
            // field is renamed, GetField returns null and this line throws.
            config.GetType().GetField("_warningDisplayed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(config, true);

            // The placeholder counts as signed only if the file says the library signature was
            // specified and correct, and that signature is not on the recalled list.
            config.IsSigned = implantInfo.ImplantLibrarySignatureWasCorrect.GetValueOrDefault(false) && implantInfo.ImplantLibrarySignatureSpecified && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(implantInfo.ImplantLibrarySignature, LibrarySignatureType.Implant);

            /* Add secondary connection */

            if (implantInfo.ImplantSecondaryReferencePointInDicomCoordinatesSpecified)
            {
                // primaryCS is the placeholder's reference system in library coordinates. The two
                // planning systems give the primary and secondary connections in DICOM
                // coordinates.
                ImplantLibraryReferenceCoordinateSystem primaryCS = new ImplantLibraryReferenceCoordinateSystem(config, false, false);
                ImplantLibraryReferenceCoordinateSystem primaryCStoolsCS = new ImplantLibraryReferenceCoordinateSystem(implantInfo.ImplantAxisOcclusalInDicomCoordinates,
                                                                    implantInfo.ImplantAxisImplantOrientationInDicomCoordinates,
                                                                    implantInfo.ImplantReferencePointInDicomCoordinates, false);
                ImplantLibraryReferenceCoordinateSystem secondaryCStoolsCS = new ImplantLibraryReferenceCoordinateSystem(implantInfo.ImplantSecondaryAxisOcclusalInDicomCoordinates,
                                                                       implantInfo.ImplantSecondaryAxisImplantOrientationInDicomCoordinates,
                                                                       implantInfo.ImplantSecondaryReferencePointInDicomCoordinates, false);
                // Moving the secondary planning system by the primary planning-to-library
                // transform expresses it in library coordinates. The transform from the library
                // primary system to that result is the matrix to the secondary connection.
                Matrix4 matrixToSecondary = primaryCS.GetTransformationTo(secondaryCStoolsCS.GetTransformed(primaryCStoolsCS.GetTransformationTo(primaryCS)));
                placeholderEntry.MatrixToSecondaryConnection = matrixToSecondary;
            }

            return config;
        }

        /// <summary>
        /// This function checks if there are any mesh to be used as hidden placeholder meshes already existing.
        /// Otherwise the function will create the cylinder meshes as placeholder mesh instead.
        /// </summary>
        private bool CheckAndCreateImplantPlaceholderMeshes(Scene scene)
        {
            // Existing placeholder files take precedence. Cylinders are generated and saved only
            // when those files are missing or cannot be loaded as non-empty meshes.
            if (CheckForExistingPlaceholderMeshes(scene, _placeholderFullDirName, _placeholderMeshWithMarkerFileName, _placeholderMeshWithoutMarkerFileName) == false)
            {
                // Placeholder meshes not exist, so create them!
                return CreateAndSetCylinderMeshAsPlaceholder(scene, _placeholderFullDirName, _cylinderMeshWithMarkerFileName, _cylinderMeshWithoutMarkerFileName);
            }
            else
            {
                // Both flags are set together, matching the rule that HasImplantPlaceholderMeshes
                // needs both meshes.
                _placeholderMeshWithRotationMarkerExist = true;
                _placeholderMeshWithoutRotationMarkerExist = true;
                return true;
            }
        }

        /// <summary>
        /// This function checks if the placeholder meshes exist and can be loaded.
        /// </summary>
        public bool CheckForExistingPlaceholderMeshes(Scene scene, string placeholderDirFulName, string placeholderNameWithMarkerAndExtension, string placeholderNameWithoutMarkerAndExtension)
        {
            // The paths are joined with a backslash, so the folder name must not end with one.
            var fileNameWithMarker = placeholderDirFulName + "\\" + placeholderNameWithMarkerAndExtension;
            var fileNameWithoutMarker = placeholderDirFulName + "\\" + placeholderNameWithoutMarkerAndExtension;

            if (File.Exists(fileNameWithMarker) && File.Exists(fileNameWithoutMarker))
            {
                var placeholderMeshesArePresent = false;
                try
                {
                    // Each mesh is loaded into the scene only to test it. A part counts as valid
                    // when it is a mesh object with at least one vertex.
                    var meshWithMarker = scene.LoadToothPartByDialogOrFileName(String.Empty, ToothPartType.All_Unsegm_Model, fileNameWithMarker, null);
                    var meshWithoutMarker = scene.LoadToothPartByDialogOrFileName(String.Empty, ToothPartType.All_Unsegm_Model, fileNameWithoutMarker, null);

                    placeholderMeshesArePresent = meshWithMarker.IsMeshObject && meshWithoutMarker.IsMeshObject && meshWithMarker.VertexCount > 0 && meshWithoutMarker.VertexCount > 0;

                    // The test meshes are removed again, so a successful check leaves the scene
                    // unchanged.
                    scene.RemoveObject(meshWithMarker, true);
                    scene.RemoveObject(meshWithoutMarker, true);
                }
                catch (System.Exception)
                {
                    // With a debugger attached a load failure throws. Otherwise the meshes count
                    // as absent and cylinders are generated instead.
                    if (Debugger.IsAttached)
                    {
                        throw new System.Exception("Placeholder meshes exist but they could not load correctly!");
                    }

                    placeholderMeshesArePresent = false;
                }

                return placeholderMeshesArePresent;
            }

            return false;
        }

        /// <summary>
        /// Creates cylinder meshes with and without a rotation marker and saves them
        /// to be used as placeholder meshes.
        /// </summary>
        private bool CreateAndSetCylinderMeshAsPlaceholder(Scene scene, string placeholderDirFulName, string placeholderNameWithMarkerAndExtension, string placeholderNameWithoutMarkerAndExtension)
        {
            try
            {
                // The Placeholder folder is created when needed, so the save below can succeed
                // even on a fresh library directory.
                if (!Directory.Exists(placeholderDirFulName))
                {
                    Directory.CreateDirectory(placeholderDirFulName);
                }

                // The cylinder starts at (0,0,-3) and runs along Z. The remaining arguments are
                // passed to the mesh factory unchanged.
                var cylinderWithoutMarkerToSave = MeshFactoryDotNet.CreateCylinder(scene, _defaultPlaceholderOcclusalAxis * (-3), Vec3.AxisZ, 1f, 6, 100, 2);
                
                var fileNameOfCMWOM = Path.Combine(placeholderDirFulName, placeholderNameWithoutMarkerAndExtension);
                // An existing file is deleted before saving. The symmetric mesh is saved before
                // the marker is cut, because both files come from the same cylinder object.
                if (File.Exists(fileNameOfCMWOM))
                {
                    File.Delete(fileNameOfCMWOM);
                }
                cylinderWithoutMarkerToSave.SaveToFile(MeshFileFormat.Stl, fileNameOfCMWOM);

                // The marker sphere is centred at (0,-0.75,0) with radius 0.1, so it only touches
                // the cylinder on one side and breaks its rotational symmetry.
                var sphere2ToSubtractFromCylinder = MeshFactoryDotNet.CreateSphere(scene, _defaultPlaceholderRotationMarkerDirection * 0.75, 0.1f);
                // The boolean operation changes the cylinder itself, which is then saved a second
                // time as the mesh with a rotation marker.
                MeshFactoryDotNet.BooleanOperationOnMesh(BooleanOperationType.Difference,cylinderWithoutMarkerToSave, sphere2ToSubtractFromCylinder);
                
                var fileNameOfCMWM = Path.Combine(placeholderDirFulName, placeholderNameWithMarkerAndExtension);
                if (File.Exists(fileNameOfCMWM))
                {
                    File.Delete(fileNameOfCMWM);
                }
                cylinderWithoutMarkerToSave.SaveToFile(MeshFileFormat.Stl, fileNameOfCMWM);

                // Both helper meshes are removed from the scene after saving. Only the files on
                // disk are kept.
                scene.RemoveObject(cylinderWithoutMarkerToSave, true);
                scene.RemoveObject(sphere2ToSubtractFromCylinder, true);
            }
            catch (System.Exception)
            {
                if (Debugger.IsAttached)
                {
                    throw new System.Exception("Alternative cylinder meshes as placeholders could not be generated!");
                }

                // Any failure while creating or saving returns false, which tells the caller that
                // no replacement meshes are available for missing implants.
                return false;
            }

            return true;
        }

        #endregion

        #region Import Tooth Model Design Informations

        /// <summary>
        /// Checks whether tooth model design information must be imported and performs the import.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once UnusedParameter.Global
        public ImportStates CheckForAndPerformToothModelDesignImport(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, LoadToothModelForToothDelegate pointerToLoadToothmodelProcessor, bool skipToothModelImport = true)
        {
            // Check, if the import is required
            if (ipi.ToothModelDesignInfoInScanCoordinatesSpecified == false && ipi.ToothModelDesignInfoInInDicomCoordinatesSpecified == false)
            {
                // Files without tooth model design data need no import, so the caller simply
                // continues.
                return ImportStates.ProceedWithImport;
            }

            if (skipToothModelImport == true)
            {
                // The tooth model import is skipped by default. Callers must pass false to perform
                // it.
                return ImportStates.ProceedWithImport;
            }

            // A null setting means no preference. If the dental project already loaded tooth
            // models, null becomes true. For example, null with two loaded models gives true,
            // while an explicit false stays false.
            bool? DentalProjectLoadToothModelsPreferForImmediateLoad = DentalData.Config.ApplicationSettings.DentalProjectLoadToothModelsPreferForImmediateLoad;
            List<ToothPart> DentalProjectLoadToothModels = jaw.Teeth.Select(t => DentalProjectImporter.GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(t)).Where(tp => tp != null).ToList();
            if (DentalProjectLoadToothModelsPreferForImmediateLoad.GetValueOrDefault(true) && DentalProjectLoadToothModels.Count > 0 && DentalProjectLoadToothModelsPreferForImmediateLoad == null)
            {
                DentalProjectLoadToothModelsPreferForImmediateLoad = true;
            }

            var importState = ImportStates.PerformToothModelDesignImport;

            // Teeth with planned tooth models that do not exist in the jaw
            var missingToothNumbersInJawForPlannedToothModels = this.GetMissedTeethInJawForPlannedToothModels(jaw, ipi);
            // When dental project models are preferred, tooth numbers already covered by such a
            // model are dropped from the list of missing teeth, so they are not reported.
            if (DentalProjectLoadToothModelsPreferForImmediateLoad.GetValueOrDefault(true) && missingToothNumbersInJawForPlannedToothModels != null && missingToothNumbersInJawForPlannedToothModels.Count > 0 && DentalProjectLoadToothModels.Count > 0)
            {
                missingToothNumbersInJawForPlannedToothModels.RemoveAll(tn => DentalProjectLoadToothModels.Any(tp => tp.Tooth != null && tp.Tooth.ToothNumber == tn));
            }
            if (missingToothNumbersInJawForPlannedToothModels != null && missingToothNumbersInJawForPlannedToothModels.Count > 0)
            {
                // The dialog decides the state. Only PerformToothModelDesignImport continues with
                // the import; SkipToothModelDesignImport ends it below.
                importState = ImplantPlanningInformationImportManagerGUI.ShowMissedTeethInJawForPlannedToothModelsAndAskForProceeding(missingToothNumbersInJawForPlannedToothModels);
            }

            List<MissingToothModelLibrary> missingToothModelLibraries = null;
            List<string> teethWithToothModelsAndModifiedShapeInPlanning = null;
            if (importState != ImportStates.SkipToothModelDesignImport)
            {
                if (importState == ImportStates.PerformToothModelDesignImport)
                {
                    // Returns the libraries that could not be used and fills the list of teeth
                    // whose models changed shape during planning.
                    missingToothModelLibraries = this.ImportToothModelDesign(jaw, scene, ipi, missingToothNumbersInJawForPlannedToothModels, ref teethWithToothModelsAndModifiedShapeInPlanning, pointerToLoadToothmodelProcessor, DentalProjectLoadToothModelsPreferForImmediateLoad);
                }
                else
                {
                    // Any other state from the dialog, for example a cancel state, imports
                    // nothing. It throws only under a debugger.
                    if (Debugger.IsAttached)
                    {
                        throw new System.Exception("No valid import state.");
                    }
                }

                // If models are missing, inform the user and ask if she wants to proceed without importing the model.
                if (missingToothModelLibraries != null && missingToothModelLibraries.Count > 0)
                {
                    // The user decides whether to keep going without the affected models. Choosing
                    // to proceed without them removes the models already loaded for those teeth.
                    importState = ImplantPlanningInformationImportManagerGUI.ShowInformationAboutMissingToothModelLibrariesAndAskUserHowToProceed(missingToothModelLibraries);

                    if ((importState == ImportStates.ProceedWithImportButSkipToothModelImport))
                    {
                        // Remove the tooth models of the teeth affected by missing libraries.
                        foreach (var missingToothModelLibrary in missingToothModelLibraries)
                        {
                            foreach (var tooth in missingToothModelLibrary.TeethWithAffectedToothModelLibrary)
                            {
                                // Every tooth model part type is removed, including models that
                                // did load, so no tooth keeps a partial model set.
                                foreach (var part in tooth.GetPartsOfTypes(ToothPartTypeCollection.ToothModelToothPartTypes))
                                {
                                    part.RemovePart();
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A skipped import is reported as ProceedWithImport, so the rest of the planning
                // import continues.
                return ImportStates.ProceedWithImport;
            }

            // The shape notification is shown only when the import went ahead unchanged, not when
            // the user chose to skip models.
            if (importState == ImportStates.PerformToothModelDesignImport)
            {
                if (teethWithToothModelsAndModifiedShapeInPlanning != null && teethWithToothModelsAndModifiedShapeInPlanning.Count > 0)
                {
                    ImplantPlanningInformationImportManagerGUI.ShowNotificationAboutToothModelsWithModifiedShape(teethWithToothModelsAndModifiedShapeInPlanning);
                }
            }
            return importState;
        }

        /// <summary>
        /// Imports the planned tooth models and returns the tooth model libraries that could not be used.
        /// </summary>
        public List<MissingToothModelLibrary> ImportToothModelDesign(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, List<int> missedToothNumbersInJawForPlannedToothModels, ref List<string> teethWithToothModelsAndModifiedShapeInPlanning, LoadToothModelForToothDelegate pointerToLoadToothmodelProcessor, bool? DentalProjectLoadToothModelsPreferForImmediateLoad)
        {
            // The design data must exist in the coordinate system that matches the registration
            // state: scan coordinates when registered, DICOM coordinates otherwise.
            if (jaw == null || scene == null || ipi == null || ipi.DicomRegistrationInformation == null || (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInScanCoordinates == null || !ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInInDicomCoordinates == null || missedToothNumbersInJawForPlannedToothModels == null))
            {
                return null;
            }

            DesignInfoFileXML.DesignInfo toothModelDesignInfo = ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable ? ipi.ToothModelDesignInfoInScanCoordinates : ipi.ToothModelDesignInfoInInDicomCoordinates;
            // Scan-coordinate imports are already in the scan frame, so the registration
            // transformation is replaced by identity.
            Matrix4 transformationRegistrationObject = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
            if (jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.GetValueOrDefault(false))
            {
                transformationRegistrationObject = Matrix4.Identity;
            }

            var missingToothModelLibrariesExistMore = new List<MissingToothModelLibrary>();

            foreach (DesignInfoFileXML.ToothModel tm in toothModelDesignInfo.PlacedToothModels)
            {
                // Models planned for teeth that the jaw lacks were already reported to the user
                // and are skipped.
                if (missedToothNumbersInJawForPlannedToothModels.Contains(tm.ToothLibraryToothNumberFDI))
                {
                    continue;
                }

                var t = jaw.Teeth.Find(tooth => tooth.ToothNumber == tm.ToothLibraryToothNumberFDI);
                // The preference falls back from the argument to the application setting and then
                // to true. A tooth that already has a model loaded from the dental project keeps
                // it, and this is logged.
                if (t != null && DentalProjectLoadToothModelsPreferForImmediateLoad.GetValueOrDefault(DentalData.Config.ApplicationSettings.DentalProjectLoadToothModelsPreferForImmediateLoad.GetValueOrDefault(true)))
                {
                    var dentalProjectToothModel = DentalProjectImporter.GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(t);
                    if (dentalProjectToothModel != null)
                    {
                        DentalConfig.ErrorReporting.AddSessionEvent("ImplantPlanningInformationImport.ImportToothModelPrefersPreviouslyLoadedToothModelFromDentalProject(ToothNumber=" + t.ToothNumber + ",Type=\"" + dentalProjectToothModel.PartType +
                                           "\", FileName=\"" + dentalProjectToothModel.FileName + "\")");
                        continue;
                    }
                }

                var outOfDateToothModelLibraryState = this.ImportToothModel(tm, t, scene, transformationRegistrationObject, ref teethWithToothModelsAndModifiedShapeInPlanning, pointerToLoadToothmodelProcessor);
                // False means loading failed or the hash did not match. Such models are grouped by
                // their library name so the user sees one entry per library.
                if (!outOfDateToothModelLibraryState)
                {
                    var isNewMissingToothModelLibrary = true;
                    foreach (var missingToothModelLibrary in missingToothModelLibrariesExistMore)
                    {
                        // For example, models for teeth 11 and 21 from the same library produce
                        // one entry listing both teeth.
                        if (missingToothModelLibrary.AffectedToothModelLibraryName.Equals(tm.ToothLibraryName))
                        {
                            missingToothModelLibrary.TeethWithAffectedToothModelLibrary.Add(t);
                            isNewMissingToothModelLibrary = false;
                            break;
                        }
                    }

                    if (isNewMissingToothModelLibrary)
                    {
                        // The file name is repaired before it is recorded, so the report shows the
                        // library-relative path where possible.
                        ToothModelRelativeFileNameFixMissingWrongAbsolutePathIfNeccesary(ref tm.ToothModelRelativeFilename);
                        var missingToothModelLibrary = new MissingToothModelLibrary(t, tm.ToothLibraryName, tm.ToothModelRelativeFilename);
                        missingToothModelLibrariesExistMore.Add(missingToothModelLibrary);
                    }
                }
            }

            return missingToothModelLibrariesExistMore;
        }

        /// <summary>
        /// Repairs absolute tooth model file names so that they are relative to the library directory.
        /// Returns null if nothing was changed, true if the file name was repaired and false if it could not be repaired.
        /// </summary>
        private static bool? ToothModelRelativeFileNameFixMissingWrongAbsolutePathIfNeccesary(ref string toothModelRelativeFilename)
        {
            // Returns null when nothing changed, including for relative names and for absolute
            // names that exist as they are. Returns true after a successful repair and false when
            // no library path could be found.
            if (string.IsNullOrWhiteSpace(toothModelRelativeFilename))
            {
                return null;
            }

            if (System.IO.Path.IsPathRooted(toothModelRelativeFilename))
            {
                string repairedFilename = toothModelRelativeFilename;
                if (System.IO.File.Exists(repairedFilename))
                {
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningTootToothModelRelativeFileNameIsAbsoluteAndWillBeUsedDirectlyWarning(ToothModelRelativeFilename=" + toothModelRelativeFilename + ")");
                    return null;
                }

                // The settings helper first tries to map a path from an older installation onto
                // the current one. The manual search below runs only if that fails.
                if (!DentalData.Config.ApplicationSettings.LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref repairedFilename, (Jaw)null, true))
                {
                    // For example, "D:\X\Library\Teeth\A\11.stl" has "\library\teeth\" at some
                    // index. Cutting 8 characters later, after "\library", leaves
                    // "\Teeth\A\11.stl", which is then appended to LibDir.
                    int libraryIndex = repairedFilename.ToLowerInvariant().LastIndexOf("\\library\\teeth\\");
                    if (libraryIndex < 0)
                    {
                        libraryIndex = repairedFilename.ToLowerInvariant().LastIndexOf("\\library\\pontics\\");
                    }

                    if (libraryIndex < 0)
                    {
                        ErrorReporting.AddSessionEvent("ImportImplantPlanningToothModelRelativeFileNameIsAbsoluteAndNotALibraryPathError(ToothModelRelativeFilename=" + toothModelRelativeFilename + ")");
                        return false;
                    }

                    repairedFilename = DentalData.Config.ApplicationSettings.LibDir + repairedFilename.Substring(libraryIndex + 8);
                }

                // The result must lie inside the library directory to become relative. Otherwise
                // the repair fails and is logged.
                if (!DentalData.Config.ApplicationSettings.LibDir_MakePathRelativeTo(ref repairedFilename, (Jaw)null))
                {
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningToothModelRelativeFileNameIsAbsoluteAndNotALibraryPathError(ToothModelRelativeFilename=" + toothModelRelativeFilename + ")");
                    return false;
                }

                ErrorReporting.AddSessionEvent("ImportImplantPlanningToothModelRelativeFileNameIsAbsoluteAndNotALibraryPathRepairedWarning(ToothModelRelativeFilenameOld=" + toothModelRelativeFilename + ", ToothModelRelativeFilenameNew=" + repairedFilename + ")");
                toothModelRelativeFilename = repairedFilename;
                return true;
            }

            return null;
        }

        private bool ImportToothModel(DesignInfoFileXML.ToothModel toothModel, Tooth tooth, Scene scene, Matrix4 transformationRegistrationObject, ref List<string> teethWithToothModelsAndModifiedShapeInPlanning, LoadToothModelForToothDelegate pointerToLoadToothmodelProcessor)
        {
            // A missing stored matrix, or a registration transformation that is zero or not
            // finite, cannot place the model, so the import counts as failed.
            if (toothModel == null || tooth == null || pointerToLoadToothmodelProcessor == null || scene == null || toothModel.ToothModelMatrixSpecified == false || transformationRegistrationObject.isNaN_Or_Infinity || transformationRegistrationObject.isZero)
            {
                return false;
            }

            // Starts as true and becomes false on a hash mismatch or any failure, which is the
            // value returned to ImportToothModelDesign.
            var plsScenarioMatches = true;
            try
            {
                // 1. Load the filename from definition and ensure it exists
                if (string.IsNullOrWhiteSpace(toothModel.ToothModelRelativeFilename))
                {
                    return false;
                }

                // The repair writes back into the model's file name field, so later reports use
                // the repaired name too.
                ToothModelRelativeFileNameFixMissingWrongAbsolutePathIfNeccesary(ref toothModel.ToothModelRelativeFilename);

                var fileName = Path.Combine(DentalData.Config.ApplicationSettings.LibDir, toothModel.ToothModelRelativeFilename);
                if (!File.Exists(fileName))
                {
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningInformation.ImportToothModelLibraryFileMissing(FileName=" + fileName + "\")");
                    return false;
                }

                // The injected loader returns the loaded part. A null part makes this model count
                // as failed.
                ToothPart tp = pointerToLoadToothmodelProcessor(tooth, scene, fileName);
                if (tp != null)
                {
                    // The file hash is stored on the part under a key and then read back, so the
                    // comparison uses the same value that is kept with the part.
                    tp.SetMeshData_HashSHAFromFile(fileName, "ToothModelFileHashSHA", true);
                    string hashOfToothModelToothPart = string.Empty;
                    tp.GetMeshData_HashSHAFromFile("ToothModelFileHashSHA", out hashOfToothModelToothPart);
                    // A stored hash shorter than the computed one is accepted if it equals the
                    // file's SHA-1 hash, because a SHA-1 digest is shorter than a SHA-256 digest
                    // in the same encoding.
                    if (toothModel.ToothModelFilenameHashSHASpecified == false || !string.Equals(hashOfToothModelToothPart, toothModel.ToothModelFilenameHashSHA))
                    {
                        // Accept files whose stored hash is an SHA1 hash of the same file
                        if (!string.IsNullOrWhiteSpace(toothModel.ToothModelFilenameHashSHA) && !string.IsNullOrWhiteSpace(hashOfToothModelToothPart) && 
                            toothModel.ToothModelFilenameHashSHA.Length < hashOfToothModelToothPart.Length && 
                            String.Equals(ToothPart.HashFromFileOnLoad_ComputeNow(tp.FileName, "ToothModelFileHashSHA1", false), toothModel.ToothModelFilenameHashSHA))
                        {
                            plsScenarioMatches = true;
                            Trace.WriteLine("Warning: ImportToothModel Found SHA1 hash instead of SHA256 hash but the hash is correctly, i.e. it is accepted for file " + fileName);
                        }
                        else
                        {
                            plsScenarioMatches = false;
                        }
                    }
                    // The part is added even when the hash does not match. The false result only
                    // marks its library as affected, and the user may later remove it.
                    tooth.AddPart(tp);
                    
                    // 2. Update the short name
                    tp.UpdateShortName();

                    // Log success
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningInformation.ImportToothModelDone(Name=" + tp.Name + ", FileName=" + fileName + ", IsValid=" + plsScenarioMatches + ")");

                    // 3. Position and orientation of the tooth model

                    Matrix4 transformationOfTeethModel = toothModel.ToothModelMatrix.Value * transformationRegistrationObject;
                    // The stored model matrix is combined with the registration transformation and
                    // applied on top of the part's current placement.
                    tp.MatrixToWorld *= transformationOfTeethModel;

                    // The initial box, extents and file name are recorded before the transform is
                    // baked in, so these values describe the model at this stage of the import.
                    tp.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity);
                    tp.SetMeshData_OBox3("ToothModelInitialOBox3", tp.BoundingBoxO_XY);
                    tp.SetMeshData_Double("ToothModelInitialExtendsX", tp.BoundingBox.Extends.GetX());
                    tp.SetMeshData_Double("ToothModelInitialExtendsY", tp.BoundingBox.Extends.GetY());
                    tp.SetMeshData_Double("ToothModelInitialExtendsZ", tp.BoundingBox.Extends.GetZ());
                    tp.SetMeshData_String("ToothModelFileName", tp.FileName);
                    tp.ApplyTransformationToMesh();

                    // A negative determinant means the matrix mirrors the model, which flips the
                    // face orientation. Inverting restores outward normals.
                    if (toothModel.ToothModelMatrix.Value.Det3 < 0)
                    {
                        tp.InvertMeshOrientation();
                    }

                    tp.SetColorAndOpacityByType();

                    // The model's local Z and X axes, after transformation and normalization,
                    // become its occlusal and mesial axes and are stored with the part.
                    tp.AxisOcclusal = transformationOfTeethModel.MultDirMatrix(Vec3.AxisZ).GetNormalized();
                    tp.AxisMesial = transformationOfTeethModel.MultDirMatrix(Vec3.AxisX).GetNormalized();
                    tp.SetMeshData_Direction("OcclusalDirection", tp.AxisOcclusal, true, true);
                    tp.SetMeshData_Direction("MesialDirection", tp.AxisMesial, true, true);

                    // 4. Check, if the footprint of the tooth model was changed in planning

                    var tpModifiedOBox3 = tp.GetBoundingBoxO_XY(tp.AxisOcclusal, tp.AxisMesial);
                    // The planned footprint box is moved by the same registration transformation,
                    // so both boxes are compared in scene coordinates.
                    var exportLibraryModifiedOBox3 = toothModel.ToothModelOBox3.Value.GetOBox3().GetTransformed(transformationRegistrationObject);
                    var epsilon = 0.01;

                    // XY-Footprint
                    bool modifiedXAspectMatches = tpModifiedOBox3.Center.isEqual(exportLibraryModifiedOBox3.Center, epsilon) &&
                                                  tpModifiedOBox3.GetAxis(0).isEqual(exportLibraryModifiedOBox3.GetAxis(0), epsilon) &&
                                                  tpModifiedOBox3.GetAxis(1).isEqual(exportLibraryModifiedOBox3.GetAxis(1), epsilon);
                    // Centre and the first two axes, together with the third axis, must agree
                    // within 0.01. Any larger difference counts as a changed footprint.
                    bool modifiedYAspectMatches = tpModifiedOBox3.GetAxis(2).isEqual(exportLibraryModifiedOBox3.GetAxis(2), epsilon);
                    bool modifiedXYFootPrintMatches = modifiedXAspectMatches && modifiedYAspectMatches;

                    // A freeform change or a changed footprint adds the tooth's display number to
                    // the notification list, which is created on first use.
                    if (toothModel.WasFreeformApplied.Value || !modifiedXYFootPrintMatches)
                    {
                        if (teethWithToothModelsAndModifiedShapeInPlanning == null) { teethWithToothModelsAndModifiedShapeInPlanning = new List<string>(); }
                        teethWithToothModelsAndModifiedShapeInPlanning.Add(tooth.ToothNumberForDisplay);
                    }
                }
                else
                {
                    plsScenarioMatches = false;
                }
            }
            catch (System.IO.FileNotFoundException fnfe)
            {
                // File and library lock failures are reported as handled errors. Any other
                // exception is reported with the second argument false. All of them make the
                // import count as failed.
                ErrorReporting.HandleException(new System.Exception("ImportToothModel failed ToothModelRelativeFilename=" + toothModel.ToothModelRelativeFilename, fnfe), true);
                plsScenarioMatches = false;
            }
            catch(ToothLibraryLockedException tlle)
            {
                ErrorReporting.HandleException(new System.Exception("ImportToothModel failed ToothModelRelativeFilename=" + toothModel.ToothModelRelativeFilename, tlle), true);
                plsScenarioMatches = false;
            }
            catch (System.Exception ex)
            {
                ErrorReporting.HandleException(new System.Exception("ImportToothModel crash for ToothModelRelativeFilename=" + toothModel.ToothModelRelativeFilename, ex), false);
                plsScenarioMatches = false;
            }

            return plsScenarioMatches;
        }        

        private List<int> GetMissedTeethInJawForPlannedToothModels(Jaw jaw, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // Uses the same coordinate choice as ImportToothModelDesign, so both methods look at
            // the same list of placed models.
            if (jaw == null || ipi == null || ipi.DicomRegistrationInformation == null || (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInScanCoordinates == null || !ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInInDicomCoordinates == null))
            {
                return null;
            }

            DesignInfoFileXML.DesignInfo toothModelDesignInfo = ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable ? ipi.ToothModelDesignInfoInScanCoordinates : ipi.ToothModelDesignInfoInInDicomCoordinates;

            var missingToothNumbersInJawForPlannedToothModels = new List<int>();
            foreach (DesignInfoFileXML.ToothModel tm in toothModelDesignInfo.PlacedToothModels)
            {
                // Search corresponding Tooth in jaw-teeth-list
                if (jaw.Teeth.Find(tooth => tooth.ToothNumber == tm.ToothLibraryToothNumberFDI) == null)
                {
                    // A tooth number appears once for each placed model without a matching tooth,
                    // so duplicates are possible.
                    missingToothNumbersInJawForPlannedToothModels.Add(tm.ToothLibraryToothNumberFDI);
                }
            }
            return missingToothNumbersInJawForPlannedToothModels;
        }

        #endregion

        #region DuplicateScenarioImportManagerCallback

        public ImportStates LoadUsedJawScanAndRegistrationObject(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            // Without registration data or planned teeth the project cannot be set up, so the
            // whole import is cancelled.
            if (jaw == null || ipi == null || ipi.DicomRegistrationInformation == null || ipi.GeneralToothInformation == null || ipi.GeneralToothInformation.Count == 0 || ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects == null)
            {
                return ImportStates.CancelImportAndCloseProject;
            }

            ToothPart originalJawScanInPlanning = GetRequiredJawScanThatBelongsToPlannedJaw(jaw, scene, ipi);

            // The user is asked until a scan is loaded or option 1 is chosen, which cancels. The
            // loaded part is not checked against the planning hash here.
            while (originalJawScanInPlanning == null)
            {
                if (ImplantPlanningInformationImportManagerGUI.ShowMissingJawScanOptions() == 1) { return ImportStates.CancelImportAndCloseProject; }
                originalJawScanInPlanning = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw, ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh", ConfigBase.Translation[ToothPartType.DicomOrientationData.ToString()], ToothPartType.DicomOrientationData);
            }

            // Update position of the jaw scan
            UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, originalJawScanInPlanning, ipi, DentalData.Config.ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);

            // The scan is attached to the teeth of the planned side, gets a fallback occlusal axis
            // if needed, leaves the missing-mesh lists and is shown in the viewer.
            AddToothPartToTeeth(jaw, originalJawScanInPlanning, ipi);
            SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(originalJawScanInPlanning, ipi);
            jaw.RemoveMissingMesh(originalJawScanInPlanning);
            originalJawScanInPlanning.IsAddedToViewer = true;

            ToothPart registrationObjectInPlanning = null;
            string registrationObjectFileName = string.Empty;
            // When the jaw scan itself is the registration object, matched by hash, no separate
            // registration mesh is loaded.
            if (IsToothPartAlsoRegistrationObject(originalJawScanInPlanning, ipi) == false)
            {
                registrationObjectInPlanning = TryToLoadRegistrationObject(jaw, scene, ipi, out registrationObjectFileName);
                if (registrationObjectInPlanning == null)
                {
                    while (registrationObjectInPlanning == null)
                    {
                        // Option 0 opens a load dialog. A loaded mesh is kept only if its hash
                        // matches the registration object; otherwise it is disposed and the user
                        // is told. Any other option skips the registration object.
                        if (ImplantPlanningInformationImportManagerGUI.ShowMissingRegistrationObjectOptions() == 0)
                        {
                            registrationObjectInPlanning = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw, ConfigBase.Translation["ImplantPlanningInformationImport.MissingMesh.Header"], ConfigBase.Translation[ToothPartType.DicomRegistrationObject.ToString()] + " (" + registrationObjectFileName + ")", ToothPartType.DicomRegistrationObject);
                            if (IsToothPartAlsoRegistrationObject(registrationObjectInPlanning, ipi))
                            {
                                UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, registrationObjectInPlanning, ipi, DentalData.Config.ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);
                                registrationObjectInPlanning.IsAddedToViewer = true;
                            }
                            else
                            {
                                if (registrationObjectInPlanning != null)
                                {
                                    registrationObjectInPlanning.Dispose();
                                    registrationObjectInPlanning = null;
                                }

                                ImplantPlanningInformationImportManagerGUI.ShowExoNotificationAboutDifferenceBetweenJawScanAndDicomRegistrationObject();
                            }
                        }
                        else
                        {
                            ErrorReporting.AddSessionEvent("Import implant planning information: registration mesh was not loaded but skipped (" + registrationObjectFileName + ")");
                            break;
                        }
                    }
                }
                else
                {
                    // An automatically found registration object is announced to the user but
                    // still goes through the inequality warning below.
                    ImplantPlanningInformationImportManagerGUI.ShowExoNotificationAboutAutomaticallyLoadedDicomRegistrationObject();
                }
            }

            if (registrationObjectInPlanning != null)
            {
                AddToothPartToTeeth(jaw, registrationObjectInPlanning, ipi);

                ErrorReporting.AddSessionEvent("Import implant planning information: original registration mesh was loaded successfully (" + registrationObjectFileName + ")");
                // Option 1 of the warning closes the project. Otherwise the difference between
                // scan and registration object is logged and the import continues.
                if (ImplantPlanningInformationImportManagerGUI.ShowWarningAboutInequalityBetweenLoadedJawScanAndRegistrationObject() == 1)
                {
                    return ImportStates.CancelImportAndCloseProject;
                }
                else
                {
                    ErrorReporting.AddSessionEvent("Import implant planning information: loaded jaw scan (" + originalJawScanInPlanning.FileName + ") was not equal to loaded registration object (" + registrationObjectInPlanning.FileName + ")");
                }
            }

            // Surgical guide bookkeeping is updated last, with the scan finally used.
            UpdateSurgicalGuideDataWithLoadedToothParts(jaw, originalJawScanInPlanning, ipi, isDualJawGuideDesignRequested);
            return ImportStates.ProceedWithImport;
        }

        private ToothPart GetRequiredJawScanThatBelongsToPlannedJaw(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (jaw == null || scene == null || ipi == null || ipi.JawThatWasUsedForPlanning == null)
            {
                return null;
            }

            ToothPart tp = null;
            // Any value other than "upper", including "dual", searches for a lower-jaw part.
            var upperJawWasUsedInPlanning = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant());
            // The first unsegmented part on the planned side is used and retyped as orientation
            // data, even if it was loaded as another unsegmented type.
            foreach (ToothPart tpt in jaw.AllPartsOfTypes(ToothPartTypeCollection.Unsegmented))
            {
                if ((upperJawWasUsedInPlanning && tpt.IsUpper.GetValueOrDefault(false)) || (!upperJawWasUsedInPlanning && tpt.IsLower.GetValueOrDefault(false)))
                {
                    tp = tpt;
                    if (tp.PartType != ToothPartType.DicomOrientationData)
                    {
                        tp.PartType = ToothPartType.DicomOrientationData;
                    }
                    break;
                }
            }

            // If the jaw has no such part, the recorded input files are searched for orientation
            // data that can be loaded from disk.
            if (tp == null && ipi.ImplantPlanningInputFilesSpecified)
            {
                foreach (var ipif in ipi.ImplantPlanningInputFiles)
                {
                    if (ipif.ToothPartType == ToothPartType.DicomOrientationData)
                    {
                        string fileNameInImplantPlanningNoUNCMarker = ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(ipif.FileName);
                        string fileNameInProjectDir = ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(Path.Combine(jaw.ProjectDir, Path.GetFileName(ipif.FileName)));
                        // The recorded path is used when it exists. Otherwise the file with the
                        // same name in the project folder is tried.
                        string fileNameToImport = File.Exists(fileNameInImplantPlanningNoUNCMarker) ? fileNameInImplantPlanningNoUNCMarker : fileNameInProjectDir;
                        var sha256FileHashOfLoadedJawScan = DentalConfig.Utils.FileUtil.GetSHA256Hash(fileNameToImport);
                        // The file is used only if its hash equals the recorded input hash and a
                        // registration object has that same hash, so a changed scan is never
                        // loaded silently.
                        if (!String.IsNullOrEmpty(sha256FileHashOfLoadedJawScan) &&
                            sha256FileHashOfLoadedJawScan.Equals(ipif.SHA256FileHash) &&
                            ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects.Find(info => info.SHA256FileHash.Equals(ipif.SHA256FileHash)) != null)
                        {
                            tp = new ToothPart(ToothPartType.DicomOrientationData, scene, fileNameToImport);
                            // An identity load matrix marks the part as loaded without its own
                            // transformation, which the redo calculation in
                            // UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix
                            // relies on.
                            tp.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                            if (DentalData.Config.ApplicationSettings.LoadToothPartSaveHash)
                            {
                                tp.SetMeshData_HashSHAFromFile(fileNameToImport, "LoadToothPartFileHash", true);
                            }
                            break;
                        }
                    }
                }
            }

            return tp;
        }

        private void UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(Jaw jaw, ToothPart tp, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool applyTiltProjectMatrixInstead)
        {
            // The inverse of the load matrix times the current world matrix undoes the part's
            // present placement. A missing load matrix counts as identity.
            Matrix4 redoTransformationApplied = (tp.GetMeshData_Matrix4("LoadToothPartMatrix").GetValueOrDefault(Matrix4.Identity) * tp.MatrixToWorld).Inverse();
            if (!redoTransformationApplied.isNaN_Or_Infinity && !redoTransformationApplied.isZero)
            {                
                var originalJawScanInPlanningSHA256FileHash = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(tp.FileName));
                foreach (var availableRegistrationObject in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                {
                    // Only a registration object whose hash equals the part's file hash supplies
                    // the transformation. The tilt matrix below is then not applied.
                    if (availableRegistrationObject.SHA256FileHash != null && availableRegistrationObject.SHA256FileHash.Equals(originalJawScanInPlanningSHA256FileHash))
                    {
                        // For scan-coordinate imports the mesh is already in place and is left
                        // untouched, but it is still recorded as handled.
                        if (!jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.GetValueOrDefault(false))
                        {
                            tp.MatrixToWorld *= redoTransformationApplied * availableRegistrationObject.TransformationAppliedToOriginalMesh;
                            tp.ApplyTransformationToMeshAndToothPartAxes();
                        }

                        PartsWithAppliedTransformation.Add(tp);
                        return;
                    }
                }
            }

            // Without a matching registration object the tilt project matrix is applied, if
            // requested and if it is finite, non-zero and not identity.
            if (applyTiltProjectMatrixInstead)
            {
                if (!jaw.TiltProjectMatrix.isNaN_Or_Infinity && !jaw.TiltProjectMatrix.isZero && !jaw.TiltProjectMatrix.isIdentity)
                {
                    // Apply the tilt project matrix
                    tp.MatrixToWorld *= jaw.TiltProjectMatrix;
                    tp.ApplyTransformationToMeshAndToothPartAxes();
                }
            }
        }

        private void AddToothPartToTeeth(Jaw jaw, ToothPart partToAdd, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (jaw == null || partToAdd == null || ipi == null)
            {
                return;
            }

            foreach (Tooth t in jaw.Teeth)
            {
                // A part is attached to every tooth on the planned side that does not already hold
                // it. A "dual" value matches no tooth.
                if ((ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) && t.IsUpper.GetValueOrDefault(false))
                    || (ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()) && t.IsLower.GetValueOrDefault(false)))
                {
                    if (t != null && !t.IsPart(partToAdd))
                    {
                        t.AddPart(partToAdd);
                    }
                }
            }
        }

        private bool IsToothPartAlsoRegistrationObject(ToothPart tp, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (tp == null || ipi == null)
            {
                return false;
            }

            // The hash of the part's file is compared with the registration object hash stored in
            // the planning info. If either is null, the answer is false.
            string hashFromLoadedFile = ToothPart.HashFromFileOnLoad_ComputeNow(tp.FileName, string.Empty, true);
            string hashFromIPI = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(ipi);
            if (hashFromLoadedFile == null || hashFromIPI == null)
            {
                return false;
            }
            return hashFromLoadedFile.Equals(hashFromIPI);
        }

        private DentalData.ToothPart TryToLoadRegistrationObject(DentalData.Jaw jaw, DentalData.Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, out string originalRegistrationObjectFileName)
        {
            originalRegistrationObjectFileName = string.Empty;
            if (jaw == null || scene == null || ipi == null || ipi.DicomRegistrationInformation == null || ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects == null)
            {
                return null;
            }

            DentalData.ToothPart dentalRegistrationObject = null;
            foreach (var availableRegistrationObject in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
            {
                // The same planning hash is compared against each available registration object,
                // so the loop handles at most the objects that carry that hash.
                string implantPlanningSHA256FileHashOfRegistrationObject = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(ipi);
                if (implantPlanningSHA256FileHashOfRegistrationObject.Equals(availableRegistrationObject.SHA256FileHash))
                {
                    originalRegistrationObjectFileName = availableRegistrationObject.FileName;
                    // The candidate is the registration object's file name inside the project
                    // folder. The long-path UNC form is built and then removed again for
                    // compatibility.
                    string implantPlanningProposedLocationWithUNC = Path.Combine(DentalConfig.Utils.FileUtil.FileIOLongPath.MakeUNC(jaw.ProjectDir), originalRegistrationObjectFileName);
                    string originalRegistrationObjectFileFullName = ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(implantPlanningProposedLocationWithUNC);
                    if (File.Exists(originalRegistrationObjectFileFullName))
                    {
                        try
                        {
                            dentalRegistrationObject = new DentalData.ToothPart(DentalData.ToothPartType.DicomRegistrationObject, scene, originalRegistrationObjectFileFullName);
                            dentalRegistrationObject.SetMeshData_HashSHAFromFile(originalRegistrationObjectFileFullName, "LoadToothPartFileHash", true);
                            // A loaded mesh whose hash matches is positioned and returned at once.
                            // Any other loaded mesh is disposed, and the search goes on.
                            if (dentalRegistrationObject != null && IsToothPartAlsoRegistrationObject(dentalRegistrationObject, ipi))
                            {
                                UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, dentalRegistrationObject, ipi, DentalData.Config.ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);
                                break;
                            }
                            else
                            {
                                dentalRegistrationObject.Dispose();
                                dentalRegistrationObject = null;
                            }
                        }
                        catch (System.Exception)
                        {
                            // A load exception is logged and ends the search, so the caller falls
                            // back to asking the user.
                            ErrorReporting.AddSessionEvent("Import implant planning information: DicomRegistrationMesh could not be loaded (" + originalRegistrationObjectFileFullName + ")");

                            if (dentalRegistrationObject != null)
                            {
                                dentalRegistrationObject.Dispose();
                                dentalRegistrationObject = null;
                            }
                            break;
                        }
                    }
                }
            }
            return dentalRegistrationObject;
        }

        private void UpdateSurgicalGuideDataWithLoadedToothParts(Jaw jaw, ToothPart loadedJawScanOrProthesisMesh, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            // This bookkeeping exists only in implant planning mode and needs the surgical guide
            // data of the jaw.
            if (jaw == null || loadedJawScanOrProthesisMesh == null || jaw.SurgicalGuideData == null || jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation == null || ipi == null || ipi.DicomRegistrationInformation == null || !DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                return;
            }

            LoadedToothPartsAfterImplantPlanningInformationImport loadedToothPartsAfterImportInformation = jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation;

            var tPsInformationUpdated = false;
            var checksumForUsedRegistrationObject = ipi.DicomRegistrationInformation.RegistrationObjectChecksumUsedForRegistration;
            // Single-jaw designs and the lower jaw of a dual design fill the static-jaw fields.
            // The upper jaw of a dual design fills the moving-jaw fields.
            if (!isDualJawGuideDesignRequested || (isDualJawGuideDesignRequested && ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant())))
            {
                loadedToothPartsAfterImportInformation.JawScanFileName = Path.GetFileName(loadedJawScanOrProthesisMesh.FileName);
                loadedToothPartsAfterImportInformation.JawScanSHA256FileHash = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(loadedJawScanOrProthesisMesh.FileName));
                // The registration object is picked by case-insensitive checksum comparison. An
                // empty checksum leaves the file name empty.
                loadedToothPartsAfterImportInformation.RegistrationObjectFileName = !String.IsNullOrEmpty(checksumForUsedRegistrationObject) ? ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects.
                                                                                                     First(droi => droi.RegistrationObjectChecksum.Equals(checksumForUsedRegistrationObject, StringComparison.InvariantCultureIgnoreCase)).FileName : string.Empty;
                loadedToothPartsAfterImportInformation.RegistrationObjectSHA256FileHash = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectUsedForPlanningInStaticJaw();
                tPsInformationUpdated = true;
            }

            if (isDualJawGuideDesignRequested && ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()))
            {
                loadedToothPartsAfterImportInformation.JawScanFileNameMovingJaw = Path.GetFileName(loadedJawScanOrProthesisMesh.FileName);
                loadedToothPartsAfterImportInformation.JawScanSHA256FileHashMovingJaw = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(loadedJawScanOrProthesisMesh.FileName));
                loadedToothPartsAfterImportInformation.RegistrationObjectFileNameMovingJaw = !String.IsNullOrEmpty(checksumForUsedRegistrationObject) ? ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects.
                                                                                       First(droi => droi.RegistrationObjectChecksum.Equals(checksumForUsedRegistrationObject, StringComparison.InvariantCultureIgnoreCase)).FileName : string.Empty;
                loadedToothPartsAfterImportInformation.RegistrationObjectSHA256FileHashMovingJaw = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectUsedForPlanningInMovingJaw();
                tPsInformationUpdated = true;
            }

            // If neither branch matched, for example a dual design planned on "dual", the error is
            // reported without stopping the import.
            if (!tPsInformationUpdated)
            {
                ErrorReporting.HandleException(new System.Exception("SurgicalGuideData could not be updated with loaded tooth parts because they do not belong to any jaw."), false);
            }
        }

        #endregion

        #region PanoramicCurveHelper

        private ImportStates ImportPanoramicCurve(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // A missing panoramic curve counts as inconsistent, and UpdateImplantPlanningData then
            // notifies the user and stops.
            if (scene == null || jaw == null || ipi == null || ipi.DicomRegistrationInformation == null || ipi.PanoramicCurveInfosSpecified == false)
            {
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // In the dual jaw planning case an already available panoramic curve is kept
            if (jaw.ImplantPlanningData.IsDualJawPlanning && jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                return ImportStates.ProceedWithImport;
            }

            // The old curve is cleared before the new one is generated, so a failed generation
            // leaves the jaw without a curve.
            jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = null;
            jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable = false;
            // Control points are stored in scan coordinates and are moved by the registration
            // transformation used for planning.
            var panoramicCurve = ImplantPlanningHelper.GenerateSplineCurveFromPointList(scene, ipi.PanoramicCurveInfos.CurveControlPointsInScanCoordinates, DentalData.Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor"), ImplantPlanningData.ImplantPlanningSplineType, GetTransformationOfRegistrationObjectUsedForPlanning(ipi));
            // A spline needs at least two control points. A shorter curve is disposed and treated
            // as inconsistent.
            if (panoramicCurve == null || panoramicCurve.ControlPointCount < 2)
            {
                panoramicCurve?.Dispose();
                return ImportStates.SkipImportBecauseOfInconsistency;
            }
            else
            {
                panoramicCurve.NameShort = ConfigBase.Translation["ImplantPlanningPanoramaCurve"];
                panoramicCurve.VisibilityGroupName = "ImplantPlanningAdditionalItemsVisibilityGroupName";
                // The imported curve starts inactive and belongs to the visibility group for
                // additional planning items.
                panoramicCurve.IsActive = false;

                jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = panoramicCurve;

                jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable = true;

                return ImportStates.ProceedWithImport;
            }
        }

        #endregion

        #region ImportJawPlaneInformation

        private ImportStates ImportJawPlaneInformation(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (scene == null || jaw == null || jaw.ImplantPlanningData == null || ipi == null)
            {
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // In a dual jaw planning, the upper-jaw import keeps a valid jaw plane that is already
            // there instead of replacing it.
            if (jaw.ImplantPlanningData.IsDualJawPlanning)
            {
                if (ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()))
                {
                    if (jaw.ImplantPlanningData.JawPlane.IsValid)
                    {
                        // A valid jaw plane already exists for the dual jaw planning
                        return ImportStates.ProceedWithImport;
                    }
                }
            }

            bool? scanCoordinateSystemIsModifiedOriginal = null;
            // Scan-coordinate directions are preferred when all four values are specified. The
            // DICOM set is used only as a complete fallback, and partial sets count as
            // inconsistent.
            if (ipi.PatientAxialDirectionInScanCoordinatesSpecified && ipi.PatientLeftDirectionInScanCoordinatesSpecified && ipi.PatientViewDirectionInScanCoordinatesSpecified && ipi.DicomBoundingBoxInScanCoordinatesTransformationFromStandardBoxSpecified)
            {
                scanCoordinateSystemIsModifiedOriginal = true;
            }
            else if (ipi.PatientAxialDirectionInDicomCoordinatesSpecified && ipi.PatientLeftDirectionInDicomCoordinatesSpecified && ipi.PatientViewDirectionInDicomCoordinatesSpecified && ipi.DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBoxSpecified)
            {
                scanCoordinateSystemIsModifiedOriginal = false;
            }

            if (scanCoordinateSystemIsModifiedOriginal == null)
            {
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // The plane position is the origin moved by the bounding box transform. A missing
            // transform counts as identity, which gives the origin.
            jaw.ImplantPlanningData.JawPlanePosition = scanCoordinateSystemIsModifiedOriginal.Value ? ipi.DicomBoundingBoxInScanCoordinatesTransformationFromStandardBox.GetValueOrDefault(Matrix4.Identity) * Vec3.Zero : ipi.DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBox.GetValueOrDefault(Matrix4.Identity) * Vec3.Zero;
            jaw.ImplantPlanningData.JawAxisFront = scanCoordinateSystemIsModifiedOriginal.Value ? ipi.PatientViewDirectionInScanCoordinates : ipi.PatientViewDirectionInDicomCoordinates;
            jaw.ImplantPlanningData.JawAxisTop = scanCoordinateSystemIsModifiedOriginal.Value ? ipi.PatientAxialDirectionInScanCoordinates : ipi.PatientAxialDirectionInDicomCoordinates;

            // If a transformation is used, we modify the values
            Matrix4 regObjectUsedForPlanningTransform = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
            // The registration transformation moves position and axes into the scene. Identity or
            // invalid matrices leave the values unchanged.
            if (!regObjectUsedForPlanningTransform.isNaN_Or_Infinity && !regObjectUsedForPlanningTransform.isZero && !regObjectUsedForPlanningTransform.isIdentity)
            {
                jaw.ImplantPlanningData.JawPlanePosition = regObjectUsedForPlanningTransform * jaw.ImplantPlanningData.JawPlanePosition;
                jaw.ImplantPlanningData.JawAxisFront = regObjectUsedForPlanningTransform.MultDirMatrix(jaw.ImplantPlanningData.JawAxisFront).GetNormalized();
                jaw.ImplantPlanningData.JawAxisTop = regObjectUsedForPlanningTransform.MultDirMatrix(jaw.ImplantPlanningData.JawAxisTop).GetNormalized();
            }

            return ImportStates.ProceedWithImport;
        }
        #endregion

        #region ImportedLibrariesPostprocessing

        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once UnusedParameter.Global
        public List<ImportedLibraryStateBase> GetImportedLibrariesWithInconsistencies(List<ImportedLibraryStateBase> allPlannedConfigStates, bool imprecise = false)
        {
            // A state is flagged when its configs are unavailable or have invalid required
            // signatures. Passing imprecise = true flags every state and marks it as imprecisely
            // aligned.
            List<ImportedLibraryStateBase> problematicList = new List<ImportedLibraryStateBase>();
            foreach (ImportedLibraryStateBase plannedConfigStates in allPlannedConfigStates)
            {
                if (!plannedConfigStates.PlannedConfigsAreAvailable || !plannedConfigStates.PlannedConfigsHaveValidOrNotRequiredSignatures || imprecise)
                {
                    plannedConfigStates.HasImpreciseAlignement = imprecise;
                    // Implant states also add their tooth to the jaw's list of inconsistent
                    // implants. The planned tooth must therefore have a jaw with surgical guide
                    // data.
                    if (plannedConfigStates is ImportedImplantLibraryState)
                    {
                        plannedConfigStates.PlannedTooth.Jaw.SurgicalGuideData.TeethWithInconsistentImportedImplants.Add(plannedConfigStates.PlannedTooth);
                    }
                    problematicList.Add(plannedConfigStates);
                }
            }
            return problematicList;
        }
        #endregion

        #region DebuggingFunctions

        public void PrintImportedPlanningInformationOnConsoleForDebug(Jaw jaw)
        {
            // Writes the implant, reconstruction and config data of every tooth to the console,
            // for checking the result of an import by hand.
            if (jaw == null || jaw.Teeth == null || jaw.SurgicalGuideData == null)
            {
                return;
            }

            System.Console.WriteLine("***START: IMPORTED IMPLANT PLANNING INFORMATION OUTPUT DEBUG***");
            foreach (Tooth t in jaw.Teeth)
            {
                System.Console.WriteLine("Tooth number: " + t.ToothNumberForDisplay);
                System.Console.WriteLine("ImplantType: " + t.ImplantType);
                System.Console.WriteLine("ReconstructionType: " + t.ReconstructionType);

                System.Console.WriteLine("ImplantForImplantPlanningConfig:");
                if (t.ImplantConfigs != null && t.ImplantConfigs.ImplantForImplantPlanningConfig != null)
                {
                    PrintImplantConfigRelatedInfosOnConsoleForDebug(t.ImplantConfigs.ImplantForImplantPlanningConfig);
                }
                else
                {
                    System.Console.WriteLine("- No valid ImplantForImplantPlanningConfig!");
                }

                System.Console.WriteLine("StockAbutmentConfig:");
                if (t.ImplantConfigs != null && t.ImplantConfigs.StockAbutmentConfig != null)
                {
                    PrintImplantConfigRelatedInfosOnConsoleForDebug(t.ImplantConfigs.StockAbutmentConfig);
                }
                else
                {
                    System.Console.WriteLine("- No valid StockAbutmentConfig!");
                }

                System.Console.WriteLine("AbutmentInterfaceConfig:");
                if (t.ImplantConfigs != null && t.ImplantConfigs.AbutmentInterfaceConfig != null)
                {
                    PrintImplantConfigRelatedInfosOnConsoleForDebug(t.ImplantConfigs.AbutmentInterfaceConfig);
                }
                else
                {
                    System.Console.WriteLine("- No valid AbutmentInterfaceConfig!");
                }
            }

            System.Console.WriteLine("InconsistenciesDuringImplantPlanningImportButUserContinued: " + jaw.SurgicalGuideData.InconsistenciesDuringImplantPlanningImportButUserContinued);
            System.Console.WriteLine("***END: IMPORTED IMPLANT PLANNING INFORMATION OUTPUT DEBUG***");
        }

        private void PrintImplantConfigRelatedInfosOnConsoleForDebug(ImplantConfig config)
        {
            if (config == null)
            {
                return;
            }

            System.Console.WriteLine("- CAMDescriptorForSelected: " + config.CAMDescriptorForSelected);
            System.Console.WriteLine("- SelectedImplantID: " + config.SelectedImplantID);

            System.Console.Write("- SelectedImplantConnectionIDs: ");
            // The connection IDs are printed on one line, separated by spaces.
            foreach (string item in config.SelectedImplantConnectionIDs)
            {
                System.Console.Write(item + " ");
            }
            System.Console.WriteLine();

            System.Console.WriteLine("- BoneHeightOffset: " + config.SelectedBoneHeightOffset);
            System.Console.WriteLine("- BoneLevelToCatalogOffset: " + config.SelectedBoneLevelToCatalogOffset);
        }

        private void ShowAxesOfSecondaryConnectionForImplantPartsDebugging(ToothPart implantPart, ImplantConfig configOfImplantPart)
        {
            // Draws the secondary connection axes and reference point of an implant part for
            // debugging. Parts without a finite, non-zero secondary matrix are skipped.
            if (implantPart == null || configOfImplantPart == null || !configOfImplantPart.SelectedMatrixToSecondaryConnection.HasValue || configOfImplantPart.SelectedMatrixToSecondaryConnection.Value.isNaN_Or_Infinity || configOfImplantPart.SelectedMatrixToSecondaryConnection.Value.isZero)
            {
                return;
            }

            // The matrix stored when the file was loaded is combined with the world matrix to map
            // library coordinates into the scene. A missing matrix defaults to zero and throws.
            var originalMatrix = implantPart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Zero);
            if (originalMatrix.isZero == true)
            {
                throw new System.Exception("ImplantMatrixOnFileLoad was zero when trying to show secondary connection axes of implant.");
            }

            var originalAndWorldMatrix = originalMatrix * implantPart.MatrixToWorld;
            var secondaryReferencePointInWorldCoordinates = originalAndWorldMatrix * configOfImplantPart.SelectedSecondaryConnectionReferencePoint;
            var secondaryAxisImplantOrientationInWorldCoordinates = originalAndWorldMatrix.MultDirMatrix(configOfImplantPart.SelectedSecondaryConnectionAxisImplantOrientation);
            var secondaryAxisOcclusalInWorldCoordinates = originalAndWorldMatrix.MultDirMatrix(configOfImplantPart.SelectedSecondaryConnectionAxisOcclusal);

            // Each axis marker is half the part's estimated height along the occlusal axis.
            implantPart.Tooth.CreateAxisMarker(secondaryAxisImplantOrientationInWorldCoordinates, ToothPartType.Debugging_AxisImplantOrientation, ref secondaryReferencePointInWorldCoordinates, implantPart.EstimateHeight(secondaryAxisOcclusalInWorldCoordinates) / 2.0, 0.02, null);
            implantPart.Tooth.CreateAxisMarker(secondaryAxisOcclusalInWorldCoordinates, ToothPartType.Debugging_AxisOcclusal, ref secondaryReferencePointInWorldCoordinates, implantPart.EstimateHeight(secondaryAxisOcclusalInWorldCoordinates) / 2.0, 0.02, null);
            // A small sphere marks the reference point. Its tooth part is not serialized, so the
            // debug markers are not saved with the project.
            SphereObject s = new SphereObject(implantPart.Scene, secondaryReferencePointInWorldCoordinates, 0.2, false);
            s.RadiusRelativeToViewMaximum = 1;
            ToothPart sTP = new ToothPart(ToothPartType.Debugging_PointMarker, implantPart.Scene);
            sTP.SetObject3D(s);
            sTP.SerializationDisabled = true;
            sTP.IsAddedToViewer = true;
            sTP.SetColorAndOpacityByType();
            sTP.Visible = true;
            implantPart.Tooth.AddPart(sTP);
            s.Dispose();
        }

        #endregion

        #region CheckForSameSleeveInPlanning

        /// <summary>
        /// Returns true only if the loaded sleeve matches the planned one within 1 degree for axes
        /// and rotation and 0.01 for the reference point. Any missing value gives false.
        /// </summary>
        private bool IsImportedSleeveAtSamePositionAsInPlanning(Tooth tooth, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, ImplantPlanningInfoFile.ImplantInfo implantInfo)
        {
            if (tooth == null || tooth.SurgicalGuideConfiguration == null || tooth.SurgicalGuideConfiguration.Sleeve == null || ipi == null || implantInfo == null || implantInfo.SleeveAndKitInformationSpecified == false)
            {
                return false;
            }

            Sleeve s = tooth.SurgicalGuideConfiguration.Sleeve;
            ImplantPlanningInfoFile.SleeveAndKitInfo skInformation = implantInfo.SleeveAndKitInformation;
            // Compare the position and orientation of the loaded sleeve with the planned one
            Vec3? sleeveAxisOcclussalInScanCoordinates = s.AxisOcclusalInCurrentScene;
            // Angles are computed as acos of the clamped dot product of unit vectors. For example,
            // a dot product of 0.9999 gives about 0.81 degrees, which passes.
            Vec3? sleeveAxisOrientiationInScanCoordinates = s.AxisAsymmetricInCurrentScene;
            Vec3? sleeveAxisRotationMarkerInScanCoordinates = s.AxisRotationMarkerInCurrentScene;
            Vec3? sleeveReferencePointInScanCoordinates = s.ReferencePointInCurrentScene;
            float? sleeveManualRotationAngle = s.ManualRotationAngle;
            // Planned sleeve positions are stored in scan coordinates and are moved by the
            // registration transformation before being compared with the loaded sleeve.
            double positionEpsilon = 0.01;
            double angleEpsilon = 1.0;

            // First check axes 
            if (!sleeveAxisOcclussalInScanCoordinates.HasValue || !skInformation.SleeveAxisOcclusalInScanCoordinatesSpecified
                || System.Math.Acos(BasicsHelper.Math.Clamp(((Vec3)sleeveAxisOcclussalInScanCoordinates).Dot(GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(skInformation.SleeveAxisOcclusalInScanCoordinates)), -1.0, 1.0)) * 180.0 / System.Math.PI >= angleEpsilon)
            {
                return false;
            }
            if (!sleeveAxisOrientiationInScanCoordinates.HasValue || !skInformation.SleeveAxisSleeveOrientationInScanCoordinatesSpecified
                || System.Math.Acos(BasicsHelper.Math.Clamp(((Vec3)sleeveAxisOrientiationInScanCoordinates).Dot(GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(skInformation.SleeveAxisSleeveOrientationInScanCoordinates)), -1.0, 1.0)) * 180.0 / System.Math.PI >= angleEpsilon)
            {
                return false;
            }
            // A planned rotation marker requires a loaded marker direction in the same direction.
            // Without a planned marker, the loaded marker is not checked.
            if (skInformation.SleeveRotationMarkerDirectionInScanCoordinatesSpecified)
            {
                if (sleeveAxisRotationMarkerInScanCoordinates.HasValue)
                {
                    if (System.Math.Acos(BasicsHelper.Math.Clamp(((Vec3)sleeveAxisRotationMarkerInScanCoordinates).Dot(GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(skInformation.SleeveRotationMarkerDirectionInScanCoordinates)), -1.0, 1.0)) * 180.0 / System.Math.PI >= angleEpsilon)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // Then check reference point and angles
            if (!sleeveReferencePointInScanCoordinates.HasValue || !skInformation.SleeveReferencePointInScanCoordinatesSpecified
                || sleeveReferencePointInScanCoordinates.Value.distanceTo(GetTransformationOfRegistrationObjectUsedForPlanning(ipi) * skInformation.SleeveReferencePointInScanCoordinates) >= positionEpsilon)
            {
                return false;
            }
            // Rotation rules: a planned rotation of 2 with no loaded rotation fails; no planned
            // rotation with a loaded 0.5 passes; a planned 10 with a loaded 10.8 passes.
            if (skInformation.SleeveRotation.HasValue && skInformation.SleeveRotation.Value >= angleEpsilon && sleeveManualRotationAngle.HasValue == false)
            {
                return false;
            }
            if (skInformation.SleeveRotation.HasValue == false && sleeveManualRotationAngle.HasValue && sleeveManualRotationAngle.Value >= angleEpsilon)
            {
                return false;
            }
            if (skInformation.SleeveRotation.HasValue && sleeveManualRotationAngle.HasValue && System.Math.Abs(sleeveManualRotationAngle.Value - skInformation.SleeveRotation.Value) >= angleEpsilon)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region AutomatedImport

        public string GetImplantPlanningInfoFileNameToLoad(string projectDir, string projectGUID, out string selectedImplantPlanningInfoFileToImportOppositeJaw, out List<bool> selectedBooleansForImportOptions, out ImportStates importState)
        {
            // Pair detection relies on the file names: one file containing "-lowerjaw" and one
            // containing "-upperjaw" means a dual jaw import.
            List<string> filesWithMatchingProjectGUID = this.CollectAndReturnImplantPlanningFilesInProjectFolderForProjectGUID(projectDir, projectGUID);
            string selectedImplantPlanningInfoFileToImport = string.Empty;
            selectedImplantPlanningInfoFileToImportOppositeJaw = string.Empty;
            selectedBooleansForImportOptions = new List<bool>();
            importState = ImportStates.ProceedWithImport;
            MultiMessageBoxWithOptionsResult<System.IO.FileInfo> mmboResult = null;
            var dataPairImportRequest = filesWithMatchingProjectGUID.Any(s => s.Contains("-lowerjaw")) && filesWithMatchingProjectGUID.Any(s => s.Contains("-upperjaw"));
            // A file passed on the command line is used directly unless a jaw pair exists, in
            // which case the user still chooses.
            if (!string.IsNullOrEmpty(DentalHelperLib.ImplantPlanningHelper.ImplantPlanningInfoFilePassedAsCommandLineFile) && !dataPairImportRequest)
            {
                return DentalHelperLib.ImplantPlanningHelper.ImplantPlanningInfoFilePassedAsCommandLineFile;
            }
            if (filesWithMatchingProjectGUID.Count > 0)
            {
                // The dialog lists the matching files and sets importState. A result of 1 means
                // the user cancelled, and an empty name is returned.
                mmboResult = ImplantPlanningInformationImportManagerGUI.ShowAllImplantPlanningInfoFileInProjectDirAndReturnSelectedFile(filesWithMatchingProjectGUID, dataPairImportRequest, out importState);
                selectedImplantPlanningInfoFileToImport = mmboResult.Result == 1 ? string.Empty : filesWithMatchingProjectGUID.First();
                // For a confirmed pair, the lower-jaw file becomes the main file and the upper-jaw
                // file is returned as the opposite jaw.
                if (mmboResult is not null && mmboResult.Result != 1 && dataPairImportRequest && importState is ImportStates.ProceedWithImport)
                {
                    selectedImplantPlanningInfoFileToImport = filesWithMatchingProjectGUID.First(s => s.Contains("-lowerjaw"));
                    selectedImplantPlanningInfoFileToImportOppositeJaw = filesWithMatchingProjectGUID.First(s => s.Contains("-upperjaw"));
                }
                selectedBooleansForImportOptions = mmboResult.SelectedBooleans;
            }

            return selectedImplantPlanningInfoFileToImport;
        }
        #endregion

        #region LoadProsthesisMeshes

        public ImportStates LoadUsedProsthesisMesh(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null)
            {
                return ImportStates.CancelImportAndCloseProject;
            }

            if (!Directory.Exists(jaw.ProjectDir))
            {
                ErrorReporting.AddSessionEvent("Error: projectDir: " + jaw.ProjectDir + "does not exist!");
                return ImportStates.CancelImportAndCloseProject;
            }

            ToothPart prosthesisTP = null;
            // In implant planning mode the extracted prosthesis is mandatory, and without it the
            // project closes.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                prosthesisTP = LoadProsthesisMesh(jaw, scene, ipi, ToothPartType.DualScanExtractedProsthesis, true, isDualJawGuideDesignRequested);
                if (prosthesisTP == null)
                {
                    return ImportStates.CancelImportAndCloseProject;
                }
            }
            else
            {
                bool wasProsthesisMeshUsedInPlanning = false;
                // Outside planning mode, the prosthesis is used only if an output file named like
                // a dual scan prosthesis has the same hash as a registration object. Both sides
                // are compared in lower case.
                foreach (var ipifile in ipi.ImplantPlanningOutputFileList)
                {
                    foreach (var availableRegistrationObject in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                    {
                        if (ipifile.FileName.ToLowerInvariant().Contains("dualScanProsthesis".ToLowerInvariant()) &&
                            ipifile.SHA256FileHash.ToLowerInvariant().Equals(availableRegistrationObject.SHA256FileHash.ToLowerInvariant()))
                        {
                            wasProsthesisMeshUsedInPlanning = true;
                            break;
                        }
                    }
                    if (wasProsthesisMeshUsedInPlanning)
                    {
                        break;
                    }
                }
                if (wasProsthesisMeshUsedInPlanning)
                {
                    // The user or the setting decides how the optional prosthesis is typed, or
                    // whether it is imported at all.
                    var toothPartTypeForOptionalProsthesisMesh = GetToothPartTypeForOptionalProsthesisMesh(ipi);
                    if (toothPartTypeForOptionalProsthesisMesh != ToothPartType.None)
                    {
                        prosthesisTP = LoadProsthesisMesh(jaw, scene, ipi, toothPartTypeForOptionalProsthesisMesh, false, isDualJawGuideDesignRequested);
                    }
                }
            }
            if (prosthesisTP != null)
            {
                // An identity load matrix and the optional file hash are stored, like for the
                // other meshes loaded by this import.
                prosthesisTP.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                if (DentalData.Config.ApplicationSettings.LoadToothPartSaveHash)
                {
                    prosthesisTP.SetMeshData_HashSHAFromFile(prosthesisTP.FileName, "LoadToothPartFileHash", true);
                }
                SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(prosthesisTP, ipi);
                UpdateSurgicalGuideDataWithLoadedToothParts(jaw, prosthesisTP, ipi, isDualJawGuideDesignRequested);
            }

            // Called even without a prosthesis. AddToothPartToTeeth returns at once for a null
            // part.
            AddToothPartToTeeth(jaw, prosthesisTP, ipi);

            // Update the missing meshes of the teeth of the planned jaw
            foreach (Tooth t in jaw.Teeth)
            {
                // For each tooth on the planned side, a temporary part of every unsegmented type
                // is added and removed, so the missing-mesh lists drop all these types.
                if ((ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) && t.IsUpper.GetValueOrDefault(false))
                    || (ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()) && t.IsLower.GetValueOrDefault(false)))
                {
                    // Add temporary missing parts for all unsegmented types and remove them again
                    foreach (var toothPartType in ToothPartTypeCollection.Unsegmented)
                    {
                        var missingPart = new ToothPart(toothPartType, scene);                        
                        t.AddPart(missingPart);
                        jaw.RemoveMissingMesh(missingPart);
                        missingPart.RemovePart();
                    }
                }
            }

            return ImportStates.ProceedWithImport;
        }

        public ImportStates LoadProsthesisBottomMeshIfRequired(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null)
            {
                return ImportStates.CancelImportAndCloseProject;
            }

            // Bottom meshes are not used in implant planning mode, so nothing is loaded.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                return ImportStates.ProceedWithImport;
            }

            if (!Directory.Exists(jaw.ProjectDir))
            {
                ErrorReporting.AddSessionEvent("Error: projectDir: " + jaw.ProjectDir + "does not exist!");
                return ImportStates.CancelImportAndCloseProject;
            }

            // A prosthesis used in planning makes the bottom mesh mandatory. Without it, the
            // bottom mesh is optional, and a missing mesh only skips it.
            var prosthesisBottomMeshMustBeUsed = WasProsthesisMeshUsedInPlanning(ipi);
            var prosthesisBottomTP = LoadProsthesisBottomMesh(jaw, scene, ipi, ToothPartType.DicomOrientationData, isDualJawGuideDesignRequested, prosthesisBottomMeshMustBeUsed);
            if (prosthesisBottomTP == null)
            {
                return prosthesisBottomMeshMustBeUsed ? ImportStates.CancelImportAndCloseProject : ImportStates.ProceedWithImport; // not imported because there is no data
            }

            // For an optional bottom mesh, the existing orientation data on the planned side is
            // retyped as the chosen prosthesis type, or removed when nothing is to be imported.
            if (prosthesisBottomMeshMustBeUsed == false)
            {
                var toothPartTypeForOptionalProsthesisMesh = GetToothPartTypeForOptionalProsthesisMesh(ipi);
                var upperJawWasUsedInPlanning = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant());
                
                ToothPart orientationDataToothPartInTooth = null; 
                foreach (ToothPart tpt in jaw.AllPartsOfType(ToothPartType.DicomOrientationData))
                {
                    // Only the first orientation data part on the planned side is changed.
                    if ((upperJawWasUsedInPlanning && tpt.JawType == JawType.Upper) || (!upperJawWasUsedInPlanning && tpt.JawType == JawType.Lower))
                    {
                        orientationDataToothPartInTooth = tpt;
                        break;
                    }
                }
                if (orientationDataToothPartInTooth != null)
                {
                    if (toothPartTypeForOptionalProsthesisMesh != ToothPartType.None)
                    {
                        orientationDataToothPartInTooth.PartType = toothPartTypeForOptionalProsthesisMesh;
                    }
                    else
                    {
                        orientationDataToothPartInTooth.RemovePart();
                    }
                }
            }

            AddToothPartToTeeth(jaw, prosthesisBottomTP, ipi);
            SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(prosthesisBottomTP, ipi);
            return ImportStates.ProceedWithImport;
        }

        private ToothPart LoadProsthesisMesh(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, ToothPartType thisPartTypeAfterLoading, bool isMandatory, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null)
            {
                return null;
            }

            ToothPart prosthesisTP = null;
            var implantPlanningSHA256FileHashOfRegistrationObject = string.Empty;
            var fileNameOfProsthesisMeshInProjectDirectory = string.Empty;
            // The jaw suffix may be empty, in which case Contains matches every name and any dual
            // scan prosthesis output file qualifies.
            var jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);
            var usedJaw = ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()) ? JawType.Lower : JawType.Upper;
            foreach (var ipifile in ipi.ImplantPlanningOutputFileList)
            {
                // Output files marked for the other jaw are skipped. Files with neither marker are
                // kept.
                if ((ipifile.FileName.Contains("-lowerjaw") && usedJaw == JawType.Upper) ||
                    (ipifile.FileName.Contains("-upperjaw") && usedJaw == JawType.Lower))
                {
                    continue;
                }

                if (ipifile.FileName.Contains("dualScanProsthesis") && ipifile.FileName.Contains(jawSuffix))
                {
                    implantPlanningSHA256FileHashOfRegistrationObject = ipifile.SHA256FileHash;
                    fileNameOfProsthesisMeshInProjectDirectory = Path.Combine(jaw.ProjectDir, ipifile.FileName);
                    var hashOfFoundFileInProjectDir = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(fileNameOfProsthesisMeshInProjectDirectory));
                    try
                    {
                        // The project folder file is loaded only if its hash equals the one
                        // recorded in the planning output, so a replaced file is not picked up.
                        if (File.Exists(fileNameOfProsthesisMeshInProjectDirectory) && hashOfFoundFileInProjectDir.Equals(implantPlanningSHA256FileHashOfRegistrationObject))
                        {
                            prosthesisTP = new ToothPart(thisPartTypeAfterLoading, scene, fileNameOfProsthesisMeshInProjectDirectory);
                            break;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ErrorReporting.AddSessionEvent("Prosthesis mesh file exists but no tooth part could not be generated because: " + ex.Message);
                    }
                }
            }

            // The user is asked until a matching mesh is loaded or option 1 is chosen, which
            // returns null. A mesh with a wrong hash is removed, and the loop asks again.
            while (prosthesisTP == null)
            {
                if (ImplantPlanningInformationImportManagerGUI.ShowDialogForMissingProsthesisPart(ToothPartType.DualScanExtractedProsthesis, isMandatory, usedJaw) == 1)
                {
                    return null;
                }

                try
                {
                    prosthesisTP = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw, ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh", ConfigBase.Translation[ToothPartType.DualScanExtractedProsthesis.ToString()], thisPartTypeAfterLoading);
                    if (prosthesisTP != null)
                    {
                        fileNameOfProsthesisMeshInProjectDirectory = prosthesisTP.FileName;
                        var hashOfFoundFileInProjectDir = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(fileNameOfProsthesisMeshInProjectDirectory));
                        if (File.Exists(fileNameOfProsthesisMeshInProjectDirectory) == false || !hashOfFoundFileInProjectDir.Equals(implantPlanningSHA256FileHashOfRegistrationObject))
                        {
                            // The loaded mesh is not the planned prosthesis mesh
                            scene.RemoveObject(prosthesisTP, true);
                            prosthesisTP = null;
                        }
                        else
                        {
                            prosthesisTP.IsAddedToViewer = true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    ErrorReporting.AddSessionEvent("Prosthesis mesh file was manually loaded but no tooth part could not be generated because: " + ex.Message);
                }
            }

            // For scan-coordinate imports the registration transformation is undone, so the
            // prosthesis lines up with the scan.
            TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, prosthesisTP);
            return prosthesisTP;
        }

        private ToothPart LoadProsthesisBottomMesh(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, ToothPartType thisPartTypeAfterLoading, bool isDualJawGuideDesignRequested, bool isMandatory)
        {
            if (jaw == null || scene == null || ipi == null)
            {
                return null;
            }

            // An empty path means no bottom mesh was found. File.Exists then returns false, and
            // the dialog loop below decides.
            string fileNameOfProsthesisBottomMeshInProjectDirectory = GetProsthesisBottomMeshFilePath(jaw, ipi, isDualJawGuideDesignRequested);
            JawType usedJaw = ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()) ? JawType.Lower : JawType.Upper;
            ToothPart prosthesisBottomTP = null;
            try
            {
                // The prosthesis bottom mesh file is optional
                if (File.Exists(fileNameOfProsthesisBottomMeshInProjectDirectory))
                {
                    prosthesisBottomTP = new ToothPart(thisPartTypeAfterLoading, scene, fileNameOfProsthesisBottomMeshInProjectDirectory);
                }
            }
            catch (System.Exception ex)
            {
                ErrorReporting.AddSessionEvent("Prosthesis bottom mesh file exists but no tooth part could not be generated because: " + ex.Message);
            }

            while (prosthesisBottomTP == null)
            {
                // The user is asked only if the prosthesis was used in planning or anchor pins
                // exist. Otherwise a missing bottom mesh simply yields null.
                if (!(WasProsthesisMeshUsedInPlanning(ipi) || ipi.AnchorPinInfos.Count > 0))
                {
                    return null;
                }
                else
                {
                    // Option 1 aborts and returns null. The loop repeats until a mesh is loaded.
                    if (ImplantPlanningInformationImportManagerGUI.ShowDialogForMissingProsthesisPart(ToothPartType.DualScanExtractedProsthesisDebugBottomView, isMandatory, usedJaw) == 1)
                    {
                        return null;
                    }
                }

                try
                {
                    prosthesisBottomTP = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw, ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh", ConfigBase.Translation[ToothPartType.DualScanExtractedProsthesisDebugBottomView.ToString()], thisPartTypeAfterLoading);
                }
                catch (System.Exception ex)
                {
                    ErrorReporting.AddSessionEvent("Prosthesis mesh file was manually loaded but no tooth part could not be generated because: " + ex.Message);
                }
            }

            if (prosthesisBottomTP != null)
            {
                prosthesisBottomTP.IsAddedToViewer = true;
            }

            TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, prosthesisBottomTP);
            return prosthesisBottomTP;
        }

        private string GetProsthesisBottomMeshFilePath(Jaw jaw, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || ipi == null)
            {
                return null;
            }

            // The project folder is listed in its long-path UNC form, and every file name is
            // compared in lower case.
            var projectFolderFiles = Directory.GetFiles(DentalConfig.Utils.FileUtil.FileIOLongPath.MakeUNC(jaw.ProjectDir)).ToList();

            // For example, the suffix "-lowerjaw" becomes "-lowerjaw_surgicalguide". The file name
            // must also contain the project name and "dualscanextractedprosthesisbottom".
            var jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested) + "_surgicalguide";
            List<string> foundFiles = projectFolderFiles.FindAll(f => Path.GetFileName(f.ToLower()).Contains(ipi.ProjectName.ToLower()) && Path.GetFileName(f.ToLower()).Contains("dualScanExtractedProsthesisBottom".ToLower()) && Path.GetFileName(f.ToLower()).Contains(jawSuffix.ToLower()));
            // The first matching file is returned. The existence check runs again because the file
            // may have been removed after the folder was listed.
            if (foundFiles.Count > 0)
            {
                var fileNameOfProsthesisBottomMeshInProjectDirectory = foundFiles[0];
                try
                {
                    if (File.Exists(fileNameOfProsthesisBottomMeshInProjectDirectory))
                    {
                        return fileNameOfProsthesisBottomMeshInProjectDirectory;
                    }
                }
                catch (System.Exception ex)
                {
                    ErrorReporting.AddSessionEvent("Prosthesis bottom mesh file exists but no tooth part could not be generated because: " + ex.Message);
                }
            }

            return string.Empty;
        }

        #endregion

        #region PostProcessingLoadedJawScan

        public ImportStates UpdateImplantPlanningData(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || jaw.ImplantPlanningData == null || ipi == null)
            {
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            ImportStates importState = ImportStates.ProceedWithImport;
            // The panoramic curve is imported first and the jaw plane second. Each failure shows
            // its own notification and stops the rest of the update.
            importState = ImportPanoramicCurve(jaw, scene, ipi);
            if (importState == ImportStates.SkipImportBecauseOfInconsistency)
            {
                ImplantPlanningInformationImportManagerGUI.ShowNotificationAboutMissingPanoramicCurveInformation();
                return importState;
            }

            importState = ImportJawPlaneInformation(jaw, scene, ipi);
            if (importState == ImportStates.SkipImportBecauseOfInconsistency)
            {
                ImplantPlanningInformationImportManagerGUI.ShowNotificationAboutMissingJawPlaneInformation();
                return importState;
            }

            // The file's own choice wins. Without it, the jaw name decides for dual plannings or
            // files from a dual jaw case.
            if (ipi.UserDecidedToPlanOnUpperJawSpecified)
            {
                jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw = ipi.UserDecidedToPlanOnUpperJaw;
            }
            else if (ImplantPlanningHelper.IsImplantPlanningInLowerAndUpperJaw(jaw) || ipi.OriginatesFromDualJawCase.GetValueOrDefault(false))
            {
                jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw = ipi.JawThatWasUsedForPlanning.ToLowerInvariant().Equals(JawType.Upper.ToString().ToLowerInvariant());
            }

            // A dual guide design plans on both jaws, so the upper-jaw choice is cleared. A single
            // design takes the jaw from the file, and "dual" leaves the selection unchanged.
            if (isDualJawGuideDesignRequested)
            {
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.Dual;
                jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw = null;
            }
            else
            {
                if (ipi.JawThatWasUsedForPlanning.ToLowerInvariant().Equals(JawType.Upper.ToString().ToLowerInvariant()))
                {
                    jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.Upper;
                }
                else if (ipi.JawThatWasUsedForPlanning.ToLowerInvariant().Equals(JawType.Lower.ToString().ToLowerInvariant()))
                {
                    jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.Lower;
                }
            }

            // A DICOM series is recorded only once. Its image UIDs replace the stored list only
            // when the series is new.
            if (ipi.DicomInformation.SeriesInstanceUIDSpecified && ipi.DicomInformation.SOPInstanceUIDSpecified)
            {
                if (!jaw.ImplantPlanningData.UsedDicomSeriesUID.Contains(ipi.DicomInformation.SeriesInstanceUID))
                {
                    jaw.ImplantPlanningData.UsedDicomSeriesUID.Add(ipi.DicomInformation.SeriesInstanceUID);
                    jaw.ImplantPlanningData.DicomSeriesImageUIDs = ipi.DicomInformation.SOPInstanceUIDs;
                }
            }

            // Secondary views are blocked once imported planning data is present.
            ImplantPlanningHelper.DisallowOpeningOfSecondaryViews = true;

            return ImportStates.ProceedWithImport;
        }

        private Matrix4 GetTransformationOfRegistrationObjectUsedForPlanning(ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (ipi != null)
            {
                // The registration object is the first whose checksum exactly equals the one used
                // for registration. If none matches, or the info is null, identity is returned.
                var checksumForUsedRegistrationObject = ipi.DicomRegistrationInformation.RegistrationObjectChecksumUsedForRegistration;
                foreach (var availableRegistrationObject in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                {
                    if (availableRegistrationObject.RegistrationObjectChecksum.Equals(checksumForUsedRegistrationObject))
                    {
                        return availableRegistrationObject.TransformationAppliedToOriginalMesh;
                    }
                }
            }
            return Matrix4.Identity;
        }

        #endregion

        #region AddLibraryPartsFromImportedImplantPlanningInformationToScene

        private void AddKitAndSleevePartsFromImplantPlanningInfoToScene(Tooth toothInJaw, Jaw jaw, Scene scene, ImportedImplantLibraryState configState, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, ImplantPlanningInfoFile.ImplantInfo implantInfo)
        {
            // Sleeve and kit parts are installed only for teeth that have a surgical guide
            // configuration.
            if (toothInJaw == null || jaw == null || scene == null || configState == null || ipi == null || implantInfo == null || toothInJaw.SurgicalGuideConfiguration == null)
            {
                return;
            }

            DentalData.SurgicalGuide.SurgicalGuideConfiguration sc = toothInJaw.SurgicalGuideConfiguration;
            ImplantPlanningInfoFile.SleeveAndKitInfo skInformation = implantInfo.SleeveAndKitInformation;

            // Create Kit and Sleeve
            var sleeveAndKitInstalled = configState.PlannedSleeve != null && configState.PlannedKit != null && toothInJaw[ToothPartType.SurgicalGuide] != null;
            // Installation needs the planned sleeve and kit and a surgical guide part on the
            // tooth. Any exception, including an unsigned library, marks the set as not installed.
            try
            {
                if (sleeveAndKitInstalled)
                {
                    // The planned sleeve orientation is moved into the scene by the registration
                    // transformation and passed to the sleeve loader.
                    var convertedAxisInScene = GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(skInformation.SleeveAxisSleeveOrientationInScanCoordinates);
                    configState.PlannedKit.LoadToTooth(scene, toothInJaw);

                    // Sleeves without a drill protocol are placed from the stored position and
                    // offset. Others are placed with the full drill protocol, using the kit
                    // keyword and the implant config.
                    if (configState.PlannedSleeve != null && configState.PlannedSleeve.HasDrillProtocol == false)
                    {
                        configState.PlannedSleeve.LoadSleeveToTooth(toothInJaw, skInformation.SleevePosition, skInformation.SleeveOffset, skInformation.SleeveRotation, null, convertedAxisInScene, null);
                    }
                    else
                    {
                        configState.PlannedSleeve.LoadSleeveFullDrillProtocolToTooth(toothInJaw,
                                                                                     configState.PlannedKit.KitKeyword,
                                                                                     configState.PlannedImplantConfig,
                                                                                     configState.PlannedDrillProtocol,
                                                                                     skInformation.SleeveRotation,
                                                                                     null,
                                                                                     convertedAxisInScene,
                                                                                     null);
                    }

                    configState.PlannedDrillProtocol?.LoadToTooth(toothInJaw, null);
                }
            }
            catch (DentalData.SurgicalGuide.UnsignedLibraryException usle)
            {
                sleeveAndKitInstalled = false;
            }
            catch (System.Exception e)
            {
                sleeveAndKitInstalled = false;
            }

            // After loading, the kit part, the kit data and, if a protocol descriptor is set, the
            // drill protocol must all be present. Otherwise the set counts as not installed.
            if (toothInJaw[ToothPartType.SurgicalKit] == null || sc.SurgicalKitData == null || (configState.PlannedDrillProtocolCAMDescriptor != String.Empty && sc.DrillProtocol == null))
            {
                sleeveAndKitInstalled = false;
            }

            var importedSleeveDiffersFromPlannedSleeveButUseAnyway = false;
            if (!sleeveAndKitInstalled)
            {
                // If the set is incomplete, all three are removed, so the tooth never keeps a
                // partial sleeve and kit.
                sc.SurgicalKitData?.RemoveFromTooth(toothInJaw);
                sc.Sleeve?.RemoveFromTooth();
                sc.DrillProtocol?.RemoveFromTooth();
            }
            else
            {
                // Only signed sleeves are compared with their planned position. On a mismatch the
                // user either removes the set (option 1) or keeps it, which is recorded.
                if (sc.Sleeve.IsSigned && IsImportedSleeveAtSamePositionAsInPlanning(toothInJaw, ipi, implantInfo) == false)
                {
                    if (ImplantPlanningInformationImportManagerGUI.ShowWarningAboutInequalityBetweenLoadedAndPlannedSleevePosition(toothInJaw, configState.PlannedSleeveDescriptor) == 1)
                    {
                        sc.SurgicalKitData?.RemoveFromTooth(toothInJaw);
                        sc.Sleeve?.RemoveFromTooth();
                        sc.DrillProtocol?.RemoveFromTooth();
                    }
                    else
                    {
                        importedSleeveDiffersFromPlannedSleeveButUseAnyway = true;
                    }
                }

                // Only the first import for a tooth is recorded, so later imports do not overwrite
                // the originally planned configuration.
                if (jaw.SurgicalGuideData.OriginalPlannedAndImportedSurgicalGuideConfigurations.ContainsKey(toothInJaw) == false)
                {
                    var newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport = new SurgicalGuideConfigurationAfterImplantPlanningInformationImport();
                    newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.SleeveKeyword = sc.Sleeve.SleeveKeyword;
                    if (sc.Sleeve.SleeveInnerRadiusKeywordSpecified)
                    {
                        newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.SleeveTypeKeyword = sc.Sleeve.SleeveInnerRadiusKeyword;
                    }
                    if (sc.Sleeve.SleeveHeightKeywordSpecified)
                    {
                        newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.SleeveSubTypeKeyword = sc.Sleeve.SleeveHeightKeyword;
                    }
                    if (sc.Sleeve.ManualRotationAngle.HasValue)
                    {
                        newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.SleeveManualRotationAngle = sc.Sleeve.ManualRotationAngle.Value;
                    }
                    if (sc.Sleeve.PositionOffset.HasValue)
                    {
                        newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.SleevePositionOffset = sc.Sleeve.PositionOffset;
                    }
                    newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.KitKeyword = sc.SurgicalKitData.KitKeyword;
                    if (configState.PlannedDrillProtocol != null)
                    {
                        newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.DrillProtocolCAMDescriptor = configState.PlannedDrillProtocolCAMDescriptor;
                    }
                    newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport.ImportedSleeveDiffersFromPlannedSleeveButUseAnyway = importedSleeveDiffersFromPlannedSleeveButUseAnyway;

                    jaw.SurgicalGuideData.OriginalPlannedAndImportedSurgicalGuideConfigurations[toothInJaw] = newSurgicalGuideConfigurationAfterImplantPlanningInfomationImport;
                }
            }
        }
        #endregion

        #region VirtualToothExtraction and IPIJawScan Import

        /// <summary>
        /// Import the VirtualToothExtractionMeshInformation
        /// NOTE: if an error occurs the scene is not updated and the user has still the
        /// current situation as jaw in dental project
        /// </summary>
        public void ImportModifiedJawScanFromPlanningOrGuideDesignIfRequested(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null)
            {
                return;
            }

            ImportStates importState = ImportStates.ProceedWithImport;

            // Modified base meshes from the guide design are looked up only outside implant
            // planning mode.
            var modifiedSurgicalGuideBaseMeshFilePath = DentalData.Config.ApplicationSettings.ImplantPlanningMode ? string.Empty : GetModifiedSurgicalGuideBaseMeshFilePathFromProjectFolder(jaw, ipi, isDualJawGuideDesignRequested);
            var uniteVirtuallyExtractedAndModifiedJawScanFromGuideDesign = ipi.VirtualToothExtractionInformationsSpecified && !string.IsNullOrEmpty(modifiedSurgicalGuideBaseMeshFilePath);
            if (ipi.VirtualToothExtractionInformationsSpecified || modifiedSurgicalGuideBaseMeshFilePath != string.Empty)
            {
                if (ipi.VirtualToothExtractionInformationsSpecified && uniteVirtuallyExtractedAndModifiedJawScanFromGuideDesign)
                {
                    // When both sources exist, the user picks: 0 imports the virtual extraction
                    // meshes, 1 the modified base mesh, and anything else skips both.
                    switch (ImplantPlanningInformationImportManagerGUI.ShowDialogForImportOfModifiedJawScanFromPlanningOrGuideDesign(ipi))
                    {
                        case 0: importState = ImportStates.PerformVirtualToothExtractionMeshInformationImport;
                            break;
                        case 1: importState = ImportStates.PerformModifiedJawScanFromGuideDesignImport;
                            break;
                        default: importState = ImportStates.SkipModifiedJawScanFromPlanningAndGuideDesignImport;
                            break;
                    }
                }
                else if (ipi.VirtualToothExtractionInformationsSpecified)
                {
                    // With only virtual extraction data, setting 0 asks the user, 1 always imports
                    // and 2 always skips. Unknown values import nothing.
                    switch (DentalData.Config.ApplicationSettings.ImportImplantPlanningInformationLoadVirtualToothExtractionMeshInformationDefaultOption)
                    {
                        case 0: if (ImplantPlanningInformationImportManagerGUI.ShowDialogForImportOfVirtuallyExtractedToothParts(ipi) == 0)
                            { importState = ImportStates.PerformVirtualToothExtractionMeshInformationImport; }
                            else
                            { importState = ImportStates.SkipVirtualToothExtractionMeshInformationImport; }
                            break;
                        case 1: importState = ImportStates.PerformVirtualToothExtractionMeshInformationImport;
                            break;
                        case 2: importState = ImportStates.SkipVirtualToothExtractionMeshInformationImport;
                            break;
                        default:
                            if (Debugger.IsAttached)
                            {
                                throw new System.Exception("No valid option in CheckForVirtuallyExtractedToothParts!");
                            }
                            break;
                    }
                }
                else // this code path is reachable only if !string.IsNullOrEmpty(modifiedSurgicalGuideBaseMeshFilePath)
                {
                    // With only a modified base mesh, the same three settings apply to the guide
                    // design mesh.
                    switch (DentalData.Config.ApplicationSettings.ImportImplantPlanningInformationLoadModifiedJawScanFromGuideDesignDefaultOption)
                    {
                        case 0:
                            {
                                if (ImplantPlanningInformationImportManagerGUI.ShowDialogForImportOfModifiedJawScanFromGuideDesign(ipi) == 0)
                                {
                                    importState = ImportStates.PerformModifiedJawScanFromGuideDesignImport;
                                }
                                else
                                {
                                    importState = ImportStates.SkipModifiedJawScanFromGuideDesignImport;
                                }
                                break;
                            }
                        case 1: importState = ImportStates.PerformModifiedJawScanFromGuideDesignImport;
                            break;
                        case 2: importState = ImportStates.SkipModifiedJawScanFromGuideDesignImport;
                            break;
                        default:
                            if (Debugger.IsAttached)
                            {
                                throw new System.Exception("No valid option in CheckForVirtuallyExtractedToothParts!");
                            }
                            break;
                    }
                }
            }

            // Virtual removed tooth mesh import
            if (importState == ImportStates.PerformVirtualToothExtractionMeshInformationImport)
            {
                List<FailedVirtualExtractionInformationToImport> failedInformationToImport;
                // A failed import is only logged. The user is told about failed entries only when
                // the import as a whole ran.
                importState = ImportVirtualToothExtractionMeshInformation(jaw, scene, ipi, out failedInformationToImport, isDualJawGuideDesignRequested);
                if (importState == ImportStates.SkipVirtualToothExtractionMeshInformationImport)
                {
                    ErrorReporting.AddSessionEvent("VirtualToothExtractionMeshInformation exists but failed to import!");
                    return;
                }

                if (failedInformationToImport != null && failedInformationToImport.Count > 0)
                {
                    ImplantPlanningInformationImportManagerGUI.ShowInformationAboutFailedVirtualToothExtractionMeshInformation(failedInformationToImport);
                }
            }
            else if (importState == ImportStates.PerformModifiedJawScanFromGuideDesignImport)
            {
                // A failed load of the modified base mesh is only logged, and the jaw keeps its
                // current scan.
                importState = ImportModifiedJawScanFromGuideDesign(jaw, scene, ipi, modifiedSurgicalGuideBaseMeshFilePath, isDualJawGuideDesignRequested);
                if (importState == ImportStates.SkipModifiedJawScanFromGuideDesignImport)
                {
                    ErrorReporting.AddSessionEvent("Modified jaw scan from guide design exists but failed to import!");
                    return;
                }
            }
        }

        private ImportStates ImportVirtualToothExtractionMeshInformation(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, out List<FailedVirtualExtractionInformationToImport> failedInformationToImport, bool isDualJawGuideDesignRequested)
        {
            failedInformationToImport = new List<FailedVirtualExtractionInformationToImport>();
            // Failures are collected in the out list, which is always created first so callers can
            // read it even on early return.
            if (jaw == null || scene == null || ipi == null || ipi.VirtualToothExtractionInformationsSpecified == false || jaw.SurgicalGuideData == null || jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation == null)
            {
                return ImportStates.SkipVirtualToothExtractionMeshInformationImport;
            }

            foreach (ImplantPlanningInfoFile.VirtualToothExtractionMeshInformation vtemi in ipi.VirtualToothExtractionInformations)
            {
                // Get list of affected teeth
                List<Tooth> teethInJawAffectedByVirtualExtraction = new List<Tooth>();
                foreach (Tooth t in jaw.Teeth)
                {
                    // Tooth numbers are stored as strings, so each jaw tooth number is converted
                    // to text for the comparison.
                    if (vtemi.ToothNumbers.Contains(t.ToothNumber.ToString()))
                    {
                        teethInJawAffectedByVirtualExtraction.Add(t);
                    }
                }

                // Get file name of tooth part
                var fileNameVirtualToothExtractionPartToImport = vtemi.FileNameForSavedMeshInScanCoordinates;
                // The scan-coordinate file is preferred. Outside planning mode, the
                // DICOM-coordinate file and hash are used when no scan file name is given.
                var hashFileVirtualToothExtractionPartToImport = vtemi.SHA256FileHashScanCoordinates;

                if (string.IsNullOrEmpty(fileNameVirtualToothExtractionPartToImport) && !DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                {
                    fileNameVirtualToothExtractionPartToImport = vtemi.FileNameForSavedMeshInDicomCoordinates;
                    hashFileVirtualToothExtractionPartToImport = vtemi.SHA256FileHashDicomCoordinates;
                }

                FailedVirtualExtractionInformationToImport failed = null;
                // Check, if the file really exists
                var pathToFileVirtualToothExtractionPart = Path.Combine(jaw.ProjectDir, fileNameVirtualToothExtractionPartToImport);
                // An empty file name combines to the project folder itself, which File.Exists
                // rejects, so that entry is recorded as failed.
                if (string.IsNullOrEmpty(pathToFileVirtualToothExtractionPart) || !File.Exists(pathToFileVirtualToothExtractionPart))
                {
                    failed = new FailedVirtualExtractionInformationToImport(teethInJawAffectedByVirtualExtraction, vtemi.ToothPartTypeInPlanning, fileNameVirtualToothExtractionPartToImport);
                    failedInformationToImport.Add(failed);
                }
                else
                {
                    var failedToLoadToothPart = true;
                    ToothPart virtuallyExtractedToothPart = null;
                    // Here the lower jaw is treated as the jaw whose orientation data was used.
                    // For example, a dual guide design planned on "upper" is not precise, and only
                    // the scan-coordinate undo applies.
                    bool jawOrientationDataHasBeenUsed = ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant());
                    bool hasImportedImplantPlanningInformationWithPreciseRegistration = !isDualJawGuideDesignRequested || (isDualJawGuideDesignRequested && jawOrientationDataHasBeenUsed);
                    bool hasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates = (!jawOrientationDataHasBeenUsed && jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.HasValue == true) ? (bool)jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates : false;

                    try
                    {
                        virtuallyExtractedToothPart = new ToothPart(vtemi.ToothPartTypeInPlanning, scene, pathToFileVirtualToothExtractionPart);
                        // The mesh counts only if the file hash equals the stored hash. Otherwise,
                        // or when loading throws, the entry is recorded as failed.
                        if (virtuallyExtractedToothPart != null && DentalConfig.Utils.FileUtil.GetSHA256Hash(pathToFileVirtualToothExtractionPart).Equals(hashFileVirtualToothExtractionPartToImport))
                        {
                            virtuallyExtractedToothPart.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                            if (DentalData.Config.ApplicationSettings.LoadToothPartSaveHash)
                            {
                                virtuallyExtractedToothPart.SetMeshData_HashSHAFromFile(pathToFileVirtualToothExtractionPart, "LoadToothPartFileHash", true);
                            }

                            // Similar to UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix,
                            // but without tracking in PartsWithAppliedTransformation and without the tilt project matrix.
                            Matrix4 redoTransformationApplied = (virtuallyExtractedToothPart.GetMeshData_Matrix4("LoadToothPartMatrix").GetValueOrDefault(Matrix4.Identity) * virtuallyExtractedToothPart.MatrixToWorld).Inverse();
                            if (!redoTransformationApplied.isNaN_Or_Infinity && !redoTransformationApplied.isZero)
                            {
                                if (hasImportedImplantPlanningInformationWithPreciseRegistration && !hasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates)
                                {
                                    // The registration transformation is applied unless the file
                                    // comes from a dual jaw case and the jaw is not the lower one.
                                    if (!ipi.OriginatesFromDualJawCase.GetValueOrDefault(false) || (ipi.OriginatesFromDualJawCase.GetValueOrDefault(false) && jawOrientationDataHasBeenUsed))
                                    {
                                        Matrix4 transformationRegistrationObject = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
                                        virtuallyExtractedToothPart.MatrixToWorld *= redoTransformationApplied * transformationRegistrationObject;
                                        virtuallyExtractedToothPart.ApplyTransformationToMeshAndToothPartAxes();
                                    }
                                } else
                                {
                                    TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, virtuallyExtractedToothPart);
                                }

                                failedToLoadToothPart = false;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ErrorReporting.AddSessionEvent("ToothPart from VirtualToothExtractionMeshInformation could not be loaded! Reason: " + ex.Message);
                    }

                    if (failedToLoadToothPart)
                    {
                        failed = new FailedVirtualExtractionInformationToImport(teethInJawAffectedByVirtualExtraction, vtemi.ToothPartTypeInPlanning, fileNameVirtualToothExtractionPartToImport);
                        failedInformationToImport.Add(failed);

                        scene.RemoveObject(virtuallyExtractedToothPart, true);
                        ErrorReporting.AddSessionEvent("ToothPart from VirtualToothExtractionMeshInformation could not be loaded!");
                    }
                    else
                    {
                        // An unsegmented mesh replaces the matching scan on the planned side. A
                        // scan matches by the original mesh hash or any input file hash, compared
                        // without regard to case.
                        if (ToothPartTypeCollection.Unsegmented.Contains(virtuallyExtractedToothPart.PartType))
                        {
                            // Search for the corresponding unsegmented part in the jaw and replace it.
                            foreach (ToothPart dicomOrientationDataInJaw in jaw.AllPartsOfType(virtuallyExtractedToothPart.PartType))
                            {
                                if (String.Equals(ipi.JawThatWasUsedForPlanning, dicomOrientationDataInJaw.JawType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    var orientationDataFile256SHAHash = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(dicomOrientationDataInJaw.FileName));
                                    if (orientationDataFile256SHAHash.Equals(vtemi.SHA256FileHashOfOriginalMesh, StringComparison.InvariantCultureIgnoreCase) || ipi.ImplantPlanningInputFiles.Any(ipif => ipif.SHA256FileHash.Equals(orientationDataFile256SHAHash, StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        // If the replaced scan was the registration object, its
                                        // file name and hash move to the static-jaw fields for
                                        // precise imports and to the moving-jaw fields otherwise.
                                        if (hasImportedImplantPlanningInformationWithPreciseRegistration)
                                        {
                                            if (vtemi.WasUsedRegistrationObject.GetValueOrDefault(false))
                                            {
                                                jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectFileName = fileNameVirtualToothExtractionPartToImport;
                                                jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectSHA256FileHash = hashFileVirtualToothExtractionPartToImport;
                                            }
                                        }
                                        else
                                        {
                                            if (vtemi.WasUsedRegistrationObject.GetValueOrDefault(false))
                                            {
                                                jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectFileNameMovingJaw = fileNameVirtualToothExtractionPartToImport;
                                                jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectSHA256FileHashMovingJaw = hashFileVirtualToothExtractionPartToImport;
                                            }
                                        }

                                        virtuallyExtractedToothPart.AxisOcclusal = dicomOrientationDataInJaw.AxisOcclusal;
                                        // The old scan is retyped rather than deleted, and its
                                        // teeth are added to the affected teeth, once each.
                                        dicomOrientationDataInJaw.PartType = ToothPartType.MissingVirtualExtraction;

                                        teethInJawAffectedByVirtualExtraction.AddRange(dicomOrientationDataInJaw.Teeth);
                                        teethInJawAffectedByVirtualExtraction = teethInJawAffectedByVirtualExtraction.Distinct().ToList();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Find corresponding dicom orientation in jaw
                            foreach (ToothPart dicomOrientationDataInJaw in jaw.AllPartsOfTypes(ToothPartTypeCollection.Unsegmented))
                            {
                                // Other mesh types take the occlusal axis of the first unsegmented
                                // part on the planned side.
                                if (String.Equals(ipi.JawThatWasUsedForPlanning, dicomOrientationDataInJaw.JawType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    virtuallyExtractedToothPart.AxisOcclusal = dicomOrientationDataInJaw.AxisOcclusal;
                                    break;
                                }
                            }
                        }

                        // Add the loaded part to every affected tooth
                        foreach (Tooth t in teethInJawAffectedByVirtualExtraction)
                        {
                            // The loaded part is attached to every affected tooth, both the listed
                            // ones and those of replaced scans.
                            t.AddPart(virtuallyExtractedToothPart);
                        }
                    }
                }
            }
            return ImportStates.ProceedWithImport;
        }

        private string GetModifiedSurgicalGuideBaseMeshFilePathFromProjectFolder(Jaw jaw, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || ipi == null)
            {
                return string.Empty;
            }

            // A missing project folder is logged and yields an empty path, so the modified base
            // mesh import is skipped.
            if (!Directory.Exists(jaw.ProjectDir))
            {
                ErrorReporting.AddSessionEvent("Project directory: " + jaw.ProjectDir + "does not exist for GetModifiedSurgicalGuideBaseMeshFilePathFromProjectFolder!");
                return string.Empty;
            }

            var jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);
            // For example, project name "P" and suffix "-upperjaw" search for
            // "P*modifiedBaseMesh-upperjaw_surgicalguide*". An empty suffix searches for
            // "P*modifiedBaseMesh_surgicalguide*".
            List<string> foundFiles = new List<string>(Directory.GetFiles(jaw.ProjectDir, jaw.ProjectName + "*modifiedBaseMesh" + jawSuffix + "_surgicalguide*"));

            if (foundFiles.Count > 0)
            {
                return foundFiles[0];
            }

            return string.Empty;
        }

        private string GetJawSuffixFromImplantPlanning(ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested = false)
        {
            if (ipi == null)
            {
                return string.Empty;
            }

            string jawSuffix = string.Empty;
            // The file's explicit choice wins. Otherwise the jaw name gives the suffix for dual
            // designs, or for single designs from a dual jaw case. Every other case gives an empty
            // suffix.
            if (ipi.UserDecidedToPlanOnUpperJawSpecified)
            {
                jawSuffix = ipi.UserDecidedToPlanOnUpperJaw.Value ? "-upperjaw" : "-lowerjaw";
            }
            else if (isDualJawGuideDesignRequested && !String.IsNullOrEmpty(ipi.JawThatWasUsedForPlanning))
            {
                jawSuffix = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? "-upperjaw" : "-lowerjaw";
            }
            else if (!isDualJawGuideDesignRequested && !String.IsNullOrEmpty(ipi.JawThatWasUsedForPlanning) && ipi.OriginatesFromDualJawCase.GetValueOrDefault(false))
            {
                jawSuffix = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? "-upperjaw" : "-lowerjaw";
            }
            return jawSuffix;
        }

        public bool WasProsthesisMeshUsedInPlanning(ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (ipi == null || ipi.DicomRegistrationInformation == null)
            {
                return false;
            }
            // A prosthesis counts as used when the file records an isosurface threshold or a
            // registration on an externally loaded prosthesis mesh for an edentulous case.
            return (ipi.DicomRegistrationInformation.ExtractedProsthesisMeshUsedIsosurfaceThresholdSpecified || ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase);
        }

        private ToothPartType GetToothPartTypeForOptionalProsthesisMesh(ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (ipi == null)
            {
                return ToothPartType.None;
            }

            int offerDialog = -1;
            // Setting 0 asks the user. Settings 1, 2 and 3 map to the dialog answers for immediate
            // load, restoration and no import.
            switch (DentalData.Config.ApplicationSettings.ImmediateLoadForEdentulousCaseProsthesisMeshImportOption)
            {
                case 0: offerDialog = ImplantPlanningInformationImportManagerGUI.ShowDialogToImportProsthesisMeshForImmediateLoad(ipi);
                    break;
                case 1: offerDialog = 0; // is immediate load
                    break;
                case 2: offerDialog = 1; // restoration
                    break;
                case 3: offerDialog = 2; // do not import
                    break;
                default:
                    if (Debugger.IsAttached)
                    {
                        throw new System.Exception("No valid option for application setting: " + DentalData.Config.ApplicationSettings.ImmediateLoadForEdentulousCaseProsthesisMeshImportOption);
                    }
                    break;
            }

            // Answer 0 gives an immediate load prosthesis and answer 1 a missing virtual
            // extraction part. Any other answer, including unknown settings, imports nothing.
            if (offerDialog == 0 || offerDialog == 1) return (offerDialog == 0 ? ToothPartType.ImmediateLoadProsthesis : ToothPartType.MissingVirtualExtraction);

            return ToothPartType.None; // do not import as default
        }
        #endregion

        #region AxisOcclusalCheck

        private void SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(ToothPart loadedPart, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if (loadedPart == null || ipi == null || ipi.PatientAxialDirectionInScanCoordinates.isNaN_Or_Infinity || ipi.PatientAxialDirectionInScanCoordinates.isZeroVector)
            {
                return;
            }

            // Only a part without a usable occlusal axis gets one. For example, an axial direction
            // (0,0,2) gives (0,0,1) for the lower jaw and (0,0,-1) for the upper jaw.
            if (loadedPart.AxisOcclusal.isNaN_Or_Infinity || loadedPart.AxisOcclusal.isZeroVector)
            {
                var usedJaw = ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()) ? JawType.Lower : JawType.Upper;
                loadedPart.AxisOcclusal = usedJaw == JawType.Lower ? ipi.PatientAxialDirectionInScanCoordinates.GetNormalized() : (-ipi.PatientAxialDirectionInScanCoordinates.GetNormalized());
            }
        }
        #endregion

        #region AdditionalTeethParts

        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once UnusedParameter.Global
        private List<ToothPart> GetImportedModelsThatBelongsToPlannedJaw(Jaw jaw, JawType jawType)
        {
            if (jaw == null || jawType == JawType.Dual || jawType == JawType.None)
            {
                return null;
            }

            List<ToothPart> ts = new List<ToothPart>();
            ToothPartTypeCollection tpc = ToothPartTypeCollection.Unsegmented;
            // The dual scan prosthesis type is added to the unsegmented types, so prosthesis
            // meshes count as imported models as well.
            tpc.Add(ToothPartType.DualScanExtractedProsthesis);

            foreach (ToothPart tp in jaw.AllPartsOfTypes(tpc))
            {
                // Only parts of the requested jaw type are returned, each once.
                if (tp.JawType == jawType && !ts.Contains(tp))
                {
                    ts.Add(tp);
                }
            }
            return ts;
        }

        #endregion

        #region TransformMeshBackInScanCoordinates

        private void TransformMeshBackInScanCoordinatesIfRequested(Jaw jaw, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, ToothPart tp)
        {
            // Only scan-coordinate imports need the undo. All other meshes keep their current
            // transformation.
            if (jaw == null || ipi == null || tp == null || !jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.GetValueOrDefault(false))
            {
                return;
            }

            // Revert the transformation of the registration object used for planning
            Matrix4 transformationRegistrationObject = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
            // Multiplying by the inverse registration transformation reverses the move into
            // DICOM-registered space.
            tp.MatrixToWorld *= transformationRegistrationObject.Inverse();
            tp.ApplyTransformationToMeshAndToothPartAxes();
        }

        /// <summary>
        /// Import the modified base mesh from the guide design and replace the non modified one by this part
        /// </summary>
        private ImportStates ImportModifiedJawScanFromGuideDesign(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, string modifiedSurgicalGuideBaseMeshFilePath, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null || string.IsNullOrEmpty(modifiedSurgicalGuideBaseMeshFilePath))
            {
                return ImportStates.SkipModifiedJawScanFromGuideDesignImport;
            }

            // Load the modified base mesh
            // not null on exit if executed without error
            ToothPart modifiedBaseMesh = null;
            var lowerJawWasUsedInPlanning = ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant());
            bool jawOrientationDataHasBeenUsed = lowerJawWasUsedInPlanning;
            // The same precision rules as for virtual extraction meshes apply. The lower jaw is
            // the one whose orientation data was used.
            bool hasImportedImplantPlanningInformationWithPreciseRegistration = !isDualJawGuideDesignRequested || (isDualJawGuideDesignRequested && jawOrientationDataHasBeenUsed);
            bool hasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates = (!jawOrientationDataHasBeenUsed && jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates != null) ? (bool)jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates : false;
            try
            {
                // The modified base mesh is loaded as orientation data, so it is matched against
                // the jaw scans of that type below.
                modifiedBaseMesh = new ToothPart(ToothPartType.DicomOrientationData, scene, modifiedSurgicalGuideBaseMeshFilePath);
                if (modifiedBaseMesh != null)
                {
                    modifiedBaseMesh.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                    if (DentalData.Config.ApplicationSettings.LoadToothPartSaveHash)
                    {
                        modifiedBaseMesh.SetMeshData_HashSHAFromFile(modifiedSurgicalGuideBaseMeshFilePath, "LoadToothPartFileHash", true);
                    }

                    // Apply the reverse transformations to the loaded object
                    Matrix4 redoTransformationApplied = (modifiedBaseMesh.GetMeshData_Matrix4("LoadToothPartMatrix").GetValueOrDefault(Matrix4.Identity) * modifiedBaseMesh.MatrixToWorld).Inverse();
                    // As for virtual extraction meshes, the current placement is undone and the
                    // registration transformation applied. Scan-coordinate imports are only
                    // reverted.
                    if (!redoTransformationApplied.isNaN_Or_Infinity && !redoTransformationApplied.isZero)
                    {
                        if (hasImportedImplantPlanningInformationWithPreciseRegistration && !hasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates)
                        {
                            if (!ipi.OriginatesFromDualJawCase.GetValueOrDefault(false) || (ipi.OriginatesFromDualJawCase.GetValueOrDefault(false) && jawOrientationDataHasBeenUsed))
                            {
                                Matrix4 transformationRegistrationObject = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
                                modifiedBaseMesh.MatrixToWorld *= redoTransformationApplied * transformationRegistrationObject;
                                modifiedBaseMesh.ApplyTransformationToMeshAndToothPartAxes();
                            }
                        }
                        else
                        {
                            TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, modifiedBaseMesh);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A load failure is logged and leaves the jaw unchanged.
                ErrorReporting.AddSessionEvent("ToothPart modified jaw scan from guide design could not be loaded! Reason: " + ex.Message);
                return ImportStates.SkipModifiedJawScanFromGuideDesignImport;
            }

            // Search for the corresponding jaw scan by its SHA256 hash
            foreach (ToothPart jawScanInJaw in jaw.AllPartsOfType(modifiedBaseMesh.PartType))
            {
                if (String.Equals(ipi.JawThatWasUsedForPlanning, jawScanInJaw.JawType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    var jawScan256SHAHash = DentalConfig.Utils.FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(jawScanInJaw.FileName));
                    // The jaw scan is matched to the planning input files by hash, compared
                    // without regard to case, so only the scan that was actually used is replaced.
                    if (ipi.ImplantPlanningInputFiles.Any(ipif => ipif.SHA256FileHash.Equals(jawScan256SHAHash, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        modifiedBaseMesh.AxisOcclusal = jawScanInJaw.AxisOcclusal;
                        // The old scan is retyped rather than deleted, and the modified mesh is
                        // attached to each of its teeth. Only the first matching scan is replaced.
                        jawScanInJaw.PartType = ToothPartType.MissingVirtualExtraction;

                        // Add the modified jaw scan to the teeth
                        foreach (Tooth t in jawScanInJaw.Teeth)
                        {
                            t.AddPart(modifiedBaseMesh);
                        }

                        break;
                    }
                }
            }
            return ImportStates.ProceedWithImport;
        }

        #endregion
    }
}
