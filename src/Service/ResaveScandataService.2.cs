/*
 * Finds the scan-data parts a processor changed and writes them back to disk, either through a
 * user-confirmed resave under the same name or by saving copies whose names carry a configured
 * tag. ResaveScanDataEditorIfRequired filters the parts, chooses the path from
 * ApplicationSettings, and turns collected failure text into an error dialog and a nullable
 * result. The core routine decides whether a part may be saved, computes the target name and
 * matrix, and saves through ViewerObjectIO. After a successful save it updates the mesh metadata,
 * may reset the jaw's tilt-project matrix, may delete the old file, and only then points the part
 * at its new name.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Extensions;
using DentalConfig.Services;
using DentalConfig.Services.UI;
using DentalConfig.Utils;
using DentalConfig.Utils.FileUtils;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib.Service
{
    public partial class ResaveScandataService : IResaveScandataService
    {
        /// <summary>
        /// Dialogs, file existence and deletion, and mesh writing all go through these replaceable
        /// properties, so the logic below never touches the UI or disk directly.
        /// </summary>
        internal IUIMessagingService UI { get; set; } = new UIWindowsMessagingService();
        internal ISystemIOProvider IO { get; set; } = new SystemIOProvider();
        internal ISaveViewerObjectService ViewerObjectIO { get; set; } = new SaveViewerObjectService();

        /// <summary>
        /// Convenience overload that passes the same list as both the tooth parts and the modified
        /// parts.
        /// </summary>
        public bool? ResaveScanDataEditorIfRequired(string Title, List<ToothPart> modifiedPartsByThisProcessor)
        {
            return ResaveScanDataEditorIfRequired(modifiedPartsByThisProcessor, Title, modifiedPartsByThisProcessor);
        }

        /// <summary>
        /// Returns true when every relevant part was saved, false when the user cancels, and null
        /// when there is nothing to save, the prompt ends with neither Yes nor Cancel, or an error
        /// dialog ends with anything but Cancel.
        /// </summary>
        public bool? ResaveScanDataEditorIfRequired(List<ToothPart> toothParts, string Title, List<ToothPart> modifiedPartsByThisProcessor)
        {
            var parts = this.FilterRelevantParts(modifiedPartsByThisProcessor);

            if (parts == null || parts.Count == 0)
                return null;

            // A non-empty tag selects the tagged-copy path, which writes without asking the user.
            string tag = ApplicationSettings.FreeformAndEditScandataResaveToFileAddFileNameTag;
            string resaveResult = "";

            if (String.IsNullOrEmpty(tag))
            {
                // normal resave process
                var result = this.UI.ShowMessageBox(ConfigBase.Translation["AskToSaveModifiedScanDataFileQuestion"], Title, PromptOption.YesCancel, PromptImage.Question);
                // Yes resaves every part under its current name, because
                // ReSaveIfUnregisteredToRegistered sets dontChangeFileNameAtAll.
                if (result == PromptResult.Cancel)
                    return false;
                else if (result == PromptResult.Yes)
                    resaveResult = ReSaveIfUnregisteredToRegistered(parts);
                else
                    return null;
            }
            else
            {
                // freeform surgical guide resave method appending text without usage of Surgical Guide config files
                resaveResult = SaveWithModifiedFilename(parts, tag);
            }

            // Both save helpers return an empty string on full success; otherwise the text lists
            // the failed parts, one per line, and is appended to the error message.
            if (!resaveResult.IsNullOrEmpty())
            {
                var result = this.UI.ShowMessageBox(ConfigBase.Translation["ErrorWritingFile"] + resaveResult, Title, PromptOption.Ok, PromptImage.Error);
                if (result == PromptResult.Cancel)
                    return false;
                else
                    return null;
            }
            return true;
        }

        /// <summary>
        /// Keeps only parts whose type is scan data and that have a real file name; the placeholder
        /// "uninitialized_string" counts as no name.
        /// </summary>
        private List<ToothPart> FilterRelevantParts(List<ToothPart> modifiedPartsByThisProcessor)
        {
            return modifiedPartsByThisProcessor.Where(tp =>
            {
                var fName = tp.FileName;
                return ToothPartTypeCollection.ScanData.Contains(tp.PartType) && !String.IsNullOrEmpty(fName) && fName != "uninitialized_string";
            }).ToList();
        }

        /// <summary>
        /// Calls the full overload with tilt-project checks ignored, forced saving, and the file
        /// name kept unchanged, so no rename or deletion of an "-unregistered" file happens on this
        /// path.
        /// </summary>
        private string ReSaveIfUnregisteredToRegistered(List<ToothPart> modifiedParts)
        {
            var resaveResult = "";
            foreach (var tp in modifiedParts)
            {
                // The matrix choice comes from
                // FreeformAndEditScandataResaveToFilePrefereOriginalTransformation; each failing
                // part adds its Name and a newline to the result.
                if (!ReSaveFileIfUnregisteredToRegistered(tp, true, true, true, true, ApplicationSettings.FreeformAndEditScandataResaveToFilePrefereOriginalTransformation))
                {
                    resaveResult += tp.Name + System.Environment.NewLine;
                }
            }
            return resaveResult;
        }

        /// <summary>
        /// Writes a copy of each part beside its source file, with the tag inserted before the
        /// extension, and collects a failure line for each part that throws.
        /// </summary>
        private string SaveWithModifiedFilename(List<ToothPart> modifiedParts, string tag)
        {
            var resaveResult = "";
            foreach (var tp in modifiedParts)
            {
                var alternativeFilename = tp.FileName;
                // Repeats the name check from FilterRelevantParts, so an empty, whitespace or
                // placeholder name is skipped silently and adds nothing to the result.
                if (string.IsNullOrWhiteSpace(alternativeFilename) || alternativeFilename == "uninitialized_string")
                {
                    continue;
                }

                // The extension is taken from the source file unless encrypted output applies.
                var fileExtension = System.IO.Path.GetExtension(tp.FileName);
                
                // Encrypted customer output always uses the crypto extension; otherwise it is used
                // only when configured and when either forced encryption or the part's
                // IsConfidential flag applies.
                if (Viewer.CustomerOutputEncrypted)
                {
                    fileExtension = ApplicationSettings.CryptoMeshSaveExtension;
                }
                else if (
                    !string.IsNullOrWhiteSpace(ApplicationSettings.CryptoMeshSaveExtension) &&
                    (ApplicationSettings.FreeformAndEditScandataResaveToFileForceEncryptedOutput || tp.IsConfidential)
                    )
                {
                    fileExtension = ApplicationSettings.CryptoMeshSaveExtension;
                }

                string fileName = null;
                try
                {
                    // Looks up the load matrix, falls back to the reader identity matrix, and uses
                    // Matrix4.Zero when neither exists.
                    var mUnregistrationMatrix = tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Zero;
                    // A zero or infinite matrix cannot be inverted meaningfully, so identity is
                    // used instead.
                    if (mUnregistrationMatrix.isInfinity || mUnregistrationMatrix.isZero) { mUnregistrationMatrix = Matrix4.Identity; }

                    fileName = System.IO.Path.GetDirectoryName(tp.FileName) +
                                "\\" +
                                System.IO.Path.GetFileNameWithoutExtension(tp.FileName) +
                                tag +
                                fileExtension;

                    // An existing target is deleted before saving, so the copy always replaces any
                    // earlier tagged file.
                    if (IO.Exists(fileName))
                        IO.Delete(fileName);

                    // When enabled, the production event is raised before the save and again after
                    // it with status 0, or with -1 when the save fails.
                    if (ApplicationSettings.FreeformAndEditScandataResaveToFileRaiseForProductionEvent)
                    {
                        tp.RaiseOnSaveToFileForProductionEvent(tp, tp, fileName, 0);
                    }

                    // Saving with the inverse of the load matrix writes the mesh without the
                    // transformation applied at load time.
                    var fileSaveResultRetVal = ViewerObjectIO.SaveToFile(tp, MeshFileFormat.BestMatch, fileName, mUnregistrationMatrix.Inverse());
                    if (fileSaveResultRetVal != RetVal.OK)
                    {
                        ErrorReporting.AddSessionEvent($"{nameof(SaveWithModifiedFilename)}Failed(Name={tp.Name}, FileName={fileName}, RetVal={fileSaveResultRetVal})");
                        if (ApplicationSettings.FreeformAndEditScandataResaveToFileRaiseForProductionEvent)
                        {
                            tp.RaiseOnSaveToFileForProductionEvent(tp, tp, fileName, -1);
                        }
                        // Throwing moves a failed save into the same catch block as any other
                        // exception, so both are reported in one way.
                        throw new Exception("SaveToFile returned " + fileSaveResultRetVal.ToString());
                    }
                    ErrorReporting.AddSessionEvent($"{nameof(SaveWithModifiedFilename)}Done(Name={tp.Name}, FileName={fileName})");

                    if (ApplicationSettings.FreeformAndEditScandataResaveToFileRaiseForProductionEvent)
                    {
                        tp.RaiseOnSaveToFileForProductionEvent(tp, tp, fileName, 0);
                    }
                }
                catch (Exception ex)
                {
                    // The error is reported and one line "Name(fileName) message" is added;
                    // fileName is still null if the failure happened before the name was built.
                    ErrorReporting.HandleException(new Exception("SaveScanDataErrorWritingFile:" + fileName, ex), true);
                    resaveResult += tp.Name + "(" + fileName + ") " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex) + System.Environment.NewLine;
                }
            }
            return resaveResult;
        }

        /// <summary>
        /// Also resaves files whose name has no "-unregistered" suffix.
        /// </summary>
        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectRequiredFlag)
        {
            return ReSaveFileIfUnregisteredToRegistered(tp, ignoreTiltProjectRequiredFlag, true);
        }

        /// <summary>
        /// The force flag is read from JawRegistrationProcessorResaveUnregisteredFiles_ForceAll;
        /// the file name is allowed to change and no load-matrix preference is given.
        /// </summary>
        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectRequiredFlag, bool also_resave_files_without_unregisted_in_filename)
        {
            var forceEvenIfNotRegistered = ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_ForceAll;
            return ReSaveFileIfUnregisteredToRegistered(tp, ignoreTiltProjectRequiredFlag, also_resave_files_without_unregisted_in_filename, forceEvenIfNotRegistered, false, false);
        }

        /// <summary>
        /// Returns true only after a successful save; on false the part's FileName and metadata are
        /// left unchanged.
        /// </summary>
        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp,
                                                        bool ignoreTiltProjectFlag,
                                                        bool also_resave_files_without_unregisted_in_filename,
                                                        bool forceEvenIfNotRegistered,
                                                        bool dontChangeFileNameAtAll,
                                                        bool prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll
                                                        )
        {
            // CheckPartAllowedForResave can reject the part before any name or matrix work is
            // done.
            if (!CheckPartAllowedForResave(tp, ignoreTiltProjectFlag, forceEvenIfNotRegistered))
                return false;

            var fileNameOriginal = tp.FileName;
            var fnameNew = fileNameOriginal;

            // When renaming is allowed, a false result means the part does not need a resave,
            // which is not an error.
            if (!dontChangeFileNameAtAll) // change the file name to indicate registration
            {
                if (!RemoveUnregisteredFromFileNameIfRequired(tp, forceEvenIfNotRegistered, also_resave_files_without_unregisted_in_filename, ignoreTiltProjectFlag, ref fnameNew))
                    return false; // => nothing to do because file name does not indicate unregistration
            }

            // Passed by ref because a preference stored on the part can override the argument, and
            // the final value is then passed on to SetMetadata.
            var registrationMatrix = DetermineMatrixForResave(tp, dontChangeFileNameAtAll, ref prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll);

            var retVal = ViewerObjectIO.SaveToFile(tp, MeshFileFormat.BestMatch, fnameNew, registrationMatrix);

            if (retVal == RetVal.OK)
            {
                ErrorReporting.AddSessionEvent($"{nameof(ReSaveFileIfUnregisteredToRegistered)}Done(Name={tp.Name}, FileName={fnameNew})");

                // The preference is stored only when the name stays the same; null tells
                // SetMetadata not to store it.
                SetMetadata(tp, fnameNew, dontChangeFileNameAtAll ? prefareSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll : null);

                ResetTiltProjectMatrixIfNecesarry(tp);

                //  Remove the unregistered exports because the new file is overwritten to uniregistered in scanprocessor
                var deleteUnregisteredFIles = DentalData.Config.ApplicationSettings.JawRegistrationProcessorDeleteUnregisteredFiles;
                // Deletion applies only when the name may change, since a kept name would make the
                // old and new files the same.
                if (!dontChangeFileNameAtAll && deleteUnregisteredFIles)
                {
                    ClearUnregisteredFileFile(tp, fnameNew, fileNameOriginal);
                }

                // FileName is updated last, after the metadata and the cleanup, which both still
                // use the name from before the change.
                tp.FileName = fnameNew;

                return true;
            }
            else
            {
                // A failed save is only logged as a session event; the caller sees false.
                ErrorReporting.AddSessionEvent($"{nameof(ReSaveFileIfUnregisteredToRegistered)}Failed(Name={tp.Name}, FileName={fnameNew}, RetVal={retVal})");
            }

            return false;
        }

        /// <summary>
        /// Returns true and sets fnameNew to the target name when a resave is needed; false means
        /// there is nothing to do.
        /// </summary>
        private bool RemoveUnregisteredFromFileNameIfRequired(ToothPart tp, bool forceEvenIfNotRegistered, bool also_resave_files_without_unregisted_in_filename, bool ignoreTiltProjectFlag, ref string fnameNew)
        {
            var fnameNewNoExt = System.IO.Path.GetFileNameWithoutExtension(fnameNew);
            var fnameExt = System.IO.Path.GetExtension(fnameNew);

            // The suffix check ignores case. Example: "C:\scans\Upper-Unregistered.stl" becomes
            // "C:\scans\Upper.stl" by dropping the 13 characters of "-unregistered";
            // "-preregistered" drops 14.
            if (fnameNewNoExt.ToLowerInvariant().EndsWith("-unregistered"))
            {
                // replace the filename by removing the "-unregistered" part
                fnameNew = System.IO.Path.GetDirectoryName(fnameNew) + "\\" + fnameNewNoExt.Substring(0, fnameNewNoExt.Length - 13) + fnameExt;

            }
            else if (fnameNewNoExt.ToLowerInvariant().EndsWith("-preregistered"))
            {
                // replace the filename by removing the "-preregistered" part
                fnameNew = System.IO.Path.GetDirectoryName(fnameNew) + "\\" + fnameNewNoExt.Substring(0, fnameNewNoExt.Length - 14) + fnameExt;
            }
            else
            {
                // With no suffix, an unforced resave needs the part to be known as registered, to
                // have a tooth, and, unless the flag says to ignore it, a jaw that does not
                // require a tilt project.
                if (!forceEvenIfNotRegistered)
                {
                    if (tp.IsUnregistered == null || tp.IsUnregistered == true || tp.Tooth == null || (!ignoreTiltProjectFlag && tp.Tooth.Jaw.TiltProjectRequired == true))
                        return false; // => nothing to do because file name does not indicate unregistration
                }
                else
                {
                    // The forced variant still rejects parts known to be unregistered or without a
                    // tooth, but also accepts an unknown (null) registration state.
                    if (tp.IsUnregistered == true || tp.Tooth == null || (!ignoreTiltProjectFlag && tp.Tooth.Jaw.TiltProjectRequired == true))
                        return false; // => nothing to do because file name does not indicate unregistration
                }

                // Unless resaving unsuffixed files is allowed and this is the part's first resave,
                // an "-unregistered" or "-preregistered" sibling file must exist; in that case
                // fnameNew stays the same and the file is overwritten.
                if (!also_resave_files_without_unregisted_in_filename || (tp.IsUnregisteredReSaveFileDoneOnce == true))
                {
                    var fnameUnregistered = System.IO.Path.GetDirectoryName(fnameNew) + "\\" + fnameNewNoExt + "-unregistered" + fnameExt;
                    var fnamePremeregistered = System.IO.Path.GetDirectoryName(fnameNew) + "\\" + fnameNewNoExt + "-preregistered" + fnameExt;
                    // determine if file for unregistration already exists
                    if (!IO.Exists(fnameUnregistered) && !IO.Exists(fnamePremeregistered))
                        return false; // => no need for resave because file registration was not registered so far and no file name indicating unregistered was found
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the jaw's tilt-project matrix back to identity once the jaw scans count as
        /// registered.
        /// </summary>
        private void ResetTiltProjectMatrixIfNecesarry(ToothPart tp)
        {
            var jaw = tp.Jaw;
            if (jaw is not null && ToothPartTypeCollection.ScanDataOfJaw.Contains(tp.PartType))
            {
                var tiltProjectMatrix = jaw.TiltProjectMatrix;

                // The part's current registration is its load matrix followed by its world matrix;
                // a missing load matrix is replaced by Matrix4.Zero, and the zero check below then
                // skips the reset.
                var registrationMatrix = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero) * tp.MatrixToWorld;
                var isTiltProjectIdentity = false;
                // reset tilt project matrix if upper and lower jaw are unregistered and equal
                if (!registrationMatrix.isNaN_Or_Infinity && !registrationMatrix.isZero &&
                    !tiltProjectMatrix.isNaN_Or_Infinity && !tiltProjectMatrix.isZero)
                {
                    // check if any other part is unregistered and do not reset in this case
                    var noOtherPartIsUnregisted = true;
                    // Only upper- and lower-jaw scans other than this part count, and scans with a
                    // zero or missing load matrix are ignored.
                    foreach (var otherPart in jaw.AllPartsOfTypes(ToothPartTypeCollection.ScanDataOfJaw))
                    {
                        if (otherPart.PartType != ToothPartType.mesh_clUpperJaw && otherPart.PartType != ToothPartType.mesh_clLowerJaw)
                            continue;
                        if (otherPart == tp)
                            continue;
                        if ((otherPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero).isZero)
                            continue;

                        if (otherPart.IsUnregistered == true)
                            noOtherPartIsUnregisted = false;
                    }

                    // The reset happens when the tilt matrix already matches this part's
                    // registration, or when no other counted jaw scan is still marked
                    // unregistered.
                    if (tiltProjectMatrix.isAlmostEqual(registrationMatrix) || noOtherPartIsUnregisted)
                    {
                        isTiltProjectIdentity = true;
                    }

                    if (isTiltProjectIdentity)
                    {
                        jaw.TiltProjectMatrix = Matrix4.Identity;
                    }
                }
            }
        }

        /// <summary>
        /// Brings the part's stored transformation metadata in line with the file that was just
        /// written.
        /// </summary>
        private void SetMetadata(ToothPart tp, string fnameNew, bool? prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
        {
            // The cumulative matrix gathers every load matrix applied so far; a missing entry
            // counts as identity.
            var mHistoricalTransformation = tp.GetMeshData_Matrix4("LoadToothPartMatrixCumulative") ?? Matrix4.Identity;
            var lastUsedTransformation = tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Identity;
            tp.SetMeshData_Matrix4("LoadToothPartMatrixCumulative", mHistoricalTransformation * lastUsedTransformation);

            // Persisting the flag makes later resaves of this part reuse the same matrix choice,
            // which DetermineMatrixForResave reads back.
            if (prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll != null)
            {
                tp.SetMeshData_Int("ReSaveFileIfUnregisteredToRegistered_saveWithLoadToothPartMatrix", prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll.Value ? 1 : 0);
            }

            // The stored load matrix becomes the part's inverse world transform, or identity when
            // the part is not moved.
            if (tp.MatrixToWorld.isIdentity)
            {
                tp.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
            }
            else
            {
                tp.SetMeshData_Matrix4("LoadToothPartMatrix", tp.MatrixFromWorld);
            }
            ErrorReporting.AddSessionEvent("ReSaveFileIfUnregisteredToRegistered done for file " + fnameNew);

            // The file hash is refreshed when hashing is enabled or when the part already carries
            // a hash, so an existing hash keeps matching the new file.
            if (ApplicationSettings.LoadToothPartSaveHash || tp.GetMeshData_String("LoadToothPartFileHash") != null)
            {
                tp.SetMeshData_HashSHAFromFile(fnameNew, "LoadToothPartFileHash",
                    ApplicationSettings.LoadToothPartSaveHashFormatSHA256);
            }
        }

        /// <summary>
        /// Deletes the part's previous file after a renaming resave.
        /// </summary>
        private void ClearUnregisteredFileFile(ToothPart tp, string fnameNew, string fnameUnregistered)
        {
            // The flag is set before the checks, so the part counts as resaved once even if
            // nothing is deleted.
            tp.IsUnregisteredReSaveFileDoneOnce = true;
            // Returns without deleting when the old file no longer exists or when the name did not
            // change.
            if (!IO.Exists(fnameUnregistered) || fnameUnregistered == fnameNew)
                return;
            try
            {
                IO.Delete(fnameUnregistered);
            }
            catch (Exception)
            {
                // A failed delete is shown to the user and not rethrown, so the resave still
                // counts as successful.
                UI.ShowMessageBox(DentalConfig.ConfigBase.Translation["ErrorDeletingLegacyFile"] + " : " + fnameUnregistered);
            }
        }

        /// <summary>
        /// When the name may change, the mesh is saved with identity; only same-name saves can undo
        /// the load matrix.
        /// </summary>
        private Matrix4 DetermineMatrixForResave(ToothPart tp, bool dontChangeFileNameAtAll, ref bool prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
        {
            var registrationMatrix = Matrix4.Identity;
            if (dontChangeFileNameAtAll)
            {
                // A preference stored by an earlier resave takes priority over the argument and
                // replaces it through the ref parameter.
                var prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll_loaded = tp.GetMeshData_Int("ReSaveFileIfUnregisteredToRegistered_saveWithLoadToothPartMatrix");
                if (prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll_loaded != null)
                {
                    var loadedValue = prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll_loaded.Value > 0;
                    if (loadedValue != prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
                    {
                        // Differing values only raise a trace assertion; the stored value still
                        // wins.
                        UI.TraceAssert($"Is it really intentional to resave the same part with different matrices?");
                    }
                    prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll = loadedValue;
                }

                if (prefereSaveWithLoadToothPartMatrixIfDontChangeFileNameAtAll)
                {
                    registrationMatrix = tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Zero;
                    // A missing, zero or infinite load matrix falls back to identity; otherwise
                    // its inverse removes the transformation applied at load time.
                    if (registrationMatrix.isInfinity || registrationMatrix.isZero) { registrationMatrix = Matrix4.Identity; }
                    else { registrationMatrix = registrationMatrix.Inverse(); }
                }
            }

            return registrationMatrix;
        }
    }
}
