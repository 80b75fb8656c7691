/*
 * Produces the surgical guide outputs for one jaw and manages them in the project directory. A
 * single shared manager, rebuilt whenever a different jaw is passed in, finds output files by
 * file-name markers and jaw suffixes. Report generation saves the guide, fixation guide,
 * prosthesis-extract and modified base meshes plus the info file, then records their names, hashes
 * and checksums as extra PDF info before writing the PDF. Deletion resets the info processor's
 * used count, removes the found files and clears each implant's generated flag. Scene writing
 * marks the implants as generated before serializing the scene.
 */
using DentalBaseDotNet;
using DentalBaseDotNet.Geometry.Objects;
using DentalCommon.Helpers;
using DentalConfig;
using static DentalConfig.Utils.FileUtil;
using DentalConfigEntries;
using DentalConfigEntries.ImplantPlanning;
using DentalData;
using DentalData.ImplantPlanning;
using DentalGUIHelper;
using DentalHelperLib.PlanningReport;
using DentalHelperLib.SurgicalGuide.SurgicalGuideReport;
using ImplantPlanningHelper = DentalHelperLib.ImplantPlanning.ImplantPlanningHelper;
using PDFReportWriter = DentalHelperLib.PlanningReport.PDFReportWriter;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ExoNetArchive;
using System.Collections.Concurrent;
using DentalHelperLib.ImplantPlanning;
using Alphaleonis.Win32.Filesystem;
using DentalData.ScreenshotItemInformation;
using static DentalHelperLib.EventsLibrary.EventProvider;
using DentalServices;

namespace DentalHelperLib.SurgicalGuide
{
    /// <summary>
    /// single instance of implant planning output data manager
    /// </summary>
    public class SurgicalGuideOutputManager : ImplantPlanningOutputDataManagerBase
    {
        #region class members
        /// <summary>
        /// Shared instance handed out by Instance; it is replaced when a different jaw is passed
        /// and set to null by ResetOutputDataManager, so the next Instance call builds a fresh one.
        /// </summary>
        private static SurgicalGuideOutputManager _instance;
        /// <summary>
        /// Singletion constructor
        /// </summary>
        private SurgicalGuideOutputManager(Jaw jaw) : base(jaw)
        {
        }
        #endregion
        #region static instance methods
        /// <summary>
        /// returns the single instance of implant planning output data manager
        /// </summary>
        /// <returns></returns>
        public static SurgicalGuideOutputManager Instance(Jaw jaw)
        {
            // Lazy creation: the first call fixes the jaw that later calls are compared against.
            if (_instance == null)
            {
                _instance = new SurgicalGuideOutputManager(jaw);
            }
            else
            {
                // The jaw is compared with !=; a mismatch throws while a debugger is attached, and
                // otherwise the shared manager is silently replaced by one for the new jaw.
                if (jaw != _instance._jaw)        // a different jaw instance --> --> re-initialize
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Dear developer: why is the passed jaw different to the one in the current output manager instance?");

                    _instance = new SurgicalGuideOutputManager(jaw);
                }
            }
            return _instance;
        }
        #endregion


        /// <summary>
        /// Thrown by the report, file-saving and scene-writing steps below, which lets callers tell
        /// these failures apart from the UserBreakException raised on cancellation.
        /// </summary>
        public class WriteSurgicalGuideReportException : Exception
        {
            public WriteSurgicalGuideReportException() { }
            public WriteSurgicalGuideReportException(string message) : base(message) { }
            public WriteSurgicalGuideReportException(string message, Exception inner) : base(message, inner) { }
        }

        public class DrillProtocolGenerationFailedException : Exception
        {
            public DrillProtocolGenerationFailedException() { }
            public DrillProtocolGenerationFailedException(string message) : base(message) { }
            public DrillProtocolGenerationFailedException(string message, Exception innerException) : base(message, innerException) { }
        }

        #region public properites
        /// <summary>
        /// Checks if the project directory contains surgical guide related output files.
        /// </summary>
        public bool ProjectDirectoryContainsSurgicalGuideFiles => SurgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0;
        /// <summary>
        /// returns the file name marker
        /// </summary>
        public override string FileNameMarker => "_surgicalguide";
        /// <summary>
        /// Marker placed in the name of the output error log file.
        /// </summary>
        protected override string OutputErrorLogFileMarker => string.Concat("-outputError");

        /// <summary>
        /// Tells the base class that screenshot data exported here belongs to the surgical guide
        /// target.
        /// </summary>
        protected override ScreenshotExportTargets ScreenshotDataExportTarget => ScreenshotExportTargets.SurgicalGuide;

        /// <summary>
        /// Translated confirmation text the base class shows when it checks for updated screenshot
        /// data.
        /// </summary>
        protected override string ScreenshotDataExportConfirmationMessage => ConfigBase.Translation["SurgicalGuide.OutputGeneration.CheckForUpdatedScreenshotData.Message"];

        protected override string ScreenshotDataExportContinueDescription => ConfigBase.Translation["SurgicalGuide.OutputGeneration.CheckForUpdatedScreenshotData.Continue.Description"];

        #endregion

        #region public methods
        /// <summary>
        /// Resets the surgical guide output data manager.
        /// </summary>
        public override void ResetOutputDataManager()
        {
            // The base state is cleared first; dropping the shared instance then forces Instance
            // to build a new manager on its next call.
            base.ResetOutputDataManager();
            _instance = null;
        }

        /// <summary>
        /// Returns path of the surgical guide info file path.
        /// </summary>
        public string GetSurgicalGuideInfoFileName()
        {
            // Returns only a file name, not a path: the prefix without the description marker,
            // then the jaw suffix, the "_surgicalguide" marker and the extension for the surgical
            // guide info type. For example, prefix "P" with suffix "-upperjaw" gives
            // "P-upperjaw_surgicalguide" followed by that extension.
            return $"{GetOutputFilePrefix(attachDescriptionMarker: false)}{JawSuffix}{FileNameMarker}{ConstructionInfoFileWriter.GetFileExtensionByInfoType(ConstructionInfoFileWriter.InfoType.SurgicalGuideInfo)}";
        }

        /// <summary>
        /// List of files that the surgical guide output generation worked on.
        /// </summary>
        public List<string> SurgicalGuideRelatedOutputFilesWithCompletePathUNC
        {
            // The directory is scanned again on every access, so callers that read this property
            // twice may see different lists if files change in between.
            get
            {
                // Without a jaw, its surgical guide and planning data, or a project directory
                // there is nothing to scan, and an empty list is returned instead of null.
                if (GetJaw() == null || GetJaw().SurgicalGuideData == null || GetJaw().ImplantPlanningData == null || GetJaw().ProjectDir.IsNullOrEmpty())
                    return new List<string>();

                var projectDirectorySurgicalGuideOutputFiles = new List<string>();
                // Only files directly in the project directory are listed; a file qualifies when
                // its name contains the surgical guide marker, "-SurgicalGuidePart" or
                // "_fixationguide" (case-sensitive), and each path is converted to UNC form.
                Directory.GetFiles(ProjectDirUNC).ToList().FindAll(
                    f => Path.GetFileName(f).Contains(FileNameMarker) ||
                         Path.GetFileName(f).Contains("-SurgicalGuidePart") ||
                         Path.GetFileName(f).Contains("_fixationguide")).ForEach(
                         fileName => { projectDirectorySurgicalGuideOutputFiles.Add(FileIOLongPath.MakeUNC(fileName)); });

                // When the user chose a jaw, files for that jaw come first, followed by files
                // carrying no jaw suffix, and files for the other jaw are dropped. With the upper
                // jaw chosen, "a-upperjaw_surgicalguide.stl", "a-lowerjaw_surgicalguide.stl" and
                // "a_surgicalguide.pdf" yield the first and the third, in that order.
                if (GetJaw().ImplantPlanningData.UserDecidedToPlanOnUpperJaw != null)
                {
                    var decidedFiles = projectDirectorySurgicalGuideOutputFiles.FindAll(
                        f => Path.GetFileName(f).Contains(GetJaw().ImplantPlanningData.UserDecidedToPlanOnUpperJaw.Value ? "-upperjaw" : "-lowerjaw"));
                    var otherFiles = projectDirectorySurgicalGuideOutputFiles.FindAll(
                        f => !Path.GetFileName(f).Contains("-upperjaw") && !Path.GetFileName(f).Contains("-lowerjaw"));
                    decidedFiles.AddRange(otherFiles);
                    return decidedFiles;
                }

                // With no chosen jaw, an empty JawSuffix keeps every found file; otherwise the
                // files matching JawSuffix plus those without any jaw suffix are kept, in
                // directory order.
                return JawSuffix.IsNullOrEmpty() ? projectDirectorySurgicalGuideOutputFiles :
                    projectDirectorySurgicalGuideOutputFiles.FindAll(f => (!Path.GetFileName(f).Contains("-upperjaw") && !Path.GetFileName(f).Contains("-lowerjaw")) || Path.GetFileName(f).Contains(JawSuffix));
            }
        }



        /// <summary>
        /// Writes the surgical guide report file.
        /// </summary>
        public async Task<string> WriteSurgicalGuideReport(Jaw jaw, Scene scene, bool skipFullDrillSequenceGeneration, AsyncAwaitHelper asyncAwaitHelper = null)
        {
            // The report path is built before the input check, so a null jaw, a null scene or an
            // unusable name all lead to an empty string rather than an exception.
            var filePathComplete = CreateFilenameAfterNamingConvention("surgicalGuideReport", JawSuffix, FileNameMarker, ".pdf");
            if (jaw == null || scene == null || filePathComplete == null)
                return string.Empty;

            if (asyncAwaitHelper == null)
            {
                // A helper bound to the jaw's dispatcher is created when the caller passes none,
                // so every awaited call below has one.
                asyncAwaitHelper = new AsyncAwaitHelper(jaw.Dispatcher);
            }
            // The watchdog may still be null, which is why each cancellation check below tests it
            // before reading CancellationPending.
            var cancellationToken = asyncAwaitHelper?.WatchDog;

            // The holder is disposed when the using block ends, whether the method returns or
            // throws.
            using (var hourGlassHolder = new HourGlassHolder())
            {
                var surgicalGuideParts = jaw.AllPartsOfType(ToothPartType.BoneGuidedTesselated);
                var fixationGuideParts = jaw.AllPartsOfType(ToothPartType.FixationGuideTesselated);
                var baseMeshParts = jaw.AllPartsOfType(ToothPartType.Tesselated);
                // Outside BOTH mode the first surgical guide part is taken as the static one. In
                // BOTH mode the static jaw is the part whose tooth is lower; the fixation guide
                // and base mesh lookups on the next two lines follow the same rule but yield null
                // when nothing is found.
                var mergedSurgicalGuidePartForStaticJaw = jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.BOTH ? surgicalGuideParts[0] : surgicalGuideParts.Find(tp => tp.Tooth.IsLower.GetValueOrDefault(false));
                var mergedFixationGuidePartForStaticJaw = jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.BOTH ? (fixationGuideParts.Count > 0 ? fixationGuideParts[0] : null) : fixationGuideParts.Find(tp => tp.Tooth.IsLower.GetValueOrDefault(false));
                var prostheticExtractStlPathForStaticJaw = jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.BOTH ? (baseMeshParts.Count > 0 ? baseMeshParts[0] : null) : baseMeshParts.Find(tp => tp.Tooth.IsLower.GetValueOrDefault(false));
                // The design information is looked up under the jaw type of the chosen static
                // guide part, so that part must have a matching entry.
                var sgBaseMeshDesignInformationStaticJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[mergedSurgicalGuidePartForStaticJaw.JawType];
                // Starts as the static jaw's design information on purpose; it is replaced below
                // only when BOTH mode has a MOVING entry, so the moving-jaw steps further down
                // always have an object; the modified base mesh step skips it while it is the
                // static jaw's.
                var sgBaseMeshDesignInformationMovingJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[mergedSurgicalGuidePartForStaticJaw.JawType];
                // A modified base mesh is considered only when the design part is of an
                // unsegmented type and no gingiva contact surface was defined; otherwise it stays
                // null and is never saved.
                var modifiedSurgicalGuideBaseMeshStaticJaw = ToothPartTypeCollection.Unsegmented.Contains(sgBaseMeshDesignInformationStaticJaw.PartUsedForGuideDesign.PartType) && !sgBaseMeshDesignInformationStaticJaw.DefineGingivaContactSurface ? sgBaseMeshDesignInformationStaticJaw.PartUsedForGuideDesign : null;

                // Moving-jaw parts exist only in BOTH mode and are the parts whose tooth is upper;
                // in every other mode they stay null and their save and metadata steps are
                // skipped.
                var mergedSurgicalGuidePartForMovingJaw = jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BOTH ? surgicalGuideParts.Find(tp => tp.Tooth.IsUpper.GetValueOrDefault(false)) : null;
                var mergedFixationGuidePartForMovingJaw = jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BOTH ? fixationGuideParts.Find(tp => tp.Tooth.IsUpper.GetValueOrDefault(false)) : null;
                var prostheticExtractStlPathForMovingJaw = jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BOTH ? baseMeshParts.Find(tp => tp.Tooth.IsUpper.GetValueOrDefault(false)) : null;
                ToothPart modifiedSurgicalGuideBaseMeshMovingJaw = null;
                // The moving-jaw design information and its modified base mesh are taken from the
                // MOVING entry only in BOTH mode and only when that entry exists.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BOTH &&
                    jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw.ContainsKey(JawType.MOVING))
                {
                    sgBaseMeshDesignInformationMovingJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.MOVING];
                    modifiedSurgicalGuideBaseMeshMovingJaw = ToothPartTypeCollection.Unsegmented.Contains(sgBaseMeshDesignInformationMovingJaw.PartUsedForGuideDesign.PartType) && !sgBaseMeshDesignInformationMovingJaw.DefineGingivaContactSurface ? sgBaseMeshDesignInformationMovingJaw.PartUsedForGuideDesign : null;
                }

                // When output writing or saving for production is disabled, no mesh or info file
                // is written here, but the PDF report with its metadata is still produced below.
                if (!Viewer.CustomerDisableOutputWriting && !Config.ApplicationSettings.SaveFileToProductionDisabled)
                {
                    // Each production save runs through the helper; a non-OK result becomes a
                    // UserBreakException if cancellation is pending and a
                    // WriteSurgicalGuideReportException otherwise, which stops every later step.
                    if (await asyncAwaitHelper.callFuncAsync(() => mergedSurgicalGuidePartForStaticJaw.SaveToFileForProduction(mergedSurgicalGuidePartForStaticJaw.SaveFileName, cancellationToken)) != RetVal.OK)
                    {
                        if (cancellationToken != null && cancellationToken.CancellationPending) throw new UserBreakException();
                        throw new WriteSurgicalGuideReportException("Saving of merged surgical guide parts for static jaw was not successful.");
                    }
                    // The fixation guide is optional, so a null part skips the save instead of
                    // failing.
                    if (mergedFixationGuidePartForStaticJaw != null && await asyncAwaitHelper.callFuncAsync(() => mergedFixationGuidePartForStaticJaw.SaveToFileForProduction(mergedFixationGuidePartForStaticJaw.SaveFileName, cancellationToken)) != RetVal.OK)
                    {
                        if (cancellationToken != null && cancellationToken.CancellationPending) throw new UserBreakException();
                        throw new WriteSurgicalGuideReportException("Saving of merged fixation guide parts for static jaw was not successful.");
                    }

                    // In non-BOTH mode the moving-jaw parts are null, so this save and the next
                    // are skipped.
                    if (mergedSurgicalGuidePartForMovingJaw != null && await asyncAwaitHelper.callFuncAsync(() => mergedSurgicalGuidePartForMovingJaw.SaveToFileForProduction(mergedSurgicalGuidePartForMovingJaw.SaveFileName, cancellationToken)) != RetVal.OK)
                    {
                        if (cancellationToken != null && cancellationToken.CancellationPending) throw new UserBreakException();
                        throw new WriteSurgicalGuideReportException("Saving of merged surgical guide parts for moving jaw was not successful.");
                    }
                    if (mergedFixationGuidePartForMovingJaw != null && await asyncAwaitHelper.callFuncAsync(() => mergedFixationGuidePartForMovingJaw.SaveToFileForProduction(mergedFixationGuidePartForMovingJaw.SaveFileName, cancellationToken)) != RetVal.OK)
                    {
                        if (cancellationToken != null && cancellationToken.CancellationPending) throw new UserBreakException();
                        throw new WriteSurgicalGuideReportException("Saving of merged fixation guide parts for moving jaw was not successful.");
                    }

                    // Writes the info file under the name from GetSurgicalGuideInfoFileName;
                    // unlike the mesh saves, a failure here is always reported as a write error,
                    // even when cancellation is pending.
                    if (!await asyncAwaitHelper.callFuncAsync(() => ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.SurgicalGuideInfo, GetSurgicalGuideInfoFileName(), cancellationToken)))
                        throw new WriteSurgicalGuideReportException("Saving of surgical guide info was not successful.");

                    // The extracted prosthesis parts are saved directly as binary STL with an
                    // identity transform, without going through the async helper.
                    if (prostheticExtractStlPathForStaticJaw != null && prostheticExtractStlPathForStaticJaw.SaveToFile(MeshFileFormat.STL_Binary, prostheticExtractStlPathForStaticJaw.SaveFileName, Matrix4.Identity) != RetVal.OK)
                        throw new WriteSurgicalGuideReportException("Saving of dual scan extracted prosthesis bottom part for static jaw was not successful.");

                    if (prostheticExtractStlPathForMovingJaw != null && prostheticExtractStlPathForMovingJaw.SaveToFile(MeshFileFormat.STL_Binary, prostheticExtractStlPathForMovingJaw.SaveFileName, Matrix4.Identity) != RetVal.OK)
                        throw new WriteSurgicalGuideReportException("Saving of dual scan extracted prosthesis bottom part for moving jaw was not successful.");

                    // The modified base mesh is saved only when this setting is on, and it also
                    // decides the SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration flag
                    // kept on the design information.
                    if (ApplicationSettingsProviderImplantPlanning.Instance.SurgicalGuideOutputManagerSaveModifiedBaseMeshIfNoProsthesis)
                    {
                        var guideBaseChecksum = sgBaseMeshDesignInformationStaticJaw.ChecksumAtFirstSelectionAsBaseMesh;
                        // The flag is set only when a modified mesh exists, a checksum was
                        // recorded when it was first picked as base mesh, and the current mesh
                        // checksum differs from it; for example a recorded "A" against a current
                        // "B" sets it, while a missing recorded checksum clears it.
                        sgBaseMeshDesignInformationStaticJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration = modifiedSurgicalGuideBaseMeshStaticJaw != null && !guideBaseChecksum.IsNullOrEmpty() && !guideBaseChecksum.Equals(ImplantPlanningHelper.GetChecksumOfMesh(modifiedSurgicalGuideBaseMeshStaticJaw));
                        // The file name is SaveFileName with its extension replaced by that of
                        // FileName, while the content is always written as binary STL.
                        if (sgBaseMeshDesignInformationStaticJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration && modifiedSurgicalGuideBaseMeshStaticJaw.SaveToFile(MeshFileFormat.STL_Binary, System.IO.Path.ChangeExtension(modifiedSurgicalGuideBaseMeshStaticJaw.SaveFileName, Path.GetExtension(modifiedSurgicalGuideBaseMeshStaticJaw.FileName)), Matrix4.Identity) != RetVal.OK)
                            throw new WriteSurgicalGuideReportException("Saving of modified base mesh for bottom guide design for static jaw was not successful.");
                        //dental servies might not have a base mesh for SG design for the moving jaw
                        if (!ReferenceEquals(sgBaseMeshDesignInformationMovingJaw, sgBaseMeshDesignInformationStaticJaw))
                        {
                            guideBaseChecksum = sgBaseMeshDesignInformationMovingJaw?.ChecksumAtFirstSelectionAsBaseMesh;
                            sgBaseMeshDesignInformationMovingJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration = modifiedSurgicalGuideBaseMeshMovingJaw != null && !guideBaseChecksum.IsNullOrEmpty() && !guideBaseChecksum.Equals(ImplantPlanningHelper.GetChecksumOfMesh(modifiedSurgicalGuideBaseMeshMovingJaw));
                            if (sgBaseMeshDesignInformationMovingJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration && modifiedSurgicalGuideBaseMeshMovingJaw.SaveToFile(MeshFileFormat.STL_Binary, System.IO.Path.ChangeExtension(modifiedSurgicalGuideBaseMeshMovingJaw.SaveFileName, Path.GetExtension(modifiedSurgicalGuideBaseMeshMovingJaw.FileName)), Matrix4.Identity) != RetVal.OK)
                                throw new WriteSurgicalGuideReportException("Saving of modified base mesh for bottom guide design for moving jaw was not successful.");
                        }
                    }
                }

                // The writer's AdditionalPDFInfo collects the name, creation time and SHA-256 hash
                // entries filled in below and is used when WriteReportAsync runs.
                var pdfReport = new PDFReportWriter();
                var jawSuffixToDisplay = string.Empty;
                // A suffix equal to "-upperjaw", ignoring case, shows the upper jaw text; any
                // other non-empty suffix shows the lower jaw text, and an empty suffix shows
                // nothing.
                if (!JawSuffix.IsNullOrEmpty())
                    jawSuffixToDisplay = JawSuffix.ToLowerInvariant().Equals("-upperjaw") ? ConfigBase.Translation["ImplantPlanningReport.UpperJaw"] : ConfigBase.Translation["ImplantPlanningReport.LowerJaw"];

                // PageWritten is raised with false before the report is built and with true once
                // all metadata has been filled in.
                SurgicalGuideReport.SurgicalGuideReport.PageWritten?.Invoke(false);
                var surgicalGuideReport = new SurgicalGuideReport.SurgicalGuideReport(jaw, scene, ConfigBase.Translation["SurgicalGuideReport.CoverPage.Title.v1"],
                    jawSuffixToDisplay, Time, skipFullDrillSequenceGeneration, asyncAwaitHelper);

                // The report must finish its async initialization before its file path is set and
                // it is written.
                await surgicalGuideReport.InitializeAsync();

                surgicalGuideReport.FilePathCompleteUNC = filePathComplete;

                // Pointing FileName at SaveFileName makes the hash below cover the file saved for
                // production; the same step is repeated for each optional part that is present.
                mergedSurgicalGuidePartForStaticJaw.FileName = mergedSurgicalGuidePartForStaticJaw.SaveFileName;
                var fileName = mergedSurgicalGuidePartForStaticJaw.FileName;
                var filePath = FileIOLongPath.MakeUNC(fileName);
                var fileHash = GetSHA256Hash(fileName);
                // Only the bare file name goes into the metadata, while the hash is computed from
                // the full path.
                pdfReport.AdditionalPDFInfo["/FileNameOfSurgicalGuideForStaticJaw"] = Path.GetFileName(filePath);
                pdfReport.AdditionalPDFInfo["/CreationDateOfSurgicalGuideForStaticJaw"] = Time.ToString();
                pdfReport.AdditionalPDFInfo["/SHA256FileHashOfSurgicalGuideForStaticJaw"] = fileHash;

                if (mergedSurgicalGuidePartForMovingJaw != null)
                {
                    mergedSurgicalGuidePartForMovingJaw.FileName = mergedSurgicalGuidePartForMovingJaw.SaveFileName;
                    fileName = mergedSurgicalGuidePartForMovingJaw.FileName;
                    filePath = FileIOLongPath.MakeUNC(fileName);
                    fileHash = GetSHA256Hash(fileName);
                    pdfReport.AdditionalPDFInfo["/FileNameOfSurgicalGuideForMovingJaw"] = Path.GetFileName(filePath);
                    pdfReport.AdditionalPDFInfo["/CreationDateOfSurgicalGuideForMovingJaw"] = Time.ToString();
                    pdfReport.AdditionalPDFInfo["/SHA256FileHashOfSurgicalGuideForMovingJaw"] = fileHash;
                }

                if (prostheticExtractStlPathForStaticJaw != null)
                {
                    prostheticExtractStlPathForStaticJaw.FileName = prostheticExtractStlPathForStaticJaw.SaveFileName;
                    fileName = prostheticExtractStlPathForStaticJaw.FileName;
                    filePath = FileIOLongPath.MakeUNC(fileName);
                    fileHash = GetSHA256Hash(fileName);
                    pdfReport.AdditionalPDFInfo["/FileNameOfExtractedProsthesisBottomForStaticJaw"] = Path.GetFileName(filePath);
                    pdfReport.AdditionalPDFInfo["/CreationDateOfExtractedProsthesisBottomForStaticJaw"] = Time.ToString();
                    pdfReport.AdditionalPDFInfo["/SHA256FileHashOfExtractedProsthesisBottomForStaticJaw"] = fileHash;
                }
                if (prostheticExtractStlPathForMovingJaw != null)
                {
                    prostheticExtractStlPathForMovingJaw.FileName = prostheticExtractStlPathForMovingJaw.SaveFileName;
                    fileName = prostheticExtractStlPathForMovingJaw.FileName;
                    filePath = FileIOLongPath.MakeUNC(fileName);
                    fileHash = GetSHA256Hash(fileName);
                    pdfReport.AdditionalPDFInfo["/FileNameOfExtractedProsthesisBottomForMovingJaw"] = Path.GetFileName(filePath);
                    pdfReport.AdditionalPDFInfo["/CreationDateOfExtractedProsthesisBottomForMovingJaw"] = Time.ToString();
                    pdfReport.AdditionalPDFInfo["/SHA256FileHashOfExtractedProsthesisBottomForMovingJaw"] = fileHash;
                }
                if (mergedFixationGuidePartForStaticJaw != null)
                {
                    mergedFixationGuidePartForStaticJaw.FileName = mergedFixationGuidePartForStaticJaw.SaveFileName;
                    fileName = mergedFixationGuidePartForStaticJaw.FileName;
                    filePath = FileIOLongPath.MakeUNC(fileName);
                    fileHash = GetSHA256Hash(fileName);
                    pdfReport.AdditionalPDFInfo["/FileNameOfFixationGuideForStaticJaw"] = Path.GetFileName(filePath);
                    pdfReport.AdditionalPDFInfo["/CreationDateOfFixationGuideForStaticJaw"] = Time.ToString();
                    pdfReport.AdditionalPDFInfo["/SHA256FileHashOfFixationGuideForStaticJaw"] = fileHash;
                }
                if (mergedFixationGuidePartForMovingJaw != null)
                {
                    mergedFixationGuidePartForMovingJaw.FileName = mergedFixationGuidePartForMovingJaw.SaveFileName;
                    fileName = mergedFixationGuidePartForMovingJaw.FileName;
                    filePath = FileIOLongPath.MakeUNC(fileName);
                    fileHash = GetSHA256Hash(fileName);
                    pdfReport.AdditionalPDFInfo["/FileNameOfFixationGuideForMovingJaw"] = Path.GetFileName(filePath);
                    pdfReport.AdditionalPDFInfo["/CreationDateOfFixationGuideForMovingJaw"] = Time.ToString();
                    pdfReport.AdditionalPDFInfo["/SHA256FileHashOfFixationGuideForMovingJaw"] = fileHash;
                }

                // The static registration checksum is always recorded; the moving one is added
                // only in BOTH mode.
                pdfReport.AdditionalPDFInfo["/ChecksumOfRegistrationObjectForStaticJaw"] = ImplantPlanningHelper.GetChecksumOfRegistrationObjectForStaticJaw();
                if (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BOTH)
                    pdfReport.AdditionalPDFInfo["/ChecksumOfRegistrationObjectForMovingJaw"] = ImplantPlanningHelper.GetChecksumOfRegistrationObjectForMovingJaw();

                // In dual-jaw planning both the STATIC and the MOVING design entries are read
                // directly, so both must exist.
                if (jaw.ImplantPlanningData.IsDualJawPlanning)
                {
                    var seletedToothPartFile = (jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.STATIC].PartUsedForGuideDesign);
                    // An uploaded STL with no file name gets its path resolved from the project
                    // directory, so the recorded path and checksum refer to a real file; this
                    // change stays on the part.
                    if (seletedToothPartFile.PartType == ToothPartType.UploadedStl && string.IsNullOrEmpty(seletedToothPartFile.FileName))
                        seletedToothPartFile.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(seletedToothPartFile, jaw.ProjectDir);
                    pdfReport.AdditionalPDFInfo["/FilePathOfBaseMeshForGuideDesignForStaticJaw"] = seletedToothPartFile.FileName;
                    pdfReport.AdditionalPDFInfo["/ChecksumOfBaseMeshForGuideDesignForStaticJaw"] = ImplantPlanningHelper.GetChecksumOfMesh(seletedToothPartFile);

                    seletedToothPartFile = (jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.MOVING].PartUsedForGuideDesign);
                    if (seletedToothPartFile.PartType == ToothPartType.UploadedStl && string.IsNullOrEmpty(seletedToothPartFile.FileName))
                        seletedToothPartFile.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(seletedToothPartFile, jaw.ProjectDir);

                    pdfReport.AdditionalPDFInfo["/FilePathOfBaseMeshForGuideDesignForMovingJaw"] = seletedToothPartFile.FileName;
                    pdfReport.AdditionalPDFInfo["/ChecksumOfBaseMeshForGuideDesignForMovingJaw"] = ImplantPlanningHelper.GetChecksumOfMesh(seletedToothPartFile);
                }
                else
                {
                    // A single planned jaw uses the MOVING entry when present, otherwise STATIC,
                    // but the result is always stored under the static-jaw keys.
                    var usedJawType = jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw.ContainsKey(JawType.MOVING) ? JawType.MOVING : JawType.STATIC;
                    var seletedToothPartFile = (jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[usedJawType].PartUsedForGuideDesign);
                    if (seletedToothPartFile.PartType == ToothPartType.UploadedStl && string.IsNullOrEmpty(seletedToothPartFile.FileName))
                        seletedToothPartFile.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(seletedToothPartFile, jaw.ProjectDir);

                    pdfReport.AdditionalPDFInfo["/FilePathOfBaseMeshForGuideDesignForStaticJaw"] = seletedToothPartFile.FileName;
                    pdfReport.AdditionalPDFInfo["/ChecksumOfBaseMeshForGuideDesignForStaticJaw"] = ImplantPlanningHelper.GetChecksumOfMesh(seletedToothPartFile);
                }

                // The inverse of the tilt matrix is written at the highest precision the formatter
                // offers.
                pdfReport.AdditionalPDFInfo["/TiltProjectMatrix"] = jaw.TiltProjectMatrix.Inverse().ToStringHighestPrecision(true);

                SurgicalGuideReport.SurgicalGuideReport.PageWritten?.Invoke(true);

                // This is the last cancellation check before the PDF is written.
                if (cancellationToken != null && cancellationToken.CancellationPending) throw new UserBreakException();

                await pdfReport.WriteReportAsync(surgicalGuideReport, asyncAwaitHelper);

                // The write result is checked by testing that the file exists afterwards; a
                // missing file is reported as a writing error.
                if (!File.Exists(surgicalGuideReport.FilePathCompleteUNC))
                    throw new WriteSurgicalGuideReportException("Surgical guide report could not be saved to disk because of writing errors.");
            }

            // The same path that was assigned to the report is returned on success.
            return filePathComplete;
        }

        /// <summary>
        /// Removes the surgical guide outputs and returns the planning to the not-yet-generated
        /// state: the info processor's used count is reset, the found files are deleted and every
        /// planning implant's generated flag is cleared.
        /// </summary>
        public void DeleteSurgicalGuideOutputDataFromProjectDir()
        {
            //Deletes last generated surgical guide info files
            var cInfo = new DentalProcessorInfo { ProcessorType = "DentalProcessors.SurgicalGuideInfoGenerationProcessor" };
            // Tracks whether the processor was created and reset; a failure only becomes an
            // exception while a debugger is attached and is otherwise ignored.
            bool isProcessorInstanceCreated = false;
            try
            {
                // The processor is created by reflection from the type that the type name resolves
                // to; any exception on the way is swallowed by the empty catch below.
                var proc = Activator.CreateInstance(cInfo.Type) as IProcessor;
                //We need to reset the used count of processor because it is counting internally that the output has to be generated
                if (proc != null)
                {
                    ((IResetProcessorUsedCount)proc).ResetProcessorUsedCountFromExternal(GetJaw(), new ToothPartTypeCollection(ToothPartType.BoneGuidedTesselated));
                    isProcessorInstanceCreated = true;
                }
            }
            catch (Exception) {/*do nothing*/ }

            if (!isProcessorInstanceCreated && Debugger.IsAttached)
            {
                throw new Exception($"Could not create processor instance: {cInfo.ProcessorType}");
            }

            // The list shared through ImplantPlanningHelper is cleared first so it afterwards
            // holds only the files that failed in this run.
            ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Clear();
            // The property rescans the directory here, so the files deleted are the ones present
            // now, not the ones shown earlier to the user.
            foreach (var fileDir in SurgicalGuideRelatedOutputFilesWithCompletePathUNC)
            {
                try
                {
                    // IO and access errors are caught per file so that the loop still tries every
                    // remaining file before reporting.
                    File.Delete(fileDir);
                }
                catch (IOException)
                {
                    // Only the part after the last backslash is kept, so the list holds bare file
                    // names.
                    ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Add(
                        fileDir.Substring(fileDir.LastIndexOf("\\") + 1));
                }
                catch (System.UnauthorizedAccessException)
                {
                    ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Add(
                        fileDir.Substring(fileDir.LastIndexOf("\\") + 1));
                }
                finally
                {
                    DentalGUIHelper.ExoNotification.Show(ConfigBase.Translation["SurgicalGuideOutputManager.DeletedFilesNotification.Message"], ConfigBase.Translation["SurgicalGuideOutputManager.DeletedFilesNotification.Header"], MessageBoxImage.Information, true);
                }
            }

            // Any file left behind causes this exception, and the implant flags below are then
            // left unchanged.
            if (ImplantPlanningHelper.NotDeletedTemporaryOutputFiles.Count > 0)
                throw new ImplantPlanningHelper.FailedDeletionOfOutputFileException(
                   "Deleting old output files from project directory failed. Reason: IOException or UnauthorizedAccessException");

            // Clearing the flag on every planning implant records that their surgical guide output
            // no longer exists; this step runs only when every deletion succeeded.
            foreach (var implant in ImplantPlanningHelper.PlanningImplants)
            {
                implant.IsSurgicalGuideOutputDataGeneratedForMe = false;
            }
        }

        /// <summary>
        /// Asks the user if he really wants to delete the surgical guide output data.
        /// </summary>
        public bool AskUserToDeleteSurgicalGuideOutputData()
        {
            // Returns true when there were no files or they were deleted after the user confirmed,
            // and false when the user cancels or any step throws.
            try
            {
                if (SurgicalGuideRelatedOutputFilesWithCompletePathUNC.Count > 0)
                {
                    var message = ConfigBase.Translation["SurgicalGuideOutputManager.CriticalModificationOfOutputData.Message"];
                    // The file list is read again for the message, so each found file name is
                    // shown on its own line under the translated text.
                    foreach (var outputFilePathComplete in SurgicalGuideRelatedOutputFilesWithCompletePathUNC)
                        message += Environment.NewLine + Path.GetFileName(outputFilePathComplete);
                    // Deletion runs only after OK; exceptions it throws, including failed
                    // deletions, end up in the catch below.
                    if (ExoMessageBox.Show(message, ConfigBase.Translation["SurgicalGuideOutputManager.CriticalModificationOfOutputData.Header"], MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        DeleteSurgicalGuideOutputDataFromProjectDir();
                    else
                        return false;
                }
            }
            catch (Exception)
            {
                // Any failure, in the scan, the dialog or the deletion, is shown to the user with
                // a generic message instead of being rethrown.
                _ = ExoMessageBox.Show(ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Message"],
                    ConfigBase.Translation["SurgicalGuideOutputManager.DeleteOutputDataFailed.Header"]);
                return false;
            }
            finally
            {
                // The screenshot editor's warning indicators are refreshed on every path, since
                // the set of output files may have changed.
                var mainWindow = Application.Current.MainWindow as IDentalCADWindow;
                mainWindow?.UpdateWarningIndicatorsInOpenScreenshotImageEditor();
            }
            return true;
        }

        /// <summary>
        /// Writes the final planning scene into the project directory and returns true; every
        /// failure is raised as a WriteSurgicalGuideReportException instead of returning false.
        /// </summary>
        public bool WriteSurgicalGuideSceneFile(Jaw jaw_, Scene scene_)
        {
            if(jaw_ == null || scene_ == null || jaw_.ImplantPlanningData == null)
                throw new WriteSurgicalGuideReportException("Invalid input data for saving final planning result scene file.");

            string msg;
            // The save-possibility check runs before any state changes, and its reason is included
            // in the exception text.
            if (!jaw_.CheckSaveScenePossibility(out msg, true))
                throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file. Scene writing is not possible due to: " + msg);

            string sceneFile = "";
            try
            {
                // Each tooth's planning implant is marked as generated before the scene is
                // written, so the serialized scene carries the flag.
                foreach (var part in jaw_.Teeth)
                {
                    var planningImplant = (PlanningImplant) part[ToothPartType.PlanningImplant];
                    if (planningImplant != null)
                        planningImplant.IsSurgicalGuideOutputDataGeneratedForMe = true;
                }
                // An empty or null name is rejected here, because combining it with the project
                // directory would not give a valid file path.
                sceneFile = CreateFilenameAfterNamingConvention("surgicalGuideScene", JawSuffix, FileNameMarker, ".implantPlanningScene");
                if (sceneFile == null || sceneFile.Length == 0)
                    throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file. No valid scene file name.");
                string writePath = Path.Combine(ProjectDirUNC, sceneFile);
                // The stored application state combines the vendor product name with the build
                // number of the entry assembly's version.
                string appState = ConfigBase.ApplicationSettings.VendorProductName + " [Engine build " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build + "]";
                SceneFile sf = new SceneFile(scene_, jaw_, appState);
                Tuple<byte[], string> screenshotData = null;
                // Screenshots are skipped entirely while exception handling is running.
                if (!ErrorReporting.IsExceptionHandlingRunningNow)
                {
                    if (Config.ApplicationSettings.SaveSceneScreenshotToImageFile || Config.ApplicationSettings.SaveSceneScreenshotInSceneFile)
                    {
                        // The screenshot is taken on the application dispatcher while it is still
                        // running; otherwise it is taken on the current thread.
                        if (Application.Current.Dispatcher != null && !Application.Current.Dispatcher.HasShutdownStarted)
                        {
                            screenshotData = Application.Current.Dispatcher.Invoke(new Func<Tuple<byte[], string>>(() =>
                            {
                                // The second argument decides whether the screenshot is embedded
                                // in the scene file itself.
                                return sf.UpdateSceneScreenshot(Config.ApplicationSettings.SaveSceneScreenshotFormat, Config.ApplicationSettings.SaveSceneScreenshotInSceneFile);
                            }));
                        }
                        else
                        {
                            screenshotData = sf.UpdateSceneScreenshot(Config.ApplicationSettings.SaveSceneScreenshotFormat, Config.ApplicationSettings.SaveSceneScreenshotInSceneFile);
                        }
                        // When only embedding is wanted, the returned data is dropped so no
                        // separate image file is written.
                        if (!Config.ApplicationSettings.SaveSceneScreenshotToImageFile)
                        {
                            screenshotData = null;
                        }
                    }
                }
                // The UNC marker is removed from the path before serializing.
                sf.Serialize(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(writePath));
                // The scene counts as saved only after serialization returns without throwing.
                jaw_.NeedSaveScene = false;
                // The image file is written next to the scene file, and only when image saving is
                // on and actual image bytes are present.
                if (Config.ApplicationSettings.SaveSceneScreenshotToImageFile && screenshotData != null && screenshotData.Item1 != null)
                {
                    SceneFile.SaveSceneScreenshotImageDataToFile(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(writePath), screenshotData);
                }
            }
            catch (System.IO.IOException e)
            {
                // On IO failure the last scene file name is cleared and the error is rethrown with
                // the full target path.
                jaw_.LastSceneFileName = null;
                throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file: " + Path.Combine(ProjectDirUNC, sceneFile) + ". Reason: " + e.Message);
            }
            catch (System.UnauthorizedAccessException e)
            {
                jaw_.LastSceneFileName = null;
                throw new WriteSurgicalGuideReportException("An IO error occurred during saving final scene file: " + Path.Combine(ProjectDirUNC, sceneFile) + ". Reason: " + e.Message);
            }
            catch (Exception ex)
            {
                // Unexpected errors are first passed to the error reporting without rethrowing
                // there, then wrapped so callers see a single exception type.
                jaw_.LastSceneFileName = null;
                ErrorReporting.HandleException(ex, false);
                throw new WriteSurgicalGuideReportException("Unknown error occurred saving final scene file: " + ex.Message);
            }

            return true;
        }

        #endregion
    }
}
