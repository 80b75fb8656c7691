/*
 * Runs a round-trip check over every .dentalCAD scene file under an input folder. Each file is
 * loaded and sanity-checked, saved at a chosen format version into the same relative path under an
 * output folder, loaded back, and compared with the original. The static launcher builds an
 * instance from application settings, forwards log lines to the hourglass text, awaits the run and
 * shows the summary and full log in a dialog. Output directories that did not exist before are
 * recorded so they can be removed afterwards. The comparison methods report any mismatch by
 * throwing rather than returning false, so the per-scene catch logs the reason and counts the
 * scene as failed.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using EnumerableExtensions;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DentalHelperLib.Testing
{
	/// <summary>
	/// Holds the input and output folders, the save version, the accumulated log and the cleanup
	/// for output directories created by the constructor; disposing it runs that cleanup.
	/// </summary>
	public class LoadSaveSceneCompatibilityTestingOnStart:IDisposable
	{
		/// <summary>
		/// Any exception, including a missing input folder from the constructor or a
		/// UserBreakException from cancellation, ends up in the catch below and is wrapped and
		/// reported instead of reaching the caller.
		/// </summary>
		public static async Task LaunchFromMainWindowStartupInBackground(System.Windows.Window dentalCADWindow, IReadOnlyList<System.Windows.FrameworkElement> asyncAwaitHelperInMainWindowDisableTheseControlsWhileRunning)
		{
			try
			{
				using (var aw = new AsyncAwaitHelper(dentalCADWindow.Dispatcher) { DisableTheseControlsWhileRunning = asyncAwaitHelperInMainWindowDisableTheseControlsWhileRunning?.ToList() })
				{
					//Preconditions
					var inputFolder = DentalData.Config.ApplicationSettings.LoadSaveSceneCompatibilityTestingInputFolder;
					var outputFolder = DentalData.Config.ApplicationSettings.LoadSaveSceneCompatibilityTestingOutputFolder;
					var sceneVersion = DentalData.Config.ApplicationSettings.LoadSaveSceneCompatibilityTestingSaveVersion;

					using (var testInstance = new LoadSaveSceneCompatibilityTestingOnStart(inputFolder, outputFolder, sceneVersion))
					{
						// LogMessage is also called from thread-pool tasks during loading, so the
						// handler posts the hourglass text update to the window dispatcher with
						// BeginInvoke instead of touching the UI from the calling thread.
						testInstance.OnLogMessage += (sender, msg) =>
						{
							dentalCADWindow.Dispatcher.BeginInvoke(() =>
							{
								return aw.ChangeHourGlassText("LoadSaveSceneCompatibilityTestingOnStart: " + msg);
							}
							);
						};

						using (var setRun = aw.CreateTemporarySetRunning())
						{
							aw.ShowHourGlass(dentalCADWindow, true, "Running LoadSaveSceneCompatibilityTestingOnStart...", true);
							var res = await testInstance.DoLoadSaveSceneCompatibilityTestingOnStart(aw.WatchDog);
							aw.HideHourGlass();
							// Ends the running state before the modal result dialog is shown,
							// rather than waiting for the end of the using block.
							setRun.Dispose();

							//Display result
							var textBlock = new LongTextDialog("Load Save Scene Compatibility Testing finished: " + Environment.NewLine + res+Environment.NewLine+"Details: "+ (testInstance._logMessages?.ToString()));
							var lg = new DentalGUIHelper.DentalToolWindowBase(dentalCADWindow, textBlock, DentalConfig.ConfigBase.Translation["LoadSaveSceneCompatibilityTestingOnStart"]) { MinWidth = 800, MinHeight = 600, ResizeMode = ResizeMode.CanResizeWithGrip };
							lg.ShowDialog();
						}
					}
				}
			}
			catch (Exception e)
			{
				DentalConfig.ErrorReporting.HandleException(new Exception("LoadSaveSceneCompatibilityTesting", e));
			}
		}

		/// <summary>
		/// Collects every log line of the run; appends are locked because LogMessage runs on both
		/// the UI thread and pool threads.
		/// </summary>
		public StringBuilder _logMessages = new StringBuilder();

		/// <summary>
		/// Throws DirectoryNotFoundException when the input folder is missing or the output folder
		/// cannot be created. A null or whitespace output folder is replaced by a subfolder of the
		/// application TEMP folder, and cleanup is switched on for it.
		/// </summary>
		public LoadSaveSceneCompatibilityTestingOnStart(string inputFolder, string outputFolderOrNullForTemp, float saveSceneVersion)
		{
			if (!Directory.Exists(inputFolder))
			{
				throw new DirectoryNotFoundException("Input folder '" + inputFolder + "' does not exist.");
			}
			InputFolder = inputFolder;
			if (string.IsNullOrWhiteSpace(outputFolderOrNullForTemp))
			{
				outputFolderOrNullForTemp = Path.Combine(DentalData.Config.ApplicationSettings.TEMP, "LoadSaveSceneCompatibilityTestingOnStart");
				OutputFolderCleanAfterwards = true;
			}
			// Walks up from the output path and records each ancestor that does not exist yet,
			// deepest first; for "root\out\run" where only "root" exists, the list is
			// "root\out\run", then "root\out".
			var rootSegmentsCreatedHere = new List<string>();
			{
				var dirTmp = outputFolderOrNullForTemp;
				while (!string.IsNullOrEmpty(dirTmp) && !Directory.Exists(dirTmp))
				{
					rootSegmentsCreatedHere.Add(dirTmp);
					dirTmp = Path.GetDirectoryName(dirTmp);
				}
			}
			if (rootSegmentsCreatedHere.Count > 0)
			{
				try
				{
					Directory.CreateDirectory(outputFolderOrNullForTemp);
				}
				catch (Exception e)
				{
					throw new DirectoryNotFoundException("Output folder '" + outputFolderOrNullForTemp + "' does not exist and could not be created.", e);
				}
			}
			// Deletes the recorded directories longest path first, so children go before their
			// parents. Directory.Delete without the recursive flag only removes empty directories,
			// so one still holding files throws, the error is swallowed and the directory stays.
			_outputFolderCleanup = new DentalConfig.DisposableAction(() =>
			{
				// The flag is read when the cleanup runs, not when it is created, so changing
				// OutputFolderCleanAfterwards after construction still takes effect.
				if (!OutputFolderCleanAfterwards) { return; }
				foreach (var dirCreated in rootSegmentsCreatedHere.OrderByDescending(s => s.Length))
				{
					try
					{
						if (Directory.Exists(dirCreated))
						{
							Directory.Delete(dirCreated);
						}
					}
					catch { }
				}
			}, "LoadSaveSceneCompatibilityTestingOnStart.OutputFolder");
			OutputFolder = outputFolderOrNullForTemp;
			// A NaN, zero or negative version falls back to the application's SaveSceneVersion
			// setting.
			SaveSceneVersion = (float.IsNaN(saveSceneVersion) || saveSceneVersion <= 0f) ? DentalData.Config.ApplicationSettings.SaveSceneVersion : saveSceneVersion;
		}

		public string InputFolder { get; init; }
		public string OutputFolder { get; init; }
		/// <summary>
		/// Stays false for an explicitly given output folder unless a caller sets it, in which case
		/// saved files and created directories are kept.
		/// </summary>
		public bool OutputFolderCleanAfterwards { get; set; }

		public float SaveSceneVersion { get; init; }

		/// <summary>
		/// Disposed by Dispose; holds the removal of output directories created by the constructor.
		/// </summary>
		private DentalConfig.DisposableAction _outputFolderCleanup = null;

		/// <summary>
		/// Invoked synchronously on whatever thread calls LogMessage, including pool threads.
		/// </summary>
		public EventHandler<string> OnLogMessage = null;

		/// <summary>
		/// Appends under a lock, then notifies OnLogMessage and records a session event, in that
		/// order.
		/// </summary>
		public void LogMessage(string msg)
		{
			lock (_logMessages) { _logMessages.AppendLine(msg); }
			OnLogMessage?.Invoke(this, msg);
			DentalConfig.ErrorReporting.AddSessionEvent("LoadSaveSceneCompatibilityTestingOnStart: " + msg);
		}

		/// <summary>
		/// Returns a summary string or the no-files message. Cancellation is checked before each
		/// scene and throws UserBreakException out of the method; per-scene failures are counted
		/// and never abort the loop.
		/// </summary>
		public async Task<string> DoLoadSaveSceneCompatibilityTestingOnStart(DentalBaseDotNet.AsyncOperationWatchDog watchDog)
		{
			LogMessage("Starting for input folder: \"" + InputFolder + "\"");

			//File enumeration
			var sceneFiles0 = Directory.GetFiles(InputFolder, "*.dentalCAD", System.IO.SearchOption.AllDirectories);
			//These scene files are known to be broken and break this test because they can't be loaded with the version used for this testing.
			string[] sceneFilesToRemoveBecauseKnownToBeBroken = new[] {
			 "\\Feature-Tests\\SceneFiles\\DeserializationCrashWithMember",
			 };
			// A file is skipped when its full path contains any listed fragment, compared
			// case-insensitively.
			var sceneFiles = sceneFiles0.Where(f => !sceneFilesToRemoveBecauseKnownToBeBroken.Any(b => f.Contains(b, StringComparison.InvariantCultureIgnoreCase))).ToArray();
			if (sceneFiles.Length < sceneFiles0.Length)
			{
				LogMessage($"Filtered out {sceneFiles0.Length - sceneFiles.Length} known-to-be-broken scene files from the test: {string.Join(", ", sceneFiles0.Where(s => !sceneFiles.Contains(s)))}");
			}
			// With no remaining files the method returns before setting any watchdog progress.
			if (!sceneFiles.Any())
			{
				string failedMsg = "Found no .dentalCAD input files in folder: " + InputFolder;
				LogMessage(failedMsg);
				return failedMsg;
			}
			LogMessage("Starting for output folder: \"" + OutputFolder + "\"");
			LogMessage($"Starting with SaveSceneVersion: \"{SaveSceneVersion}\"");
			var nScene = 0;
			var nScenesAll = sceneFiles.Count();
			var nSceneFailed = 0;
			var nSceneLoadingPassed = 0;
			var nSceneTestPassed = 0;

			// One main progress step per scene; ProgressMainStep is advanced after each scene
			// whether it passed or failed.
			watchDog.MainStepCount = (nScenesAll);
			watchDog.ProgressMainStep = (0);

			// Forces a full collection before the first load; the loop repeats this after each
			// scene's data has been disposed.
			GC.Collect();
			foreach (var filename in sceneFiles)
			{
				if (watchDog.CancellationPending) { throw new UserBreakException(); }
				// Counted before the try, so failed scenes are also included in the processed
				// count of the summary.
				nScene++;
				SceneFile sf = null;
				SceneFile sfSave = null;
				SceneFile sfLoadedBack = null;
				try
				{
					using (new DentalBaseDotNet.HourGlassHolder())
					{
						//Load from scene file
						var sfSize = new FileInfo(filename).Length;
						LogMessage($"Loading Scene {nScene} / {nScenesAll} : {filename} with size {sfSize}Bytes");
						// Deserialization runs on a pool thread; the LogMessage inside it
						// therefore also runs off the UI thread.
						sf = await Task.Run(() => { var r = SceneFile.Deserialize(filename); LogMessage($"Loading Scene Task returning {nScene} / {nScenesAll} : {filename} with size {sfSize}Bytes"); return r; });
						// This check lies inside the per-scene try, so a cancellation seen here is
						// caught below and counted as a failed scene; the check at the top of the
						// next iteration then ends the run.
						if (watchDog.CancellationPending) { throw new UserBreakException(); }

						//Check data
						if (sf == null) { throw new Exception("sf=null"); }
						// A loaded scene must have a jaw with at least one part and a scene with
						// at least one ViewerObject that has triangles; the reloaded file faces
						// the same checks.
						if (sf._jaw == null) { throw new Exception("jaw=null"); }
						if (sf._scene == null) { throw new Exception("_scene=null"); }
						if (!(sf._scene.ViewerObjects.Any(vo => vo.TriangleCount > 0))) { throw new Exception("scene has no ViewerObjects with Triangles"); }
						if (!(sf._jaw.AllParts.Any())) { throw new Exception("jaw has no parts"); }
						// Counts scenes that passed the load checks, even if saving, reloading or
						// comparing fails later.
						nSceneLoadingPassed++;

						LogMessage($"Loading Scene done {nScene} / {nScenesAll} : {filename} with size {sfSize}Bytes which had SaveSceneVersion={sf._scene.SerializationLastLoadFileFormatVersion}");

						//Save to same folder structure in Output folder
						var filenameOut = filename;
						// Turns the input path into a path relative to InputFolder, so the output
						// mirrors the input tree under OutputFolder.
						if (!DentalConfig.ConfigBase.MakePathRelativeTo(ref filenameOut, InputFolder)) { throw new Exception("MakePathRelativeTo failed"); }
						filenameOut = Path.Combine(OutputFolder, filenameOut);
						// A true result here aborts the scene; by the exception message, this
						// guards against an output path that falls inside InputFolder.
						if (DentalConfig.ConfigBase.MakePathRelativeTo(ref filenameOut, InputFolder)) { throw new Exception("MakePathRelativeTo of Output Folder is wrongly inside InputFolder !!"); }
						LogMessage($"Saving scene {nScene} / {nScenesAll} : {filename} to {filenameOut}");
						var dirOut = Path.GetDirectoryName(filenameOut);
						var dirTmp = dirOut;
						// Same missing-ancestor tracking as in the constructor, done per scene for
						// the output file's directory.
						var dirSegmentsCreatedHere = new List<string>();
						{
							while (!string.IsNullOrEmpty(dirTmp) && !Directory.Exists(dirTmp))
							{
								dirSegmentsCreatedHere.Add(dirTmp);
								dirTmp = Path.GetDirectoryName(dirTmp);
							}
						}
						if (dirSegmentsCreatedHere.Count > 0)
						{
							Directory.CreateDirectory(dirOut);
						}
						// When a scene fails, its output file is left in place, so the
						// non-recursive deletes of its directories fail silently and the
						// directories remain.
						using (var dirCleanup = new DentalConfig.DisposableAction(() =>
						{
							if (!OutputFolderCleanAfterwards) { return; }
							foreach (var dirCreated in dirSegmentsCreatedHere.OrderByDescending(s => s.Length))
							{
								try
								{
									if (Directory.Exists(dirCreated))
									{
										Directory.Delete(dirCreated);
									}
								}
								catch { }
							}
						}, "LoadSaveSceneCompatibilityTestingOnStart.PerSceneOutputDir"))
						{
							// Removes a file from an earlier run, so the size check below measures
							// only this save.
							if (File.Exists(filenameOut))
							{
								File.Delete(filenameOut);
							}

							// Wraps the loaded scene's _scene and _jaw objects in a new SceneFile,
							// so the save writes the data as it was loaded.
							sfSave = new SceneFile(sf._scene, sf._jaw, "DentalCADAppLoadSaveSceneCompatibilityTestingOnStart");
							await Task.Run(() =>
							{
								sfSave.Serialize(filenameOut, SaveSceneVersion);
							});
							// An empty file fails the scene. The logged percentage is saved size
							// over original size: 850000 saved from 1000000 loaded logs 85%.
							var sfSaveSize = new FileInfo(filenameOut).Length;
							if (sfSaveSize == 0) { throw new Exception("Saved file size is 0 Bytes"); }
							LogMessage($"Saved scene {nScene} / {nScenesAll} : {filename} to {filenameOut} now with SaveSceneVersion={SaveSceneVersion} resulted in size {sfSaveSize} Bytes which is {Math.Round(100.0 * sfSaveSize / sfSize, 2)}%");

							//Load back from output file
							LogMessage($"Loading back saved scene {nScene} / {nScenesAll} : {filename} from {filenameOut}");
							// Reloads from the file just written, on a pool thread like the first
							// load.
							sfLoadedBack = await Task.Run(() => { return SceneFile.Deserialize(filenameOut); });
							//Check data
							if (sfLoadedBack == null) { throw new Exception("sf=null"); }
							if (sfLoadedBack._jaw == null) { throw new Exception("jaw=null"); }
							if (sfLoadedBack._scene == null) { throw new Exception("_scene=null"); }
							if (!(sfLoadedBack._scene.ViewerObjects.Any(vo => vo.TriangleCount > 0))) { throw new Exception("scene has no ViewerObjects with Triangles"); }
							if (!(sfLoadedBack._jaw.AllParts.Any())) { throw new Exception("jaw has no parts"); }

							LogMessage($"Loaded back saved scene {nScene} / {nScenesAll} : {filename} from {filenameOut} which had SaveSceneVersion={sfLoadedBack._scene.SerializationLastLoadFileFormatVersion}");

							//Compare data as far as we can get it correct
							LogMessage($"Comparing original scene and loaded scene {nScene} / {nScenesAll} : {filename} from {filenameOut}");
							// CompareSceneFile throws on any mismatch itself; its message and
							// inner exceptions reach the log through the catch below.
							if (!CompareSceneFile(sf, sfLoadedBack)) { throw new Exception("CompareSceneFile failed"); }
							LogMessage($"Comparing succeeded for original scene and loaded scene {nScene} / {nScenesAll} : {filename} from {filenameOut}");

							//Delete result testing file
							if (OutputFolderCleanAfterwards) { File.Delete(filenameOut); }

							// Counts only scenes that completed load, save, reload and comparison.
							nSceneTestPassed++;
						}
					}
				}
				catch (Exception e)
				{
					// Logs the full exception text, including inner exceptions such as the
					// ViewerObject index wrapped by CompareScene.
					LogMessage($"Error: Failed to test scene file {nScene} / {nScenesAll} \"{filename}\". Exception: {e}");
					nSceneFailed++;
				}
				finally
				{
					// Each of the three SceneFiles is disposed in its own try, so a failure in one
					// does not skip the others; errors are reported, not rethrown.
					if (sf != null)
					{
						try { sf.DisposeAndDiscardEverythingIncludingLoadedData(); sf = null; } catch (Exception e) { DentalConfig.ErrorReporting.HandleException(e); }
					}
					if (sfLoadedBack != null)
					{
						try { sfLoadedBack.DisposeAndDiscardEverythingIncludingLoadedData(); sfLoadedBack = null; } catch (Exception e) { DentalConfig.ErrorReporting.HandleException(e); }
					}
					if (sfSave != null)
					{
						try { sfSave.DisposeAndDiscardEverythingIncludingLoadedData(); sfSave = null; } catch (Exception e) { DentalConfig.ErrorReporting.HandleException(e); }
					}
				}
				GC.Collect();

				watchDog.ProgressMainStep = (nScene);

				sf = null;
				sfLoadedBack = null;
			}

			// For 10 scenes with 9 passing loading, 8 passing all steps and 2 failing, the line
			// reads "10 / 10 processed where 9 passed loading and 8 passed testing and 2 failed."
			string res = $"Finished for input folder: \"{InputFolder}\" with {nScene} / {nScenesAll} processed where {nSceneLoadingPassed} passed loading and {nSceneTestPassed} passed testing and {nSceneFailed} failed.";
			LogMessage(res);
			return res;
		}

		/// <summary>
		/// Compares the jaws first, then the scenes; returns true only when neither comparison
		/// throws.
		/// </summary>
		public static bool CompareSceneFile(SceneFile sf1, SceneFile sf2)
		{
			if (!CompareJaw(sf1._jaw, sf2._jaw)) { throw new Exception("CompareJaw failed"); }
			if (!CompareScene(sf1._scene, sf2._scene)) { throw new Exception("CompareScene failed"); }

			return true;
		}

		/// <summary>
		/// Teeth and their parts are matched by list index, so a reordered but otherwise equal list
		/// fails. Only the count of AllParts is compared.
		/// </summary>
		public static bool CompareJaw(Jaw jaw1, Jaw jaw2)
		{
			if (jaw1 == null || jaw2 == null) { throw new Exception("Jaw null"); }

			if (jaw1.AllParts.Count != jaw2.AllParts.Count) { throw new Exception("jaw part count does not match"); }
			if (jaw1.Teeth.Count != jaw2.Teeth.Count) { throw new Exception("jaw tooth count does not match"); }
			for (int iT = 0; iT < jaw1.Teeth.Count; iT++)
			{
				Tooth t11 = jaw1.Teeth[iT];
				Tooth t22 = jaw2.Teeth[iT];

				if (t11.ToothNumber != t22.ToothNumber) { throw new Exception("Tooth Number mismatch: " + t11.ToothNumber.ToString()); }
				if (t11.ReconstructionType != t22.ReconstructionType) { throw new Exception("Tooth ReconstructionType mismatch in tooth: " + t11.ToothNumber.ToString()); }
				List<ToothPart> tps1 = t11.Parts;
				List<ToothPart> tps2 = t22.Parts;
				if (tps1.Count != tps2.Count) { throw new Exception("Tooth parts count mismatch in tooth: " + t11.ToothNumber.ToString()); }
				for (int iTp = 0; iTp < tps1.Count; iTp++)
				{
					ToothPart tp1 = tps1[iTp];
					ToothPart tp2 = tps2[iTp];
					if (tp1.ViewerObjectID != tp2.ViewerObjectID) { throw new Exception($"Tooth part ViewerObjectId mismatch in tooth {t11.ToothNumber}: " + tp1.ViewerObjectID.ToString()); }
					if (tp1.NameShort != tp2.NameShort) { throw new Exception($"Tooth part name mismatch in tooth {t11.ToothNumber}: " + tp1.NameShort); }
					if (tp1.PartType != tp2.PartType) { throw new Exception($"Tooth part type mismatch in tooth {t11.ToothNumber}: " + tp1.NameShort); }
					Scene sc1 = tp1.Scene;
					Scene sc2 = tp2.Scene;
					if (tp1.IsAddedToViewer != tp2.IsAddedToViewer) { throw new Exception($"Tooth part isAddedToViewer in tooth {t11.ToothNumber}: " + tp1.NameShort); }
					// Parts not added to the viewer are compared as ViewerObjects here; parts with
					// IsAddedToViewer true get no geometry check in this method.
					if (tp1.IsAddedToViewer == false)//Some sanity checks that we can do in this case
					{
						// Takes the lower of the two loaded file versions, with a missing version
						// counted as 0. For 1.5 and 2 the result is 1.5, which skips the version-2
						// texture blob check in CompareViewerObject.
						var fileVerMin = Math.Min(sc1.SerializationLastLoadFileFormatVersion ?? 0f, sc2.SerializationLastLoadFileFormatVersion ?? 0f);
						if (!CompareViewerObject(tp1, tp2, fileVerMin)) { throw new Exception($"Tooth part CompareViewerObject failed which was executed because isAddedToViewer=false in tooth {t11.ToothNumber}: " + tp1.NameShort); }
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Compares ViewerObjects pairwise by index, so both scenes must list them in the same
		/// order.
		/// </summary>
		public static bool CompareScene(Scene s1, Scene s2)
		{
			if (s1 == null || s2 == null) { throw new Exception("Scene null"); }

			List<ViewerObject> vos1 = s1.ViewerObjects;
			List<ViewerObject> vos2 = s2.ViewerObjects;
			if (vos1.Count != vos2.Count) { throw new Exception("scene ViewerObject count does not match"); }
			var fileVerMin = Math.Min(s1.SerializationLastLoadFileFormatVersion ?? 0f, s2.SerializationLastLoadFileFormatVersion ?? 0f);
			for (int i = 0; i < vos1.Count; i++)
			{
				try
				{
					if (!CompareViewerObject(vos1[i], vos2[i], fileVerMin)) { throw new Exception("ViewerObject " + i.ToString() + " does not match"); }
				}
				catch (Exception e)
				{
					// Rethrows with the index, ID and name of the first object, keeping the
					// original exception as inner exception.
					throw new Exception("ViewerObject " + i.ToString() + " does not match for ViewerObjectId=" + vos1[i].ViewerObjectID.ToString() + " name: " + vos1?[i]?.Name, e);
				}
			}

			return true;
		}

		/// <summary>
		/// Checks in order: disposal state, ID, counts, matrix, center, color, opacity, visibility,
		/// vertices, name, area, textures and metadata; the first difference throws.
		/// </summary>
		public static bool CompareViewerObject(ViewerObject vo1, ViewerObject vo2, float loadSaveSceneVersion)
		{
			if (vo1 == null || vo2 == null) { throw new Exception("ViewerObject null"); }
			if (vo1.IsDisposedViewerObject != vo2.IsDisposedViewerObject) { throw new Exception("ViewerObject IsDisposedViewerObject does not match"); }
			// When both objects are disposed they count as equal without any further check.
			if (vo1.IsDisposedViewerObject) { return true; }

			// Differing IDs are accepted only when both objects have no triangles and no vertices
			// and are of the same runtime type.
			if (vo1.ViewerObjectID != vo2.ViewerObjectID)
			{
				//Check if both are empty, then just check type
				if (vo1.TriangleCount == 0 && vo1.VertexCount == 0 && vo2.TriangleCount == 0 && vo2.VertexCount == 0)
				{
					if (vo1.GetType() != vo2.GetType()) { 
						throw new Exception("Empty ViewerObject case where types do not match. This does not neccesarily need to be wrong because it could be a ViewerObject that has been generated in OnDeserialized event but it needs to be checked here and a special case must be added e.g. for the order of all objects that are affected");  }
					return true;
				}
				throw new Exception("ViewerObjectId Mismatch");
			}
			if (vo1.TriangleCount != vo2.TriangleCount) { throw new Exception("ViewerObject TriangleCount does not match"); }
			if (vo1.VertexCount != vo2.VertexCount) { throw new Exception("ViewerObject VertexCount does not match"); }
			// Matrix, center, vertex positions and texture coordinates use the single-precision
			// near-equality check; colors, opacity and visibility must be exactly equal.
			if (!vo1.MatrixToWorld.isAlmostEqual_SinglePrecision(vo2.MatrixToWorld)) { throw new Exception("ViewerObject Matrix mismatch"); }
			if (!vo1.GetCenter().isAlmostEqual_SinglePrecision(vo2.GetCenter())) { throw new Exception("ViewerObject Center mismatch"); }
			if (vo1.ColorDiffuse != vo2.ColorDiffuse) { throw new Exception("ViewerObject ColorDiffuse does not match"); }
			if (vo1.Opacity != vo2.Opacity) { throw new Exception("ViewerObject Opacity does not match"); }
			if (vo1.Visible != vo2.Visible) { throw new Exception("ViewerObject Visibility does not match"); }

			// Vertex positions are compared element by element; vertex colors are read per vertex
			// index only when both objects report the 2D-texture-like coloring.
			if (vo1.VertexCount > 0)
			{
				var vps1 = vo1.GetVertexPositions();
				var vps2 = vo2.GetVertexPositions();
				if (vps1.Length != vps2.Length) { throw new Exception("ViewerObject VertexPosition array length does not match"); }
				for (int i = 0; i < vps1.Length; i++)
				{
					if (!vps1[i].isAlmostEqual_SinglePrecision(vps2[i])) { throw new Exception("ViewerObject VertexPosition does not match in index " + i.ToString()); }
				}
				if (vo1.HasVertexColoringLike2DTexture != vo2.HasVertexColoringLike2DTexture) { throw new Exception("ViewerObject HasVertexColoringLike2DTexture does not match"); }
				if (vo1.HasVertexColoringLike2DTexture)
				{
					for (int i = 0; i < vps1.Length; i++)
					{
						var vc1 = vo1.GetVertexColor(i);
						var vc2 = vo2.GetVertexColor(i);
						if (vc1 != vc2) { throw new Exception("ViewerObject VertexColor does not match in index " + i.ToString()); }
					}
				}
			}

			if (!string.Equals(vo1.NameShort, vo2.NameShort)) { throw new Exception("ViewerObject NameShort does not match"); }

			// A NaN area counts as 0, so two NaN areas match. The tolerance is absolute: 12.34567
			// against 12.34570 differs by 0.00003 and passes.
			if (vo1.TriangleCount > 0)
			{
				//Get data with less memory footprint than full surface copy
				double surface1 = vo1.CalculateTriangleArea();
				double surface2 = vo2.CalculateTriangleArea();
				if (Double.IsNaN(surface1)) { surface1 = 0.0f; }
				if (Double.IsNaN(surface2)) { surface2 = 0.0f; }
				if (Math.Abs(surface1 - surface2) > 0.0001) { throw new Exception("Surface Mismatch"); }

				//Texture Data
				if (vo1.MaxTextures != vo2.MaxTextures) { throw new Exception("ViewerObject MaxTextures does not match"); }
				// Texture slots are compared one by one; a slot that is null on both sides
				// matches.
				for (int i = 0; i < vo1.MaxTextures; i++)
				{
					var tex1 = vo1.GetTexture(i);
					var tex2 = vo2.GetTexture(i);
					if (tex1 == null)
					{
						if (tex2 != null)
						{
							throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (tex1 is null, tex2 is not null)");
						}
					}
					else
					{
						if (tex1.Dimension != tex2.Dimension || tex1.Width != tex2.Width || tex1.Height != tex2.Height)
						{
							throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (dimension or size mismatch)");
						}
						else
						//Now let's compare some details
						{
							//First TextureCoords
							if (tex1.Dimension == 2 && tex1.Width > 0 && tex2.Width > 0)
							{
								// Texture coordinates, bitmaps and original blobs are only
								// compared for 2D textures with a width greater than zero on both
								// sides.
								int tcCnt = vo1.VertexCount;
								for (int iTc = 0; iTc < tcCnt; iTc++)
								{
									var tc1 = vo1.GetTextureCoord(iTc, i);
									var tc2 = vo2.GetTextureCoord(iTc, i);
									// A NaN or infinite coordinate must be NaN or infinite on the
									// other side too; finite coordinates must be nearly equal.
									if (tc1.isNaN_Or_Infinity)
									{
										if (!tc2.isNaN_Or_Infinity) { throw new Exception("ViewerObject TextureCoord does not match in index " + i.ToString() + " (tex1 is NaN/Infinity, tex2 is not)"); }
									}
									else
									{
										if (tc2.isNaN_Or_Infinity) { throw new Exception("ViewerObject TextureCoord does not match in index " + i.ToString() + " (tex2 is NaN/Infinity, tex1 is not)"); }
										if (!tc1.isAlmostEqual_SinglePrecision(tc2))
										{
											throw new Exception("ViewerObject TextureCoord does not match in index " + i.ToString());
										}
									}
								}

								// The using declarations dispose both bitmaps at the end of this
								// 2D block, after the pixel and blob checks.
								using var texBmp1 = tex1.SaveToBitmap();
								using var texBmp2 = tex2.SaveToBitmap();

								//Then see if both regenerate the same texture
								var tex1BmpIsBad = texBmp1 == null || texBmp1.Width == 0 || texBmp1.Height == 0;
								var tex2BmpIsBad = texBmp2 == null || texBmp2.Width == 0 || texBmp2.Height == 0;
								if (tex1BmpIsBad)
								{
									if (!tex2BmpIsBad)
									{
										throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (tex1 bitmap is bad, tex2 bitmap is not bad)");
									}
								}
								else
								{
									if (tex2BmpIsBad)
									{
										throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (tex1 bitmap is not bad, tex2 bitmap is bad)");
									}
									else
									{
										//https://stackoverflow.com/questions/6470409/how-to-pixel-comparison-of-2-images-in-c-sharp
										var r = new Rectangle(0, 0, texBmp1.Width, texBmp1.Height);

										// The lock rectangle comes from the first bitmap's size.
										// Both are locked as 32bpp ARGB, so every pixel is 4 bytes
										// whatever format the bitmap stores.
										var bmpData1 = texBmp1.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
										var bmpData2 = texBmp2.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb); 

										try
										{
											// Math.Abs makes the stride positive when rows are
											// stored bottom-up; differing strides fail before any
											// bytes are copied.
											int stride = Math.Abs(bmpData1.Stride);
											if (stride != Math.Abs(bmpData2.Stride))
												throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (bitmap stride mismatch)");

											// Byte count including row padding: a stride of 400
											// with a height of 50 gives 20000 bytes.
											int bytes = stride * r.Height;
											// Rented arrays may be longer than requested; only the
											// first bytes entries are filled and read, and both
											// arrays go back to the pool in the finally.
											byte[] buf1 = ArrayPool<byte>.Shared.Rent(bytes);
											byte[] buf2 = ArrayPool<byte>.Shared.Rent(bytes);
											try
											{
												Marshal.Copy(bmpData1.Scan0, buf1, 0, bytes);
												Marshal.Copy(bmpData2.Scan0, buf2, 0, bytes);

												// Row length without padding: a width of 3 gives 12
												// bytes, so padding bytes up to the stride are never
												// compared. Whole rows are compared first, and only
												// a differing row is scanned pixel by pixel to find
												// the first mismatch.
												int rowBytes = r.Width * 4;
												for (int y = 0; y < r.Height; y++)
												{
													int offset = y * stride;
													if (!buf1.AsSpan(offset, rowBytes).SequenceEqual(buf2.AsSpan(offset, rowBytes)))
													{
														for (int x = 0; x < r.Width; x++)
														{
															int p = offset + x * 4;
															if (buf1[p] != buf2[p] || buf1[p + 1] != buf2[p + 1] ||
																buf1[p + 2] != buf2[p + 2] || buf1[p + 3] != buf2[p + 3])
															{
																throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (bitmap pixel mismatch at x=" + x.ToString() + ", y=" + y.ToString() + ")");
															}
														}
													}
												}
											}
											finally
											{
												ArrayPool<byte>.Shared.Return(buf1);
												ArrayPool<byte>.Shared.Return(buf2);
											}
										}
										finally
										{
											// Unlocked in a finally, so the bitmaps are released
											// even when a stride or pixel mismatch throws.
											texBmp1.UnlockBits(bmpData1);
											texBmp2.UnlockBits(bmpData2);
										}
									}
								}

								// The original extension and data blob must match byte for byte
								// only when both files were loaded at version 2 or higher.
								if (loadSaveSceneVersion >= 2)
								{
									//Texture OriginalFileContent check
									if (!string.Equals(tex1.OriginalFileExtension, tex2.OriginalFileExtension))
									{
										throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (OriginalFileExtension mismatch)");
									}
									var blob1 = tex1.OriginalDataBlob;
									var blob2 = tex2.OriginalDataBlob;
									if (blob1.Length != blob2.Length)
									{
										throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (OriginalDataBlob length mismatch)");
									}
									if (!blob1.Span.SequenceEqual(blob2.Span))
									{
										throw new Exception("ViewerObject Texture " + i.ToString() + " does not match (OriginalDataBlob content mismatch)");
									}
								}
							}

						}
					}
				}
			}


			//Compare Metadata
			var dicMetaData1 = vo1.GetMeshDataAsStrings()?.OrderBy(x => x.Key)?.ToList();
			// Both metadata lists are sorted by key, so entries are compared by sorted position.
			// An empty list on one side requires an empty list on the other.
			var dicMetaData2 = vo2.GetMeshDataAsStrings()?.OrderBy(x => x.Key)?.ToList();
			if (dicMetaData1.IsNullOrEmpty())
			{
				if (!dicMetaData2.IsNullOrEmpty()) { throw new Exception("ViewerObject MetaDataKeys missing on side 1"); }
			}
			else
			{
				if (dicMetaData2.IsNullOrEmpty()) { throw new Exception("ViewerObject MetaDataKeys missing on side 2"); }
				if (dicMetaData1.Count != dicMetaData2.Count) { throw new Exception("ViewerObject MetaDataKeyCount mismatch"); }
				for (int iMd = 0; iMd < dicMetaData1.Count; iMd++)
				{
					string key1 = dicMetaData1[iMd].Key;
					string key2 = dicMetaData2[iMd].Key;
					if (key1 != key2) { throw new Exception("ViewerObject MetaData Key mismatch"); }

					string value1 = dicMetaData1[iMd].Value;
					string value2 = dicMetaData2[iMd].Value;
					if (value1 != value2) { throw new Exception("ViewerObject MetaData Value mismatch"); }
				}
			}

			return true;
		}

		/// <summary>
		/// Runs the output folder cleanup and clears the reference, so a second Dispose does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			_outputFolderCleanup?.Dispose(); _outputFolderCleanup = null;
		}
	}
}
