/*
 * Converts between a jaw's tooth parts and scan-info XML records, and saves tooth models into the
 * project directory without silently overwriting earlier exports. CreateScanFile turns one tooth
 * part into a ScanFile entry, storing its placement matrix and jaw directions in the part's file
 * frame. The import side maps those file-frame values back into the scene by rebuilding the same
 * product of the stored load matrix and MatrixToWorld. ImportScanInfo reads the XML, and
 * ImportScanInfoMarginsToExistingProject applies its colours, design data, axes, margins and click
 * points to an open jaw. SaveToothModelsAutomaticallyToProjectDirIfPossible filters candidate
 * parts, may ask about overwriting, and keeps the answer in two static fields shared by all calls
 * in the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using System.Diagnostics;

using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using GalaSoft.MvvmLight.Messaging;
using DentalHelperLib;
using DentalConfig.Utils;
using ProjectFileXML;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace DentalData
{
    public static partial class ScanInfoWriter
    {
        /// <summary>
        /// Remembered answer to the overwrite question for non-ortho saves. Null means nothing is
        /// remembered yet. True means the user chose to overwrite and ticked the remember box, so
        /// later calls skip the question. False means the user chose to write nothing, so later
        /// calls that find existing files return without writing. It is set only when the dialog
        /// result is 0 or 1 and the checkbox was ticked.
        /// </summary>
        public static bool? SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = null;
        /// <summary>
        /// Ortho counterpart of the field above, used when any candidate part is an ortho part
        /// type. For ortho saves the question is skipped only when this field is true; the general
        /// ask-to-overwrite setting is not consulted on that path.
        /// </summary>
        public static bool? OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = null;

        /// <summary>
        /// Builds a ScanFile record for one tooth part and returns null for a null part. The
        /// directions written here are in the part's file frame, because they are multiplied by the
        /// inverse of TransformationMatrix. ImportScanInfoMarginsToExistingProject maps them back
        /// with the forward matrix.
        /// </summary>
        public static ConstructionInfoFileXML.ScanFile CreateScanFile(ToothPart tp)
        {
            if (tp == null) return null;

            ConstructionInfoFileXML.ScanFile scanFile = new ConstructionInfoFileXML.ScanFile();

            String fileName = tp.FileName;
            if (fileName == null || fileName.Trim() == "" || fileName == "uninitialized_string")
                scanFile.FileName = "";
            else
                scanFile.FileName = Path.GetFileName(fileName);

            scanFile.PartName = tp.Name;
            scanFile.IsUnregistered = tp.IsUnregistered;

            // The matrix from the part's own load takes priority, then the one recorded by the
            // project file reader. If neither exists, Zero makes the whole transform block below
            // skip, so no TransformationMatrix and no directions are written.
            Matrix4 ident = tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? tp.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Zero;
            if (!ident.isNaN_Or_Infinity && !ident.isZero)
            {
                // The stored transform is the load matrix combined with the part's current world
                // placement. Its inverse turns scene directions into the file's coordinate frame.
                scanFile.TransformationMatrix = ident * tp.MatrixToWorld;
                Matrix4 invertlocal = scanFile.TransformationMatrix.Inverse();

                Jaw jaw = tp.Jaw;
                if (jaw != null)
                {
                    // The nasal axis is written only when it is finite and non-zero. The "defined"
                    // flag copies whether the jaw's axis was set explicitly, and the import path
                    // checks this flag before it takes the axis over.
                    Vec3 axisNasal = jaw.AxisNasal ?? Vec3.Zero;
                    if (!axisNasal.isNaN_Or_Infinity && !axisNasal.isZeroVector)
                    {
                        scanFile.DirectionToFrontTeeth = invertlocal.MultDirMatrix(axisNasal);
                        scanFile.DirectionToFrontTeethDefined = jaw.AxisNasalIsDefinedExplictely;
                    }

                    // The tooth's occlusal axis comes from scan data only. When it is missing or
                    // invalid and articulator alignment is assumed, the scene Z axis stands in: +Z
                    // for a lower part and -Z for an upper one. A part with IsLower null keeps the
                    // zero vector, so no direction to the opposite jaw is written.
                    Vec3 axisOcc = tp.Tooth?.AxisOcclusalForSegmentationFromScanDataOnly ?? Vec3.Zero;
                    if (axisOcc.isNaN_Or_Infinity || axisOcc.isZeroVector)
                    {
                        if (jaw.HasArticulatorDataAlignmentAssumed)
                        {
                            if (tp.IsLower != null)
                            {
                                axisOcc = (tp.IsLower == true) ? Vec3.AxisZ : -Vec3.AxisZ;
                            }
                        }
                    }

                    if (!axisOcc.isNaN_Or_Infinity && !axisOcc.isZeroVector)
                    {
                        scanFile.DirectionToOppositJaw = invertlocal.MultDirMatrix(axisOcc);
                    }

                    // This flag is written for every part that has a jaw and a usable matrix, even
                    // when neither direction could be filled in.
                    scanFile.TransformationHasArticulatorOrientationAssumed = jaw.HasArticulatorDataAlignmentAssumed;
                }
            }

            scanFile.PartType = tp.PartType.ToString();

            List<int> toothNumberList = new List<int>();
            // Each tooth of the part contributes its number or multi-die ID. The list is sorted
            // ascending, so a part carrying teeth 13, 11 and 12 is written as 11, 12, 13.
            foreach (Tooth t in tp.Teeth)
            {
                scanFile.ToothNumbers.Add(t.ToothNumberOrMultidieID);
                toothNumberList.Add(t.ToothNumberOrMultidieID);
            }
            scanFile.ToothNumbers.Sort();


            // LoadedBy records the project-file-reader counter when one is present. Otherwise it
            // records the dialog counter, for example "ByFileDialogOrOtherMethods(2)". With
            // neither value, LoadedBy is left unset.
            scanFile.FileHash = tp.GetMeshData_String("LoadToothPartFileHash");
            if (tp.GetMeshData_Int("LoadToothPartByDentalProjectFileReader") is int loadToothPartByDentalProjectFileReader_i)
                scanFile.LoadedBy = "DentalProjectFileReader(" + loadToothPartByDentalProjectFileReader_i.ToString() + ")";
            else if (tp.GetMeshData_Int("LoadToothPartByDialog") is int loadToothPartByDialog)
                scanFile.LoadedBy = "ByFileDialogOrOtherMethods(" + loadToothPartByDialog + ")";

            {
                // check extra jaw scan replacements 
                int extraJawScanReplacementCount = (int)(tp.GetMeshData_Int("ExtraJawScanReplacement_Count") ?? -1);
                // A missing count becomes -1 and a count of 0 adds nothing. For a count of 2 the
                // keys suffixed "_0" and "_1" are read, and each entry's ID equals its index.
                if (extraJawScanReplacementCount > 0)
                {
                    // The list is created only when needed, so parts without replacements leave
                    // ScanReplacementInfos at whatever the record's constructor set.
                    if (scanFile.ScanReplacementInfos == null) { scanFile.ScanReplacementInfos = new List<ConstructionInfoFileXML.ScanReplacementInfo>(); }

                    for (int i = 0; i < extraJawScanReplacementCount; i++)
                    {
                        // Both replacement matrices are multiplied by MatrixToWorld like the main
                        // transform. A missing stored matrix gives Zero times MatrixToWorld, which
                        // is still the zero matrix. A missing type is written as 0.
                        ConstructionInfoFileXML.ScanReplacementInfo info = new ConstructionInfoFileXML.ScanReplacementInfo()
                        {
                            ID = i,
                            OriginalFileHash = tp.GetMeshData_String("ExtraJawScanReplacementOrigHash_" + i.ToString()),
                            OriginalName = tp.GetMeshData_String("ExtraJawScanReplacementOrigName_" + i.ToString()),
                            OriginalFileName = tp.GetMeshData_String("ExtraJawScanReplacementOrigFileName_" + i.ToString()),
                            OriginalTransformationMatrix = (tp.GetMeshData_Matrix4("ExtraJawScanReplacementOrigLoadToothPartMatrix_" + i.ToString()) ?? Matrix4.Zero) * tp.MatrixToWorld,
                            InputFileHash = tp.GetMeshData_String("ExtraJawScanReplacementInputHash_" + i.ToString()),
                            InputName = tp.GetMeshData_String("ExtraJawScanReplacementInputName_" + i.ToString()),
                            InputFileName = tp.GetMeshData_String("ExtraJawScanReplacementInputFileName_" + i.ToString()),
                            InputTransformationMatrix = (tp.GetMeshData_Matrix4("ExtraJawScanReplacementInputLoadToothPartMatrix_" + i.ToString()) ?? Matrix4.Zero) * tp.MatrixToWorld,
                            ReplacementType = (int)(tp.GetMeshData_Int("ExtraJawScanReplacementType_" + i.ToString()) ?? 0)

                        };
                        scanFile.ScanReplacementInfos.Add(info);
                    }
                }

            }

            // Only a positive flag marks the scan as a repaired tooth scan. The import path sets
            // this mesh data flag back to 1 on the jaw part whose file name matches.
            if (tp.GetMeshData_Int("CreatedByPreparationRepairMargin") is int createdByPreparationRepairMargin && createdByPreparationRepairMargin > 0)
            {
                scanFile.IsRepairedToothScan = true;
            }

            return scanFile;
        }

        /// <summary>
        /// Forwards to the two-argument overload with null as the second argument.
        /// </summary>
        public static bool ExportScanInfoIfDesired(Jaw jaw)
        {
            return ExportScanInfoIfDesired(jaw, null);
        }

        /// <summary>
        /// Null leaves the choice of notification to the ExportScanInfo_ShowNotificationOnWrite
        /// setting.
        /// </summary>
        public static bool ExportScanInfo(Jaw jaw)
        {
            return ExportScanInfo(jaw, null);
        }

        /// <summary>
        /// Writes the jaw's scan info to jaw.ScanInfoFile and returns whether that succeeded; a
        /// null jaw returns false. The hourglass and the jaw movement lock are disposable scopes
        /// held for the whole write. Success and failure each add a session event, and a
        /// notification is shown when the argument, or the setting when the argument is null, asks
        /// for one.
        /// </summary>
        public static bool ExportScanInfo(Jaw jaw, bool? showNotificationOnSaveOrNullForDefault)
        {
            if (jaw == null) return false;
            using (new HourGlassHolder())
                using (new JawMovementLock())
                {
                    if (ExportScanInfoToCustomFileName(jaw, jaw.ScanInfoFile))
                    {
                        ErrorReporting.AddSessionEvent("ExportScanInfoSucceded");
                        if (showNotificationOnSaveOrNullForDefault ?? Config.ApplicationSettings.ExportScanInfo_ShowNotificationOnWrite)
                            DentalGUIHelper.ExoNotification.Show("SaveScanInfoDone.Notification", "SaveScanInfoDone.Notification.Title", MessageBoxImage.Warning, true);
                        return true;
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent("ExportScanInfoFailed");
                        if (showNotificationOnSaveOrNullForDefault ?? Config.ApplicationSettings.ExportScanInfo_ShowNotificationOnWrite)
                            DentalGUIHelper.ExoNotification.Show("SaveScanInfoFailed.Notification", "SaveScanInfoFailed.Notification.Title", MessageBoxImage.Warning, true);
                        return false;
                    }
                }
        }

        /// <summary>
        /// Delegates to ConstructionInfoFileWriter with the ScanInfo info type. The same writer
        /// handles other info types, and the last argument is passed as null.
        /// </summary>
        public static bool ExportScanInfoToCustomFileName(Jaw jaw, string fileName)
        {
            return ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.ScanInfo, fileName, null);
        }

        /// <summary>
        /// Reads a scan-info XML file and returns null when the name is null or no file exists. The
        /// newer ScanInfo root is tried first; any other root is handed to the older
        /// ConstuctionInfo serializer.
        /// </summary>
        public static ConstructionInfoFileXML.ConstuctionInfo ImportScanInfo(string fileName)
        {
            if (fileName == null || !File.Exists(fileName)) return null;

            try
            {
                System.Xml.Serialization.XmlSerializer writerOld = ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ConstuctionInfo));
                System.Xml.Serialization.XmlSerializer writer = ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ScanInfo));
                using (System.IO.StreamReader file = new StreamReader(fileName))
                {
                    System.Xml.XmlReader reader = System.Xml.XmlReader.Create(file);
                    // XmlSerializer.CanDeserialize checks whether the reader is at a root element
                    // this serializer accepts. The result is cast to the base record type, and any
                    // deserialization or cast error ends up in the catch below.
                    if (writer.CanDeserialize(reader))
                    {
                        var info = (ConstructionInfoFileXML.ConstuctionInfo)writer.Deserialize(reader);
                        return info;
                    }
                    else
                    {
                        var info = (ConstructionInfoFileXML.ConstuctionInfo)writerOld.Deserialize(reader);
                        return info;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is reported with the file name wrapped in the message, and the
                // caller receives null instead of an exception.
                ErrorReporting.HandleException(new Exception("Error in ScanInfoXml:" + fileName, e), true);
                return null;
            }
        }

        /// <summary>
        /// Applies a scan-info record to an open jaw. The record is either passed in or loaded from
        /// jaw.ScanInfoFile. The return value lists teeth that received a preparation margin or a
        /// segmentation click point. It is null when the jaw is null, when no record is available,
        /// or when the record has no Teeth list. A record passed in also turns off the margin
        /// projection check further down.
        /// </summary>
        public static List<Tooth> ImportScanInfoMarginsToExistingProject(Jaw jawToAddTo, ConstructionInfoFileXML.ConstuctionInfo ScanInfoKnownOrNullForAutoLoad = null)
        {
            if (jawToAddTo == null)
                return null;

            ConstructionInfoFileXML.ConstuctionInfo myScanInfo = null;

            if (ScanInfoKnownOrNullForAutoLoad != null)
            {
                myScanInfo = ScanInfoKnownOrNullForAutoLoad;
            }
            else
            {
                string fileName = jawToAddTo.ScanInfoFile;
                    

                // A missing or empty file name leaves myScanInfo null, so the method returns null
                // without reporting anything. A loaded file is also attached to the scene's debug
                // information.
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    myScanInfo = ImportScanInfo(jawToAddTo.ScanInfoFile);

                    jawToAddTo.SceneFileDebugInformation.AddTextFile(fileName);
                }
                else
                {
                    fileName = null;
                }
            }

            if (myScanInfo != null && myScanInfo.Teeth != null)
            {
                #region Import smile design colors from scan info
                // Colours are merged into the jaw's smile-design table keyed by keyword. A keyword
                // that already exists is never replaced, so across several teeth the first colour
                // read for a keyword wins.
                if (Config.ApplicationSettings.ImportScanInfo_SmileDesignColor)
                {
                    foreach (var tooth in myScanInfo.Teeth)
                    {
                        if (tooth.ToothColorSmileDesignSpecified)
                        {
                            var ciColor = tooth.ToothColorSmileDesign.SmileDesignColors;
                            if (ciColor != null && ciColor.Count > 0)
                            {
                                if (jawToAddTo.smileDesignSettings == null)
                                    jawToAddTo.smileDesignSettings = new Jaw.SmileDesignSettings();
                                if (jawToAddTo.smileDesignSettings.colors == null)
                                    jawToAddTo.smileDesignSettings.colors = new Dictionary<string, Color>();

                                var teethColor = jawToAddTo.smileDesignSettings.colors;

                                foreach (var colorEntry in ciColor)
                                {
                                    // Entries with a blank keyword or colour are skipped. A colour
                                    // string that ColorTranslator.FromHtml cannot parse only adds
                                    // a session event and does not stop the loop.
                                    if (!string.IsNullOrWhiteSpace(colorEntry.Keyword) && !string.IsNullOrWhiteSpace(colorEntry.Color)
                                        && !teethColor.ContainsKey(colorEntry.Keyword))
                                    {
                                        try
                                        {
                                            teethColor[colorEntry.Keyword] = ColorTranslator.FromHtml(colorEntry.Color);
                                        }
                                        catch (Exception e)
                                        {
                                            DentalConfig.ErrorReporting.AddSessionEvent("SmileDesignColorParsingFailedWaring(Keyword=" + colorEntry.Keyword + "\", " +
                                                "Color=" + colorEntry.Color + "\", " +
                                                "Exception=" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e) + " )");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Import prosthetic design Info
                // A null import setting falls back to the export setting, so a project that
                // exports prosthetic design info also imports it unless this is configured
                // otherwise.
                if ((Config.ApplicationSettings.ImportScanInfo_ProstheticDesignInfo ?? Config.ApplicationSettings.ExportScanInfo_ProstheticDesignInfo) && myScanInfo.ProstheticDesignInfo != null)
                {
                    myScanInfo.ProstheticDesignInfo.WriteToToothPartForStorage(jawToAddTo);
                }
                #endregion

                #region Import Nasal Axis From Information from the Scan Info
                // The nasal axis is taken over only when the jaw has no explicit axis and no
                // assumed articulator alignment. This keeps either of those sources from being
                // replaced by file data.
                if (Config.ApplicationSettings.ImportScanInfo_AxisNasalFromDirectionToFrontTeeth
                    && !jawToAddTo.AxisNasalIsDefinedExplictely && !jawToAddTo.HasArticulatorDataAlignmentAssumed
                    && myScanInfo.ScanFilesSpecified)
                {
                    foreach (var t in jawToAddTo.Teeth)
                    {
                        // The full jaw mesh is preferred. The low-resolution mesh is used when the
                        // full mesh is missing or has no triangles. The same fallback appears in
                        // the margin and virtual margin sections below.
                        var jawPart = t[ToothPartType.JawMesh];
                        if (jawPart == null || jawPart.TriangleCount <= 0)
                            jawPart = t[ToothPartType.JawMeshLow];

                        if (jawPart != null)
                        {
                            // A missing load matrix gives Zero, which stays zero after the
                            // multiplication, so that tooth is skipped.
                            Matrix4 ident = jawPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero;
                            ident = ident * jawPart.MatrixToWorld;

                            if (!ident.isNaN_Or_Infinity && !ident.isZero)
                            {
                                // Exactly one scan-file entry must list this tooth number with the
                                // same part type. Zero matches or an ambiguous match with two
                                // entries leaves the tooth unused, and the search moves on to the
                                // next tooth.
                                var matchScanFileList = myScanInfo.ScanFiles.Where(sf => sf.ToothNumbers != null && sf.ToothNumbers.Contains(t.ToothNumber) && sf.PartType == jawPart.PartType.ToString()).ToList();
                                if (matchScanFileList.Count == 1)
                                {
                                    var scanFile = matchScanFileList[0];
                                    if (scanFile != null && scanFile.DirectionToFrontTeethDefined == true)
                                    {
                                        Vec3 axisN = scanFile.DirectionToFrontTeeth ?? Vec3.Zero;
                                        // The file-frame direction written by CreateScanFile is
                                        // mapped back into the scene with the forward
                                        // load-times-world matrix. The first tooth that succeeds
                                        // sets the axis, and the loop stops there.
                                        Vec3 axisNInScene = ident.MultDirMatrix(axisN);

                                        jawToAddTo.AxisNasal = axisNInScene;

                                        DentalConfig.ErrorReporting.AddSessionEvent(
                                            $"ScanInfoTakesAxisNasalFrom(FromFileName=\"{jawPart.FileName}\", " +
                                            $"AxisNasalInFileCoordinates={axisN}, " +
                                            $"AxisNasalInSceneCoordinate={axisNInScene})");

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                List<Tooth> success = new List<Tooth>();

                #region Import teeth preparation margin information from the scan info
                foreach (Tooth dt in jawToAddTo.Teeth)
                {
                    // The first scan-info tooth with the same number and a non-empty margin is
                    // used. The next check requires at least 4 margin points before anything is
                    // imported.
                    ConstructionInfoFileXML.Tooth mytooth = myScanInfo.Teeth.FirstOrDefault(t => t.Number == dt.ToothNumber && t.PreparationMargin != null && t.PreparationMargin.Count > 0);
                    if (mytooth != null && mytooth.PreparationMargin != null && mytooth.PreparationMargin.Count > 3)
                    {
                        var jawPart = dt[ToothPartType.JawMesh];
                        if (jawPart == null || jawPart.TriangleCount <= 0)
                            jawPart = dt[ToothPartType.JawMeshLow];

                        if (jawPart != null)
                        {

                            Matrix4 marginProjectFileToScene = Matrix4.Identity;
                            Scene scene = jawPart.Scene;

                            {
                                // The mapping from file to scene is the load matrix times the
                                // part's world matrix. When the load matrix is missing, the
                                // product is zero and falls back to identity, so the margin points
                                // are then used unchanged.
                                Matrix4 ident = jawPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero;
                                ident = ident * jawPart.MatrixToWorld;
                                if (ident.isNaN_Or_Infinity || ident.isZero) ident = Matrix4.Identity;

                                marginProjectFileToScene = ident;
                            }

                            // The point-search structures are built here, once per jaw part,
                            // before the nearest-point queries below.
                            jawPart.InitMeshAcceleratorsForPointSearch();


                            int missingPoints = 0;
                            // At most one eighth of the margin points may fail to land on the
                            // mesh. Take 40 points: the limit is 5, the loop stops at the 6th
                            // miss, and the import below needs fewer than 5 misses. When the
                            // record was passed in, the check is skipped, missingPoints stays 0,
                            // and the result depends only on the limit.
                            int mayBeMaxMissing = mytooth.PreparationMargin.Count / 8;
                            if (ScanInfoKnownOrNullForAutoLoad == null)
                            {
                                //in case we reload from file system - i.e. when the scan info is no known - we skip the slow operation on failures with too man missed projections on the parent part:
                                for (int i = 0; i < mytooth.PreparationMargin.Count; i++)
                                {
                                    // Each margin point is mapped into the scene and must have a
                                    // mesh point within 0.3.
                                    if (jawPart.findNearestPoint(marginProjectFileToScene * mytooth.PreparationMargin[i], 0.3) == null)
                                    {
                                        missingPoints++;
                                        if (missingPoints > mayBeMaxMissing)
                                            break;
                                    }
                                }
                            }

                            try
                            {
                                // Any exception while matching the repaired-scan flag only writes
                                // a trace line, and the margin import continues.
                                if (myScanInfo.ScanFiles.Any(s =>
                                    !string.IsNullOrWhiteSpace(jawPart.FileName)
                                    && s.FileName == Path.GetFileName(jawPart.FileName)
                                    && (s.IsRepairedToothScan ?? false)))
                                {
                                    jawPart.SetMeshData_Int("CreatedByPreparationRepairMargin", 1);
                                }
                            }
                            catch (Exception)
                            {
                                Trace.WriteLine("importing CreatedByPreparationRepairMargin flag failed");
                            }

                            if (missingPoints < mayBeMaxMissing)
                            {
                                ToothPart importedMargin = null;
                                if (Config.ApplicationSettings.ImportScanInfo_PreparationMargin)
                                {
                                    #region Import Preparation Margin
                                    // When a margin outline already exists and the scan-info
                                    // margin is not set to win over margin files, the existing
                                    // outline is kept as importedMargin. No new part is built, but
                                    // the insertion axis below is still attached to that existing
                                    // outline.
                                    var importedMarginToRemove = dt[ToothPartType.PreparationMarginOutline];
                                    if (importedMarginToRemove != null && !Config.ApplicationSettings.ImportScanInfo_PreparationMarginWinsOverMarginFiles)
                                    {

                                        importedMargin = importedMarginToRemove;
                                        ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginDiscardedDueToExistingImport(ToothNumber=" + dt.ToothNumber.ToString() + ", FileName='" + Path.GetFileName(importedMarginToRemove.FileName ?? "NoFile") + "')");
                                    }
                                    else
                                    {
                                        // The new outline is a silent mouse collider built from
                                        // the raw margin points. Its world matrix is composed with
                                        // the file-to-scene mapping only when that mapping is a
                                        // real, non-identity matrix. Finally the jaw part's world
                                        // matrix is applied to the mesh.
                                        importedMargin = new ToothPart(ToothPartType.PreparationMarginOutline, scene);

                                        importedMargin.IsMouseCollider = MouseColliderState.SilentMouseCollider;

                                        importedMargin.SetMeshToPointCloud(mytooth.PreparationMargin, true);
                                        importedMargin.SetColorAndOpacityByType();
                                        dt.AddPart(importedMargin);
                                        if (!marginProjectFileToScene.isNaN_Or_Infinity && !marginProjectFileToScene.isZero && !marginProjectFileToScene.isIdentity)
                                            importedMargin.MatrixToWorld = importedMargin.MatrixToWorld * marginProjectFileToScene;
                                        importedMargin.ApplyTransformationToMeshRelative(jawPart.MatrixToWorld);
                                    }
                                    // An older outline that was replaced is removed first.
                                    // Depending on the delete setting, it is then added back so
                                    // both outlines remain, or it is disposed, and the choice is
                                    // logged.
                                    if (importedMarginToRemove != null && importedMarginToRemove != importedMargin)
                                    {
                                        dt.RemovePart(importedMarginToRemove);

                                        if (!Config.ApplicationSettings.ImportScanInfo_PreparationMarginWinsOverMarginFilesDeleteOtherMargin)
                                        {
                                            ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginImportKeepingBothOldAndNewMargin(ToothNumber=" + dt.ToothNumber.ToString() + ", FileName='" + Path.GetFileName(importedMarginToRemove.FileName ?? "NoFile") + "')");
                                            dt.AddPart(importedMarginToRemove);
                                        }
                                        else
                                        {
                                            ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginImportDiscardingOldMargin(ToothNumber=" + dt.ToothNumber.ToString() + ", FileName='" + Path.GetFileName(importedMarginToRemove.FileName ?? "NoFile") + "')");
                                            importedMarginToRemove.Dispose();
                                        }
                                    }
                                    else
                                    {
                                        ErrorReporting.AddSessionEvent("ImportScanInfo_PreparationMarginImport(ToothNumber=" + dt.ToothNumber.ToString() + ")");
                                    }
                                    #endregion
                                }

                                if (Config.ApplicationSettings.ImportScanInfo_AxisInsertion)
                                {
                                    #region Import Margin Insert from Scaninfo (needs to run after margin import ...)

                                    // This section runs after the margin import because it writes
                                    // the axis onto importedMargin. axisRaw keeps the value as
                                    // read so the session event can show it next to the
                                    // transformed axis.
                                    Vec3 axisRaw = Vec3.Zero;
                                    bool axisFound = false;

                                    Vec3 axis = mytooth.AxisInsertionScanInfo;
                                    if (!(axis.isZeroVector || axis.isNaN_Or_Infinity))
                                    {
                                        axisRaw = axis;

                                        // The preferred insertion axis is stored in the scan-data
                                        // frame and only needs the same file-to-scene mapping as
                                        // the margin points.
                                        axis = marginProjectFileToScene.MultDirMatrix(axis); // now transform to scene coordinates
                                        axisFound = true;
                                    }
                                    else if (Config.ApplicationSettings.ImportScanInfo_AxisInsertionFallBackToAxis)
                                    {
                                        Vec3 fallbackAxis = mytooth.Axis;
                                        if (!(fallbackAxis.isZeroVector || fallbackAxis.isNaN_Or_Infinity))
                                        {
                                            axisRaw = fallbackAxis;
                                            // The fallback axis is mapped through the inverse of
                                            // the scan-data matrix, with the tooth's Z rotation
                                            // applied first when one is given, and then through
                                            // the file-to-scene mapping. An invalid scan-data
                                            // matrix is replaced by identity before it is
                                            // inverted.
                                            Matrix4 invFile = myScanInfo.MatrixToScanDataFiles;
                                            if (invFile.isNaN_Or_Infinity || invFile.isZero)
                                                invFile = Matrix4.Identity;
                                            if (mytooth.ZRotationMatrixSpecified)
                                                invFile *= mytooth.ZRotationMatrix;

                                            invFile = invFile.Inverse();

                                            invFile *= marginProjectFileToScene;

                                            axis = invFile.MultDirMatrix(fallbackAxis);
                                            axisFound = true;
                                        }
                                    }
                                    if (axisFound)
                                    {
                                        ErrorReporting.AddSessionEvent("ImportScanInfo_AxisInsertionImport(ToothNumber=" + dt.ToothNumber.ToString() + ", AxisRead=" + axisRaw.ToString() + ", AxisTransformed=" + axis.ToString() + ")");

                                        if (importedMargin != null)
                                            importedMargin.SetMeshData_Direction("ImportedMarginInsertionDirection", axis);

                                        // The flag is 1 when the file marks the axis as checked or
                                        // defined, or when its debug data holds a user-defined
                                        // axis. Otherwise the axis counts as estimated and the
                                        // flag is 0.
                                        int axisWasDefinedFlag = 0;
                                        if (mytooth.AxisInsertionWasCheckedOrDefined == true)
                                        {
                                            axisWasDefinedFlag = 1;
                                        }
                                        else if (mytooth.DebugToothInformation != null && mytooth.DebugToothInformation.DebugAxisInsertionDefinedByUser != null)
                                        {
                                            axisWasDefinedFlag = 1;
                                        }

                                        if (importedMargin != null)
                                            importedMargin.SetMeshData_Int("ImportedMarginInsertionDirectionWasDefinedOrCheckedFlag", axisWasDefinedFlag);

                                        // The tooth's insertion axis is overwritten only under the
                                        // direct-flag setting. It also requires either a defined
                                        // axis or that estimated axes are allowed. When it is
                                        // written, the new outline's occlusal axis is set to the
                                        // same direction.
                                        if (Config.ApplicationSettings.ImportScanInfo_AxisInsertionDefinedFlagDirectly)
                                        {
                                            if (axisWasDefinedFlag > 0 || !Config.ApplicationSettings.ImportScanInfo_AxisInsertionOnlyIfNotEstimatedOrChecked)
                                            {
                                                dt.AxisInsertion = axis;
                                                if (importedMargin != null)
                                                {
                                                    importedMargin.AxisOcclusal = axis;
                                                }
                                            }
                                        }
                                    }
                                    #endregion
                                }

                                // A tooth counts as imported once it passes the projection check,
                                // even when the margin and axis settings are both off.
                                success.Add(dt);
                            }
                        }
                    }

                    #region Import Virtual Margin

                    // Virtual margins are handled for every tooth, including teeth with no regular
                    // margin. In that case the scan-info tooth is looked up by number alone.
                    if (Config.ApplicationSettings.ImportScanInfo_VirtualPreparationMargins)
                    {
                        if (mytooth == null)
                            mytooth = myScanInfo.Teeth.FirstOrDefault(t => t.Number == dt.ToothNumber);

                        var jawPart = dt[ToothPartType.JawMesh];
                        if (jawPart == null || jawPart.TriangleCount <= 0)
                            jawPart = dt[ToothPartType.JawMeshLow];

                        if (jawPart != null && mytooth != null)
                        {
                            var vpMargins = mytooth;

                            // Each virtual preparation type takes its own point list and axis from
                            // the scan-info tooth. Types not named in the switch leave vpPoints
                            // null and are skipped.
                            foreach (var vpType in ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts)
                            {
                                List<Vec3> vpPoints = null;
                                Vec3 vpAxis = Vec3.Zero;

                                switch (vpType)
                                {
                                    case ToothPartType.VirtualPreparationMarginAndAxisCrown:
                                        vpAxis = vpMargins.VirtualPreparationAxisForCrown;
                                        vpPoints = vpMargins.VirtualPreparationMarginForCrown;
                                        break;
                                    case ToothPartType.VirtualPreparationMarginAndAxisVeneer:
                                        vpAxis = vpMargins.VirtualPreparationAxisForVeneer;
                                        vpPoints = vpMargins.VirtualPreparationMarginForVeneer;
                                        break;
                                    case ToothPartType.VirtualPreparationMarginAndAxisOrthoPlanningVeneer:
                                        vpAxis = vpMargins.VirtualPreparationAxisForOrthoPlanVeneer;
                                        vpPoints = vpMargins.VirtualPreparationMarginForOrthoPlanVeneer;
                                        break;
                                    case ToothPartType.VirtualPreparationMarginAndAxisOrthoPlanninCrown:
                                        vpAxis = vpMargins.VirtualPreparationAxisForOrthoPlanCrown;
                                        vpPoints = vpMargins.VirtualPreparationMarginForOrthoPlanCrown;
                                        break;
                                }

                                if (vpPoints != null && vpPoints.Count > 0)
                                {
                                    Matrix4 marginProjectFileToScene = Matrix4.Identity;

                                    {
                                        Matrix4 ident = jawPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero;
                                        ident = ident * jawPart.MatrixToWorld;
                                        if (ident.isNaN_Or_Infinity || ident.isZero) ident = Matrix4.Identity;

                                        marginProjectFileToScene = ident;
                                    }

                                    // Points and axis are transformed only for a real,
                                    // non-identity mapping. With identity they are stored as read.
                                    if (!marginProjectFileToScene.isNaN_Or_Infinity && !marginProjectFileToScene.isZero && !marginProjectFileToScene.isIdentity)
                                    {
                                        marginProjectFileToScene.TransformPoints(vpPoints);
                                        vpAxis = marginProjectFileToScene.MultDirMatrix(vpAxis);
                                    }
                                    
                                    // The points are stored under a key built from the virtual
                                    // type and the tooth number. The axis is stored under the
                                    // preparation type the virtual type maps to, so for each type
                                    // the later tooth in the loop overwrites the axis on a shared
                                    // jaw part.
                                    ToothPartType vpTarget = ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation[vpType];
                                    
                                    jawPart.SetMeshData_PointArray("ImportedMargin_" + vpType.ToString() + "_"+ dt.ToothNumber.ToString() , vpPoints);

                                    jawPart.SetMeshData_Direction("VirtualPreparationAxis_" + vpTarget.ToString(), vpAxis);

                                }
                            }
                        }

                    }
                    #endregion
                }
                #endregion

                #region Import click point from segmentation stored in the scan info
                if (Config.ApplicationSettings.ImportScanInfo_ToothSegmentationClickPoint)
                {

                    try
                    {
                        foreach (Tooth t in jawToAddTo.Teeth)
                        {
                            // Only teeth whose scan-info entry carries a click point are
                            // processed. The point is tried on both the jaw mesh and the steps
                            // model of the tooth.
                            ConstructionInfoFileXML.Tooth mytooth = myScanInfo.Teeth.FirstOrDefault(x => x.Number == t.ToothNumber && x.ToothSegmentationClickPointSpecified);
                            if (mytooth != null && mytooth.ToothSegmentationClickPointSpecified)
                            {
                                ToothPartTypeCollection col = new ToothPartTypeCollection()
                                {
                                    ToothPartType.JawMesh,
                                    ToothPartType.StepsModel
                                };
                                foreach (var part in t.GetPartsOfTypes(col))
                                {
                                    var onPart = mytooth.ToothSegmentationClickPoint.Value;
                                    Matrix4 ident = part.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Zero;
                                    ident *= part.MatrixToWorld;
                                    if (ident.isNaN_Or_Infinity || ident.isZero) ident = Matrix4.Identity;
                                    // The stored point is in file coordinates and is mapped into
                                    // the scene with the same load-times-world matrix. It must hit
                                    // the part within 0.5 to be used.
                                    onPart = ident * onPart;

                                    var hit = part.findNearestPoint(onPart, 0.5);
                                    if (hit != null)
                                    {
                                        // A click point counts as success, but the tooth appears
                                        // in the result list only once.
                                        if (!success.Contains(t))
                                            success.Add(t);

                                        // The segmentation list stored on the part under the
                                        // scan-info-import key is loaded, and the entry for this
                                        // tooth is updated or appended. The whole list is then
                                        // stored back, so entries of other teeth on the same part
                                        // are kept.
                                        List<ToothSegmentationInformation> list = new List<ToothSegmentationInformation>();
                                        if (ToothSegmentationInformationMeshDataHandler.HasData(DentalHelperLib.ToothSegmentationInformationMeshDataHandler.ScanInfoImport, part))
                                        {
                                            ToothSegmentationInformationMeshDataHandler.LoadData(DentalHelperLib.ToothSegmentationInformationMeshDataHandler.ScanInfoImport, part, ref list);
                                        }
                                        var existing = list.FirstOrDefault(m => m.ToothNumber == t.ToothNumber);
                                        if (existing != null)
                                        {
                                            existing.Position = hit.LocationLocal;
                                        }
                                        else
                                            list.Add(new ToothSegmentationInformation()
                                            {
                                                ToothNumber = t.ToothNumber,
                                                Position = hit.LocationLocal,
                                            });
                                        ToothSegmentationInformationMeshDataHandler.StoreData(DentalHelperLib.ToothSegmentationInformationMeshDataHandler.ScanInfoImport, part, list);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // One exception ends the click-point import for all remaining teeth. The
                        // exception is reported, and the teeth collected so far are still
                        // returned.
                        ErrorReporting.HandleException(new Exception("ImportScanInfo_ToothSegmentationClickPoint", e), true);
                    }
                }

                #endregion


                return success;
            }
            return null;
        }

        /// <summary>
        /// Saves qualifying tooth models into the project directory. It returns the parts actually
        /// exported, sorted along the jaw. It returns an empty list when every candidate was
        /// filtered out. It returns null when saving is forbidden, nothing was found, the user
        /// declined or cancelled, an overwrite was blocked, or the export failed. cancelOperation
        /// is set to true only when the overwrite dialog is cancelled.
        /// </summary>
        public static List<ToothPart> SaveToothModelsAutomaticallyToProjectDirIfPossible(Jaw jaw, List<ToothPart> partsToConsiderOrNulLForAll, bool onlyIfAutoSaveCriteriaIsMeet, bool? alsoAllowWriteScanInfo, bool? showNotificatioOrNull, bool? askUserToOverwrite, bool? allowCancelInSaveDialog, Window owningWindowOrNull, ref bool cancelOperation)
        {
            if (jaw == null) return null;
            if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForbidden) return null;

            // The part types start from the default export set. The ortho, segmented-mesh and
            // segmentation-plane types are added only when the caller passes a list that contains
            // such parts; a null list keeps the default set.
            ToothPartTypeCollection typesToUse = new ToothPartTypeCollection(DentalProjectFileWriter.ExportToothModelsToProjectDirDefaultPartTypes);

            if (Config.ApplicationSettings.OrthoSaveToothModels)
            {
                if (partsToConsiderOrNulLForAll != null)
                {
                    if (partsToConsiderOrNulLForAll.Any(tp =>
                        tp.PartType == ToothPartType.BracketPad
                        || tp.PartType == ToothPartType.OrthoGum
                        || ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType)
                    ))
                    {
                        typesToUse = new ToothPartTypeCollection(DentalProjectFileWriter.ExportToothModelsToProjectDirDefaultPartTypesIncludingOrthoRestorative);
                    }
                }
            }

            if (Config.ApplicationSettings.SaveSegmentedToothModels && Config.ApplicationSettings.SaveSegmentedToothModelAutomatically)
            {
                if (partsToConsiderOrNulLForAll != null)
                {
                    if (partsToConsiderOrNulLForAll.Any(tp => tp.PartType == ToothPartType.SegmentedJawMesh))
                    {
                        if (!typesToUse.Contains(ToothPartType.SegmentedJawMesh))
                            typesToUse.Add(ToothPartType.SegmentedJawMesh);
                    }
                }
            }

            // Segmentation planes are added only when segmented meshes or ortho gum are already in
            // the set and the caller's list contains planes.
            if (Config.ApplicationSettings.SaveSegmentedToothModelsAlsoSaveSegmentedGingiva)
            {
                if (typesToUse.Contains(ToothPartType.SegmentedJawMesh) || typesToUse.Contains(ToothPartType.OrthoGum))
                {
                    if (partsToConsiderOrNulLForAll != null)
                    {
                        if (partsToConsiderOrNulLForAll.Any(tp => tp.PartType == ToothPartType.JawSegmentationPlanes))
                        {
                            if (!typesToUse.Contains(ToothPartType.JawSegmentationPlanes))
                                typesToUse.Add(ToothPartType.JawSegmentationPlanes);
                        }
                    }
                }

            }


            // remainingParts is the set of parts the project writer can export for these types.
            // Only parts in this set can pass the filter below, even when the caller passed its
            // own list.
            var remainingParts = DentalProjectFileWriter.FindExportToothModelsToProjectDirManuallyParts(jaw, typesToUse);

            if (remainingParts == null)
                remainingParts = new List<ToothPart>();

            if (remainingParts.Count <= 0)
            {
                return null;
            }

            if (partsToConsiderOrNulLForAll == null)
            {
                partsToConsiderOrNulLForAll = remainingParts;
            }

            if (partsToConsiderOrNulLForAll.Count <= 0)
            {
                return null;
            }

            // Sorting fixes the order in which parts are filtered and listed in dialogs and
            // notifications. The caller's list is sorted as well.
            ToothSorter.SortTeethAlongJaw(partsToConsiderOrNulLForAll);

            bool isOrtho = partsToConsiderOrNulLForAll.Any(tp => ToothPartTypeCollection.OrthoParts.Contains(tp.PartType));

            // The caller's choice wins. For ortho parts the question is asked unless an earlier
            // "overwrite" answer is remembered. For other parts it is skipped when the setting
            // turns it off or an earlier "overwrite" is remembered.
            if (askUserToOverwrite == null)
            {
                if (isOrtho)
                {
                    if (OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == true)
                    {
                        askUserToOverwrite = false;
                    }
                    else
                    {
                        askUserToOverwrite = true;
                    }
                }
                else if (Config.ApplicationSettings.SaveToothModelsAutomaticallyAskUserToOverwrite == false)
                {
                    askUserToOverwrite = false;
                }
                else if (SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == true)
                {
                    askUserToOverwrite = false;
                }
                else
                {
                    askUserToOverwrite = true;
                }
            }

            {
                var filterList = new List<ToothPart>();

                foreach (var tp in partsToConsiderOrNulLForAll)
                {
                    // Parts with no triangles are dropped. So are models already cut or adapted to
                    // the gingiva or margin, because those are recognised by processor use or mesh
                    // data flags.
                    if (tp.TriangleCount != 0)
                    {
                        if ((tp.GetMeshData_Int("AdaptToGingivaHardDirectCutDone") ?? 0) > 0)
                            continue;

                        if (typesToUse.Contains(tp.PartType))
                        {
                            if (!remainingParts.Contains(tp))
                            {
                                continue;
                            }

                            if (tp.GetProcessorsUsed("DentalProcessors.AdaptToothmodelProcessor")) continue;
                            if (!string.IsNullOrWhiteSpace(tp.GetMeshData_String("AdaptToothModelLastAdaptationType")))
                                continue;

                            if ((tp.GetMeshData_Int("ToothModelWasAdaptedAndTrimmedToMargin") ?? 0) > 0)
                                continue;

                            bool? fileStillThere = null;
                            // The last saved file name is looked up by its file name inside the
                            // current project directory. A failing existence check leaves
                            // fileStillThere null, which counts as not found.
                            string lastSavedName = tp.GetMeshData_String("ToothModelExportToProjectDirLastSaveFileName");
                            if (!string.IsNullOrWhiteSpace(lastSavedName))
                            {
                                lastSavedName = Path.Combine(jaw.ProjectDir, Path.GetFileName(lastSavedName));
                                try
                                {
                                    fileStillThere = File.Exists(lastSavedName);
                                }
                                catch
                                {
                                }
                            }

                            if (!((fileStillThere ?? false)))
                            {
                                // When the last saved file is gone, any earlier export for the
                                // same tooth and part type that is found in the project directory
                                // counts as a previous save.
                                var fileStillThere_Exist = DentalProjectFileWriter.GetPreviouslyExportedExistingToothModelFileNamesInProjectDirForTooth(tp.Tooth, tp.PartType);
                                if (fileStillThere_Exist != null && fileStillThere_Exist.Count > 0)
                                {
                                    lastSavedName = fileStillThere_Exist[0];
                                    fileStillThere = true;
                                }
                            }

                            if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForbiddenForProstheticTooth && tp.PartType == ToothPartType.ReconstructionTooth)
                                continue;

                            // Under the auto-save criteria a part must meet one rule: all
                            // workflows, a segmented mesh or planes in smile design, ortho parts,
                            // a mockup tooth, or a bridge model loaded by smile design. Otherwise
                            // it must have been saved before, optionally only when the stored
                            // design GUID equals the jaw's.
                            if (onlyIfAutoSaveCriteriaIsMeet)
                            {
                                bool allow = false;
                                var tooth = tp.Tooth;

                                if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForAllWorkflows)
                                {
                                    allow = true;
                                }
                                else
                                if (Config.ApplicationSettings.SaveSegmentedToothModels && Config.ApplicationSettings.SaveToothModelsAutomaticallyInSmileDesignWorkflows && Config.ApplicationSettings.SaveSegmentedToothModelAutomatically
                                        && tp.PartType == ToothPartType.SegmentedJawMesh)
                                {
                                    allow = true;
                                }
                                else
                                if (Config.ApplicationSettings.SaveSegmentedToothModels && Config.ApplicationSettings.SaveToothModelsAutomaticallyInSmileDesignWorkflows && Config.ApplicationSettings.SaveSegmentedToothModelAutomatically
                                        && tp.PartType == ToothPartType.JawSegmentationPlanes && Config.ApplicationSettings.SaveSegmentedToothModelsAlsoSaveSegmentedGingiva)
                                {
                                    allow = true;
                                }
                                else
                                {
                                    if (Config.ApplicationSettings.OrthoSaveToothModels && Config.ApplicationSettings.SaveToothModelsAutomaticallyForAllWorkflows
                                        && (tp.PartType == ToothPartType.OrthoGum || tp.PartType == ToothPartType.BracketPad))
                                    {
                                        allow = true;
                                    }
                                    else if (Config.ApplicationSettings.SaveToothModelsAutomaticallyForMockupTooth
                                        && tooth.ReconstructionType == ReconstructionType.Mockup)
                                    {
                                        allow = true;
                                    }
                                    else
                                    {
                                        if (Config.ApplicationSettings.SaveToothModelsAutomaticallyInSmileDesignWorkflows
                                            && jaw.SmileDesignWasStartedOnce == true && tp.GetProcessorsUsedCount("DentalProcessors.SmileDesignLoadBridgeModelsProcessor") > 0)
                                        {
                                            allow = true;
                                        }
                                        else if (Config.ApplicationSettings.SaveToothModelsAutomaticallyWhenTheyWereSavedBefore
                                            && (fileStillThere ?? false))
                                        {
                                            if (!Config.ApplicationSettings.SaveToothModelsAutomaticallyWhenTheyWereSavedBeforeOnlyIfSceneDesignGuidMatches
                                                || tp.GetMeshData_String("ToothModelExportDesignGUID") == jaw.DesignGUID)
                                            {
                                                allow = true;
                                            }
                                        }
                                    }
                                }
                                if (!allow)
                                    continue;
                            }


                            filterList.Add(tp);
                        }
                    }
                }
                remainingParts = filterList;
            }

            // An empty list, not null, tells the caller that candidates existed but none
            // qualified.
            if (remainingParts.Count <= 0)
            {
                return new List<ToothPart>();
            }


            if (askUserToOverwrite == true)
            {
                {
                    var partsReallyToBeWritten = new List<ToothPart>();

                    string allExisting = "";

                    // Only parts that already have exported files are named in the dialog.
                    // Answering yes still writes every remaining part, including those without
                    // earlier files.
                    foreach (var tp in remainingParts)
                    {
                        var fileNamesFound = DentalProjectFileWriter.GetPreviouslyExportedExistingToothModelFileNamesInProjectDirForTooth(tp.Tooth, tp.PartType);
                        if (fileNamesFound != null && fileNamesFound.Count > 0)
                        {
                            allExisting += tp.Name + " (" + string.Join(", ", fileNamesFound.Select(o => Path.GetFileName(o))) + ")";
                            if (allExisting.Length > 0)
                                allExisting += Environment.NewLine;
                            partsReallyToBeWritten.Add(tp);
                        }
                    }

                    allExisting = allExisting.TrimEnd(Environment.NewLine.ToCharArray()!);

                    if (allExisting.Length > 0)
                    {

                        bool doNotSaveOrExport = false;

                        // A remembered "write nothing" answer blocks the write without asking
                        // again. It applies only when existing files were found.
                        if (isOrtho
                            && OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == false)
                        {
                            doNotSaveOrExport = true;
                        }
                        else
                        if (!isOrtho
                            && SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession == false)
                        {
                            doNotSaveOrExport = true;
                        }
                        else
                        {
                            var consolidatedPartList = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(partsReallyToBeWritten, "," + Environment.NewLine);

                            var items = new List<MultiMessageBoxItemData>()
                            {
                                new MultiMessageBoxItemData(DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Yes"],"", DentalConfig.ConfigBase.Icon["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Yes"]),
                                new MultiMessageBoxItemData(DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.NoWriteNothing"],"", DentalConfig.ConfigBase.Icon["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.NoWriteNothing"]),
                            };
                            // The cancel item is offered unless the caller passes false. It sits
                            // at index 2, after yes at 0 and no at 1.
                            if (allowCancelInSaveDialog ?? true)
                                items.Add(new MultiMessageBoxItemData(DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Cancel"],"", DentalConfig.ConfigBase.Icon["Cancel.Icon"]));

                            var additionalOptions = new DentalConfig.MultiMessageBox.AdditionalOptions();

                            additionalOptions.DetailsContent = DentalConfig.ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.FileNameDetails", allExisting);
                            additionalOptions.DetailsTextHeader = DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.FileNameDetails.Title"];
                            additionalOptions.DoItForAllCheckBox = false;
                            additionalOptions.DoItForAllCheckBoxDisplayStringOrNulForDefault = DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestionRememberCheckbox"];
                            additionalOptions.DoItForAllCheckBoxDisplayStringOrNulForDefaultToolTip = DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestionRememberCheckbox.ToolTip"];


                            int result = DentalConfig.MultiMessageBox.Show(
                                DentalConfig.ConfigBase.Translation["SaveToothModelsAutomaticallyAskUserToOverwriteQuestion.Title"],
                                DentalConfig.ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyAskUserToOverwriteQuestion", consolidatedPartList),
                                owningWindowOrNull,
                                items,
                                null,
                                MessageBoxImage.Question,
                                additionalOptions
                            );

                            // Any result outside 0 and 1, such as the cancel item at 2 or a
                            // negative value, cancels the caller's whole operation. Result 1 only
                            // skips this write.
                            if (result < 0 || result >= 2)
                            {
                                cancelOperation = true;
                                doNotSaveOrExport = true;
                            }
                            else if (result == 1)
                            {
                                doNotSaveOrExport = true;
                            }

                            // The remember checkbox is stored only for yes or no. It sets the
                            // ortho or non-ortho session field to true for yes and false for no.
                            if (result >= 0 && result < 2)
                            {
                                if (additionalOptions.DoItForAllCheckBoxResult == true)
                                {
                                    if (isOrtho)
                                    {
                                        OrthoSaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = (result == 0);
                                    }
                                    else
                                    {
                                        SaveToothModelsAutomaticallyAskUserToOverwriteResultQuestionInThisSession = (result == 0);
                                    }
                                }
                            }
                        }

                        if (doNotSaveOrExport)
                        {
                            if (showNotificatioOrNull ?? Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotification)
                            {
                                var consolidatedPartList = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(remainingParts, "," + Environment.NewLine);
                                DentalGUIHelper.ExoNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyDidNotWriteToAvoidOverwriteFilesNotification", consolidatedPartList), "SaveToothModelsAutomaticallyDidNotWriteToAvoidOverwriteFilesNotification.Title", MessageBoxImage.Information, true);
                            }
                            // A declined or blocked write returns null. The notification lists
                            // every remaining part, not only those with existing files.
                            return null;
                        }
                    }
                }
            }

            if (remainingParts.Count > 0)
            {
                using (new HourGlassHolder())
                {
                    string succMessage = null, listAllSaved = null;
                    // Overwrite questions are already settled above, so the writer is called with
                    // askUserToOverwrite false and only the filtered parts.
                    var kandidatesWichWereExportedSuccessfully = DentalProjectFileWriter.ExportToothModelsToProjectDir(jaw, false, ref succMessage, ref listAllSaved, partTypes: typesToUse, askUserToOverwrite: false, partsToConsider: remainingParts, allowClearCache: null);
                    // The export counts as failed when nothing came back, when a message was
                    // returned, or when the saved list is empty. A returned message is treated as
                    // a translation key and is always shown, whatever the notification setting.
                    if (kandidatesWichWereExportedSuccessfully == null || kandidatesWichWereExportedSuccessfully.Count == 0 || !string.IsNullOrWhiteSpace(succMessage) || string.IsNullOrWhiteSpace(listAllSaved))
                    {
                        if ((showNotificatioOrNull ?? Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotification) || !string.IsNullOrWhiteSpace(succMessage))
                        {
                            if (string.IsNullOrWhiteSpace(succMessage))
                                succMessage = DentalConfig.ConfigBase.Translation["SaveToothModelsCouldNotFindValidPartsToExport"];
                            DentalGUIHelper.ExoNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyFailed", DentalConfig.ConfigBase.Translation[succMessage]), "SaveToothModelsAutomaticallyFailed.Title", MessageBoxImage.Warning, true);
                        }
                        return null;
                    }
                    else
                    {
                        {
                            // The exported parts are the keys of the returned dictionary, sorted
                            // along the jaw so the notification and the caller see jaw order.
                            var partsReallyExported = kandidatesWichWereExportedSuccessfully.Keys.ToList();
                            ToothSorter.SortTeethAlongJaw(partsReallyExported);
                            if (showNotificatioOrNull ?? Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotification)
                            {
                                var partsString = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(partsReallyExported, "," + Environment.NewLine);

                                if (Config.ApplicationSettings.SaveToothModelsAutomaticallyShowNotificationAdvanced)
                                {
                                    partsString = listAllSaved;
                                }
                                DentalGUIHelper.ExoNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat("SaveToothModelsAutomaticallyDoneNotification", partsString), "SaveToothModelsAutomaticallyDoneNotification.Title", MessageBoxImage.Information, true);
                            }
                            // The scan-info write after a successful save follows the caller's
                            // choice first. Then it follows the after-export setting, then the
                            // general export setting, and finally scan finalization mode.
                            if (alsoAllowWriteScanInfo ?? Config.ApplicationSettings.ExportScanInfo_AfterExportToothModelToProjectDir ?? Config.ApplicationSettings.ExportScanInfo ?? Config.ApplicationSettings.ScanFinalizationMode)
                            {
                                ExportScanInfoIfDesired(jaw, true);
                            }
                            return partsReallyExported;
                        }
                    }
                }
            }
            else
            {
                return null;
            }
        }
    }

}
