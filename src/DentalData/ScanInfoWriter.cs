/*
 * Builds, writes and reads scan info XML for a jaw, and saves tooth models into the project
 * directory. CreateScanFile turns one tooth part into a ScanFile record and writes the jaw's front
 * and occlusal directions in the scan file's own coordinates, using the inverse of the part's
 * transformation. On export, ExportScanInfoIfDesired decides from application settings and jaw
 * content whether to write. It then calls ExportScanInfo, which writes to the jaw's ScanInfoFile
 * through ConstructionInfoFileWriter. On import, ImportScanInfo reads a ConstuctionInfo, and
 * ImportScanInfoMarginsToExistingProject maps its per-tooth margins, axes, colors and segmentation
 * click points back into scene coordinates. SaveToothModelsAutomaticallyToProjectDirIfPossible
 * filters exportable parts, may ask before overwriting, exports them and can then trigger the scan
 * info export, keeping the user's remembered overwrite answer in the two static flags for the rest
 * of the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalData.Services;
using DentalGUIHelper;
using DentalHelperLib;
using welnodor.Maintenance;

namespace DentalData
{
    /// <summary>
    /// Helper to create and write scan info files
    /// </summary>
    public static class ScanInfoWriter
    {
        /// <summary>
        /// Remembered answer to the overwrite question for saves without ortho parts. Null means
        /// nothing is remembered, true means overwrite without asking, and false means write
        /// nothing when files would be overwritten. It is set only when the user ticks the remember
        /// checkbox and picks Yes or No.
        /// </summary>
        public static bool? SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = null;

        /// <summary>
        /// The same remembered overwrite answer, kept separately for saves whose considered parts
        /// include ortho part types. An answer given for ortho models does not decide regular tooth
        /// model saves, and the other way round.
        /// </summary>
        public static bool? OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = null;

        /// <summary>
        /// Returns null for a null part. Values come from the part's mesh data keys, its teeth and
        /// its jaw. Direction vectors are written in scan file coordinates, not scene coordinates,
        /// so a reader can map them back with TransformationMatrix. IsRepairedToothScan set here is
        /// read again on import to restore the CreatedByPreparationRepairMargin mesh data on the
        /// scan part.
        /// </summary>
        public static ConstructionInfoFileXML.ScanFile CreateScanFile(ToothPart tp)
        {
            if (tp == null)
                return null;

            ConstructionInfoFileXML.ScanFile sf = new ConstructionInfoFileXML.ScanFile();

            string filename = tp.FileName;
            // A missing, blank or "uninitialized_string" name is written as an empty file name.
            // Otherwise only the bare file name is kept, because import matches entries by
            // comparing with Path.GetFileName of the part's file.
            if (filename == null || filename.Trim() == "" || filename == "uninitialized_string")
            {
                sf.FileName = "";
            }
            else
            {
                sf.FileName = System.IO.Path.GetFileName(filename);
            }
            sf.PartName = tp.Name;
            sf.IsUnregistered = tp.IsUnregistered;


            // The load matrix is looked up first under LoadToothPartMatrix, then under
            // DentalProjectFileReaderIdentityMatrix. If neither exists, Matrix4.Zero fails the
            // check below, so no transformation and no directions are written for this part.
            var matrixToScan = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Zero);

            if (!matrixToScan.isNaN_Or_Infinity && !matrixToScan.isZero)
            {
                // The load matrix times the world matrix is the same product that import uses to
                // carry file points into the scene. Its inverse therefore carries scene directions
                // back into file coordinates, and that is how both written directions are
                // expressed.
                sf.TransformationMatrix = matrixToScan * tp.MatrixToWorld;

                var matrixFromScan = sf.TransformationMatrix.Inverse();

                var jaw = tp.Jaw;
                if (jaw != null)
                {
                    // The nasal axis is written only when present, finite and non-zero. Its
                    // defined flag is copied from AxisNasalIsDefinedExplictely, and import takes
                    // the direction back only when that flag was true.
                    var axisNasal = jaw.AxisNasal ?? Vec3.Zero;
                    if (!axisNasal.isNaN_Or_Infinity && !axisNasal.isZeroVector)
                    {
                        sf.DirectionToFrontTeeth = matrixFromScan.MultDirMatrix(axisNasal);
                        sf.DirectionToFrontTeethDefined = jaw.AxisNasalIsDefinedExplictely;
                    }

                    // The occlusal direction comes from the part's tooth. A null tooth or a null
                    // axis gives the zero vector, which triggers the fallback below.
                    var directionToOppositJaw = tp.Tooth?.AxisOcclusalForSegmentationFromScanDataOnly ?? Vec3.Zero;
                    if (directionToOppositJaw.isNaN_Or_Infinity || directionToOppositJaw.isZeroVector)
                    {
                        // The fallback's sign depends on the jaw: lower parts get +Z and upper
                        // parts get -Z. When IsLower is null the direction stays zero, so
                        // DirectionToOppositJaw is not written.
                        if (jaw.HasArticulatorDataAlignmentAssumed)
                        {
                            // without any more specified axis occlusal we take modelheight (Z axis) as axis occlusal in case of an assumed orientation
                            if (tp.IsLower != null)
                            {
                                directionToOppositJaw = tp.IsLower.GetValueOrDefault(true) ? Vec3.AxisZ : -Vec3.AxisZ;
                            }
                        }
                    }
                    if (!directionToOppositJaw.isNaN_Or_Infinity && !directionToOppositJaw.isZeroVector)
                    {
                        sf.DirectionToOppositJaw = matrixFromScan.MultDirMatrix(directionToOppositJaw);
                    }

                    // This flag is written for every part with a jaw, whether or not any direction
                    // passed the checks above.
                    sf.TransformationHasArticulatorOrientationAssumed = jaw.HasArticulatorDataAlignmentAssumed;
                }

            }

            // The part type is stored as its enum name. Import matches scan file entries by
            // comparing against tp.PartType.ToString(), so renaming enum members changes that
            // matching.
            sf.PartType = tp.PartType.ToString();

            List<int> toothNumbers = new List<int>();
            foreach (Tooth t in tp.Teeth)
            {
                sf.ToothNumbers.Add(t.ToothNumberOrMultidieID);
                toothNumbers.Add(t.ToothNumberOrMultidieID);
            }
            // One number is taken from each of the part's teeth (the tooth number or multi-die
            // ID), and the list is sorted ascending so the file order does not depend on the order
            // of tp.Teeth.
            sf.ToothNumbers.Sort();

            sf.FileHash = tp.GetMeshData_String("LoadToothPartFileHash");

            // The project file reader tag takes precedence over the dialog tag, and the stored
            // integer is appended in parentheses. For example, a reader value of 3 gives
            // "DentalProjectFileReader(3)". With neither tag, LoadedBy stays unset.
            var loadedByDentalProjectFileReader = tp.GetMeshData_Int("LoadToothPartByDentalProjectFileReader");
            if (loadedByDentalProjectFileReader != null)
            {
                sf.LoadedBy = "DentalProjectFileReader(" + loadedByDentalProjectFileReader.Value.ToString() + ")";
            }
            else
            {
                var loadedByDialog = tp.GetMeshData_Int("LoadToothPartByDialog");
                if (loadedByDialog != null)
                {
                    sf.LoadedBy = "ByFileDialogOrOtherMethods(" + loadedByDialog.Value.ToString() + ")";
                }
            }

            // A missing count reads as -1, and zero also skips the block. For a count of 2,
            // entries with ID 0 and 1 are built from keys ending in "_0" and "_1". A missing
            // matrix becomes Matrix4.Zero before it is multiplied by the world matrix, and a
            // missing type becomes 0.
            int scanReplacementCount = tp.GetMeshData_Int("ExtraJawScanReplacement_Count") ?? -1;
            if (scanReplacementCount > 0)
            {
                if (sf.ScanReplacementInfos == null)
                {
                    sf.ScanReplacementInfos = new List<ConstructionInfoFileXML.ScanReplacementInfo>();
                }
                for (int scanReplacementID = 0; scanReplacementID < scanReplacementCount; scanReplacementID++)
                {
                    ConstructionInfoFileXML.ScanReplacementInfo sri = new ConstructionInfoFileXML.ScanReplacementInfo()
                    {
                        ID = scanReplacementID,

                        OriginalFileHash = tp.GetMeshData_String("ExtraJawScanReplacementOrigHash_" + scanReplacementID),
                        OriginalName = tp.GetMeshData_String("ExtraJawScanReplacementOrigName_" + scanReplacementID),
                        OriginalFileName = tp.GetMeshData_String("ExtraJawScanReplacementOrigFileName_" + scanReplacementID),
                        OriginalTransformationMatrix = (tp.GetMeshData_Matrix4("ExtraJawScanReplacementOrigLoadToothPartMatrix_" + scanReplacementID) ?? Matrix4.Zero) * tp.MatrixToWorld,

                        InputFileHash = tp.GetMeshData_String("ExtraJawScanReplacementInputHash_" + scanReplacementID),
                        InputName = tp.GetMeshData_String("ExtraJawScanReplacementInputName_" + scanReplacementID),
                        InputFileName = tp.GetMeshData_String("ExtraJawScanReplacementInputFileName_" + scanReplacementID),
                        InputTransformationMatrix = (tp.GetMeshData_Matrix4("ExtraJawScanReplacementInputLoadToothPartMatrix_" + scanReplacementID) ?? Matrix4.Zero) * tp.MatrixToWorld,

                        ReplacementType = tp.GetMeshData_Int("ExtraJawScanReplacementType_" + scanReplacementID) ?? 0,
                    };

                    sf.ScanReplacementInfos.Add(sri);
                }
            }
            // Any positive CreatedByPreparationRepairMargin value marks the scan as repaired. A
            // missing value reads as -1 and leaves IsRepairedToothScan unset.
            var createdByPreparationRepairMargin = tp.GetMeshData_Int("CreatedByPreparationRepairMargin") ?? -1;
            if (createdByPreparationRepairMargin > 0)
            {
                sf.IsRepairedToothScan = true;
            }
            return sf;
        }

        /// <summary>
        /// Exports the scan info if the jaw should have the scan info export, this function works for ModelCreator and ScanFinalizationMode
        /// </summary>
        public static bool ExportScanInfoIfDesired(Jaw jaw)
        {
            return ExportScanInfoIfDesired(jaw, null);
        }


        /// <summary>
        /// Exports the scan info if the jaw should have the scan info export, this function works for ModelCreator and ScanFinalizationMode
        /// </summary>
        public static bool ExportScanInfoIfDesired(Jaw jaw, bool? showNotificationOnSaveOrNullForDefault)
        {
            // Returns false without writing for a null jaw. The decision has two stages: a scan
            // finalization check first, then the ExportScanInfo setting, whose explicit value
            // overrides the first stage.
            if (jaw == null)
                return false;

            bool allowExport = false;
            // In scan finalization mode a null ExportScanInfo counts as enabled, because
            // GetValueOrDefault falls back to ScanFinalizationMode, which is true here. Export is
            // then allowed only with the save-button setting on and at least one preparation,
            // abutment support, outer margin or inner margin part in the jaw.
            if (Config.ApplicationSettings.ScanFinalizationMode && Config.ApplicationSettings.ExportScanInfo.GetValueOrDefault(Config.ApplicationSettings.ScanFinalizationMode)
                && Config.ApplicationSettings.ExportScanInfo_WhenSceneSaveButtonIsClickedInScanFinalizationMode)
            {
                if (jaw != null && jaw.AllPartsOfType(ToothPartTypeCollection.PreparationsOrAbutmentSupports.Join(ToothPartType.PreparationMargin).Join(ToothPartType.PreparationMargin_Inner)).Count > 0)
                {
                    allowExport = true;
                }
            }


            // An explicit ExportScanInfo wins. False returns false even when the finalization
            // check allowed export, and true allows export regardless of jaw content. Only a null
            // setting falls through to the case-based checks below.
            if (Config.ApplicationSettings.ExportScanInfo != null)
            {
                if (!Config.ApplicationSettings.ExportScanInfo.Value)
                    return false;

                allowExport = true;
            }
            else
            {
                // Model creator mode always allows export. Otherwise, the healthy case needs at
                // least one tooth, with every tooth unassigned, without reconstruction, or an
                // implant in a partial framework. The partial framework case needs any tooth of
                // that implant type.
                if (Config.ApplicationSettings.ModelCreatorMode)
                {
                    allowExport = true;
                }
                else
                {
                    if (Config.ApplicationSettings.ExportScanInfo_InAllHealthyCase)
                    {
                        ReconstructionTypeCollection allHealthyCaseTypes = new ReconstructionTypeCollection(ReconstructionType.UNASSIGNED).Join(ReconstructionTypeCollection.TeethWithoutReconstruction).Join(ReconstructionType.MOD_IMPLANT_IN_PARTIAL_FRAMEWORK);

                        if (jaw.Teeth.Count > 0 && jaw.Teeth.All(t => allHealthyCaseTypes.Contains(t.ReconstructionType)))
                        {
                            allowExport = true;
                        }
                    }
                    if (Config.ApplicationSettings.ExportScanInfo_InPartialFrameworkCase)
                    {
                        if (jaw.Teeth.Count > 0 && jaw.Teeth.Any(t => (ReconstructionType.MOD_IMPLANT_IN_PARTIAL_FRAMEWORK == t.ReconstructionType)))
                        {
                            allowExport = true;
                        }
                    }
                }
                // ExportScanInfo is null in this branch, so its fallback is false, and only an
                // explicit AfterExportToothModelToProjectDir value enables this check. When
                // enabled, export is allowed once any default tooth model part records a file name
                // from an earlier export to the project directory.
                if (Config.ApplicationSettings.ExportScanInfo_AfterExportToothModelToProjectDir ??
                    Config.ApplicationSettings.ExportScanInfo.GetValueOrDefault(false))
                {
                    if (jaw.AllPartsOfTypes(DentalProjectFileWriter.ExportToothModelsToProjectDirDefaultPartTypes).Any(tp =>
                            !string.IsNullOrWhiteSpace(tp.GetMeshData_String("ToothModelExportToProjectDirLastSaveFileName"))))
                    {
                        allowExport = true;
                    }
                }
                // The duplicate denture case needs a tooth whose reconstruction is a denture
                // without abutments, incoming or not, and for which the duplicate denture tooth
                // workflow answers true. A null answer counts as false.
                if (Config.ApplicationSettings.ExportScanInfo_InDuplicateDentureCase)
                {
                    if (jaw.Teeth.Any(t => (ReconstructionType.MOD_DENTURE_WITHOUT_ABUTMENTS == t.ReconstructionType || ReconstructionType.MOD_DENTURE_WITHOUT_ABUTMENTS_INCOMING == t.ReconstructionType) && ProstheticToothSet.UseDuplicateDentureToothWorkflow(t).GetValueOrDefault(false)))
                    {
                        allowExport = true;
                    }
                }
            }



            // Each check can only switch allowExport on, never off, so any single matching case
            // leads to the export.
            if (!allowExport)
                return false;


            return ExportScanInfo(jaw, showNotificationOnSaveOrNullForDefault);
        }

        /// <summary>
        /// Writes the ScanInfo xml to file.
        /// Please make sure that 
        ///     Config.ApplicationSettings.ExportScanInfo == true 
        /// before calling!
        /// </summary>
        /// <param name="jaw">The jaw.</param>
        public static bool ExportScanInfo(Jaw jaw)
        {
            return ExportScanInfo(jaw, null);
        }
        /// <summary>
        /// Writes the ScanInfo xml to file.
        /// Please make sure that 
        ///     Config.ApplicationSettings.ExportScanInfo == true 
        /// before calling!
        /// </summary>
        /// <param name="jaw">The jaw.</param>
        public static bool ExportScanInfo(Jaw jaw, bool? showNotificationOnSaveOrNullForDefault)
        {
            // A null jaw returns false with no session event and no notification.
            if (jaw == null)
                return false;

            // The hourglass and the jaw movement lock are held for the whole write. The using
            // blocks release both even when the writer throws.
            using (new HourGlassHolder())
            {
                using (new JawMovementLock())
                {
                    // The target path is jaw.ScanInfoFile. The writer's result decides which
                    // session event and which notification key are used. A non-null parameter
                    // overrides ExportScanInfo_ShowNotificationOnWrite for both outcomes.
                    if (ExportScanInfoToCustomFileName(jaw, jaw.ScanInfoFile))
                    {
                        ErrorReporting.AddSessionEvent("ExportScanInfoSucceded");

                        if (showNotificationOnSaveOrNullForDefault ?? Config.ApplicationSettings.ExportScanInfo_ShowNotificationOnWrite)
                        {
                            ExoNotification.Show("SaveScanInfoDone.Notification", "SaveScanInfoDone.Notification.Title", MessageBoxImage.Warning, true);
                        }
                        return true;
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent("ExportScanInfoFailed");

                        if (showNotificationOnSaveOrNullForDefault ?? Config.ApplicationSettings.ExportScanInfo_ShowNotificationOnWrite)
                        {
                            ExoNotification.Show("SaveScanInfoFailed.Notification", "SaveScanInfoFailed.Notification.Title", MessageBoxImage.Warning, true);
                        }
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the ScanInfo xml to file, without any checks!
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool ExportScanInfoToCustomFileName(Jaw jaw, string fileName)
        {
            // Passes the file name straight to the construction info writer with
            // InfoType.ScanInfo. No setting or mode is consulted, and the writer's boolean is
            // returned unchanged.
            return ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.ScanInfo, fileName);
        }

        /// <summary>
        /// Imports the ScanInfo XML of the given file if file name != null.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>null on error, else the ConstuctionInfo read.</returns>
        public static ConstructionInfoFileXML.ConstuctionInfo ImportScanInfo(string fileName)
        {
            // A null or nonexistent path returns null before any logging. The usage statistics are
            // counted per lowercased extension, so a file ending in ".XML" is counted under
            // ".xml".
            if (fileName == null || !File.Exists(fileName))
                return null;



            try
            {
                ErrorReporting.AddSessionEvent("ImportScanInfoFromFile(FileName=" + fileName);
                ExoAppInfo.StatisticsLogUsage("ImportScanInfoFromFile");
                ExoAppInfo.StatisticsLogUsage("ImportScanInfoFromFileType" + Path.GetExtension(fileName).ToLowerInvariant());
                XmlSerializer deserializerInfo = ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ConstuctionInfo));
                XmlSerializer deserializerInfoScan = ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ScanInfo));

                using (StreamReader streamReader = new StreamReader(fileName))
                {
                    XmlReader reader = XmlReader.Create(streamReader);

                    // The root element decides the type. A document the ScanInfo serializer
                    // accepts is read as ScanInfo, and anything else is read as ConstuctionInfo;
                    // both results are cast to ConstuctionInfo. A document that fits neither
                    // throws and ends in the catch block.
                    if (deserializerInfoScan.CanDeserialize(reader))
                    {
                        return (ConstructionInfoFileXML.ConstuctionInfo)deserializerInfoScan.Deserialize(reader);
                    }
                    return (ConstructionInfoFileXML.ConstuctionInfo)deserializerInfo.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                // Read and parse errors are reported together with the file name, and null is
                // returned, so callers see an unreadable file the same way as a missing one.
                ErrorReporting.HandleException(new Exception("Error in ScanInfoXml:" + fileName, e), true);
                return null;
            }
        }


        /// <summary>
        /// Imports the scan info margins to existing project.
        /// Please think about Config.ApplicationSettings.ImportScanInfo_PreparationMarginWinsOverMarginFiles before using
        /// </summary>
        /// <param name="jawToAddTo">The jaw to add to.</param>
        /// <returns></returns>
        public static List<Tooth> ImportScanInfoMarginsToExistingProject(Jaw jawToAddTo, ConstructionInfoFileXML.ConstuctionInfo ScanInfoKnownOrNullForAutoLoad = null)
        {
            if (jawToAddTo == null)
                return null;

            // ci is the single source for everything below. It comes either from the caller or
            // from a search over the jaw's scan info, construction info and model info files.
            ConstructionInfoFileXML.ConstuctionInfo ci = null;


            // A caller-supplied document skips the file search here and, further down, the 3D
            // distance check of the margin points.
            if (ScanInfoKnownOrNullForAutoLoad != null)
            {
                ci = ScanInfoKnownOrNullForAutoLoad;
            }
            else
            {
                var si = jawToAddTo.ScanInfoFile;
                var mi = jawToAddTo.ModelInfoFile;
                var cinf = jawToAddTo.ConstructionInfoFile;



                // foundSi only checks that the scan info path is set and the file exists, not that
                // the file parses.
                bool foundSi = (!string.IsNullOrEmpty(si) && File.Exists(si));
                bool doConstructionInfoSearch = false;

                // With the setting above 1, an existing scan info file and margin import on,
                // construction info and then model info are tried before the scan info. Each is
                // accepted only if some tooth has an outer or inner preparation margin specified;
                // otherwise ci is reset to null and the next source is tried.
                // doConstructionInfoSearch stops the later fallback from repeating this search.
                if (Config.ApplicationSettings.ImportScanInfoAlsoFromConstructionInfoAndModelInfo > 1
                    && foundSi && Config.ApplicationSettings.ImportScanInfo_PreparationMargin)
                {
                    doConstructionInfoSearch = true;


                    if (!string.IsNullOrEmpty(cinf) && File.Exists(cinf))
                    {
                        ErrorReporting.AddSessionEvent("ImportScanInfoAlsoFromConstructionInfoAndModelInfo_TryImportFromConstructionInfoFileBeforeScanInfo(FileName=" + cinf + ")");

                        ci = ImportScanInfo(cinf);

                        if (ci?.Teeth != null &&
                            ci.Teeth.Any(t => t.PreparationMarginSpecified || t.PreparationMarginInnerSpecified))
                        {
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Found");
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.FoundInCI");
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.FoundInCIBeforeScanInfo");
                            // An accepted file is added to the scene's debug text files, and si is
                            // switched to that file.
                            jawToAddTo.SceneFileDebugInformation.AddTextFile(cinf);

                            si = cinf;
                        }
                        else
                        {
                            ci = null;
                        }
                    }

                    if (ci == null && !string.IsNullOrEmpty(mi) && File.Exists(mi))
                    {
                        ErrorReporting.AddSessionEvent("ImportScanInfoAlsoFromConstructionInfoAndModelInfo_TryImportFromConstructionInfoFileBeforeScanInfo(FileName=" + mi + ")");

                        ci = ImportScanInfo(mi);

                        if (ci?.Teeth != null &&
                            ci.Teeth.Any(t => t.PreparationMarginSpecified || t.PreparationMarginInnerSpecified))
                        {
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Found");
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.FoundInMI");
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.FoundInMIBeforeScanInfo");
                            jawToAddTo.SceneFileDebugInformation.AddTextFile(mi);


                            si = mi;
                        }
                        else
                        {
                            ci = null;
                        }
                    }



                }




                // The scan info file is accepted even when it holds no margins; the statistics
                // only record whether margins were found. It is added to the debug files even when
                // parsing failed and ci stays null.
                if (ci == null)
                {
                    if (foundSi)
                    {
                        ci = ImportScanInfo(si);
                        jawToAddTo.SceneFileDebugInformation.AddTextFile(si);

                        if (ci?.Teeth != null && ci.Teeth.Any(t => t.PreparationMarginSpecified || t.PreparationMarginInnerSpecified))
                        {
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Found");
                        }
                        else
                        {
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.None");
                        }
                    }
                    else
                    {
                        si = null;
                    }
                }



                // This fallback runs when no document was obtained yet, with the setting at 1 or
                // more, margin import on, and the early search not done; it uses the same margin
                // test. For example, setting 2 without a scan info file skips the early search
                // because foundSi is false, so the files are tried here. Setting 1 with a readable
                // scan info file never reaches this block.
                if (ci == null && Config.ApplicationSettings.ImportScanInfoAlsoFromConstructionInfoAndModelInfo >= 1 && !doConstructionInfoSearch && Config.ApplicationSettings.ImportScanInfo_PreparationMargin)
                {

                    if (!string.IsNullOrEmpty(cinf) && File.Exists(cinf))
                    {
                        ErrorReporting.AddSessionEvent("ImportScanInfoAlsoFromConstructionInfoAndModelInfo_TryImportFromConstructionInfoFile(FileName=" + cinf + ")");

                        ci = ImportScanInfo(cinf);

                        if (ci?.Teeth != null &&
                            ci.Teeth.Any(t => t.PreparationMarginSpecified || t.PreparationMarginInnerSpecified))
                        {
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Found");
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.FoundInCI");
                            jawToAddTo.SceneFileDebugInformation.AddTextFile(cinf);

                            si = cinf;
                        }
                        else
                        {
                            ci = null;
                        }
                    }

                    if (ci == null && !string.IsNullOrEmpty(mi) && File.Exists(mi))
                    {
                        ErrorReporting.AddSessionEvent("ImportScanInfoAlsoFromConstructionInfoAndModelInfo_TryImportFromConstructionInfoFile(FileName=" + mi + ")");

                        ci = ImportScanInfo(mi);

                        if (ci?.Teeth != null &&
                            ci.Teeth.Any(t => t.PreparationMarginSpecified || t.PreparationMarginInnerSpecified))
                        {
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Found");
                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.FoundInMI");
                            jawToAddTo.SceneFileDebugInformation.AddTextFile(mi);

                            si = mi;
                        }
                        else
                        {
                            ci = null;
                        }
                    }
                }
            }



            // Everything below needs a parsed document that lists teeth. Otherwise the method
            // returns null, as it does for a null jaw.
            if (ci != null && ci.Teeth != null)
            {
                ExoAppInfo.StatisticsLogUsage("ImportScanInfo.HasTeeth");

                // Colors are merged into the jaw's color dictionary, and the settings and the
                // dictionary are created on demand. Entries with a blank keyword or color are
                // skipped. An existing keyword is never replaced, so colors already in the jaw,
                // and the first tooth listing a keyword, win over later ones.
                if (Config.ApplicationSettings.ImportScanInfo_SmileDesignColor)
                {
                    foreach (ConstructionInfoFileXML.Tooth ciTooth in ci.Teeth)
                    {
                        if(ciTooth.ToothColorSmileDesignSpecified)
                        {
                            var ciColor = ciTooth.ToothColorSmileDesign.SmileDesignColors;
                            if (ciColor != null && ciColor.Count > 0)
                            {
                                if (jawToAddTo.smileDesignSettings == null)
                                {
                                    jawToAddTo.smileDesignSettings = new Jaw.SmileDesignSettings();
                                }
                                if (jawToAddTo.smileDesignSettings.colors == null)
                                {
                                    jawToAddTo.smileDesignSettings.colors = new Dictionary<string, Color>();
                                }
                                Dictionary<string, Color> teethColor = jawToAddTo.smileDesignSettings.colors;
                                foreach (var colorEntry in ciColor)
                                {
                                    if (!string.IsNullOrWhiteSpace(colorEntry.Keyword) && !string.IsNullOrWhiteSpace(colorEntry.Color) && !teethColor.ContainsKey(colorEntry.Keyword))
                                    {
                                        // ColorTranslator.FromHtml accepts forms such as "#RRGGBB"
                                        // or color names. A value it cannot parse throws; the
                                        // catch records a session event and moves on to the next
                                        // entry.
                                        try
                                        {
                                            // could need color code an html notation
                                            teethColor[colorEntry.Keyword] = ColorTranslator.FromHtml(colorEntry.Color);
                                        }
                                        catch (Exception e)
                                        {
                                            ErrorReporting.AddSessionEvent("SmileDesignColorParsingFailedWaring(Keyword=" + colorEntry.Keyword + "\", Color=" + colorEntry.Color + "\", Exception=" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e) + " )");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Prosthetic design info is written into the jaw when the import setting allows
                // it. A null import setting falls back to the export setting.
                if ((Config.ApplicationSettings.ImportScanInfo_ProstheticDesignInfo ?? Config.ApplicationSettings.ExportScanInfo_ProstheticDesignInfo) && ci.ProstheticDesignInfo != null)
                {
                    ci.ProstheticDesignInfo.WriteToToothPartForStorage(jawToAddTo);
                }

                // The front-teeth direction is imported only if the jaw has no explicitly defined
                // nasal axis and no assumed articulator alignment. For each tooth, Scan_1 is used
                // unless it is missing or empty, and then Scan_2. The first tooth whose part
                // matches exactly one scan file entry, by tooth number and part type name, with
                // DirectionToFrontTeethDefined true, sets AxisNasal and ends the loop.
                if (Config.ApplicationSettings.ImportScanInfo_AxisNasalFromDirectionToFrontTeeth
                    && !jawToAddTo.AxisNasalIsDefinedExplictely && !jawToAddTo.HasArticulatorDataAlignmentAssumed)
                {
                    if (ci.ScanFilesSpecified)
                    {
                        foreach (var dentalTooth in jawToAddTo.Teeth)
                        {

                            var tp = dentalTooth[ToothPartType.Scan_1];
                            if (tp == null || tp.TriangleCount <= 0)
                                tp = dentalTooth[ToothPartType.Scan_2];
                            if (tp != null)
                            {
                                // Load matrix times world matrix is the product CreateScanFile
                                // inverted when writing, so it carries the stored file direction
                                // back into scene coordinates. A missing load matrix gives zero,
                                // and the tooth is skipped.
                                var matrixToScan = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero) * tp.MatrixToWorld;

                                if (!matrixToScan.isNaN_Or_Infinity && !matrixToScan.isZero)
                                {
                                    var matchScanFileList = ci.ScanFiles.Where(sf => sf.ToothNumbers != null && sf.ToothNumbers.Contains(dentalTooth.ToothNumber) && sf.PartType == tp.PartType.ToString()).ToList();

                                    // ignore ambiguous correspondencies
                                    if (matchScanFileList.Count == 1)
                                    {

                                        var scanFile = matchScanFileList[0];
                                        if (scanFile != null && (scanFile.DirectionToFrontTeethDefined ?? false))
                                        {
                                            var axisNasalInFile = scanFile.DirectionToFrontTeeth ?? Vec3.Zero;
                                            var axisNasalInScene = matrixToScan.MultDirMatrix(axisNasalInFile);

                                            jawToAddTo.AxisNasal = axisNasalInScene;

                                            ErrorReporting.AddSessionEvent("ScanInfoTakesAxisNasalFrom(FromFileName=\"" + tp.FileName + "\", AxisNasalInFileCoordinates=" + axisNasalInFile + ", AxisNasalInSceneCoordinate=" + axisNasalInScene + ")");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // The teeth collected here are the method's result: teeth whose margin passed the
                // distance check, or that received a segmentation click point. Each dental tooth
                // is paired with the first file tooth of the same number, and a tooth without a
                // match gets nothing from this loop.
                List<Tooth> teethWichImportedPreparationMargins = new List<Tooth>();
                foreach (Tooth dentalTooth in jawToAddTo.Teeth)
                {
                    ConstructionInfoFileXML.Tooth ciTooth = ci.Teeth.FirstOrDefault(t => t.Number == dentalTooth.ToothNumber);

                    if (ciTooth != null)
                    {
                        // The same steps run twice per tooth: first for the outer margin with the
                        // insertion axis, then for the inner margin with the endo crown post axis.
                        foreach (var marginType in new ToothPartTypeCollection(ToothPartType.PreparationMargin, ToothPartType.PreparationMargin_Inner))
                        {
                            List<Vec3> margin = ciTooth.PreparationMargin;
                            if (marginType == ToothPartType.PreparationMargin_Inner)
                            {
                                margin = ciTooth.PreparationMarginInner;
                            }

                            // A margin needs more than three points. With three or fewer, or none,
                            // nothing is done for this margin type on this tooth, including its
                            // axis.
                            if (margin != null && margin.Count > 3)
                            {
                                ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Type_" + marginType.ToString());

                                var tp = dentalTooth[ToothPartType.Scan_1];
                                if (tp == null || tp.TriangleCount <= 0)
                                    tp = dentalTooth[ToothPartType.Scan_2];
                                if (tp != null)
                                {

                                    Matrix4 matrixToScan = Matrix4.Identity;
                                    var scene = tp.Scene;

                                    // the coordinates of our point cloud are transformed,
                                    // but behind we don't know if the file contained point cloud coordinate transformations.
                                    //
                                    // we may hope that there is small difference, but we also do an distance check
                                    var matrixToScanLoadToothPart = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero) * tp.MatrixToWorld;
                                    // An unusable load matrix falls back to identity, so the
                                    // margin points are then taken as already being in scene
                                    // coordinates.
                                    if (matrixToScanLoadToothPart.isNaN_Or_Infinity || matrixToScanLoadToothPart.isZero)
                                        matrixToScanLoadToothPart = Matrix4.Identity;

                                    matrixToScan = matrixToScanLoadToothPart;



                                    tp.InitMeshAcceleratorsForPointSearch();

                                    // Each margin point, mapped into the scene, must have a scan
                                    // point within 0.3. The tolerance is a count: one eighth of
                                    // the point count, using integer division. For 80 points
                                    // distanceErrorMax is 10, the loop stops after the 11th miss,
                                    // and import needs fewer than 10 misses. A caller-supplied
                                    // document skips the loop and leaves the count at zero.
                                    int errorMarginsIn3D = 0;
                                    int distanceErrorMax = margin.Count / 8;
                                    if (ScanInfoKnownOrNullForAutoLoad == null)
                                    {
                                        // known ScanInfos dont need the disatance test
                                        for (int i = 0; i < margin.Count; i++)
                                        {
                                            if (tp.findNearestPoint(matrixToScan * margin[i], 0.3) == null)
                                            {
                                                errorMarginsIn3D++;

                                                if (errorMarginsIn3D > distanceErrorMax)
                                                    break;
                                            }
                                        }
                                    }

                                    // The repaired-scan flag is restored on the scan part when any
                                    // file entry with the same bare file name has
                                    // IsRepairedToothScan set. This runs before the distance
                                    // result is used, so the flag is applied even when the margin
                                    // is rejected. Exceptions here only write a trace line.
                                    try
                                    {
                                        if (ci.ScanFiles.Any(s => (!string.IsNullOrWhiteSpace(tp.FileName) && s.FileName == Path.GetFileName(tp.FileName)) && s.IsRepairedToothScan.GetValueOrDefault(false)))
                                        {
                                            tp.SetMeshData_Int("CreatedByPreparationRepairMargin", 1);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        System.Diagnostics.Trace.WriteLine("importing CreatedByPreparationRepairMargin flag failed");
                                    }

                                    if (errorMarginsIn3D < distanceErrorMax)
                                    {
                                        ToothPart marginTpNew = null;

                                        if (Config.ApplicationSettings.ImportScanInfo_PreparationMargin)
                                        {
                                            // When a margin part of this type exists and margin
                                            // files are set to win over ScanInfo, the old part is
                                            // kept as marginTpNew. The removal step below is then
                                            // skipped, and the axis data attaches to that existing
                                            // part.
                                            ToothPart marginTpOld = dentalTooth[marginType];

                                            if (marginTpOld != null && !Config.ApplicationSettings.ImportScanInfo_PreparationMarginWinsOverMarginFiles)
                                            {
                                                marginTpNew = marginTpOld;
                                                ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginDiscardedDueToExistingImport(ToothNumber=" + dentalTooth.ToothNumber.ToString() + ", MarginType=" + marginType.ToString() + ", FileName='" + (Path.GetFileName(marginTpOld.FileName) ?? "NoFile") + "')");
                                                ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.PreferMarginFile_" + marginType.ToString());
                                            }
                                            // Add new preparation margins from ScanInfo to project as automatic preparation
                                            else
                                            {

                                                // Otherwise a new part that is not a mouse collider
                                                // is built from the raw file points. It is colored
                                                // by its type and added to the tooth before its
                                                // transforms are set.
                                                marginTpNew = new ToothPart(marginType, scene);
                                                marginTpNew.IsMouseCollider = MouseColliderState.NOT_MOUSE_COLLIDER;
                                                marginTpNew.SetMeshToPointCloud(margin);
                                                marginTpNew.SetColorAndOpacityByType();
                                                dentalTooth.AddPart(marginTpNew);


                                                // worldMatrix for tooth margin lines import from complex ScanInfo files
                                                // where one dentalproject.xml refers to multiple single scanfiles with their info files.
                                                if (!matrixToScan.isNaN_Or_Infinity && !matrixToScan.isZero && !matrixToScan.isIdentity)
                                                {
                                                    // An identity, zero or invalid matrix leaves
                                                    // MatrixToWorld unchanged. The relative
                                                    // transformation by the scan part's world matrix is
                                                    // applied in every case.
                                                    marginTpNew.MatrixToWorld *= matrixToScan;
                                                }
                                                marginTpNew.ApplyTransformationToMeshRelative(tp.MatrixToWorld);

                                                ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Success_" + marginType.ToString());

                                            }

                                            // A replaced old part is first removed. Depending on
                                            // ...DeleteOtherMargin, it is either added back, so
                                            // the tooth then holds both the imported and the old
                                            // margin of this type, or it is disposed.
                                            if (marginTpOld != null && marginTpOld != marginTpNew)
                                            {
                                                dentalTooth.RemovePart(marginTpOld);
                                                if (!Config.ApplicationSettings.ImportScanInfo_PreparationMarginWinsOverMarginFilesDeleteOtherMargin)
                                                {
                                                    ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginImportKeepingBothOldAndNewMargin(ToothNumber=" + dentalTooth.ToothNumber.ToString() + ", MarginType=" + marginType.ToString() + ", FileName='" + (Path.GetFileName(marginTpOld.FileName) ?? "NoFile") + "')");
                                                    dentalTooth.AddPart(marginTpOld);
                                                }
                                                else
                                                {
                                                    ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginImportDiscardingOldMargin(ToothNumber=" + dentalTooth.ToothNumber.ToString() + ", MarginType=" + marginType.ToString() + ", FileName='" + (Path.GetFileName(marginTpOld.FileName) ?? "NoFile") + "')");
                                                    marginTpOld.Dispose();
                                                    marginTpOld = null;
                                                }
                                            }
                                            else
                                            {
                                                ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginImport(ToothNumber=" + dentalTooth.ToothNumber.ToString() + ", MarginType=" + marginType.ToString() + ")");
                                            }
                                        }
                                        else
                                        {
                                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.DisabledSetting_" + marginType.ToString());
                                        }

                                        // The axis is read for every margin that passed the
                                        // distance check, even when margin import is off. In that
                                        // case marginTpNew is null, and only the tooth's own axes
                                        // can receive the value.
                                        if (Config.ApplicationSettings.ImportScanInfo_AxisInsertion)
                                        {
                                            Vec3 insertionAxis = Vec3.Zero;
                                            bool foundInsertionAxis = false;
                                            Vec3 insertionAxisTransformed = ciTooth.AxisInsertionScanInfo;
                                            if (marginType == ToothPartType.PreparationMargin_Inner)
                                            {
                                                insertionAxisTransformed = ciTooth.AxisInsertionInnerScanInfo;
                                            }

                                            // The file's scan-coordinate insertion axis is
                                            // preferred, and it is mapped with the same matrix as
                                            // the margin points. The general axis, or the endo
                                            // crown post axis for the inner margin, is used only
                                            // when that value is zero or invalid and the fallback
                                            // setting is on.
                                            if (!insertionAxisTransformed.isNaN_Or_Infinity && !insertionAxisTransformed.isZeroVector)
                                            {
                                                insertionAxis = insertionAxisTransformed;
                                                insertionAxisTransformed = matrixToScan.MultDirMatrix(insertionAxisTransformed);
                                                foundInsertionAxis = true;
                                            }
                                            else if (Config.ApplicationSettings.ImportScanInfo_AxisInsertionFallBackToAxis)
                                            {
                                                Vec3 insertionAxisAlt = ciTooth.Axis;
                                                if (marginType == ToothPartType.PreparationMargin_Inner)
                                                {
                                                    insertionAxisAlt = ciTooth.AxisEndoCrownPost;
                                                }
                                                if (!insertionAxisAlt.isNaN_Or_Infinity && !insertionAxisAlt.isZeroVector)
                                                {
                                                    insertionAxis = insertionAxisAlt;

                                                    // For the fallback axis, the file's
                                                    // MatrixToScanDataFiles (identity if unusable) is
                                                    // combined with the tooth's ZRotationMatrix when one
                                                    // is given, then inverted and combined with
                                                    // matrixToScan before the direction is mapped.
                                                    var scanTransformation = ci.MatrixToScanDataFiles;
                                                    if (scanTransformation.isNaN_Or_Infinity || scanTransformation.isZero)
                                                        scanTransformation = Matrix4.Identity;

                                                    if (ciTooth.ZRotationMatrixSpecified)
                                                    {
                                                        scanTransformation *= ciTooth.ZRotationMatrix;
                                                    }

                                                    scanTransformation = scanTransformation.Inverse();
                                                    scanTransformation *= matrixToScan;

                                                    insertionAxisTransformed = scanTransformation.MultDirMatrix(insertionAxisAlt);

                                                    foundInsertionAxis = true;
                                                }
                                            }

                                            if (foundInsertionAxis)
                                            {
                                                ErrorReporting.AddSessionEvent("ImportScanInfo_AxisInsertionImport(ToothNumber=" + dentalTooth.ToothNumber.ToString() + ", MarginType=" + marginType.ToString() + ", AxisRead=" + insertionAxis.ToString() + ", AxisTransformed=" + insertionAxisTransformed.ToString() + ")");

                                                marginTpNew?.SetMeshData_Direction("ImportedMarginInsertionDirection", insertionAxisTransformed, true, true);

                                                // The flag becomes 1 when the file marks the axis as
                                                // checked or defined, or when its debug information
                                                // records a user-defined axis; otherwise it stays 0.
                                                int wasDefinedOrChecked = 0;
                                                if (ciTooth.AxisInsertionWasCheckedOrDefined.GetValueOrDefault(false))
                                                {
                                                    wasDefinedOrChecked = 1;
                                                }
                                                else if (ciTooth.DebugToothInformation != null && ciTooth.DebugToothInformation.DebugAxisInsertionDefinedByUser != null)
                                                {
                                                    wasDefinedOrChecked = 1;
                                                }
                                                marginTpNew?.SetMeshData_Int("ImportedMarginInsertionDirectionWasDefinedOrCheckedFlag", wasDefinedOrChecked); // value 0 means this is some kind of a proposal automatically established at the scanner. Value 1 means a finial value that was defined or (auto) checked by the user

                                                // Tooth axes are overwritten only with the
                                                // direct-flag setting on, and then only for a
                                                // defined or checked axis unless estimated axes are
                                                // accepted too. The inner margin sets
                                                // AxisEndoCrownPost and the outer margin sets
                                                // AxisInsertion. A new or kept margin part also gets
                                                // the axis as AxisOcclusal.
                                                if (Config.ApplicationSettings.ImportScanInfo_AxisInsertionDefinedFlagDirectly)
                                                {
                                                    if (wasDefinedOrChecked > 0 || !Config.ApplicationSettings.ImportScanInfo_AxisInsertionOnlyIfNotEstimatedOrChecked)
                                                    {
                                                        if (marginType == ToothPartType.PreparationMargin_Inner)
                                                        {
                                                            dentalTooth.AxisEndoCrownPost = insertionAxisTransformed;
                                                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.AxisEndoCrownPost");
                                                        }
                                                        else
                                                        {
                                                            dentalTooth.AxisInsertion = insertionAxisTransformed;
                                                            ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.AxisInsertion");
                                                        }

                                                        if (marginTpNew != null)
                                                            marginTpNew.AxisOcclusal = insertionAxisTransformed;
                                                    }
                                                }
                                            }

                                        }



                                        // A tooth enters the result once, even when both of its
                                        // margin types are imported.
                                        if (!teethWichImportedPreparationMargins.Contains(dentalTooth))
                                        {
                                            teethWichImportedPreparationMargins.Add(dentalTooth);
                                        }
                                    }
                                    else
                                    {
                                        ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.ErrorDistance_" + marginType.ToString());
                                    }
                                }
                            }
                        }


                        // Virtual preparation margins do not become parts. They are stored as mesh
                        // data on Scan_1, or on Scan_2 when Scan_1 is missing or empty, with no
                        // distance check. Types not handled by the switch leave the margin null
                        // and are skipped.
                        if (Config.ApplicationSettings.ImportScanInfo_VirtualPreparationMargins)
                        {
                            var scanTp = dentalTooth[ToothPartType.Scan_1];
                            if (scanTp == null || scanTp.TriangleCount <= 0)
                                scanTp = dentalTooth[ToothPartType.Scan_2];

                            if (scanTp != null && ciTooth != null)
                            {
                                foreach (var virtualMarginPartType in ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts)
                                {
                                    List<Vec3> virtualMargin = null;
                                    Vec3 insertionAxisScan = Vec3.Zero;
                                    switch (virtualMarginPartType)
                                    {
                                        case ToothPartType.VirtualPreparationMargin_Crown:
                                            virtualMargin = ciTooth.VirtualPreparationMarginForCrown;
                                            insertionAxisScan = ciTooth.VirtualPreparationAxisForCrown;
                                            break;
                                        case ToothPartType.VirtualPreparationMargin_Veneer:
                                            virtualMargin = ciTooth.VirtualPreparationMarginForVeneer;
                                            insertionAxisScan = ciTooth.VirtualPreparationAxisForVeneer;
                                            break;
                                        case ToothPartType.VirtualPreparationMargin_Veneer_OrthoPlanExport:
                                            virtualMargin = ciTooth.VirtualPreparationMarginForOrthoPlanVeneer;
                                            insertionAxisScan = ciTooth.VirtualPreparationAxisForOrthoPlanVeneer;
                                            break;
                                        case ToothPartType.VirtualPreparationMargin_Crown_OrthoPlanExport:
                                            virtualMargin = ciTooth.VirtualPreparationMarginForOrthoPlanCrown;
                                            insertionAxisScan = ciTooth.VirtualPreparationAxisForOrthoPlanCrown;
                                            break;
                                    }



                                    if (virtualMargin != null && virtualMargin.Count > 0)
                                    {
                                        // Points and axis are mapped into the scene with the load
                                        // and world matrices. When the result is identity, they
                                        // stay as read from the file.
                                        Matrix4 matrixToScan = (scanTp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero) * scanTp.MatrixToWorld;
                                        if (matrixToScan.isNaN_Or_Infinity || matrixToScan.isZero)
                                            matrixToScan = Matrix4.Identity;

                                        Matrix4 trafo = matrixToScan;
                                        if (!trafo.isNaN_Or_Infinity && !trafo.isZero && !trafo.isIdentity)
                                        {
                                            trafo.TransformPoints(virtualMargin);
                                            insertionAxisScan = trafo.MultDirMatrix(insertionAxisScan);
                                        }

                                        var virtualMarginPartTypeForPreparation = ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation[virtualMarginPartType];

                                        // The margin key holds the type and tooth number; for
                                        // example, tooth 11 with VirtualPreparationMargin_Crown
                                        // stores
                                        // "ImportedMargin_VirtualPreparationMargin_Crown_11". The
                                        // axis key is built only from the mapped preparation type.
                                        scanTp.SetMeshData_PointArray("ImportedMargin_" + virtualMarginPartType.ToString() + "_" + dentalTooth.ToothNumber.ToString(), virtualMargin);
                                        scanTp.SetMeshData_Direction("VirtualPreparationAxis_" + virtualMarginPartTypeForPreparation.ToString(), insertionAxisScan, true, true);

                                        ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.Type_" + virtualMarginPartType.ToString());
                                    }
                                }

                            }
                        }
                    }



                }

                // For each Scan_1 and ConsolidatedScan part, the click point is mapped into the
                // scene and snapped to the nearest mesh point within 0.5. Only a hit stores data
                // and adds the tooth to the result. An exception ends this loop for the remaining
                // teeth, but the collected list is still returned.
                if (Config.ApplicationSettings.ImportScanInfo_ToothSegmentationClickPoint)
                {
                    try
                    {
                        foreach (Tooth t in jawToAddTo.Teeth)
                        {
                            var ciTooth = ci.Teeth.FirstOrDefault(x => x.Number == t.ToothNumber && x.ToothSegmentationClickPointSpecified);
                            if (ciTooth != null && ciTooth.ToothSegmentationClickPointSpecified)
                            {
                                var parts = t.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Scan_1, ToothPartType.ConsolidatedScan));

                                foreach (var tp in parts)
                                {
                                    var point = ciTooth.ToothSegmentationClickPoint.Value;

                                    var matrixToScan = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero) * tp.MatrixToWorld;

                                    if (matrixToScan.isNaN_Or_Infinity || matrixToScan.isZero)
                                        matrixToScan = Matrix4.Identity;

                                    point = matrixToScan * point;

                                    var res = tp.findNearestPoint(point, 0.5);

                                    if (res != null)
                                    {
                                        if (!teethWichImportedPreparationMargins.Contains(t))
                                        {
                                            teethWichImportedPreparationMargins.Add(t);
                                        }

                                        List<ToothSegmentationInformation> toothSegmentationData = new List<ToothSegmentationInformation>();

                                        // Existing ScanInfoImport data on the part is loaded
                                        // first, so entries for other teeth are kept. This tooth's
                                        // entry is updated or appended with the snapped point in
                                        // the part's local coordinates, and the whole list is
                                        // stored back.
                                        if (ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp))
                                        {
                                            ToothSegmentationInformationMeshDataHandler.LoadData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp, ref toothSegmentationData);
                                        }


                                        var item = toothSegmentationData.FirstOrDefault(m => m.ToothNumber == t.ToothNumber);
                                        if (item != null)
                                        {
                                            item.Position = res.LocationLocal;
                                        }
                                        else
                                        {
                                            toothSegmentationData.Add(new ToothSegmentationInformation() { ToothNumber = t.ToothNumber, Position = res.LocationLocal });
                                        }

                                        ExoAppInfo.StatisticsLogUsage("ImportScanInfoMargins.ToothSegmentationInformation");


                                        ToothSegmentationInformationMeshDataHandler.StoreData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp, toothSegmentationData);
                                    }

                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorReporting.HandleException(new Exception("ImportScanInfo_ToothSegmentationClickPoint", e), true);
                    }
                }

                return teethWichImportedPreparationMargins;
            }

            return null;
        }



        /// <summary>
        /// Returns null when saving is forbidden, no exportable part exists, the overwrite question
        /// or its remembered answer declines, or the export reports failure. Returns an empty list
        /// when parts exist but none qualifies, and otherwise the exported parts sorted along the
        /// jaw. cancelOperation is only ever set to true, and only when the dialog returns a choice
        /// other than Yes or No.
        /// </summary>
        public static List<ToothPart> SaveToothModelsAutomaticallyToProjectDirIfPossible(
            Jaw jaw,
            List<ToothPart> partsToConsiderOrNulLForAll,
            bool onlyIfAutoSaveCriteriaIsMeet,
            bool? alsoAllowWriteScanInfo,
            bool? showNotificatioOrNull,
            bool? askUserToOverwrite,
            bool? allowCancelInSaveDialog,
            Window owningWindowOrNull,
            ref bool cancelOperation
            )
        {
            if (jaw == null)
                return null;


            if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForbidden)
                return null;

            // The type set starts from the default export types. With no explicit part list, ortho
            // modes, or existing ortho restorative plan models, switch to the set that includes
            // ortho restorative types.
            var modelPartTypes = new ToothPartTypeCollection(DentalProjectFileWriter.ExportToothModelsToProjectDirDefaultPartTypes);

            if (jaw != null && partsToConsiderOrNulLForAll == null)
            {
                if (Config.ApplicationSettings.ExoOrthoMode ||
                    Config.ApplicationSettings.OrthoMode ||
                    (Config.ApplicationSettings.OrthoSaveToothModels &&
                    jaw.AllPartsOfTypes(ToothPartTypeCollection.OrthoPlanRestorativeToothModels).Any())
                    )
                {
                    modelPartTypes = new ToothPartTypeCollection(DentalProjectFileWriter.ExportToothModelsToProjectDirDefaultPartTypesIncludingOrthoRestorative);
                }
            }


            // With an explicit list, any ortho tooth model, aligner preview or ortho restorative
            // plan part, or an incoming crown in ExoOrtho mode, also switches to the
            // ortho-inclusive set.
            if (Config.ApplicationSettings.OrthoSaveToothModels && partsToConsiderOrNulLForAll != null)
            {
                if (partsToConsiderOrNulLForAll.Any(tp =>
                    tp.PartType == ToothPartType.OrthoToothModel ||
                        (Config.ApplicationSettings.ExoOrthoMode && tp.PartType == ToothPartType.IncomingCrown) ||
                        tp.PartType == ToothPartType.IncomingOrthoAlignerPreview ||
                        ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType)
                        ))
                {
                    modelPartTypes = new ToothPartTypeCollection(DentalProjectFileWriter.ExportToothModelsToProjectDirDefaultPartTypesIncludingOrthoRestorative);
                }
            }



            // Segmented crowns, and segmented gingiva if configured, are added only when the
            // caller lists such parts explicitly. The gingiva step requires crowns or ortho tooth
            // models to be in the set already, so it has to run after the crown step.
            if (Config.ApplicationSettings.SaveSegmentedToothModels && Config.ApplicationSettings.SaveSegmentedToothModelAutomatically && partsToConsiderOrNulLForAll != null)
            {
                if (partsToConsiderOrNulLForAll.Any(tp => tp.PartType == ToothPartType.IncomingCrown) && !modelPartTypes.Contains(ToothPartType.IncomingCrown))
                {
                    modelPartTypes.Add(ToothPartType.IncomingCrown);
                }
            }

            if (Config.ApplicationSettings.SaveSegmentedToothModelsAlsoSaveSegmentedGingiva)
            {
                if (modelPartTypes.Contains(ToothPartType.IncomingCrown) || modelPartTypes.Contains(ToothPartType.OrthoToothModel))
                {
                    if (partsToConsiderOrNulLForAll != null)
                    {
                        if (partsToConsiderOrNulLForAll.Any(tp => tp.PartType == ToothPartType.IncomingGingiva) && !modelPartTypes.Contains(ToothPartType.IncomingGingiva))
                        {
                            modelPartTypes.Add(ToothPartType.IncomingGingiva);
                        }
                    }
                }
            }



            // Only parts that the project writer finds for these types can be exported. An
            // explicit list narrows the selection, and listed parts outside this result are
            // dropped in the candidate loop.
            var parts = DentalProjectFileWriter.FindExportToothModelsToProjectDirManuallyParts(jaw, modelPartTypes);
            if (parts == null)
                parts = new List<ToothPart>();



            if (parts.Count == 0)
                return null;


            // With no explicit list, every part found is considered. An explicit but empty list
            // returns null.
            if (partsToConsiderOrNulLForAll == null)
                partsToConsiderOrNulLForAll = parts;


            if (partsToConsiderOrNulLForAll.Count == 0)
                return null;


            // The sorted order decides the order of the candidates, and so the order of the names
            // in the dialog and in the notifications.
            ToothSorter.SortTeethAlongJaw(partsToConsiderOrNulLForAll);

            bool orthoPartsAreThere = (partsToConsiderOrNulLForAll.Any(tp => ToothPartTypeCollection.OrthoParts.Contains(tp.PartType)));


            // A caller-given askUserToOverwrite is used as it is. Otherwise a remembered true
            // answer for the matching group suppresses the question. For parts without ortho
            // types, a false SaveToothModelsAutomaticallyAskUserToOverwrite setting also
            // suppresses it; ortho saves ignore that setting. Every other case asks.
            if (askUserToOverwrite == null)
            {
                if (orthoPartsAreThere)
                {
                    if (OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession != null && OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == true)
                    {
                        askUserToOverwrite = false;
                    }
                    else
                    {
                        askUserToOverwrite = true;
                    }
                }
                else
                {
                    if (Config.ApplicationSettings.SaveToothModelsAutomaticallyAskUserToOverwrite == false)
                    {
                        askUserToOverwrite = false;
                    }
                    else if (SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession != null && SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == true)
                    {
                        askUserToOverwrite = false;
                    }
                    else
                    {
                        askUserToOverwrite = true;
                    }
                }
            }


            // Counts as smile design bridge work only when smile design was started on the jaw and
            // some considered part used the bridge model load processor.
            bool hasBridgeProcessors = jaw.SmileDesignWasStartedOnce == true && partsToConsiderOrNulLForAll.Any(p => p.GetProcessorsUsedCount("DentalProcessors.SmileDesignLoadBridgeModelsProcessor") > 0);

            // A part becomes a candidate only if it has triangles, had no hard gingiva cut,
            // belongs to both the type set and the exportable parts, and shows no sign of tooth
            // model adaptation: no adaptation processor use, no recorded adaptation type and no
            // trimmed-to-margin flag.
            List<ToothPart> kandidates = new List<ToothPart>();
            foreach (ToothPart tp in partsToConsiderOrNulLForAll)
            {
                if (tp.TriangleCount == 0)
                    continue;

                if (tp.GetMeshData_Int("AdaptToGingivaHardDirectCutDone").GetValueOrDefault(0) <= 0)
                {
                    if (modelPartTypes.Contains(tp.PartType))
                    {
                        if (parts.Contains(tp))
                        {
                            if (!tp.GetProcessorsUsed("DentalProcessors.AdaptToothmodelProcessor"))
                            {
                                if (string.IsNullOrWhiteSpace(tp.GetMeshData_String("AdaptToothModelLastAdaptationType")))
                                {
                                    if (tp.GetMeshData_Int("ToothModelWasAdaptedAndTrimmedToMargin").GetValueOrDefault(0) <= 0)
                                    {
                                        // existsInProjectDir tells whether an earlier export still
                                        // exists. It is checked first by placing the last saved
                                        // file name in the current project directory, where a
                                        // failing check leaves it null. If that does not find the
                                        // file, the previously exported files for this tooth and
                                        // part type are searched. It matters only for the
                                        // saved-before criterion.
                                        bool? existsInProjectDir = null;
                                        string expectedToothModelPathExportToProjectDir = tp.GetMeshData_String("ToothModelExportToProjectDirLastSaveFileName");
                                        if (!string.IsNullOrWhiteSpace(expectedToothModelPathExportToProjectDir))
                                        {
                                            expectedToothModelPathExportToProjectDir = Path.Combine(jaw.ProjectDir, Path.GetFileName(expectedToothModelPathExportToProjectDir));
                                            try
                                            {
                                                existsInProjectDir = File.Exists(expectedToothModelPathExportToProjectDir);
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        if (!(existsInProjectDir ?? false))
                                        {
                                            List<string> fileNamesFound = DentalProjectFileWriter.GetPreviouslyExportedExistingToothModelFileNamesInProjectDirForTooth(tp.Tooth, tp.PartType);
                                            if (fileNamesFound != null && fileNamesFound.Count > 0)
                                            {
                                                expectedToothModelPathExportToProjectDir = fileNamesFound[0];
                                                existsInProjectDir = true;
                                            }
                                        }


                                        // Prosthetic tooth parts are left out entirely while
                                        // SaveToothModelsAutomaticallyForbiddenForProstheticTooth
                                        // is set.
                                        if (!Config.ApplicationSettings.SaveToothModelsAutomaticallyForbiddenForProstheticTooth || tp.PartType != ToothPartType.ProstheticTooth)
                                        {
                                            // When onlyIfAutoSaveCriteriaIsMeet is false, every
                                            // remaining part becomes a candidate. Otherwise the
                                            // first matching branch decides. For example, a model
                                            // that exists in the project directory qualifies when
                                            // re-saving is on and, if the GUID setting is on, its
                                            // ToothModelExportDesignGUID equals jaw.DesignGUID.
                                            if (onlyIfAutoSaveCriteriaIsMeet)
                                            {
                                                bool automatchCriteriaFulfilled = false;
                                                Tooth t = tp.Tooth;
                                                if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForAllWorkflows)
                                                {
                                                    automatchCriteriaFulfilled = true;
                                                }
                                                else if (Config.ApplicationSettings.SaveSegmentedToothModels && Config.ApplicationSettings.SaveToothModelsAutomaticallyInSmileDesignWorkflows
                                                    && Config.ApplicationSettings.SaveSegmentedToothModelAutomatically && tp.PartType == ToothPartType.IncomingCrown)

                                                {
                                                    automatchCriteriaFulfilled = true;
                                                }
                                                else if (Config.ApplicationSettings.SaveSegmentedToothModels && Config.ApplicationSettings.SaveToothModelsAutomaticallyInSmileDesignWorkflows
                                                    && Config.ApplicationSettings.SaveSegmentedToothModelAutomatically && tp.PartType == ToothPartType.IncomingGingiva
                                                    && Config.ApplicationSettings.SaveSegmentedToothModelsAlsoSaveSegmentedGingiva
                                                    )
                                                {
                                                    automatchCriteriaFulfilled = true;
                                                }
                                                else if (
                                                    (Config.ApplicationSettings.OrthoSaveToothModels && Config.ApplicationSettings.SaveToothModelsAutomaticallyForAllWorkflows) &&
                                                    (tp.PartType == ToothPartType.OrthoToothModel || tp.PartType == ToothPartType.IncomingOrthoAlignerPreview)
                                                    )
                                                {
                                                    automatchCriteriaFulfilled = true;
                                                }
                                                else if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForMockupTooth && t.ReconstructionType == ReconstructionType.MKUP_DENTURE)
                                                {
                                                    automatchCriteriaFulfilled = true;
                                                }
                                                else if (Config.ApplicationSettings.SaveToothModelsAutomaticallyInSmileDesignWorkflows && hasBridgeProcessors)
                                                {
                                                    automatchCriteriaFulfilled = true;
                                                }
                                                else
                                                {
                                                    if (Config.ApplicationSettings.SaveToothModelsAutomaticallyAlsoAfterCrownGeneration && CrownGenerationToothPartInformation.IsCrownGenerationToothPart(tp))
                                                    {
                                                        if (CrownGenerationToothPartInformation.IsAcceptedCrown(tp) == true)
                                                        {
                                                            automatchCriteriaFulfilled = true;
                                                        }
                                                    }

                                                    if (Config.ApplicationSettings.SaveToothModelsAutomaticallyWhenTheyWereSavedBefore && existsInProjectDir == true)
                                                    {
                                                        if (!Config.ApplicationSettings.SaveToothModelsAutomaticallyWhenTheyWereSavedBeforeOnlyIfSceneDesignGuidMatches || tp.GetMeshData_String("ToothModelExportDesignGUID") == jaw.DesignGUID)
                                                        {
                                                            automatchCriteriaFulfilled = true;
                                                        }
                                                    }
                                                }

                                                if (!automatchCriteriaFulfilled)
                                                    continue;
                                            }

                                            kandidates.Add(tp);
                                        }
                                    }
                                }
                            }
                        }


                    }
                }
            }

            // With no candidate, an empty list is returned, not null, and no notification is
            // shown.
            if (kandidates.Count == 0)
                return kandidates;




            // Only candidates with previously exported files are listed, one line per part with
            // its name and bare file names. If none has an existing file, no question is asked and
            // all candidates are written.
            if (askUserToOverwrite ?? false)
            {
                List<ToothPart> partsReallyToBeWritten = new List<ToothPart>();
                string overwrittenFilesIfExisting = "";


                foreach (ToothPart tp in kandidates)
                {
                    List<string> fileNamesFound = DentalProjectFileWriter.GetPreviouslyExportedExistingToothModelFileNamesInProjectDirForTooth(tp.Tooth, tp.PartType);

                    if (fileNamesFound != null && fileNamesFound.Count > 0)
                    {
                        overwrittenFilesIfExisting += tp.Name + " (" + string.Join(", ", fileNamesFound.Select(o => Path.GetFileName(o))) + ")";
                        if (overwrittenFilesIfExisting.Length > 0)
                            overwrittenFilesIfExisting += Environment.NewLine;
                        partsReallyToBeWritten.Add(tp);
                    }
                }

                // TrimEnd removes the newline characters left after the last entry.
                overwrittenFilesIfExisting = overwrittenFilesIfExisting.TrimEnd(Environment.NewLine.ToCharArray());



                if (overwrittenFilesIfExisting.Length > 0)
                {
                    bool doNothing = false;

                    // A remembered No for the matching group skips the dialog and writes nothing.
                    if (orthoPartsAreThere && OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession != null && OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == false)
                    {
                        doNothing = true;
                    }
                    else if (!orthoPartsAreThere && SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession != null && SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == false)
                    {
                        doNothing = true;
                    }
                    else
                    {

                        // The options are built in index order: Yes at 0, No at 1 and, unless
                        // allowCancelInSaveDialog is false, Cancel at 2. These indexes are what
                        // MultiMessageBox.Show returns as the decision.
                        String[] listOfOptions = new String[]
                        {
                            ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Yes"],
                            ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.NoWriteNothing"],
                        };

                        var listOfOptionsHelpText = new[] { "", "" };

                        var listOfOptionsWithIcons = new System.Windows.Media.ImageSource[]
                        {
                            ConfigBase.Icon["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Yes"],
                            ConfigBase.Icon["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.NoWriteNothing"],
                        };

                        List<MultiMessageBoxItemData> multiBox = new List<MultiMessageBoxItemData>
                        {
                            new MultiMessageBoxItemData(listOfOptions[0], listOfOptionsHelpText[0],listOfOptionsWithIcons.ElementAtOrDefault(0)),
                            new MultiMessageBoxItemData(listOfOptions[1], listOfOptionsHelpText[1],listOfOptionsWithIcons.ElementAtOrDefault(1) ),
                        };
                        if (allowCancelInSaveDialog ?? true)
                        {
                            multiBox.Add(new MultiMessageBoxItemData(ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Cancel"], "", ConfigBase.Icon["Cancel.Icon"]));
                        }

                        MultiMessageBox.AdditionalOptions options = new MultiMessageBox.AdditionalOptions();
                        options.DetailsContent = ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.FileNameDetails", overwrittenFilesIfExisting);
                        options.DetailsTextHeader = ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.FileNameDetails.Title"];
                        options.DoItForAllCheckBox = false;
                        options.DoItForAllCheckBoxDisplayStringOrNulForDefault = ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestionRememberCheckbox"];
                        options.DoItForAllCheckBoxDisplayStringOrNulForDefaultToolTip = ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestionRememberCheckbox.ToolTip"];


                        string partsReallyToBeWrittenString = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(partsReallyToBeWritten, "," + Environment.NewLine);
                        Int32 decision = MultiMessageBox.Show(ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Title"], ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyAskUserToOverwriteQuestion", partsReallyToBeWrittenString), owningWindowOrNull, multiBox, null, System.Windows.MessageBoxImage.Question, options);

                        // Any result outside 0 and 1, Cancel included, sets cancelOperation and
                        // writes nothing. No writes nothing without cancelling. The remember
                        // checkbox counts only for Yes or No, and stores decision == 0 in the
                        // session flag of the matching group.
                        if (decision < 0 || decision >= 2)
                        {
                            cancelOperation = true;
                            doNothing = true;
                        }
                        else if (decision == 1)
                        {
                            doNothing = true;
                        }

                        if (decision >= 0 && decision < 2)
                        {
                            if ((options.DoItForAllCheckBoxResult ?? false))
                            {
                                if (orthoPartsAreThere)
                                {
                                    OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = decision == 0;
                                }
                                else
                                {
                                    SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = decision == 0;
                                }
                            }
                        }
                    }



                    // Declining returns null. The notification names all candidates, not only
                    // those with existing files.
                    if (doNothing)
                    {
                        if ((showNotificatioOrNull ?? Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotification))
                        {
                            string partsAlreadyExportedButPreventedToAvoidOverwriteString = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(kandidates, "," + Environment.NewLine);

                            ExoNotification.Show(ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyDidNotWriteToAvoidOverwriteFilesNotification", partsAlreadyExportedButPreventedToAvoidOverwriteString),
                                "SaveToothModelsAutomaticallyDidNotWriteToAvoidOverwriteFilesNotification.Title", MessageBoxImage.Information, true);
                        }

                        return null;
                    }
                }
            }


            using (new HourGlassHolder())
            {
                string userErrorMessage = null;
                string userMessage = null;
                // The export gets the chosen type set and the candidate list. Its result maps the
                // exported parts to values that are passed on to the cloud upload request.
                var kandidatesWichWereExportedSuccessfully = DentalProjectFileWriter.ExportToothModelsToProjectDir(jaw, false, ref userErrorMessage, ref userMessage, modelPartTypes, false, kandidates);

                // A failure is assumed when nothing was exported, an error message came back, or
                // no user message came back. An error message forces the notification whatever the
                // settings say; without one, a generic key is used. Either way the message is
                // looked up in the translation table before formatting.
                if (kandidatesWichWereExportedSuccessfully == null || kandidatesWichWereExportedSuccessfully.Count == 0 || !string.IsNullOrWhiteSpace(userErrorMessage) || string.IsNullOrWhiteSpace(userMessage))
                {
                    if ((showNotificatioOrNull ?? Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotification) || !string.IsNullOrWhiteSpace(userErrorMessage))
                    {
                        if (string.IsNullOrWhiteSpace(userErrorMessage))
                        {
                            userErrorMessage = ConfigBase.Translation["SaveToothModelsCouldNotFindValidPartsToExport"];
                        }
                        ExoNotification.Show(ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyFailed", ConfigBase.Translation[userErrorMessage]),
                            "SaveToothModelsAutomaticallyFailed.Title", MessageBoxImage.Warning, true);
                    }
                    return null;
                }

                // The returned parts come from the export result, not from the candidates, and
                // they are sorted along the jaw again.
                List<ToothPart> partsReallyExported = kandidatesWichWereExportedSuccessfully.Keys.ToList();
                ToothSorter.SortTeethAlongJaw(partsReallyExported);

                if ((showNotificatioOrNull ?? Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotification))
                {
                    string partsExportedString = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(partsReallyExported, "," + Environment.NewLine);

                    // With the advanced setting, the writer's own user message replaces the list
                    // of part names in the notification.
                    if (Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotificationAdvanced)
                    {
                        partsExportedString = userMessage;
                    }

                    ExoNotification.Show(ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyDoneNotification", partsExportedString),
                           "SaveToothModelsAutomaticallyDoneNotification.Title", MessageBoxImage.Information, true);

                }





                // The first non-null value among the parameter, the after-export setting and
                // ExportScanInfo decides, with ScanFinalizationMode as the last fallback.
                // ExportScanInfoIfDesired still applies its own checks, and it is called with its
                // notification turned on.
                if (alsoAllowWriteScanInfo ?? Config.ApplicationSettings.ExportScanInfo_AfterExportToothModelToProjectDir ??
                    Config.ApplicationSettings.ExportScanInfo ??
                    Config.ApplicationSettings.ScanFinalizationMode)
                {
                    ExportScanInfoIfDesired(jaw, true);
                }


                // The cloud upload request is written after the local export, whether or not a
                // scan info file was written.
                CloudStorageAccessor.WriteCloudStorageUploadRequestIfEnabled(jaw, "AutoSaveToothModels", kandidatesWichWereExportedSuccessfully.Values);
                return partsReallyExported;
            }
        }



    }
}
