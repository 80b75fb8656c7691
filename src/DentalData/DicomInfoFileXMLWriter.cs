using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alphaleonis.Win32.Filesystem;

namespace DentalData
{
    public class DicomInfoFileXMLWriter
    {
        /// <summary>
        /// Exports path information about the specified DicomSeries loaded in the specified DICOM base folder or ZIP file.
        /// The exported file with the '.dicomInfo' extension will be written in the associated project folder directory.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="series"></param>
        /// <param name="dicomInfo"></param>
        /// <param name="selectedFolderOrZipFile"></param>
        /// <param name="dicomDatasetIdentifier"></param>
        /// <returns>True if 'dicomInfo' file could be saved successfully. False if an error occurred.</returns>
        public static bool SaveDicomInfo(Jaw jaw, DentalBaseDotNet.DicomSeries series, DentalBaseDotNet.DicomInfo dicomInfo,
            string selectedFolderOrZipFile, string dicomDatasetIdentifier)
        {
            if (jaw == null
                || jaw.ProjectDir == null
                || jaw.ProjectName == null
                || series == null
                || String.IsNullOrEmpty(selectedFolderOrZipFile)
                || dicomInfo == null
                || String.IsNullOrEmpty(dicomDatasetIdentifier))
            {
                return false;
            }

            // For a head scan the file is keyed by the series being loaded. Otherwise it is keyed
            // by the series recorded in the registration information. If neither is present the
            // UID stays empty.
            string dicomScanSeriesUIDOfLastSave = string.Empty;
            if (dicomDatasetIdentifier.Equals(DicomInfoFileXML.DicomInfo.DicomInfoXMLPatientHeadScanIdentifier))
            {
                // Each time the user loads a 'new' head scan, its content is simply overwritten (also with the same image series),
                // so the series UID of the loaded scan is used instead of the RegistrationInformation content.
                dicomScanSeriesUIDOfLastSave = series.UID;
            }
            else
            {
                if (jaw.ImplantPlanningData != null
                    && jaw.ImplantPlanningData.RegistrationInformation != null
                    && jaw.ImplantPlanningData.RegistrationInformation.DicomScan != null)
                {
                    dicomScanSeriesUIDOfLastSave = jaw.ImplantPlanningData.RegistrationInformation.DicomScan.LoadedSeriesUID;
                }
            }
            // The file location depends on the UID chosen above. An empty UID leaves the lookup to
            // the helper with no series, and it falls back to the project-named file.
            var fullPathOfDicomInfoFile = GetFullPathOfDicomInfoFile(jaw, dicomScanSeriesUIDOfLastSave);
            bool bRetValue = true;
            try
            {
                DicomInfoFileXML.DicomInfo dicomInfoToSave = null;
                // This branch runs only while a primary DICOM object exists and a series UID is
                // known. Otherwise the branches below decide between a new file and an update.
                if (DentalHelperLib.ImplantPlanningHelper.PrimaryDicomObject != null
                    && !string.IsNullOrEmpty(dicomScanSeriesUIDOfLastSave))
                {
                    // A new file always starts with a head-scan entry rooted at the path of the
                    // first loaded file. An empty Filenames list throws here and ends in the error
                    // path below.
                    if (!File.Exists(fullPathOfDicomInfoFile))
                    {
                        // Use only 'head' scans:
                        string filePath = Path.GetFullPath(Path.Combine(dicomInfo.RootDirectory, dicomInfo.Filenames[0]));
                        // The comparison is case-sensitive, so only an exact "DICOMDIR" name is
                        // stripped. For example, "D:\Scans\DICOMDIR" becomes "D:\Scans".
                        if (filePath.EndsWith("DICOMDIR"))
                        {
                            filePath = filePath.Substring(0, filePath.Length - "DICOMDIR".Length).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        }

                        dicomInfoToSave = CreateDicomInfo(dicomInfo, series, filePath, DicomInfoFileXML.DicomInfo.DicomInfoXMLPatientHeadScanIdentifier);
                        // If dicomDatasetIdentifier is the head-scan identifier, this replaces the
                        // entry just created with an equal one. Otherwise it adds a second entry
                        // rooted at the same derived path.
                        UpdateDicomInfo(dicomInfo, series, filePath, dicomInfoToSave, dicomDatasetIdentifier);
                    }
                    else
                    {
                        // This blocks until the load task completes. A null result leaves nothing
                        // to save, and the debugger check below catches that.
                        dicomInfoToSave = DicomInfoFileXML.DicomInfo.Load(fullPathOfDicomInfoFile).Result;
                        if (dicomInfoToSave != null)
                        {
                            // Entries change only when no entry in the file records this series
                            // UID yet. If one does, the loaded content is written back unchanged.
                            if (dicomInfoToSave.DicomDatasets.Find(info => string.Equals(info.DicomSelectedSeriesUID, series.UID)) == null)
                            {
                                UpdateDicomInfo(dicomInfo, series, selectedFolderOrZipFile, dicomInfoToSave, dicomDatasetIdentifier);
                            }
                        }
                    }
                }
                else if (!File.Exists(fullPathOfDicomInfoFile)
                        || !Config.ApplicationSettings.DicomDataSelectionMode)
                {
                    // No [DicomInfo.ReadMe] file existent or -> create it.
                    // Or Data selection mode was turned off. In this case we don't want to update the existing file but create a new one (can be overwritten).

                    dicomInfoToSave = CreateDicomInfo(dicomInfo, series, selectedFolderOrZipFile, dicomDatasetIdentifier);
                }
                else
                {
                    dicomInfoToSave = DicomInfoFileXML.DicomInfo.Load(fullPathOfDicomInfoFile).Result;
                    if (dicomInfoToSave != null)
                    {
                        if (dicomInfoToSave.DicomDatasets.Find(info => string.Equals(info.DicomSelectedSeriesUID, series.UID)) == null)
                        {
                            UpdateDicomInfo(dicomInfo, series, selectedFolderOrZipFile, dicomInfoToSave, dicomDatasetIdentifier);
                        }
                    }
                }

                // This exception is caught by the general handler below, so under a debugger it
                // ends as a false return with the error message box.
                if (System.Diagnostics.Debugger.IsAttached && dicomInfoToSave == null)
                {
                    // Has to be a developer mistake somewhere else.
                    throw new Exception("Dear developer: Why is the DicomInfo object to save invalid at this point?");
                }

                // Save converted DicomInfoFileXML.DicomInfo object as XML file.
                WriteDicomInfoToFile(fullPathOfDicomInfoFile, dicomInfoToSave);
            }
            catch (System.IO.IOException fe)
            {
                bRetValue = false;
                DentalConfig.ErrorReporting.HandleException(fe, false);
            }
            catch (System.UnauthorizedAccessException ue)
            {
                bRetValue = false;
                DentalConfig.ErrorReporting.HandleException(ue, false);
            }
            catch (Exception e)
            {
                bRetValue = false;
                DentalConfig.ErrorReporting.HandleException(e, false);
            }
            finally
            {
                // Every catch block clears bRetValue, so any failure above shows exactly one error
                // box naming the target path.
                if (bRetValue == false)
                {
                    DentalConfig.SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation["ErrorSavingFile"] + "\n" +  fullPathOfDicomInfoFile,
                        DentalConfig.ConfigBase.Translation["DentalProcessorControls.DicomViewControl.Title"], System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }

            return bRetValue;
        }

        /// <summary>
        /// Creates a new DicomInfoFileXML.DicomInfo object with file path information in the specified DICOM base folder or ZIP file.
        /// </summary>
        /// <param name="dicomInfo"></param>
        /// <param name="selectedSeries"></param>
        /// <param name="selectedFolderOrZipFile"></param>
        /// <param name="dicomDatasetIdentifier"></param>
        /// <returns>The created object. Null if input parameter data wasn't correct.</returns>
        private static DicomInfoFileXML.DicomInfo CreateDicomInfo(DentalBaseDotNet.DicomInfo dicomInfo, DentalBaseDotNet.DicomSeries selectedSeries,
            string selectedFolderOrZipFile, string dicomDatasetIdentifier)
        {
            if (dicomInfo == null
                || selectedSeries == null
                || String.IsNullOrEmpty(selectedFolderOrZipFile)
                || String.IsNullOrEmpty(dicomDatasetIdentifier))
            {
                return null;
            }

            // Create new empty DicomInfo instance:
            var dicomInfoInstance = new DicomInfoFileXML.DicomInfo();
            // This value is compared in UpdateDicomInfo, which refuses to change a file written on
            // another machine.
            dicomInfoInstance.MachineName = System.Environment.MachineName;

            // Create 'DicomDatasetInformation' from concrete input parameters:
            var dicomDatasetInformation = CreateDicomDatasetInformation(dicomInfo, selectedSeries, selectedFolderOrZipFile, dicomDatasetIdentifier);

            // Add DICOM dataset to the DICOM datasets list of the 'dicomInfoInstance' ('dicomInfoInstance' which will be serialized):
            dicomInfoInstance.DicomDatasets = new List<DicomInfoFileXML.DicomInfo.DicomDatasetInformation>();
            dicomInfoInstance.DicomDatasets.Add(dicomDatasetInformation);

            return dicomInfoInstance;
        }

        /// <summary>
        /// Converts absolute file path "file" to a relative path, based on specified parentFolder.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="parentFolder"></param>
        /// <returns></returns>
        private static string GetRelativePath(string file, string parentFolder)
        {
            // Folders must end in a slash
            Uri fileURI = new Uri(file);
            // Without the trailing separator, MakeRelativeUri would treat the last folder as a
            // file name, and the result would begin with that folder. For example,
            // "C:\Scans\S1\IM1" relative to "C:\Scans" gives "S1\IM1".
            if (!parentFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                parentFolder += Path.DirectorySeparatorChar;
            }

            Uri parentFolderURI = new Uri(parentFolder);
            // Uri escapes characters such as spaces as "%20". Unescaping turns them back, and the
            // URI slashes become directory separators. Both arguments must be absolute paths, or
            // the Uri constructor throws.
            return Uri.UnescapeDataString(parentFolderURI.MakeRelativeUri(fileURI).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Updates the specified DicomInfoFileXML.DicomInfo object with file path information in the specified DICOM base folder or ZIP file.
        /// </summary>
        /// <param name="dicomInfo"></param>
        /// <param name="selectedSeries"></param>
        /// <param name="selectedFolderOrZipFile"></param>
        /// <param name="dicomInfoFileToUpdate"></param>
        /// <param name="dicomDatasetIdentifier"></param>
        private static void UpdateDicomInfo(DentalBaseDotNet.DicomInfo dicomInfo, DentalBaseDotNet.DicomSeries selectedSeries,
            string selectedFolderOrZipFile, DicomInfoFileXML.DicomInfo dicomInfoFileToUpdate, string dicomDatasetIdentifier)
        {
            if (dicomInfo == null
                || selectedSeries == null
                || String.IsNullOrEmpty(selectedFolderOrZipFile)
                || dicomInfoFileToUpdate == null
                || String.IsNullOrEmpty(dicomDatasetIdentifier))
            {
                return;
            }

            // If the machine differs, the object is left unchanged and the caller still saves it
            // as loaded.
            if (!string.Equals(dicomInfoFileToUpdate.MachineName, System.Environment.MachineName))
            {
                DentalConfig.ErrorReporting.AddSessionEvent("Error in UpdateDicomFileInfo: Machine name of current environment is: "
                    + System.Environment.MachineName + " but from DicomInfo object to update it is: " + dicomInfoFileToUpdate.MachineName);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                return;
            }

            // Look for entry with specified DicomDatasetIdentifier:
            DicomInfoFileXML.DicomInfo.DicomDatasetInformation dicomDatasetInfoToUpdate = null;
            foreach (var datasetInfo in dicomInfoFileToUpdate.DicomDatasets)
            {
                // The comparison is ordinal and case-sensitive, and only the first match is taken.
                // An entry whose identifier is null throws here.
                if (datasetInfo.DicomDatasetIdentifier.Equals(dicomDatasetIdentifier))
                {
                    dicomDatasetInfoToUpdate = datasetInfo;
                    break;
                }
            }

            // If already existing -> remove previous entry with intend to override.
            if (dicomDatasetInfoToUpdate != null)
            {
                // Removing the old entry and then adding the new one moves the replaced entry to
                // the end of the list.
                dicomInfoFileToUpdate.DicomDatasets.Remove(dicomDatasetInfoToUpdate);
            }
            
            // Create new entry for DicomDataset:
            dicomDatasetInfoToUpdate = CreateDicomDatasetInformation(dicomInfo, selectedSeries,
                selectedFolderOrZipFile, dicomDatasetIdentifier);

            // Add DICOM dataset to the DICOM datasets list of the 'dicomInfoInstance':
            dicomInfoFileToUpdate.DicomDatasets.Add(dicomDatasetInfoToUpdate);            
        }

        /// <summary>
        /// Creates a DicomDatasetInformation object that presents the specific DICOM dataset of the specified DicomSeries
        /// and the directory path of the processed DICOM files (folder or zip file).
        /// </summary>
        /// <param name="dicomInfo"></param>
        /// <param name="selectedSeries"></param>
        /// <param name="selectedFolderOrZipFile"></param>
        /// <param name="dicomDatasetIdentifier"></param>
        /// <returns></returns>
        private static DicomInfoFileXML.DicomInfo.DicomDatasetInformation CreateDicomDatasetInformation(
            DentalBaseDotNet.DicomInfo dicomInfo, DentalBaseDotNet.DicomSeries selectedSeries,
            string selectedFolderOrZipFile, string dicomDatasetIdentifier)
        {
            if (dicomInfo == null 
                || selectedSeries == null
                || String.IsNullOrEmpty(selectedFolderOrZipFile)
                || String.IsNullOrEmpty(dicomDatasetIdentifier))
            {
                return null;
            }

            var dicomDataset = new DicomInfoFileXML.DicomInfo.DicomDatasetInformation();
            dicomDataset.DicomSelectedSeriesUID = selectedSeries.UID;
            dicomDataset.DicomSelectedSeriesPatientName = selectedSeries.Study.Patient.PatientName;

            // Init all paths as relative for the DicomDatasetInformation instance:
            if (File.Exists(selectedFolderOrZipFile)
                && string.Equals(Path.GetExtension(selectedFolderOrZipFile), ".zip", System.StringComparison.InvariantCultureIgnoreCase))
            {
                dicomDataset.DicomSelectedParentFolder = Path.GetDirectoryName(selectedFolderOrZipFile) + Path.DirectorySeparatorChar;
                dicomDataset.DicomSelectedSeriesSliceImagesRelativePaths.Add(Path.GetFileName(selectedFolderOrZipFile));
                dicomDataset.DicomFullDataRelativePaths.Add(Path.GetFileName(selectedFolderOrZipFile));
            }
            else
            {
                // The sets drop duplicate paths and keep them ordered by the default string
                // comparer, so the same input always writes the same lists.
                SortedSet<string> selectedSeriesSliceImagesRelativePathsSet = new SortedSet<string>();
                SortedSet<string> dicomFullDataRelativePathsSet = new SortedSet<string>();

                dicomDataset.DicomSelectedParentFolder = selectedFolderOrZipFile + Path.DirectorySeparatorChar;

                // Get all path strings relative to the selected source path:
                selectedSeries.Images.ForEach(i =>
                {
                    selectedSeriesSliceImagesRelativePathsSet.Add(GetRelativePath(i.ImageFileName, selectedFolderOrZipFile));
                });

                // DICOMDIR is added before the sorted set, so when it is present it stays the
                // first entry of the full data list.
                if (File.Exists(selectedFolderOrZipFile + "\\DICOMDIR"))
                {
                    dicomDataset.DicomFullDataRelativePaths.Add(GetRelativePath(selectedFolderOrZipFile + "\\DICOMDIR", selectedFolderOrZipFile));
                }

                // When Patients is null, the full data list holds at most the DICOMDIR entry.
                if (dicomInfo.Patients != null)
                {
                    foreach (var item in dicomInfo.Patients)
                    {
                        foreach (var study in item.Studies)
                        {
                            foreach (var series in study.Series)
                            {
                                // Every series of every patient is collected here, not only the
                                // selected one.
                                series.Images.ForEach(i =>
                                {
                                    dicomFullDataRelativePathsSet.Add(GetRelativePath(i.ImageFileName, selectedFolderOrZipFile));
                                });
                            }
                        }
                    }
                }

                // Create 'DicomDatasetInformation' from concrete input parameters:
                dicomDataset.DicomSelectedSeriesSliceImagesRelativePaths.AddRange(selectedSeriesSliceImagesRelativePathsSet);
                dicomDataset.DicomFullDataRelativePaths.AddRange(dicomFullDataRelativePathsSet);
            }

            dicomDataset.DicomDatasetIdentifier = dicomDatasetIdentifier;

            return dicomDataset;
        }

        /// <summary>
        /// Gets the full path of the '.dicomInfo' file associated with the specified jaw instance.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="lookForThisPatientDicomSeriesUID"></param>
        /// <returns></returns>
        public static string GetFullPathOfDicomInfoFile(Jaw jaw, string lookForThisPatientDicomSeriesUID = "")
        {
            if (jaw == null)
            {
                return string.Empty;
            }

            // A file already associated with the series in the project folder takes precedence
            // over the project-named default.
            string dsDirWithDicomInfoFile = DentalHelperLib.ImplantPlanningHelper.GetDicomInfoFilePathAssociatedToCurrentPatientDicomDataInProjectFolder(lookForThisPatientDicomSeriesUID);
            if (!string.IsNullOrEmpty(dsDirWithDicomInfoFile))
            {
                return dsDirWithDicomInfoFile;
            }

            // Try to at least find a validly existing raw dicom data source.
            string dicomInfoSuffix = ".dicomInfo";
            string dicomInfoFilename = jaw.ProjectName + dicomInfoSuffix;
            string fullPath = DentalConfig.Utils.FileUtil.FileIOLongPath.MakeUNC(jaw.ProjectDir + Alphaleonis.Win32.Filesystem.Path.DirectorySeparator + dicomInfoFilename);
            // Every occurrence in the full path is removed, directory names included. For example,
            // project "Case1-lowerjaw" maps to "Case1.dicomInfo", so both jaws share one file.
            if (fullPath.Contains("-upperjaw"))
            {
                fullPath = fullPath.Replace("-upperjaw", string.Empty);
            }
            if (fullPath.Contains("-lowerjaw"))
            {
                fullPath = fullPath.Replace("-lowerjaw", string.Empty);
            }
            return fullPath;
        }

        /// <summary>
        /// Helper method that writes DicomInfo object instance in XML File with the specified path.
        /// </summary>
        /// <param name="fullPathOfDicomInfoFile"></param>
        /// <param name="dicomInfoToSave"></param>
        public static void SaveDicomInfoToFile(string fullPathOfDicomInfoFile, DicomInfoFileXML.DicomInfo dicomInfoToSave)
        {
            try
            {
                WriteDicomInfoToFile(fullPathOfDicomInfoFile, dicomInfoToSave);
            }
            catch (Exception e)
            {
                var failureMsg = string.Format("The *.dicomInfo file: {0} could not be saved! Reason: " + e.Message, fullPathOfDicomInfoFile);
                // Failures surface as exceptions only under a debugger. Otherwise they are traced
                // and the caller is not told.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception(failureMsg);
                }
                else
                {
                    Trace.WriteLine(failureMsg);
                }
            }
        }

        /// <summary>
        /// Writes the DicomInfo object instance as XML file with the specified path. Failures are thrown to the caller.
        /// </summary>
        /// <param name="fullPathOfDicomInfoFile"></param>
        /// <param name="dicomInfoToSave"></param>
        private static void WriteDicomInfoToFile(string fullPathOfDicomInfoFile, DicomInfoFileXML.DicomInfo dicomInfoToSave)
        {
            System.Xml.Serialization.XmlSerializer xmlSerializer = DentalConfig.ConfigBase.GetXmlSerializer(typeof(DicomInfoFileXML.DicomInfo));
            // File.Create truncates an existing file, so each save replaces the whole content.
            using (var fileStream = Alphaleonis.Win32.Filesystem.File.Create(fullPathOfDicomInfoFile))
            {
                xmlSerializer.Serialize(fileStream, dicomInfoToSave);
            }
        }

        /// <summary>
        /// Helper method that deletes a file within the specified path.
        /// </summary>
        /// <param name="fullPathOfDicomInfoFile"></param>
        public static void DeleteDicomInfoFile(string fullPathOfDicomInfoFile)
        {
            // A missing or empty path is ignored silently.
            if (String.IsNullOrEmpty(fullPathOfDicomInfoFile) || !File.Exists(fullPathOfDicomInfoFile))
            {
                return;
            }

            try
            {
                File.Delete(fullPathOfDicomInfoFile);
            }
            catch (Exception e)
            {
                var failureMsg = string.Format("The *.dicomInfo file: {0} could not be deleted! Reason: " + e.Message, fullPathOfDicomInfoFile);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception(failureMsg);
                }
                else
                {
                    Trace.WriteLine(failureMsg);
                }
            }
        }
    }
}
