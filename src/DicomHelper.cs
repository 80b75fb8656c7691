/*
 * Static helpers for DICOM scans and series. They restrict a scan's visualization modes with a
 * bitmask and compare series by UID and by their sets of image UIDs. They also screen a file name
 * before test-reading it as DICOM, and show the detected-data-issues dialog, turning the button
 * the user picks into a proceeding option. A nested history keeps selected DICOM folders in one
 * static ObservableCollection: RefreshDicomDataSelectionHistory merges the stored XML file into
 * it, CreateOrUpdateEntry stamps and reorders entries, and MakePersistent writes the whole list
 * back through a temporary file.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using welnodor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;

namespace DentalHelperLib
{
	public static class DicomHelper
	{
		static DicomHelper()
		{
			// Writes a trace line the first time the class is used, which shows when static
			// initialization happened.
			Trace.WriteLine("DicomHelper.StaticConstructor has been run.");
		}

		public static void SetDisabledDicomVisualizationModes(DicomScan dicomScan, int disabledDicomVisualizationTypes, VoxelationObject.VisualizationMode backupVisualizationType)
		{
			if (dicomScan == null)
			{
				return;
			}
			// Each VisualizationMode value is a bit index into the mask; for example, mode value 2
			// tests bit 4. If the backup mode is itself disabled, nothing changes: it throws only
			// under a debugger and otherwise returns silently.
			if ((disabledDicomVisualizationTypes & 1 << (int)backupVisualizationType) != 0)
			{
				if (Debugger.IsAttached)
				{
					throw new Exception("New settings forbid backup visualization mode which is not allowed.");
				}
			}
			else
			{
				// Restrictions are cleared before the mode is switched, so the backup mode is
				// assigned while no old restriction is in force; the new mask is applied only
				// afterwards.
				dicomScan.DisabledVisualizationTypes = DicomVisualizationRestrictions.NoRestrictions;
				if ((disabledDicomVisualizationTypes & 1 << (int)dicomScan.VisualizationType) != 0)
				{
					dicomScan.VisualizationType = backupVisualizationType;
				}
				dicomScan.DisabledVisualizationTypes = disabledDicomVisualizationTypes;
				// One notification covers both the mode change and the new mask.
				dicomScan.NotifyParametersChanged();
			}
		}

		public static void ResetDicomVisualizationModes(DicomScan dicomScan)
		{
			if (dicomScan == null)
			{
				return;
			}
			dicomScan.DisabledVisualizationTypes = DicomVisualizationRestrictions.NoRestrictions;
			dicomScan.NotifyParametersChanged();
		}

		public static bool AreDicomSeriesEqual(DicomSeries ds_A, DicomSeries ds_B, bool checkImageUIDsIntegrity = false)
		{
			// Null handling: two null series count as equal, and exactly one null series counts as
			// different.
			if ((ds_A == null && ds_B != null) || (ds_A != null && ds_B == null))
			{
				return false;
			}
			if (ds_A == null && ds_B == null)
			{
				return true;
			}
			// UIDs are compared with string.Equals, which is ordinal and case-sensitive; image
			// sets are compared only when the UIDs already match and the check is requested.
			bool equal = ds_A.UID.Equals(ds_B.UID);
			if (equal && checkImageUIDsIntegrity)
			{
				List<string> imageUIDs_A = ds_A.Images.Select((DicomImage i) => i.UID).ToList();
				List<string> imageUIDs_B = ds_B.Images.Select((DicomImage i) => i.UID).ToList();
				equal = CheckFilesetsForImageUIDsIntegrity(imageUIDs_A, imageUIDs_B);
			}
			return equal;
		}

		public static bool AreDicomSeriesEqual(DicomSeries dicomSeries_A, string seriesUID_B, List<string> imageUIDs_B, bool checkImageUIDsIntegrity = false)
		{
			// An empty or null UID stands for "no series", so it matches only a null series.
			if ((dicomSeries_A == null && !string.IsNullOrEmpty(seriesUID_B)) || (dicomSeries_A != null && string.IsNullOrEmpty(seriesUID_B)))
			{
				return false;
			}
			if (dicomSeries_A == null && string.IsNullOrEmpty(seriesUID_B))
			{
				return true;
			}
			bool equal = dicomSeries_A.UID.Equals(seriesUID_B);
			if (equal && checkImageUIDsIntegrity)
			{
				List<string> imageUIDs_A = dicomSeries_A.Images.Select((DicomImage i) => i.UID).ToList();
				equal = CheckFilesetsForImageUIDsIntegrity(imageUIDs_A, imageUIDs_B);
			}
			return equal;
		}

		public static bool CheckFilesetsForImageUIDsIntegrity(List<string> imageUIDs_A, List<string> imageUIDs_B)
		{
			if ((imageUIDs_A == null && imageUIDs_B != null) || (imageUIDs_A != null && imageUIDs_B == null))
			{
				return false;
			}
			if (imageUIDs_A == null && imageUIDs_B == null)
			{
				return true;
			}
			// Sorting both lists makes the order irrelevant while duplicates still count:
			// ["a","b","b"] equals ["b","a","b"], but ["a","b"] does not equal ["a","b","b"].
			return imageUIDs_A.OrderBy((string t) => t).SequenceEqual(imageUIDs_B.OrderBy((string t) => t));
		}

		public static bool CheckFilesetsForImageUIDsIntegrity(DicomSeries dicomSeries_A, List<string> imageUIDs_B)
		{
			if ((dicomSeries_A == null && imageUIDs_B != null) || (dicomSeries_A != null && imageUIDs_B == null))
			{
				return false;
			}
			// A null series also matches an empty UID list. A non-null series with an empty list
			// still falls through to the comparison and matches only if the series has no images.
			if ((dicomSeries_A == null && imageUIDs_B == null) || (dicomSeries_A == null && imageUIDs_B != null && imageUIDs_B.Count == 0))
			{
				return true;
			}
			List<string> imageUIDs_A = dicomSeries_A.Images.Select((DicomImage i) => i.UID).ToList();
			return CheckFilesetsForImageUIDsIntegrity(imageUIDs_A, imageUIDs_B);
		}

		public static bool DicomInfoContainsLoadedSeries(DicomInfo dicomInfo, List<string> seriesUIDs)
		{
			// Returns true when at least one UID resolves in dicomInfo; a null or empty list gives
			// false.
			if (dicomInfo == null || seriesUIDs == null || seriesUIDs.Count == 0)
			{
				return false;
			}
			foreach (string seriesUID in seriesUIDs)
			{
				if (dicomInfo.FindSeriesByUID(seriesUID) != null)
				{
					return true;
				}
			}
			return false;
		}

		public static bool DicomInfoContainsLoadedSeries(DicomInfo dicomInfo, string seriesUID)
		{
			// Wraps the single UID in a list, so it follows the list overload's rules.
			return DicomInfoContainsLoadedSeries(dicomInfo, new List<string> { seriesUID });
		}

		public static bool IsFileValidDicomFile(string filename, string rootDir)
		{
			if (string.IsNullOrEmpty(filename))
			{
				return false;
			}
			try
			{
				// The extension is lowercased, so the checks below ignore case.
				string extension = Path.GetExtension(filename).ToLowerInvariant();
				// Rejects the project and info extensions named in the pattern, names the mesh
				// provider accepts unless they end in .dcm, and names with no extension; only the
				// rest are test-read.
				if (new Regex($"\\.({"dentalproject|constructioninfo|scaninfo|modelinfo"})$").IsMatch(extension) || (ToothPartProvider.IsSupportedMeshFileName(filename, true) && extension != ".dcm") || string.IsNullOrEmpty(extension))
				{
					return false;
				}
				// The file counts as DICOM only if ReadInfo succeeds on it; the DicomInfo is
				// disposed either way.
				using (DicomInfo dicomInfo = new DicomInfo(rootDir, new List<string> { filename.ToLowerInvariant() }))
				{
					if (dicomInfo.ReadInfo())
					{
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				// Read errors are only logged and reported as "not a DICOM file".
				ErrorReporting.HandleException(ex, writeToLogOnly: true);
				return false;
			}
			return false;
		}

		public static DICOMDatasetIssuesProceedingOptions ShowInformationAboutPossiblyDetectedDicomDataIssuesWithProceedingOptions(DicomScan dicomScanWithPossibleIssues, bool showOnlyConfirmationOption = false, bool showOnlyIPPImportOption = false)
		{
			// Wraps the scan in a list; a null scan therefore makes the list overload return
			// NoIssues.
			return ShowInformationAboutPossiblyDetectedDicomDataIssuesWithProceedingOptions(new List<DicomScan> { dicomScanWithPossibleIssues }, showOnlyConfirmationOption, showOnlyIPPImportOption);
		}

		public static DICOMDatasetIssuesProceedingOptions ShowInformationAboutPossiblyDetectedDicomDataIssuesWithProceedingOptions(List<DicomScan> dicomScansWithPossibleIssues, bool showOnlyConfirmationOption = false, bool showOnlyIPPImportOption = false)
		{
			// Returns NoIssues if the list is null, if any element is null (even when other scans
			// have issues), or if no scan reports issues.
			if (dicomScansWithPossibleIssues == null || dicomScansWithPossibleIssues.Any((DicomScan info) => info == null) || dicomScansWithPossibleIssues.Find((DicomScan info) => info.HasAnyDetectedDicomDataIssues) == null)
			{
				return DICOMDatasetIssuesProceedingOptions.NoIssues;
			}
			List<DicomDataIssuesInformation> issues = new List<DicomDataIssuesInformation>();
			foreach (DicomScan dicomScan in dicomScansWithPossibleIssues)
			{
				if (dicomScan.HasAnyDetectedDicomDataIssues)
				{
					// Only scans that report issues contribute an entry, in list order.
					issues.Add(dicomScan.DicomDataIssues);
				}
			}
			return ShowInformationAboutPossiblyDetectedDicomDataIssuesWithProceedingOptions(issues, showOnlyConfirmationOption, showOnlyIPPImportOption);
		}

		public static DICOMDatasetIssuesProceedingOptions ShowInformationAboutPossiblyDetectedDicomDataIssuesWithProceedingOptions(List<DicomDataIssuesInformation> dicomDataIssues, bool showOnlyConfirmationOption = false, bool showOnlyIPPImportOption = false)
		{
			// NoIssues is returned only when there is nothing to show; every other path opens a
			// dialog.
			if (dicomDataIssues == null || !dicomDataIssues.Any())
			{
				return DICOMDatasetIssuesProceedingOptions.NoIssues;
			}
			// Both resources are looked up on the main window. A missing one throws only under a
			// debugger; otherwise null is passed on to the dialog.
			DataTemplate dataTemplate = Application.Current.MainWindow.TryFindResource("DetectedDicomDataIssuesTemplate") as DataTemplate;
			if (Debugger.IsAttached && dataTemplate == null)
			{
				throw new Exception("No data template for detected DICOM data issues found!");
			}
			Style itemContainerStyle = Application.Current.MainWindow.TryFindResource("OnlyPresentationItemContainerStyle") as Style;
			if (Debugger.IsAttached && itemContainerStyle == null)
			{
				throw new Exception("No presentation style for inconsistently imported implant parts found!");
			}
			// The dialog only presents the issues; the first one starts selected, and horizontal
			// scrolling is turned off.
			MultiMessageBoxOptionsSettings<DicomDataIssuesInformation> multiMessageBoxOptionsSettings = new MultiMessageBoxOptionsSettings<DicomDataIssuesInformation>(ConfigBase.Translation["OverviewDetectedButAcceptedDICOMDataIssues.OverviewLabel"], dataTemplate, dicomDataIssues, null, dicomDataIssues[0])
			{
				PresentationOnly = true,
				ItemContainerStyle = itemContainerStyle,
				HorizontalScrollBarVisibilityOfParentScrollViewer = ScrollBarVisibility.Disabled
			};
			MultiMessageBoxWithOptionsResult<DicomDataIssuesInformation> multiMessageBoxWithOptionsResult = null;
			// message holds a translation key, not display text; each branch below selects its own
			// key and button keys.
			string message = "OverviewDetectedButAcceptedDICOMDataIssues.HowToProceed.Description";
			if (showOnlyConfirmationOption)
			{
				message = "OverviewDetectedButAcceptedDICOMDataIssues.OnlyConfirmation.Description";
				// The confirmation dialog has a single button; its result is mapped by the shared
				// check below: 0 means ContinueAnyway, anything else DiscardAndReload.
				multiMessageBoxWithOptionsResult = MultiMessageBoxWithOptionsMoveable.Show(message, multiMessageBoxOptionsSettings, MessageBoxImage.Exclamation, "OverviewDetectedButAcceptedDICOMDataIssues.OK");
			}
			else
			{
				if (showOnlyIPPImportOption)
				{
					message = "OverviewDetectedButAcceptedDICOMDataIssues.ImportedIPIFile.Description";
					multiMessageBoxWithOptionsResult = MultiMessageBoxWithOptionsMoveable.Show(message, multiMessageBoxOptionsSettings, MessageBoxImage.Exclamation, "OverviewDetectedButAcceptedDICOMDataIssues.ImportedIPIFile.Continue", "OverviewDetectedButAcceptedDICOMDataIssues.ImportedIPIFile.CloseProject");
					// In the imported-file variant, button 0 continues and any other result
					// cancels project loading, never reloads.
					if (multiMessageBoxWithOptionsResult.Result == 0)
					{
						return DICOMDatasetIssuesProceedingOptions.ContinueAnyway;
					}
					return DICOMDatasetIssuesProceedingOptions.CancelProjectLoading;
				}
				multiMessageBoxWithOptionsResult = MultiMessageBoxWithOptionsMoveable.Show(message, multiMessageBoxOptionsSettings, MessageBoxImage.Exclamation, "OverviewDetectedButAcceptedDICOMDataIssues.HowToProceed.Continue", "OverviewDetectedButAcceptedDICOMDataIssues.HowToProceed.LoadOtherDataset");
			}
			// For the default dialog, button 0 continues and the second button, or any other
			// result, discards and reloads.
			if (multiMessageBoxWithOptionsResult.Result != 0)
			{
				return DICOMDatasetIssuesProceedingOptions.DiscardAndReload;
			}
			return DICOMDatasetIssuesProceedingOptions.ContinueAnyway;
		}

		/// <summary>
		/// Result of the issues dialog; NoIssues means that no dialog was shown.
		/// </summary>
		public enum DICOMDatasetIssuesProceedingOptions
		{
			NoIssues,
			ContinueAnyway,
			DiscardAndReload,
			CancelProjectLoading
		}

		/// <summary>
		/// Entry of the folder selection history, serialized as XML; the last-use time is stored
		/// only as a formatted UTC string.
		/// </summary>
		public class DicomDataSelectionHistoryEntry : IComparable
		{
			/// <summary>
			/// Year-month-day-hour-minute-second with no fractions, so a stored time loses its
			/// sub-second part.
			/// </summary>
			private static readonly string XmlDateFormat = "yyyy-MM-dd-HH-mm-ss";

			public string SelectedFolder;

			[XmlElement("DateTimeOfLastUsageUTC")]
			public string XmlDateOfLastUsageUTC;

			[XmlIgnore]
			public DateTime DateOfLastUsage
			{
				get
				{
					try
					{
						// A missing or unparseable stored value reads as DateTime.MinValue, so
						// such an entry sorts as the oldest and is the first to expire.
						if (string.IsNullOrEmpty(XmlDateOfLastUsageUTC))
						{
							return DateTime.MinValue;
						}
						// AssumeUniversal without AdjustToUniversal returns the value converted to
						// local time; the setter turns it back to UTC, so callers always work in
						// local time.
						return DateTime.ParseExact(XmlDateOfLastUsageUTC, XmlDateFormat, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal);
					}
					catch (Exception)
					{
						return DateTime.MinValue;
					}
				}
				set
				{
					XmlDateOfLastUsageUTC = value.ToUniversalTime().ToString(XmlDateFormat, CultureInfo.InvariantCulture);
				}
			}

			public override string ToString()
			{
				return SelectedFolder;
			}

			/// <summary>
			/// A non-entry argument sorts before this entry (returns 1), and the same instance
			/// compares as 0.
			/// </summary>
			public int CompareTo(object o)
			{
				DicomDataSelectionHistoryEntry dicomDataSelectionHistoryEntry = o as DicomDataSelectionHistoryEntry;
				if (dicomDataSelectionHistoryEntry == null)
				{
					return 1;
				}
				if (this == dicomDataSelectionHistoryEntry)
				{
					return 0;
				}
				// The setting is read on every comparison, so changing it changes the sort order.
				if (Config.ApplicationSettings.DicomDataSelectionHistoryOrderByLastUseDate)
				{
					if (DateOfLastUsage < dicomDataSelectionHistoryEntry.DateOfLastUsage)
					{
						return -1;
					}
					if (DateOfLastUsage > dicomDataSelectionHistoryEntry.DateOfLastUsage)
					{
						return 1;
					}
					// By last use: oldest first, with ties broken by folder name in ascending,
					// culture-sensitive order.
					return SelectedFolder.CompareTo(dicomDataSelectionHistoryEntry.SelectedFolder);
				}
				int folderOrder = SelectedFolder.CompareTo(dicomDataSelectionHistoryEntry.SelectedFolder);
				if (folderOrder != 0)
				{
					// Otherwise the folder order is inverted: "B" sorts before "A", because
					// CompareTo gives -1 and the negation gives 1. Equal folders then sort oldest
					// first.
					return -folderOrder;
				}
				if (DateOfLastUsage < dicomDataSelectionHistoryEntry.DateOfLastUsage)
				{
					return -1;
				}
				if (DateOfLastUsage > dicomDataSelectionHistoryEntry.DateOfLastUsage)
				{
					return 1;
				}
				return 0;
			}
		}

		public class DicomDataSelectionHistory
		{
			[GenerateXmlSerializerInclude]
			public class DicomDataSelectionHistoryXml
			{
				/// <summary>
				/// Stamped on each new instance, so every written file records the product and
				/// engine build that produced it.
				/// </summary>
				public string WrittenByProduct = JawSceneHistoryToken.NewToken.ProductName;

				public int WrittenByEngineBuild = Config.ApplicationSettings.EngineBuild;

				/// <summary>
				/// Each list element is written as an element named "Entry".
				/// </summary>
				[XmlArrayItem("Entry")]
				public List<DicomDataSelectionHistoryEntry> Entries = new List<DicomDataSelectionHistoryEntry>();
			}

			/// <summary>
			/// Shared in-memory history. The methods below keep it roughly in ascending last-use
			/// order, with the most recent entry at the end.
			/// </summary>
			private static ObservableCollection<DicomDataSelectionHistoryEntry> _Entries = new ObservableCollection<DicomDataSelectionHistoryEntry>();

			public static ObservableCollection<DicomDataSelectionHistoryEntry> Entries => _Entries;

			public static DicomDataSelectionHistoryEntry FindEntryOfPath(string FullPath)
			{
				if (FullPath != null)
				{
					// Both sides are lowercased, so path matching ignores case; a null path finds
					// nothing.
					FullPath = FullPath.ToLowerInvariant();
				}
				else
				{
					return null;
				}
				return _Entries.FirstOrDefault((DicomDataSelectionHistoryEntry e) => e.SelectedFolder.ToLowerInvariant() == FullPath);
			}

			public static DicomDataSelectionHistoryEntry CreateOrUpdateEntry(string FullPath, bool makePersistent)
			{
				if (string.IsNullOrEmpty(FullPath))
				{
					return null;
				}
				DicomDataSelectionHistoryEntry dicomDataSelectionHistoryEntry = FindEntryOfPath(FullPath);
				if (dicomDataSelectionHistoryEntry != null)
				{
					// Using an existing path refreshes its time stamp and moves it to the end. The
					// list cannot be empty here, because the entry was just found in it.
					dicomDataSelectionHistoryEntry.DateOfLastUsage = DateTime.Now;
					if (_Entries[_Entries.Count - 1] != dicomDataSelectionHistoryEntry)
					{
						_Entries.Move(_Entries.IndexOf(dicomDataSelectionHistoryEntry), _Entries.Count - 1);
					}
				}
				else
				{
					dicomDataSelectionHistoryEntry = new DicomDataSelectionHistoryEntry();
					dicomDataSelectionHistoryEntry.SelectedFolder = FullPath;
					dicomDataSelectionHistoryEntry.DateOfLastUsage = DateTime.Now;
					_Entries.Add(dicomDataSelectionHistoryEntry);
				}
				if (makePersistent)
				{
					MakePersistent();
				}
				return dicomDataSelectionHistoryEntry;
			}

			public static void MakePersistent()
			{
				try
				{
					string dicomDataSelectionHistoryUserSettingsStorageFileName = Config.ApplicationSettings.DicomDataSelectionHistoryUserSettingsStorageFileName;
					// The list is written to a temporary file first and then moved over the
					// target. The stale temporary file is deleted beforehand because OpenOrCreate
					// does not truncate, so leftover bytes of a longer old file would otherwise
					// remain.
					string tempFileName = dicomDataSelectionHistoryUserSettingsStorageFileName + ".tmp";
					if (File.Exists(tempFileName))
					{
						File.Delete(tempFileName);
					}
					using (FileStream stream = new FileStream(tempFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
					{
						XmlSerializer xmlSerializer = ConfigBase.GetXmlSerializer(typeof(DicomDataSelectionHistoryXml));
						DicomDataSelectionHistoryXml dicomDataSelectionHistoryXml = new DicomDataSelectionHistoryXml();
						dicomDataSelectionHistoryXml.Entries.AddRange(_Entries);
						xmlSerializer.Serialize(stream, dicomDataSelectionHistoryXml);
					}
					if (File.Exists(dicomDataSelectionHistoryUserSettingsStorageFileName))
					{
						File.Delete(dicomDataSelectionHistoryUserSettingsStorageFileName);
					}
					File.Move(tempFileName, dicomDataSelectionHistoryUserSettingsStorageFileName);
				}
				catch (Exception ex)
				{
					// Write failures are only logged; the in-memory list stays as it is.
					ErrorReporting.HandleException(ex, writeToLogOnly: true);
				}
			}

			public static void RefreshDicomDataSelectionHistory()
			{
				// The fallback entry is the root of the drive holding the system folder, for
				// example "C:\" when that folder is C:\Windows.
				string directoryRoot = Directory.GetDirectoryRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
				try
				{
					string dicomDataSelectionHistoryUserSettingsStorageFileName = Config.ApplicationSettings.DicomDataSelectionHistoryUserSettingsStorageFileName;
					if (File.Exists(dicomDataSelectionHistoryUserSettingsStorageFileName))
					{
						using (FileStream stream = new FileStream(dicomDataSelectionHistoryUserSettingsStorageFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							// The stored entries are merged into the in-memory list rather than
							// replacing it.
							if (ConfigBase.GetXmlSerializer(typeof(DicomDataSelectionHistoryXml)).Deserialize(stream) is DicomDataSelectionHistoryXml dicomDataSelectionHistoryXml)
							{
								for (int i = 0; i < dicomDataSelectionHistoryXml.Entries.Count; i++)
								{
									DicomDataSelectionHistoryEntry dicomDataSelectionHistoryEntry = dicomDataSelectionHistoryXml.Entries[i];
									if (dicomDataSelectionHistoryEntry == null)
									{
										continue;
									}
									string selectedFolder = dicomDataSelectionHistoryEntry.SelectedFolder;
									bool pathExists = false;
									// An empty path, or one whose existence check throws, counts
									// as missing.
									if (!string.IsNullOrEmpty(selectedFolder))
									{
										try
										{
											if (Directory.Exists(selectedFolder) || File.Exists(selectedFolder))
											{
												pathExists = true;
											}
										}
										catch (Exception)
										{
										}
									}
									// If the path is already in the list, the in-memory entry is
									// dropped when the path is gone, or replaced when the stored
									// entry is newer. A path not yet listed is added only if it
									// exists.
									DicomDataSelectionHistoryEntry existingEntry = FindEntryOfPath(selectedFolder);
									bool insertEntry = false;
									if (existingEntry != null)
									{
										if (!pathExists)
										{
											_Entries.Remove(existingEntry);
										}
										else if (existingEntry.DateOfLastUsage < dicomDataSelectionHistoryEntry.DateOfLastUsage)
										{
											_Entries.Remove(existingEntry);
											insertEntry = true;
										}
									}
									else if (pathExists)
									{
										insertEntry = true;
									}
									if (!insertEntry)
									{
										continue;
									}
									// Scans from the end for the last entry older than the stored
									// one and inserts after it. For example, times [1,3,5] with a
									// new 4 insert at index 2, giving [1,3,4,5]; if no entry is
									// older, the new one goes to the front.
									for (int index = _Entries.Count - 1; index >= 0; index--)
									{
										if (_Entries[index].DateOfLastUsage < dicomDataSelectionHistoryEntry.DateOfLastUsage)
										{
											_Entries.Insert(index + 1, dicomDataSelectionHistoryEntry);
											insertEntry = false;
											break;
										}
									}
									if (insertEntry)
									{
										_Entries.Insert(0, dicomDataSelectionHistoryEntry);
									}
								}
								// A maximum of zero or less turns expiry off. The orderby buffers
								// the list first, so removing entries inside the loop does not
								// disturb the enumeration.
								if (Config.ApplicationSettings.DicomDataSelectionHistoryMaxDays > 0)
								{
									DateTime now = DateTime.Now;
									int daysMax = Config.ApplicationSettings.DicomDataSelectionHistoryMaxDays;
									foreach (DicomDataSelectionHistoryEntry expiredEntry in from e in _Entries
										orderby e.DateOfLastUsage
										where (now - e.DateOfLastUsage).TotalDays > daysMax
										select e)
									{
										_Entries.Remove(expiredEntry);
									}
								}
								int dicomDataSelectionHistoryMaxCount = Config.ApplicationSettings.DicomDataSelectionHistoryMaxCount;
								// Trims the oldest entries down to the limit: with 12 entries and
								// a limit of 10, the two oldest are removed.
								if (_Entries.Count > dicomDataSelectionHistoryMaxCount)
								{
									DicomDataSelectionHistoryEntry[] oldestEntries = (from e in _Entries
										orderby e.DateOfLastUsage
										select e).Take(_Entries.Count - dicomDataSelectionHistoryMaxCount).ToArray();
									foreach (DicomDataSelectionHistoryEntry oldestEntry in oldestEntries)
									{
										_Entries.Remove(oldestEntry);
									}
								}
							}
							// Once the file exists, the method returns here even if
							// deserialization yields no history; the merged list is not written
							// back.
							return;
						}
					}
					// With no stored file, the drive root is added and saved, which creates the
					// file.
					CreateOrUpdateEntry(directoryRoot, makePersistent: true);
				}
				catch (Exception ex)
				{
					// On any failure the drive root is still added, but only in memory, and the
					// error is logged.
					CreateOrUpdateEntry(directoryRoot, makePersistent: false);
					ErrorReporting.HandleException(ex, writeToLogOnly: true);
				}
			}
		}
	}
}
