/*
 * Writes the surgical guide output of a dental implant planning project and manages those files.
 * It saves the merged guide meshes, the guide info file, extracted prosthesis bottom parts and
 * changed base meshes. It then builds a PDF report whose extra metadata records each output file's
 * name, creation time and SHA256 hash, plus registration and base mesh checksums. It also writes a
 * final scene file and marks each implant as having guide output. A single shared instance, tied
 * to one jaw object, finds existing output files by name markers, so they can be listed, confirmed
 * with the user and deleted.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using static DentalConfig.Utils.FileUtil;
using static DentalData.Config;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib.ImplantPlanning;
using DentalHelperLib.PlanningReport;
using DentalHelperLib.SurgicalGuide.SurgicalGuideReport;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;

namespace DentalHelperLib.SurgicalGuide
{
    public class SurgicalGuideOutputManager : ImplantPlanningOutputDataManagerBase
    {
        /// <summary>
        /// Thrown when any step of writing guide output fails: mesh or info file saving, report
        /// writing or scene file writing. Callers can tell it apart from a user cancellation, which
        /// is raised as UserBreakException.
        /// </summary>
        public class WriteSurgicalGuideReportException : Exception
        {
            public WriteSurgicalGuideReportException() { }
            public WriteSurgicalGuideReportException(string message) : base(message) { }
            public WriteSurgicalGuideReportException(string message, Exception inner) : base(message, inner) { }
        }
        /// <summary>
        /// Exception type for a failed drill protocol generation.
        /// </summary>
        public class DrillProtocolGenerationFailedException : Exception
        {
            public DrillProtocolGenerationFailedException() { }
            public DrillProtocolGenerationFailedException(string message) : base(message) { }
            public DrillProtocolGenerationFailedException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Shared instance returned by Instance; ResetOutputDataManager sets it back to null so the
        /// next Instance call builds a new one.
        /// </summary>
        private static SurgicalGuideOutputManager _instance;

        /// <summary>
        /// Private so that instances are only created through Instance.
        /// </summary>
        private SurgicalGuideOutputManager(Jaw jaw) : base(jaw) { }

        /// <summary>
        /// Returns the shared manager for the given jaw, creating it on first use. Jaws are matched
        /// by reference, not by content. If a different jaw object is passed, a debugger session
        /// gets an exception so the mismatch is noticed. Otherwise the old instance is silently
        /// replaced by one bound to the new jaw, so earlier references to the old instance no
        /// longer match what Instance returns.
        /// </summary>
        public static SurgicalGuideOutputManager Instance(Jaw jaw)
        {
            if (_instance == null)
            {
                _instance = new SurgicalGuideOutputManager(jaw);
            }
            if (!ReferenceEquals(jaw, _instance._jaw))
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: why is the passed jaw different to the one in the current output manager instance?");
                }
                _instance = new SurgicalGuideOutputManager(jaw);
            }
            return _instance;
        }

        /// <summary>
        /// True when the project directory holds at least one file matched by the listing property
        /// below; each read scans the directory again.
        /// </summary>
        public bool ProjectDirectoryContainsSurgicalGuideFiles => SurgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0;

        /// <summary>
        /// Name marker inserted into every output file name; the listing property also uses it to
        /// recognise existing guide files.
        /// </summary>
        public override string FileNameMarker => "_surgicalguide";

        /// <summary>
        /// Marker used in the name of the output error log file.
        /// </summary>
        protected override string OutputErrorLogFileMarker => "-outputError";

        /// <summary>
        /// Tells the base class which screenshot export target belongs to guide output, when it
        /// checks for updated screenshot data.
        /// </summary>
        protected override ScreenshotItemInformation.ScreenshotExportTargets ScreenshotDataExportTarget => ScreenshotItemInformation.ScreenshotExportTargets.SurgicalGuide;

        protected override string ScreenshotDataExportConfirmationMessage => ConfigBase.Translation["SurgicalGuide.OutputGeneration.CheckForUpdatedScreenshotData.Message"];

        protected override string ScreenshotDataExportContinueDescription => ConfigBase.Translation["SurgicalGuide.OutputGeneration.CheckForUpdatedScreenshotData.Continue.Description"];

        /// <summary>
        /// Besides the base reset, drops the shared instance, so the next Instance call creates a
        /// new manager even for the same jaw.
        /// </summary>
        public override void ResetOutputDataManager()
        {
            base.ResetOutputDataManager();
            _instance = null;
        }

        /// <summary>
        /// Builds the info file name from four parts in this order: output prefix, jaw suffix, the
        /// "_surgicalguide" marker and the extension for the guide info type. With a prefix "P", a
        /// suffix "-upperjaw" and an extension ".x", the result is "P-upperjaw_surgicalguide.x".
        /// </summary>
        public string GetSurgicalGuideInfoFileName()
        {
            return string.Format("{0}{1}{2}{3}",
                GetOutputFilePrefix(false),
                JawSuffix,
                FileNameMarker,
                ConstructionInfoFileWriter.GetFileExtensionByInfoType(ConstructionInfoFileWriter.InfoType.SurgicalGuideInfo));
        }

        /// <summary>
        /// Lists the guide output files in the project directory as UNC paths, scanning the
        /// directory again on every read. A file counts if its name contains "_surgicalguide",
        /// "-SurgicalGuidePart" or "_fixationguide". The match is case-sensitive. An empty list is
        /// returned when the jaw, its guide data, its planning data or its project directory is
        /// missing.
        /// </summary>
        public List<string> SurgicalGuideRelatedOutputFilesWithCompletePathUNC
        {
            get
            {
                if (GetJaw() == null || GetJaw().SurgicalGuideData == null || GetJaw().ImplantPlanningData == null || string.IsNullOrEmpty(GetJaw().ProjectDir))
                {
                    return [];
                }
                List<string> projectDirectorySurgicalGuideOutputFiles = [];
                // Every file name is matched against the markers, then converted to a UNC path
                // before filtering by jaw.
                Directory.GetFiles(ProjectDirUNC).ToList().FindAll(f => Path.GetFileName(f).Contains(FileNameMarker) || Path.GetFileName(f).Contains("-SurgicalGuidePart") || Path.GetFileName(f).Contains("_fixationguide")).ForEach(fileName => { projectDirectorySurgicalGuideOutputFiles.Add(FileIOLongPath.MakeUNC(fileName)); });

                // An explicit user choice of jaw takes precedence over JawSuffix. With true,
                // "a_surgicalguide-upperjaw.stl" and "b_surgicalguide.pdf" are kept and
                // "a_surgicalguide-lowerjaw.stl" is dropped.
                if (GetJaw().ImplantPlanningData.UserDecidedToPlanOnUpperJaw.HasValue)
                {
                    // consider only for upper or lower
                    List<string> filteredFiles = projectDirectorySurgicalGuideOutputFiles.FindAll(f => Path.GetFileName(f).Contains(GetJaw().ImplantPlanningData.UserDecidedToPlanOnUpperJaw.Value ? "-upperjaw" : "-lowerjaw"));
                    // Files that name neither jaw belong to both, so they are appended after the
                    // jaw-specific ones.
                    List<string> notJawSpecificFiles = projectDirectorySurgicalGuideOutputFiles.FindAll(f => !Path.GetFileName(f).Contains("-upperjaw") && !Path.GetFileName(f).Contains("-lowerjaw"));
                    filteredFiles.AddRange(notJawSpecificFiles);
                    return filteredFiles;
                }
                // With no user choice and no jaw suffix, no jaw filter is applied and every
                // matched file is returned.
                if (string.IsNullOrEmpty(JawSuffix)) // defines if we are on upper or lower jaw
                {
                    return projectDirectorySurgicalGuideOutputFiles;
                }
                // Otherwise keeps the files that name neither jaw, plus those whose name contains
                // the current jaw suffix.
                return projectDirectorySurgicalGuideOutputFiles.FindAll(f => (!Path.GetFileName(f).Contains("-upperjaw") && !Path.GetFileName(f).Contains("-lowerjaw")) || Path.GetFileName(f).Contains(JawSuffix));
            }
        }

        /// <summary>
        /// Saves all guide production files, then builds the PDF report at a name that follows the
        /// naming convention, and returns its UNC path. It returns an empty string without writing
        /// anything if jaw or scene is null or no file name could be made. Cancellation through the
        /// watch dog raises UserBreakException. Other failures raise
        /// WriteSurgicalGuideReportException, so the caller gets an exception and not a partial
        /// path. onReportWriteStart runs just before the PDF itself is written.
        /// </summary>
        public async Task<string> WriteSurgicalGuideReport(Jaw jaw, Scene scene, bool skipFullDrillSequenceGeneration, AsyncOperationWatchDog watchDog, Action onReportWriteStart)
        {
            // The file name is built first because a null name also counts as invalid input.
            string filenameUNC = CreateFilenameAfterNamingConvention("surgicalGuideReport", JawSuffix, FileNameMarker, ".pdf");
            if (jaw == null || scene == null || filenameUNC == null) return string.Empty;

            // Without a caller-supplied watch dog, one is made on the jaw's dispatcher, so the
            // later cancellation checks and save calls still have one.
            if (watchDog == null) watchDog = new AsyncAwaitHelper(jaw.Dispatcher).WatchDog;

            // The hourglass holder is disposed when the block ends, including when an exception
            // leaves it.
            using (new DentalBaseDotNet.HourGlassHolder())
            {
                List<ToothPart> mergedSurgicalGuidesStaticJaw = null;
                List<ToothPart> mergedSurgicalGuidesMovingJaw = null;
                List<ToothPart> extractedProsthesisBottomPartsStaticJaw = null;
                List<ToothPart> extractedProsthesisBottomPartsMovingJaw = null;

                SurgicalGuideDesignInformation sgdiStaticJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForStaticJaw();
                SurgicalGuideDesignInformation sgdiMovingJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForMovingJaw();

                // The design part counts as a base mesh that may be modified only if its type is
                // unsegmented and no gingiva contact surface is defined; otherwise it stays null
                // and is never saved as a modified mesh.
                ToothPart baseMeshForSurgicalGuideDesignForStaticJaw = sgdiStaticJaw != null && ToothPartTypeCollection.Unsegmented.Contains(sgdiStaticJaw.PartUsedForGuideDesign.PartType) && !sgdiStaticJaw.DefineGingivaContactSurface ? sgdiStaticJaw.PartUsedForGuideDesign : null;
                ToothPart baseMeshForSurgicalGuideDesignForMovingJaw = null;

                // With design information for both jaws, parts are collected per jaw. The boolean
                // picks the moving jaw (true) or the static jaw (false).
                if (sgdiStaticJaw != null && sgdiMovingJaw != null)
                {
                    mergedSurgicalGuidesStaticJaw = jaw.AllPartsOfType(ToothPartTypeCollection.SurgicalGuideMergedParts, false);
                    mergedSurgicalGuidesMovingJaw = jaw.AllPartsOfType(ToothPartTypeCollection.SurgicalGuideMergedParts, true);
                    extractedProsthesisBottomPartsStaticJaw = jaw.AllPartsOfType(ToothPartType.ExtractedDualScanProsthesisBottomPart, false);
                    extractedProsthesisBottomPartsMovingJaw = jaw.AllPartsOfType(ToothPartType.ExtractedDualScanProsthesisBottomPart, true);
                    baseMeshForSurgicalGuideDesignForStaticJaw = sgdiStaticJaw != null && ToothPartTypeCollection.Unsegmented.Contains(sgdiStaticJaw.PartUsedForGuideDesign.PartType) && !sgdiStaticJaw.DefineGingivaContactSurface ? sgdiStaticJaw.PartUsedForGuideDesign : null;
                    baseMeshForSurgicalGuideDesignForMovingJaw = sgdiMovingJaw != null && ToothPartTypeCollection.Unsegmented.Contains(sgdiMovingJaw.PartUsedForGuideDesign.PartType) && !sgdiMovingJaw.DefineGingivaContactSurface ? sgdiMovingJaw.PartUsedForGuideDesign : null;
                }
                else
                {
                    // With fewer than two sets of design information, only the static-jaw lists
                    // are filled, from all parts of the jaw. The moving-jaw lists and base mesh
                    // stay null, and later steps skip them by their null checks.
                    mergedSurgicalGuidesStaticJaw = jaw.AllPartsOfType(ToothPartTypeCollection.SurgicalGuideMergedParts);
                    extractedProsthesisBottomPartsStaticJaw = jaw.AllPartsOfType(ToothPartType.ExtractedDualScanProsthesisBottomPart);
                }

                // Production files are written only if neither setting disables output writing;
                // the report and its metadata are still built either way.
                if (!Viewer.CustomerDisableOutputWriting && !ApplicationSettings.SaveFileToProductionDisabled)
                {
                    // FirstOrDefault stops at the first part whose save returns non-zero, so later
                    // parts are not saved. A non-null result means failure. A cancelled watch dog
                    // turns that failure into a user break instead of an error.
                    if (await Task.Run(() => mergedSurgicalGuidesStaticJaw.FirstOrDefault(part => 0 != part.SaveToFileForProduction(part.SaveFileName, watchDog))) != null)
                    {
                        if (watchDog != null && watchDog.CancellationPending)
                            throw new UserBreakException();
                        else
                            throw new WriteSurgicalGuideReportException("Saving of merged surgical guide parts for static jaw was not successful.");
                    }
                    if (mergedSurgicalGuidesMovingJaw != null && await Task.Run(() => mergedSurgicalGuidesMovingJaw.FirstOrDefault(part => 0 != part.SaveToFileForProduction(part.SaveFileName, watchDog))) != null)
                    {
                        if (watchDog != null && watchDog.CancellationPending)
                            throw new UserBreakException();
                        else
                            throw new WriteSurgicalGuideReportException("Saving of merged surgical guide parts for moving jaw was not successful.");
                    }
                    // Exports the guide info file under the name from
                    // GetSurgicalGuideInfoFileName, on a worker task; a false result aborts the
                    // whole report.
                    if (!await Task.Run(() => ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.SurgicalGuideInfo, GetSurgicalGuideInfoFileName(), watchDog)))
                    {
                        throw new WriteSurgicalGuideReportException("Saving of surgical guide info was not successful.");
                    }
                    // Prosthesis bottom parts are saved as STL and must return RetVal.ok. A
                    // failure here is always reported as an error, even if the watch dog is
                    // cancelled.
                    if (extractedProsthesisBottomPartsStaticJaw != null && await Task.Run(() => extractedProsthesisBottomPartsStaticJaw.FirstOrDefault(part => RetVal.ok != part.SaveToFile(MeshFileFormat.stl, part.SaveFileName))) != null)
                    {
                        throw new WriteSurgicalGuideReportException("Saving of dual scan extracted prosthesis bottom part for static jaw was not successful.");
                    }
                    if (extractedProsthesisBottomPartsMovingJaw != null && await Task.Run(() => extractedProsthesisBottomPartsMovingJaw.FirstOrDefault(part => RetVal.ok != part.SaveToFile(MeshFileFormat.stl, part.SaveFileName))) != null)
                    {
                        throw new WriteSurgicalGuideReportException("Saving of dual scan extracted prosthesis bottom part for moving jaw was not successful.");
                    }
                    // Saving changed base meshes is optional and controlled by an application
                    // setting. The inverse of the static-jaw registration transform is computed
                    // once and passed to both base mesh saves below.
                    if (ApplicationSettingsProviderImplantPlanning.Instance.SurgicalGuideOutputManagerSaveModifiedBaseMeshIfNoProsthesis)
                    {
                        Matrix4 registrationTransformationForStaticJaw = ImplantPlanningHelper.GetTransformationOfRegistrationObjectForStaticJaw();
                        Matrix4 inversionOfRegistrationTransformationForStaticJaw = registrationTransformationForStaticJaw.Inverse();

                        if (sgdiStaticJaw != null)
                        {
                            try
                            {
                                string checksumOfInitalMesh = sgdiStaticJaw.ChecksumAtFirstSelectionAsBaseMesh;
                                // The flag is stored on the design information and is set only
                                // when a base mesh exists, a checksum was taken at first
                                // selection, and the current checksum differs from it. A
                                // never-checksummed mesh is therefore never saved.
                                sgdiStaticJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration = baseMeshForSurgicalGuideDesignForStaticJaw != null && !string.IsNullOrEmpty(checksumOfInitalMesh) && !checksumOfInitalMesh.Equals(ImplantPlanningHelper.GetChecksumOfMesh(baseMeshForSurgicalGuideDesignForStaticJaw));
                                // When the flag is false no file is written; the
                                // utilization_failed placeholder is then ignored by the check
                                // below.
                                RetVal retval = sgdiStaticJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration ? baseMeshForSurgicalGuideDesignForStaticJaw.SaveToFile(MeshFileFormat.stl, ImplantPlanningHelper.GetFilePathWithOriginalExtension(baseMeshForSurgicalGuideDesignForStaticJaw), inversionOfRegistrationTransformationForStaticJaw) : RetVal.utilization_failed;
                                if (sgdiStaticJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration && retval != RetVal.ok)
                                {
                                    throw new WriteSurgicalGuideReportException($"Saving of modified base mesh for bottom guide design of static jaw was not successful (RetVal:{retval}).");
                                }
                            }
                            catch (Exception e)
                            {
                                // Every exception in this block, including the one thrown just
                                // above, is wrapped again with the full text of the original
                                // exception.
                                throw new WriteSurgicalGuideReportException("Crash during saving of modified base mesh for bottom guide design of static jaw. Details: " + e);
                            }
                        }
                        if (sgdiMovingJaw != null)
                        {
                            try
                            {
                                string checksumOfInitalMesh = sgdiMovingJaw.ChecksumAtFirstSelectionAsBaseMesh;
                                sgdiMovingJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration = baseMeshForSurgicalGuideDesignForMovingJaw != null && !string.IsNullOrEmpty(checksumOfInitalMesh) && !checksumOfInitalMesh.Equals(ImplantPlanningHelper.GetChecksumOfMesh(baseMeshForSurgicalGuideDesignForMovingJaw));
                                // The moving-jaw base mesh is saved with the same inverse
                                // static-jaw registration transform as the static one.
                                RetVal retval = sgdiMovingJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration ? baseMeshForSurgicalGuideDesignForMovingJaw.SaveToFile(MeshFileFormat.stl, ImplantPlanningHelper.GetFilePathWithOriginalExtension(baseMeshForSurgicalGuideDesignForMovingJaw), inversionOfRegistrationTransformationForStaticJaw) : RetVal.utilization_failed;
                                if (sgdiMovingJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration && retval != RetVal.ok)
                                {
                                    throw new WriteSurgicalGuideReportException($"Saving of modified base mesh for bottom guide design of moving jaw was not successful (RetVal:{retval}).");
                                }
                            }
                            catch (Exception e)
                            {
                                throw new WriteSurgicalGuideReportException("Crash during saving of modified base mesh for bottom guide design of moving jaw. Details: " + e);
                            }
                        }
                    }
                }

                PDFReportWriter pdfwriter = new PDFReportWriter();

                var jawName = string.Empty;
                if (!string.IsNullOrEmpty(JawSuffix))
                {
                    // The comparison ignores case. Any non-empty suffix other than "-upperjaw"
                    // gets the lower jaw title; an empty suffix leaves the title empty.
                    jawName = JawSuffix.ToLowerInvariant().Equals("-upperjaw") ? ConfigBase.Translation["ImplantPlanningReport.UpperJaw"] : ConfigBase.Translation["ImplantPlanningReport.LowerJaw"];
                }

                if (watchDog != null && watchDog.CancellationPending)
                    throw new UserBreakException();

                // The report gets the shared Time value, which is also written as the creation
                // date of every file below. InitializeAsync has to finish before the report is
                // handed to the writer.
                SurgicalGuideReport.SurgicalGuideReport report = new SurgicalGuideReport.SurgicalGuideReport(jaw, scene, ConfigBase.Translation["SurgicalGuideReport.CoverPage.Title.v1"],
                    jawName, Time, skipFullDrillSequenceGeneration, watchDog);
                await report.InitializeAsync();

                report.FilePathCompleteUNC = filenameUNC;

                // Provide useful data from surgical guide part meta data
                foreach (ToothPart part in mergedSurgicalGuidesStaticJaw)
                {
                    // FileName is set to the save name first, so that the hash is taken from the
                    // file just written for production.
                    ViewerObject surgicalGuidePart = part;
                    part.FileName = part.SaveFileName;
                    string filepath = surgicalGuidePart.FileName;
                    string filepathUNC = FileIOLongPath.MakeUNC(filepath);
                    string hashCode = FileUtil.GetSHA256Hash(filepath);
                    // The layer name from the mesh metadata becomes part of the PDF metadata keys.
                    // A layer named "Guide Body" gives "/FileNameOfGuideBodyForStaticJaw", and a
                    // missing layer name gives "/FileNameOfForStaticJaw".
                    string surgicalGuideLayerName = surgicalGuidePart.GetMeshData_String(SurgicalGuideLayerInformation.MeshMetaData_SurgicalGuideLayerName);
                    if (surgicalGuideLayerName != null) 
                    {                  
                        surgicalGuideLayerName = System.Text.RegularExpressions.Regex.Replace(surgicalGuideLayerName, @"\s+", ""); // avoid whitespaces in filename and thus also in all occurences of this for the creation of the associated tags
                    }

                    pdfwriter.AdditionalPDFInfo["/FileNameOf" + surgicalGuideLayerName + "ForStaticJaw"] = Path.GetFileName(filepathUNC);
                    pdfwriter.AdditionalPDFInfo["/CreationDateOf" + surgicalGuideLayerName + "ForStaticJaw"] = Time.ToString();
                    pdfwriter.AdditionalPDFInfo["/SHA256FileHashOf" + surgicalGuideLayerName + "ForStaticJaw"] = hashCode;
                }
                if (mergedSurgicalGuidesMovingJaw != null)
                {
                    foreach (ToothPart part in mergedSurgicalGuidesMovingJaw)
                    {
                        ViewerObject surgicalGuidePart = part;
                        part.FileName = part.SaveFileName;
                        string filepath = surgicalGuidePart.FileName;
                        string filepathUNC = FileIOLongPath.MakeUNC(filepath);
                        string hashCode = FileUtil.GetSHA256Hash(filepath);
                        string surgicalGuideLayerName = surgicalGuidePart.GetMeshData_String(SurgicalGuideLayerInformation.MeshMetaData_SurgicalGuideLayerName);
                        if (surgicalGuideLayerName != null)
                        {
                            surgicalGuideLayerName = System.Text.RegularExpressions.Regex.Replace(surgicalGuideLayerName, @"\s+", ""); // avoid whitespaces in filename and thus also in all occurences of this for the creation of the associated tags
                        }

                        pdfwriter.AdditionalPDFInfo["/FileNameOf" + surgicalGuideLayerName + "ForMovingJaw"] = Path.GetFileName(filepathUNC);
                        pdfwriter.AdditionalPDFInfo["/CreationDateOf" + surgicalGuideLayerName + "ForMovingJaw"] = Time.ToString();
                        pdfwriter.AdditionalPDFInfo["/SHA256FileHashOf" + surgicalGuideLayerName + "ForMovingJaw"] = hashCode;
                    }
                }
                if (extractedProsthesisBottomPartsStaticJaw != null)
                {
                    // These parts have no layer name, so a zero-based counter tells them apart in
                    // the keys. The second static part gets
                    // "/FileNameOfExtractedProsthesisBottom1ForStaticJaw".
                    int i = 0;
                    foreach (ToothPart part in extractedProsthesisBottomPartsStaticJaw)
                    {
                        part.FileName = part.SaveFileName;
                        string filepath = part.FileName;
                        string filepathUNC = FileIOLongPath.MakeUNC(filepath);
                        string hashCode = FileUtil.GetSHA256Hash(filepath);

                        pdfwriter.AdditionalPDFInfo["/FileNameOfExtractedProsthesisBottom" + i.ToString() + "ForStaticJaw"] = Path.GetFileName(filepathUNC);
                        pdfwriter.AdditionalPDFInfo["/CreationDateOfExtractedProsthesisBottom" + i.ToString() + "ForStaticJaw"] = Time.ToString();
                        pdfwriter.AdditionalPDFInfo["/SHA256FileHashOfExtractedProsthesisBottom" + i.ToString() + "ForStaticJaw"] = hashCode;
                        i++;
                    }
                }
                if (extractedProsthesisBottomPartsMovingJaw != null)
                {
                    // The counter restarts at zero for the moving jaw; its keys end in
                    // "ForMovingJaw", so they don't clash with the static ones.
                    int i = 0;
                    foreach (ToothPart part in extractedProsthesisBottomPartsMovingJaw)
                    {
                        part.FileName = part.SaveFileName;
                        string filepath = part.FileName;
                        string filepathUNC = FileIOLongPath.MakeUNC(filepath);
                        string hashCode = FileUtil.GetSHA256Hash(filepath);

                        pdfwriter.AdditionalPDFInfo["/FileNameOfExtractedProsthesisBottom" + i.ToString() + "ForMovingJaw"] = Path.GetFileName(filepathUNC);
                        pdfwriter.AdditionalPDFInfo["/CreationDateOfExtractedProsthesisBottom" + i.ToString() + "ForMovingJaw"] = Time.ToString();
                        pdfwriter.AdditionalPDFInfo["/SHA256FileHashOfExtractedProsthesisBottom" + i.ToString() + "ForMovingJaw"] = hashCode;
                        i++;
                    }
                }

                // needed for planned positions, always offset to base jaw
                string checksumOfOffsetRegistrationObjectForStaticJaw = ImplantPlanningHelper.GetChecksumOfRegistrationObjectForStaticJaw();
                // Registration checksums are added only when non-empty, so a missing registration
                // object just leaves the key out.
                if (!string.IsNullOrEmpty(checksumOfOffsetRegistrationObjectForStaticJaw))
                {
                    pdfwriter.AdditionalPDFInfo["/ChecksumOfRegistrationObjectForStaticJaw"] = checksumOfOffsetRegistrationObjectForStaticJaw;
                }
                string checksumOfOffsetRegistrationObjectForMovingJaw = ImplantPlanningHelper.GetChecksumOfRegistrationObjectForMovingJaw();
                if (!string.IsNullOrEmpty(checksumOfOffsetRegistrationObjectForMovingJaw))
                {
                    pdfwriter.AdditionalPDFInfo["/ChecksumOfRegistrationObjectForMovingJaw"] = checksumOfOffsetRegistrationObjectForMovingJaw;
                }

                // baseMeshForSurgicalGuideDesigns
                if (sgdiStaticJaw != null)
                {
                    // The full design part is used here, whether or not it passed the unsegmented
                    // check above. A prosthesis with no file name gets the path of its mesh in the
                    // project directory before path and checksum are recorded.
                    ToothPart baseMeshForSurgicalGuideDesignStaticJaw = sgdiStaticJaw.PartUsedForGuideDesign;
                    if (baseMeshForSurgicalGuideDesignStaticJaw.PartType == ToothPartType.Prosthesis && string.IsNullOrEmpty(baseMeshForSurgicalGuideDesignStaticJaw.FileName))
                    {
                        baseMeshForSurgicalGuideDesignStaticJaw.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(baseMeshForSurgicalGuideDesignStaticJaw, jaw.ProjectDir);
                    }
                    pdfwriter.AdditionalPDFInfo["/FilePathOfBaseMeshForGuideDesignForStaticJaw"] = baseMeshForSurgicalGuideDesignStaticJaw.FileName;
                    pdfwriter.AdditionalPDFInfo["/ChecksumOfBaseMeshForGuideDesignForStaticJaw"] = ImplantPlanningHelper.GetChecksumOfMesh(baseMeshForSurgicalGuideDesignStaticJaw);
                }
                if (sgdiMovingJaw != null)
                {
                    // Same recording for the moving jaw, under keys ending in "ForMovingJaw".
                    ToothPart baseMeshForSurgicalGuideDesignMovingJaw = sgdiMovingJaw.PartUsedForGuideDesign;
                    if (baseMeshForSurgicalGuideDesignMovingJaw.PartType == ToothPartType.Prosthesis && string.IsNullOrEmpty(baseMeshForSurgicalGuideDesignMovingJaw.FileName))
                    {
                        baseMeshForSurgicalGuideDesignMovingJaw.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(baseMeshForSurgicalGuideDesignMovingJaw, jaw.ProjectDir);
                    }
                    pdfwriter.AdditionalPDFInfo["/FilePathOfBaseMeshForGuideDesignForMovingJaw"] = baseMeshForSurgicalGuideDesignMovingJaw.FileName;
                    pdfwriter.AdditionalPDFInfo["/ChecksumOfBaseMeshForGuideDesignForMovingJaw"] = ImplantPlanningHelper.GetChecksumOfMesh(baseMeshForSurgicalGuideDesignMovingJaw);
                }

                // needed for checks up to date status / checks if the surgical guide has to be recreated
                pdfwriter.AdditionalPDFInfo["/TiltProjectMatrix"] = (jaw.TiltProjectMatrix.Inverse()).ToStringHighestPrecision(true);

                // Last cancellation check, so the callback fires only when the PDF is really about
                // to be written.
                if (watchDog != null && watchDog.CancellationPending)
                    throw new UserBreakException();

                // Calling callback function to trigger info into DivMainWindow
                onReportWriteStart?.Invoke();

                await pdfwriter.WriteReportAsync(report, watchDog);

                // The write is checked by whether the file now exists, not by a return value.
                if (!File.Exists(report.FilePathCompleteUNC))
                {
                    throw new WriteSurgicalGuideReportException("Surgical guide report could not be saved to disk because of writing errors.");
                }
            }
            return filenameUNC;
        }

        /// <summary>
        /// Removes guide output from the project. First the guide info processor, created by
        /// reflection from its type name, resets its use count for finished guide parts of this
        /// jaw. Then every listed guide output file is deleted. Files that can't be deleted are
        /// collected in the shared list ImplantPlanningHelper.NotDeletedTemporaryOutputFiles, and
        /// FailedDeletionOfOutputFileException is thrown. Only if every deletion succeeds are all
        /// planning implants marked as having no guide output.
        /// </summary>
        public void DeleteSurgicalGuideOutputDataFromProjectDir()
        {
            DentalProcessorInfo dpi = new DentalProcessorInfo()
            {
                ProcessorType = "DentalProcessors.SurgicalGuideInfoGenerationProcessor"
            };
            bool successful = false;
            try
            {
                // A failed creation or a failed cast to IResetProcessorUsedCount is caught and
                // only stops the reset. Deletion still follows, and only a debugger session turns
                // this into an exception.
                IProcessor processor = (IProcessor)Activator.CreateInstance(dpi.Type);
                if (processor != null)
                {
                    ((IResetProcessorUsedCount)processor).ResetProcessorUsedCountFromExternal(GetJaw(), new ToothPartTypeCollection(ToothPartType.SurgicalGuideFinished));
                    successful = true;
                }
            }
            catch (Exception)
            {
                successful = false;
            }
            if (!successful && Debugger.IsAttached) throw new Exception("Could not create processor instance: DentalProcessors.SurgicalGuideInfoGenerationProcessor");

            // The shared list is cleared first, so after this call it holds only the failures of
            // this run.
            ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Clear();
            foreach (string file in SurgicalGuideRelatedOutputFilesWithCompletePathUNC)
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                    // Only the bare file name after the last backslash is recorded, e.g.
                    // "a_surgicalguide.pdf" from "\\?\C:\p\a_surgicalguide.pdf". Other exception
                    // types are not caught and leave the method.
                    ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Add(file.Substring(file.LastIndexOf('\\') + 1));
                }
                catch (UnauthorizedAccessException)
                {
                    ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Add(file.Substring(file.LastIndexOf('\\') + 1));
                }
                finally
                {
                    // Because it sits in finally, the notification is shown once for each listed
                    // file, whether or not its deletion succeeded.
                    DentalGUIHelper.ExoNotification.Show(ConfigBase.Translation["SurgicalGuideOutputManager.DeletedFilesNotification.Message"], ConfigBase.Translation["SurgicalGuideOutputManager.DeletedFilesNotification.Header"], MessageBoxImage.Information, true);
                }
            }
            if (ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Count > 0)
            {
                throw new ImplantPlanningHelper.FailedDeletionOfOutputFileException("Deleting old output files from project directory failed. Reason: IOException or UnauthorizedAccessException");
            }
            // Reached only when no file was left behind, so the flags are not cleared while stale
            // output remains.
            foreach (PlanningImplant implant in ImplantPlanningHelper.PlanningImplants)
            {
                implant.IsSurgicalGuideOutputDataGeneratedForMe = false;
            }
        }

        /// <summary>
        /// Asks the user before guide output is removed. It returns true when there were no guide
        /// files or the user confirmed and deletion succeeded. It returns false when the user
        /// cancels or deletion throws, in which case an error box is shown. The files are listed
        /// once for the count and once more for the message, so the directory is scanned more than
        /// once.
        /// </summary>
        public bool AskUserToDeleteSurgicalGuideOutputData()
        {
            try
            {
                if (SurgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0)
                {
                    string warningMessage = ConfigBase.Translation["SurgicalGuideOutputManager.CriticalModificationOfOutputData.Message"];
                    foreach (string file in SurgicalGuideRelatedOutputFilesWithCompletePathUNC)
                    {
                        // Each file name goes on its own line under the translated warning text.
                        warningMessage += Environment.NewLine + Path.GetFileName(file);
                    }
                    if (MessageBoxResult.OK == ExoMessageBox.Show(warningMessage, ConfigBase.Translation["SurgicalGuideOutputManager.CriticalModificationOfOutputData.Header"], MessageBoxButton.OKCancel))
                    {
                        DeleteSurgicalGuideOutputDataFromProjectDir();
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                ExoMessageBox.Show(ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Message"], ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Header"]);
                return false;
            }
            finally
            {
                // Runs on every path, including when there were no files, so the screenshot
                // editor's warning indicators always match the files now on disk.
                if (Application.Current.MainWindow is IDentalCADWindow dentalCadMainWindow)
                {
                    dentalCadMainWindow.UpdateWarningIndicatorsInOpenScreenshotImageEditor();
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the final scene file for the guide output next to the other outputs. It returns
        /// true on success and never returns false: invalid input, a scene that can't be saved, or
        /// any write failure raises WriteSurgicalGuideReportException.
        /// </summary>
        public bool WriteSurgicalGuideSceneFile(Jaw jaw_, Scene scene_)
        {
            if (jaw_ == null || scene_ == null || jaw_.ImplantPlanningData == null)
            {
                throw new WriteSurgicalGuideReportException("Invalid input data for saving final planning result scene file.");
            }
            string reasonWhyWritingOfSceneFileIsNotPossible;
            // The jaw reports why a scene can't be saved; that reason goes into the exception
            // message.
            if (!jaw_.CheckSaveScenePossibility(out reasonWhyWritingOfSceneFileIsNotPossible, true))
            {
                throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file. Scene writing is not possible due to: " + reasonWhyWritingOfSceneFileIsNotPossible);
            }
            string sceneFileNameUNC = string.Empty;
            try
            {
                // Implants are flagged before the file is written. The catch blocks don't undo
                // this, so the flags stay set when writing fails.
                foreach (Tooth tooth in jaw_.Teeth)
                {
                    PlanningImplant implant = (PlanningImplant)tooth[ToothPartType.Implant];
                    if (implant != null)
                        implant.IsSurgicalGuideOutputDataGeneratedForMe = true;
                };

                sceneFileNameUNC = this.CreateFilenameAfterNamingConvention("surgicalGuideScene", JawSuffix, FileNameMarker, ".implantPlanningScene");

                // Thrown inside the try, so this exception is caught by the general handler below
                // and reported as an unknown error.
                if (sceneFileNameUNC == null || sceneFileNameUNC.Length == 0)
                {
                    throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file. No valid scene file name.");
                }

                string sceneFileUNCProjectPath = Path.Combine(ProjectDirUNC, sceneFileNameUNC);

                // Records the vendor product name and the build number of the entry assembly as
                // the scene's creator.
                String implantPlanningOutputFileGeneratedBy = ConfigBase.ApplicationSettings.VendorProductName + " [Engine build " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build.ToString() + "]";
                SceneFile sceneFile = new SceneFile(scene_, jaw_, implantPlanningOutputFileGeneratedBy);

                // Create scene screenshot if necessary
                Tuple<byte[], string> sceneScreenshotData = null;

                // No screenshot is taken while exception handling is running; the scene is still
                // written without one.
                if (!DentalConfig.ErrorReporting.IsExceptionHandlingRunningNow)
                {
                    if (ApplicationSettings.SaveSceneScreenshotToImageFile || ApplicationSettings.SaveSceneScreenshotInSceneFile)
                    {
                        // The screenshot is taken on the UI dispatcher when one exists and isn't
                        // shutting down; otherwise it is taken on the current thread.
                        if (Application.Current.Dispatcher != null && !Application.Current.Dispatcher.HasShutdownStarted)
                        {
                            sceneScreenshotData = Application.Current.Dispatcher.Invoke(() =>
                            {
                                return sceneFile.UpdateSceneScreenshot(ApplicationSettings.SaveSceneScreenshotFormat, ApplicationSettings.SaveSceneScreenshotInSceneFile);
                            }
                            );
                        }
                        else
                        {
                            sceneScreenshotData = sceneFile.UpdateSceneScreenshot(ApplicationSettings.SaveSceneScreenshotFormat, ApplicationSettings.SaveSceneScreenshotInSceneFile);
                        }

                        // When the screenshot is only embedded in the scene file, the returned
                        // data is dropped, so no separate image file is written below.
                        if (!ApplicationSettings.SaveSceneScreenshotToImageFile)
                        {
                            sceneScreenshotData = null;
                        }
                    }
                }
                // The UNC marker is removed from the path before serializing. The same plain path
                // is the base for the screenshot file name.
                sceneFile.Serialize(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(sceneFileUNCProjectPath));
                // Cleared only after serialization succeeded.
                jaw_.NeedSaveScene = false;

                // Write scene screenshot file if necessary
                if (ApplicationSettings.SaveSceneScreenshotToImageFile && sceneScreenshotData != null && sceneScreenshotData.Item1 != null)
                {
                    SceneFile.SaveSceneScreenshotImageDataToFile(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(sceneFileUNCProjectPath), sceneScreenshotData);
                }
            }
            catch (IOException e)
            {
                // A failed write clears the last scene file name; the exception message names the
                // path that was tried.
                jaw_.LastSceneFileName = null;
                throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file: " + Path.Combine(ProjectDirUNC, sceneFileNameUNC) + ". Reason: " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                jaw_.LastSceneFileName = null;
                throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file: " + Path.Combine(ProjectDirUNC, sceneFileNameUNC) + ". Reason: " + e.Message);
            }
            catch (Exception e)
            {
                jaw_.LastSceneFileName = null;
                // Unexpected failures are passed to the error reporting first, then rethrown
                // wrapped so callers see one exception type.
                DentalConfig.ErrorReporting.HandleException(e, false);
                throw new WriteSurgicalGuideReportException("Unknown error occurred saving final scene file: " + e.Message);
            }
            return true;
        }
    }
}
