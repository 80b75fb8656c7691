/*
 * Writes modified scan-data parts back to disk after editing or jaw registration, either in place
 * or as tagged copies. The public entry point filters the parts. If no file-name tag is
 * configured, it asks the user and resaves each part under its current name; otherwise it writes
 * each part to a new tagged file without asking. Each per-part resave runs a chain of steps: gate
 * checks, file-name rewriting, choice of matrix, the save itself, metadata updates on the part, a
 * jaw tilt-matrix reset and optional deletion of the old file. Message boxes, file existence and
 * deletion, and mesh writing all go through three replaceable properties.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Services.UI;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DentalHelperLib.Service
{
    public class ResaveScandataService : IResaveScandataService
    {

        /// <summary>
        /// These three properties carry the message boxes, file existence and deletion checks, and
        /// mesh writing used by the methods below; assigning other implementations changes those
        /// effects everywhere in the class.
        /// </summary>
        internal IUIMessagingService UI { get; set; } = new UIWindowsMessagingService();
        internal ISystemIOProvider IO { get; set; } = new SystemIOProvider();
        internal ISaveViewerObjectService ViewerObjectIO { get; set; } = new SaveViewerObjectService();

        public bool? ResaveScanDataEditorIfRequired(string Title, List<ToothPart> modifiedPartsByThisProcessor)
        {
            // The modified list serves as both the part list and the modified list.
            return ResaveScanDataEditorIfRequired(modifiedPartsByThisProcessor, Title, modifiedPartsByThisProcessor);
        }

        /// <summary>
        /// Returns true when every relevant part was written. Returns false when the user chose
        /// Cancel at either prompt. Returns null when nothing was relevant, the user declined, or
        /// errors were reported and acknowledged with OK.
        /// </summary>
        public bool? ResaveScanDataEditorIfRequired(List<ToothPart> toothParts, string Title, List<ToothPart> modifiedPartsByThisProcessor)
        {
            // Only scan-data parts that name a real file are considered; a null list would throw
            // here.
            var modifiedParts = FilterRelevantParts(modifiedPartsByThisProcessor);

            if (modifiedParts == null || modifiedParts.Count == 0)
                return null;

            // An empty tag selects the interactive in-place resave; any other tag writes copies
            // with the tag appended to the file name and asks nothing.
            string tag = ApplicationSettings.FreeformAndEditScandataResaveToFileAddFileNameTag;
            string errorResultToothParts = "";

            if (string.IsNullOrEmpty(tag))
            {
                PromptResult result = UI.ShowMessageBox(ConfigBase.Translation["AskToSaveModifiedScanDataFileQuestion"], Title, PromptOption.YesNoCancel, PromptImage.AskYesNoCancel);
                if (result == PromptResult.Cancel) return false;
                // No, or any result other than Yes and Cancel, leaves the files untouched and
                // returns null.
                if (result != PromptResult.Yes) return null;

                // Failures come back as newline-separated part names; an empty string means every
                // part was saved.
                errorResultToothParts = ReSaveIfUnregisteredToRegistered(modifiedParts);
            }
            else
            {
                errorResultToothParts = SaveWithModifiedFilename(modifiedParts, tag);
            }

            if (!string.IsNullOrEmpty(errorResultToothParts))
            {
                // The message lists the failing parts after the translated header; Cancel turns
                // the result into false and OK into null.
                return (UI.ShowMessageBox(ConfigBase.Translation["ErrorWritingFile"] + errorResultToothParts, Title, PromptOption.OkCancel, PromptImage.Error) == PromptResult.Cancel) ? false : (bool?)null;
            }

            return true;
        }

        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectRequiredFlag)
        {
            // Shorthand that also resaves files whose names lack the unregistered suffix.
            return ReSaveFileIfUnregisteredToRegistered(tp, ignoreTiltProjectRequiredFlag, true);
        }

        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectRequiredFlag, bool also_resave_files_without_unregisted_in_filename)
        {

            // The force flag comes from settings here. In-place saving is off, so the suffix may
            // be stripped from the file name and the part is saved with an identity matrix.
            bool forceEvenIfNotRegistered = ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_ForceAll;
            return ReSaveFileIfUnregisteredToRegistered(
                tp, ignoreTiltProjectRequiredFlag, also_resave_files_without_unregisted_in_filename, forceEvenIfNotRegistered,
                false, false);
        }

        /// <summary>
        /// Returns true only after a successful save. The steps run in a fixed order: gate checks,
        /// new file name, matrix, save, then on success metadata, tilt-matrix reset, optional
        /// deletion of the old file and finally the FileName update. With dontChangeFileNameAtAll
        /// the current file is overwritten in place.
        /// </summary>
        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectFlag, bool also_resave_files_without_unregisted_in_filename, bool forceEvenIfNotRegistered, bool dontChangeFileNameAtAll, bool prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
        {
            if (!CheckPartAllowedForResave(tp, ignoreTiltProjectFlag, forceEvenIfNotRegistered))
                return false;

            string fnameCurrent = tp.FileName;
            string fnameNew = fnameCurrent;

            if (!dontChangeFileNameAtAll && !RemoveUnregisteredFromFileNameIfRequired(tp, forceEvenIfNotRegistered, also_resave_files_without_unregisted_in_filename, ignoreTiltProjectFlag, ref fnameNew))
                return false;

            // The preference is passed by reference because a choice stored on the part by an
            // earlier in-place resave overrides it; SetMetadata below records the possibly changed
            // value.
            Matrix4 tmToUse = DetermineMatrixForResave(tp, dontChangeFileNameAtAll, ref prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll);

            var retval = ViewerObjectIO.SaveToFile(tp, MeshFileFormat.UseExtension, fnameNew, tmToUse);
            if (retval == RetVal.eOK)
            {
                ErrorReporting.AddSessionEvent($"ReSaveFileIfUnregisteredToRegisteredDone(Name={tp.Name}, FileName={fnameNew})");
                // The matrix choice is recorded only for in-place saves; passing null leaves any
                // stored choice alone.
                SetMetadata(tp, fnameNew, dontChangeFileNameAtAll ? (bool?)prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll : null);

                // Must follow SetMetadata, because it reads the LoadToothPartMatrix that
                // SetMetadata has just rewritten.
                ResetTiltProjectMatrixIfNecesarry(tp);

                // Deleting the old file applies only when the name may have changed; the old name
                // is still in fnameCurrent here.
                if (!dontChangeFileNameAtAll && ApplicationSettings.JawRegistrationProcessorDeleteUnregisteredFiles)
                    ClearUnregisteredFileFile(tp, fnameNew, fnameCurrent);

                // Updated last so that the earlier steps still see the previous name.
                tp.FileName = fnameNew;
                return true;
            }

            // A failed save leaves the part unchanged; only a session event records it.
            ErrorReporting.AddSessionEvent($"ReSaveFileIfUnregisteredToRegisteredFailed(Name={tp.Name}, FileName={fnameNew}, RetVal={retval})");
            return false;

        }

        private List<ToothPart> FilterRelevantParts(List<ToothPart> modifiedPartsByThisProcessor)
        {
            // The literal "uninitialized_string" is treated like a missing file name throughout
            // this class.
            return modifiedPartsByThisProcessor.Where(tp =>
                ToothPartTypeCollection.ScanData.Contains(tp.PartType) &&
                !string.IsNullOrEmpty(tp.FileName) && tp.FileName != "uninitialized_string").ToList();
        }

        /// <summary>
        /// Resaves each part in place with the registration and tilt checks relaxed. The configured
        /// preference decides whether the load matrix is reapplied, unless the part already stores
        /// its own choice.
        /// </summary>
        private string ReSaveIfUnregisteredToRegistered(List<ToothPart> modifiedParts)
        {
            string errorResultToothParts = "";

            foreach (var tpM in modifiedParts)
            {
                if (!ReSaveFileIfUnregisteredToRegistered(tpM, ignoreTiltProjectFlag: true, also_resave_files_without_unregisted_in_filename: true, forceEvenIfNotRegistered: true, dontChangeFileNameAtAll: true, prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll: ApplicationSettings.FreeformAndEditScandataResaveToFilePrefereOriginalTransformation))
                    errorResultToothParts += tpM.Name + Environment.NewLine;
            }

            return errorResultToothParts;
        }

        private string SaveWithModifiedFilename(List<ToothPart> modifiedParts, string tag)
        {
            string errorResultToothParts = "";

            foreach (var tpS in modifiedParts)
            {
                string fname = tpS.FileName;
                if (string.IsNullOrWhiteSpace(fname) || fname == "uninitialized_string") continue;

                string ext = Path.GetExtension(tpS.FileName);
                // The extension becomes the configured crypto save extension when customer output
                // is encrypted. It also does so when a crypto extension is configured and either
                // encryption is forced or the part is confidential.
                if (Viewer.CustomerOutputEncrypted || (!string.IsNullOrWhiteSpace(ApplicationSettings.CryptoMeshSaveExtension) && (ApplicationSettings.FreeformAndEditScandataResaveToFileForceEncryptedOutput || tpS.IsConfidential)))
                {
                    ext = ApplicationSettings.CryptoMeshSaveExtension;
                }

                string newFname = null;
                try
                {
                    // Falls back from the load matrix to the project reader's identity matrix. A
                    // missing, zero or infinite result becomes identity, and its inverse is what
                    // gets written.
                    Matrix4 matrix = tpS.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tpS.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Zero;
                    if (matrix.isInfinity || matrix.isZero) matrix = Matrix4.Identity;

                    newFname = Path.GetDirectoryName(tpS.FileName) + "\\" + Path.GetFileNameWithoutExtension(tpS.FileName) + tag + ext;

                    // Any existing file under the target name is removed before the save.
                    if (IO.Exists(newFname))
                        IO.Delete(newFname);

                    // With production events enabled, listeners get status 0 before the save, then
                    // -1 on failure or 0 again after success.
                    if (ApplicationSettings.FreeformAndEditScandataResaveToFileRaiseForProductionEvent)
                        tpS.RaiseOnSaveToFileForProductionEvent(tpS, tpS, newFname, 0);

                    var retval = ViewerObjectIO.SaveToFile(tpS, MeshFileFormat.UseExtension, newFname, matrix.Inverse());

                    if (retval != RetVal.eOK)
                    {
                        ErrorReporting.AddSessionEvent($"SaveWithModifiedFilenameFailed(Name={tpS.Name}, FileName={newFname}, RetVal={retval})");
                        if (ApplicationSettings.FreeformAndEditScandataResaveToFileRaiseForProductionEvent)
                            tpS.RaiseOnSaveToFileForProductionEvent(tpS, tpS, newFname, -1);
                        // Throwing sends the failure through the same catch block as file errors,
                        // so it is logged and listed the same way.
                        throw new Exception("SaveToFile returned " + retval.ToString());
                    }

                    ErrorReporting.AddSessionEvent($"SaveWithModifiedFilenameDone(Name={tpS.Name}, FileName={newFname})");
                    if (ApplicationSettings.FreeformAndEditScandataResaveToFileRaiseForProductionEvent)
                        tpS.RaiseOnSaveToFileForProductionEvent(tpS, tpS, newFname, 0);
                }
                catch (Exception ex)
                {
                    // newFname is still null if the exception came before the name was built,
                    // hence the fallback to an empty string.
                    ErrorReporting.HandleException(new Exception("SaveScanDataErrorWritingFile:" + (newFname ?? ""), ex), true);
                    errorResultToothParts += tpS.Name + "(" + newFname + ") " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex) + Environment.NewLine;
                }
            }

            return errorResultToothParts;
        }

        /// <summary>
        /// Gate for per-part resaves. Each check returns false on the first failing condition, and
        /// several log a session event naming the cause; nothing on the part or its files is
        /// changed here.
        /// </summary>
        private bool CheckPartAllowedForResave(ToothPart tp, bool ignoreTiltProjectFlag, bool forceEvenIfNotRegistered)
        {
            if (Viewer.CustomerDisableOutputWriting) return false;
            // Rejects missing parts or files, parts whose registration state is unknown unless
            // forced, and any part touched by the add/remove mesh processor.
            if (tp == null || tp.FileName == null || tp.FileName == "uninitialized_string" || !IO.Exists(tp.FileName) ||
                (!tp.IsUnregistered.HasValue && !forceEvenIfNotRegistered) ||
                tp.GetProcessorsUsed("DentalProcessors.AddRemoveMeshProcessor")) return false;

            // Without force, the part must have gone through jaw registration or additional-scan
            // registration.
            if (!forceEvenIfNotRegistered && !tp.GetProcessorsUsed("DentalProcessors.JawRegistrationProcessor") && !tp.GetProcessorsUsed("DentalProcessors.AdditionalScanRegistrationProcessor"))
                return false;

            // Unless the tilt flag is ignored, the part needs a tooth and a jaw, and the jaw must
            // not require a tilt project.
            if (!ignoreTiltProjectFlag && (tp.Tooth == null || tp.Tooth.Jaw == null || tp.Tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))) return false;

            // When general resaving is off, a resave is still allowed if the all-healthy setting
            // is on and every tooth in a non-empty jaw has a type from the
            // teeth-without-reconstruction set, None or FrameworkWithFacing. With the
            // partial-framework setting, a single FrameworkWithFacing tooth makes allOkay true
            // even if other teeth failed.
            if (!ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles)
            {
                if (!ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_InAllHealthyCase || tp.Tooth == null || tp.Tooth.Jaw == null) return false;
                bool allOkay = tp.Tooth.Jaw.Teeth.Count > 0;
                var okayReconTypes = ReconstructionTypeCollection.TeethWithoutReconstruction.Join(new ReconstructionTypeCollection(ReconstructionType.None, ReconstructionType.FrameworkWithFacing));
                foreach (Tooth tth in tp.Tooth.Jaw.Teeth)
                {
                    if (!okayReconTypes.Contains(tth.ReconstructionType)) { allOkay = false; break; }
                }
                if (ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_InPartialFrameworkCase)
                {
                    foreach (Tooth tth in tp.Tooth.Jaw.Teeth)
                    {
                        if (tth.ReconstructionType == ReconstructionType.FrameworkWithFacing) allOkay = true;
                    }
                }
                if (!allOkay) return false;
            }

            // With encrypted customer output, a source that already has a crypto load, save or
            // point-cloud extension is not resaved; the comparison ignores case and skips
            // extensions that are null.
            string ext = Path.GetExtension(tp.FileName);
            if (Viewer.CustomerOutputEncrypted &&
                ((DentalBaseNatives.CryptoMeshLoadExtension != null && string.Equals(ext, DentalBaseNatives.CryptoMeshLoadExtension, StringComparison.InvariantCultureIgnoreCase)) ||
                 (DentalBaseNatives.CryptoMeshSaveExtension != null && string.Equals(ext, DentalBaseNatives.CryptoMeshSaveExtension, StringComparison.InvariantCultureIgnoreCase)) ||
                 (DentalBaseNatives.CryptoPointCloudWithNormalsExtension != null && string.Equals(ext, DentalBaseNatives.CryptoPointCloudWithNormalsExtension, StringComparison.InvariantCultureIgnoreCase)))) return false;

            if (ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_NeverWithImplantPositionOrImplantReference && tp.Tooth != null)
            {
                // Teeth come from the jaw when there is one, else from the part; any tooth with an
                // implant position or implant reference file blocks the resave.
                foreach (Tooth tthM in tp.Tooth.Jaw != null ? tp.Tooth.Jaw.Teeth : tp.Teeth)
                {
                    if (tthM.DentalProjectImplantPositionFile != null && tthM.DentalProjectImplantPositionFile.Value.Value != null)
                    {
                        ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered canceled because of DentalProjectImplantPositionFile");
                        return false;
                    }
                    if (tthM.DentalProjectImplantReferenceFile != null && tthM.DentalProjectImplantReferenceFile.Value.Value != null)
                    {
                        ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered canceled because of DentalProjectImplantReferenceFile");
                        return false;
                    }
                }
            }

            if (ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_NeverWithMarginFiles && tp.Tooth != null)
            {
                // The same rule applied to margin files.
                foreach (Tooth tthM in tp.Tooth.Jaw != null ? tp.Tooth.Jaw.Teeth : tp.Teeth)
                {
                    if (tthM.DentalProjectMarginFile != null && tthM.DentalProjectMarginFile.Value.Value != null)
                    {
                        ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered canceled because of DentalProjectMarginFile");
                        return false;
                    }
                }
            }

            // For implant reference parts, a nonzero ImplantReference_Available_ value for any
            // tooth blocks the resave. For scan-abutment parts the value is read from the part
            // itself; for registration objects it is read from each tooth's precise implant
            // reference part.
            if (tp.PartType == ToothPartType.ScanAbutmentScanPreciseImplantReference)
            {
                foreach (Tooth tthM in tp.Teeth)
                {
                    if (tp.GetMeshData_Int("ImplantReference_Available_" + tthM.ToothNumber).GetValueOrDefault(0) != 0)
                    {
                        ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered canceled because of ScanAbutmentScanPreciseImplantReference");
                        return false;
                    }
                }
            }
            else if (tp.PartType == ToothPartType.ImplantReferenceObjectForRegistration)
            {
                foreach (Tooth tthM in tp.Teeth)
                {
                    ToothPart implantReferenceToothPart = tthM[ToothPartType.ScanAbutmentScanPreciseImplantReference];
                    if (implantReferenceToothPart != null && implantReferenceToothPart.GetMeshData_Int("ImplantReference_Available_" + tthM.ToothNumber).GetValueOrDefault(0) != 0)
                    {
                        ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered canceled because of ImplantReferenceObjectForRegistration");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Strips a trailing -unregistered or -preregistered from fnameNew, checked
        /// case-insensitively, e.g. C:\scans\lower-Unregistered.stl becomes C:\scans\lower.stl. If
        /// neither suffix is present, the name is kept and the method decides whether the part may
        /// still be resaved under that same name.
        /// </summary>
        private bool RemoveUnregisteredFromFileNameIfRequired(ToothPart tp, bool forceEvenIfNotRegistered, bool also_resave_files_without_unregisted_in_filename, bool ignoreTiltProjectFlag, ref string fnameNew)
        {
            string fname_without_ext = Path.GetFileNameWithoutExtension(fnameNew);
            string fname_ext = Path.GetExtension(fnameNew);

            if (fname_without_ext.ToLowerInvariant().EndsWith("-unregistered"))
                fnameNew = Path.GetDirectoryName(fnameNew) + "\\" + fname_without_ext.Substring(0, fname_without_ext.Length - "-unregistered".Length) + fname_ext;
            else if (fname_without_ext.ToLowerInvariant().EndsWith("-preregistered"))
                fnameNew = Path.GetDirectoryName(fnameNew) + "\\" + fname_without_ext.Substring(0, fname_without_ext.Length - "-preregistered".Length) + fname_ext;
            else
            {
                // Without force, the part must be known to be registered (IsUnregistered false)
                // and must belong to a tooth. With force, only a known unregistered state, a
                // missing tooth or a required tilt project blocks it.
                if (!forceEvenIfNotRegistered && (!tp.IsUnregistered.HasValue || tp.IsUnregistered.Value || tp.Tooth == null || (!ignoreTiltProjectFlag && tp.Tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))))
                    return false;
                if (forceEvenIfNotRegistered && (tp.IsUnregistered.GetValueOrDefault(false) || tp.Tooth == null || (!ignoreTiltProjectFlag && tp.Tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))))
                    return false;

                // When suffix-less resaving is not wanted, or the part was already resaved once,
                // the name is accepted only if a sibling -unregistered or -preregistered file
                // exists beside it.
                if (!also_resave_files_without_unregisted_in_filename || tp.IsUnregisteredReSaveFileDoneOnce.GetValueOrDefault(false))
                {
                    string fnameUnregistered = Path.GetDirectoryName(fnameNew) + "\\" + fname_without_ext + "-unregistered" + fname_ext;
                    string fnamePreregistered = Path.GetDirectoryName(fnameNew) + "\\" + fname_without_ext + "-preregistered" + fname_ext;

                    if (!IO.Exists(fnameUnregistered) && !IO.Exists(fnamePreregistered)) return false;
                }
            }
            // True means fnameNew is ready to be written; it may equal the current name.
            return true;
        }

        /// <summary>
        /// Applies only to jaw scan data. The jaw's tilt matrix is reset to identity when both
        /// matrices are usable and either the part's load-times-world matrix almost equals the tilt
        /// matrix, or no other precise prep scan in the jaw is still unregistered with a nonzero
        /// load matrix.
        /// </summary>
        private void ResetTiltProjectMatrixIfNecesarry(ToothPart tp)
        {
            Jaw jaw = tp.Jaw;
            if (jaw != null && ToothPartTypeCollection.ScanDataOfJaw.Contains(tp.PartType))
            {
                Matrix4 tmReference = jaw.TiltProjectMatrix;
                Matrix4 tmOtherTooth = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero) * tp.MatrixToWorld;
                bool resetJawRel = false;
                if (!tmOtherTooth.isNaN_Or_Infinity && !tmOtherTooth.isZero && !tmReference.isNaN_Or_Infinity && !tmReference.isZero)
                {
                    bool otherPartIsRegistered = true;
                    foreach (ToothPart otherPart in jaw.AllPartsOfTypes(ToothPartTypeCollection.ScanDataOfJaw))
                    {
                        // Any other ScanPrepPreciseFirst or ScanPrepPreciseSecond part that still
                        // has a nonzero load matrix and is marked unregistered keeps the tilt
                        // matrix, unless the almost-equal test below succeeds.
                        if (otherPart.PartType == ToothPartType.ScanPrepPreciseFirst || otherPart.PartType == ToothPartType.ScanPrepPreciseSecond)
                        {
                            if (!ReferenceEquals(otherPart, tp) && !(otherPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero).isZero && otherPart.IsUnregistered.GetValueOrDefault(false))
                            {
                                otherPartIsRegistered = false;
                                break;
                            }
                        }
                    }

                    if (tmReference.isAlmostEqual(tmOtherTooth) || otherPartIsRegistered)
                        resetJawRel = true;

                    if (resetJawRel)
                        jaw.TiltProjectMatrix = Matrix4.Identity;
                }
            }
        }

        /// <summary>
        /// Runs three updates in order: fold the current load matrix into the cumulative one,
        /// record the in-place matrix choice, then replace the load matrix. The cumulative step
        /// must come first because it reads the old load matrix.
        /// </summary>
        private void SetMetadata(ToothPart tp, string fnameNew, bool? prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
        {
            // Example: with no cumulative value and load matrix M, the cumulative matrix becomes
            // Identity * M = M; a later resave with load matrix N gives M * N.
            tp.SetMeshData_Matrix4("LoadToothPartMatrixCumulative", (tp.GetMeshData_Matrix4("LoadToothPartMatrixCumulative") ?? Matrix4.Identity) * (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Identity));

            // Stored as 1 or 0 so that DetermineMatrixForResave reuses the same choice on later
            // in-place resaves.
            if (prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll.HasValue)
                tp.SetMeshData_Int("ReSaveFileIfUnregisteredToRegistered_saveWithLoadToothPartMatrix", prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll.Value ? 1 : 0);

            // After saving, the load matrix is identity for parts with an identity world transform
            // and the part's from-world matrix otherwise.
            if (tp.MatrixToWorld.isIdentity)
                tp.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
            else
                tp.SetMeshData_Matrix4("LoadToothPartMatrix", tp.MatrixFromWorld);

            ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered done for file " + fnameNew);

            // The file hash is refreshed from the newly written file when hashing is enabled or
            // the part already carries a hash.
            if (ApplicationSettings.LoadToothPartSaveHash || tp.GetMeshData_String("LoadToothPartFileHash") != null)
                tp.SetMeshData_HashSHAFromFile_LoadToothPartFileHash(fnameNew, null, null);
        }

        /// <summary>
        /// The done-once flag is set before any check, so later name checks require a sibling
        /// suffixed file even if nothing is deleted here. A file equal to the new name is never
        /// deleted, since it is the one just written.
        /// </summary>
        private void ClearUnregisteredFileFile(ToothPart tp, string fnameNew, string fnameUnregistered)
        {
            tp.IsUnregisteredReSaveFileDoneOnce = true;
            if (!IO.Exists(fnameUnregistered) || fnameUnregistered == fnameNew) return;

            try
            {
                IO.Delete(fnameUnregistered);
            }
            catch (Exception)
            {
                // A failed deletion only shows a message; the resave itself still counts as
                // successful.
                UI.ShowMessageBox(ConfigBase.Translation["ErrorDeletingLegacyFile"] + " : " + fnameUnregistered);
            }
        }

        /// <summary>
        /// Renamed saves always use identity. For in-place saves, a choice stored on the part
        /// overrides the caller's preference and is passed back through the ref parameter; a trace
        /// assertion fires if the two differ. When the load matrix is reapplied, its inverse is
        /// used, or identity if it is missing, zero or infinite.
        /// </summary>
        private Matrix4 DetermineMatrixForResave(ToothPart tp, bool dontChangeFileNameAtAll, ref bool prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
        {
            Matrix4 tmToUse = Matrix4.Identity;
            if (!dontChangeFileNameAtAll) return tmToUse;

            int? saveWithLoadToothPartMatrix = tp.GetMeshData_Int("ReSaveFileIfUnregisteredToRegistered_saveWithLoadToothPartMatrix");
            if (saveWithLoadToothPartMatrix.HasValue)
            {
                bool bsaveWithLoadToothPartMatrix = saveWithLoadToothPartMatrix.Value > 0;
                if (bsaveWithLoadToothPartMatrix != prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
                    UI.TraceAssert("Is it really intentional to resave the same part with different matrices?");
                prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll = bsaveWithLoadToothPartMatrix;
            }

            if (prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
            {
                tmToUse = tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Zero;
                if (tmToUse.isInfinity || tmToUse.isZero) tmToUse = Matrix4.Identity;
                else tmToUse = tmToUse.Inverse();
            }

            return tmToUse;
        }
    }
}
