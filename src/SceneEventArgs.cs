/*
 * Delegate signatures for scene-related events: adapting a scene stream on read or write, tool
 * window closing, visibility view initialization, registration finish and state changes,
 * auto-imported files, tooth selection checks and saving the main scene to a file.
 */
using DentalBaseDotNet;
using DentalData;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DentalHelperLib;

/// <summary>
/// requestedVersion and flags are passed by ref so the handler can change them, and it returns the
/// stream to use.
/// </summary>
public delegate Stream OnAdaptSceneStreamHandler(Stream fs, bool read, ref float requestedVersion, ref int flags);
public delegate void OnDentalToolWindowClosedDoneEventHandler(DentalToolWindow dtw, System.Windows.FrameworkElement controlOriginal);
public delegate void OnInitialize(ToothPartVisibilityView tpvv);
public delegate void OnRegistrationFinishedEventHandler(Registration3DToolSingleClick regTool, System.Collections.Generic.List<ViewerObject> currentFromParts, List<ViewerObject> currentToParts, bool? success, double error, Matrix4 resultMatrix);
public delegate void OnRegistrationStateChangedEventHandler(Registration3DToolSingleClick regTool, bool isRunning);
public delegate void OnAutoImporterFileEventHandler(List<AutoImporter.FoundFileInfo> foundFiles);
public delegate void ToothSelectionAllowedCheckEventHandler(ToothPart tp, bool ctrlPressed, bool shiftPressed, ref bool out_ignore);
public delegate Task<KeyValuePair<SaveSceneResult, string>> SaveMainSceneToFileHandler(string fileNameOrNullForSelection, SaveSceneFlags flags, bool useAwait);
