/*
 * Imports the meshes that an implant-planning record (ImplantPlanningInfo) refers to into a Jaw
 * and its Scene: the prosthesis mesh, an optional prosthesis-bottom mesh and the jawbone meshes. A
 * separate public method chooses which planning info file or files to import. Each loader returns
 * an ImportStates value that the caller uses to decide whether the import goes on, skips a part or
 * closes the project. The prosthesis loaders look for a project file in a fixed order: first a
 * name-and-hash match against the record's output file list, then a registration input part, then
 * a dialog loop that repeats until the user picks a matching file or stops.
 * Config.ApplicationSettings.ImplantPlanningMode is a global switch that changes part types, which
 * files are looked for and whether metadata is attached. Loaded parts get their world matrix
 * corrected and baked into the mesh, then are moved back to scan coordinates when requested.
 */
using Alphaleonis.Win32.Filesystem;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.ImplantPlanning;
using DentalGUIHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib
{
    public partial class ImplantPlanningInformationImportManager
    {
        /// <summary>
        /// Returns the main planning info file and reports a second file for the opposite jaw
        /// through an out parameter. For example, if the folder holds "a-lowerjaw" and "a-upperjaw"
        /// files and the user proceeds, the lower-jaw file is returned and the upper-jaw file goes
        /// to selectedImplantPlanningInfoFileToImportOppositeJaw. The import options and the state
        /// chosen in the dialog are also handed back through out parameters.
        /// </summary>
        public string GetImplantPlanningInfoFileNameToLoad(string projectDir, string projectGUID, out string selectedImplantPlanningInfoFileToImportOppositeJaw,
            out List<bool> selectedBooleansForImportOptions, out ImportStates importState)
        {
            List<string> allImplantPlanningFilesInProjectDir = CollectAndReturnImplantPlanningFilesInProjectFolderForProjectGUID(projectDir, projectGUID);
            string implantPlanningInfoFileToImport = String.Empty;
            selectedImplantPlanningInfoFileToImportOppositeJaw = string.Empty;
            selectedBooleansForImportOptions = new List<bool>();
            importState = ImportStates.ProceedWithImport;
            // Both jaws count as available only if at least one name contains each of the two
            // suffixes. The Contains test is case-sensitive.
            bool filesForBothJawsAvailable = allImplantPlanningFilesInProjectDir.Any(s => s.Contains("-lowerjaw")) && allImplantPlanningFilesInProjectDir.Any(s => s.Contains("-upperjaw"));

            // A file passed on the command line skips the dialog, unless both jaw files exist.
            // When it does, the out values keep their defaults: an empty opposite-jaw name, an
            // empty options list and ProceedWithImport.
            if (!string.IsNullOrEmpty(ImplantPlanningHelper.ImplantPlanningInfoFilePassedAsCommandLineFile) && !filesForBothJawsAvailable) {
                return ImplantPlanningHelper.ImplantPlanningInfoFilePassedAsCommandLineFile;
            }
            if (allImplantPlanningFilesInProjectDir.Count > 0)
            {
                // The dialog sets importState itself. This is how a user cancel reaches the
                // caller.
                var result = ImplantPlanningInformationImportManagerGUI.ShowAllImplantPlanningInfoFileInProjectDirAndReturnSelectedFile(allImplantPlanningFilesInProjectDir, filesForBothJawsAvailable, out importState);

                // Result 1 clears the selection. Any other result takes the first collected file,
                // whatever entry the dialog showed.
                implantPlanningInfoFileToImport = result.Result == 1 ? string.Empty : allImplantPlanningFilesInProjectDir.First<string>();

                // When both jaws are available and the user proceeds, the pair is fixed by suffix:
                // lower jaw as the main file, upper jaw as the opposite one. This replaces the
                // first-file choice made above.
                if (result != null && result.Result != 1 && filesForBothJawsAvailable && importState == ImportStates.ProceedWithImport)
                {
                    implantPlanningInfoFileToImport = allImplantPlanningFilesInProjectDir.First(s => s.Contains("-lowerjaw"));
                    selectedImplantPlanningInfoFileToImportOppositeJaw = allImplantPlanningFilesInProjectDir.First(s => s.Contains("-upperjaw"));
                }

                selectedBooleansForImportOptions = result.SelectedBooleans;
            }

            // Returns an empty string when no planning files were collected and no command-line
            // shortcut applied.
            return implantPlanningInfoFileToImport;
        }

        /// <summary>
        /// Loads the prosthesis mesh for the planning jaw and attaches it to the teeth. Null
        /// arguments or a missing project directory give CancelImportAndCloseProject. In planning
        /// mode the mesh is required. In other modes it is loaded only when a dualScanProsthesis
        /// output file shares its hash with a DICOM registration object, or when registration was
        /// done on an externally loaded prosthesis mesh.
        /// </summary>
        public ImportStates LoadUsedProsthesisMesh(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null) {
                return ImportStates.CancelImportAndCloseProject;
            }
            if (!Directory.Exists(jaw.ProjectDir)) {
                ErrorReporting.AddSessionEvent(string.Concat(new string[] {
                    "Error: projectDir: ",
                    jaw.ProjectDir,
                    "does not exist!"
                }));
                return ImportStates.CancelImportAndCloseProject;
            }
            ToothPart loadedProsthesisMesh = null;
            ImportStates importState = ImportStates.ProceedWithImport;

            try
            {
                // In planning mode the load is mandatory (isMandatory true), so the missing-part
                // dialog is shown as required.
                if (Config.ApplicationSettings.ImplantPlanningMode)
                {
                    importState = LoadProsthesisMesh(jaw, scene, ipi, ToothPartType.ImplantPlanningProsthesis, true, isDualJawGuideDesignRequested, out loadedProsthesisMesh);
                    if (importState != ImportStates.ProceedWithImport) {
                        return importState;
                    }
                }
                else
                {
                    bool scanWasUsedForPlanning = false;
                    // Nested search: the inner break exits the registration-object loop, and the
                    // flag check below exits the outer loop. Both the name test and the hash
                    // comparison ignore case.
                    foreach (ImplantPlanningInfoFile.ImplantPlanningOutputFile fileRecord in ipi.ImplantPlanningOutputFileList)
                    {
                        foreach (ImplantPlanningInfoFile.DicomRegistrationObjectInformation dicomRegObjectRecord in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                        {
                            if (fileRecord.FileName.ToLowerInvariant().Contains("dualScanProsthesis".ToLowerInvariant()) && fileRecord.SHA256FileHash.ToLowerInvariant().Equals(dicomRegObjectRecord.SHA256FileHash.ToLowerInvariant()))
                            {
                                scanWasUsedForPlanning = true;
                                break;
                            }
                        }

                        if (scanWasUsedForPlanning)
                        {
                            break;
                        }
                    }

                    // check for prosthesis bottom mesh only in non implant planning mode
                    if (scanWasUsedForPlanning || ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase)
                    {
                        // A returned value of 0 means no optional prosthesis part applies. In that
                        // case the unsegmented parts of the planning jaw are removed and the
                        // method returns early. The finally block still runs before the return.
                        ToothPartType partToLoad = GetToothPartTypeForOptionalProsthesisMesh(ipi);
                        if (partToLoad != 0)
                        {
                            importState = LoadProsthesisMesh(jaw, scene, ipi, partToLoad, false, isDualJawGuideDesignRequested, out loadedProsthesisMesh);
                        }
                        else
                        {
                            // The jaw string is compared with the lowercase enum name. Any value
                            // other than exactly "lowerjaw" is treated as the upper jaw.
                            JawType jawType = ipi.JawThatWasUsedForPlanning.Equals(JawType.LowerJaw.ToString().ToLowerInvariant()) ? JawType.LowerJaw : JawType.UpperJaw;
                            foreach (ToothPart partToRemove in jaw.AllPartsOfTypes(ToothPartTypeCollection.Unsegmented, jawType == JawType.UpperJaw))
                            {
                                // prosthesis mesh is part of the teeth!
                                partToRemove.RemovePart();
                            }

                            return ImportStates.ProceedWithImport;
                        }

                        if (importState != ImportStates.ProceedWithImport)
                        {
                            return importState;
                        }
                    }
                }

                // loadedProsthesisMesh stays null when the non-planning branch found no dual-scan
                // match and no external registration. In that case nothing is attached.
                if (loadedProsthesisMesh != null)
                {
                    AddToothPartToTeeth(jaw, loadedProsthesisMesh, ipi);

                    // will be overridden because of assumption that prosthesis mesh is put back to original position (aligned to reference object)
                    // the meshData key "LoadToothPartMatrix" will not be used for calculations and only exists to check correctness
                    loadedProsthesisMesh.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);

                    // save hash sum of loaded item only if requested
                    if (Config.ApplicationSettings.LoadToothPartSaveHash)
                    {
                        // The file hash is stored in the mesh data only when the setting asks for
                        // it.
                        loadedProsthesisMesh.SetMeshData_HashSHAFromFile(loadedProsthesisMesh.FileName, "LoadToothPartFileHash", true, false);
                    }

                    SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(loadedProsthesisMesh, ipi);

                    // check if one output scan is used for surgical planning after ranging or movement in coronal xy-plane
                    // in this case update surgical data information if dicom registration was done giving a new position of the transformed scan
                    UpdateSurgicalGuideDataWithLoadedToothParts(jaw, loadedProsthesisMesh, ipi, isDualJawGuideDesignRequested);

                    // Stores a checksum of the mesh as it is now, after the updates above, so
                    // later code can compare against this exact state.
                    loadedProsthesisMesh.SetMeshData_String("CurrentChecksumOfProsthesisMesh", ImplantPlanningHelper.GetChecksumOfMesh(loadedProsthesisMesh));
                }
            }
            catch (Exception err)
            {
                // Any failure above is logged and turned into
                // ProceedWithImportButSkipProsthesisPartImport. The import carries on without the
                // prosthesis instead of closing the project.
                ErrorReporting.AddSessionEvent("ImplantPlanningInformationImportManager.LoadUsedProsthesisMesh(...) failed. Reason: " + err.Message);
                importState = ImportStates.ProceedWithImportButSkipProsthesisPartImport;
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns, so
                // missing-mesh entries for unsegmented types are always cleared for the planning
                // jaw.
                RemoveUnsegmentedFromMissingMeshes(jaw, ipi);
            }

            return importState;
        }

        /// <summary>
        /// For each tooth on the planning jaw, removes the missing-mesh entries of every
        /// unsegmented part type. The jaw string must equal "upperjaw" or "lowerjaw" exactly. Any
        /// other value matches no tooth, and nothing is removed.
        /// </summary>
        private void RemoveUnsegmentedFromMissingMeshes(Jaw jaw, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // remove normal unsegmented meshes
            foreach (Tooth toothRef in jaw.Teeth)
            {
                if (!((ipi.JawThatWasUsedForPlanning.Equals(JawType.UpperJaw.ToString().ToLowerInvariant()) && toothRef.IsUpper == true) ||
                    (ipi.JawThatWasUsedForPlanning.Equals(JawType.LowerJaw.ToString().ToLowerInvariant()) && toothRef.IsLower == true)))
                    continue;
                foreach (ToothPartType type in ToothPartTypeCollection.Unsegmented)
                    jaw.RemoveMissingMesh(type, toothRef);
            }
        }

        /// <summary>
        /// Loads the prosthesis bottom, adds it to the teeth and sets its occlusal axis. In
        /// planning mode it also copies a prosthesis checksum onto the bottom part. Any state other
        /// than ProceedWithImport from the loader is returned at once, before any of these steps.
        /// </summary>
        private ImportStates LoadProsthesisBottomMeshCheckForOpticalScan(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
            ToothPartType type,
            bool isDualJawGuideDesignRequested, JawType currentWorkingJawType,
            out ToothPart loadedProsthesisBottom)
        {
            ImportStates importState = LoadProsthesisBottomMesh(jaw, scene, ipi, type, isDualJawGuideDesignRequested, currentWorkingJawType, out loadedProsthesisBottom);
            if (importState != ImportStates.ProceedWithImport)
                return importState;
            if (loadedProsthesisBottom != null)
            {
                AddToothPartToTeeth(jaw, loadedProsthesisBottom, ipi);
                SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(loadedProsthesisBottom, ipi);

                if (Config.ApplicationSettings.ImplantPlanningMode)
                {
                    ToothPartTypeCollection toothPartType = new ToothPartTypeCollection();
                    toothPartType.Add(ToothPartType.ImplantPlanningProsthesis);
                    toothPartType.Add(ToothPartType.Unsegmented);
                    // Collects the ImplantPlanningProsthesis and Unsegmented parts of the working
                    // jaw. The checksum comes from the first suitable part in the order
                    // AllPartsOfTypes returns them.
                    List<ToothPart> containers = jaw.AllPartsOfTypes(toothPartType, currentWorkingJawType == JawType.UpperJaw);

                    // use unsegnmented for checksum determination ... bottom can be similar to other prosthesis
                    foreach (var container in containers)
                    {
                        // Normally unsegmented parts are skipped, so the checksum comes from the
                        // prosthesis part. When registration was done on an external prosthesis
                        // mesh, the first container of either type is used.
                        if (container.PartType != ToothPartType.Unsegmented || ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase) {
                            loadedProsthesisBottom.SetMeshData_String("CurrentChecksumOfProsthesisMesh", ImplantPlanningHelper.GetChecksumOfMesh(container));
                            break;
                        }
                    }
                }
            }

            return importState;
        }

        /// <summary>
        /// Public entry point for the prosthesis bottom. It checks the same preconditions as
        /// LoadUsedProsthesisMesh. In planning mode it then attaches spline or vertex-label
        /// selection data from the record to the loaded bottom.
        /// </summary>
        public ImportStates LoadProsthesisBottomMeshIfRequired(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || ipi == null)
            {
                return ImportStates.CancelImportAndCloseProject;
            }
            if (!Directory.Exists(jaw.ProjectDir))
            {
                ErrorReporting.AddSessionEvent(string.Concat(new string[] {
                    "Error: projectDir: ",
                    jaw.ProjectDir,
                    "does not exist!"
                }));
                return ImportStates.CancelImportAndCloseProject;
            }

            // This comparison ignores case. Any value other than upper jaw gives LowerJaw here,
            // while the other methods default to UpperJaw.
            var currentWorkingJawType = ipi.JawThatWasUsedForPlanning.Equals(JawType.UpperJaw.ToString(), StringComparison.InvariantCultureIgnoreCase) ? JawType.UpperJaw : JawType.LowerJaw;

            // In planning mode the bottom is loaded as an optical scan; otherwise it is loaded as
            // an unsegmented part.
            ToothPartType toothPartTypeForProsthesisBottom = Config.ApplicationSettings.ImplantPlanningMode ? ToothPartType.OpticalScan : ToothPartType.Unsegmented;

            ToothPart loadedProsthesisBottom;
            ImportStates importProsthesisBottomState = LoadProsthesisBottomMeshCheckForOpticalScan(jaw, scene, ipi,
                toothPartTypeForProsthesisBottom,
                isDualJawGuideDesignRequested, currentWorkingJawType, out loadedProsthesisBottom);

            if (importProsthesisBottomState != ImportStates.ProceedWithImport)
                return importProsthesisBottomState;

            // Selection data is attached only in planning mode, only when a bottom was actually
            // loaded, and only when the record specifies bottom info. Splines take precedence over
            // feature labels.
            if (Config.ApplicationSettings.ImplantPlanningMode && loadedProsthesisBottom != null && ipi.ProsthesisBottomInfoSpecified)
            {
                if (ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplinesInScanCoordinatesSpecified)
                {
                    // check for multiple splines
                    if (ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplinesInScanCoordinates.Count > 1)
                    {
                        // With several splines, the count and one pair of keys per index are
                        // stored. For example, 3 splines give OutputMeshSpline_0_Points through
                        // OutputMeshSpline_2_Directions. The direction list is read with the same
                        // index, so it runs parallel to the spline list.
                        loadedProsthesisBottom.SetMeshData_Int("OutputMeshSpline_Count", ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplinesInScanCoordinates.Count);
                        for (int sIndex = 0; sIndex < ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplinesInScanCoordinates.Count; sIndex++)
                        {
                            loadedProsthesisBottom.SetMeshData_PointArray("OutputMeshSpline_" + sIndex + "_Points", ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplinesInScanCoordinates[sIndex], false);
                            loadedProsthesisBottom.SetMeshData_DirectionArray("OutputMeshSpline_" + sIndex + "_Directions", ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplineDirectionsInScanCoordinates[sIndex], true, false);
                        }
                    }
                    else
                    {
                        // A single spline is stored under keys without an index, and no count is
                        // written.
                        loadedProsthesisBottom.SetMeshData_PointArray("OutputMeshSpline_Points", ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplinesInScanCoordinates[0], false);
                        loadedProsthesisBottom.SetMeshData_DirectionArray("OutputMeshSpline_Directions", ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionSplineDirectionsInScanCoordinates[0], true, false);
                    }
                }
                else if (ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionFeatureLabelsSpecified)
                {
                    // this part is related to version 1.0.5.2 which removes features of prosthesis base
                    if (jaw.SurgicalGuideData != null)
                    {
                        var surgicalGuideDesignInformation = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(currentWorkingJawType);
                        if (surgicalGuideDesignInformation != null)
                        {
                            // major assumption: loaded exocad scan is equal to the choosen scan for planning (same number of vertices and meshDataVersion)
                            byte[] byteBuffer = Convert.FromBase64String(ipi.ProsthesisBottomInfo.ProsthesisBottomSelectionFeatureLabels);
                            List<int> labelValues = new List<int>(surgicalGuideDesignInformation.PartUsedForGuideDesign.VertexCount);

                            // Example: with 21 vertices there are 2 full bytes, giving 16 labels.
                            // The remaining 5 bits are read below.
                            int numberOfFullBytes = surgicalGuideDesignInformation.PartUsedForGuideDesign.VertexCount / 8;

                            for (int byteIndex = 0; byteIndex < numberOfFullBytes; byteIndex++)
                            {
                                byte currentByte = byteBuffer[byteIndex];
                                for (int bit = 7; bit >= 0; bit--)
                                {
                                    // Tests the top bit and then shifts left, so bit 7 of each
                                    // byte becomes the first label of that group.
                                    labelValues.Add(((currentByte & 128) != 0) ? 1 : 0);
                                    currentByte <<= 1;
                                }
                            }

                            // Counts the vertices not covered by full bytes. For 21 vertices, 21 -
                            // 16 = 5.
                            int numberOfBitsLeft = surgicalGuideDesignInformation.PartUsedForGuideDesign.VertexCount - labelValues.Count;

                            // The leftover bits come from the last byte of the buffer, read from
                            // bit 7 down to bit 8 - n. For n = 5 that is bits 7 to 3. When the
                            // vertex count is a multiple of 8, n is 0, the loop condition 7 >= 8
                            // fails, and no bit is added.
                            byte bufferByte = byteBuffer[byteBuffer.Length - 1];
                            for (int bit = 7; bit >= 8 - numberOfBitsLeft; bit--)
                            {
                                labelValues.Add(((bufferByte & 128) != 0) ? 1 : 0);
                                bufferByte <<= 1;
                            }
                            // Stored as an int array of 0 and 1 values, one per vertex.
                            loadedProsthesisBottom.SetMeshData_IntArray("OutputMeshLabels", labelValues.ToArray());
                        }
                    }
                }
            }

            return importProsthesisBottomState;
        }

        /// <summary>
        /// Finds and loads the prosthesis mesh. It tries, in order, hash-checked output files,
        /// registration input parts and a user dialog. The part is then transformed according to
        /// the record and returned through the out parameter. The return value is ProceedWithImport
        /// unless the user leaves the dialog loop.
        /// </summary>
        private ImportStates LoadProsthesisMesh(Jaw jaw, Scene scene,
            ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
            ToothPartType thisPartTypeAfterLoading,
            bool isMandatory,
            bool isDualJawGuideDesignRequested,
            out ToothPart loadedProsthesisMesh)
        {
            loadedProsthesisMesh = null;

            if (jaw == null || scene == null || ipi == null)
                return ImportStates.CancelImportAndCloseProject;

            // check if ...Prothesis{UpperJaw|LowerJaw}Mesh... is in any input / output file of IPI info file and exists in project dir
            string checksumOfPart = string.Empty;
            string filePathOfPart = string.Empty;
            // The suffix restricts output file names to the jaw being imported. It depends on
            // whether a dual-jaw guide is requested.
            string jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);
            ImportStates importState = ImportStates.ProceedWithImport;
            // Any jaw string other than "lowerjaw" gives UpperJaw. The output file loop below uses
            // this to skip files that carry the other jaw's suffix.
            JawType currentJawType = ipi.JawThatWasUsedForPlanning.Equals(JawType.LowerJaw.ToString().ToLowerInvariant()) ? JawType.LowerJaw : JawType.UpperJaw;

            // check for output file tables first
            // scan has priority over handled generated output files
            foreach (ImplantPlanningInfoFile.ImplantPlanningOutputFile outputFile in ipi.ImplantPlanningOutputFileList)
            {
                // check only if it is possible that the scan was used for planning
                if (!(outputFile.FileName.Contains("-lowerjaw") && currentJawType == JawType.UpperJaw) && !(outputFile.FileName.Contains("-upperjaw") && currentJawType == JawType.LowerJaw))
                {
                    // check if ...Prothesis{UpperJaw|LowerJaw}Mesh... in output filename
                    // restrict order of possibility how prosthesis mesh can be named (exocad: dualScanProsthesis-XX.ply)
                    if (outputFile.FileName.Contains("dualScanProsthesis") && outputFile.FileName.Contains(jawSuffix))
                    {
                        // The recorded hash is kept outside the loop. The dialog loop below also
                        // uses it as the expected hash for manually chosen files.
                        checksumOfPart = outputFile.SHA256FileHash;
                        filePathOfPart = Alphaleonis.Win32.Filesystem.Path.Combine(jaw.ProjectDir, outputFile.FileName);

                        // The hash is computed on the path after ImplantPlanningHelper removes its
                        // UNC marker.
                        string currentChecksumOfPart = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(filePathOfPart));
                        try
                        {
                            // The file is accepted only if it exists and its hash equals the
                            // recorded one. This comparison is case-sensitive. The first accepted
                            // file ends the search.
                            if (Alphaleonis.Win32.Filesystem.File.Exists(filePathOfPart) && currentChecksumOfPart.Equals(checksumOfPart))
                            {
                                loadedProsthesisMesh = new ToothPart(thisPartTypeAfterLoading, scene, filePathOfPart);
                                break;
                            }
                        }
                        catch (Exception err)
                        {
                            // A part that fails to construct is logged, and the search goes on
                            // with the next output file.
                            ErrorReporting.AddSessionEvent("Prosthesis mesh file exists but no tooth part could not be generated because: " + err.Message);
                        }
                    }
                }
            }

            // Fallback used only when no output file matched and registration was done on an
            // external prosthesis mesh. It looks through the input files that are also
            // registration objects.
            if (loadedProsthesisMesh == null && ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase) {
                // no prosthesis mesh was existing in project folder as output file ... check if IPI was internally opened
                foreach (var ipif in ipi.ImplantPlanningInputFiles)
                {
                    try
                    {
                        if (IsToothPartByFileNameAlsoRegistrationObject(ipif.FileName, ipi))
                        {
                            var availableToothParts = jaw.AllPartsOfTypes(
                                ToothPartTypeCollection.Unsegmented,
                                currentJawType == JawType.UpperJaw
                            ).Where(j => j.FileName == ipif.FileName);
                            // In planning mode the input file keeps its own part type; otherwise
                            // it takes the requested type.
                            var partTypeAfterLoading = Config.ApplicationSettings.ImplantPlanningMode ? ipif.ToothPartType : thisPartTypeAfterLoading; // use optical scan or prosthesis use depending which mode is ative

                            // If the jaw already holds an unsegmented part with the same file
                            // name, that part is reused: it is retyped and its short name
                            // refreshed. Otherwise a new part is built from the input file.
                            if (availableToothParts.Count() > 0)
                            {
                                loadedProsthesisMesh = availableToothParts.First<ToothPart>();
                                loadedProsthesisMesh.PartType = partTypeAfterLoading; // force transformation of part type
                                loadedProsthesisMesh.UpdateShortName();
                            }
                            else
                                loadedProsthesisMesh = new ToothPart(partTypeAfterLoading, scene, ipif.FileName);
                            // The first input file that is a registration object ends the search.
                            // If constructing it throws, the break is not reached and the next
                            // file is tried.
                            break;
                        }
                    }
                    catch (Exception err)
                    {
                        ErrorReporting.AddSessionEvent("Prosthesis mesh scan could not be loaded as prosthesis tooth part because: " + err.Message);
                    }
                }
            }

            // Repeats until a valid mesh exists. The only other way out is the user choosing a
            // state other than ProceedWithImport in the missing-part dialog.
            while (loadedProsthesisMesh == null)
            {
                importState = ImplantPlanningInformationImportManagerGUI.ShowDialogForMissingProsthesisPart(ToothPartType.ImplantPlanningProsthesis, isMandatory, currentJawType);
                if (importState != ImportStates.ProceedWithImport)
                {
                    return importState;
                }

                try
                {
                    // scan was not found or does not match checksum ... let user choose the correct one
                    loadedProsthesisMesh = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw,
                        ipi.JawThatWasUsedForPlanning.Equals(JawType.UpperJaw.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh",
                        ConfigBase.Translation[ToothPartType.ImplantPlanningProsthesis.ToString()], thisPartTypeAfterLoading);

                    if (loadedProsthesisMesh != null)
                    {
                        filePathOfPart = loadedProsthesisMesh.FileName;
                        string sha256LoadedMesh = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(filePathOfPart));

                        // A chosen file that is missing or whose hash differs from checksumOfPart
                        // is removed from the scene, and the dialog is shown again.
                        if (!Alphaleonis.Win32.Filesystem.File.Exists(filePathOfPart) || !(sha256LoadedMesh.Equals(checksumOfPart)))
                        {
                            scene.RemoveObject(loadedProsthesisMesh, true);
                            loadedProsthesisMesh = null;
                        }
                        else
                            loadedProsthesisMesh.IsAddedToViewer = true;
                    }
                }
                catch (Exception err)
                {
                    ErrorReporting.AddSessionEvent("Prosthesis mesh file was manually loaded but no tooth part could not be generated because: " + err.Message);
                }
            }

            // The scene orientation recorded after CT alignment is multiplied onto the current
            // world matrix.
            if (ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified)
            {
                loadedProsthesisMesh.MatrixToWorld *= ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);
            }
            // If the mesh is a registration-related part, its position is reset from the planning
            // record, or from the tilt project matrix when that setting is on.
            if (IsProsthesisMeshRelatedPartToTransform(loadedProsthesisMesh, ipi, currentJawType, isDualJawGuideDesignRequested))
            {
                // the prosthesis mesh was selected as reference object because it is only part of registration objects
                // set to default position according to ipi file
                UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, loadedProsthesisMesh, ipi, Config.ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);
            }

            // make sure the matrix is identity matrix
            loadedProsthesisMesh.ApplyTransformationToMeshAndToothPartAxes();
            // Runs after the matrix has been baked into the vertices, so it works on the mesh with
            // an identity world matrix.
            TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, loadedProsthesisMesh);

            return importState;
        }

        /// <summary>
        /// Loads the prosthesis bottom from its conventional path. Null arguments give
        /// SkipImportBecauseOfInconsistency here, not CancelImportAndCloseProject.
        /// </summary>
        private ImportStates LoadProsthesisBottomMesh(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
            ToothPartType thisPartTypeAfterLoading, bool isDualJawGuideDesignRequested, JawType currentWorkingJawType, out ToothPart loadedProsthesisBottom)
        {
            loadedProsthesisBottom = null;

            if (jaw == null || scene == null || ipi == null)
                return ImportStates.SkipImportBecauseOfInconsistency;

            string jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);

            // check file by name convention and try to load the mesh if it exists
            string filePathOfPart = GetProsthesisBottomMeshFilePath(jaw, ipi, isDualJawGuideDesignRequested);
            ImportStates importState = ImportStates.ProceedWithImport;
            try
            {
                if (Alphaleonis.Win32.Filesystem.File.Exists(filePathOfPart))
                {
                    // A file found at the conventional path is loaded without a hash check. A part
                    // loaded here also skips the dialog loop below.
                    loadedProsthesisBottom = new ToothPart(thisPartTypeAfterLoading, scene, filePathOfPart);
                }
            }
            catch (Exception err)
            {
                ErrorReporting.AddSessionEvent("Prosthesis bottom mesh file exists but no tooth part could not be generated because: " + err.Message);
            }

            // check for output file tables first
            // scan has priority over handled generated output files
            // does not work for ipi file with version smaller than 200
            if (!ipi.ImplantPlanningOutputFileList.Any(e => e.FileName.Contains("dualScanExtractedProsthesisBottom") && e.FileName.Contains(jawSuffix)))
            {
                // If the record lists no extracted-bottom output file for this jaw, the method
                // returns without the dialog or the transform steps. loadedProsthesisBottom may
                // still hold the part loaded from the conventional path.
                return importState;
            }

            // Runs only when the record expects a bottom and none was loaded. The missing-part
            // dialog is not mandatory here (isMandatory false).
            while (loadedProsthesisBottom == null)
            {
                importState = ImplantPlanningInformationImportManagerGUI.ShowDialogForMissingProsthesisPart(ToothPartType.OpticalScan, false, currentWorkingJawType);
                if (importState != ImportStates.ProceedWithImport)
                {
                    return importState;
                }

                try
                {
                    // scan was not found or does not match checksum ... let user choose the correct one
                    loadedProsthesisBottom = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw,
                        ipi.JawThatWasUsedForPlanning.Equals(JawType.UpperJaw.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh",
                        ConfigBase.Translation[ToothPartType.OpticalScan.ToString()], thisPartTypeAfterLoading);

                    if (loadedProsthesisBottom != null)
                    {
                        string sha256LoadedMesh = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(loadedProsthesisBottom.FileName));
                        // File must be already in project folder, otherwise use "ImplantPlanningInfoFile.ImplantPlanningInfo.ImplantPlanningOutputFile.FilePathRelativeToProject" property
                        bool exoObjFileFound = false;
                        // A manual file is accepted only if its hash equals an output entry whose
                        // name contains both dualScanExtractedProsthesisBottom and the jaw suffix.
                        if (!sha256LoadedMesh.IsNullOrEmpty())
                        {
                            exoObjFileFound = ipi.ImplantPlanningOutputFileList.Where(
                                e => e.SHA256FileHash.Equals(sha256LoadedMesh) && e.FileName.Contains("dualScanExtractedProsthesisBottom") && e.FileName.Contains(jawSuffix)
                                ).Count() > 0;
                        }

                        if (!exoObjFileFound)
                        {
                            if (loadedProsthesisBottom != null)
                            {
                                // A rejected part is disposed and the user is told it differs from
                                // the original. The loop then asks again.
                                loadedProsthesisBottom.Dispose();
                                loadedProsthesisBottom = null;
                            }
                            ExoNotification.Show("ImplantPlanningInformationImportManager.LoadedExtractedProsthesisMeshDifferentToOriginal.Description", ConfigBase.Translation["ImplantPlanningInformationImportManager.LoadedExtractedProsthesisMeshDifferentToOriginal.Title"], MessageBoxImage.Information, true);
                        }
                    }
                }
                catch (Exception err)
                {
                    ErrorReporting.AddSessionEvent("Prosthesis mesh file was manually loaded but no tooth part could not be generated because: " + err.Message);
                }
            }

            if (loadedProsthesisBottom != null)
            {
                // Applies the render depth offset configured for prosthesis bottoms and marks the
                // part as shown in the viewer.
                loadedProsthesisBottom.RenderDepthOffsetInWorldUnits = ApplicationSettingsProviderImplantPlanning.Instance.ToothPartRenderDepthOffsetProsthesisBottom;
                loadedProsthesisBottom.IsAddedToViewer = true;

                Matrix4 correctionMatrix = Matrix4.Identity;
                // The correction starts as identity. The CT-alignment orientation is added only if
                // the prosthesis mesh was used in planning.
                if (ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified && WasProsthesisMeshUsedInPlanning(ipi))
                {
                    correctionMatrix *= ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);
                }

                // For registration-related parts the correction is replaced, not combined. With
                // stored load matrix L, world matrix M and registration transform R, the result is
                // M·(L·M)⁻¹·R. When L is identity this reduces to R, so the part ends up exactly
                // at the registration object's planned pose.
                if (IsProsthesisMeshRelatedPartToTransform(loadedProsthesisBottom, ipi, currentWorkingJawType, isDualJawGuideDesignRequested))
                {
                    // the prosthesis mesh was selected as reference object because it is only part of registration objects
                    // set to default position according to ipi file
                    // inverse of the current matrix, because it is already uodated
                    correctionMatrix = (loadedProsthesisBottom.GetMeshData_Matrix4("LoadToothPartMatrix").GetValueOrDefault(Matrix4.Identity) * loadedProsthesisBottom.MatrixToWorld).Inverse()
                        * GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
                }

                loadedProsthesisBottom.MatrixToWorld *= correctionMatrix;

                // Bakes the corrected matrix into the mesh and its axes.
                loadedProsthesisBottom.ApplyTransformationToMeshAndToothPartAxes();
            }

            TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, loadedProsthesisBottom);

            return importState;
        }

        /// <summary>
        /// Loads the jawbone meshes for the planning jaw and maps the loader result to an import
        /// state: Ok or Skip continue the import; Cancel or anything else gives
        /// SkipImportBecauseOfInconsistency. Null arguments give CancelImportAndCloseProject.
        /// </summary>
        public ImportStates LoadUsedJawboneMeshes(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested, bool canSkipJawboneSegmentation = true)
        {
            if (jaw == null || scene == null || ipi == null)
                return ImportStates.CancelImportAndCloseProject;

            string jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);
            JawType currentJawType = ipi.JawThatWasUsedForPlanning.Equals(JawType.LowerJaw.ToString().ToLowerInvariant()) ? JawType.LowerJaw : JawType.UpperJaw;

            var loadingResult = JawboneMeshLoadResult.Ok;

            // load reduced and segmented jawbone mesh if exists
            if (Config.ApplicationSettings.ImplantPlanningMode)
            {
                // load reduced jawbone mesh requested
                loadingResult = LoadJawboneMeshWithDialog(jaw, scene, ipi, ToothPartType.JawBoneReducedReferenceCenter, jawSuffix, currentJawType, isDualJawGuideDesignRequested, canSkipJawboneSegmentation);
                // The full jawbone mesh is loaded only after the reduced mesh returned Ok. A Skip
                // or Cancel there is returned unchanged. The second load always allows skipping
                // (last argument true).
                if (loadingResult == JawboneMeshLoadResult.Ok)
                {
                    // always load normal jawbone mesh for safety and check availability of DICOM
                    // load jawbone mesh for grooving / corrections
                    loadingResult = LoadJawboneMeshWithDialog(jaw, scene, ipi, ToothPartType.JawBone, jawSuffix, currentJawType, isDualJawGuideDesignRequested, true);
                }
            }
            else
            {
                // With default import option 2, no jawbone mesh is loaded. loadingResult stays Ok,
                // so the import continues.
                if (DentalData.Config.ApplicationSettings.ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption != 2) // exclude load option "Irregular jaw bone from DICOM skip"
                {
                    loadingResult = LoadJawboneMeshWithDialog(jaw, scene, ipi, ToothPartType.JawBone, jawSuffix, currentJawType, isDualJawGuideDesignRequested, true);
                }
            }

            switch (loadingResult)
            {
                case JawboneMeshLoadResult.Ok:
                case JawboneMeshLoadResult.Skip:
                    return ImportStates.ProceedWithImport;
                case JawboneMeshLoadResult.Cancel:
                default:
                    return ImportStates.SkipImportBecauseOfInconsistency;
            }
        }
    }
}
