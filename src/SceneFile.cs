/*
 * Wraps a scene and its jaw, together with diagnostic metadata, into one binary-formatted object
 * that it writes to a stream or file and reads back. The constructor captures culture, build and
 * environment values plus the names of unknown construction parameters. Serialize clamps the
 * requested format version, lets the static OnAdaptSceneStream hook swap the stream, then writes
 * through a formatter built by CreateAndSetupBinaryFormatter, whose surrogate selector and binder
 * drop or rebind types. Saving by file name writes a temp file in the target folder and moves it
 * over the target. Deserialize runs the same path in reverse, then repairs teeth, remaps
 * construction parameters and, when off the UI thread, builds the Scene on the dispatcher through
 * a surrogate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using System.Windows.Threading;

using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.RenderEffectSettings;
using DentalData;
using static DentalData.Config;

using Application = System.Windows.Application;

namespace DentalHelperLib
{
    [Serializable]
    public partial class SceneFile
    {
        #region serialisation
        
        /// <summary>
        /// Marked field-NonSerialized so subscribers are never written into the scene file; a
        /// loaded object starts with no handlers.
        /// </summary>
        [field: NonSerialized]
        public event OnSceneFileSecurityTokenChangedEventHandler OnSceneFileSecurityTokenChanged;
        /// <summary>
        /// Raises the event with the jaw held by this object, or does nothing without subscribers.
        /// In the code here, handlers are only added by the constructor when a jaw part has one of
        /// the matched file extensions, and by the token's own constructor.
        /// </summary>
        public void InvokeOnSceneFileSecurityTokenChanged()
        {
            if (OnSceneFileSecurityTokenChanged != null)
            {
                OnSceneFileSecurityTokenChanged(_jaw);
            }
        }

        /// <summary>
        /// Handlers receive the jaw, not the scene file.
        /// </summary>
        public delegate void OnSceneFileSecurityTokenChangedEventHandler(Jaw jaw);

        /// <summary>
        /// Serializable marker the constructor creates when a jaw part file matches; it keeps the
        /// jaw and an isInit flag that SceneFile_OnSceneFileSecurityTokenChanged sets once the
        /// event is raised.
        /// </summary>
        [Serializable]
        public class SceneFileSecurityToken1
        {
            public Jaw jaw;
            /// <summary>
            /// Starts false and is set true only by SceneFile_OnSceneFileSecurityTokenChanged;
            /// because the token is a serialized field of SceneFile, the value is written with the
            /// file.
            /// </summary>
            public bool isInit = false;

            /// <summary>
            /// Subscribes to the owning object's event, so a token must be created with the
            /// SceneFile it belongs to.
            /// </summary>
            public SceneFileSecurityToken1(SceneFile sc, Jaw jaw)
            {
                this.jaw = jaw;
                sc.OnSceneFileSecurityTokenChanged += new OnSceneFileSecurityTokenChangedEventHandler(sc_OnSceneFileSecurityTokenChanged);
            }

            private void sc_OnSceneFileSecurityTokenChanged(Jaw jaw)
            {
            }
        }
        /// <summary>
        /// Null unless a jaw part matched the extension test in the constructor; a later matching
        /// part replaces the token made for an earlier one.
        /// </summary>
        private SceneFileSecurityToken1 _SceneFileSecurityToken1;

        /// <summary>
        /// Culture names of the writing process, stored as plain strings at construction and shown
        /// by ToString.
        /// </summary>
        public string _CultureInfoString;
        public string _CultureInfoUIString;
        public string _CultureInfoSystemString;
        /// <summary>
        /// Set to local time when the object is constructed, not when Serialize runs;
        /// Serialize(string) copies it to the jaw as the last save time.
        /// </summary>
        public DateTime _SaveDate;
        /// <summary>
        /// Set by Serialize(string) before the stream is written, so the stored value is the target
        /// file name, not the temp file that is actually written.
        /// </summary>
        public string _FileNameOnSave;
        /// <summary>
        /// Set only by Deserialize(string) after a successful load.
        /// </summary>
        public string _FileNameOnLoad;
        /// <summary>
        /// Written as an ordinary field, but OnSceneDeserialized replaces it with the scene's known
        /// viewer objects after a load; without a loaded scene it keeps whatever the stream held,
        /// possibly null, which is why DisposeAndDiscardEverythingIncludingLoadedData checks it for
        /// null.
        /// </summary>
        private List<ViewerObject> deserialisedViewerObjects = new List<ViewerObject>();
        public string _ProductName;
        /// <summary>
        /// Empty when the configured folder is the standard one, otherwise the configured path; see
        /// the constructor.
        /// </summary>
        public string ImplantLibDir;
        public string LibDir;
        
        /// <summary>
        /// Environment and build metadata filled in by the constructor. Binary deserialization does
        /// not run field initializers, so a file written without one of these fields yields null or
        /// zero on load, not the empty string given here.
        /// </summary>
        public string _Customer = "";
        public string _BuildInfo = ""; 
        public string _OSVersion = ""; 
        public ulong _DID;
        public int _CID;
        public bool _PPU;
        public int? _CIDBranding;
        /// <summary>
        /// These hold Base64 text of UTF-16 bytes, not plain text; see the constructor.
        /// </summary>
        public string _UN = "";
        public string _MN = "";
        public string _DN = "";
        public string _SD = "";
        /// <summary>
        /// Nullable, so a loaded file that lacks this field gives null rather than false.
        /// </summary>
        public bool? _TruSmileWasEnabledOnWrite;
        /// <summary>
        /// These three initializers run when the object is created, before the constructor body,
        /// and take their values from the build information of the writing process.
        /// </summary>
        public string _EngineBuildString = ErrorReporting.GetMetaData("EngineBuildString");
        public string _BuildSystemString = BuildInfo.BuildSystemString;
        public int _BuildNumberDay = BuildInfo.BuildNumberDay;
        public string _RuntimeVersion = "";
        public string _CommandLine = "";
        public string CurrentlyOpenedWizardProcessorType = "";
        public List<KeyValuePair<string, List<Tooth>>> CurrentlyOpenedControlHostDialogProcessorType = new List<KeyValuePair<string, List<Tooth>>>();
        /// <summary>
        /// Taken from error reporting in the constructor; Serialize appends its version request
        /// here too, so the request is stored inside the file, and
        /// CheckOrRecoverProjectFileOriginallyLoaded adds to the loaded list.
        /// </summary>
        public List<string> _SessionEventLog;
        public Dictionary<string, uint> _StatisticEvents;
        public bool? SmileDesignWasOpenDuringSceneSave;
        
        /// <summary>
        /// _jaw may be null, and the constructor and Deserialize then skip all jaw work; most
        /// methods also check _scene, though the constructor dereferences the scene argument
        /// directly.
        /// </summary>
        public Scene _scene;
        public Jaw _jaw;
        [NonSerialized]
        public StringBuilder UnknownConstructionParamTypeToNameMapDeserializationInfos;
        [NonSerialized]
        public string AfterLoadingDoHandleNewDentalBaseErrorsThatHappenedMeanwhile;
        /// <summary>
        /// Maps negative ConstructionParam values found on teeth at construction to their string
        /// names; null when none were seen, which Deserialize treats like an empty map.
        /// </summary>
        public Dictionary<int, string> UnknownConstructionParamTypeToNameMap = null;
        [NonSerialized]
        public bool? _PrecomputeAcceleratorsInBackgroundForJawAsyncIgnoreNextAsync;
        /// <summary>
        /// Set by Serialize to the clamped version before writing, so the file records the version
        /// it was written for; left unchanged when the clamped value is NaN or the scene is null.
        /// </summary>
        public float? RequestedSaveSceneVersion;
        /// <summary>
        /// Captured from the render effect provider just before writing and cleared by
        /// DisposeAndDiscardEverythingIncludingLoadedData.
        /// </summary>
        public Dictionary<int, RenderEffectSettings> SceneRenderEffectSettings;
        
        public TruSmileState _truSmileState;

        /// <summary>
        /// Gathers everything to be saved: runs garbage collection and pending error handling
        /// first, records culture, build and environment values, then scans the jaw. The scene
        /// argument must not be null, since SerializationProductInfo is set on it unconditionally;
        /// a null jaw skips both scans.
        /// </summary>
        public SceneFile(Scene scene, Jaw jaw, string ProductName)
        {
            Viewer.GarbageCollector();
            Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
            _scene = scene;
            _jaw = jaw;
            _ProductName = ProductName;
            _SaveDate = DateTime.Now;
            _CultureInfoString = CultureInfo.CurrentCulture.ToString();
            _CultureInfoUIString = CultureInfo.CurrentUICulture.ToString();
            _CultureInfoSystemString = CultureInfo.InstalledUICulture.ToString();
            _Customer = Viewer.Customer;
            _BuildInfo = Viewer.BuildInfo;
            _OSVersion = Environment.OSVersion.ToString();
            // Each of these four stores Base64 of the UTF-16 bytes; for example the name "ab"
            // becomes the bytes 61 00 62 00 and is stored as "YQBiAA==". The CommandLine property
            // reverses the same encoding for _CommandLine.
            _UN = Convert.ToBase64String(new UnicodeEncoding().GetBytes(Environment.UserName));
            _MN = Convert.ToBase64String(new UnicodeEncoding().GetBytes(Environment.MachineName));
            _DN = Convert.ToBase64String(new UnicodeEncoding().GetBytes(Environment.UserDomainName));
            _SD = Convert.ToBase64String(new UnicodeEncoding().GetBytes(Environment.SystemDirectory));
            _DID = Viewer.DiD;
            _CID = Viewer.CustomerID;
            _CIDBranding = Viewer.CustomerIDForBrandingPurposes;
            _PPU = Viewer.CustomerPPU;
            // An empty string stands for the standard folder, so only a non-standard path is
            // stored.
            ImplantLibDir = ApplicationSettings.ImplantLibDirIsStandardFolder ? "" : ApplicationSettings.ImplantLibDir;
            LibDir = ApplicationSettings.LibDirIsStandardFolder ? "" : ApplicationSettings.LibDir;
            _TruSmileWasEnabledOnWrite = RenderEffectProvider.TruSmileEnabled;
            _RuntimeVersion = Environment.Version.ToString();
            _CommandLine = Convert.ToBase64String(new UnicodeEncoding().GetBytes(Config.CommandLine));
            _StatisticEvents = ErrorReporting.GetStatisticEvents(true);
            _SessionEventLog = ErrorReporting.SessionEventLog;
            scene.SerializationProductInfo = ProductName;

            // First pass decides whether any part file qualifies for the token; parts with null or
            // blank file names are skipped.
            if (jaw != null)
            {
                foreach (ToothPart part in jaw.AllParts)
                {
                    string partFileName = part.FileName;
                    if (partFileName == null)
                    {
                        continue;
                    }
                    // Trimmed and then compared in lower invariant case, so " Part.SDFA " matches
                    // ".sdfa".
                    partFileName = partFileName.Trim();
                    if (partFileName == "")
                    {
                        continue;
                    }

                    // A .drmsdfa or .csdfa file qualifies for any part type. A plain .sdfa file
                    // qualifies for parts outside ImplantDecorators, or for the five listed
                    // implant part types even though they are decorators; any other decorator part
                    // with a .sdfa file does not.
                    if (partFileName.ToLowerInvariant().EndsWith(".drmsdfa")
                        || partFileName.ToLowerInvariant().EndsWith(".csdfa")
                        || (partFileName.ToLowerInvariant().EndsWith(".sdfa")
                            && (!ToothPartTypeCollection.ImplantDecorators.Contains(part.PartType)
                                || part.PartType == ToothPartType.ImplantAbutment
                                || part.PartType == ToothPartType.ImplantTiBase
                                || part.PartType == ToothPartType.ImplantScanBody
                                || part.PartType == ToothPartType.ImplantAnalog
                                || part.PartType == ToothPartType.ImplantScrew)))
                    {
                        // Subscribing here lets InvokeOnSceneFileSecurityTokenChanged reach
                        // SceneFile_OnSceneFileSecurityTokenChanged, which marks the token as
                        // initialised.
                        OnSceneFileSecurityTokenChanged += new OnSceneFileSecurityTokenChangedEventHandler(SceneFile_OnSceneFileSecurityTokenChanged);
                        _SceneFileSecurityToken1 = new SceneFileSecurityToken1(this, jaw);
                    }
                }

                // Second pass records the names of construction parameters with negative enum
                // values, so Deserialize can map them back by name when the numbers no longer
                // match.
                foreach (Tooth tooth in jaw.Teeth)
                {
                    foreach (ConstructionParam param in tooth.ConstructionParameters.Keys)
                    {
                        if ((int)param < 0)
                        {
                            if (UnknownConstructionParamTypeToNameMap == null)
                            {
                                UnknownConstructionParamTypeToNameMap = new Dictionary<int, string>();
                            }
                            // Indexer assignment, so a value seen on several teeth is stored once,
                            // with the name converted last.
                            UnknownConstructionParamTypeToNameMap[(int)param] = ProjectFileXML.Parameter.ConvertToString(param);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handler the constructor adds to its own event; marks the token initialised and does
        /// nothing when no token exists.
        /// </summary>
        private void SceneFile_OnSceneFileSecurityTokenChanged(Jaw jaw)
        {
            if (_SceneFileSecurityToken1 != null)
            {
                _SceneFileSecurityToken1.isInit = true;
            }
        }

        /// <summary>
        /// Writes this object to the given stream. In order: apply chunk size and temp file
        /// settings to the viewer, clamp the version, give the scene its minimum format version,
        /// let OnAdaptSceneStream swap the stream, optionally clean meshes, capture render
        /// settings, then serialize inside a lock, an hourglass and a benchmark. The finally block
        /// resets the scene's minimum version, disposes an adapted stream and raises the jaw's
        /// save-end event; the caller keeps ownership of in_fs.
        /// </summary>
        public void Serialize(Stream in_fs, float? CustomSaveSceneVersion = null)
        {
            Viewer.GarbageCollector();
            float requestedVersion = 0f;
            int flags = 0;
            bool serializationFailed = true;
            // Clamp order: cap by the configured maximum, cap by the highest format version the
            // viewer supports, raise to at least 1, then raise to the configured minimum. Example:
            // value 3.5, maximum 3.0, supported 2.5, minimum 2.0 gives 3.0, then 2.5, and 2.5
            // stays. A value of 0 skips both caps and becomes 1. NaN passes every test unchanged
            // and is then ignored below.
            float saveSceneVersion = CustomSaveSceneVersion.GetValueOrDefault(ApplicationSettings.SaveSceneVersion);

            // Zero or less leaves the viewer's current chunk size in place.
            if (ApplicationSettings.SaveSceneMaxChunkSizeMB > 0)
            {
                Viewer.SerializationMaxWriteChunkSizeMB = ApplicationSettings.SaveSceneMaxChunkSizeMB;
            }
            if (ApplicationSettings.SaveSceneUseTemporaryFile.HasValue)
            {
                Viewer.SerializationUseTemporaryFile = ApplicationSettings.SaveSceneUseTemporaryFile.Value;
            }
            // A maximum of 0 or less turns this cap off.
            if (ApplicationSettings.SaveSceneVersionMaxAllowed > 0f
                && saveSceneVersion > ApplicationSettings.SaveSceneVersionMaxAllowed)
            {
                saveSceneVersion = ApplicationSettings.SaveSceneVersionMaxAllowed;
            }
            if (saveSceneVersion > 0f
                && saveSceneVersion > Viewer.SerializationFileFormatVersionMaxSupported)
            {
                saveSceneVersion = Viewer.SerializationFileFormatVersionMaxSupported;
            }
            if (saveSceneVersion < 1f)
            {
                saveSceneVersion = 1f;
            }
            // The minimum applies only when it does not exceed the configured maximum, so with the
            // maximum turned off at 0 a positive minimum is ignored.
            if (saveSceneVersion < ApplicationSettings.SaveSceneVersionMinAllowed
                && ApplicationSettings.SaveSceneVersionMinAllowed <= ApplicationSettings.SaveSceneVersionMaxAllowed)
            {
                saveSceneVersion = ApplicationSettings.SaveSceneVersionMinAllowed;
            }

            // Only a usable version is pushed to the scene and recorded, and nothing is recorded
            // without a scene.
            if (!float.IsNaN(saveSceneVersion) && saveSceneVersion > 0f && _scene != null)
            {
                _scene.SerializationNextFileFormatMinVersion = saveSceneVersion;
                RequestedSaveSceneVersion = saveSceneVersion;
                ErrorReporting.AddSessionEvent("SaveSceneRequestSaveSceneVersion(" + saveSceneVersion.ToString(CultureInfo.InvariantCulture) + ")");
                if (_SessionEventLog != null)
                {
                    _SessionEventLog.Add("SaveSceneRequestSaveSceneVersion(" + saveSceneVersion.ToString(CultureInfo.InvariantCulture) + ")");
                }
            }

            // Versions above 1.1 set bit 1 of flags and pass the version to the stream hook;
            // otherwise the hook sees version 0 and flags 0. If this call recorded nothing, the
            // value tested is whatever the field already held.
            if (RequestedSaveSceneVersion.GetValueOrDefault(0f) > 1.1)
            {
                flags |= 1;
                requestedVersion = RequestedSaveSceneVersion.Value;
            }

            // A handler may return another stream, for example one that transforms the bytes; that
            // stream is disposed in finally, the caller's never is. A null result stops the save
            // before anything is written.
            var fs = AdaptSceneStream(in_fs, false, ref requestedVersion, ref flags);
            if (fs == null)
            {
                throw new Exception("Invalid File Stream!");
            }

            // Optional clean-up pass before writing; null and disposed viewer objects are skipped.
            if (ApplicationSettings.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogBeforeSaveScene
                && _scene != null)
            {
                foreach (ViewerObject vo in _scene.ViewerObjects)
                {
                    if (vo != null && !vo.IsDisposedViewerObject)
                    {
                        vo.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog();
                    }
                }
            }

            // Captured before the try so the render settings become part of the written object.
            SceneRenderEffectSettings = RenderEffectProvider.GetRenderEffectSettingsForSerialization(_scene);
            // The same instance is passed to the jaw's save-start and save-end handlers.
            EventArgs saveSceneEventArgs = new EventArgs();
            try
            {
                bool asyncSceneDeserializationWithSurrogateCopy;
                DeserializeSceneAsyncSurrogate surrogate;
                try
                {
                    // The jaw's save-start handler runs inside the lock, hourglass and benchmark
                    // scopes, and these are disposed in reverse order whether writing succeeds or
                    // fails.
                    using (new DistanceToAntagonistVisualizationLock(true))
                    {
                        using (var hourglass = new HourGlassHolder())
                        {
                            using (var bench = new BenchmarkToken("Scene Serialize"))
                            {
                                if (_jaw != null)
                                {
                                    _jaw.OnSaveSceneStartInvokeEventHandler(this, saveSceneEventArgs);
                                }
                                CreateAndSetupBinaryFormatter(true, out asyncSceneDeserializationWithSurrogateCopy, out surrogate).SerializeNoWarn<SceneFile>(fs, this);
                                // Set only after the formatter returns, so an exception thrown
                                // while disposing the lock, hourglass or benchmark finds it false
                                // and skips the memory retry below.
                                serializationFailed = false;
                            }
                        }
                    }
                }
                catch (IOException exc)
                {
                    // File-system and access errors are only traced and rethrown; they skip error
                    // reporting and the memory retry.
                    Trace.WriteLine("SaveSceneIOExceptionOccured: " + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                    throw;
                }
                catch (UnauthorizedAccessException exc)
                {
                    Trace.WriteLine("SaveSceneIOExceptionOccured: " + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                    throw;
                }
                catch (Exception exc)
                {
                    // Any other failure is reported, then retried once if it looks memory related
                    // and freeing memory helped.
                    ErrorReporting.HandleException(exc, false);
                    if (serializationFailed)
                    {
                        // Memory related means an OutOfMemoryException, or any exception whose
                        // ToString text, inner exceptions included, contains "memory" in any case.
                        if (exc is OutOfMemoryException
                            || exc.ToString().ToLowerInvariant().Contains("memory"))
                        {
                            // Frees passive deformation data and mesh accelerators per object; an
                            // object that throws is skipped, and memoryFreed becomes true if any
                            // call reports freeing something.
                            bool memoryFreed = false;
                            if (_scene != null)
                            {
                                foreach (ViewerObject vo in _scene.ViewerObjects)
                                {
                                    if (!vo.IsDisposedViewerObject)
                                    {
                                        try
                                        {
                                            memoryFreed |= vo.FreeformDestroyPassiveDeformationInformation(false);
                                            memoryFreed |= vo.DestroyMeshAccelerators();
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }

                            // The single retry rewinds and truncates the stream so no partial
                            // output remains, serializes again and returns; a failure in the retry
                            // propagates with no further attempt, and the finally block still runs
                            // in both cases.
                            if (memoryFreed)
                            {
                                using (var hourglass = new HourGlassHolder())
                                {
                                    fs.Seek(0, SeekOrigin.Begin);
                                    fs.SetLength(0);
                                    CreateAndSetupBinaryFormatter(true, out asyncSceneDeserializationWithSurrogateCopy, out surrogate).SerializeNoWarn<SceneFile>(fs, this);
                                    return;
                                }
                            }
                        }
                    }
                    // Rethrows the original exception when no retry was made.
                    throw;
                }
            }
            finally
            {
                // This block runs after success, after a successful retry and after failure alike.
                Viewer.GarbageCollector();
                if (fs != null && fs != in_fs)
                {
                    fs.Dispose();
                }
                if (_scene != null)
                {
                    // Cleared so the minimum version requested for this save does not stay set on
                    // the scene afterwards.
                    _scene.SerializationNextFileFormatMinVersion = null;
                }
                if (_jaw != null)
                {
                    _jaw.OnSaveSceneEndInvokeEventHandler(this, saveSceneEventArgs);
                }
            }
        }

        /// <summary>
        /// Saves with the configured format version.
        /// </summary>
        public void Serialize(string fileName)
        {
            Serialize(fileName, null);
        }

        /// <summary>
        /// Saves through a temp file in the target folder, then replaces or moves it onto fileName
        /// with retries for sharing violations. On any failure the temp file is deleted, errors
        /// from that delete are ignored, and the original exception is rethrown; the target file is
        /// touched only by the final move.
        /// </summary>
        public void Serialize(string fileName, float? CustomSaveSceneVersion)
        {
            string tempFileName = null;
            try
            {
                string directory = Path.GetDirectoryName(fileName);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                // The temp name is "~" plus the target's base name, "-", a timestamp and ".tmp",
                // placed next to the target. A fileName whose directory resolves to null, such as
                // a root path, makes Path.Combine throw, and the catch wraps that error.
                string tempName = string.Format("~{0}-{1}.tmp", fileNameWithoutExtension, DateTime.Now.ToString("yyyyMMddHHssfff", CultureInfo.InvariantCulture));
                tempFileName = Path.Combine(directory, tempName);
            }
            catch (Exception exc)
            {
                throw new Exception("temp file name generation failed.", exc);
            }

            try
            {
                Trace.WriteLine("SceneFile.SerializeToTempFile(File=\"" + tempFileName + "\")");
                // The share flags let other handles read, write or delete the temp file while it
                // is being written.
                using (FileStream fs = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    _FileNameOnSave = fileName;
                    Serialize(fs, CustomSaveSceneVersion);
                }
                Trace.WriteLine("SceneFile.SerializeMoveTempFile(From=\"" + tempFileName + "\",To=\"" + fileName + "\")");
                DentalConfig.Utils.FileUtil.ReplaceOrMoveAFileWithRetriesForFileSharingViolations(
                    tempFileName,
                    fileName,
                    ApplicationSettings.SaveSceneUseNativeReplaceMethod,
                    ApplicationSettings.SaveSceneRetryCountOnShareViolations,
                    ApplicationSettings.SaveSceneRetryCountOnShareViolationsDelay,
                    true);
                Trace.WriteLine("SceneFile.SerializeFinished(File=\"" + fileName + "\")");

                // The jaw records this file as its last saved scene only after a successful move;
                // on failure its values stay as before.
                if (_jaw != null)
                {
                    _jaw.LastSceneFileName = fileName;
                    _jaw.LastSceneSavedFileName = _FileNameOnSave;
                    _jaw.LastSceneSaveDateTime = _SaveDate;
                }
                // Static, so every scene shares it as the folder of the last successful save.
                Scene.LastSaveMeshSceneDir = Path.GetDirectoryName(fileName);
            }
            catch (Exception)
            {
                try
                {
                    File.Delete(tempFileName);
                }
                catch (Exception)
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Decodes _CommandLine from Base64 UTF-16 back to text. A null or empty value comes back
        /// unchanged, a value that is not valid Base64 comes back as stored instead of throwing,
        /// and there is no setter.
        /// </summary>
        public string CommandLine
        {
            get
            {
                if (string.IsNullOrEmpty(_CommandLine))
                {
                    return _CommandLine;
                }
                try
                {
                    var uncodedBytes = Convert.FromBase64String(_CommandLine);
                    var commandLine = new UnicodeEncoding().GetString(uncodedBytes);
                    return commandLine;
                }
                catch (Exception)
                {
                    return _CommandLine;
                }
            }
            // readonly
        }

        public override string ToString()
        {
            return "SceneFile(_FileNameOnSave=" + _FileNameOnSave
                + " _ProductName=" + _ProductName
                + " _SaveDate=" + _SaveDate.ToString()
                + "_CultureInfo=" + _CultureInfoString
                + " _CultureInfoUI=" + _CultureInfoUIString
                + " _CultureInfoSystem=" + _CultureInfoSystemString
                + ")";
        }
        #endregion serialisation

        #region Scene Screenshot
        /// <summary>
        /// Lowercase "png" or "jpg", set together with the blob in UpdateSceneScreenshot.
        /// </summary>
        protected string _sceneScreenshotFormat;
        /// <summary>
        /// Layout: the marker bytes, then the image length as a 4-byte int written by BinaryWriter
        /// (little-endian), then the encoded image bytes; null when no screenshot is stored.
        /// </summary>
        protected byte[] _prefixedSceneScreenshotBlob;

        /// <summary>
        /// Prefix of screenshot blob
        /// Used during serialization
        /// </summary>
        public static byte[] SceneScreenshotPrefixMarker
        {
            get
            {
                // A new array is built on each call, so no caller can change the marker; writer
                // and reader must use these same bytes.
                return new byte[] {
                    /* common marker */ 
                        /* first */
                        50, 201, 137, 93, 250, 21, 83, 43, 90, 222, 67, 180, 18, 70, 88, 96, 96,
                        44, 29, 127, 150, 51, 154, 136, 42, 180, 8, 76, 15, 38, 115, 71, 8,
                        237, 102, 121, 141, 199, 179, 15, 189, 90, 99, 244, 178, 76, 55, 129, 83,
                        155, 54, 167, 55, 138, 239, 77, 247, 195, 117, 134, 233, 162, 171, 109, 79,

                        /* second */
                        116, 207, 19, 130, 231, 181, 45, 109, 13, 13, 242, 139, 82, 101, 78, 72,
                        255, 100, 167, 43, 49, 56, 62, 2, 23, 63, 91, 19, 28, 51, 2, 190,
                        48, 45, 90
                };
            }
        }

        /// <summary>
        /// Length of marker + int that holds number of following bytes. This will be the serialized octet stream.
        /// </summary>
        public static int SceneScreenshotPrefixLength
        {
            get
            {
                // Marker length plus 4 bytes for the int length; GetSceneScreenshotImageData skips
                // exactly this many bytes.
                return SceneScreenshotPrefixMarker.Length + sizeof(int);
            }
        }

        /// <summary>
        /// Gets the screenshot octet stream from the deserialized scenefile
        /// Used after deserialisation.
        /// </summary>
        public byte[] GetSceneScreenshotImageData()
        {
            // The prefix is stripped by position alone; the stored length field is never read or
            // checked. A missing blob, or one no longer than the prefix, gives null, so a
            // zero-byte image also gives null.
            if (_prefixedSceneScreenshotBlob == null)
            {
                return null;
            }

            if (_prefixedSceneScreenshotBlob.Length <= SceneScreenshotPrefixLength)
            {
                return null;
            }
                
            byte[] rtn = new byte[_prefixedSceneScreenshotBlob.Length - SceneScreenshotPrefixLength];
            Array.Copy(_prefixedSceneScreenshotBlob, SceneScreenshotPrefixLength, rtn, 0, rtn.Length);
            return rtn;
        }

        public static string SaveSceneFileGenerateDefaultScreenshotName(string saveSceneFileName, string fileExtension)
        {
            // Appends the postfix and extension to the full scene file name, which keeps its own
            // extension; with postfix "_shot" and ".png", "a.scene" becomes "a.scene_shot.png".
            return saveSceneFileName + ApplicationSettings.SaveSceneScreenshotPostfix + fileExtension;
        }

        /// <summary>
        /// Saves the screenshot as octet stream previously generated in updateScreenshot to configured extension.
        /// The store is only performed if configured respectively.
        /// 
        /// It is best to place this after the scene file itself is saved.
        /// </summary>
        /// <param name="saveSceneFileName">Filename of saved scenefile.</param>
        /// <param name="screenshotInfoFromUpdateScreenshot">Result of UpdateSceneScreenshot</param>
        /// <returns>The saved image file or null if no file was saved</returns>
        public static string SaveSceneScreenshotImageDataToFile(
            string saveSceneFileName,
            Tuple<byte[], string> screenshotInfoFromUpdateScreenshot)
        {
            // Does nothing unless the setting is on and image bytes were produced. Any existing
            // image is replaced, then the scene file's creation and last write times are copied,
            // so the scene file should already exist. Errors are logged as session events and give
            // null.
            string saveSceneFileNameCopy = saveSceneFileName;
            Tuple<byte[], string> screenshotInfo = screenshotInfoFromUpdateScreenshot;
            if (ApplicationSettings.SaveSceneScreenshotToImageFile
                && screenshotInfo != null
                && screenshotInfo.Item1 != null)
            {
                string sfn = SaveSceneFileGenerateDefaultScreenshotName(saveSceneFileNameCopy, screenshotInfo.Item2);
                try
                {
                    if (File.Exists(sfn))
                    {
                        File.Delete(sfn);
                    }
                    File.WriteAllBytes(sfn, screenshotInfo.Item1);

                    // Make the DateTimeStamp of the screenshot identical to the file
                    File.SetCreationTimeUtc(sfn, File.GetCreationTimeUtc(saveSceneFileNameCopy));
                    File.SetLastWriteTimeUtc(sfn, File.GetLastWriteTimeUtc(saveSceneFileNameCopy));
                    
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotToImageFile(Filename: " + sfn + ")");
                    return sfn;
                }
                catch (Exception exc)
                {
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotToImageFileError(Filename: " + sfn + ", Error:" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc) + ")");
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the screenshot as octet stream previously generated in updateScreenshot to configured extension.
        /// </summary>
        public string SaveSceneScreenshotImageDataToFile(string filenameWithoutImageFileFormatExtension)
        {
            // Writes the screenshot stored inside this object, picking the extension from
            // _sceneScreenshotFormat. No stored screenshot gives null, and an unknown format or a
            // write error is caught, logged and also gives null, so only the session log tells
            // these cases apart.
            using (var bench = new BenchmarkToken("SaveSceneScreenshotImageDataToFile(" + filenameWithoutImageFileFormatExtension + ")"))
            {
                string imageFileFormatFilenameWithExtension = filenameWithoutImageFileFormatExtension;
                try
                {
                    var data = GetSceneScreenshotImageData();
                    if (data == null)
                    {
                        return null;
                    }
                    
                    string extension;
                    if (_sceneScreenshotFormat == "png")
                    {
                        extension = ".png";
                    }
                    else if (_sceneScreenshotFormat == "jpg")
                    {
                        extension = ".jpg";
                    }
                    else
                    {
                        // Thrown inside the try, so the caller gets a logged null result rather
                        // than an exception.
                        throw new ArgumentOutOfRangeException("trying to save sceene screenshot with unknown image file format");
                    }

                    imageFileFormatFilenameWithExtension = filenameWithoutImageFileFormatExtension + extension;
                    if (File.Exists(imageFileFormatFilenameWithExtension))
                    {
                        File.Delete(imageFileFormatFilenameWithExtension);
                    }
                    File.WriteAllBytes(imageFileFormatFilenameWithExtension, data);
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataToFile(" + imageFileFormatFilenameWithExtension + ")");
                    return imageFileFormatFilenameWithExtension;
                }
                catch (Exception exc)
                {
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataToFileError(FileName: " + imageFileFormatFilenameWithExtension + ", Error:" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Generates an image according to current settings.
        /// </summary>
        /// <returns>The image data and its file extension</returns>
        public Tuple<byte[], string> UpdateSceneScreenshot(string requestedFormat, bool storeInSceneFile)
        {
            // Renders the current scene in the requested format and returns the bytes and the
            // extension; with storeInSceneFile it also keeps a marker-prefixed copy to be
            // serialized. Any failure, including a null or unknown format, is logged and returns
            // null.
            using (var bench = new BenchmarkToken("SaveSceneUpdateSceneScreenshot(requestedFormat: " + requestedFormat + ", storeInSceneFile=" + storeInSceneFile + ")"))
            {
                try
                {
                    // Cleared first, so a skipped or failed update leaves no stale screenshot to
                    // be saved with the scene.
                    _prefixedSceneScreenshotBlob = null;
                    
                    if (_scene == null
                        || _scene.IsDisposed)
                    {
                        return null;
                    }

                    // no image will be generated if we have a zero screenshot dimension, possible during recovery scenarios
                    if (_scene.ViewWidth == 0
                        || _scene.ViewHeight == 0)
                    {
                        return null;
                    }
                    
                    // Case-insensitive: "PNG" or "Jpg" are accepted and stored in lowercase.
                    requestedFormat = requestedFormat.ToLowerInvariant();
                    string extension;
                    ImageFormat imageFormat;

                    if (requestedFormat == "png")
                    {
                        imageFormat = ImageFormat.Png;
                        extension = ".png";
                    }
                    else if (requestedFormat == "jpg")
                    {
                        imageFormat = ImageFormat.Jpeg;
                        extension = ".jpeg";
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("unknown file format for saving sceene screenshot");
                    }

                    // Output size: when both settings are 0 or less the scene size is used; when
                    // only one is set, the other is derived from the scene size through the aspect
                    // ratio.
                    int saveScreenshotWidth = ApplicationSettings.SaveSceneScreenshotWidth;
                    int saveScreenshotHeight = ApplicationSettings.SaveSceneScreenshotHeight;

                    int screenshotWidth = _scene.Width;
                    int screenshotHeight = _scene.Height;

                    if (saveScreenshotWidth <= 0 && saveScreenshotHeight <= 0)
                    {
                        saveScreenshotWidth = screenshotWidth;
                        saveScreenshotHeight = screenshotHeight;
                    }

                    double sceneAspectRatio;
                    // Example: a 1200×800 scene has ratio 1.5.
                    sceneAspectRatio = (double)screenshotWidth / (double)screenshotHeight; // width/height
                    // define width, compute height
                    if (saveScreenshotWidth <= 0)
                    {
                        // Aspect times scene height gives back the scene width: for a 1200×800
                        // scene with only the height set to 500, the width becomes round(1.5×800)
                        // = 1200; the minimum of 1 prevents a width of 0.
                        saveScreenshotWidth = (int)Math.Round(sceneAspectRatio * screenshotHeight);
                        saveScreenshotWidth = Math.Max(saveScreenshotWidth, 1);
                    }
                    // define height, compute width
                    if (saveScreenshotHeight <= 0)
                    {
                        // Likewise gives back the scene height: round(1200/1.5) = 800.
                        saveScreenshotHeight = (int)Math.Round(screenshotWidth / sceneAspectRatio);
                        saveScreenshotHeight = Math.Max(saveScreenshotHeight, 1);
                    }

                    // How much wider (above 1) or taller (below 1) the output is than the scene;
                    // output 1600×800 on a 1.5 scene gives 2/1.5 ≈ 1.33.
                    double saveScreenshotRelativePixelRatio = saveScreenshotWidth / (double)saveScreenshotHeight / sceneAspectRatio;
                    
                    // force parallel view
                    bool drawScaleOld = _scene.DrawScale;
                    var viewMode = _scene.Camera.GetViewMode();

                    double imageViewWidth = _scene.ViewWidth;
                    double imageViewHeight = _scene.ViewHeight;
                    // The view area is enlarged, not cropped, to match the output shape: a ratio
                    // of 1.33 widens the view width by 1.33, and a ratio of 0.5 doubles the view
                    // height.
                    if (saveScreenshotRelativePixelRatio >= 1.0)
                    {
                        imageViewWidth *= saveScreenshotRelativePixelRatio;
                    }
                    else
                    {
                        imageViewHeight /= saveScreenshotRelativePixelRatio;
                    }

                    // The axes are scaled to the view size, and center moves back by half of both,
                    // to the corner opposite right and up, which DrawToImage takes as origin
                    // together with the two spanning vectors.
                    Vec3 right = _scene.ViewAxisRight * imageViewWidth;
                    Vec3 up = _scene.ViewAxisUp * imageViewHeight;
                    Vec3 center = _scene.ViewCenter - (right + up) * 0.5;

                    // Camera changes are scoped by the guard, while DrawScale is restored
                    // separately in finally.
                    using (var guard = new CameraUtils.TemporaryViewSetupGuard(_scene.Camera))
                    {
                        try
                        {
                            _scene.Camera.SetViewMode(ViewerCamera.ViewMode.Parallel);
                            
                            _scene.DrawScale = false;

                            Image screenshotImage;
                            var b2 = new BenchmarkToken("SaveSceneUpdateSceneScreenshot.DrawToImage");
                            screenshotImage = _scene.DrawToImage(center, right, up, saveScreenshotWidth);
                            // An empty image is turned into an exception so it is logged and null
                            // is returned.
                            if (screenshotImage == null
                                || screenshotImage.Width == 0
                                || screenshotImage.Height == 0)
                            {
                                throw new Exception("_scene.DrawToImage returned empty image");
                            }
                            b2.ShowTimeMessage(true, "(Width=" + (screenshotImage == null ? "null" : screenshotImage.Width.ToString())
                                + ", Height=" + (screenshotImage == null ? "null" : screenshotImage.Height.ToString())
                                + ")");

                            byte[] octetStreamBlob;
                            b2 = new BenchmarkToken("SaveSceneUpdateSceneScreenshot.CreateImageFormat");
                            using (MemoryStream ms = new MemoryStream())
                            {
                                screenshotImage.Save(ms, imageFormat);
                                octetStreamBlob = ms.ToArray();
                            }
                            b2.ShowTimeMessage(true, "(Width=" + screenshotImage.Width
                                + ", Height=" + screenshotImage.Height
                                + ", Bytes=" + octetStreamBlob.Length
                                + ")");

                            if (storeInSceneFile)
                            {
                                b2 = new BenchmarkToken("SaveSceneUpdateSceneScreenshot.StoreToSceneFileObject");
                                using (MemoryStream sceneFile = new MemoryStream())
                                {
                                    // Writes the blob in the layout GetSceneScreenshotImageData
                                    // reads; blob and format are assigned together.
                                    using (BinaryWriter writer = new BinaryWriter(sceneFile))
                                    {
                                        writer.Write(SceneScreenshotPrefixMarker);
                                        writer.Write(octetStreamBlob.Length);
                                        writer.Write(octetStreamBlob);
                                        _prefixedSceneScreenshotBlob = sceneFile.ToArray();
                                        _sceneScreenshotFormat = requestedFormat;
                                    }
                                }
                                b2.ShowTimeMessage(true, "(Width=" + screenshotImage.Width
                                    + ", Height=" + screenshotImage.Height
                                    + ", Bytes=" + _prefixedSceneScreenshotBlob.Length
                                    + ")");
                            }

                            ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataIntoSceneFile(Width=" + screenshotImage.Width
                                + ", Height=" + screenshotImage.Height
                                + ", Bytes=" + octetStreamBlob.Length
                                + ")");

                            // Returned whether or not it was stored, so the static file-saving
                            // overload can use it.
                            return new Tuple<byte[], string>(octetStreamBlob, extension);
                        }
                        finally
                        {
                            _scene.DrawScale = drawScaleOld;
                        }
                    }
                }
                catch (Exception exc)
                {
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataToFileError(requestedFormat: " + requestedFormat + ", Error:" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                    return null;
                }
            }
        }
        #endregion

        #region Deserialization Operations and Events
        /// <summary>
        /// Will be fired on serialize and deserialize in order to transform the file stream
        /// The handler returns the stream to be actually used.
        /// 
        /// A returned stream that differs from the given one is disposed after serialize and deserialize.
        /// </summary>
        [field: NonSerialized]
        public static event OnAdaptSceneStreamHandler OnAdaptSceneStream;

        /// <summary>
        /// Adapts the scene stream when OnAdaptSceneStream is set
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="read"></param>
        /// <returns>The stream to be actually used for serialization/deserialization</returns>
        public static Stream AdaptSceneStream(Stream fs, bool read, ref float requestedVersion, ref int flags)
        {
            // With a subscriber, the stream is replaced by what the hook returns. With several,
            // the delegate returns the last handler's stream, and each handler sees the ref values
            // left by the one before. Callers treat null as an error and dispose a returned stream
            // that differs from the one passed in.
            if (OnAdaptSceneStream != null)
            {
                fs = OnAdaptSceneStream(fs, read, ref requestedVersion, ref flags);
            }
            return fs;
        }
        #endregion
        #region Deserialisation
                
        /// <summary>
        /// Reads a SceneFile from the stream after passing it through OnAdaptSceneStream, checks
        /// for a recorded load failure, finishes a surrogate-built scene and repairs the jaw. Any
        /// failure disposes whatever was loaded and rethrows; the finally block disposes an adapted
        /// stream, runs pending error handling and collects garbage.
        /// </summary>
        public static SceneFile Deserialize(Stream in_fs)
        {
            Viewer.GarbageCollector();
            // On reading, the hook starts with version 0 and flags 0, and whatever it writes back
            // is not used here.
            float requestedVersion = 0f;
            int flags = 0;
            var fs = AdaptSceneStream(in_fs, true, ref requestedVersion, ref flags);
            if (fs == null)
            {
                throw new Exception("Invalid File Stream!");
            }
            SceneFile result = null;

            try
            {
                using (var hourglass = new HourGlassHolder())
                {
                    using (var bench = new BenchmarkToken("Scene Deserialize"))
                    {
                        bool asyncSceneDeserializationWithSurrogateCopy;
                        DeserializeSceneAsyncSurrogate surrogate;
                        // The formatter is built for reading; when called off the UI thread it
                        // also hands back the surrogate that builds the Scene on the dispatcher.
                        result = CreateAndSetupBinaryFormatter(false, out asyncSceneDeserializationWithSurrogateCopy, out surrogate).DeserializeNoWarn<SceneFile>(fs);

                        // A load failure can be recorded on the scene itself or, when the async
                        // surrogate gave up and returned null, on the surrogate; the scene's error
                        // takes precedence.
                        Exception lastLoadException = result?._scene?.SerializationLastLoadException;
                        if (lastLoadException == null && surrogate != null)
                        {
                            lastLoadException = surrogate.SerializationLastLoadException;
                        }

                        if (lastLoadException != null)
                        {
                            result.DisposeAndDiscardEverythingIncludingLoadedData();
                            throw lastLoadException;
                        }

                        // On the surrogate path the scene's deserialization callback is run here
                        // explicitly, after the whole graph has been read.
                        if (asyncSceneDeserializationWithSurrogateCopy && result != null && result._scene != null)
                        {
                            result._scene.OnDeserialization(null);
                        }

                        if (result != null && result._jaw != null)
                        {
                            // The jaw gets the WPF application's dispatcher when one exists,
                            // otherwise the dispatcher of the current thread.
                            if (Application.Current != null)
                            {
                                result._jaw.Dispatcher = Application.Current.Dispatcher;
                            }
                            else
                            {
                                result._jaw.Dispatcher = Dispatcher.CurrentDispatcher;
                            }
                            // Per-tooth repair: refresh per-file implant properties for complete
                            // implants (reselecting when the stored selection is no longer valid),
                            // for anchor pins and for mount tools, then convert the old
                            // wizard-mode parameter.
                            foreach (Tooth t in result._jaw.Teeth)
                            {
                                if (t != null)
                                {
                                    if (t.ImplantConfigSetup != null)
                                    {
                                        var tc = t.ImplantConfigSetup.GetConfig(ToothPartType.CompleteImplants);
                                        
                                        if (tc != null && t[ToothPartType.CompleteImplants] != null)
                                        {
                                            tc.UpdateImplantPerFileProperties(t[ToothPartType.CompleteImplants], ToothPartType.CompleteImplants);
                                            if (!tc.IsSelectionValid())
                                            {
                                                tc.SetSelectedRecursive(tc.SelectedSubTypeOrTypeOrLibraryEntry);
                                            }
                                        }
                                    }

                                    if (t[ToothPartType.ImplantAnchorPin] != null)
                                    {
                                        foreach (ToothPart tp in t.GetPartsOfTypes(ToothPartType.ImplantAnchorPin))
                                        {
                                            (tp as DentalData.ImplantPlanning.AnchorPin).ArtificialTooth.ImplantConfigs.FixationConfig.UpdateImplantPerFileProperties(tp, ToothPartType.ImplantAnchorPin);
                                        }   
                                    }

                                    if (t.ImplantConfig != null
                                        && t[ToothPartType.ImplantMountTool] != null)
                                    {
                                        t.ImplantConfig.UpdateImplantPerFileProperties(t[ToothPartType.ImplantMountTool], ToothPartType.ImplantMountTool);
                                    }

                                    ConvertDepricatedVirtualExtractionOrCopyInWizardMode(t);
                                }
                            }

                            // Remaps the construction parameters recorded by the constructor. A
                            // stored name that parses as a current enum name maps to that value;
                            // otherwise the project file parser converts it, and it is remapped
                            // only when the number differs. Example: -7 stored with a name that
                            // now parses to 120 gives the rule -7→120, while a name still
                            // converting to -7 is kept. Every decision is logged in
                            // UnknownConstructionParamTypeToNameMapDeserializationInfos.
                            var unknownConstructionParamTypeToNameMap = result.UnknownConstructionParamTypeToNameMap;
                            if (unknownConstructionParamTypeToNameMap != null
                                && unknownConstructionParamTypeToNameMap.Count > 0)
                            {
                                result.UnknownConstructionParamTypeToNameMapDeserializationInfos = new StringBuilder();
                                try
                                {
                                    Dictionary<int, ConstructionParam> replacementRule = new Dictionary<int, ConstructionParam>();
                                    foreach (int keyOld in unknownConstructionParamTypeToNameMap.Keys)
                                    {
                                        string keyName = unknownConstructionParamTypeToNameMap[keyOld];
                                        if (!string.IsNullOrWhiteSpace(keyName))
                                        {
                                            ConstructionParam parsedParam;
                                            if (Enum.TryParse(keyName, out parsedParam))
                                            {
                                                replacementRule[keyOld] = parsedParam;
                                                result.UnknownConstructionParamTypeToNameMapDeserializationInfos.AppendLine("UnknownConstructionParamToKnownRemapping(" + keyName + "->" + parsedParam.ToString() + ")");
                                            }
                                            else
                                            {
                                                ConstructionParam convertedKeyName = ProjectFileXML.Parameter.ConvertFromString(keyName);
                                                if ((int)convertedKeyName != keyOld)
                                                {
                                                    result.UnknownConstructionParamTypeToNameMapDeserializationInfos.AppendLine("UnknownConstructionParamRemapping(" + keyName + "->" + convertedKeyName.ToString() + ")");
                                                    replacementRule[keyOld] = convertedKeyName;
                                                }
                                                else
                                                {
                                                    result.UnknownConstructionParamTypeToNameMapDeserializationInfos.AppendLine("UnknownConstructionParamKeeping(" + keyName + "->" + convertedKeyName.ToString() + ")");
                                                }
                                            }
                                        }
                                    }
                                    // Rules are applied to every tooth only when at least one
                                    // remap exists; an exception here is reported and loading
                                    // continues.
                                    if (replacementRule.Count > 0)
                                    {
                                        foreach (Tooth t in result._jaw.Teeth)
                                        {
                                            t.OnDeserializeApplyUnknownConstructionParamTypeToNameMap(replacementRule);
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    ErrorReporting.HandleException(new Exception("UnknownConstructionParamTypeToNameMap crash", exc), false);
                                }
                            }

                            // Runs after every tooth has been repaired and remapped.
                            result._jaw.OnDeserializedSceneFile();
                            
                            result.AfterLoadingDoHandleNewDentalBaseErrorsThatHappenedMeanwhile = Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
                        }
                        return result;
                    }
                }
            }
            catch (TypeLoadException ex)
            {
                // A missing type is reported with its name after a partial result is discarded;
                // result is still null when the formatter itself threw, and then nothing is
                // disposed.
                try
                {
                    if (result != null)
                    {
                        result.DisposeAndDiscardEverythingIncludingLoadedData();
                    }
                }
                catch (Exception exc)
                {
                    ErrorReporting.HandleException(exc, true);
                }
                ErrorReporting.HandleException(new Exception("Scene deserialization could not load type: " + ex.TypeName, ex), true);
                throw;
            }
            catch (Exception)
            {
                // Disposal errors are reported but never replace the original exception, which is
                // rethrown.
                try
                {
                    if (result != null)
                    {
                        result.DisposeAndDiscardEverythingIncludingLoadedData();
                    }
                }
                catch (Exception exc)
                {
                    ErrorReporting.HandleException(exc, true);
                }
                throw;
            }
            finally
            {
                if (fs != null && fs != in_fs)
                {
                    fs.Dispose();
                }
                Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
                Viewer.GarbageCollector();
            }
        }

        /// <summary>
        /// Moves an old wizard-mode value into one of two newer parameters. Nothing happens unless
        /// the parameter is both listed as used and has a value, or when the value is the default
        /// CreateOwnAbutment. The four molar copy modes go to the body source parameter and every
        /// other mode to the abutment parameter, each storing the old enum's integer; the old
        /// parameter is left in place.
        /// </summary>
        private static void ConvertDepricatedVirtualExtractionOrCopyInWizardMode(Tooth t)
        {
            var virtualExtractionOrCopyInWizardMode = ConstructionParam.VirtualExtractionOrCopyInWizardMode;
            if (!(t.UsedConstructionParams.Contains(virtualExtractionOrCopyInWizardMode)
                    && t.ConstructionParameters.ContainsKey(virtualExtractionOrCopyInWizardMode)))
            {
                return;
            }

            DentalData.VirtualExtractionOrCopyInWizardMode oldMode = t.GetConstructionParamAsEnum<DentalData.VirtualExtractionOrCopyInWizardMode>(ConstructionParam.VirtualExtractionOrCopyInWizardMode, DentalData.VirtualExtractionOrCopyInWizardMode.CreateOwnAbutment);

            if (oldMode == DentalData.VirtualExtractionOrCopyInWizardMode.CreateOwnAbutment)
            {
                // this is a default
                return;
            }

            // The backup setting is turned off while the new value is written and restored in
            // finally, even if the setter throws.
            bool ignoreBackupPolicy = Config.ApplicationSettings.DebugConstructionParamBackups;
            try
            {
                Config.ApplicationSettings.DebugConstructionParamBackups = false;

                if (oldMode == DentalData.VirtualExtractionOrCopyInWizardMode.CopyLargerToothForMolar_Dangerous
                    || oldMode == DentalData.VirtualExtractionOrCopyInWizardMode.CopyLargerToothForMolar_Safe
                    || oldMode == DentalData.VirtualExtractionOrCopyInWizardMode.CopySmallerToothForMolar_Dangerous
                    || oldMode == DentalData.VirtualExtractionOrCopyInWizardMode.CopySmallerToothForMolar_Safe)
                {
                    t.SetConstructionParamAsInteger(
                        ConstructionParam.VirtualExtractionOrCopyInWizardModeMolarBodySource,
                        (int)oldMode
                        );
                }
                else
                {
                    t.SetConstructionParamAsInteger(
                        ConstructionParam.VirtualExtractionOrCopyInWizardModeMolarAbutment,
                        (int)oldMode
                        );
                }
            }
            finally
            {
                Config.ApplicationSettings.DebugConstructionParamBackups = ignoreBackupPolicy;
            }
        }

        public static SceneFile Deserialize(string fileName)
        {
            // Opens the file read-only with read sharing, loads it, records the file name and
            // tries to recover the original project file from the session log.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                SceneFile sf = Deserialize(fs);
                if (sf != null)
                {
                    sf._FileNameOnLoad = fileName;
                    if (sf._jaw != null)
                    {
                        CheckOrRecoverProjectFileOriginallyLoaded(sf);
                    }
                }
                return sf;
            }
        }

        public static SceneFile Deserialize()
        {
            // Shows a modal open dialog filtered to the scene extension; cancelling returns null.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".dentalCAD";
            ofd.Filter = "Dental CAD Scene (.dentalCAD)|*.dentalCAD";
            if (DialogResult.OK == ofd.ShowDialog())
            {
                return Deserialize(ofd.FileName);
            }
            return null;
        }

        /// <summary>
        /// Tears down everything a load produced, in order: clear the scene, dispose each loaded
        /// viewer object, dispose the scene only when its loading constructor finished and it is
        /// not already disposed, dispose every jaw part, drop render settings and collect garbage.
        /// Deserialize calls this on failure.
        /// </summary>
        public void DisposeAndDiscardEverythingIncludingLoadedData()
        {
            if (_scene != null)
            {
                _scene.ClearScene();
            }

            if (deserialisedViewerObjects != null)
            {
                foreach (ViewerObject vo in deserialisedViewerObjects)
                {
                    vo.Dispose();
                }
            }

            if (_scene != null
                && !_scene.IsDisposed
                && _scene.SerializationLastLoadConstructorFinished == true)
            {
                _scene.Dispose();
            }

            if (_jaw != null)
            {
                foreach (ToothPart tp in _jaw.AllParts)
                {
                    tp.Dispose();
                }
            }
            SceneRenderEffectSettings = null;

            Viewer.GarbageCollector();
        }

        /// <summary>
        /// fetch all loaded viewer objects so they can be disposed of in the event of a forced scene close
        /// </summary>
        [OnDeserialized]
        void OnSceneDeserialized(StreamingContext context)
        {
            // Runs as the OnDeserialized callback; the list keeps its own copy of the references
            // in ViewerObjectsKnown, so later changes to the scene's collection do not change what
            // gets disposed.
            if (_scene != null)
            {
                deserialisedViewerObjects = new List<ViewerObject>();
                foreach (var vo in _scene.ViewerObjectsKnown)
                {
                    deserialisedViewerObjects.Add(vo);
                }
            }
        }

        /// <summary>
        /// Fills in a missing ProjectFileOriginallyLoaded from the saved session log. The first
        /// event that contains the import marker, in any case, decides: the text from after the
        /// marker up to and including the project extension becomes the path with "/" turned into
        /// "\", otherwise an empty string is stored. For example, "C:/a/b" followed by the
        /// extension becomes "C:\a\b" with that extension. Errors are reported, not thrown.
        /// </summary>
        private static void CheckOrRecoverProjectFileOriginallyLoaded(SceneFile sf)
        {
            try
            {
                if (sf._jaw.ProjectFileOriginallyLoaded == null
                    && sf._SessionEventLog != null)
                {
                    foreach (string sessionEvent in sf._SessionEventLog)
                    {
                        string importMarker = "ImportProjectOrJaw(";
                        int start = sessionEvent.IndexOf(importMarker, StringComparison.OrdinalIgnoreCase);
                        if (start >= 0)
                        {
                            start += importMarker.Length;
                            string projectExtension = ".dentalProject";
                            int end = sessionEvent.IndexOf(projectExtension, start, StringComparison.OrdinalIgnoreCase);
                            if (end > 0)
                            {
                                end += projectExtension.Length;
                                string projectFile = sessionEvent.Substring(start, end - start).Replace("/", "\\");
                                sf._SessionEventLog.Add("LoadSceneDeterminedProjectFileOriginallyLoaded(\"" + projectFile + "\")");
                                sf._jaw.ProjectFileOriginallyLoaded = projectFile;
                                // Breaking out is also required because the loop has just added to
                                // the list it is enumerating.
                                break;
                            }
                            sf._SessionEventLog.Add("LoadSceneDeterminedProjectFileOriginallyLoaded(\"\")");
                            sf._jaw.ProjectFileOriginallyLoaded = "";
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorReporting.HandleException(exc, true);
            }
        }
        #endregion

        /// <summary>
        /// Surrogate that writes no data and restores null.
        /// </summary>
        public class SceneFileSerializeDelegates : ISerializationSurrogate
        {
            #region ISerializationSurrogate Members

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {

            }

            public object SetObjectData(Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return null;
            }

            #endregion
        }

        #region Serialization Helper Extensions.
        private static IFormatter CreateAndSetupBinaryFormatter(bool forWriting, out bool asyncSceneDeserializationWithSurrogateCopy, out DeserializeSceneAsyncSurrogate deserializeSceneAsyncSurrogate)
        {
            // Async means reading while a WPF application exists and this thread is not its
            // dispatcher thread; writing is never async.
            bool isAsyncDeserialization = Application.Current != null
                && Application.Current.Dispatcher != null
                && !Application.Current.Dispatcher.CheckAccess()
                && !forWriting;
            asyncSceneDeserializationWithSurrogateCopy = isAsyncDeserialization;
            StreamingContext context = new StreamingContext(StreamingContextStates.All);
            // Created only for async reads and handed back to the caller, which reads its load
            // error after deserializing.
            DeserializeSceneAsyncSurrogate surrogate = isAsyncDeserialization ? new DeserializeSceneAsyncSurrogate(context) : null;
            deserializeSceneAsyncSurrogate = surrogate;

            // SceneFileSurrogateSelector is asked first and then the chained default selector; in
            // async mode the Scene surrogate is registered on the first selector with the same
            // context. The binder maps types from their old names and assemblies onto the current
            // ones.
            return BinaryFormatterFactory.NewBinaryFormatter()
                .WithSurrogateSelector(() =>
                {
                    SceneFileSurrogateSelector surrogateSelector = new SceneFileSurrogateSelector(forWriting);
                    surrogateSelector.ChainSelector(ExoNetSurrogateSelector.CreateWithDefaultSurrogates(forWriting, !forWriting, message => Trace.WriteLine(message)));
                    if (isAsyncDeserialization)
                    {
                        surrogateSelector.AddSurrogate(typeof(Scene), context, surrogate);
                    }
                    return surrogateSelector;
                })
                .WithSerializationBinder(() =>
                {
                    ExoNetSerializationBinder binder = ExoNetSerializationBinder.CreateWithDefaultRebindings(Viewer.GetSerializationBinder());
                    binder.RebindType<DentalData.ImplantPlanning.ToothSetup>("DentalHelperLib.ImplantPlanning.Utility.ToothSetup");
                    binder.RebindType<List<DentalData.ImplantPlanning.ToothSetup>>("System.Collections.Generic.List`1[[DentalHelperLib.ImplantPlanning.Utility.ToothSetup, DentalHelperLib, Version=3.2.0.0, Culture=neutral, PublicKeyToken=42e8eb9cd41af0bc]]");
                    binder.RebindType<List<DentalData.ImplantPlanning.ToothSetup>>("System.Collections.Generic.List`1[[DentalHelperLib.ImplantPlanning.Utility.ToothSetup, DentalHelperLib, Version=3.1.0.0, Culture=neutral, PublicKeyToken=42e8eb9cd41af0bc]]");
                    binder.RebindType<List<DentalData.ImplantPlanning.ToothSetup>>("System.Collections.Generic.List`1[[DentalHelperLib.ImplantPlanning.Utility.ToothSetup, DentalHelperLib, Version=3.0.0.0, Culture=neutral, PublicKeyToken=42e8eb9cd41af0bc]]");
                    binder.RebindType<SelectableViewerObject>("SelectableViewerObject");
                    binder.RebindType<List<SelectableViewerObject>>("System.Collections.Generic.List`1[[SelectableViewerObject, DentalData, Version=3.0.0.0, Culture=neutral, PublicKeyToken=42e8eb9cd41af0bc]]");
                    binder.RebindType<List<SelectableViewerObject>>("System.Collections.Generic.List`1[[SelectableViewerObject, DentalData, Version=3.1.0.0, Culture=neutral, PublicKeyToken=42e8eb9cd41af0bc]]");
                    binder.RebindType<List<SelectableViewerObject>>("System.Collections.Generic.List`1[[SelectableViewerObject, DentalData, Version=3.2.0.0, Culture=neutral, PublicKeyToken=42e8eb9cd41af0bc]]");
                    // Unknown types are discarded only when reading, and each one is logged as a
                    // session event instead of failing the load.
                    binder.DiscardUnknownSerializedTypes = !forWriting;
                    binder.RegisterUnknownSerializedTypeCallback((_, type) =>
                    {
                        ErrorReporting.AddSessionEvent($"LoadSceneFile.DiscardingUnknownSerializedType(Type = \"{type.TypeName}\", Assembly = \"{type.AssemblyName}\")");
                    });
                    return binder;
                })
                .Create();
        }

        /// <summary>
        /// Builds a Scene during deserialization, and reading is the only direction it supports. On
        /// the UI thread, or without a WPF application, it constructs the Scene directly. Otherwise
        /// it constructs it on the dispatcher and loads viewer data on the calling thread. It then
        /// either records the scene's load error, disposes the scene on the dispatcher and returns
        /// null, or finishes the scene data on the dispatcher.
        /// </summary>
        public class DeserializeSceneAsyncSurrogate : ISerializationSurrogate
        {
            [NonSerialized]
            private StreamingContext context;
            /// <summary>
            /// Read by Deserialize only when the scene itself reports no error.
            /// </summary>
            public Exception SerializationLastLoadException;

            public DeserializeSceneAsyncSurrogate(StreamingContext context)
            {
                this.context = context;
            }
            #region SerializationHelper
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                throw new InvalidOperationException("The DeserializeSceneAsyncSurrogate must only be used for deserialization.");
            }

            public object SetObjectData(Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                info.SetType(typeof(Scene));
                if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.CheckAccess())
                {
                    return new Scene(info, context);
                }
                else
                {
                    // Dispatcher.Invoke blocks this thread until the constructor has run on the UI
                    // thread.
                    Scene myScene = Application.Current.Dispatcher.Invoke<Scene>(
                        new Func<Scene>(() =>
                        {
                            return new Scene(info, context, true);
                        })
                    );
                    if (myScene == null)
                    {
                        return null;
                    }
                    // Viewer data is loaded on the calling background thread, between the two
                    // dispatcher calls.
                    myScene.ViewerDeserializeCreateAndSetDataNow(info, context);
                    var myLoadProblem = myScene.SerializationLastLoadException;
                    if (myLoadProblem != null)
                    {
                        this.SerializationLastLoadException = myLoadProblem;
                        Application.Current.Dispatcher.Invoke(new Action(
                            () =>
                            {
                                try
                                {
                                    if (!myScene.IsDisposed)
                                    {
                                        myScene.Dispose();
                                    }
                                }
                                catch (Exception exc2)
                                {
                                    ErrorReporting.HandleException(exc2, true);
                                }
                            }));
                        return null;
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            myScene.SceneDeserializeCreateAndSetDataNow(info, context);
                        }));
                    }

                    return myScene;
                }
            }
            #endregion
        };

        /// <summary>
        /// Decides per type whether a surrogate is used. When it returns itself, GetObjectData
        /// writes nothing except switching ToothPart subclasses to the base type on writes, and
        /// SetObjectData returns null, so such objects are dropped.
        /// </summary>
        public class SceneFileSurrogateSelector : SurrogateSelector, ISerializationSurrogate
        {
            [NonSerialized]
            public bool AsyncDeserialiation = false;
            [NonSerialized]
            public bool? ForWriting = null;

            /// <summary>
            /// Tracing is on when the process command line contains /mapAssemblyName; read once per
            /// process.
            /// </summary>
            private static bool ShowSerializationInfo = System.Environment.CommandLine.Contains("/mapAssemblyName");
            private SceneFileSerializeDelegates sd = new SceneFileSerializeDelegates();
            public SceneFileSurrogateSelector(bool forWriting)
            {
                // ForWriting controls the ToothPart rewrite in GetObjectData and the
                // IgnoreTypeInSerialization branch.
                ForWriting = forWriting;
            }

            public override void ChainSelector(ISurrogateSelector selector)
            {
                base.ChainSelector(selector);
            }

            public override ISurrogateSelector GetNextSelector()
            {
                return base.GetNextSelector();
            }

            public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                // Checks in order: the async Scene surrogate; types with
                // IgnoreTypeInSerialization, where ToothPart subclasses get this selector when
                // writing and other types get no surrogate here; then, for types not derived from
                // ToothPart, a name filter. Everything else gets what the base selector chain
                // returns.
                string classname = type.FullName;
                
                if (type == typeof(Scene)
                    && AsyncDeserialiation)
                {
                    selector = this;
                    return new DeserializeSceneAsyncSurrogate(context);
                }
                
                bool isToothPartDerivedType = type.IsSubclassOf(typeof(ToothPart));
                
                if (type.IsDefined(typeof(IgnoreTypeInSerialization), true))
                {
                    if (ShowSerializationInfo)
                    {
                        Trace.WriteLine("GetSurrogateDiscardingIgnoreTypeInSerialization:" + classname);
                    }

                    if ((ForWriting == true) && isToothPartDerivedType)
                    {
                        selector = this;
                        return this;
                    }

                    selector = null;
                    return null;
                }

                if (ShowSerializationInfo)
                {
                    Trace.WriteLine("GetSurrogate:" + classname);
                }

                ISerializationSurrogate ret = base.GetSurrogate(type, context, out selector);

                if (!isToothPartDerivedType)
                {
                    // A name containing one of these words is dropped unless it also contains one
                    // of the four kept words below; for example "BackgroundWorker" is dropped, but
                    // a name also containing "EditInterface" is kept. SceneFile types are exempt
                    // from the library-namespace rule.
                    if (classname.Contains("DiscardType")
                        || classname.Contains("Dispatcher")
                        || classname.Contains("ToothObject")
                        || classname.Contains("PreparationMarginDetector")
                        || classname.Contains("BackgroundWorker")
                        || classname.Contains("DentalProcessor")
                        || classname.Contains("DentalScanner")
                        || ((classname.Contains("DentalHelperLib")) && !classname.Contains("SceneFile"))
                        )
                    {
                        if (!classname.Contains("EditInterface")
                            && !classname.Contains("ConnectorPart")
                            && !classname.Contains("BarPart")
                            && !classname.Contains("AdaptToGingiva"))
                        {
                            if (ShowSerializationInfo)
                            {
                                Trace.WriteLine("Discarding by GetSurrogate:" + classname);
                            }
                            selector = null;
                            return this;
                        }
                    }
                }
                return ret;
            }

            #region implements ISerializationSurrogate

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                // Objects that are not ToothParts get nothing added to info, so no data is written
                // for them.
                if (ForWriting == true && obj != null && obj is ToothPart)
                {
                    if (ShowSerializationInfo)
                    {
                        Trace.WriteLine("Discarding GetObjectData by switching to ToothPart for obj but not actually DiscardType to allow deserialization of arrays of ToothParts correctly " + obj.ToString());
                    }
                    info.SetType(typeof(ToothPart));
                }
            }

            public object SetObjectData(Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return null;
            }
            #endregion
        };

        /// <summary>
        /// Binder that drops culture and calendar types, delegate holders and a context menu event
        /// (binding them to DiscardType when Deserialization is set), returns null for
        /// processor-control and helper-library types other than SceneFile ones, and otherwise
        /// defers to the viewer's binder.
        /// </summary>
        public class SceneFileBinder : SerializationBinder
        {

            private static bool ShowSerializationInfo = System.Environment.CommandLine.Contains("/mapAssemblyName");
            public bool Deserialization;

            private SerializationBinder ViewerBinder = null;

            public SceneFileBinder() : base()
            {
                // The viewer's binder is fetched once per instance.
                this.ViewerBinder = Viewer.GetSerializationBinder();
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                if (ShowSerializationInfo)
                {
                    Trace.WriteLine("BindToType: Assembly=" + assemblyName + " Type=" + typeName);
                }

                if (typeName.StartsWith("System.Globalization"))
                {
                    if (typeName.Contains("Calendar")
                        || typeName.Contains("System.Globalization.CultureInfo")
                        || typeName.Contains("System.Globalization.TextInfo")
                        || typeName.Contains("System.Globalization.NumberFormatInfo")
                        || typeName.Contains("System.Globalization.TimeFormatInfo")
                        || typeName.Contains("System.Globalization.DateTimeFormatInfo"))
                    {
                        if (Deserialization)
                        {
                            return typeof(DiscardType);
                        }
                        return null;
                    }
                }

                if (typeName == "DentalBaseDotNet.GetContextMenuStripContentEvent" || typeName == "System.DelegateSerializationHolder"
                    )
                {
                    if (Deserialization)
                    {
                        return typeof(DiscardType);
                    }
                    return null;
                }

                if (assemblyName.Contains("ProcessorControl")
                    || (assemblyName.Contains("DentalHelperLib") && !typeName.Contains("SceneFile"))
                    )
                {
                    if (ShowSerializationInfo)
                    {
                        Trace.WriteLine("Discarding BindToType: Assembly=" + assemblyName + " Type=" + typeName);
                    }
                    // Returning null leaves binding to the formatter's own type resolution.
                    return null;                    
                }

                if (assemblyName.StartsWith("DentalProcessor"))
                {
                    // Only type names ending in Processor, or with Processor before a comma or
                    // space, are affected; other types in such assemblies go to the viewer binder.
                    if (typeName.EndsWith("Processor")
                        || typeName.Contains("Processor,")
                        || typeName.Contains("Processor "))
                    {
                        return null;
                    }
                }

                Type ret = ViewerBinder.BindToType(assemblyName, typeName);
                if (ret == null)
                {
                    if (ShowSerializationInfo)
                    {
                        Trace.WriteLine("Warning: Deserialization could not find BindToType: Assembly=" + assemblyName + " Type=" + typeName);
                    }
                    return null;
                }
                return ret;
            }
        };
        #endregion

        /// <summary>
        /// Stores both draw modes as plain integers, not as enum values; cast them back to the
        /// enums before use.
        /// </summary>
        [Serializable]
        public class TruSmileState
        {
            public int truSmileMode;
            public int smileDesignMode;

            public TruSmileState(RenderEffectDrawMode ts, SmileDesignDrawMode sd)
            {
                truSmileMode = (int)ts;
                smileDesignMode = (int)sd;
            }
        }
    }
}
