using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

using Alphaleonis.Win32.Filesystem;

using DentalBaseDotNet;

using DentalConfig;
using static DentalConfig.Utils.FileUtil;

using DicomInfoFileXML;

using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using DicomInfo = DicomInfoFileXML.DicomInfo;

namespace DentalData
{
	public class DicomInfoFileWriter
	{
		private static string fileExtension = ".dicomInfo";

		/// <summary>
		/// Save selected Series to an XML file
		/// </summary>
		/// <param name="jaw">
		/// The <see cref="Jaw"/>.
		/// </param>
		/// <param name="series">
		/// The <see cref="DicomSeries"/>.
		/// </param>
		/// <param name="selectedFolderOrZipFile">
		/// Selected folder or zip-File containing the selected Series
		/// </param>
		/// <returns>
		/// <c>true</c> when successful; <c>false</c> otherwise.
		/// </returns>
		public static bool SaveDicomInfo(Jaw jaw, DicomSeries series, string selectedFolderOrZipFile)
		{
			// Returns false without showing a message when any of these is null. DicomInfo is
			// required here even though only the folder branch reads it.
			if (jaw == null || jaw.ProjectDir == null || jaw.ProjectName == null || jaw.DicomInfo == null)
			{
				return false;
			}

			var fileName = jaw.ProjectName + fileExtension;
			var fullFileName = jaw.ProjectDir + Path.DirectorySeparator + fileName;
			// The path is built as ProjectDir, separator, ProjectName + ".dicomInfo", then
			// converted with MakeUNC before the file is created.
			var fullPath = FileIOLongPath.MakeUNC(fullFileName);

			var saveXmlSucceeded = true;
			try
			{
				var s = ConfigBase.GetXmlSerializer(typeof(DicomInfo));
				// File.Create overwrites an existing record for the same project.
				using (var fs = File.Create(fullPath))
				{
					s.Serialize(fs, CreateDicomFileInfo(jaw, series, selectedFolderOrZipFile));
				}
			}
			catch (IOException e)
			{
				saveXmlSucceeded = false;
				ErrorReporting.HandleException(e, false);
			}
			catch (UnauthorizedAccessException e)
			{
				saveXmlSucceeded = false;
				ErrorReporting.HandleException(e, false);
			}
			catch (Exception ex)
			{
				saveXmlSucceeded = false;
				ErrorReporting.HandleException(ex, false);
			}
			finally
			{
				// All three catch blocks only log. The user sees the error only from here, once,
				// with the full target path.
				if (!saveXmlSucceeded)
				{
					SolverenMessageBox.Show(ConfigBase.Translation["ErrorSavingFile"] + "\n" + fullPath, ConfigBase.Translation["DentalProcessorControls.DicomViewControl.Title"], MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			return saveXmlSucceeded;
		}

		/// <summary>
		/// Creates the <see cref="DicomInfo"/>.
		/// </summary>
		/// <param name="jaw">
		/// The jaw.
		/// </param>
		/// <param name="selectedSeries">
		/// The <see cref="DicomSeries"/>.
		/// </param>
		/// <param name="selectedFolderOrZipFile">
		/// The selected Folder or Zip-File containing the dicom series.
		/// </param>
		/// <returns>
		/// The <see cref="DicomInfo"/>.
		/// </returns>
		private static DicomInfo CreateDicomFileInfo(Jaw jaw, DicomSeries selectedSeries, string selectedFolderOrZipFile)
		{
			var dicomFileInfo = new DicomInfo();
			dicomFileInfo.MachineName = System.Environment.MachineName;
			dicomFileInfo.DicomSelectedSeriesUID = selectedSeries.UID;
			dicomFileInfo.DicomSelectedSeriesPatientName = selectedSeries.Study.Patient.PatientName;

			// A path counts as a zip only if it exists as a file and its extension is ".zip" in
			// any case. Anything else is treated as a folder.
			if (File.Exists(selectedFolderOrZipFile) && Path.GetExtension(selectedFolderOrZipFile).ToLower() == ".zip")
			{
				//zip-File
				dicomFileInfo.DicomSelectedParentFolder = Path.GetDirectoryName(selectedFolderOrZipFile) + Path.DirectorySeparatorChar;
				// For a zip, both lists hold just the archive's file name, relative to its
				// containing folder.
				dicomFileInfo.DicomSelectedSeriesSliceImagesRelativePaths.Add(Path.GetFileName(selectedFolderOrZipFile));
				dicomFileInfo.DicomFullDataRelativePaths.Add(Path.GetFileName(selectedFolderOrZipFile));
			}
			else
			{
				// folder
				// Liste muss alphabetisch sortiert sein => nutze .Net-Set anstelle von List 
				var selectedSeriesSliceImagesRelativePathsSet = new SortedSet<string>();
				var dicomFullDataRelativePathsSet = new SortedSet<string>();

				dicomFileInfo.DicomSelectedParentFolder = selectedFolderOrZipFile + Path.DirectorySeparatorChar;
				selectedSeries.Images.ForEach(i => selectedSeriesSliceImagesRelativePathsSet.Add(GetRelativePath(i.ImageFileName, selectedFolderOrZipFile)));

				if (jaw != null && jaw.DicomInfo != null)
				{
					if (File.Exists(selectedFolderOrZipFile + "\\DICOMDIR"))
					{
						// DICOMDIR goes straight into the list, not the set, so it comes before
						// the sorted image paths added below.
						dicomFileInfo.DicomFullDataRelativePaths.Add(GetRelativePath(selectedFolderOrZipFile + "\\DICOMDIR", selectedFolderOrZipFile));
					}
					if (jaw.DicomInfo.Patients != null)
					{
						foreach (var dicomPatient in jaw.DicomInfo.Patients)
						{
							// Studies, Series and Images are assumed non-null for every patient.
							foreach (var dicomStudy in dicomPatient.Studies)
							{
								foreach (var dicomSeries in dicomStudy.Series)
								{
									dicomSeries.Images.ForEach(i => dicomFullDataRelativePathsSet.Add(GetRelativePath(i.ImageFileName, selectedFolderOrZipFile)));
								}
							}
						}
					}
				}
				// The lists start empty, so after these calls they hold only sorted entries, apart
				// from a leading DICOMDIR.
				dicomFileInfo.DicomSelectedSeriesSliceImagesRelativePaths.AddRange(selectedSeriesSliceImagesRelativePathsSet);
				dicomFileInfo.DicomFullDataRelativePaths.AddRange(dicomFullDataRelativePathsSet);
			}

			return dicomFileInfo;
		}

		/// <summary>
		/// Gets the relative path.
		/// </summary>
		/// <param name="file">The file.</param>
		/// <param name="parentFolder">The parent folder.</param>
		/// <returns>The relative path.</returns>
		private static string GetRelativePath(string file, string parentFolder)
		{
			Uri fileUri = new Uri(file);

			// Without a trailing separator, MakeRelativeUri treats the last folder as a file name.
			// For example, "C:\Scans" and "C:\Scans\A\1.dcm" would give "Scans\A\1.dcm" instead of
			// "A\1.dcm".
			if (!parentFolder.EndsWith(Path.DirectorySeparatorChar + string.Empty))
			{
				parentFolder = parentFolder + Path.DirectorySeparatorChar;
			}

			Uri folderUri = new Uri(parentFolder);
			// Both paths must be absolute for Uri. Unescaping turns "%20" and similar escapes back
			// into the original characters.
			return Uri.UnescapeDataString(folderUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
		}
	}
}
