/*
 * Imports jawbone and reduced-jawbone meshes, the prosthesis bottom mesh path, general planning
 * data and planned sleeve/kit parts from an implant planning info object into a jaw and scene.
 * LoadJawboneMeshWithDialog drives the jawbone import: it optionally asks how a reduced mesh
 * should replace the jaw scan, calls LoadJawboneMesh, and loops through a recovery dialog until
 * that call reports Ok. LoadJawboneMesh picks the matching output file, verifies its SHA-256 hash
 * against the planning record, then builds the tooth part, copies metadata onto it and places it
 * in scan coordinates. UpdateImplantPlanningData must succeed on the panoramic curve and jaw plane
 * before it copies jaw selection, DICOM identifiers and safety distances.
 * AddKitAndSleevePartsFromImplantPlanningInfoToScene loads the planned kit, sleeve and drill
 * protocol onto a tooth, or removes them all when loading cannot be completed.
 */
using Alphaleonis.Win32.Filesystem;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalData.SurgicalGuide;
using DentalServices;
using ImplantPlanningInfoFile;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
namespace DentalHelperLib
{
    public partial class ImplantPlanningInformationImportManager
    {
        #region JawbonePartMesh

        /// <summary>
        /// Returns Invalid for null jaw, scene or planning info and Skip when the planning info has
        /// no jawbone information; otherwise it ends with the state of the last load attempt, which
        /// the loop below only leaves at Ok.
        /// </summary>
        JawboneMeshLoadResult LoadJawboneMeshWithDialog(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, ToothPartType jawbonePartType, string jawSuffix, JawType plannedJaw, bool isDualJawGuideDesignRequested, bool canSkip = true)
        {
            if (jaw == null || scene == null || ipi == null)
                return JawboneMeshLoadResult.Invalid;            

            if (ipi.JawboneInformation == null)
                return JawboneMeshLoadResult.Skip;

            // These two flags tell ReplaceJawScanWithReducedJawboneMeshIfRequired what to do with
            // the jaw scan after a reduced mesh is loaded; both stay false unless the branch below
            // sets one.
            bool useReducedJawboneMeshAndRemoveOriginalJawbone = false;
            bool useReducedJawboneMeshAndRemoveOriginalJaw = false;
            // Only a reduced-jawbone import outside implant planning mode, with a reduced mesh
            // file named in the planning info, can replace the jaw scan.
            if (jawbonePartType == ToothPartType.JawboneReduction && ipi.JawboneInformation.JawboneReducedMeshFilenameSpecified && !ApplicationSettings.ImplantPlanningMode)
            {
                // Setting value 0 asks the user, value 1 replaces without asking, and any other
                // value leaves both flags false so the reduced mesh is loaded next to the existing
                // parts.
                if (ApplicationSettings.ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption == 0)
                {
                    {
                        List<MultiMessageBoxItemData> items = new List<MultiMessageBoxItemData>();
                        // The dialog offers replace/remove/skip choices only when a jaw scan
                        // exists on the planned side; without one it offers just import or skip.
                        ToothPart jawScan = jaw.AllPartsOfType(ToothPartType.JawScan, (plannedJaw == JawType.UpperJaw)).FirstOrDefault();
                        if (jawScan != null)
                        {
                            items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.ImportAndReplaceOriginalJawScan"], ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.ImportAndReplaceOriginalJawScan.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["Ok.Icon"]));
                            items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.ImportAndRemoveOriginalJawScan"], ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.ImportAndRemoveOriginalJawScan.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["Ok.Icon"]));
                            items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.SkipImportAndKeepOriginalJawScan"], ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.SkipImportAndKeepOriginalJawScan.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["SkipIcon"]));
                        }
                        else
                        {
                            items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.Import"], ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.Import.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["Ok.Icon"]));
                            items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.SkipImport"], ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.SkipImport.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["SkipIcon"]));
                        }

                        string jawLang = ConfigBase.Translation[(plannedJaw == JawType.UpperJaw) ? "UpperJaw.LowerCase" : "LowerJaw.LowerCase"];
                        int autoImportOption = MultiMessageBoxMoveable.Show(ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.Title"] + " (" + jawLang + ")", ConfigBase.Translation["ImplantPlanningInformationImportManager.ImmediateLoad.ImportReducedJawboneMesh.Description"], items, MessageBoxImage.Question);
                        // Indices follow the order the items were added: with a jaw scan, 2 is the
                        // skip item; without one only two items exist, so index 1 is the skip
                        // item. Any other returned value leaves both flags false and the load
                        // still runs.
                        if (autoImportOption == 2 || (autoImportOption == 1 && jawScan == null))
                            return JawboneMeshLoadResult.Skip;

                        useReducedJawboneMeshAndRemoveOriginalJawbone = autoImportOption == 0;
                        useReducedJawboneMeshAndRemoveOriginalJaw = autoImportOption == 1;
                    }
                }
                else if (ApplicationSettings.ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption == 1)                
                    useReducedJawboneMeshAndRemoveOriginalJawbone = true;                
            }

            ToothPart loadedMesh = null;
            ToothPart manuallyLoadedMesh = null;
            // First attempt with no manually chosen mesh and the hash check active.
            JawboneMeshLoadResult loadState = LoadJawboneMesh(jaw, scene, ipi, jawbonePartType, jawSuffix, plannedJaw, out loadedMesh);
            // Repeats until a load succeeds or the user skips; when canSkip is false the skip
            // choice does not change loadState, so the dialog is shown again.
            while (loadState != JawboneMeshLoadResult.Ok)
            {
                int selectedDlgOption = ImplantPlanningInformationImportManagerGUI.ShowDialogForInvalidLoadedJawboneMesh(jawbonePartType, loadState, plannedJaw, canSkip);
                // On manual reload or skip, an already created automatic mesh is detached from the
                // scene and disposed so it cannot stay as an orphan part.
                if (loadedMesh != null)
                {
                    if (selectedDlgOption == 1 || selectedDlgOption == 2)
                    {
                        loadedMesh.RemovePart();
                        loadedMesh.Dispose();
                        loadedMesh = null;
                    }
                }

                switch (selectedDlgOption)
                {
                    // Retries with the same file but tells LoadJawboneMesh to ignore a hash
                    // mismatch, and marks the jaw as having accepted that mismatch only if the
                    // retry succeeds.
                    case 0:
                        loadState = LoadJawboneMesh(jaw, scene, ipi, jawbonePartType, jawSuffix, plannedJaw, out loadedMesh, manuallyLoadedMesh, true);
                        if (loadState == JawboneMeshLoadResult.Ok)
                            jaw.SurgicalGuideData.HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport = true;                            
                        break;

                    case 1:
                        // A mesh picked in an earlier round is discarded before the user picks
                        // another, so at most one manual mesh is held at a time.
                        if (manuallyLoadedMesh != null)
                        {
                            manuallyLoadedMesh.RemovePart();
                            manuallyLoadedMesh.Dispose();
                            manuallyLoadedMesh = null;
                        }
                        // The dialog key depends on the planning info's jaw name matching the
                        // lowercase "upperjaw" string exactly; any other value opens the lower jaw
                        // variant.
                        manuallyLoadedMesh = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw, ipi.JawThatWasUsedForPlanning.Equals(JawType.UpperJaw.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh", ConfigBase.Translation[jawbonePartType.ToString()], jawbonePartType);
                        // The manual mesh's file is hash-checked like an automatic one, so a
                        // wrongly chosen file sends the loop back to the dialog with Invalid.
                        loadState = LoadJawboneMesh(jaw, scene, ipi, jawbonePartType, jawSuffix, plannedJaw, out loadedMesh, manuallyLoadedMesh);
                        break;

                    case 2:
                        if (canSkip)
                            loadState = JawboneMeshLoadResult.Ok;
                        break;
                }
            }

            // A manually loaded part that did not end up as the adopted mesh is removed and
            // disposed here, after the loop.
            if (manuallyLoadedMesh != null && loadedMesh != manuallyLoadedMesh)
            {
                manuallyLoadedMesh.RemovePart();
                manuallyLoadedMesh.Dispose();
                manuallyLoadedMesh = null;
            }

            // Surgical guide data is updated only when a mesh was loaded and the jaw scan
            // replacement step reports true.
            if (loadedMesh != null && loadState == JawboneMeshLoadResult.Ok && ReplaceJawScanWithReducedJawboneMeshIfRequired(jaw, loadedMesh, useReducedJawboneMeshAndRemoveOriginalJawbone, useReducedJawboneMeshAndRemoveOriginalJaw))
                UpdateSurgicalGuideDataWithLoadedToothParts(jaw, loadedMesh, ipi, isDualJawGuideDesignRequested);
            
            return loadState;
        }

        /// <summary>
        /// Returns Ok both when a mesh was loaded and when there is nothing to load, so callers
        /// must check loadedMesh to tell these cases apart; Missing and Invalid are the only
        /// failure states it produces.
        /// </summary>
        private JawboneMeshLoadResult LoadJawboneMesh(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, ToothPartType jawbonePartType, string jawSuffix, JawType plannedJaw, out ToothPart loadedMesh, ToothPart manuallyLoadedMesh = null, bool hashMismatchWasAlreadyAccepted = false)
        {
            loadedMesh = null;
            // Because && binds tighter than ||, this reads as: a jawbone import without jawbone
            // information, or a reduction import without jawbone information or without a reduced
            // mesh filename, ends early with Ok.
            if (jawbonePartType == ToothPartType.Jawbone && !ipi.JawboneInformationSpecified || jawbonePartType == ToothPartType.JawboneReduction && (!ipi.JawboneInformationSpecified || !ipi.JawboneInformation.JawboneReducedMeshFilenameSpecified))
                return JawboneMeshLoadResult.Ok;

            // The mesh type string is the prefix matched in output file names, for example
            // "jawboneScanCoords" or "jawboneReductionDicomCoords".
            string meshType = jawbonePartType == ToothPartType.Jawbone ? "jawbone" : "jawboneReduction";
            // A manually chosen mesh supplies the path; otherwise the path is built from the
            // project directory once a matching output file is found.
            string jawboneMeshFilePath = manuallyLoadedMesh?.FileName;
            ImplantPlanningOutputFile dicomCoordsOutputFile = null;
            ImplantPlanningOutputFile scanCoordsOutputFile = null;

            foreach (ImplantPlanningOutputFile outputFile in ipi.ImplantPlanningOutputFileList)
            {
                // Files tagged for the other jaw are skipped; untagged files are considered for
                // either jaw.
                if (outputFile.FileName.Contains("-lowerjaw") && plannedJaw == JawType.UpperJaw)
                    continue;

                if (outputFile.FileName.Contains("-upperjaw") && plannedJaw == JawType.LowerJaw)
                    continue;

                // Only the first scan-coordinate and first DICOM-coordinate matches carrying the
                // jaw suffix are kept, and the search stops once both are found.
                if (scanCoordsOutputFile == null && outputFile.FileName.Contains(meshType + "ScanCoords") && outputFile.FileName.Contains(jawSuffix))
                    scanCoordsOutputFile = outputFile;

                if (dicomCoordsOutputFile == null && outputFile.FileName.Contains(meshType + "DicomCoords") && outputFile.FileName.Contains(jawSuffix))
                    dicomCoordsOutputFile = outputFile;

                if (scanCoordsOutputFile != null && dicomCoordsOutputFile != null)
                    break;
            }

            ImplantPlanningOutputFile jawboneMeshFileToImport = scanCoordsOutputFile;
            // Scan-coordinate output is preferred; the DICOM-coordinate file is used only when no
            // scan-coordinate file exists and the DICOM registration was performed and acceptable.
            if (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && jawboneMeshFileToImport == null)
                jawboneMeshFileToImport = dicomCoordsOutputFile;

            if (jawboneMeshFileToImport == null)
                return JawboneMeshLoadResult.Ok;

            if (jawboneMeshFilePath == null)
                jawboneMeshFilePath = Path.Combine(jaw.ProjectDir, jawboneMeshFileToImport.FileName);

            try
            {
                // A manual path that no longer exists also yields Missing.
                if (!File.Exists(jawboneMeshFilePath))
                    return JawboneMeshLoadResult.Missing;

                string sha256LoadedMesh = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(jawboneMeshFilePath));
                // The hash is compared against the value stored for the selected output file, even
                // when the mesh came from a manual pick.
                if (!hashMismatchWasAlreadyAccepted && !sha256LoadedMesh.Equals(jawboneMeshFileToImport.SHA256FileHash))
                    return JawboneMeshLoadResult.Invalid;

                // A manually loaded part is reused as is; only the automatic path creates a new
                // tooth part from the file.
                loadedMesh = manuallyLoadedMesh;
                if (loadedMesh == null)
                    loadedMesh = new ToothPart(jawbonePartType, scene, jawboneMeshFilePath);
            }
            catch (Exception ex)
            {
                // If hashing or part creation throws, loadedMesh stays null and the method falls
                // through to report Ok with no mesh.
                ErrorReporting.AddSessionEvent("Jawbone mesh file exists but no tooth part could not be generated because: " + ex.Message);
            }

            if (loadedMesh == null)
                return JawboneMeshLoadResult.Ok;

            // Jawbone parts carry the segmentation threshold, the modification flags (null when
            // not specified in the planning info) and the original file name and hash; reduced
            // parts carry only their file name.
            if (jawbonePartType == ToothPartType.Jawbone)
            {
                loadedMesh.SetMeshData_Double("AutomaticJawboneSegmentationThreshold", ipi.JawboneInformation.IsosurfaceThresholdUsedForAutomaticJawboneSegmentation);
                loadedMesh.SetMeshData_Int("AutomaticJawboneSegmentationWasManuallyModified", ipi.JawboneInformation.AutomaticJawboneSegmentationWasManuallyModifiedSpecified ? (ipi.JawboneInformation.AutomaticJawboneSegmentationWasManuallyModified.Value ? 1 : 0) : (int?)null);
                loadedMesh.SetMeshData_Int("JawboneMeshWasManuallyModified", ipi.JawboneInformation.JawboneMeshWasManuallyModifiedSpecified ? (ipi.JawboneInformation.JawboneMeshWasManuallyModified.Value ? 1 : 0) : (int?)null);
                loadedMesh.SetMeshData_String("LoadToothPartFileHash_Filename", ipi.JawboneInformation.JawboneMeshLoadedFilename);
                loadedMesh.SetMeshData_String("LoadToothPartFileHash", ipi.JawboneInformation.JawboneMeshLoadedSHA256FileHash);
                loadedMesh.SetMeshData_String("JawboneMeshFileName", ipi.JawboneInformation.JawboneMeshFilename);
            }
            else if (jawbonePartType == ToothPartType.JawboneReduction)
                loadedMesh.SetMeshData_String("JawboneMeshFileName", ipi.JawboneInformation.JawboneReducedMeshFilename);

            if (loadedMesh != null)
            {
                // The part is added to the teeth before its world matrix is changed, and the scene
                // orientation from the CT alignment is multiplied in before the optional transform
                // back into scan coordinates.
                AddToothPartToTeeth(jaw, loadedMesh, ipi);
                loadedMesh.IsAddedToViewer = true;
                if (ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified)
                    loadedMesh.MatrixToWorld *= ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);

                TransformMeshBackInScanCoordinatesIfRequested(jaw, ipi, loadedMesh);

                // The load matrix is reset to identity after all transforms, and the file hash is
                // stored again only when the application setting asks for it.
                loadedMesh.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                if (ApplicationSettings.LoadToothPartSaveHash)
                    loadedMesh.SetMeshData_HashSHAFromFile(loadedMesh.FileName, "LoadToothPartFileHash", true, false);

                SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(loadedMesh, ipi);
            }

            return JawboneMeshLoadResult.Ok;
        }

        /// <summary>
        /// Returns null for null input, string.Empty when no usable file is found, and otherwise
        /// the path of a prosthesis bottom mesh that exists on disk.
        /// </summary>
        private string GetProsthesisBottomMeshFilePath(Jaw jaw, ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || ipi == null)
                return null;

            // Each file in the project directory is read and hashed inside the filter, because a
            // file qualifies only if its hash matches a prosthesis bottom entry in the planning
            // output list.
            List<string> allStaticPlanningFiles = Directory.GetFiles(FileUtil.FileIOLongPath.MakeUNC(jaw.ProjectDir)).ToList();
            string jawSuffix = GetJawSuffixFromImplantPlanning(ipi, isDualJawGuideDesignRequested);
            List<string> prosthesisBottomFiles = allStaticPlanningFiles.FindAll(f =>
            {
                string fileName = System.IO.Path.GetFileName(f);
                string sha256LoadedMesh = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(f));
                // Name checks ignore case, while the comparison against the planning output list
                // uses case-sensitive Contains on the stored file names.
                return fileName.Contains(ipi.ProjectName, System.StringComparison.InvariantCultureIgnoreCase) &&
                fileName.Contains("dualScanExtractedProsthesisBottom", System.StringComparison.InvariantCultureIgnoreCase) &&
                fileName.Contains(jawSuffix, System.StringComparison.InvariantCultureIgnoreCase) &&
                ipi.ImplantPlanningOutputFileList.Where(e => e.SHA256FileHash.Equals(sha256LoadedMesh) && e.FileName.Contains("dualScanExtractedProsthesisBottom") && e.FileName.Contains(jawSuffix) ).Any();
            });

            if (prosthesisBottomFiles.Count > 0)
            {
                // A single match is used directly; with several, the default is the first name
                // containing "-implantplan", which can be null if none does.
                string prosthesisBottomPath = prosthesisBottomFiles.Count == 1 ? prosthesisBottomFiles[0] : prosthesisBottomFiles.FirstOrDefault(fn => fn.Contains("-implantplan"));
                // With exactly two matches outside planning mode the user chooses between the
                // planning and guide design copies; choosing the second item switches to the file
                // containing "_surgicalguide".
                if (!ApplicationSettings.ImplantPlanningMode && prosthesisBottomFiles.Count == 2)
                {
                    List<MultiMessageBoxItemData> items = new List<MultiMessageBoxItemData>();
                    MultiMessageBoxItemData fromImplantPlanningItem = new MultiMessageBoxItemData(ConfigBase.Translation["ImmediateLoad.ImportProsthesisBottomFromPlanningOrGuideDesign.FromPlanning"], string.Empty, (System.Windows.Media.ImageSource)ConfigBase.Icon["ImportedImplantPlanningInfo2.Icon"]);
                    MultiMessageBoxItemData fromGuideDesignItem = new MultiMessageBoxItemData(ConfigBase.Translation["ImmediateLoad.ImportProsthesisBottomFromPlanningOrGuideDesign.FromGuideDesign"], string.Empty, (System.Windows.Media.ImageSource)ConfigBase.Icon["SurgicalGuideDesignIcon"]);
                    items.Add(fromImplantPlanningItem);
                    items.Add(fromGuideDesignItem);
                    int userDecision = MultiMessageBoxMoveable.Show(ConfigBase.Translation["ImmediateLoad.ImportProsthesisBottomFromPlanningOrGuideDesign.Caption"], ConfigBase.Translation["ImmediateLoad.ImportProsthesisBottomFromPlanningOrGuideDesign.Description"], items, MessageBoxImage.Question);
                    if (userDecision == 1)
                        prosthesisBottomPath = prosthesisBottomFiles.FirstOrDefault(fn => fn.Contains("_surgicalguide"));
                }

                try
                {
                    // An existence failure or an exception both end in string.Empty, not null.
                    if (File.Exists(prosthesisBottomPath))
                        return prosthesisBottomPath;
                }
                catch (Exception ex)
                {
                    ErrorReporting.AddSessionEvent("Prosthesis bottom mesh file exists but no tooth part could not be generated because: " + ex.Message);                    
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Panoramic curve and jaw plane import must succeed first; an inconsistency in either
        /// shows a notification and returns before any other planning data is changed.
        /// </summary>
        public ImportStates UpdateImplantPlanningData(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            if (jaw == null || scene == null || jaw.ImplantPlanningData == null || ipi == null)
                return ImportStates.SkipImportBecauseOfInconsistency;

            ImportStates resImportCurve = ImportPanoramicCurve(jaw, scene, ipi);
            if (resImportCurve == ImportStates.SkipImportBecauseOfInconsistency)
            {
                ImplantPlanningInformationImportManagerGUI.ShowNotificationAboutMissingPanoramicCurveInformation();
                return resImportCurve;
            }

            ImportStates resImportJawPlane = ImportJawPlaneInformation(jaw, scene, ipi);
            if (resImportJawPlane == ImportStates.SkipImportBecauseOfInconsistency)
            {
                ImplantPlanningInformationImportManagerGUI.ShowNotificationAboutMissingJawPlaneInformation();
                return resImportJawPlane;
            }

            // Bone reduction masks are imported without checking a result, before the jaw
            // selection is set.
            ImportBoneReductionMaskInformations(jaw, ipi);

            // An explicit user choice in the planning info wins; otherwise the choice is derived
            // from the planning jaw only for two-jaw planning or dual-jaw origin, and left as is
            // in other cases.
            if (ipi.UserDecidedToPlanOnUpperJawSpecified)
                jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw = ipi.UserDecidedToPlanOnUpperJaw;
            else if (ImplantPlanningHelper.IsImplantPlanningInLowerAndUpperJaw(jaw) || ipi.OriginatesFromDualJawCase.GetValueOrDefault(false))
                jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw = ipi.JawThatWasUsedForPlanning.ToLowerInvariant().Equals(JawType.UpperJaw.ToString().ToLowerInvariant());

            // A dual-jaw guide design overrides any jaw chosen above and clears the upper-jaw
            // decision; a planning jaw name matching neither jaw leaves SelectedJawForPlanning
            // unchanged.
            if (isDualJawGuideDesignRequested)
            {
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.DualJaw;
                jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw = null;
            }
            else if (ipi.JawThatWasUsedForPlanning.ToLowerInvariant().Equals(JawType.LowerJaw.ToString().ToLowerInvariant()))
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.LowerJaw;
            else if (ipi.JawThatWasUsedForPlanning.ToLowerInvariant().Equals(JawType.UpperJaw.ToString().ToLowerInvariant()))
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.UpperJaw;

            // A DICOM series is recorded only once; when it is already listed, the image UIDs are
            // not replaced either.
            if (ipi.DicomInformation.SeriesInstanceUIDSpecified && ipi.DicomInformation.SOPInstanceUIDSpecified && !jaw.ImplantPlanningData.UsedDicomSeriesUID.Contains(ipi.DicomInformation.SeriesInstanceUID))
            {
                jaw.ImplantPlanningData.UsedDicomSeriesUID.Add(ipi.DicomInformation.SeriesInstanceUID);
                jaw.ImplantPlanningData.DicomSeriesImageUIDs = ipi.DicomInformation.SOPInstanceUIDs;
            }
            if (ipi.DicomInformation.DicomHashValueSpecified)
                jaw.ImplantPlanningData.DicomHeadScanFullHash = ipi.DicomInformation.DicomHashValue;

            // Safety distances can only shrink on import: for example a current 2.0 and an
            // imported 1.5 give 1.5. Without an anchor-pin value in the planning info, the
            // anchor-pin distance is reset to the initial setting instead.
            if (ipi.SafetyDistanceSpecified)
            {
                 jaw.ImplantPlanningData.SafetyDistanceInvasiveParts = Math.Min(jaw.ImplantPlanningData.SafetyDistanceInvasiveParts, ipi.SafetyDistance);
                jaw.ImplantPlanningData.SafetyDistanceAnchorPins = ipi.SafetyDistanceAnchorPinsSpecified ? Math.Min(jaw.ImplantPlanningData.SafetyDistanceAnchorPins, ipi.SafetyDistanceAnchorPins) : ApplicationSettingsProviderImplantPlanning.Instance.ImplantPlanningInitialSafetyDistanceAnchorPins;
            }
            // Set on the shared helper after every successful update; it is not cleared anywhere
            // in this code.
            ImplantPlanningHelper.DisallowOpeningOfSecondaryViews = true;
            return ImportStates.ProceedWithImport;
        }

        /// <summary>
        /// Returns the transformation of the first available registration object whose checksum
        /// equals the one used for registration, or identity when there is no match or no planning
        /// info.
        /// </summary>
        private Matrix4 GetTransformationOfRegistrationObjectUsedForPlanning(ImplantPlanningInfo ipi)
        {
            if (ipi != null)
            {
                string registrationObjectSHAUsedForRegistraion = ipi.DicomRegistrationInformation.RegistrationObjectChecksumUsedForRegistration;
                foreach (DicomRegistrationObjectInformation info in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                {
                    if (info.RegistrationObjectChecksum.Equals(registrationObjectSHAUsedForRegistraion))
                        return info.TransformationAppliedToOriginalMesh;
                }
            }
            return Matrix4.Identity;
        }

        /// <summary>
        /// Returns without changes for any null argument or when the tooth has no surgical guide
        /// configuration.
        /// </summary>
        private void AddKitAndSleevePartsFromImplantPlanningInfoToScene(Tooth toothInJaw, Jaw jaw, Scene scene, ImportedImplantLibraryState configState, ImplantPlanningInfo ipi, ImplantInfo implantInfo)
        {
            if (toothInJaw == null || jaw == null || scene == null || configState == null || ipi == null || implantInfo == null)
                return;

            SurgicalGuideConfiguration surgicalGuideConfiguration = toothInJaw.SurgicalGuideConfiguration;
            if (surgicalGuideConfiguration == null)
                return;

            // Loading is attempted only when a sleeve and a kit were planned and either the sleeve
            // has no drill protocol or a drill protocol was also planned.
            bool forcedSleeveKitLoading = configState.PlannedSleeve != null && configState.PlannedKit != null && (!configState.PlannedSleeve.HasDrillProtocol.GetValueOrDefault(false) || configState.PlannedDrillProtocol != null);
            if (forcedSleeveKitLoading)
            {
                try
                {
                    // The sleeve axis from the planning info is mapped with the registration
                    // object's transformation before being passed to the sleeve loaders.
                    Vec3 sleeveRotationVectorInScanCoordinates = GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(implantInfo.SleeveAndKitInformation.SleeveAxisSleeveOrientationInScanCoordinates);
                    configState.PlannedKit.LoadToTooth(scene, toothInJaw);
                    // Sleeves without a drill protocol are placed from the stored position, offset
                    // and rotation; sleeves with one are loaded through the full drill protocol
                    // with kit and implant configuration.
                    if (configState.PlannedSleeve?.HasDrillProtocol.GetValueOrDefault(false) != true)
                        configState.PlannedSleeve.LoadSleeveToTooth(toothInJaw, implantInfo.SleeveAndKitInformation.SleevePosition, implantInfo.SleeveAndKitInformation.SleeveOffset, implantInfo.SleeveAndKitInformation.SleeveRotation, null, sleeveRotationVectorInScanCoordinates);
                    else
                        configState.PlannedSleeve.LoadSleeveFullDrillProtocolToTooth(toothInJaw, configState.PlannedKit.KitKeyword, configState.PlannedImplantConfig, configState.PlannedDrillProtocol, implantInfo.SleeveAndKitInformation.SleeveRotation, null, sleeveRotationVectorInScanCoordinates);
                    configState.PlannedDrillProtocol?.LoadToTooth(toothInJaw);
                }
                catch (UnsignedLibraryException)
                {
                    // Any exception during loading, including an unsigned library, disables the
                    // import for this tooth and leads to the cleanup below.
                    forcedSleeveKitLoading = false;
                }
                catch(Exception)
                {
                    forcedSleeveKitLoading = false;
                }
            }

            // Even after a load without exceptions, the import counts as failed if no sleeve part
            // exists, no kit data is set, or a drill protocol was expected but none is attached.
            if (toothInJaw[ToothPartType.Sleeve] == null || surgicalGuideConfiguration.SurgicalKitData == null || (!string.IsNullOrEmpty(configState.PlannedDrillProtocolCAMDescriptor) && surgicalGuideConfiguration.DrillProtocol == null))
                forcedSleeveKitLoading = false;

            bool importedSleeveDiffersFromPlannedSleeveButUseAnyway = false;
            // On failure every kit, sleeve and drill protocol part is removed, so the tooth is
            // left without a partial set.
            if (!forcedSleeveKitLoading)
            {
                surgicalGuideConfiguration.SurgicalKitData?.RemoveFromTooth(toothInJaw);
                surgicalGuideConfiguration.Sleeve?.RemoveFromTooth();
                surgicalGuideConfiguration.DrillProtocol?.RemoveFromTooth();
                return;
            }
            else if(surgicalGuideConfiguration.Sleeve.IsSigned)
            {
                if (!IsImportedSleeveAtSamePositionAsInPlanning(toothInJaw, ipi, implantInfo))
                {
                    if (ImplantPlanningInformationImportManagerGUI.ShowWarningAboutInequalityBetweenLoadedAndPlannedSleevePosition(toothInJaw, configState.PlannedSleeveDescriptor) == 1)
                    {
                        surgicalGuideConfiguration.SurgicalKitData?.RemoveFromTooth(toothInJaw);
                        surgicalGuideConfiguration.Sleeve?.RemoveFromTooth();
                        surgicalGuideConfiguration.DrillProtocol?.RemoveFromTooth();
                        return;
                    }
                    else
                        importedSleeveDiffersFromPlannedSleeveButUseAnyway = true;
                }
            }

            // The configuration is stored only on the first import for a tooth, so later imports
            // do not overwrite the recorded original planned state.
            if (!jaw.SurgicalGuideData.OriginalPlannedAndImportedSurgicalGuideConfigurations.ContainsKey(toothInJaw))
            {
                SurgicalGuideConfigurationAfterImplantPlanningInformationImport originalSurgicalGuideConfiguration = new SurgicalGuideConfigurationAfterImplantPlanningInformationImport();
                originalSurgicalGuideConfiguration.SleeveKeyword = surgicalGuideConfiguration.Sleeve.SleeveKeyword;
                if (surgicalGuideConfiguration.Sleeve.SleeveInnerRadiusKeywordSpecified)
                    originalSurgicalGuideConfiguration.SleeveTypeKeyword = surgicalGuideConfiguration.Sleeve.SleeveInnerRadiusKeyword;
                if (surgicalGuideConfiguration.Sleeve.SleeveHeightKeywordSpecified)
                    originalSurgicalGuideConfiguration.SleeveSubTypeKeyword = surgicalGuideConfiguration.Sleeve.SleeveHeightKeyword;
                if (surgicalGuideConfiguration.Sleeve.ManualRotationAngle.HasValue)
                    originalSurgicalGuideConfiguration.SleeveManualRotationAngle = surgicalGuideConfiguration.Sleeve.ManualRotationAngle.Value;
                if (surgicalGuideConfiguration.Sleeve.PositionOffset.HasValue)
                    originalSurgicalGuideConfiguration.SleevePositionOffset = surgicalGuideConfiguration.Sleeve.PositionOffset.Value;
           
                // The drill protocol descriptor is recorded only when a drill protocol object was
                // planned.
                originalSurgicalGuideConfiguration.KitKeyword = surgicalGuideConfiguration.SurgicalKitData.KitKeyword;
                if (configState.PlannedDrillProtocol != null)
                    originalSurgicalGuideConfiguration.DrillProtocolCAMDescriptor = configState.PlannedDrillProtocolCAMDescriptor;

                originalSurgicalGuideConfiguration.ImportedSleeveDiffersFromPlannedSleeveButUseAnyway = importedSleeveDiffersFromPlannedSleeveButUseAnyway;
                jaw.SurgicalGuideData.OriginalPlannedAndImportedSurgicalGuideConfigurations[toothInJaw] = originalSurgicalGuideConfiguration;
            }
        }

        #endregion
    }
}
