/*
 * Reads a `.partialInfo` XML file into a `ConstuctionInfo` with one `ConstructionFile` per
 * partial-file entry and a list of `Tooth` objects that all entries share, and finds the
 * `.partialInfo` file in a saved file's folder that lists that file.
 * `FindConstructionInfoFileForSavedFile` loads each candidate through
 * `LoadExistingConstructionInfo` and returns the first one whose construction file list names the
 * saved file. Loading puts MergedBar and MergedWaxup entries first. Each entry's tooth numbers,
 * used reconstructions, milling infos and tooth infos then create or enrich the shared teeth, and
 * tooth-info fields are copied onto teeth by reflection. The regex that marks extra
 * reconstructions as merged is built from application settings on first use and then kept in a
 * static field for all later loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;

using DentalHelper;

using DentalData;

using GalaSoft.MvvmLight.Messaging;

using EnumerableExtensions;

using ConstructionInfoFileXML;
using Tooth = ConstructionInfoFileXML.Tooth;
using System.Reflection;
using DentalBaseDotNet;
using DentalConfig.Utils;
using DentalConfig;

namespace DentalHelperLib
{
	  /// <summary>
	  /// Class to read .partialInfo file
	  /// </summary>
	  public class PartialInfoFileReader
	  {
      /// <summary>
      /// Built on first use from the application setting of the same name and then reused, so a
      /// later change of the setting has no effect here; if building fails the field stays null and
      /// the build is tried again at the next reconstruction.
      /// </summary>
      private static Regex PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx;

			/// <summary>
			/// Search in the same directory as savedFile for a .pInfo file which contains this savedFile as partial file
			/// </summary>
			/// <param name="savedFile"></param>
			/// <param name="cInfoFileNameFound"></param>
			/// <returns></returns>
			public static ConstuctionInfo FindConstructionInfoFileForSavedFile(string savedFile, ref string cInfoFileNameFound, string loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts = null)
			{
				// Returns null when the path is empty or missing, the folder is missing, no
				// `.partialInfo` file exists, or none of them lists the saved file; any exception
				// is reported without a message box and also yields null.
				try {
					if (savedFile == null || savedFile == "" || !File.Exists(savedFile)) {
						return null;
					}
					var dir = Path.GetDirectoryName(savedFile);
					if (!Directory.Exists(dir)) {
						return null;
					}
					// Only the saved file's own folder is searched, not subfolders, and the first
					// matching file in the returned order wins.
					var cInfoFileNames = Directory.GetFiles(dir, "*.partialInfo");
					if (cInfoFileNames == null || cInfoFileNames.Length == 0) {
						return null;
					}
					var savedFileOnlyName = Path.GetFileName(savedFile);
					foreach (var cInfoFileName in cInfoFileNames) {
						// Passing true for `showErrors` means every unreadable `.partialInfo` in
						// the folder can raise its own message box before a match is found.
						var cInfo = LoadExistingConstructionInfo(cInfoFileName, true, loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts);
						if (cInfo != null) {
							// The match uses the saved file's name without its folder, so the
							// entries are compared by bare file name.
							if (cInfo.FindConstructionFileListEntry(savedFileOnlyName) != null) {
								// The ref argument is written only on success; on every null
								// return the caller's value stays as it was.
								cInfoFileNameFound = cInfoFileName;
								return cInfo;
							}
						}
					}
				}
				catch (Exception ex) {
					Exception exception = new Exception("FindConstructionInfoFileForSavedFileError", ex);
					ErrorReporting.HandleException(exception, false);
					return null;
				}
				return null;
			}

			/// <summary>
			/// Accepts exactly "0" or "false" for false and "1" or "true" for true, with the words
			/// case-insensitive. Null, whitespace-only or any other text gives null. For example
			/// "TRUE" gives true, but " 1" gives null because it is neither blank nor exactly "1".
			/// </summary>
			public static bool? ParseBooleanFromBoolOrInt(string str)
			{
        if (String.IsNullOrWhiteSpace(str)) {
          return null;
        }
				if (str=="0" || str.Equals("false", StringComparison.InvariantCultureIgnoreCase)) {
          return false;
				}
				else if (str=="1" || str.Equals("true", StringComparison.InvariantCultureIgnoreCase)) {
          return true;
        }
				else {
          return null;
				}
			}



			/// <summary>
			///  Load existing .partialInfo file
			/// </summary>
			/// <param name="cInfoFileName"></param>
			/// <param name="showErrors"></param>
			/// <param name="loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts">optional savedFile we load the data for. We need to do this in case where the .partialInfo file contains loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts as a .partialInfo file</param>
			/// <returns></returns>
			public static ConstuctionInfo LoadExistingConstructionInfo(string cInfoFileName, bool showErrors, string loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts = null)
			{
				// A null or empty name returns null silently, even when `showErrors` is set.
				if (string.IsNullOrEmpty(cInfoFileName)) {
					return null;
				}

				try {
					if (!File.Exists(cInfoFileName)) {
						if (showErrors) {
							ExoMessageBox.Show(ConfigBase.Translation["ErrorInvalidConstructionInfoFile"] + ": " + cInfoFileName);
						}
						return null;
					}

					using (var str = new StreamReader(cInfoFileName)) {
						// The XML is deserialized as `PartialInfo`, with `DoLoadEncryptedXml`
						// deciding whether an encrypted file is expected. A file that is not
						// encrypted when required throws the exception caught at the end of this
						// method, which shows its own message; a null result returns null with no
						// message.
						var savedPartInfos = DentalData.DentalProjectImporter.LoadDentalProjectRelatedXmlFile(cInfoFileName, typeof(PartialInfoFileXML.PartialInfo), DentalData.DentalProjectImporter.DoLoadEncryptedXml) as PartialInfoFileXML.PartialInfo;
						if (savedPartInfos == null) {
							return null;
						}

						// `cInfo.Teeth` is shared by all entries, so a tooth number met again in a
						// later entry reuses the `Tooth` created earlier, keeping that tooth's
						// first type and axis.
						var cInfo = new ConstuctionInfo();
            // When a saved file is given, only the entry with the same bare file name is loaded,
            // compared case-insensitively: "C:\x\Bar.stl" selects an entry "Bar.STL". If no entry
            // matches, the filter stays null and every entry is loaded.
            var loadConstructionInfoForThisSavedFileOnly = String.IsNullOrWhiteSpace(loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts) ? null :
              savedPartInfos.PartialFileList.FirstOrDefault(pf2=>string.Equals(Path.GetFileName(pf2.FileName), Path.GetFileName(loadConstructionInfoOnlyForThisSavedFileToAvoidConflicts), StringComparison.InvariantCultureIgnoreCase));
            // Sort keys are 0 for MergedBar, 1 for MergedWaxup, 2 for other types and
            // `int.MaxValue` for an empty type; `OrderBy` is stable, so file order is kept within
            // each group. Because merged entries come first, the `RemoveAll` at the end of each
            // merged entry runs before ordinary entries add teeth, so their centre-less teeth are
            // never removed.
            foreach (PartialInfoFileXML.PartialFile pf in savedPartInfos.PartialFileList.OrderBy(pf=>{
                                                                                  if (string.IsNullOrEmpty(pf.PartType)) return int.MaxValue;
                                                                                  return pf.PartType.StartsWith("MergedBar") ? 0 : pf.PartType.StartsWith("MergedWaxup") ? 1 : 2;
                                                                                })) {
              if (loadConstructionInfoForThisSavedFileOnly!=null && pf != loadConstructionInfoForThisSavedFileOnly) {
								continue;
							}
							var cFile = new ConstructionFile();
							// Skipped entries add nothing to the list, so the indices of the
							// loaded construction files are consecutive from 0.
							cFile.ConstructionFileIndex = cInfo.ConstructionFileList.Count;

							// An unusable axis falls back to Z, and a usable one is normalized in
							// place. Either way `pf` itself is changed, and `pf` is later stored
							// in `cFile.PartialFileInfo`.
							if (pf.Axis.isNaN_Or_Infinity || pf.Axis.isZeroVector) {
								pf.Axis = Vec3.AxisZ;
							}
							else {
								pf.Axis.Normalize();
							}

							if (!String.IsNullOrWhiteSpace(pf.PartType)) {
								cFile.PartType = pf.PartType;
							} else {
                cFile.PartType = ToothPartType.invalid.ToString();
							}
              bool isMergedBar = false;
              bool isMergedWaxup = false;
              bool isMergedBarOnWaxup = false;
              var dataType = ReconstructionType.invalid;
              // A waxup counts as "on bar" when any entry in the whole file, loaded or filtered
              // out, has a MergedBar type; that flag controls the drill-hole merging and
              // implant-field skipping below.
              if (cFile.PartType!=null && cFile.PartType.StartsWith("MergedBar")) {
                isMergedBar = true;
                dataType = ReconstructionType.Bar;
                cFile.IsBarDesignedWithSplitDentureFeature = true;
              } else if (cFile.PartType != null && cFile.PartType.StartsWith("MergedWaxup")) {
                isMergedWaxup = true;
                dataType = ReconstructionType.WaxupTemporaryCrown;
                if (savedPartInfos.PartialFileList.Any(p=>p.PartType!=null && p.PartType.StartsWith("MergedBar"))) {
                  isMergedBarOnWaxup = true;
                  cFile.IsOnBarDesign = true;
                }
              }

            // The placeholder tooth 0 is added only when the entry has no tooth numbers and at
            // least one holds: tooth-info import is off, there are no used reconstructions, or the
            // entry is not merged. So a merged entry with reconstructions and import enabled gets
            // its teeth only from those reconstructions.
            if (pf.ToothNumbers.Count == 0 && 
                (!DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfos || 
                 pf.UsedReconstructions.IsNullOrEmpty() || 
                 (!isMergedWaxup && !isMergedBar))) {
              //there is always a tooth number 0 for the full partial framework construction tooth. could also query UsedReconstructions, but it would be a bit more complex.
              //the only downside of this is, that the the list of provided tooth details would in the import screen show "tooth 0" or "00" extra. However, this is the right statement!
              pf.ToothNumbers.Add(0);
            }

						// New teeth take this entry's reconstruction type and axis; each number is
						// added to the construction file at most once.
						foreach (var tn in pf.ToothNumbers) {
							var tooth = cInfo.Teeth.FirstOrDefault(t => t.Number == tn);
							if (tooth == null) {
								tooth = new Tooth();
								tooth.Number = tn;
								tooth.ReconstructionType = dataType;
								tooth.Axis = pf.Axis;
								cInfo.Teeth.Add(tooth);
							}
							if (!cFile.ToothNumbers.Contains(tn)) {
								cFile.ToothNumbers.Add(tn);
							}
						}

            // Reconstructions are looked up in this order: the entry's `UsedReconstructions`, then
            // its `UsedReconstructionFileList`, then the file-level list. The file-level list is
            // filtered to reconstructions that share a tooth number with this entry. When the
            // entry holds tooth 0, every reconstruction with at least one tooth number is kept.
            var usedReconstructionFiles = pf.UsedReconstructions;
            if (usedReconstructionFiles == null || usedReconstructionFiles.Count==0) {
              if (pf.UsedReconstructionFileList!=null && pf.UsedReconstructionFileList.Count!=0) {
                usedReconstructionFiles = pf.UsedReconstructionFileList;
              }
            }
            if (usedReconstructionFiles == null || usedReconstructionFiles.Count == 0) {
              if (savedPartInfos.UsedReconstructionFileList!=null && savedPartInfos.UsedReconstructionFileList.Count!=0) {
                usedReconstructionFiles = savedPartInfos.UsedReconstructionFileList.Where(ri=>ri.ToothNumbers!=null && ri.ToothNumbers.Any(ti=>pf.ToothNumbers.Contains(ti) || pf.ToothNumbers.Contains(0))).ToList();
              }
            }
            if (usedReconstructionFiles != null && usedReconstructionFiles?.Count > 0) {
              foreach (var ri in usedReconstructionFiles) {
                // Normalizing a missing usage to "" lets the comparisons and the `Trim` call below
                // run without null checks.
                if (ri.Usage == null) {
                  ri.Usage = "";
                }
                // Classification uses exact, case-sensitive text: "TelescopeToMerge" is a
                // telescope, and "MeshToMerge" is a tooth model, as is "Wax" only inside a merged
                // waxup entry.
                bool isTelescope = ri.Usage == "TelescopeToMerge";
                bool isToothModel = ri.Usage == "MeshToMerge" || (isMergedWaxup && ri.Usage == "Wax");

                // For entries that are neither merged bar nor merged waxup, the configured pattern
                // can also mark a usage as a tooth model. It is matched against the trimmed usage,
                // ignoring case and pattern whitespace. An invalid pattern is reported for each
                // reconstruction but does not stop loading.
                if (DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx != null && !isMergedBar && !isMergedWaxup) {
	                try {
                    if (PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx == null) {
                      ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionAsMergedRegExInitialize(" + DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx + ")");
                      PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx = new Regex(DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx, RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);
                    }
                    if (PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx.IsMatch(ri.Usage.Trim())) {
		                    isToothModel = true;
		                  }
		                } catch (Exception ex) {
		                  ErrorReporting.HandleException(new Exception("PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx is invalid: "+DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionAsMergedRegEx, ex), false);
	                }

	              }
                if (DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionSessionLog) {
                  ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstruction(PInfoFile=\""+cInfoFileName+"\", PartType=\""+cFile.PartType+"\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+")");
                }
                // Only telescope or tooth-model reconstructions add teeth, gingiva flags, milling
                // infos or tooth infos; any other usage is at most logged.
                if (isTelescope || isToothModel) {
		              var hasVirtualGingivaDesign = ParseBooleanFromBoolOrInt(ri.HasVirtualGingivaDesign);
		              if (hasVirtualGingivaDesign!=null) {
		                // The first non-null value sets the file's flag, and after that only true
		                // can overwrite it, so once true it stays true. For example, false then
		                // true gives true, and true then false also gives true.
		                if (!cFile.HasVirtualGingivaDesign.HasValue || hasVirtualGingivaDesign.GetValueOrDefault(false)) {
                    cFile.HasVirtualGingivaDesign = hasVirtualGingivaDesign;
                  }
		              }
		              // Holds the numbers of teeth first created by this reconstruction, so the
		              // bar-on-waxup logic below can tell them apart from teeth that already
		              // existed, for example from the MergedBar entry sorted first.
		              var createdTeethForReconstruction = new List<int>();
	                if (ri.ToothNumbers != null && ri.ToothNumbers.Count > 0) {
		                foreach (var tn in ri.ToothNumbers) {
		                  var tooth = cInfo.Teeth.FirstOrDefault(t => t.Number == tn);
		                  if (tooth == null) {
		                    tooth = new Tooth();
		                    tooth.Number = tn;
		                    createdTeethForReconstruction.Add(tooth.Number);
                        tooth.ReconstructionType = dataType;
		                    tooth.Axis = pf.Axis;
		                    cInfo.Teeth.Add(tooth);
		                  }
		                  if (!cFile.ToothNumbers.Contains(tn)) {
		                    cFile.ToothNumbers.Add(tn);
		                  }

		                  if (isTelescope) {
		                    tooth.PartialFrameworkContainsTelescope = true;
		                  }
		                  if (isToothModel) {
		                    tooth.PartialFrameworkContainsToothModel = true;
		                  }
		                }
		              }
		              // A milling info counts only when its name parses as an integer from 1 to
		              // 49. For example "36" becomes tooth 36, while "0", "50" or "A1" are
		              // skipped.
		              if (ri.MillingInfos != null && ri.MillingInfos.Count > 0) {
		                // additional importing of MillingInfos (MillingInfo.Name might contain a valid tooth number)
		                foreach (var mi in ri.MillingInfos) {
		                  int miTid = 0;
		                  if (int.TryParse(mi.Name, out miTid) && miTid > 0 && miTid <50) {
		                    var tooth = cInfo.Teeth.FirstOrDefault(t => t.Number == miTid);
		                    if (tooth == null) {
		                      tooth = new Tooth();
		                      tooth.Number = miTid;
		                      createdTeethForReconstruction.Add(tooth.Number);
		                      tooth.ReconstructionType = dataType;
		                      tooth.Axis = pf.Axis;
		                      cInfo.Teeth.Add(tooth);
		                      // A milling-info number is added to the construction file's tooth
		                      // list only when the tooth is created here.
		                      if (!cFile.ToothNumbers.Contains(miTid)) {
		                        cFile.ToothNumbers.Add(miTid);
		                      }
                        }

		                    // The margin always replaces the tooth's margin. The centre, taken
		                    // from the `OBox3` built from the margin and the entry axis, is set
		                    // only when the tooth has no finite centre yet.
		                    if (!mi.Margin.IsNullOrEmpty()) {
		                      tooth.Margin = mi.Margin.ToList();
		                      if (tooth.Center.isNaN_Or_Infinity) {
		                        tooth.Center = new OBox3(mi.Margin, pf.Axis).Center;
		                      }
		                    }

                        if (!mi.Axis.isNaN_Or_Infinity && !mi.Axis.isZeroVector) {
                          tooth.AxisAbutmentTop = mi.Axis.GetNormalized();
                          tooth.AxisTelescope = mi.Axis.GetNormalized();
                          // A merged waxup keeps its waxup type, a merged bar becomes
                          // `BarTelescope`, and any other entry becomes `AbutmentTelescopeCrown`.
                          tooth.ReconstructionType = isMergedWaxup ? dataType : (isMergedBar ?  ReconstructionType.BarTelescope : ReconstructionType.AbutmentTelescopeCrown);
                        }

		                  }
		                }
		              }
		              if (ri.ToothInfos != null && ri.ToothInfos.Count > 0 && DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfos) {
		                // additional importing of ToothInfos (what is important here is , that the Name or Number be a valid tooth number)
		                foreach (var importedToothInfo in ri.ToothInfos) {
		                  int tn = 0;
		                  // `&&` binds tighter than `||`, so `Number` is tried first and `Name` is
		                  // the fallback; either must parse to a positive integer, with no upper
		                  // limit unlike milling infos.
		                  if (!string.IsNullOrWhiteSpace(importedToothInfo.Number) && int.TryParse(importedToothInfo.Number, out tn) && tn > 0 || 
                          !string.IsNullOrWhiteSpace(importedToothInfo.Name) && int.TryParse(importedToothInfo.Name, out tn) && tn > 0) {
		                    var tooth = cInfo.Teeth.FirstOrDefault(t => t.Number == tn);
		                    if (tooth == null) {
		                      tooth = new Tooth();
		                      tooth.Number = tn;
		                      createdTeethForReconstruction.Add(tooth.Number);
		                      tooth.ReconstructionType = dataType;
		                      tooth.Axis = pf.Axis;
		                      cInfo.Teeth.Add(tooth);
		                      if (!cFile.ToothNumbers.Contains(tn)) {
		                        cFile.ToothNumbers.Add(tn);
		                      }
		                    }
                        // Each tooth info overwrites the tooth's own flag, possibly with null. The
                        // file-level flag uses the same rule as above: the first non-null value,
                        // then only true.
                        tooth.HasVirtualGingivaDesign = ParseBooleanFromBoolOrInt(importedToothInfo.HasVirtualGingivaDesign);
		                    if (tooth.HasVirtualGingivaDesign!=null) {
		                      if (!cFile.HasVirtualGingivaDesign.HasValue || tooth.HasVirtualGingivaDesign.GetValueOrDefault(false)) {
                            cFile.HasVirtualGingivaDesign = tooth.HasVirtualGingivaDesign;
                          }
		                    }

		                    // A centre is filled only when missing. The sources are tried in
		                    // order: screw centre, then screw channel start, then the box centre
		                    // of the first non-empty curve among margin, emergence profile,
		                    // screw-on-implant, implant, drill hole and waxup bottom.
		                    if (tooth.Center.isNaN_Or_Infinity) {
		                      if (!importedToothInfo.ScrewCenter.isNaN_Or_Infinity) {
                            tooth.Center = importedToothInfo.ScrewCenter;
                          } else if (!importedToothInfo.ScrewChannelStart.isNaN_Or_Infinity) {
		                        tooth.Center = importedToothInfo.ScrewChannelStart;
		                      } else if (!importedToothInfo.Margin.IsNullOrEmpty()) {
		                        tooth.Center = new OBox3(importedToothInfo.Margin, pf.Axis).Center;
		                      } else if (!importedToothInfo.MarginEmergenceProfile.IsNullOrEmpty()) {
		                        tooth.Center = new OBox3(importedToothInfo.MarginEmergenceProfile, pf.Axis).Center;
                        } else if (!importedToothInfo.MarginScrewOnImplantGeometry.IsNullOrEmpty()) {
                          tooth.Center = new OBox3(importedToothInfo.MarginScrewOnImplantGeometry, pf.Axis).Center;
                        } else if (!importedToothInfo.MarginImplantGeometry.IsNullOrEmpty()) {
                          tooth.Center = new OBox3(importedToothInfo.MarginImplantGeometry, pf.Axis).Center;
                        } else if (!importedToothInfo.MarginDrillHole.IsNullOrEmpty()) {
                          tooth.Center = new OBox3(importedToothInfo.MarginDrillHole, pf.Axis).Center;
                        } else if (!importedToothInfo.MarginWaxupBottom.IsNullOrEmpty()) {
                          tooth.Center = new OBox3(importedToothInfo.MarginWaxupBottom, pf.Axis).Center;
                        }
		                    }
		                    // Only a waxup on a bar with a waxup-bottom margin marks the file as
		                    // merged with the waxup bottom and gives the tooth the entry axis as
		                    // its waxup-bottom axis.
		                    if (isMergedBarOnWaxup && !importedToothInfo.MarginWaxupBottom.IsNullOrEmpty()) {
		                      cFile.IsMergedWithWaxupBottom = true;
		                      tooth.AxisWaxupBottom = pf.Axis;
		                    }

                        DrillHole drillHoleToAdd = null;
                        // True only for a MergedWaxup entry in a file that also has a MergedBar
                        // entry.
                        if (!isMergedBar && isMergedWaxup && isMergedBarOnWaxup) {
		                      // A drill hole is made for teeth that existed before this
		                      // reconstruction, or whenever a drill-hole margin is present.
		                      var addImplantMaterial = !createdTeethForReconstruction.Contains(tooth.Number) || !importedToothInfo.MarginDrillHole.IsNullOrEmpty();
		                      //merge Implant and BarAbument drill holes
		                      if (addImplantMaterial) {
		                        // The screw axis is used first, then the implant axis; if neither
		                        // gives a finite non-zero vector, no drill hole is added.
		                        var drillAxis = importedToothInfo.AxisScrew.GetNormalized();
                            if (drillAxis.isNaN_Or_Infinity || drillAxis.isZeroVector) {
                              drillAxis = importedToothInfo.AxisImplant.GetNormalized();
                            }
                            if (!drillAxis.isNaN_Or_Infinity && !drillAxis.isZeroVector) {
                              drillHoleToAdd = new DrillHole();
                              drillHoleToAdd.ToothNumber = tn;
                              drillHoleToAdd.Axis = drillAxis;
                              drillHoleToAdd.HoleType = "ScrewHoleForPartAboveAbutment";
                              drillHoleToAdd.CurveTop = importedToothInfo.MarginScrewOnTop;
                              // The bottom curve is the screw-on-implant margin, else the implant
                              // margin; the drill-hole margin replaces it whenever it is present,
                              // or when both earlier curves are empty.
                              drillHoleToAdd.CurveBottom = importedToothInfo.MarginScrewOnImplantGeometry.IsNullOrEmpty() ? importedToothInfo.MarginImplantGeometry : importedToothInfo.MarginScrewOnImplantGeometry;
                              if (drillHoleToAdd.CurveBottom.IsNullOrEmpty() || !importedToothInfo.MarginDrillHole.IsNullOrEmpty()) {
                                drillHoleToAdd.CurveBottom = importedToothInfo.MarginDrillHole;
                              }
                              // `Center` and `CenterOfBottom` use the channel start, falling back
                              // to the screw centre. `CenterOfTop` uses the channel end and falls
                              // back to `Center`.
                              drillHoleToAdd.Center = importedToothInfo.ScrewChannelStart.isNaN_Or_Infinity ? importedToothInfo.ScrewCenter : importedToothInfo.ScrewChannelStart;
                              drillHoleToAdd.CenterOfBottom = importedToothInfo.ScrewChannelStart.isNaN_Or_Infinity ? drillHoleToAdd.Center : importedToothInfo.ScrewChannelStart;
                              drillHoleToAdd.CenterOfTop = importedToothInfo.ScrewChannelEnd.isNaN_Or_Infinity ? drillHoleToAdd.Center : importedToothInfo.ScrewChannelEnd;
                              // Radius stays NaN unless the bottom curve gives a non-empty box;
                              // then it is the mean length of the box's first two axes. For
                              // example, lengths 2.0 and 3.0 give 2.5.
                              drillHoleToAdd.Radius = double.NaN;
                              if (!drillHoleToAdd.CurveBottom.IsNullOrEmpty()) {
                                var box = new OBox3(drillHoleToAdd.CurveBottom, drillHoleToAdd.Axis);
                                if (!box.IsEmpty) {
                                  drillHoleToAdd.Radius = (box.GetAxis(0).Length+ box.GetAxis(1).Length)*0.5;
                                }
                              }
                              if (tooth.Center.isNaN_Or_Infinity) tooth.Center = drillHoleToAdd.Center;
                            // The list is created lazily, so `DrillHoles` stays null for files
                            // that never get a drill hole.
                            if (cFile.DrillHoles==null) cFile.DrillHoles = new List<DrillHole>();
                            cFile.DrillHoles.Add(drillHoleToAdd);
                            if (DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfosSessionLog && DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionSessionLog) {
                              ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionCreatedImplantDrillHoleForWaxupOnBar(PInfoFile=\"" + cInfoFileName + "\", PartType=\"" + cFile.PartType + "\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+", ToothNumber="+tn+")");
                            }
                            }
                          }
                        }

                        try {

                        // Copies each public instance field of the tooth info to the `Tooth` field
                        // with the same name, when the types are assignable. Null values, `Name`,
                        // `Number`, empty non-string collections, non-finite vectors and zero
                        // vectors in fields whose name contains "Axis" are skipped. An empty
                        // string is still copied.
                        var sourceFields = importedToothInfo.GetType().GetFields(BindingFlags.Public|BindingFlags.Instance);
                        var destFields = tooth.GetType().GetFields(BindingFlags.Public|BindingFlags.Instance);
		                    List<string> copyErrorFields = new List<string>();
                        foreach (var sourceField in sourceFields) {
                          var newValue = sourceField.GetValue(importedToothInfo);
		                      //ignore when field is null or empty
                          if (newValue != null && sourceField.Name != "Name" && sourceField.Name != "Number") {
                            // `ImplantType` text is parsed case-insensitively straight into the
                            // tooth. Blank or parsed text ends the handling of that field.
                            // Unparsable text falls through to the generic copy, and since
                            // `TryParse` writes the `out` argument even on failure, the tooth's
                            // `ImplantType` has already been reset to the enum's default.
                            if (sourceField.Name == "ImplantType") {
                              var implantTypeText = newValue.ToString();
                              if (string.IsNullOrWhiteSpace(implantTypeText) || Enum.TryParse<ImplantType>(implantTypeText, true, out tooth.ImplantType)) {
                                continue;
                              }
                            }
                            // Starting one iteration is enough to tell whether the collection has
                            // any item without counting it.
                            if (!(newValue is string) && newValue is IEnumerable newValueEnumerable) {
                              var hasAnyContent = false;
                              foreach (var content in newValueEnumerable) {
                                hasAnyContent = true;
                                break;
                              }
                              if (!hasAnyContent) continue;                              
                            }
		                        if (newValue is Vec3) {
		                          if (((Vec3)newValue).isNaN_Or_Infinity) continue;
					                    if (sourceField.Name.Contains("Axis")) { if (((Vec3)newValue).isZeroVector) continue; }
                          }
		                        // For a waxup on a bar, fields whose name contains "Implant",
		                        // "Screw" or "Emergence" are not copied onto teeth that existed
		                        // before this reconstruction, so the values already on them are
		                        // kept. The skip is logged only when both log settings are on and
		                        // no drill hole was created.
		                        if (sourceField.Name.Contains("Implant") || sourceField.Name.Contains("Screw") || sourceField.Name.Contains("Emergence")) {
		                          if (!isMergedBar && isMergedWaxup && isMergedBarOnWaxup && !createdTeethForReconstruction.Contains(tooth.Number)) {
		                          	if (!DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfosSessionLog || !DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionSessionLog || drillHoleToAdd != null) {
		                          		continue;
		                          	}
			                          ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionIgnoredImplantPropertyDueToBarOnWaxup(PInfoFile=\"" + cInfoFileName + "\", PartType=\"" + cFile.PartType + "\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+", ErrorCopyingToothInfoProperty=" + sourceField.Name + ")");
		                          	continue;
		                          }
		                        }
                          	// Fields with no same-named field or an incompatible type are
                          	// collected and logged together after the loop. A failing `SetValue`
                          	// is logged on its own and not collected.
                          	FieldInfo destField = destFields.FirstOrDefault(f=>f.Name==sourceField.Name);
		                        if (destField != null && destField.FieldType.IsAssignableFrom(sourceField.FieldType)) {
                              try {
                                destField.SetValue(tooth, newValue);
                                if (DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfosSessionLog && DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionSessionLog) {
                                  ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionImportedToothInfoProperty(PInfoFile=\"" + cInfoFileName + "\", PartType=\""+cFile.PartType+"\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+", ErrorCopyingToothInfoProperty=" + sourceField.Name + ")");
                                }
                                continue;
                              }
                              catch (Exception exc) {
                                if (DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfosSessionLog && DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionSessionLog) {
                                  ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionErrorCopyToothInfoProperty(PInfoFile=\"" + cInfoFileName + "\", PartType=\"" + cFile.PartType + "\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+", ErrorCopyingToothInfoProperty=" + sourceField.Name + ", Exception="+exc.GetExceptionMessageIncludingInnerExceptions()+")");
                                }
		                            continue;
                              }
		                        }
		                        copyErrorFields.Add(sourceField.Name);
                          }
                        }
		                    if (copyErrorFields.Count > 0 && DentalData.Config.ApplicationSettings.PartialFrameworkImportToothInfosSessionLog && DentalData.Config.ApplicationSettings.PartialFrameworkImportConsiderUsedReconstructionSessionLog) {
		                      ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionErrorCopyToothInfoPropertyMissing(PInfoFile=\"" + cInfoFileName + "\", PartType=\"" + cFile.PartType + "\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+", ErrorCopyingToothInfoPropertiesMissing=\"" + string.Join(";", copyErrorFields) + "\")");
                        }
		                    }
		                    catch (Exception exc) {
                          // Any failure in the reflection copy ends copying for this tooth info
                          // only; the drill-hole step below and the remaining tooth infos still
                          // run.
                          ErrorReporting.AddSessionEvent("PartialFrameworkImportConsiderUsedReconstructionErrorCopyToothInfo(PInfoFile=\"" + cInfoFileName + "\", PartType=\"" + cFile.PartType + "\", UsedReconstructionFileName=\"" + ri.FileName + "\", Usage=\"" + ri.Usage + "\", PartialFrameworkContainsToothModel="+isToothModel+", PartialFrameworkContainsTelescope="+isTelescope+", Exception=" + exc.GetExceptionMessageIncludingInnerExceptions() + ")");
                        }

                        // For a merged bar, the drill-hole margin becomes `MarginScrewOnTop` only
                        // when that curve is still empty after the reflection copy, and the centre
                        // is taken from it if still missing.
                        if (isMergedBar && !isMergedWaxup && !importedToothInfo.MarginDrillHole.IsNullOrEmpty()) {
		                      //the MergedBar lingering in the clouds drill hole
		                      if (tooth.MarginScrewOnTop.IsNullOrEmpty()) {
		                        tooth.MarginScrewOnTop = importedToothInfo.MarginDrillHole.ToList();
		                        if (tooth.Center.isNaN_Or_Infinity) {
		                          tooth.Center = new OBox3(importedToothInfo.MarginDrillHole, pf.Axis).Center;
                            }
		                      }
		                    }
		                  }
		                }
		              }
                }
              }
            }
		    		cFile.PartName = ConfigBase.Translation[cFile.PartType];
						// A missing, non-finite or zero matrix is stored as `Matrix4.Zero`, and
						// one equal to identity in single precision is stored as exact `Identity`.
						// Any other matrix is stored inverted, so this field holds the inverse of
						// the file's transformation.
						if (!pf.TransformationMatrix.HasValue || (pf.TransformationMatrix.Value.isNaN_Or_Infinity || pf.TransformationMatrix.Value.isZero)) {
              cFile.MatrixToScanDataFiles = Matrix4.Zero;
            } else if (pf.TransformationMatrix.Value.isAlmostEqual_SinglePrecision(Matrix4.Identity)) {
              cFile.MatrixToScanDataFiles = Matrix4.Identity;
            } else {
              cFile.MatrixToScanDataFiles = pf.TransformationMatrix.Value.Inverse();
            }
						cFile.Material = pf.Material;
            cFile.MaterialName = pf.MaterialName;
            cFile.Filename = pf.FileName;
            cFile.PartialFileInfo = pf;
            // The entry-level flag is merged last with the same rule, so it cannot turn a true
            // from a reconstruction back to false.
            var partial_FrameworkContainsToothModel = ParseBooleanFromBoolOrInt(pf.HasVirtualGingivaDesign);
            if (partial_FrameworkContainsToothModel != null) {
              if (!cFile.HasVirtualGingivaDesign.HasValue || partial_FrameworkContainsToothModel.GetValueOrDefault(false)) {
                cFile.HasVirtualGingivaDesign = partial_FrameworkContainsToothModel;
              }
            }

            // Removes every centre-less tooth in the shared list, including teeth from earlier
            // merged entries, while `cFile.ToothNumbers` keeps their numbers.
            if (isMergedBar || isMergedWaxup) {
              //for MergedBar and MergedWaxup only use the teeth where we have cuttingboxes
              cInfo.Teeth.RemoveAll(t=>t.Center.isNaN_Or_Infinity);
            }
            // The file is added only after all its teeth are processed, which keeps
            // `ConstructionFileIndex` equal to its position in the list.
            cInfo.ConstructionFileList.Add(cFile);
          }
		    return cInfo;
				}
			}
			catch (LoadDentalProjectRelatedXmlFileNotEncryptedException) {
        if (showErrors) {
          ExoMessageBox.Show(ConfigBase.Translation["ErrorFileNotCompatibleWithThisClosedSystem"] + ": " + cInfoFileName);
        }
			}
			catch (Exception) {
				if (showErrors) {
					ExoMessageBox.Show(ConfigBase.Translation["ErrorInvalidConstructionInfoFile"] + ": " + cInfoFileName);
				}
			}

			// Reached only after a caught exception, so a failed load returns null whether or not
			// a message was shown.
			return null;
		}
	  }
}
