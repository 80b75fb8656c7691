/*
 * Acts as the single shared entry point for importing implant planning files into a dental jaw
 * model. Planning files are found in a project folder, deserialized from XML by
 * LoadImplantPlanningInformationFromFile, and then checked by
 * CheckImplantPlanningInfoFileToImport, which returns the first blocking state in a fixed order.
 * The jaw's teeth can be matched to the planning's tooth list: missing teeth are added with
 * borrowed construction data, and teeth absent from the planning can be removed. For each planned
 * implant and anchor pin, CheckAvailabilityOfPlannedLibraries appends a library-state entry that
 * records which implant, abutment, sleeve, kit and drill protocol items resolve locally. Auto-test
 * inputs are cached in instance fields after their first load, so they persist across projects for
 * the life of the instance.
 */
using Alphaleonis.Win32.Filesystem;
using DentalData;
using DentalData.SurgicalGuide;
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Windows.Media.Media3D;
using System.IO;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using Config = DentalData.Config;
using ImplantPlanningInfo = ImplantPlanningInfoFile.ImplantPlanningInfo;
using ImplantInfo = ImplantPlanningInfoFile.ImplantInfo;
using AnchorPinInfo = ImplantPlanningInfoFile.AnchorPinInfo;
using System.Runtime.CompilerServices;
using System.Linq;

namespace DentalHelperLib
{
    public partial class ImplantPlanningInformationImportManager
    {

        #region /--- PUBLIC STUFF SECTION ---/

        /// <summary>
        /// Backing field for Instance, filled lazily on the first read of the property; volatile so
        /// a reader on another thread sees the fully created object.
        /// </summary>
        private static volatile ImplantPlanningInformationImportManager _instance;
        /// <summary>
        /// Singleton-like property (Thread safe version of singleton pattern, read about double checked locking pattern- and benchmark)
        /// </summary>
        public static ImplantPlanningInformationImportManager Instance
        {
            // The Synchronized attribute runs the whole getter under a lock, so two threads
            // reading Instance for the first time cannot both construct an object. Every read
            // takes the lock, even after the instance exists.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_instance == null)
                    _instance = new ImplantPlanningInformationImportManager();
                return _instance;
            }
        }

        /// <summary>
        /// True when implant placeholder meshes with and without rotation marker exist
        /// </summary>
        public bool HasImplantPlaceholderMeshes
        {
            // Both flags start as false, so this reports false until something sets both mesh
            // variants as present.
            get { return _placeholderMeshWithRotationMarkerExist && _placeholderMeshWithoutRotationMarkerExist; }
        }

        /// <summary>
        /// A public mutable field on the shared instance, so every user of Instance sees and
        /// changes the same list.
        /// </summary>
        public List<ToothPart> RegistrationObjectsWithoutAppliedTransformationsFromPlanning = new List<ToothPart>();
        #endregion

        #region /--  PRIVATE STUFF SECTION ---/

        /// <summary>
        /// Together with the next flag, this feeds HasImplantPlaceholderMeshes.
        /// </summary>
        private bool _placeholderMeshWithRotationMarkerExist;
        private bool _placeholderMeshWithoutRotationMarkerExist;
        /// <summary>
        /// Auto-test caches: null means "not loaded yet". After a scan, each holds either a loaded
        /// planning, an empty ImplantPlanningInfo when no file matched, or null again when loading
        /// failed.
        /// </summary>
        private ImplantPlanningInfo _userInputDataToAutomateWizard;
        private ImplantPlanningInfo _userInputDataToAutomateWizardForUpperJaw;
        private ImplantPlanningInfo _userInputDataToAutomateWizardForLowerJaw;
        private List<ImplantPlanningInfo> _listUserInputDataToAutomateWizard;
        /// <summary>
        /// Default placeholder frame: the reference point sits at the origin, the occlusal axis is
        /// +Z, the asymmetric axis is +X, and the rotation marker points along -Y. These three
        /// direction vectors are unit length and mutually perpendicular.
        /// </summary>
        private Vec3 _defaultPlaceholderReferencePoint = new Vec3(0, 0, 0);
        private Vec3 _defaultPlaceholderOcclusalAxis = new Vec3(0, 0, 1);
        private Vec3 _defaultPlaceholderAsymmetricAxis = new Vec3(1, 0, 0);
        private Vec3 _defaultPlaceholderRotationMarkerDirection = new Vec3(0, -1, 0);
        /// <summary>
        /// Mesh file names for the placeholder and cylinder variants, with and without a rotation
        /// marker.
        /// </summary>
        private string _placeholderMeshWithMarkerFileName = "placeholder_with_rotation_marker.stl";
        private string _placeholderMeshWithoutMarkerFileName = "placeholder_without_rotation_marker.stl";
        private string _cylinderMeshWithMarkerFileName = "cylinder_with_rotation_marker.stl";
        private string _cylinderMeshWithoutMarkerFileName = "cylinder_without_rotation_marker.stl";

        /// <summary>
        /// Computed once when the singleton is constructed, from whatever ImplantLibrary.LibDir
        /// holds at that moment.
        /// </summary>
        private string _placeholderFullDirName = Path.Combine(ImplantLibrary.LibDir, "Placeholder");

        /// <summary>
        /// Private so that instances are only created through Instance.
        /// </summary>
        private ImplantPlanningInformationImportManager()
        {
        }

        /// <summary>
        /// Returns the planning files in projectDir, filtered by project GUID when one is given. A
        /// missing folder is logged and yields an empty list, never null.
        /// </summary>
        public List<string> CollectAndReturnImplantPlanningFilesInProjectFolderForProjectGUID(string projectDir, string ProjectGUID)
        {
            if (!Directory.Exists(projectDir))
            {
                ErrorReporting.AddSessionEvent("Error: Passed projectDir: " + projectDir + "does not exist!");
                return new List<string>();
            }

            List<string> implantPlanningFile = new List<string>(Directory.GetFiles(projectDir, "*.implantPlanningInfo"));

            List<string> result = new List<string>();
            // A null, empty or whitespace GUID returns every matching file without parsing any of
            // them. For example, "" returns all three files of a folder holding three planning
            // files.
            if (string.IsNullOrWhiteSpace(ProjectGUID))
            {
                return implantPlanningFile;
            }

            foreach (string file in implantPlanningFile)
            {
                // Every file is fully deserialized just to read its GUID. Files that fail to load
                // come back null and are silently dropped from the result.
                ImplantPlanningInfo reloadedImplantPlanningInformation = LoadImplantPlanningInformationFromFile(file);
                // string.Equals is ordinal and case-sensitive, so a file GUID "ABC" does not match
                // a requested "abc".
                if (reloadedImplantPlanningInformation != null && reloadedImplantPlanningInformation.ProjectGUID != null &&
                    reloadedImplantPlanningInformation.ProjectGUID.Equals(ProjectGUID))
                {
                    result.Add(file);
                }
            }
            return result;
        }

        /// <summary>
        /// Validates a loaded planning before import and returns the first state that applies, in
        /// this order: preconditions, CAD compatibility, file hash signature, tilt matrix, library
        /// data for unresolved implants, input file hashes, DICOM issues. ProceedWithImport is
        /// returned only when every check passes.
        /// </summary>
        public ImportStates CheckImplantPlanningInfoFileToImport(Jaw jawToUpdate, Scene scene, ImplantPlanningInfo /*Optional*/ implantPlanningInformation, string implantPlanningInfoFileToImport)
        {
            // Any missing argument, missing tooth information or missing library manager counts as
            // an inconsistency.
            if (jawToUpdate == null || scene == null || implantPlanningInformation == null ||
                implantPlanningInformation.GeneralToothInformation == null ||
                ImplantLibraryManager.Instance == null ||
                string.IsNullOrEmpty(implantPlanningInfoFileToImport))
            {
                // With a debugger attached, a bad call throws so it surfaces at once. Without one,
                // the import is just skipped.
                if (Debugger.IsAttached)
                    throw new Exception("Invalid preconditions for import procedure");
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            //compatibility: only the compatibility versions 0 and 1 of the CAD are supported
            if (!implantPlanningInformation.CurrentImplantPlanningInfoCompatibilityVersionCADSpecified ||
                (implantPlanningInformation.CurrentImplantPlanningInfoCompatibilityVersionCAD != 1 &&
                 implantPlanningInformation.CurrentImplantPlanningInfoCompatibilityVersionCAD != 0))
                return ImportStates.SkipImportBecauseOfIncompatibleCAD;

            //check integrity
            if (!HasImplantPlanningFileValidHashSignature(implantPlanningInfoFileToImport))
                return ImportStates.SkipImportBecauseOfInconsistency;

            // The jaw's inverted tilt must equal the planning's tilt, with Identity used when the
            // file has none. For example, an untilted jaw and a file without a tilt compare
            // Identity to Identity and pass. A mismatch is tolerated only when the DICOM
            // registration carries a scene orientation after CT alignment.
            if (!ImplantPlanningData.AreTwoMatricesEqual(jawToUpdate.TiltProjectMatrix.Inverse(), implantPlanningInformation.TiltProjectMatrix.GetValueOrDefault(Matrix4.Identity))
                && (implantPlanningInformation.DicomRegistrationInformation == null || !implantPlanningInformation.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified))
                return ImportStates.SkipImportBecauseOfInconsistency;

            //BEGIN: Is the library that the implant planning is based on also available in our library (otherwise we will not be able to display the implant planning correctly)?
            foreach (var implant in implantPlanningInformation.ImplantInfos)
            {
                // Only implants whose descriptor does not resolve to a local config are checked
                // here. Such an entry must carry all of its offset and rotation-lock fields
                // itself, plus the marker-to-reference offset whenever a marker direction is
                // given. Otherwise the whole import is cancelled and the project closed, not
                // merely skipped.
                if (ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implant.ImplantLibraryEntryDescriptor) == null)
                {
                    // old implant planning file
                    if (!implant.BoneHeightOffsetSpecified || !implant.ReferenceHeightOffsetSpecified ||
                        !implant.RotationLockCountSpecified || !implant.ReferenceRotationOffsetSpecified ||
                        (implant.ImplantRotationMarkerDirectionInDicomCoordinatesSpecified && !implant.RotationMarkerToReferenceOffsetSpecified))
                        return ImportStates.CancelImportAndCloseProjectBecauseOfMissingMandatoryLibraryInformation;
                }
            }
            //END: Is the library that the implant planning is based on also available in our library?

            //check input files
            if (implantPlanningInformation.DicomRegistrationInformation != null)
            {
                // Every DICOM registration object needs a recorded SHA-256 hash. One null hash
                // skips the import.
                foreach (var dicomRegistrationObject in implantPlanningInformation.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                {
                    if (dicomRegistrationObject.SHA256FileHash == null)
                        return ImportStates.SkipImportBecauseOfInconsistency;
                }
            }

            // A null input file list is accepted, but any listed file without a hash skips the
            // import.
            if (implantPlanningInformation.ImplantPlanningInputFiles != null)
            {
                foreach (var inputFile in implantPlanningInformation.ImplantPlanningInputFiles)
                {
                    if (inputFile.SHA256FileHash == null)
                        return ImportStates.SkipImportBecauseOfInconsistency;
                }
            }

            // This is reached only after every hard check has passed. Detected DICOM issues do not
            // block the import; they ask the user whether to continue.
            if (implantPlanningInformation.DicomInformation.DetectedDicomDataIssuesSpecified)
                return ImportStates.AskForProceedingBecauseOfDICOMDataIssuesBeforePlanning;

            return ImportStates.ProceedWithImport;
        }

        /// <summary>
        /// For each FDI tooth number in the planning that the jaw lacks, this creates a tooth,
        /// fills it in and adds it to the jaw. It returns only the newly added teeth, or an empty
        /// list on missing input.
        /// </summary>
        private List<Tooth> AddToothCreatedInImplantPlanning(Jaw jawToUpdate, ImplantPlanningInfo ipi)
        {
            List<Tooth> addedTeeth = new List<Tooth>();

            if (jawToUpdate == null || ipi == null ||
                ipi.JawThatWasUsedForPlanning == null ||
                ipi.GeneralToothInformation == null || ipi.GeneralToothInformation.Count == 0)
                return addedTeeth;

            List<Tooth> teeth = jawToUpdate.Teeth;

            foreach (var toothSetup in ipi.GeneralToothInformation)
            {
                // The lookup runs over all of jaw.Teeth, so a tooth number already present in
                // either arch is never added twice.
                if (teeth.Find(t => t.ToothNumber == toothSetup.ToothNumberFDI) == null)
                {
                    //add tooth
                    Tooth tooth = new Tooth(toothSetup.ToothNumberFDI);
                    //create construction information
                    var toothWithConstructionInformation = teeth.Find(t => t.ReconstructionType == toothSetup.ReconstructionType);
                    // Construction data is first taken from a tooth with the same reconstruction
                    // type. Failing that, it comes from any tooth that has construction
                    // parameters. If neither exists, the new tooth is added bare, without copied
                    // data or parts.
                    if (toothWithConstructionInformation == null)
                        toothWithConstructionInformation = teeth.Find(t => (t.ConstructionParameters != null));
                    if (toothWithConstructionInformation != null)
                    { // has construction information -> subset

                        tooth.CopyConstructionInformationFromTooth(toothWithConstructionInformation);
                        // assign at least some mesh as final
                        foreach (var part in toothWithConstructionInformation.GetPartsOfTypes(ToothPartTypeCollection.ToothPartsToAssignToNewTeethThatWereAddedInImplantPlanningImport))
                        {
                            // A part is attached only when it and the new tooth are both upper or
                            // both lower. A null arch flag counts as false, so a part that has no
                            // arch flag is never attached.
                            if (!(part.IsUpper.GetValueOrDefault(false) && tooth.IsUpper.GetValueOrDefault(false)) &&
                                !(part.IsLower.GetValueOrDefault(false) && tooth.IsLower.GetValueOrDefault(false)))
                                continue;
                            tooth.AddPart(part);
                        }
                    }
                    //add it into jaw
                    jawToUpdate.AddTooth(tooth);
                    // The tooth is recorded after AddTooth so that callers get exactly the teeth
                    // this call inserted.
                    addedTeeth.Add(tooth);
                }
            }
            return addedTeeth;
        }

        /// <summary>
        /// For the arch named in the planning, this handles teeth that the planning no longer
        /// lists. It either resets their implant type or removes them from the jaw.
        /// </summary>
        private void RemoveTeethDeletedInImplantPlanning(Jaw jawToUpdate, ImplantPlanningInfo ipi)
        {
            if (jawToUpdate == null || ipi == null ||
                ipi.JawThatWasUsedForPlanning == null ||
                ipi.GeneralToothInformation == null || ipi.GeneralToothInformation.Count == 0)
                return;

            // The arch name must equal the lowercase "upper" exactly. Any other string, including
            // a differently cased one, selects the lower arch.
            bool isUpper = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant());

            List<Tooth> teeth = isUpper ? jawToUpdate.UpperTeeth : jawToUpdate.LowerTeeth;
            var missingMeshs = isUpper ? jawToUpdate.MissingMeshsUpperjaw : jawToUpdate.MissingMeshsLowerjaw;

            // Teeth that are still listed in the planning fall through this first branch
            // untouched.
            foreach (var tooth in teeth)
            {
                if (ipi.GeneralToothInformation.Exists(toothsetup => toothsetup.ToothNumberFDI == tooth.ToothNumber))
                {//tooth still exists -> nothing todo
                }
                else
                {//tooth deleted
                 //special cases (e.g. ReconstructionType import)
                    if (tooth.ReconstructionType == ReconstructionType.ReconstructionImportedAsIs)
                    {
                        //do nothing
                    }
                    else if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(tooth.ReconstructionType))
                    {
                        // Missing or unreconstructed teeth stay in the jaw; only their implant
                        // type is cleared.
                        tooth.ImplantType = ImplantType.None; //just kind of default...
                        continue;//we have nothing todo here...
                    }
                    else if (ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(tooth.ImplantType)) //search in implant maker typge Type to Plan collection
                    {
                        // A tooth planned for an implant loses its implant type. It is removed
                        // only if its reconstruction type is one that needs a preparation margin
                        // when there is no implant; otherwise it stays.
                        tooth.ImplantType = ImplantType.None;
                        if (!ReconstructionTypeCollection.PreparationMarginReconstructionTypesWhenImplantTypeIsNone.Contains(tooth.ReconstructionType))
                            continue; //we have nothing todo here...
                    }
                    else
                        continue; //we have nothing todo here...
                    // An imported-as-is tooth reaches this point with its implant type unchanged
                    // and is removed as well. Any other type not matched above stays in the jaw.
                    foreach (var missingMeshTypeT in missingMeshs.Values)
                    {
                        // The tooth is dropped from each missing-mesh list of its arch, while the
                        // dictionary keys stay as they are.
                        missingMeshTypeT.Remove(tooth); //its save because only the lists are changed, not the dictionary itself

                    }
                    // The tooth is taken out of the jaw first and then kept in removed-tooth
                    // storage.
                    jawToUpdate.RemoveTooth(tooth);
                    jawToUpdate.RemovedToothStorageAdd(tooth, false);
                }
            }
        }

        /// <summary>
        /// Loads the auto-test planning input once and caches it. projectDir only matters on the
        /// first call.
        /// </summary>
        public ImplantPlanningInfo GetUserInputForAutoTestSystemAutomation(string projectDir)
        {
            //Load user input information from file
            if (_userInputDataToAutomateWizard == null)
            {
                // Pre-setting an empty planning means that, when no file matches, later calls
                // return it without scanning again. If loading a matched file fails, the cache
                // becomes null and the next call scans again.
                _userInputDataToAutomateWizard = new ImplantPlanningInfo();
                // The pattern also matches the per-jaw "upperjaw-implantplan" and
                // "lowerjaw-implantplan" files, so the first returned match may be one of those.
                List<string> userInputFiles = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*implantplan.implantPlanningInfo"));
                if (userInputFiles.Count > 0)
                    _userInputDataToAutomateWizard = Instance.LoadImplantPlanningInformationFromFile(userInputFiles[0]);
            }
            return _userInputDataToAutomateWizard;
        }

        /// <summary>
        /// Works like GetUserInputForAutoTestSystemAutomation, but each arch has its own cache and
        /// file pattern. Loading one arch leaves the other arch's cache untouched.
        /// </summary>
        public ImplantPlanningInfo GetUserInputForAutoTestSystemAutomationForLowerOrUpperJaw(string projectDir, bool isUpperJaw)
        {
            //Load user input information from file
            if (isUpperJaw)
            {
                if (_userInputDataToAutomateWizardForUpperJaw == null)
                {
                    _userInputDataToAutomateWizardForUpperJaw = new ImplantPlanningInfo();
                    List<string> userInputFiles = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*upperjaw-implantplan.implantPlanningInfo"));
                    if (userInputFiles.Count > 0)
                        _userInputDataToAutomateWizardForUpperJaw = Instance.LoadImplantPlanningInformationFromFile(userInputFiles[0]);
                }
                return _userInputDataToAutomateWizardForUpperJaw;
            }
            else
            {
                if (_userInputDataToAutomateWizardForLowerJaw == null)
                {
                    _userInputDataToAutomateWizardForLowerJaw = new ImplantPlanningInfo();
                    List<string> userInputFiles = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*lowerjaw-implantplan.implantPlanningInfo"));
                    if (userInputFiles.Count > 0)
                        _userInputDataToAutomateWizardForLowerJaw = Instance.LoadImplantPlanningInformationFromFile(userInputFiles[0]);
                }
                return _userInputDataToAutomateWizardForLowerJaw;
            }
        }

        /// <summary>
        /// Loads every planning file in the AutoTestSystem folder once. The list may hold null
        /// entries for files that failed to load.
        /// </summary>
        public List<ImplantPlanningInfo> GetListUserInputForAutoTestSystemAutomation(string projectDir)
        {
            //Load user input information from file
            if (_listUserInputDataToAutomateWizard == null)
            {
                // The list is created before scanning, so an empty result is cached too and the
                // folder is not read again.
                _listUserInputDataToAutomateWizard = new List<ImplantPlanningInfo>();
                List<string> userInputFiles = new List<string>(Directory.GetFiles(projectDir + "\\AutoTestSystem", "*.ImplantPlanningInfo"));
                foreach (var userInputfile in userInputFiles)
                    _listUserInputDataToAutomateWizard.Add(Instance.LoadImplantPlanningInformationFromFile(userInputfile));
            }
            return _listUserInputDataToAutomateWizard;
        }

        /// <summary>
        /// Loads the Implant Planning Information from the passed file
        /// </summary>
        /// <param name="implantPlanningInfoFileName">name of file with implant planning information to load</param>
        /// <returns>Implant Planning Information from the passed file</returns>
        public ImplantPlanningInfo LoadImplantPlanningInformationFromFile(string implantPlanningInfoFileName)
        {
            // A blank or missing file name returns null without logging. Callers must check for
            // null.
            if (string.IsNullOrWhiteSpace(implantPlanningInfoFileName) || string.IsNullOrEmpty(implantPlanningInfoFileName))
                return null;
            if (!File.Exists(implantPlanningInfoFileName))
                return null;

            ImplantPlanningInfo reloadedImplantPlanningInformation = null;
            try
            {
                // ImplantPlanningInfo is read as XML with the serializer supplied by ConfigBase.
                var serializer = ConfigBase.GetXmlSerializer(typeof(ImplantPlanningInfo));

                using (StreamReader reader = new StreamReader(implantPlanningInfoFileName))
                {
                    // The "as" cast yields null when the document's root is of another type. In
                    // that case the method returns null without reporting anything.
                    reloadedImplantPlanningInformation = serializer.Deserialize(reader) as ImplantPlanningInfo;
                }
            }
            catch (IOException e)
            {// hide IOExceptions from User
                // I/O, access and any other failure are each wrapped with the file name, reported
                // through ErrorReporting, and turned into a null return. No exception reaches the
                // caller.
                ErrorReporting.HandleException(new IOException(
                    "LoadImplantPlanningInformationFromFile failed (File=" + implantPlanningInfoFileName + ")", e), true);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {// hide UnauthorizedAccessExceptions from User
                ErrorReporting.HandleException(new IOException(
                    "LoadImplantPlanningInformationFromFile failed (File=" + implantPlanningInfoFileName + ")", e), true);
                return null;
            }
            catch (Exception e)
            {// hide all other exceptions from User
                ErrorReporting.HandleException(new Exception(
                    "LoadImplantPlanningInformationFromFile failed (File=" + implantPlanningInfoFileName + ")", e), true);
                return null;
            }

            return reloadedImplantPlanningInformation;
        }

        /// <summary>
        /// Checks which libraries used in the passed implant planning information are available and adds their states to the passed list.
        /// </summary>
        /// <param name="jaw">jaw the implant planning information belongs to</param>
        /// <param name="scene">scene of the jaw</param>
        /// <param name="implantPlanningInformation">implant planning information that contains the planned library entries</param>
        public void CheckAvailabilityOfPlannedLibraries(Jaw jaw, Scene scene,
            ImplantPlanningInfo implantPlanningInformation, ref List<ImportedLibraryStateBase> plannedOrMissedImplantConfigs, bool isImplantPlanningSupported = true)
        {
            // Implant entries are always appended first. Anchor pin entries are added after them,
            // to the same list, only in implant planning mode.
            CheckAvailabilityOfPlannedImplantRelatedLibraries(jaw, scene, 
                implantPlanningInformation, ref plannedOrMissedImplantConfigs, isImplantPlanningSupported);

            if (Config.ApplicationSettings.ImplantPlanningMode)
            {
                CheckAvailabilityOfPlannedAnchorPinRelatedLibraries(jaw, scene, 
                    implantPlanningInformation, ref plannedOrMissedImplantConfigs, isImplantPlanningSupported);
            }
        }

        /// <summary>
        /// Appends one ImportedImplantLibraryState per ImplantInfo, in file order, even when none
        /// of its descriptors are set. The tooth passed in is looked up by FDI number and is null
        /// when the jaw lacks that tooth.
        /// </summary>
        private void CheckAvailabilityOfPlannedImplantRelatedLibraries(Jaw jaw, 
            Scene scene,
            ImplantPlanningInfo implantPlanningInformation,
            ref List<ImportedLibraryStateBase> plannedOrMissedImplantConfigs, 
            bool isImplantPlanningSupported = true)
        {
            if (jaw == null || implantPlanningInformation == null || plannedOrMissedImplantConfigs == null)
                return;

            // Called once before the loop. Its result decides whether any unresolved implant can
            // get a placeholder config.
            bool didCheckAndCreateImplantPlaceholderMeshes = CheckAndCreateImplantPlaceholderMeshes(scene);

            foreach (ImplantInfo implantInfo in implantPlanningInformation.ImplantInfos)
            {
                ImportedImplantLibraryState plannedImplantConfig = new ImportedImplantLibraryState(
                    jaw.Teeth.Find(t => t.ToothNumber == implantInfo.ToothNumberFDI), scene);
                //BEGIN: Change display of implant config by using library with most precise match
                if (implantInfo.ImplantLibraryEntryDescriptor != null)
                {
                    plannedImplantConfig.PlannedImplantConfigCAMDescriptor = implantInfo.ImplantLibraryEntryDescriptor;

                    // A resolved config becomes the planned config. An unresolved one gets a
                    // placeholder config when placeholder meshes are available, and null
                    // otherwise.
                    ImplantConfig implantConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantInfo.ImplantLibraryEntryDescriptor);
                    if (implantConfig != null)
                    {
                        plannedImplantConfig.PlannedImplantConfig = implantConfig;
                    }
                    else
                        plannedImplantConfig.PlaceholderImplantConfig = didCheckAndCreateImplantPlaceholderMeshes ?
                            GetImplantPlaceHolderConfig(scene, implantInfo) : null;

                    // Signatures are copied only when the file marks them as specified. A
                    // specified but null "was correct" flag becomes false.
                    if (implantInfo.ImplantLibrarySignatureSpecified)
                    {
                        plannedImplantConfig.PlannedImplantLibrarySignature = implantInfo.ImplantLibrarySignature;
                    }
                    if (implantInfo.ImplantLibrarySignatureWasCorrectSpecified)
                    {
                        plannedImplantConfig.PlannedImplantLibrarySignatureWasCorrect = implantInfo.ImplantLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }
                }
                //END: Change display of implant config by using library with most precise match
                if (implantInfo.StockAbutmentLibraryEntryDescriptor != null)
                {
                    plannedImplantConfig.PlannedAbutmentConfigCAMDescriptor = implantInfo.StockAbutmentLibraryEntryDescriptor;
                    // Abutments have no placeholder fallback. If the descriptor does not resolve,
                    // it is still recorded, but PlannedAbutmentConfig stays unset.
                    ImplantConfig abutmentConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(
                        implantInfo.StockAbutmentLibraryEntryDescriptor);
                    if (abutmentConfig != null)
                    {
                        plannedImplantConfig.PlannedAbutmentConfig = abutmentConfig;
                    }
                    if (implantInfo.StockAbutmentLibrarySignatureSpecified)
                    {
                        plannedImplantConfig.PlannedAbutmentSignature = implantInfo.StockAbutmentLibrarySignature;
                    }
                    if (implantInfo.StockAbutmentLibrarySignatureWasCorrectSpecified)
                    {
                        plannedImplantConfig.PlannedAbutmentSignatureWasCorrect = implantInfo.StockAbutmentLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }
                }
                if (implantInfo.AbutmentInterfaceLibraryEntryDescriptor != null)
                {
                    plannedImplantConfig.PlannedAbutmentInterfaceConfigCAMDescriptor = implantInfo.AbutmentInterfaceLibraryEntryDescriptor;
                    ImplantConfig abutmentInterfaceConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(
                        implantInfo.AbutmentInterfaceLibraryEntryDescriptor);
                    if (abutmentInterfaceConfig != null)
                    {
                        plannedImplantConfig.PlannedAbutmentInterfaceConfig = abutmentInterfaceConfig;
                    }
                    if (implantInfo.AbutmentInterfaceLibraryEntryDescriptorSpecified)
                    {
                        plannedImplantConfig.PlannedAbutmentInterfaceSignature = implantInfo.AbutmentInterfaceLibrarySignature;
                    }
                    if (implantInfo.AbutmentInterfaceLibrarySignatureWasCorrectSpecified)
                    {
                        plannedImplantConfig.PlannedAbutmentInterfaceSignatureWasCorrect = implantInfo.AbutmentInterfaceLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }
                }
                // Sleeve support 
                var sleeveAndKitInfo = implantInfo.SleeveAndKitInformation;
                // Sleeve, kit and drill protocol data are taken only when planning is supported
                // and the file has sleeve information. The names and keywords are copied even if
                // the library lookups below fail.
                if (isImplantPlanningSupported && sleeveAndKitInfo != null)
                {
                    plannedImplantConfig.PlannedSleeveCAMDescriptor = sleeveAndKitInfo.SleeveCAMDescriptor;
                    plannedImplantConfig.PlannedSleeveKeyword = sleeveAndKitInfo.SleeveKeyword;
                    plannedImplantConfig.PlannedSleeveDisplayName = sleeveAndKitInfo.SleeveName;
                    plannedImplantConfig.PlannedSleeveTypeKeyword = sleeveAndKitInfo.SleeveInnerRadiusKeyword;
                    plannedImplantConfig.PlannedSleeveTypeDisplayName = sleeveAndKitInfo.SleeveInnerRadiusName;
                    plannedImplantConfig.PlannedSleeveSubTypeKeyword = sleeveAndKitInfo.SleeveHeightKeyword;
                    plannedImplantConfig.PlannedSleeveSubtypeDisplayName = sleeveAndKitInfo.SleeveHeightName;
                    plannedImplantConfig.PlannedSleeveLibrarySignature = sleeveAndKitInfo.SleeveLibrarySignature;
                    plannedImplantConfig.PlannedSleeveLibrarySignatureWasCorrect = sleeveAndKitInfo.SleeveLibrarySignatureWasCorrect.GetValueOrDefault(false);

                    // Kit Support 
                    plannedImplantConfig.PlannedKitKeyword = sleeveAndKitInfo.KitKeyword;
                    plannedImplantConfig.PlannedKitDisplayName = sleeveAndKitInfo.KitName;
                    plannedImplantConfig.PlannedKitLibrarySignature = sleeveAndKitInfo.KitLibrarySignature;
                    plannedImplantConfig.PlannedKitSignatureWasCorrect = sleeveAndKitInfo.KitLibrarySignatureWasCorrect.GetValueOrDefault(false);

                    // Sleeve support
                    var sleeve = Config.SleeveLibrary.GetLibraryItemFromIdentifier(
                        plannedImplantConfig.PlannedSleeveCAMDescriptor) as Sleeve;
                    if (sleeve != null)
                        plannedImplantConfig.PlannedSleeve = sleeve;

                    // Kit Support
                    var kit = Config.KitLibrary.GetLibraryItemFromIdentifier(
                        plannedImplantConfig.PlannedKitKeyword) as Kit;
                    if (kit != null)
                        plannedImplantConfig.PlannedKit = kit;

                    // Drill Protocol support
                    if (sleeveAndKitInfo.DrillProtocolCAMDescriptorSpecified)
                    {
                        // Drill protocol data is copied only when its descriptor is marked as
                        // specified.
                        plannedImplantConfig.PlannedDrillProtocolCAMDescriptor = sleeveAndKitInfo.DrillProtocolCAMDescriptor;
                        plannedImplantConfig.PlannedDrillProtocolDisplayName = sleeveAndKitInfo.DrillProtocolName;
                        plannedImplantConfig.PlannedDrillProtocolLibrarySignature = sleeveAndKitInfo.DrillProtocolLibrarySignature;
                        plannedImplantConfig.PlannedDrillProtocolLibrarySignatureWasCorrect = sleeveAndKitInfo.DrillProtocolLibrarySignatureWasCorrect.GetValueOrDefault(false);

                        var drillProtocol = Config.ProtocolLibrary.GetLibraryItemFromIdentifier(
                            plannedImplantConfig.PlannedDrillProtocolCAMDescriptor) as DrillProtocol;
                        if (drillProtocol != null)
                        {
                            plannedImplantConfig.PlannedDrillProtocol = drillProtocol;
                        }
                    }
                }

                // The entry is added whether or not any library item resolved, so missing items
                // stay visible to the caller.
                plannedOrMissedImplantConfigs.Add(plannedImplantConfig);
            }
        }

        private void CheckAvailabilityOfPlannedAnchorPinRelatedLibraries(Jaw jaw, Scene scene,
            ImplantPlanningInfo implantPlanningInformation, ref List<ImportedLibraryStateBase> plannedOrMissedImplantConfigs, bool isImplantPlanningSupported = true)
        {
            if (jaw == null || implantPlanningInformation == null || plannedOrMissedImplantConfigs == null)
                return;
            //get implant plannig info can also contain anchor pin information
            var relevantAnchorPinInfos = implantPlanningInformation.AnchorPinInfos;
            // Numbers increase only for pins that have a descriptor. For pins [A, no descriptor,
            // B], A gets 1, B gets 2, and the middle pin adds no entry.
            int currentAnchorPinNumber = 1; //in implant planning the index begins with 1
            foreach (AnchorPinInfo anchorPinInfo in relevantAnchorPinInfos)
            {
                //BEGIN: loads the information about which ancor pin config was used in the case
                if (anchorPinInfo.AnchorPinLibraryEntryDescriptor != null)
                {
                    // Anchor pins have no tooth of their own, so each state gets a new Tooth
                    // numbered 0.
                    var plannedAnchorPinConfig = new ImportedAnchorPinLibraryState(new Tooth(0), scene);
                    plannedAnchorPinConfig.CurrentNumber = currentAnchorPinNumber;
                    plannedAnchorPinConfig.PlannedAnchorPinConfigCAMDescriptor = anchorPinInfo.AnchorPinLibraryEntryDescriptor;
                    // An unresolved pin descriptor is still recorded, and PlannedAnchorPinConfig
                    // stays unset.
                    ImplantConfig anchorPinConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(
                        anchorPinInfo.AnchorPinLibraryEntryDescriptor);
                    if (anchorPinConfig != null)
                    {
                        plannedAnchorPinConfig.PlannedAnchorPinConfig = anchorPinConfig;
                    }
                    if (anchorPinInfo.AnchorPinLibrarySignatureSpecified)
                    {
                        plannedAnchorPinConfig.PlannedAnchorPinLibrarySignature = anchorPinInfo.AnchorPinLibrarySignature;
                    }
                    if (anchorPinInfo.AnchorPinLibrarySignatureWasCorrectSpecified)
                    {
                        plannedAnchorPinConfig.PlannedAnchorPinLibrarySignatureWasCorrect = anchorPinInfo.AnchorPinLibrarySignatureWasCorrect.GetValueOrDefault(false);
                    }

                    // Only pins with a descriptor are added to the shared list, after all implant
                    // entries.
                    plannedOrMissedImplantConfigs.Add(plannedAnchorPinConfig);

                    currentAnchorPinNumber++;
                }
                //END: loads the information about which ancor pin config was used in the case
            }
        }
        #endregion
    }
}
