/*
 * Watches a jaw's project folder for partial-framework CAD files and tells subscribers of the
 * static OnAutoImporterFileEvent about new or changed ones. Three things trigger a scan: a
 * periodic System.Timers.Timer, window or application activation, and a FileSystemWatcher whose
 * bursts of notifications are collected and debounced through a DispatcherTimer. Every trigger
 * ends in DoCheck. DoCheck lists the folder, finds framework files by name or through references
 * in .partialinfo files, and merges them into a static registry shared by all instances. It then
 * raises the event for registry entries flagged as pending, using per-file busy flags and deferral
 * to the UI dispatcher to avoid nested reports.
 */
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace DentalHelperLib
{
    /// <summary>
    /// Each instance is bound to one window and one jaw, but the registry and the event are static.
    /// Files found by one instance are reported through the shared event and stay registered after
    /// that instance is disposed.
    /// </summary>
    public class AutoImporter
        : IDisposable
    {
        /// <summary>
        /// Set at the start of Dispose and checked by the handlers and by DoCheck, so callbacks
        /// arriving from timer, watcher or dispatcher threads during teardown return without doing
        /// work.
        /// </summary>
        protected bool? m_Disposing = false;
        private bool m_Disposed;

        // Methods
        public void Dispose()
        {
            // A second Dispose returns here. m_Disposed is set in finally, so even a teardown that
            // throws counts as done.
            if (this.m_Disposed)
            {
                return;
            }
            this.m_Disposing = true;
            try
            {
                // The debounce timer is only stopped, not detached; its Tick handler returns early
                // once m_Disposing is set.
                if (_fileSystemWatcherDispatcherTimer != null)
                {
                    _fileSystemWatcherDispatcherTimer.Stop();
                }
                if (this._timer != null)
                {
                    this._timer.Stop();
                    this._timer.Dispose();
                    this._timer = null;
                }
                if (this._fileSystemWatcher != null)
                {
                    this._fileSystemWatcher.Dispose();
                    this._fileSystemWatcher = null;
                }
                // Unsubscription checks the same setting the constructor checked before
                // subscribing.
                if (DentalData.Config.ApplicationSettings.AutoImporterWatchMainWindowActivated && (this.MainWindow != null))
                {
                    this.MainWindow.Activated -= new EventHandler(this.mainWindow_Activated);
                    this.MainWindow.StateChanged -= new EventHandler(this.MainWindow_StateChanged);
                    this.MainWindow = null;
                }
                if (DentalData.Config.ApplicationSettings.AutoImporterWatchApplicationActivated && (Application.Current != null))
                {
                    Application.Current.Activated -= new EventHandler(this.ApplicationCurrent_Activated);
                }
            }
            catch (Exception ex)
            {
                ErrorReporting.HandleException(ex, true);
            }
            finally
            {
                // The jaw reference is dropped even on error, and DoCheck and
                // RaiseOnAutoImporterFileEvent treat a null jaw as nothing to do. The static file
                // registry is left as it is.
                this.jaw = null;
                this.m_Disposed = true;
            }
        }

        private Jaw jaw;
        public Jaw Jaw
        {
            get { return this.jaw; }
        }

        private ToothPartTypeCollection _watchedPartTypes;
        public ToothPartTypeCollection WatchedPartTypes
        {
            get { return this._watchedPartTypes; }
        }

        /// <summary>
        /// What gets subscribed depends on application settings. The polling timer needs a positive
        /// interval and its enable flag, the watcher needs a project folder that exists now, and
        /// the activation hooks need a main window. A project folder created later is seen only by
        /// polling and activation checks.
        /// </summary>
        public AutoImporter(Window mainWindow, Jaw jaw, ToothPartTypeCollection watchedPartTypes)
        {
            this.MainWindow = mainWindow;
            this.jaw = jaw;
            this._watchedPartTypes = watchedPartTypes;
            if ((DentalData.Config.ApplicationSettings.AutoImporterTimerMilliseconds > 0) && DentalData.Config.ApplicationSettings.AutoImporterTimerEnabled)
            {
                // Elapsed fires on a thread-pool thread, so OnTimerEvent asks DoCheck for deferred
                // raising, which hands the handlers to the UI dispatcher.
                this._timer = new Timer((double)DentalData.Config.ApplicationSettings.AutoImporterTimerMilliseconds);
                this._timer.Elapsed += new ElapsedEventHandler(this.OnTimerEvent);
                this._timer.AutoReset = true;
                this._timer.Start();
            }
            if (DentalData.Config.ApplicationSettings.AutoImporterUseFileSystemWatcher && (jaw != null))
            {
                // If setting up the watcher fails, the error is reported and the instance keeps
                // working with its polling and activation triggers.
                try
                {
                    string projectDir = jaw.ProjectDir;
                    if (!String.IsNullOrWhiteSpace(projectDir) && Directory.Exists(projectDir))
                    {
                        this._fileSystemWatcher = new FileSystemWatcher(projectDir);
                        this._fileSystemWatcher.Created += new FileSystemEventHandler(this._fileSystemWatcher_Created);
                        this._fileSystemWatcher.Renamed += new RenamedEventHandler(this._fileSystemWatcher_Renamed);
                        this._fileSystemWatcher.Deleted += new FileSystemEventHandler(this._fileSystemWatcher_Deleted);
                        this._fileSystemWatcher.Changed += new FileSystemEventHandler(this._fileSystemWatcher_Changed);
                        // Only the top level is watched, which matches Directory.GetFiles in
                        // DoCheck, since that also lists no subfolders.
                        this._fileSystemWatcher.IncludeSubdirectories = false;
                        this._fileSystemWatcher.EnableRaisingEvents = true;
                        this._fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

                        // The debounce timer runs on the main window's dispatcher, or the
                        // application's if there is no window, so its Tick and the scan it starts
                        // happen on that UI thread. It starts disabled; watcher notifications
                        // start it and Tick stops it. Changes that arrive while it runs are
                        // collected into the same pending set and handled by one Tick.
                        this._fileSystemWatcherDispatcherTimer = new DispatcherTimer(DispatcherPriority.Background, this.MainWindow != null ? this.MainWindow.Dispatcher : Application.Current.Dispatcher);
                        this._fileSystemWatcherDispatcherTimer.IsEnabled = false;
                        this._fileSystemWatcherDispatcherTimer.Interval = TimeSpan.FromMilliseconds((double)DentalData.Config.ApplicationSettings.AutoImporterUseFileSystemWatcherWaitTimerMilliseconds);
                        this._fileSystemWatcherDispatcherTimer.Tick += new EventHandler(this._fileSystemWatcherDispatcherTimer_Tick);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("AutoImporterUseFileSystemWatcher failed", ex), true);
                }
            }
            if (this.MainWindow != null)
            {
                if (DentalData.Config.ApplicationSettings.AutoImporterWatchMainWindowActivated)
                {
                    // Removing before adding keeps at most one subscription of this instance's
                    // handler.
                    this.MainWindow.StateChanged -= new EventHandler(this.MainWindow_StateChanged);
                    this.MainWindow.StateChanged += new EventHandler(this.MainWindow_StateChanged);
                    this.MainWindow.Activated -= new EventHandler(this.mainWindow_Activated);
                    this.MainWindow.Activated += new EventHandler(this.mainWindow_Activated);
                }
                if (DentalData.Config.ApplicationSettings.AutoImporterWatchApplicationActivated && (Application.Current != null))
                {
                    Application.Current.Activated -= new EventHandler(this.ApplicationCurrent_Activated);
                    Application.Current.Activated += new EventHandler(this.ApplicationCurrent_Activated);
                }
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher once the wait interval has passed since a watcher notification
        /// started the timer. Stopping it first makes each start yield a single Tick.
        /// </summary>
        private void _fileSystemWatcherDispatcherTimer_Tick(object? sender, EventArgs e)
        {
            if ((m_Disposing.GetValueOrDefault(false)) || (m_Disposed))
            {
                return;
            }
            try
            {
                if (this._fileSystemWatcherDispatcherTimer != null)
                {
                    this._fileSystemWatcherDispatcherTimer.Stop();
                }
                else
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
            List<string> pendingEventsCopyAndClear = null;
            // The set is swapped out under its lock because watcher callbacks add to it from other
            // threads. Paths arriving after this point start the timer again.
            lock (this._fileSystemWatcherDispatcherTimerPendingFileNames)
            {
                pendingEventsCopyAndClear = this._fileSystemWatcherDispatcherTimerPendingFileNames.ToList();
                this._fileSystemWatcherDispatcherTimerPendingFileNames.Clear();
            }

            if ((pendingEventsCopyAndClear != null) && (pendingEventsCopyAndClear.Count > 0))
            {
                // Only paths already in the registry are flagged here, and not while their report
                // is running. New files are added by the scan in DoCheck, where a fresh entry
                // counts as pending anyway. Deleted files get flagged too, but EventRaisePending
                // reports false for a missing file. Paths must match registry keys exactly,
                // because the dictionary compares strings case-sensitively.
                if (null != _FileInfos)
                {
                    lock (_FileInfos)
                    {
                        foreach (string fn in pendingEventsCopyAndClear)
                        {
                            if (_FileInfos.TryGetValue(fn, out AutoImporter.FoundFileInfo fileInfo))
                            {
                                if ((fileInfo != null) && !fileInfo.EventReportingIsRunningRightNow.GetValueOrDefault(false))
                                {
                                    fileInfo.EventRaisePending = true;
                                }
                            }
                        }
                    }
                }
            }
            // This already runs on the dispatcher thread, so handlers are invoked directly.
            this.DoCheck(true, false);
        }

        /// <summary>
        /// Shared by the four watcher callbacks, which FileSystemWatcher raises on thread-pool
        /// threads. Repeated notifications for one path collapse in the HashSet, and a rename
        /// records the new path.
        /// </summary>
        private void _fileSystemWatcher_EventTrigger(object sender, FileSystemEventArgs e)
        {
            if ((m_Disposing.GetValueOrDefault(false)) || (m_Disposed))
            {
                return;
            }
            if (this._fileSystemWatcherDispatcherTimer == null)
            {
                return;
            }
            lock (this._fileSystemWatcherDispatcherTimerPendingFileNames)
            {
                this._fileSystemWatcherDispatcherTimerPendingFileNames.Add(e.FullPath);
            }
            try
            {
                this._fileSystemWatcherDispatcherTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        private void _fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            this._fileSystemWatcher_EventTrigger(sender, e);
        }

        private void _fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            this._fileSystemWatcher_EventTrigger(sender, e);
        }

        private void _fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            this._fileSystemWatcher_EventTrigger(sender, e);
        }

        private void _fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            this._fileSystemWatcher_EventTrigger(sender, e);
        }

        /// <summary>
        /// Activation checks pass through the same 300 ms throttle as polling, so a quick series of
        /// activations scans at most once in that window.
        /// </summary>
        private void ApplicationCurrent_Activated(object? sender, EventArgs e)
        {
            if ((m_Disposing.GetValueOrDefault(false)) || (m_Disposed))
            {
                return;
            }
            if (this.jaw == null)
            {
                return;
            }
            this.DoCheck(false, false);
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if ((m_Disposing.GetValueOrDefault(false)) || (m_Disposed))
            {
                return;
            }
            if (this.jaw == null)
            {
                return;
            }
            if (this.MainWindow == null)
            {
                return;
            }
            this.DoCheck(false, false);
        }

        private void mainWindow_Activated(object sender, EventArgs e)
        {
            if ((m_Disposing.GetValueOrDefault(false)) || (m_Disposed))
            {
                return;
            }
            if (this.jaw == null)
            {
                return;
            }
            if (this.MainWindow == null)
            {
                return;
            }
            this.DoCheck(false, false);
        }

        /// <summary>
        /// Called on a timer thread; DoCheck's own guards cover disposal and a missing jaw.
        /// </summary>
        public void OnTimerEvent(object sender, ElapsedEventArgs e)
        {
            this.DoCheck(false, false);
        }

        /// <summary>
        /// Scans the project folder and registers what it finds, then raises pending events unless
        /// dontRaiseAnyEvents is set. The raising step sits in finally, so it also runs when the
        /// scan is skipped by the throttle, by a missing folder or by an exception. Only disposal
        /// or a null jaw skip it. Returns null on every path.
        /// </summary>
        public bool? DoCheck(bool raiseEventsImmediatelyOnThisThread = true, bool dontRaiseAnyEvents = false)
        {
            if ((m_Disposing.GetValueOrDefault(false)) || (m_Disposed))
            {
                return null;
            }
            if (this.jaw == null)
            {
                return null;
            }
            try
            {
                // A scan starting less than 300 ms after the last completed one is skipped.
                // Example: with the last scan at t, a call at t+200 ms skips and one at t+350 ms
                // scans. With no previous scan, MinValue makes the gap huge.
                if ((DateTime.Now - this.LastCheckTime.GetValueOrDefault(DateTime.MinValue)).TotalMilliseconds < 300.0)
                {
                    return null;
                }
                string projectDir = this.jaw.ProjectDir;
                if (String.IsNullOrWhiteSpace(projectDir))
                {
                    return null;
                }
                if (!Directory.Exists(projectDir))
                {
                    return null;
                }
                // Only top-level files are listed. An empty folder skips matching but still
                // updates LastCheckTime.
                string[] filesInProjectDir = Directory.GetFiles(projectDir);
                if (filesInProjectDir.Length != 0)
                {
                    // PartialFramework_CAD is the only part type scanned for, and only when this
                    // instance watches it.
                    if (this.WatchedPartTypes.Any(delegate (ToothPartType tpt) {
                        return tpt == ToothPartType.PartialFramework_CAD;
                    }))
                    {
                        List<FoundFileInfo>? foundFiles = FindAllPartialFrameworkCADFilesInFolder(projectDir, filesInProjectDir);
                        if (foundFiles != null)
                        {
                            RegisterFoundFiles(foundFiles);
                        }
                    }
                }
                // Set only after a scan that did not throw, so after an exception the next call is
                // not throttled.
                this.LastCheckTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                ErrorReporting.HandleException(ex, true);
            }
            finally
            {
                if (!dontRaiseAnyEvents && (this.jaw != null))
                {
                    RaisePendingEvents(raiseEventsImmediatelyOnThisThread);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing is found. A file counts if its base name
        /// ends in -partialframework_cad or if a .partialinfo file in the folder lists it.
        /// </summary>
        public static List<FoundFileInfo>? FindAllPartialFrameworkCADFilesInFolder(string projectDir, string[]? knownFilesOrNullForAll = null)
        {
            var files = (knownFilesOrNullForAll != null) ? knownFilesOrNullForAll : Directory.GetFiles(projectDir);
            List<string> partialInfoFilesList = new List<string>();
            List<string> partialFrameworkFilesList = new List<string>();

            foreach (string fileName in files)
            {
                // Matching is case-insensitive because the name is lowered first. Example:
                // Case-PartialFramework_CAD.stl lowers to a base name ending in
                // -partialframework_cad and is taken, while notes.partialinfo goes to the info
                // list.
                string lowerFileName = fileName.ToLowerInvariant();
                if (lowerFileName.EndsWith(".partialinfo"))
                {
                    partialInfoFilesList.Add(fileName);
                }
                else if (Path.GetFileNameWithoutExtension(lowerFileName).EndsWith("-partialframework_cad"))
                {
                    partialFrameworkFilesList.Add(fileName);
                }
            }
            if ((partialInfoFilesList.Count > 0) || (partialFrameworkFilesList.Count > 0))
            {
                foreach (string pifn in partialInfoFilesList)
                {
                    try
                    {
                        // A .partialinfo file that cannot be read is skipped, and the others are
                        // still processed.
                        string fileContents = File.ReadAllText(pifn);
                        // UsedReconstructionFile blocks are cut out first, so FileName tags inside
                        // them are not taken as framework files.
                        fileContents = regExPartialInfoPartialFileRemoveUsedReconstructionFile.Replace(fileContents, "");
                        // Singleline lets a block span line breaks, and the lazy pattern keeps
                        // each PartialFile block separate from the next.
                        foreach (Match partialFileMatch in regExPartialInfoPartialFile.Matches(fileContents))
                        {
                            foreach (Match xmlTag in regExXmlFileNameTag.Matches(partialFileMatch.Value))
                            {
                                // Groups holds the whole tag match, which starts with '<' and is
                                // skipped below, and the captured file name.
                                foreach (var tagGroup in xmlTag.Groups)
                                {
                                    var frameworkFileName = ((Group)tagGroup).Value;
                                    if (!String.IsNullOrWhiteSpace(frameworkFileName))
                                    {
                                        if (!frameworkFileName.StartsWith("<"))
                                        {
                                            try
                                            {
                                                // Names are resolved against the .partialinfo file's
                                                // folder. A name already in the list (compared
                                                // case-insensitively) is skipped, and a referenced
                                                // file that does not exist is ignored.
                                                string fnFull = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pifn), frameworkFileName);
                                                if (partialFrameworkFilesList.Any(q => q.ToLowerInvariant() == fnFull.ToLowerInvariant()))
                                                {
                                                    continue;
                                                }
                                                if (File.Exists(fnFull))
                                                {
                                                    partialFrameworkFilesList.Add(fnFull);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                if (partialFrameworkFilesList.Count > 0)
                {
                    List<FoundFileInfo> foundFiles = new List<FoundFileInfo>();
                    foreach (string fn in partialFrameworkFilesList)
                    {
                        // Each FoundFileInfo captures the file's size and UTC timestamps at this
                        // moment; RegisterFoundFiles compares these snapshots.
                        foundFiles.Add(new FoundFileInfo(fn, ToothPartType.PartialFramework_CAD));
                    }
                    return foundFiles;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a copy taken under the registry lock, so callers can enumerate it while scans
        /// update the dictionary.
        /// </summary>
        public static List<FoundFileInfo> FileInfos
        {
            get
            {
                lock (_FileInfos)
                {
                    return _FileInfos.Values.ToList();
                }
            }
        }


        /// <summary>
        /// Empties the registry shared by all instances. Files still on disk are registered as new
        /// on the next scan and reported again.
        /// </summary>
        public static void ClearAllFileInfos()
        {
            lock (_FileInfos)
            {
                _FileInfos.Clear();
            }
        }

        /// <summary>
        /// Entries without a part type never match.
        /// </summary>
        public static List<FoundFileInfo> FileInfosByPartType(ToothPartType tp)
        {
            return AutoImporter.FileInfos
                .Where(f => f.PartType.HasValue && (f.PartType.Value == tp))
                .ToList();
        }

        public static bool? ToothPartCanBeImportedForTooth(Tooth t, ToothPartType tpt)
        {
            return ToothPartCanBeImportedForToothAny(new List<Tooth>() { t }, tpt);
        }
        /// <summary>
        /// Returns true when any registered file of the given part type still exists on disk,
        /// otherwise null; it never returns false. The teeth are only checked for null or empty.
        /// </summary>
        public static bool? ToothPartCanBeImportedForToothAny(List<Tooth> teeth, ToothPartType tpt)
        {
            if (teeth == null)
            {
                return null;
            }
            if (teeth.Count == 0)
            {
                return null;
            }
            foreach (FoundFileInfo fi in FileInfosByPartType(tpt))
            {
                if (fi.Exists)
                {
                    return true;
                }
            }
            return null;
        }

        /// <summary>
        /// Entries are keyed by full path. An unchanged file keeps its existing entry and that
        /// entry's event state, so it is not reported again. A changed or new file gets the fresh
        /// entry; its LastEventReported is still MinValue, so it counts as pending at the next
        /// raise.
        /// </summary>
        protected void RegisterFoundFiles(List<FoundFileInfo> filesDetected)
        {
            if ((filesDetected == null) || (filesDetected.Count == 0))
            {
                return;
            }

            foreach (FoundFileInfo foundFile in filesDetected)
            {
                string fn = foundFile.FileName;
                lock (_FileInfos)
                {
                    if (AutoImporter._FileInfos.TryGetValue(fn, out AutoImporter.FoundFileInfo knownFile))
                    {
                        if (foundFile.SizeAndTimeStampsEqual(knownFile))
                        {
                            // Unchanged file, already known
                            continue;
                        }

                        // Carries over when the path was first seen, across its versions.
                        foundFile.FirstVersionSeen = knownFile.FirstVersionSeen;
                        AutoImporter._FileInfos[fn] = foundFile;
                        Trace.WriteLine("AutoImporter.RegisterFoundUpdatedFile(" + fn + ")");
                    }
                    else
                    {
                        Trace.WriteLine("AutoImporter.RegisterFoundNewFile(" + fn + ")");
                        AutoImporter._FileInfos[fn] = foundFile;
                    }
                }
            }
        }

        private static Regex regExPartialInfoPartialFile = new Regex("<PartialFile>(.+?)</PartialFile>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static Regex regExPartialInfoPartialFileRemoveUsedReconstructionFile = new Regex("<UsedReconstructionFile>(.+?)</UsedReconstructionFile>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static Regex regExXmlFileNameTag = new Regex("<FileName>(.+?)</FileName>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Static, so subscribers receive the files of every instance as lists of FoundFileInfo.
        /// </summary>
        public static event OnAutoImporterFileEventHandler OnAutoImporterFileEvent = null;


        /// <summary>
        /// Registry shared by all instances and threads; every access in this class locks the
        /// dictionary itself.
        /// </summary>
        private static Dictionary<string, FoundFileInfo> _FileInfos = new Dictionary<string, FoundFileInfo>();

        private Window? MainWindow;

        private FileSystemWatcher? _fileSystemWatcher;
        private DispatcherTimer? _fileSystemWatcherDispatcherTimer;
        /// <summary>
        /// Paths reported by the watcher since the last Tick, guarded by locking the set.
        /// </summary>
        private HashSet<string> _fileSystemWatcherDispatcherTimerPendingFileNames = new HashSet<string>();

        private System.Timers.Timer? _timer;
        private DateTime? LastCheckTime = null;


        /// <summary>
        /// A snapshot of one file's size and UTC timestamps, plus its reporting state.
        /// RegisterFoundFiles replaces the snapshot when the file changes, and
        /// RaiseOnAutoImporterFileEvent updates the reporting fields.
        /// </summary>
        public class FoundFileInfo
        {
            public string FileName;
            public long FileSize;
            public DateTime LastWriteTime = DateTime.MinValue;
            public DateTime CreateTime = DateTime.MinValue;
            public DateTime FirstVersionSeen = DateTime.MinValue;
            public DateTime LastVersionSeen = DateTime.MinValue;

            public DateTime LastEventReported = DateTime.MinValue;
            public bool? EventReportingIsRunningRightNow;
            private bool? _EventRaisePending;

            public ToothPartType? PartType;

            /// <summary>
            /// Decides whether a rescanned file changed; timestamps are compared exactly.
            /// </summary>
            public bool SizeAndTimeStampsEqual(FoundFileInfo f)
            {
                return (this.FileSize == f.FileSize)
                    && (this.LastWriteTime == f.LastWriteTime)
                    && (this.CreateTime == f.CreateTime);
            }

            /// <summary>
            /// If the file cannot be read, the size stays 0 and the timestamps stay MinValue, so a
            /// later readable snapshot will differ from it.
            /// </summary>
            public FoundFileInfo(string f, ToothPartType? tpt)
            {
                this.PartType = tpt;
                this.FileName = f;
                try
                {
                    FileInfo fi = new FileInfo(f);
                    this.LastWriteTime = fi.LastWriteTimeUtc;
                    this.CreateTime = fi.CreationTimeUtc;
                    this.FileSize = fi.Length;
                    this.FirstVersionSeen = DateTime.UtcNow;
                    this.LastVersionSeen = DateTime.UtcNow;
                }
                catch
                {
                }
            }

            public bool Exists
            {
                get
                {
                    try
                    {
                        if (!String.IsNullOrWhiteSpace(this.FileName))
                        {
                            if (File.Exists(this.FileName))
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    return false;
                }
            }

            /// <summary>
            /// A missing file is never pending. A file never reported is pending regardless of the
            /// flag, and a file in the middle of a report is not pending.
            /// </summary>
            public bool EventRaisePending
            {
                get
                {
                    if (!Exists)
                    {
                        return false;
                    }

                    if (this.LastEventReported <= DateTime.MinValue)
                    {
                        return true;
                    }

                    if (this.EventReportingIsRunningRightNow.GetValueOrDefault(false))
                    {
                        return false;
                    }

                    return _EventRaisePending.GetValueOrDefault(false);
                }
                set
                {
                    _EventRaisePending = value;
                }
            }
        }

        /// <summary>
        /// Reports every registry entry whose EventRaisePending is true.
        /// </summary>
        public void RaisePendingEvents(bool raiseImmediatelyOnThisThread)
        {
            this.RaiseOnAutoImporterFileEvent(null, raiseImmediatelyOnThisThread);
        }

        /// <summary>
        /// An explicit list selects registry entries by reference, since FoundFileInfo does not
        /// override Equals; null selects all pending entries.
        /// </summary>
        public void RaiseOnAutoImporterFileEvent(List<FoundFileInfo>? filesOrNullForAllPending, bool raiseImmediatelyOnThisThread)
        {
            if (m_Disposed || (m_Disposing.GetValueOrDefault(false)))
            {
                return;
            }

            if (this.jaw == null)
            {
                return;
            }

            List<FoundFileInfo> files = new List<FoundFileInfo>();
            lock (_FileInfos)
            {
                if (filesOrNullForAllPending != null)
                {
                    files.AddRange(_FileInfos.Values.Where(f => filesOrNullForAllPending.Contains(f)));
                }
                else
                {
                    files.AddRange(_FileInfos.Values.Where(f => f.EventRaisePending));
                }
            }
            if ((files == null) || (files.Count == 0))
            {
                return;
            }

            // Entries still being reported are dropped, so one file is never handed to handlers
            // twice at the same time.
            files.RemoveAll(f => (f == null) || f.EventReportingIsRunningRightNow.GetValueOrDefault(false));
            if (files.Count == 0)
            {
                return;
            }

            var me = this;

            // If any registry entry is still being reported, this call is postponed. It is queued
            // on the dispatcher at ApplicationIdle priority and run again from the start, so it
            // picks its files then. This keeps a handler that triggers another check from starting
            // a nested report.
            bool reentrantDispatcher = files.Any(f => f.EventReportingIsRunningRightNow.GetValueOrDefault(false));

            if (!reentrantDispatcher)
            {
                lock (_FileInfos)
                {
                    reentrantDispatcher = _FileInfos.Values.Any(f => (f != null) ? (f.EventReportingIsRunningRightNow.GetValueOrDefault(false)) : false);
                }
            }
            if (reentrantDispatcher)
            {
                System.Windows.Threading.Dispatcher? d = this.MainWindow != null ? this.MainWindow.Dispatcher : this.jaw.Dispatcher;
                if (d == null) return;

                d.BeginInvoke(delegate ()
                {
                    if ((me.m_Disposed) || (me.m_Disposing.GetValueOrDefault(false)))
                    {
                        return;
                    }

                    try
                    {
                        RaiseOnAutoImporterFileEvent(filesOrNullForAllPending, raiseImmediatelyOnThisThread);
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.HandleException(new Exception("RaiseOnAutoImporterFileEventHandlerErrorReentrantProtection", ex), true);
                    }
                }, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                // With no subscribers nothing is marked, so the entries stay pending for a later
                // call.
                OnAutoImporterFileEventHandler ev = OnAutoImporterFileEvent;
                if (ev != null)
                {
                    // The files are marked reported and busy before any handler runs. A check
                    // started from inside the handler therefore neither selects them again nor
                    // starts a nested report.
                    DateTime now = DateTime.UtcNow;
                    foreach (FoundFileInfo f in files)
                    {
                        f.LastEventReported = now;
                        f.EventRaisePending = false;
                        f.EventReportingIsRunningRightNow = true;
                    }

                    // Immediate raising is used from the debounce Tick, which already runs on the
                    // dispatcher thread; otherwise the handler is queued at Input priority. Either
                    // way the busy flags are cleared in finally, even if a handler throws.
                    if (raiseImmediatelyOnThisThread)
                    {
                        // Immediately
                        try
                        {
                            ev(files);
                        }
                        catch (Exception ex)
                        {
                            ErrorReporting.HandleException(new Exception("RaiseOnAutoImporterFileEventHandlerError", ex), true);
                        }
                        finally
                        {
                            foreach (FoundFileInfo f in files)
                            {
                                f.EventReportingIsRunningRightNow = false;
                            }
                        }
                    }
                    else
                    {
                        // Uses the main window's dispatcher, falling back to the jaw's.
                        System.Windows.Threading.Dispatcher? d = this.MainWindow != null ? this.MainWindow.Dispatcher : this.jaw.Dispatcher;

                        try
                        {
                            if (d != null)
                            {
                                d.BeginInvoke(delegate ()
                                {
                                    // If disposal happens before this runs, the handler is skipped
                                    // and the busy flags are cleared.
                                    if ((me.m_Disposed) || (me.m_Disposing.GetValueOrDefault(false)))
                                    {
                                        foreach (FoundFileInfo f in files)
                                        {
                                            f.EventReportingIsRunningRightNow = false;
                                        }
                                        return;
                                    }

                                    try
                                    {
                                        ev(files);
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorReporting.HandleException(new Exception("RaiseOnAutoImporterFileEventHandlerError", ex), true);
                                    }
                                    finally
                                    {
                                        foreach (FoundFileInfo f in files)
                                        {
                                            f.EventReportingIsRunningRightNow = false;
                                        }
                                    }
                                }, DispatcherPriority.Input);
                            }

                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
