/*
 * Decides whether to bring a mesh from an implant planning file or from a surgical guide design
 * into a jaw, then loads it and places it in the scene's coordinate frame. The public entry point
 * searches the project folder for a modified guide base mesh and checks the planning info for
 * virtual tooth extraction records. It picks an import state from a dialog or from application
 * settings, then hands off to one of two import routines. Both routines load through a shared mesh
 * loader that composes the part's world matrix from the planning's registration transforms, retype
 * the matching original scan as ReplacedMesh and attach the new part to teeth. Further helpers
 * derive jaw file suffixes, occlusal axes and prosthesis part types, and apply planning transforms
 * to registration objects that were loaded before import, collecting unmatched ones in a
 * class-level list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using DentalData;
using DentalConfig;
using DentalBaseDotNet;
using ImplantPlanningInfoFile;
using DentalConfig.Utils;

namespace DentalHelperLib
{
    using Path = Alphaleonis.Win32.Filesystem.Path;
    using File = Alphaleonis.Win32.Filesystem.File;
    using Directory = Alphaleonis.Win32.Filesystem.Directory;

    public partial class ImplantPlanningInformationImportManager
    {

        #region MethodsForMeshLevelInformationImportFromImplantPlanningFile
        /// <summary>
        /// Entry point. It runs at most one of the two imports. If neither source exists,
        /// importState keeps its initial ProceedWithImport, and that value matches neither Perform
        /// branch at the end, so nothing is changed.
        /// </summary>
        public void ImportModifiedJawScanFromPlanningOrGuideDesignIfRequested(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null) 
                return;

            ImportStates importState = ImportStates.ProceedWithImport;
            // In implant planning mode the project folder is never searched, so only virtual
            // extraction records can trigger an import there.
            string modifiedSurgicalGuideBaseMeshFilePath = Config.ApplicationSettings.ImplantPlanningMode ? String.Empty 
                : GetModifiedSurgicalGuideBaseMeshFilePathFromProjectFolder(jaw, ipi, isDualJawGuideDesignRequested);

            var hasVirtuallyExtractedToothPartsToImport = ipi.VirtualToothExtractionInformationsSpecified;
            bool hasModifiedJawScanSurgicalGuideToImport = !string.IsNullOrEmpty(modifiedSurgicalGuideBaseMeshFilePath);

            if (hasVirtuallyExtractedToothPartsToImport || hasModifiedJawScanSurgicalGuideToImport)
            {
                // When both sources exist the user must choose between them: dialog result 0
                // selects the extraction meshes, 1 selects the guide design mesh, and any other
                // value skips both.
                if (hasVirtuallyExtractedToothPartsToImport && hasModifiedJawScanSurgicalGuideToImport)
                {
                    var extractedToothPartsAndModifiedGuideDesignInfoSelection = ImplantPlanningInformationImportManagerGUI.ShowDialogForImportOfModifiedJawScanFromPlanningOrGuideDesign(ipi);
                    switch (extractedToothPartsAndModifiedGuideDesignInfoSelection)
                    {
                        case 0:
                            importState = ImportStates.PerformVirtualToothExtractionMeshInformationImport;
                            break;
                        case 1:
                            importState = ImportStates.PerformModifiedJawScanFromGuideDesignImport;
                            break;
                        default:
                            importState = ImportStates.SkipModifiedJawScanFromPlanningAndGuideDesignImport;
                            break;
                    }
                }
                //keep this branch to be as conservative as possible
                else if (hasVirtuallyExtractedToothPartsToImport)
                {
                    // Setting 0 asks the user, 1 always imports and 2 always skips. Any other
                    // value leaves importState at ProceedWithImport, so nothing is imported; it
                    // only throws when a debugger is attached.
                    switch (Config.ApplicationSettings.ImportImplantPlanningInformationLoadVirtualToothExtractionMeshInformationDefaultOption)
                    {
                        case 0:
                            if (ImplantPlanningInformationImportManagerGUI.ShowDialogForImportOfVirtuallyExtractedToothParts(ipi) == 0)
                                importState = ImportStates.PerformVirtualToothExtractionMeshInformationImport;
                            else
                                importState = ImportStates.SkipVirtualToothExtractionMeshInformationImport;
                            break;
                        case 1:
                            importState = ImportStates.PerformVirtualToothExtractionMeshInformationImport;
                            break;
                        case 2:
                            importState = ImportStates.SkipVirtualToothExtractionMeshInformationImport;
                            break;
                        default:
                            if (Debugger.IsAttached)
                                throw new Exception("No valid option in CheckForVirtuallyExtractedToothParts!");
                            break;
                    }
                }
                else
                {
                    // Same three-way mapping as the extraction setting, applied to the guide
                    // design mesh. An unknown value again leaves ProceedWithImport, which imports
                    // nothing.
                    switch (Config.ApplicationSettings.ImportImplantPlanningInformationLoadModifiedJawScanFromGuideDesignDefaultOption)
                    {
                        case 0:
                            if (ImplantPlanningInformationImportManagerGUI.ShowDialogForImportOfModifiedJawScanFromGuideDesign(ipi) == 0)
                                importState = ImportStates.PerformModifiedJawScanFromGuideDesignImport;
                            else
                                importState = ImportStates.SkipModifiedJawScanFromGuideDesignImport;
                            break;
                        case 1:
                            importState = ImportStates.PerformModifiedJawScanFromGuideDesignImport;
                            break;
                        case 2:
                            importState = ImportStates.SkipModifiedJawScanFromGuideDesignImport;
                            break;
                        default:
                            if (Debugger.IsAttached)
                                throw new Exception("No valid option in CheckForVirtuallyExtractedToothParts!");
                            break;
                    }
                }
            }

            List<FailedVirtualExtractionInformationToImport> infoAboutFailedVirtualToothExtractionMeshImport;
            // The import result overwrites importState, so a Skip returned by the routine can be
            // told apart from a run in which only some records failed.
            if (importState == ImportStates.PerformVirtualToothExtractionMeshInformationImport)
            {
                importState = ImportVirtualToothExtractionMeshInformation(jaw, scene, ipi, out infoAboutFailedVirtualToothExtractionMeshImport, isDualJawGuideDesignRequested);
                if (importState == ImportStates.SkipVirtualToothExtractionMeshInformationImport)
                {
                    ErrorReporting.AddSessionEvent("VirtualToothExtractionMeshInformation exists but failed to import!");
                }
                else if (infoAboutFailedVirtualToothExtractionMeshImport != null && infoAboutFailedVirtualToothExtractionMeshImport.Count > 0)
                {
                    // This branch covers a run that returned ProceedWithImport even though
                    // individual records failed; those records are listed to the user instead of
                    // being logged.
                    ImplantPlanningInformationImportManagerGUI.ShowInformationAboutFailedVirtualToothExtractionMeshInformation(infoAboutFailedVirtualToothExtractionMeshImport);
                }
            }
            else if (importState == ImportStates.PerformModifiedJawScanFromGuideDesignImport)
            {
                // The file path found at the start is passed on, so the import uses exactly the
                // file that caused the dialog or setting check.
                importState = ImportModifiedJawScanFromGuideDesign(jaw, scene, ipi, modifiedSurgicalGuideBaseMeshFilePath, isDualJawGuideDesignRequested);
                if (importState == ImportStates.SkipModifiedJawScanFromGuideDesignImport)
                    ErrorReporting.AddSessionEvent("Modified jaw scan from guide design exists but failed to import!");
            }
        }

        /// <summary>
        /// Returns Skip only when a precondition fails. Once the loop starts, per-record failures
        /// go into failedInformationToImport and the result is ProceedWithImport, even if every
        /// record failed. The out list is created before any check, so callers never receive null.
        /// </summary>
        private ImportStates ImportVirtualToothExtractionMeshInformation(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, out List<FailedVirtualExtractionInformationToImport> failedInformationToImport, bool isDualJawGuideDesignRequested)
        {
            failedInformationToImport = new List<FailedVirtualExtractionInformationToImport>();

            if (jaw == null || scene == null || ipi == null || !ipi.VirtualToothExtractionInformationsSpecified || jaw.SurgicalGuideData == null
                || jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation == null)
                return ImportStates.SkipVirtualToothExtractionMeshInformationImport;

            // For each record: gather the teeth it names, choose a mesh file and hash, verify and
            // load the mesh, reconcile it with the original scan parts, and attach it to the
            // teeth.
            foreach (VirtualToothExtractionMeshInformation vtpi in ipi.VirtualToothExtractionInformations)
            {
                List<Tooth> toothPartTeeth = new List<Tooth>();

                foreach (Tooth t in jaw.Teeth)
                {
                    // Matching compares the tooth number's string form against the record's
                    // strings, so both must use the same notation.
                    if (vtpi.ToothNumbers.Contains(t.ToothNumber.ToString()))
                        toothPartTeeth.Add(t);
                }
                string fileNameMesh = vtpi.FileNameForSavedMeshInScanCoordinates;
                string hashOfFile = vtpi.SHA256FileHashScanCoordinates;
                // The scan-coordinate mesh is preferred. The DICOM-coordinate file and its hash
                // are used only when the scan file name is empty and the application is not in
                // implant planning mode.
                if (String.IsNullOrEmpty(fileNameMesh) && !Config.ApplicationSettings.ImplantPlanningMode)
                {
                    fileNameMesh = vtpi.FileNameForSavedMeshInDicomCoordinates;
                    hashOfFile = vtpi.SHA256FileHashDicomCoordinates;
                }

                FailedVirtualExtractionInformationToImport toothPartInformationToImport = null;
                // Mesh file names in the planning info are resolved relative to the jaw's project
                // directory.
                string fullFileName = Path.Combine(new string[] { jaw.ProjectDir, fileNameMesh });
                if (String.IsNullOrEmpty(fullFileName) || !File.Exists(fullFileName))
                {
                    toothPartInformationToImport = new FailedVirtualExtractionInformationToImport(toothPartTeeth, vtpi.ToothPartTypeInPlanning, fileNameMesh);
                    if (Debugger.IsAttached)
                        Debug.WriteLine("ToothPart from VirtualToothExtractionMeshInformation is set as failure, because file does not exist: " + fullFileName);
                    failedInformationToImport.Add(toothPartInformationToImport);
                }
                else
                {
                    // True only when the planning jaw string is exactly "mandible". Outside a
                    // dual-jaw guide design, overwriting is always chosen. In a dual-jaw design it
                    // is chosen only for mandible planning; for example, "maxilla" gives false and
                    // the moving-jaw fields are written instead.
                    bool thisJawIsPlanned = ipi.JawThatWasUsedForPlanning.Equals(JawType.mandible.ToString().ToLowerInvariant());
                    bool shouldOverwriteOpposingRegistrationObject = !isDualJawGuideDesignRequested || (isDualJawGuideDesignRequested & thisJawIsPlanned);

                    ToothPart importedToothPart = null;
                    // The file's current hash must equal the recorded one exactly (ordinal,
                    // case-sensitive). On a mismatch importedToothPart stays null and the record
                    // is counted as failed.
                    if (FileUtil.GetSHA256Hash(fullFileName).Equals(hashOfFile))
                    {
                        importedToothPart = ImportMeshFromVirtuallyToothExtraction(jaw, scene, ipi, isDualJawGuideDesignRequested, vtpi.ToothPartTypeInPlanning, fullFileName);
                    }

                    // Failure path: record the teeth, planned part type and file name, log a
                    // session event, and move on to the next record without attaching anything.
                    if (importedToothPart == null)
                    {
                        toothPartInformationToImport = new FailedVirtualExtractionInformationToImport(toothPartTeeth, vtpi.ToothPartTypeInPlanning, fileNameMesh);
                        failedInformationToImport.Add(toothPartInformationToImport);
                        scene.RemoveObject(importedToothPart);

                        ErrorReporting.AddSessionEvent("ToothPart from VirtualToothExtractionMeshInformation could not be loaded!");

                        continue;
                    }

                    //mostly for compatibility reasons, we want to remove the unsegmented objects from the planning (what it cut PostOP from PreOP)
                    if (ToothPartTypeCollection.Unsegmented.Contains(importedToothPart.PartType))
                    {
                        // For unsegmented types, an existing part of the same type on the planned
                        // jaw counts as the original when its file hash matches either the
                        // record's original mesh hash or any planning input file hash
                        // (case-insensitive).
                        foreach (ToothPart registrationTP in jaw.AllPartsOfType(importedToothPart.PartType))
                        {
                            if (string.Equals(ipi.JawThatWasUsedForPlanning, registrationTP.JawType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The stored file name goes through
                                // RemoveUNCMarkerDueToIncompatibility before hashing, so the hash
                                // is taken from the adjusted path.
                                var jawScan256SHAHash = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(registrationTP.FileName));
                                if (jawScan256SHAHash.Equals(vtpi.SHA256FileHashOfOriginalMesh, StringComparison.InvariantCultureIgnoreCase) || ipi.ImplantPlanningInputFiles.Any(ipif => ipif.SHA256FileHash.Equals(jawScan256SHAHash, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    //used for the correct transformations
                                    if (shouldOverwriteOpposingRegistrationObject)
                                    {
                                        // The registration file and hash are stored only when the
                                        // record says the mesh served as registration object; a
                                        // null flag counts as false.
                                        if (vtpi.WasUsedRegistrationObject.GetValueOrDefault(false))
                                        {
                                            jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectFileName = fileNameMesh;
                                            jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectSHA256FileHash = hashOfFile;
                                        }
                                    }
                                    else
                                    {
                                        if (vtpi.WasUsedRegistrationObject.GetValueOrDefault(false))
                                        {
                                            jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectFileNameMovingJaw = fileNameMesh;
                                            jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation.RegistrationObjectSHA256FileHashMovingJaw = hashOfFile;
                                        }
                                    }
                                    // The replacement inherits the original's occlusal axis so it
                                    // keeps the orientation already set for that scan.
                                    importedToothPart.AxisOcclusal = registrationTP.AxisOcclusal;

                                    //if the loaded mesh was unsegmented before, we will now declare it as tooth only, because is cut or eventually has artifacts added
                                    registrationTP.PartType = ToothPartType.ReplacedMesh;
                                    // Teeth of the original are merged in, and Distinct removes
                                    // duplicates so no tooth receives the part twice in the loop
                                    // below.
                                    toothPartTeeth.AddRange(registrationTP.Teeth);
                                    toothPartTeeth = toothPartTeeth.Distinct().ToList();
                                }
                            }
                        }
                    }
                    // for compatibility reasons we need this, scenarios for cutting the models only apply to gingiva and or prosthesis
                    else
                    {
                        // For segmented types the axis comes from the first unsegmented part on
                        // the planned jaw. If no such part exists, the loaded axis is kept.
                        foreach (ToothPart registrationTP in jaw.AllPartsOfTypes(ToothPartTypeCollection.Unsegmented))
                        {
                            if (string.Equals(ipi.JawThatWasUsedForPlanning, registrationTP.JawType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                            {
                                importedToothPart.AxisOcclusal = registrationTP.AxisOcclusal;
                                break;
                            }
                        }
                    }

                    //if the loaded tooth part was a tooth before, we want to ensure to take it over to its original tooth parent. Otherwise it might get
                    //destroyed, if its belonging tooth is virtually extracted as well.
                    foreach (Tooth tooth in toothPartTeeth)
                    {
                        // If no tooth number matched and no original was found, the list is empty:
                        // the part stays loaded in the scene but belongs to no tooth.
                        tooth.AddPart(importedToothPart);
                    }
                }
            }

            return ImportStates.ProceedWithImport;
        }

        /// <summary>
        /// Returns the first entry that Directory.GetFiles gives for the pattern
        /// ProjectName*modifiedBaseMesh&lt;suffix&gt;_surgicalguide*. It returns an empty string
        /// when nothing matches or the directory is missing. Example: project "P1" with suffix
        /// "-lowerjaw" searches "P1*modifiedBaseMesh-lowerjaw_surgicalguide*"; with an empty suffix
        /// it searches "P1*modifiedBaseMesh_surgicalguide*".
        /// </summary>
        private string GetModifiedSurgicalGuideBaseMeshFilePathFromProjectFolder(Jaw jaw, ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || ipi == null) 
                return string.Empty;

            if (!Directory.Exists(jaw.ProjectDir))
            {
                ErrorReporting.AddSessionEvent("Project directory: " + jaw.ProjectDir + "does not exist for GetModifiedSurgicalGuideBaseMeshFilePathFromProjectFolder!");
                return string.Empty;
            }
            
            string jawsuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);
            // The project name prefix limits matches to files of this project within the same
            // directory.
            List<string> modifiedBaseMeshFile = new List<string>(Directory.GetFiles(jaw.ProjectDir, jaw.ProjectName + "*modifiedBaseMesh" + jawsuffix + "_surgicalguide*"));
            if (modifiedBaseMeshFile.Count > 0) 
                return modifiedBaseMeshFile[0];

            return string.Empty;
        }

        private string GetJawSuffixFromImplantPlanning(ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested = false)
        {
            if (ipi == null)
                return string.Empty;

            string jawsuffix = string.Empty;

            // Precedence: an explicit user choice of jaw comes first, then a dual-jaw guide design
            // with a known planning jaw, then a single-jaw design from a dual-jaw case. Any other
            // case yields an empty suffix. In the planning-jaw branches, every value other than
            // "maxilla" maps to "-lowerjaw".
            if (ipi.UserDecidedToPlanOnUpperJawSpecified)
                jawsuffix = (bool)ipi.UserDecidedToPlanOnUpperJaw ? "-upperjaw" : "-lowerjaw";
            else if (isDualJawGuideDesignRequested && !string.IsNullOrEmpty(ipi.JawThatWasUsedForPlanning))
                jawsuffix = ipi.JawThatWasUsedForPlanning.Equals(JawType.maxilla.ToString().ToLowerInvariant()) ? "-upperjaw" : "-lowerjaw";
            else if (!isDualJawGuideDesignRequested && !string.IsNullOrEmpty(ipi.JawThatWasUsedForPlanning) && (ipi.OriginatesFromDualJawCase == true))
                jawsuffix = ipi.JawThatWasUsedForPlanning.Equals(JawType.maxilla.ToString().ToLowerInvariant()) ? "-upperjaw" : "-lowerjaw";

            return jawsuffix;
        }

        public bool WasProsthesisMeshUsedInPlanning(ImplantPlanningInfo ipi)
        {
            if (ipi == null || ipi.DicomRegistrationInformation == null) 
                return false;

            // Either marker counts as proof that a prosthesis mesh took part: a stored isosurface
            // threshold for an extracted prosthesis mesh, or registration on an externally loaded
            // prosthesis mesh.
            return ipi.DicomRegistrationInformation.ExtractedProsthesisMeshUsedIsosurfaceThresholdSpecified
                   || ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase;
        }
        
        private ToothPartType GetToothPartTypeForOptionalProsthesisMesh(ImplantPlanningInfo ipi)
        {
            if (ipi == null) 
                return ToothPartType.Unspecified;
            int selectionResult = -1;
            // Setting 0 asks the user. Settings 1–3 map to fixed selections 0–2. Any other value
            // leaves -1, which yields Unspecified, and throws only under a debugger.
            switch (Config.ApplicationSettings.ImmediateLoadForEdentulousCaseProsthesisMeshImportOption)
            {
                case 0:
                    selectionResult = ImplantPlanningInformationImportManagerGUI.ShowDialogToImportProsthesisMeshForImmediateLoad(ipi);
                    break;
                case 1: selectionResult = 0; break;
                case 2: selectionResult = 1; break;
                case 3: selectionResult = 2; break;
                default:
                    if (Debugger.IsAttached) 
                        throw new Exception("No valid option for application setting: " + Config.ApplicationSettings.ImmediateLoadForEdentulousCaseProsthesisMeshImportOption.ToString());
                    break;
            }

            // Selection 0 gives LowerJawProstheticSubstructure and 1 gives ReplacedMesh. Selection
            // 2, -1 or any other dialog value yields Unspecified. Example: setting 3 maps to
            // selection 2, giving Unspecified.
            if (selectionResult == 0 || selectionResult == 1) 
                return selectionResult == 0 ? ToothPartType.LowerJawProstheticSubstructure : ToothPartType.ReplacedMesh;

            return ToothPartType.Unspecified;
        }

        /// <summary>
        /// Acts only when the part's current occlusal axis is NaN, infinite or zero; a usable axis
        /// is left untouched.
        /// </summary>
        private void SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(ToothPart loadedPart, ImplantPlanningInfo ipi)
        {
            if (loadedPart == null || ipi == null) 
                return;

            var ipiAxis = loadedPart.AxisOcclusal;
            if (ipiAxis.isNaN_Or_Infinity || ipiAxis.isZeroVector)
            {
                // Needed only for the fallback direction: the planning's patient axial direction
                // is turned into the registration frame with MultDirMatrix, which applies no
                // translation.
                Matrix4 transformationMatrix = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
                Vec3 occlusalAxis;
                // The jaw's own top axis wins when it is valid. Otherwise the scan-coordinate
                // axial direction is used if specified, else the DICOM one.
                if (loadedPart.Jaw != null && loadedPart.Jaw.ImplantPlanningData != null && !loadedPart.Jaw.ImplantPlanningData.JawAxisTop.isNaN_Or_Infinity && !loadedPart.Jaw.ImplantPlanningData.JawAxisTop.isZeroVector)
                    occlusalAxis = loadedPart.Jaw.ImplantPlanningData.JawAxisTop;
                else
                    occlusalAxis = transformationMatrix.MultDirMatrix(ipi.PatientAxialDirectionInScanCoordinatesSpecified ? ipi.PatientAxialDirectionInScanCoordinates : ipi.PatientAxialDirectionInDicomCoordinates).GetNormalized();

                // Mandible parts take the axis as is; every other jaw type takes the negated axis,
                // so upper and lower parts face opposite ways.
                if (loadedPart.JawType == JawType.mandible)
                    loadedPart.AxisOcclusal = occlusalAxis.GetNormalized();
                else
                    loadedPart.AxisOcclusal = -occlusalAxis.GetNormalized();
            }
        }

        /// <summary>
        /// Returns null for a null jaw or a global or unspecified jaw type. Otherwise it returns
        /// unsegmented parts plus gap, image-imported, imported and both reduced jawbone mesh
        /// types, limited to the requested jaw.
        /// </summary>
        private List<ToothPart> GetImportedModelsThatBelongsToPlannedJaw(Jaw jaw, JawType jawType)
        {
            if (jaw == null || jawType == JawType.global || jawType == JawType.unspecified) 
                return null;

            List<ToothPart> raw = new List<ToothPart>();
            ToothPartTypeCollection tptlist = ToothPartTypeCollection.Unsegmented;
            tptlist.Add(ToothPartType.GapMesh);
            tptlist.Add(ToothPartType.ImageImportedMesh);
            tptlist.Add(ToothPartType.ImportedMesh);
            tptlist.Add(ToothPartType.FullyReducedJawboneMesh);
            tptlist.Add(ToothPartType.ReducedJawboneMesh);

            foreach (ToothPart tp in jaw.AllPartsOfTypes(tptlist))
            {
                // The Contains check keeps each part once even if the collection query yields it
                // more than once.
                if ((tp.JawType == jawType) && !raw.Contains(tp))
                    raw.Add(tp);
            }

            return raw;
        }
        #endregion

        #region MethodsForTransformationImportFromImplantPlanningFile
        /// <summary>
        /// Runs only for jaws flagged as precisely registered in scan coordinates. Multiplying by
        /// the inverse registration transform takes the part from the planning frame back to scan
        /// coordinates, and the result is then baked into the mesh and axes.
        /// </summary>
        private void TransformMeshBackInScanCoordinatesIfRequested(Jaw jaw, ImplantPlanningInfo ipi, ToothPart tp)
        {
            if (jaw == null || ipi == null || tp == null) return;
            if (!jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.GetValueOrDefault(false)) return;

            // we have already applied the SceneOrientationTransformationAfterCTAlignment
            Matrix4 transformationMatrix = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);

            tp.MatrixToWorld = tp.MatrixToWorld * transformationMatrix.Inverse();
            tp.ApplyTransformationToMeshAndToothPartAxes();
        }

        /// <summary>
        /// Loads the guide base mesh with part type UpperJawScan. The first original part of that
        /// type on the planned jaw whose hash matches a planning input file gets replaced. If none
        /// matches, the new part stays in the scene without teeth, and the result is still
        /// ProceedWithImport.
        /// </summary>
        private ImportStates ImportModifiedJawScanFromGuideDesign(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, string modifiedSurgicalGuideBaseMeshFilePath, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null || string.IsNullOrEmpty(modifiedSurgicalGuideBaseMeshFilePath)) return ImportStates.SkipModifiedJawScanFromGuideDesignImport;

            ToothPart importedTP = ImportMeshFromVirtuallyToothExtraction(jaw, scene, ipi, isDualJawGuideDesignRequested, ToothPartType.UpperJawScan, modifiedSurgicalGuideBaseMeshFilePath);
            if (importedTP == null) return ImportStates.SkipModifiedJawScanFromGuideDesignImport;

            foreach (ToothPart originalTp in jaw.AllPartsOfType(importedTP.PartType))
            {
                if (string.Equals(ipi.JawThatWasUsedForPlanning, originalTp.JawType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    var jawScan256SHAHash = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(originalTp.FileName));
                    if (ipi.ImplantPlanningInputFiles.Any(ipif => ipif.SHA256FileHash.Equals(jawScan256SHAHash, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        importedTP.AxisOcclusal = originalTp.AxisOcclusal;

                        //if the loaded mesh was unsegmented before, we will now declare it as tooth only, because is cut or eventually has artifacts added
                        originalTp.PartType = ToothPartType.ReplacedMesh;
                        foreach (Tooth t in originalTp.Teeth)
                        {
                            t.AddPart(importedTP);
                        }
                        // Only the first matching original is replaced and has its teeth take over
                        // the new part.
                        break;
                    }
                }
            }
            return ImportStates.ProceedWithImport;
        }

        private static bool IsUpperJawIPI(ImplantPlanningInfo ipi)
        {
            // Expects the planning jaw string to be set and in lowercase; "Maxilla" would return
            // false.
            return ipi.JawThatWasUsedForPlanning.Equals(JawType.maxilla.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Returns the loaded part, or null when the inputs are missing, the file does not exist or
        /// any step throws. A part created before an exception is removed from the scene again, so
        /// callers never receive a half-initialised part.
        /// </summary>
        private ToothPart ImportMeshFromVirtuallyToothExtraction(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested, ToothPartType tpt, string fullFileName)
        {
            if (jaw == null || scene == null || ipi == null || fullFileName.IsNullOrEmpty()) return null;

            ToothPart importedTP = null;
            try
            {
                bool planningWasForLowerJaw = ipi.JawThatWasUsedForPlanning.Equals(JawType.mandible.ToString().ToLowerInvariant());
                bool shouldOverwriteOpposingRegistrationObject = !isDualJawGuideDesignRequested || (isDualJawGuideDesignRequested & planningWasForLowerJaw);

                bool meshesAreAlreadyRegisteredPrecise = jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.GetValueOrDefault(false);

                if (FileUtil.FileExists(fullFileName))
                {
                    importedTP = new ToothPart(tpt, scene, fullFileName);
                    // LoadToothPartMatrix is reset to identity, so the inverse below becomes the
                    // inverse of MatrixToWorld alone.
                    importedTP.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                    if (Config.ApplicationSettings.LoadToothPartSaveHash)
                        importedTP.SetMeshData_HashSHAFromFile_LoadToothPartFileHash(fullFileName, true, true);

                    Matrix4 invLoadedMeshMatrix = (importedTP.GetMeshData_Matrix4("LoadToothPartMatrix").GetValueOrDefault(Matrix4.Identity) * importedTP.MatrixToWorld).Inverse();
                    // A non-invertible result skips all placement and baking, leaving the mesh as
                    // loaded.
                    if (!invLoadedMeshMatrix.isNaN_Or_Infinity && !invLoadedMeshMatrix.isZero)
                    {
                        // Three cases. When overwriting and not yet precise, the orientation fix
                        // is used if present, otherwise the registration transform. When not
                        // overwriting and not precise, the orientation fix is used if present. In
                        // every remaining case a precisely registered mesh is moved back to scan
                        // coordinates.
                        if (shouldOverwriteOpposingRegistrationObject && !meshesAreAlreadyRegisteredPrecise)
                        {
                            if (ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified)
                            {
                                importedTP.MatrixToWorld = importedTP.MatrixToWorld * ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);
                            }
                            else if (!ipi.OriginatesFromDualJawCase.GetValueOrDefault(false) || planningWasForLowerJaw)
                            {
                                Matrix4 transformationToApply = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
                                // Multiplying by the inverse first cancels the loaded placement.
                                // For example, with MatrixToWorld = M, M·M⁻¹·T leaves exactly the
                                // registration transform T.
                                importedTP.MatrixToWorld = importedTP.MatrixToWorld * invLoadedMeshMatrix * transformationToApply;
                            }
                        }
                        else if (!meshesAreAlreadyRegisteredPrecise && ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified)
                        {
                            importedTP.MatrixToWorld = importedTP.MatrixToWorld * ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);
                        }
                        else
                        {
                            // That helper returns early unless the jaw is precisely registered, so
                            // a non-precise mesh without an orientation fix stays unchanged here.
                            TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, importedTP);
                        }
                        // Bakes the chosen world matrix into the vertices and tooth part axes.
                        importedTP.ApplyTransformationToMeshAndToothPartAxes();
                    }
                }
                else
                    ErrorReporting.AddSessionEvent("ToothPart from ImportMeshFromVirtuallyToothExtraction could not be loaded because file does not exist: " + fullFileName);
            }
            catch (Exception ex)
            {
                ErrorReporting.AddSessionEvent("ToothPart from ImportMeshFromVirtuallyToothExtraction could not be loaded! Reason: " + ex.Message);
                if (importedTP != null)
                {
                    scene.RemoveObject(importedTP);
                    importedTP = null;
                }
            }

            return importedTP;
        }

        private bool ReplaceJawScanWithReducedJawboneMeshIfRequired(Jaw jaw, ToothPart reducedJawboneMesh, bool replaceOriginalJawScan, bool removeOriginalJawScan)
        {
            if (jaw == null || Config.ApplicationSettings.ImplantPlanningMode || Config.ApplicationSettings.ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption == 2
                 || reducedJawboneMesh == null || reducedJawboneMesh.PartType != ToothPartType.ReducedJawboneMesh) return false;

            ToothPart originalJawScan = jaw.AllPartsOfType(ToothPartType.UpperJawScan, reducedJawboneMesh.JawType == JawType.maxilla).FirstOrDefault();
            if (originalJawScan != null)
            {
                if (replaceOriginalJawScan)
                    originalJawScan.PartType = ToothPartType.ReducedJawScan;
                else if (removeOriginalJawScan)
                {
                    originalJawScan.RemovePart();
                    originalJawScan = null;
                }
            }

            reducedJawboneMesh.PartType = ToothPartType.UpperJawScan;
            return true;
        }

        /// <summary>
        /// We need to ensure we have transformed all possibly needed available registration objects, because
        /// in this scenario, we might have to ensure the needed registration object to be transformed can actually 
        /// be found at all
        /// 
        /// But we need to account for eventually needed transformations between how the registration was performed in
        /// planning and the registration object in runtime shows up! Otherwise, the final moving-part registration object
        /// will not match the mesh arrangement used in planning.
        /// </summary>
        public void ApplyTransformationFromPlanningToAvailableRegistrationObjectsIfNeeded(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, List<ToothPart> availableRegistrationObjectsBeforeIPIImport)
        {
            if (jaw == null || scene == null || ipi == null || availableRegistrationObjectsBeforeIPIImport == null || availableRegistrationObjectsBeforeIPIImport.Count == 0) return;

            // Comparison is case-insensitive here; any value other than "maxilla" is treated as
            // mandible.
            JawType jawTypeInIPIFile = ipi.JawThatWasUsedForPlanning.Equals(JawType.maxilla.ToString(), StringComparison.InvariantCultureIgnoreCase) ? JawType.maxilla : JawType.mandible;

            // ToList takes a snapshot of the filtered parts before transforming them. Null parts,
            // disposed parts and parts of the other jaw are left out.
            foreach (ToothPart otherTP in availableRegistrationObjectsBeforeIPIImport.Where(tp => tp != null && !tp.IsDisposedViewerObject && tp.JawType == jawTypeInIPIFile).ToList())
            {
                // Parts that already serve as the planning's registration object are skipped,
                // since they are handled elsewhere.
                if (!IsToothPartAlsoRegistrationObject(otherTP, ipi))
                {
                    Matrix4 invLoadedMeshMatrix = (otherTP.GetMeshData_Matrix4("LoadToothPartMatrix").GetValueOrDefault(Matrix4.Identity) * otherTP.MatrixToWorld).Inverse();
                    if (!invLoadedMeshMatrix.isNaN_Or_Infinity && !invLoadedMeshMatrix.isZero)
                    {
                        string toothPartHash = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(otherTP.FileName));

                        //here we need to check if there is a tooth part and if we have to adept the transformation
                        bool hasAppliedTransformation = false; // in case we did not apply any transformation, we want to select it manually 
                        // The flag is reset on each object, so its final value reflects only the
                        // last object examined, or the one that caused the break. An object with
                        // an invalid transform, or with an identity transform that was not moved
                        // after the orientation fix, counts as needing nothing.
                        foreach (DicomRegistrationObjectInformation objectOfRegistration in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                        {
                            hasAppliedTransformation = false;

                            if (objectOfRegistration.TransformationAppliedToOriginalMesh.isNaN_Or_Infinity || objectOfRegistration.TransformationAppliedToOriginalMesh.isZero
                                || (objectOfRegistration.TransformationAppliedToOriginalMesh.isIdentity && !objectOfRegistration.MeshWasTransformedAfterSceneOrientationFix))
                            {
                                hasAppliedTransformation = true;
                            }
                            // correct transformation exists
                            else if (objectOfRegistration.SHA256FileHash != null && objectOfRegistration.SHA256FileHash.Equals(toothPartHash))
                            {
                                // For precisely registered jaws a hash match does nothing, the
                                // flag stays false and the search continues.
                                if (!jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates.GetValueOrDefault(false))
                                {
                                    // Cancels the current placement, then applies the planning's
                                    // mesh transform followed by the orientation fix (identity if
                                    // absent). With LoadToothPartMatrix missing or identity and
                                    // MatrixToWorld = M, the result is T·S.
                                    otherTP.MatrixToWorld *= invLoadedMeshMatrix * objectOfRegistration.TransformationAppliedToOriginalMesh * ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);
                                    otherTP.ApplyTransformationToMeshAndToothPartAxes();
                                    hasAppliedTransformation = true;
                                    break;
                                }
                            }
                        }

                        // Each unmatched part is added to the class-level list at most once; a
                        // debugger break marks it interactively outside unit test mode.
                        if (!hasAppliedTransformation && !RegistrationObjectsWithoutAppliedTransformationsFromPlanning.Contains(otherTP) && !otherTP.IsDisposedViewerObject)
                        {
                            if (Debugger.IsAttached && !Config.ApplicationSettings.UnitTestMode)
                                Debugger.Break();
                            RegistrationObjectsWithoutAppliedTransformationsFromPlanning.Add(otherTP);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for the maxilla in a dual-jaw guide design or dual-jaw case, and only when the
        /// user chose a jaw explicitly (any value) or registration used an external prosthesis
        /// mesh. Every other case returns false.
        /// </summary>
        private bool IsProsthesisMeshRelatedPartToTransform(ToothPart tp, ImplantPlanningInfo ipi, JawType currentJawType, bool isDualJawGuideDesignRequested)
        {
            if (tp == null || ipi == null)
                return false;

            // only for dual guide designs, in there case the prosthesis mesh will surely match the upper jaw registration object
            if (currentJawType == JawType.maxilla && (isDualJawGuideDesignRequested || (ipi.OriginatesFromDualJawCase == true)))
            {
                //if the prosthesis mesh has not been used for only the upper part, we will implicitly postpone for edentulous cases to the immediate load menu
                if (ipi.UserDecidedToPlanOnUpperJaw.HasValue || ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase)
                    return true;
            }

            return false;
        }
        #endregion
    }
}
