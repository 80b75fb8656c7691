/*
 * Coordinates undo and redo across a group of ViewerObject parts, each of which keeps its own
 * chain of timestamped backups. AddPart stores a fresh backup for a part and records two values:
 * that step's time as the part's baseline, and the backup ID the part had before it was added.
 * UndoAction and RedoAction first store any unsaved edits and then call HandleUndoRedoInternally.
 * That method sorts the parts by their current and next step times and steps them one at a time,
 * over repeated passes, accepting only steps whose times sit next to a step already taken. Start
 * and end events frame every action, a success or failure event fires in between, and most members
 * lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using static DentalData.Config;

namespace DentalHelperLib
{
    /// <summary>
    /// isUndo is true when raised from UndoAction and false when raised from RedoAction.
    /// </summary>
    public delegate void UndoRedoActionEventHandler(Object sender, Boolean isUndo);
    /// <summary>
    /// Disposing clears the part-to-baseline map but leaves each part's backups and the recorded
    /// pre-registration IDs in place.
    /// </summary>
    public class UndoRedoControlInformation : IUndoRedoControlInformation, IDisposable
    {
        /// <summary>
        /// Lets the body of Dispose run once, whether the first call comes from the finalizer or
        /// from a caller.
        /// </summary>
        bool wasDisposed;
        /// <summary>
        /// Runs on the finalizer thread; the wasDisposed flag makes this call do nothing if Dispose
        /// already ran.
        /// </summary>
        ~UndoRedoControlInformation()
        {
            Dispose();
        }
        public void Dispose()
        {
            if (wasDisposed)
                return;
            wasDisposed = true;

            // Copies the keys first, because RemovePart removes entries from this dictionary, and
            // removing during a foreach over its Keys throws InvalidOperationException.
            var wList = new List<ViewerObject>();
            foreach (var tp in _BackupObjectsAndTimeValues.Keys)
            {
                wList.Add(tp);
            }
            foreach (var tp in wList)
            {
                // Uses the one-argument overload, so parts are not unregistered from
                // ToothPartBackup here.
                RemovePart(tp);
            }
            _BackupObjectsAndTimeValues.Clear();
        }
        /// <summary>
        /// Baseline per registered part: the time of the backup step stored when the part was
        /// added, or when that step was last overwritten. HandleUndoRedoInternally will not undo a
        /// part to a step older than this time.
        /// </summary>
        Dictionary<ViewerObject, ulong> _BackupObjectsAndTimeValues = new Dictionary<ViewerObject, ulong>();
        /// <summary>
        /// Backup ID each part had just before registration; a negative value means its state
        /// matched no stored backup. RemovePart does not remove these entries, so
        /// RemoveBackupsAfterUndoRedoControlInformationUsage and PartChangedSinceBackup still see
        /// removed parts.
        /// </summary>
        Dictionary<ViewerObject, Int32> m_IDsBeforeUndoRedoControlInformation = new Dictionary<ViewerObject, Int32>();
        public List<ViewerObject> Parts {
            get {
                // Returns a copy, so callers can enumerate it while parts are being removed.
                return new List<ViewerObject>(_BackupObjectsAndTimeValues.Keys);
            }
        }
        public Dictionary<ViewerObject, ulong> BackupObjectsAndTimeValues {
            get {
                // Returns the live dictionary, not a copy; callers that change it change the
                // baselines used by every undo and redo check.
                return _BackupObjectsAndTimeValues;
            }
        }
        /// <summary>
        /// Raised when neither undo nor redo managed to step any part.
        /// </summary>
        public event UndoRedoActionEventHandler OnUndoRedoActionFailedEvent;
        public event UndoRedoActionEventHandler OnUndoRedoActionSuccessEvent;
        /// <summary>
        /// Static, so it reaches subscribers of every instance; it is raised right after the
        /// instance success event.
        /// </summary>
        public static event UndoRedoActionEventHandler
            OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime;
        /// <summary>
        /// Start is raised before any backups are stored; End is raised from a finally block, so it
        /// fires even when the action fails or throws.
        /// </summary>
        public event UndoRedoActionEventHandler OnUndoRedoActionStart;
        public event UndoRedoActionEventHandler OnUndoRedoActionEnd;
        /// <summary>
        /// Controls how UndoAction treats parts whose Backup_FindBackupID is negative, meaning they
        /// have edits not yet stored. Discard and IgnoreTheseParts skip the storing pass in
        /// UndoAction. IgnoreTheseParts also leaves those parts out of the undo itself.
        /// </summary>
        public enum UndoActionStoreExistingNonSavedStateMode: Int32
        {
            DiscardExistingNoNSavedStatesWhichWillNotAllowRedo = -1,
            Default = 0,
            StoreExistingNoNSavedStatesToAllowRedo = 1,
            IgnoreTheseParts = 2,
        }
        /// <summary>
        /// When set to non-zero flags, every backup this instance stores is followed by
        /// Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing with them. When null or
        /// zero, only the plain backup is stored.
        /// </summary>
        private AdditionalVertexDataFlags? _AdditionalVertexDataFlagsToStore = null;
        public AdditionalVertexDataFlags? AdditionalVertexDataFlagsToStore {
            get {
                return _AdditionalVertexDataFlagsToStore;
            }
            set {
                _AdditionalVertexDataFlagsToStore = value;
            }
        }

        public UndoRedoControlInformation()
        {
        }
        /// <summary>
        /// Sets the extra vertex data to store with every backup this instance makes.
        /// </summary>
        public UndoRedoControlInformation(AdditionalVertexDataFlags AdditionalVertexDataFlags)
        {
            _AdditionalVertexDataFlagsToStore = AdditionalVertexDataFlags;
        }
        // additional data for UndoRedo Control:
        public void RemoveBackupsAfterUndoRedoControlInformationUsage()
        {
            lock (this)
            {
                foreach (ViewerObject part in m_IDsBeforeUndoRedoControlInformation.Keys)
                {
                    if (part == null || part.IsDisposedViewerObject )
                        continue;
                    Int32 indexToBeUsedAsCommonStart = m_IDsBeforeUndoRedoControlInformation[part];
                    if (indexToBeUsedAsCommonStart < 0 )
                    {
                        part.Backup_RemoveAll();
                    }
                    else
                    {
                        part.Backup_RemoveAllAfterID(indexToBeUsedAsCommonStart);
                    }
                }
                return;
            }
        }
        /// <summary>
        /// Records only the part's current backup ID. No backup is stored and no baseline is set,
        /// so the part takes no part in undo or redo, but PartChangedSinceBackup can still report
        /// on it. The first recorded ID is kept; later calls do not update it.
        /// </summary>
        public void RegisterPartWithoutBackup(ViewerObject part)
        {
            lock (this)
            {
                if (part != null && !m_IDsBeforeUndoRedoControlInformation.ContainsKey(part))
                {
                    m_IDsBeforeUndoRedoControlInformation.Add(part, part.Backup_FindBackupID());
                }
            }
        }
        /// <summary>
        /// Takes the larger of the newest current-step time over all parts and the newest baseline.
        /// For example, baselines 100 and 200 with current steps 150 and 180 give 200. With no
        /// parts it returns 0.
        /// </summary>
        public ulong CurrentBackupTime()
        {
            if (_BackupObjectsAndTimeValues.Count == 0)
                return 0;
            return Math.Max(
                _BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetTimeOfCurrentStep()),
                _BackupObjectsAndTimeValues.Values.Max()
                );
        }
        /// <summary>
        /// Entry 0 is the earliest first-step time over all parts, and 0 if any part has no
        /// backups. Each later entry i is the latest time of step i among parts with more than i
        /// backups. The list has as many entries as the longest chain, and at least one.
        /// </summary>
        public List<ulong> BackupTimes()
        {
            var wList = new List<ulong>();
            if (_BackupObjectsAndTimeValues.Count == 0)
                return wList;
            // wCount is the longest backup chain among the parts; the -1 floor and the check below
            // return an empty list if no count is 0 or more.
            var wCount = Math.Max(
                _BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetCount()),
                -1
                );
            if (wCount < 0)
                return wList;
            // Uses Min, so a single part with no backups pulls entry 0 down to 0.
            var wLastBackupTime = _BackupObjectsAndTimeValues.Min(
                kvp => kvp.Key.Backup_GetCount() > 0 ? kvp.Key.Backup_GetTimeOfStep(0) : 0
                );
            wList.Add(wLastBackupTime);
            // Example: part A has step times [10, 40] and part B has [20, 30, 60]. Entry 0 is
            // min(10, 20) = 10, entry 1 is max(40, 30) = 40, and entry 2 is max(0 for A, 60) = 60.
            for (Int32 i = 1; i < wCount; i++)
            {
                wLastBackupTime = _BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetCount() > i ? kvp.Key.Backup_GetTimeOfStep(i) : 0);
                wList.Add(wLastBackupTime);
            }
            return wList;
        }
        /// <summary>
        /// True as soon as any part reports a non-zero next-redo time, whatever its baseline.
        /// AreFurtherRedoStepsAvailable applies the baseline check as well.
        /// </summary>
        public bool IsNextRedoStepPossible()
        {
            if (_BackupObjectsAndTimeValues.Count == 0)
                return false;
            return Math.Max(
                _BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetTimeOfNextRedoStep()),
                0
                ) > 0;
        }
        /// <summary>
        /// Same test for undo: any non-zero next-undo time counts, even one older than the part's
        /// baseline.
        /// </summary>
        public bool IsNextUndoStepPossible()
        {
            if (_BackupObjectsAndTimeValues.Count == 0)
                return false;
            return Math.Max(
                _BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetTimeOfNextUndoStep()),
                0
                ) > 0;
        }
        /// <summary>
        /// A part with a negative backup ID has unstored edits, so it counts as a change whatever
        /// the times are. Otherwise the result compares times; for example, with backupTime 500 and
        /// a later stored step at 620, it returns true.
        /// </summary>
        public bool AnyChangesSince(ulong backupTime)
        {
            if (_BackupObjectsAndTimeValues.Keys.Any(p => p.Backup_FindBackupID() < 0))
                return true;
            return CurrentBackupTime() > backupTime;
        }
        /// <summary>
        /// Leaves the recorded pre-registration ID unchanged when a registered part is overwritten.
        /// </summary>
        public void AddPart(ViewerObject part, Boolean overWriteBackup)
        {
            AddPart(part, overWriteBackup, false);
        }
        /// <summary>
        /// A new part gets its pre-registration ID recorded, a backup stored, its baseline set and
        /// a ToothPartBackup registration. For a part already present, a call with overWriteBackup
        /// false does nothing. With overWriteBackup true, a fresh backup is stored and the baseline
        /// moves to it, and the recorded ID is reset only when the third flag is set. Null is
        /// ignored.
        /// </summary>
        public void AddPart(ViewerObject part, Boolean overWriteBackup, Boolean overWriteBackupAlsoOverwritesVeryFirstBackupID)
        {
            lock (this)
            {

                if (part == null)
                    return;

                if (_BackupObjectsAndTimeValues.ContainsKey(part))
                {
                    if (overWriteBackup)
                    {
                        /*
                         * UndoRedo is flawed!
                         * Due to the expected sequence of UndoRedo calls, it is very difficult to backup a series of changes like automatic tooth separation on a teeth module.
                            In that situation, one would need to backup all teeth changes, until backup is finished again.
                            To prevent that, as a very simple workaround, we place a "lock" on the backup procedures during that time.
                         *  */
                        System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || part.Backup_TemporarilyDisabled == false
                            , "Backup_TemporarilyDisabledLock must not be present when AddPart is called for overwrite (which also happens when a BackupUpcomingChangesSynchronizer is present): " + part.Name);
                        // The additional vertex data is written after the store, so it goes into
                        // the step that was just created.
                        part.Backup_StoreData(true);
                        if (AdditionalVertexDataFlagsToStore.HasValue
                            && AdditionalVertexDataFlagsToStore.Value != (AdditionalVertexDataFlags) 0)
                            part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
                        // Moving the baseline forward means undo through this instance can no
                        // longer reach steps before this overwrite.
                        _BackupObjectsAndTimeValues[part] = part.Backup_GetTimeOfCurrentStep();
                        if(overWriteBackupAlsoOverwritesVeryFirstBackupID)
                        {
                            m_IDsBeforeUndoRedoControlInformation[part] = part.Backup_FindBackupID();
                        }
                    }
                    return;
                }

                /*
                 * UndoRedo is flawed!
                 * Due to the expected sequence of UndoRedo calls, it is very difficult to backup a series of changes like automatic tooth separation on a teeth module.
                    In that situation, one would need to backup all teeth changes, until backup is finished again.
                    To prevent that, as a very simple workaround, we place a "lock" on the backup procedures during that time.
                 *  */
                System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || part.Backup_TemporarilyDisabled == false
                    , "Backup_TemporarilyDisabledLock must not be present when AddPart is called initially (which also happens when a BackupUpcomingChangesSynchronizer is present): " + part.Name);
                // Read before storing, so the value reflects the part's state before this
                // instance's own backup; a negative value means the part had unstored edits.
                m_IDsBeforeUndoRedoControlInformation[part] = part.Backup_FindBackupID();


                part.Backup_StoreData(true);
                if (AdditionalVertexDataFlagsToStore.HasValue
                    && AdditionalVertexDataFlagsToStore.Value != (AdditionalVertexDataFlags)0)
                    part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);


                // Add cannot meet a duplicate here, because parts already present returned in the
                // branch above.
                _BackupObjectsAndTimeValues.Add(part, part.Backup_GetTimeOfCurrentStep());
                // Like the other asserts in this class, this one can only fire when
                // Viewer.CustomerID is 0. It checks the stored step has a non-zero time; zero is
                // the value the step-time checks treat as no step.
                System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || part.Backup_GetTimeOfCurrentStep() != 0, "Backup initial storage: " + part.Name);

                // Only newly added parts are registered in ToothPartBackup; overwrites do not
                // repeat this.
                ToothPartBackup.RegisterPartInBackup(part);
            }
        }

        public void RemovePart(ViewerObject part)
        {
            RemovePart(part, false);
        }
        /// <summary>
        /// Removes only the baseline entry: the part's backups and its recorded pre-registration ID
        /// stay. The ToothPartBackup unregistration happens only if the part was present and the
        /// flag is set.
        /// </summary>
        public void RemovePart(ViewerObject part, Boolean alsoRemoveFromToothPartBackup)
        {
            lock (this)
            {
                if (part == null)
                    return;

                if (_BackupObjectsAndTimeValues.ContainsKey(part))
                {
                    _BackupObjectsAndTimeValues.Remove(part);
                    if (alsoRemoveFromToothPartBackup)
                        ToothPartBackup.UnregisterPartInBackup(part);
                }
            }
        }
        public Boolean HasPart(ViewerObject tp)
        {
            lock (this)
            {
                return tp != null && _BackupObjectsAndTimeValues != null && _BackupObjectsAndTimeValues.ContainsKey(tp);
            }
        }
        public void RemoveParts(Boolean alsoRemoveFromToothPartBackup)
        {
            lock (this)
            {
                if (_BackupObjectsAndTimeValues == null)
                    return;
                // ToArray takes a snapshot, because RemovePart changes the dictionary. The nested
                // lock in RemovePart re-enters without blocking, since Monitor locks are
                // reentrant.
                foreach (var part in _BackupObjectsAndTimeValues.Keys.ToArray())
                {
                    RemovePart(part, alsoRemoveFromToothPartBackup);
                }
            }
        }
        /// <summary>
        /// Returns a three-valued answer. It is null for a null or unknown part, and null for a
        /// registered part whose baseline is 0. Otherwise true or false says whether the part moved
        /// away from the state it had when this instance took it over.
        /// </summary>
        public Boolean? PartChangedSinceBackup(ViewerObject part)
        {
            lock (this)
            {
                if (part == null)
                    return null;

                // Part registered only through RegisterPartWithoutBackup or removed after AddPart:
                // compare its current backup ID with the recorded one. Unsaved (negative) counts
                // as changed.
                if (!_BackupObjectsAndTimeValues.ContainsKey(part)
                    && 
                    m_IDsBeforeUndoRedoControlInformation != null
                    && m_IDsBeforeUndoRedoControlInformation.ContainsKey(part)
                    )
                {
                    Int32 wActualID = part.Backup_FindBackupID();

                    if (wActualID < 0)
                        return true;
                    else if (m_IDsBeforeUndoRedoControlInformation[part] == wActualID)
                        return false;
                    else
                        return true;

                }
                else if (!_BackupObjectsAndTimeValues.ContainsKey(part))
                {
                    return null;
                }

                // Unstored edits always count as a change for registered parts.
                if ( part.Backup_FindBackupID () < 0 )
                    return true;

                var wInitial = _BackupObjectsAndTimeValues[part];
                // default for Boolean? is null, so a zero baseline gives no answer rather than
                // false.
                if (wInitial == 0)
                    return default;

                // Compares step times, not IDs; for example, baseline 1200 with current step 1200
                // gives false, and a newer stored step at 1350 gives true. After undoing back to
                // the baseline step, it reports false again.
                var wNow = part.Backup_GetTimeOfCurrentStep();

                if (wInitial != wNow)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// true maps to StoreExistingNoNSavedStatesToAllowRedo and false to Default; UndoAction
        /// treats both modes alike in its storing pass.
        /// </summary>
        public Boolean UndoAction(Boolean storeExistingNoNSavedStatesToAllowRedo)
        {
            return UndoAction(storeExistingNoNSavedStatesToAllowRedo
                ? UndoActionStoreExistingNonSavedStateMode.StoreExistingNoNSavedStatesToAllowRedo
                : UndoActionStoreExistingNonSavedStateMode.Default);
        }

        public Boolean UndoAction()
        {
            return UndoAction(UndoActionStoreExistingNonSavedStateMode.Default);
        }

        /// <summary>
        /// Stores unsaved edits as new steps (except in the Discard and Ignore modes), lets
        /// HandleUndoRedoInternally step the parts back, and reports success only if at least one
        /// part stepped.
        /// </summary>
        public Boolean UndoAction(UndoActionStoreExistingNonSavedStateMode mode)
        {
            // Default is included here, so undo normally stores the current unsaved state first,
            // which leaves a step to redo back to.
            var wStoreExistingNoNSavedStatesToAllowRedo =
                mode == UndoActionStoreExistingNonSavedStateMode.StoreExistingNoNSavedStatesToAllowRedo
                || mode == UndoActionStoreExistingNonSavedStateMode.Default;
            using (new BenchmarkToken("UndoRedoControl.UndoAction"))
            {
                lock (this)
                {
                    Viewer wScene = null;
                    try
                    {
                        if (OnUndoRedoActionStart != null)
                        {
                            OnUndoRedoActionStart(this, true);
                        }

                        if (wStoreExistingNoNSavedStatesToAllowRedo)
                        {
                            // Collects the unsaved parts and stores them in the order of their
                            // LastChangedTimeInMs. The new steps are therefore created in the same
                            // order as the edits were made.
                            var wItems = new List<KeyValuePair<ulong, ViewerObject>>();
                            foreach (var p in _BackupObjectsAndTimeValues.Keys)
                            {
                                // do the following for each only once, so we have all the datasets available in each TP restored by an update iteration:
                                if (p != null
                                    && !p.IsDisposedViewerObject
                                    && p.Backup_FindBackupID() < 0
                                    && mode != UndoActionStoreExistingNonSavedStateMode.IgnoreTheseParts
                                    )
                                {
                                    wItems.Add(new KeyValuePair<ulong, ViewerObject>(p.LastChangedTimeInMs, p));
                                }
                            }
                            wItems.Sort((p1, p2) => p1.Key.CompareTo(p2.Key));
                            foreach (var pAndIndex in wItems)
                            {
                                var p = pAndIndex.Value;
                                p.Backup_StoreData(true);
                                if (AdditionalVertexDataFlagsToStore.HasValue
                                        && AdditionalVertexDataFlagsToStore.Value != (AdditionalVertexDataFlags)0)
                                    p.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
                                System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || p.Backup_FindBackupID() >= 0, "Backup storage failed for part: " + p.Name);
                                // Waits at least 1 ms after each store, so the steps stored in
                                // this loop are created at least that far apart in time.
                                System.Threading.Thread.Sleep(1);
                            }

                        }
                        if (ApplicationSettings.DebugUndoRedoControl)
                        {
                            System.Diagnostics.Trace.WriteLine("------------ DebugUndoRedoControl  Undo -------------");
                        }

                        // Returns every part that stepped, with how many steps each took; an empty
                        // result means nothing could be undone.
                        var wChangingItems = HandleUndoRedoInternally(false, mode);

                        if (wChangingItems != null && wChangingItems.Count > 0)
                        {
                            // wScene is set only here in undo, so the redraw in the finally block
                            // happens only after a successful undo.
                            if (wScene == null)
                                wScene = wChangingItems.FirstOrDefault().Key.Viewer;
                            if (OnUndoRedoActionSuccessEvent != null)
                            {
                                OnUndoRedoActionSuccessEvent(this, true);
                            }
                            if (OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime != null)
                            {
                                OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime(this, true);
                            }
                            return true;
                        }
                        else
                        {
                            if (OnUndoRedoActionFailedEvent != null)
                            {
                                OnUndoRedoActionFailedEvent(this, true);
                            }
                            return false;
                        }
                    }
                    finally
                    {
                        // Runs on success, failure and exceptions alike, so every Start is matched
                        // by an End.
                        if (OnUndoRedoActionEnd != null)
                        {
                            OnUndoRedoActionEnd(this, true);
                        }

                        wScene?.EnforceDrawNow();
                    }
                }
            }
        }
        /// <summary>
        /// Always stores the unsaved edits of live parts first (there is no mode), then steps
        /// forward with Default mode. HandleUndoRedoInternally skips parts that are still unsaved
        /// during redo.
        /// </summary>
        public Boolean RedoAction()
        {
            using (new BenchmarkToken("UndoRedoControl.RedoAction"))
            {
                lock (this)
                {
                    Viewer wScene = null;

                    try
                    {
                        if (OnUndoRedoActionStart != null)
                        {
                            OnUndoRedoActionStart(this, false);
                        }

                        var wItems = new List<KeyValuePair<ulong, ViewerObject>>();
                        foreach (var p in _BackupObjectsAndTimeValues.Keys)
                        {
                            if (p != null && !p.IsDisposedViewerObject)
                            {
                                // The scene is taken from the first live part during the scan, so
                                // redo redraws even when no step succeeds.
                                if (wScene == null)
                                    wScene = p.Viewer;

							    // do the following for each only once, so we have all the datasets available in each TP restored by an update iteration:
							    if (p.Backup_FindBackupID() < 0)
                                {
                                    wItems.Add(new KeyValuePair<ulong, ViewerObject>(p.LastChangedTimeInMs, p));
                                }
                            }
                        }
                        wItems.Sort((p1, p2) => p1.Key.CompareTo(p2.Key));
                        // Same ordered storing as in UndoAction: oldest edit first, with a 1 ms
                        // wait after each store.
                        foreach (var pAndIndex in wItems)
                        {
                            var p = pAndIndex.Value;
                            p.Backup_StoreData(true);
                            if (AdditionalVertexDataFlagsToStore.HasValue
                                && AdditionalVertexDataFlagsToStore.Value != (AdditionalVertexDataFlags)0)
                                p.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
                                System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || p.Backup_FindBackupID() >= 0, "Backup storage failed for part: " + p.Name);
                                System.Threading.Thread.Sleep(1);
                        }
                        if (ApplicationSettings.DebugUndoRedoControl)
                        {
                            System.Diagnostics.Trace.WriteLine("------------ DebugUndoRedoControl  Redo -------------");
                        }

                        var wChangingItems = HandleUndoRedoInternally(true, UndoActionStoreExistingNonSavedStateMode.Default);
                        if (wChangingItems != null && wChangingItems.Count > 0)
                        {
                            if (wScene == null)
                                wScene = wChangingItems.FirstOrDefault().Key.Viewer;
                            if (OnUndoRedoActionSuccessEvent != null)
                            {
                                OnUndoRedoActionSuccessEvent(this, false);
                            }
                            if (OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime != null)
                            {
                                OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime(this, false);
                            }
                            return true;
                        }
                        else
                        {
                            if (OnUndoRedoActionFailedEvent != null)
                            {
                                OnUndoRedoActionFailedEvent(this, false);
                            }
                            return false;
                        }
                    }
                    finally
                    {
                        if (OnUndoRedoActionEnd != null)
                        {
                            OnUndoRedoActionEnd(this, false);
                        }

                        wScene?.EnforceDrawNow();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the (current, next) time pair used for sorting and for the neighbour checks. For
        /// undo, a current time of 0 is replaced by LastChangedTimeInMs, so such a part still sorts
        /// by its last edit. The next value is 0 when there is no step in that direction.
        /// </summary>
        static Tuple<ulong, ulong> HandleUndoRedoInternally_GetNextPartTimeStamp(ViewerObject part, Boolean isRedo )
        {
            var wCurrent = part.Backup_GetTimeOfCurrentStep();
            Tuple<ulong, ulong> wCurrentAndNextTimeAsTuple;
            if (isRedo)
                wCurrentAndNextTimeAsTuple = new Tuple<ulong, ulong>(
                        wCurrent,
                        part.Backup_GetTimeOfNextRedoStep()
                        );
            else
                wCurrentAndNextTimeAsTuple = new Tuple<ulong, ulong>(
                        wCurrent > 0 ? wCurrent : part.LastChangedTimeInMs,
                        part.Backup_GetTimeOfNextUndoStep()
                        );
            return wCurrentAndNextTimeAsTuple;
        }
        /// <summary>
        /// Comparison for List.Sort; a negative value puts a first. For redo, parts with no next
        /// step (0) go last, the rest sort by ascending next-redo time, and ties sort by ascending
        /// current time; next times 900, 700 and 0 sort as 700, 900, 0. For undo, parts sort by
        /// descending current time and ties by descending next time, so the latest edit is undone
        /// first.
        /// </summary>
        static Int32 HandleUndoRedoInternally_SortUndoRedo(Tuple<ulong, ulong> a, Tuple<ulong, ulong> b, Boolean isRedo)
        {
            var wTimeOfCurrentStepOfThisPart = a.Item1;
            var wTimeOfCurrentStepOfOtherPart= b.Item1;
            var wTimeOfNextStepOfThisPart = a.Item2;
            var wTimeOfNextStepOfOtherPart = b.Item2;
            /* If one steps forward one step in time, one wants to choose the more recent edit first.
             * If one steps forward or backward in time, on wants to choose the ones "which can be stepped most".
             * and if both are equal, then the "current time" must be looked into:
             * 
             */
            Int32 wMoreImportantWhenGreaterValue = isRedo ? -1 : 1;
            if (isRedo)
            {
                /* If the currently active timestamp is 0, it is at its beginning. "Undo" forward-time-steps must be preferred.
                 * So those are more important if greater, so that their switch is delayed to the latest possible point in the redo cycle.
                 *  */
                if (wTimeOfNextStepOfThisPart == 0)
                {
                    // Both zero falls through to the equal-time comparison below, which orders
                    // them by current time.
                    if (wTimeOfNextStepOfOtherPart != 0)
                        return 1;
                }
                // however, if it is not at its beginning, we might want to skip newly uncovered earlier steps. as such we sort first, and then it goes on to comparing times for redo ...
                else if (wTimeOfNextStepOfOtherPart == 0)
                    return -1;
                // if the redo steps are equal in time, takes that which needs to be moved forward most to attain this state, then which has been selected as more recent (which would also be the more recent to start with)
                if (wTimeOfNextStepOfThisPart == wTimeOfNextStepOfOtherPart)
                {
                    if (wTimeOfCurrentStepOfThisPart == wTimeOfCurrentStepOfOtherPart)
                        return 0;
                    if (wTimeOfCurrentStepOfThisPart < wTimeOfCurrentStepOfOtherPart)
                        return wMoreImportantWhenGreaterValue;
                    else
                        return -wMoreImportantWhenGreaterValue;
                }

                // We want to continue the creation of the time-steps sequentially (useful for debugging, but not really necessary)
                // that means, we want to chose the element with the next higher time by not sorting in descending, but ascending order.
                if (wTimeOfNextStepOfThisPart < wTimeOfNextStepOfOtherPart)
                    return wMoreImportantWhenGreaterValue;
                else
                    return -wMoreImportantWhenGreaterValue;
            }
            else
            {
                // we want to continue the creation of the time-steps sequentially (useful for debugging, but not really necessary)
                // that means, we want to chose the element with the next higher time by not sorting in descending, but ascending order.
                if (wTimeOfCurrentStepOfThisPart == wTimeOfCurrentStepOfOtherPart)
                {
                    if (wTimeOfNextStepOfThisPart == wTimeOfNextStepOfOtherPart)
                        return 0;
                    if (wTimeOfNextStepOfThisPart < wTimeOfNextStepOfOtherPart)
                        return wMoreImportantWhenGreaterValue;
                    else
                        return -wMoreImportantWhenGreaterValue;
                }
                if (wTimeOfCurrentStepOfThisPart < wTimeOfCurrentStepOfOtherPart)
                    return wMoreImportantWhenGreaterValue;
                else
                    return -wMoreImportantWhenGreaterValue;
            }
        }
        /// <summary>
        /// Repeats passes over all parts until a pass steps nothing. Each pass builds the (current,
        /// next) list, sorts it and tries each part in order. A part is tried only if the step
        /// keeps it at or after its baseline. After the first success, further steps must be
        /// neighbours of a step already taken, either by exact time match or within a tolerance.
        /// Returns the step count of every part that stepped.
        /// </summary>
        Dictionary<ViewerObject, Int32> HandleUndoRedoInternally(Boolean isRedo, UndoActionStoreExistingNonSavedStateMode undoNonSavedStateMode)
        {
            Int32 iteration = 0;
            var wChanged = new Dictionary<ViewerObject, Int32>();

            // Each entry is a (time before, time after) pair of a step already taken in this call;
            // Contains and the neighbour test compare them by value.
            List<Tuple<ulong, ulong>> doneTimeSwitchPairs = new List<Tuple<ulong, ulong>>();

            string wDebugInformation = null;
            if (ApplicationSettings.DebugUndoRedoControl)
            {
                wDebugInformation = string.Format("DebugUndoRedoControl {0} tvNow = {1,12} ", isRedo ? "Redo" : "Undo", DentalBaseNatives.GetCurrentTimeValue());
                System.Diagnostics.Trace.WriteLine(string.Format(wDebugInformation + " Starting ... "));
            }

            // Set by the first successful step and never cleared in this call, so from then on
            // every step must pass the neighbour test.
            bool further_time_switches_must_follow = false;

            // The first step taken in this call that changed visuals, or that was on a non-mesh
            // part; its (before, after) times set the strict 300 ms window.
            ulong wTimeSwitch_1a = 0;
            ulong wTimeSwitch_2a = 0;

            // The first successful step of any kind in this call; its times set the loose 3000 ms
            // window used while no visual step has happened.
            ulong wTimeSwitch_1b = 0;
            ulong wTimeSwitch_2b = 0;

            Boolean visualChanges;
            do
            {
                iteration++;

                var wItems = new List<KeyValuePair<Tuple<ulong, ulong>, ViewerObject>>();
                foreach (var partObject in _BackupObjectsAndTimeValues.Keys)
                {
                    if (partObject == null || partObject.IsDisposedViewerObject)
                        continue;

                    // restore Data version information if changes have been made since the last data store (and memorize them for re-setting).
                    if (partObject.Backup_FindBackupID() < 0)
                    {
                        // Unsaved parts are never redone. In Discard and Default they are queued
                        // with their last-edit time as the current time. Store mode stores them
                        // now and then handles them like saved parts.
                        if (isRedo || undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.IgnoreTheseParts)
                        {
                            continue;
                        }
                        else if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.DiscardExistingNoNSavedStatesWhichWillNotAllowRedo
                            || undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.Default)
                        {
                            wItems.Add(new KeyValuePair<Tuple<ulong, ulong>, ViewerObject>(
                                new Tuple<ulong, ulong>(partObject.LastChangedTimeInMs, partObject.Backup_GetTimeOfNextUndoStep()),
                                partObject));
                            continue;
                        }
                        else if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.StoreExistingNoNSavedStatesToAllowRedo
                            || undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.Default)
                        {
                            partObject.Backup_StoreData(true);
                            if (partObject.Backup_FindBackupID() < 0)
                            {
                                System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || partObject.Backup_FindBackupID() >= 0);
                                continue;
                            }
                        }
                    }
                    wItems.Add(new KeyValuePair<Tuple<ulong, ulong>, ViewerObject>(
                        HandleUndoRedoInternally_GetNextPartTimeStamp(partObject, isRedo), 
                        partObject));

                }

                // Sorting puts the part whose step should come first at index 0 (see
                // HandleUndoRedoInternally_SortUndoRedo).
                wItems.Sort((p1, p2) => HandleUndoRedoInternally_SortUndoRedo(p1.Key, p2.Key, isRedo));

                if (ApplicationSettings.DebugUndoRedoControl)
                {
                    for (int i = 0; i < wItems.Count; i++)
                    {
                        var v = wItems[i].Value;
                        // Times are printed relative to the part's baseline.
                        System.Diagnostics.Trace.WriteLine(
                            string.Format(wDebugInformation + "Try={4,2} id={0,3} t={1,8}->{2,8} part={3}", i, wItems[i].Key.Item1 - _BackupObjectsAndTimeValues[v], wItems[i].Key.Item2 - _BackupObjectsAndTimeValues[v], v.Name, iteration)
                        );
                    }
                }

                visualChanges = false;

                for (Int32 i = 0; i < wItems.Count; i++)
                {
                    var v = wItems[i].Value;
                    if (v == null || v.IsDisposedViewerObject)
                        continue;

                    var wCurrentTimeOfThisPart = wItems[i].Key.Item1;
                    var wNextTimeOfThisPart = wItems[i].Key.Item2;

                    // A next time of 0 means no step in this direction; the assert expects the
                    // part to be at the last ID for redo, or at ID 0 for undo.
                    if (wNextTimeOfThisPart == 0)
                    {
                        // end of the string  (should be deleted from this list anyway)
                        if (isRedo)
                            System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || v.Backup_FindBackupID() == v.Backup_GetCount() - 1);
                        else
                            System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0 || v.Backup_FindBackupID() == 0);
                        continue; // to next ViewerObject
                    }
                    // Baseline gate. Undo needs the target step's time to be at or after the
                    // baseline; redo needs the current step's time to be. For example, with
                    // baseline 1000, current 1500 and next undo 900, the part is skipped.
                    if ((isRedo ? wCurrentTimeOfThisPart : wNextTimeOfThisPart) >= _BackupObjectsAndTimeValues[v])
                    {
                        // check if time switch is neighbour of already done time switch:
                        if (further_time_switches_must_follow)
                        {
                            // allow only "sequential" switches, as one UndoRedo step might not affect all the viewer objects at the same moment in time
                            bool isTimeSwitchNeighbour = false;
                            // Redo counts as a neighbour when this part would redo to the same
                            // time another part already reached. Undo counts as a neighbour when
                            // this part's current time equals another stepped part's time before
                            // its step.
                            if (doneTimeSwitchPairs.Count > 0)
                            {
                                foreach (var p in doneTimeSwitchPairs)
                                {
                                    var p_current = p.Item1;
                                    var p_next = p.Item2;
                                    if (isRedo)
                                    {
                                        if (p_next != wNextTimeOfThisPart)
                                            continue;
                                        else
                                        {
                                            isTimeSwitchNeighbour = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (p_current == wCurrentTimeOfThisPart)
                                        {
                                            isTimeSwitchNeighbour = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // the tolerance fuzzy thing is required because certain UndoUpdates modify parts in a non-synced manner (1 to 2 ms off here and there) - a race they win.
                            // and since there are quite some fuzzy undo steps at the corresponding steps, we need to be a bit more tolerant.
                            if (!isTimeSwitchNeighbour)
                            {
                                // Without an exact neighbour, the times must fall inside a window
                                // around the first step. For undo with the loose window, switch
                                // times 10000/9500 and a part at 6000→2000 give 9000 < 10000 and
                                // 5000 < 9500, so the part is skipped. A part at 8000 passes,
                                // since 11000 is not below 10000.
                                ulong wTolerance = 3000;
                                ulong wTimeSwitch_1 = wTimeSwitch_1b;
                                ulong wTimeSwitch_2 = wTimeSwitch_2b;
                                var wFurtherPrecedingTimeSepsMustFollow = false;
                                if (wTimeSwitch_1a > 0) // some of the processed steps were visible (meshes), we shall not have fuzzy neighbourhoods for the other parts.
                                {
                                    wFurtherPrecedingTimeSepsMustFollow = true;
                                    wTolerance = 300;
                                    wTimeSwitch_1 = wTimeSwitch_1a;
                                    wTimeSwitch_2 = wTimeSwitch_2a;
                                }
                                if (isRedo)
                                {
                                    // Redo example with the strict window: the first visual step
                                    // reached 10000, so a next time of 10250 passes (≤ 10300) and
                                    // 10400 is skipped.
                                    if (wNextTimeOfThisPart <= wTimeSwitch_2 + wTolerance)
                                    {
                                        // pass
                                    }
                                    else
                                    {
                                        if (wFurtherPrecedingTimeSepsMustFollow)
                                            continue;
                                        else if (wCurrentTimeOfThisPart <= wTimeSwitch_1 + wTolerance)
                                        {
                                            // pass
                                        }
                                        else
                                            continue;
                                    }
                                }
                                else // == undo
                                {
                                    // In strict mode only the current time is checked; in loose
                                    // mode a part is skipped only when both its current and next
                                    // times fall more than the tolerance below the first step's
                                    // times.
                                    if (wCurrentTimeOfThisPart + wTolerance < wTimeSwitch_1 && (wFurtherPrecedingTimeSepsMustFollow || wNextTimeOfThisPart + wTolerance < wTimeSwitch_2))
                                        continue; // do not try to switch to more "earlier" versions, as it should not be needed and might cause inconsistency
                                }
                            }
                        }


                        var wDataBackupID = v.Backup_FindBackupID();
                        if (!isRedo && wDataBackupID < 0)
                        {
                            if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.IgnoreTheseParts)
                            {
                                continue;
                            }
                            else if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.DiscardExistingNoNSavedStatesWhichWillNotAllowRedo)
                            {
                                // In Discard mode the unsaved part is compared against its chain
                                // length, so landing on any ID inside the chain counts as a step
                                // back.
                                wDataBackupID = v.BackupCount;
                            }
                        }

                        var wWasVisualChange = false;
                        using (new BenchmarkToken("UndoRedoControl.Backup_HandleUndoRedoInternally_Step"))
                        {
                            // The step itself; wWasVisualChange reports whether it changed
                            // anything visible.
                            if ((isRedo ? v.Backup_Redo(out wWasVisualChange) : v.Backup_Undo(out wWasVisualChange))
                            == RetVal.SuccessNoErrors
                            )
                            {

                                // The count is taken before the ID check below, so a step rejected
                                // there still makes the action report success.
                                if (!wChanged.ContainsKey(v))
                                {
                                    wChanged[v] = 1;
                                }
                                else
                                {
                                    wChanged[v]++;
                                }

                                var wBackupIDAfter = v.Backup_FindBackupID();

                                // Redo must land on a higher valid ID and undo on a lower valid
                                // ID. Otherwise the step is skipped for the neighbour and pass
                                // bookkeeping, though it has already been taken.
                                if (isRedo)
                                {
                                    if (wBackupIDAfter >= 0 && wBackupIDAfter > wDataBackupID)
                                    {
                                        // pass
                                    }
                                    else
                                    {
                                        System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0, "Backup redo order inconsistency for part: " + v.Name);
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (wBackupIDAfter < 0 || wBackupIDAfter >= wDataBackupID)
                                    {
                                        System.Diagnostics.Trace.Assert(Viewer.CustomerID != 0, "Backup undo order inconsistency for part: " + v.Name);
                                        continue;
                                    }
                                    else
                                    {
                                        // pass
                                    }
                                }

                                // Marks the pass as productive, which makes the do-while run
                                // another pass, even when the change was not visual.
                                visualChanges = true;
                                further_time_switches_must_follow = true;

                                // successful event handled
                                var wTimeAfter = v.Backup_GetTimeOfCurrentStep();
                                var wAddedPair = new Tuple<ulong, ulong>(wCurrentTimeOfThisPart, wTimeAfter);

                                bool wAddedPairIsNew = false;
                                if (!doneTimeSwitchPairs.Contains(wAddedPair))
                                {
                                    doneTimeSwitchPairs.Add(wAddedPair);
                                }

                                // The stepped part gets a new (current, next) key, and the list is
                                // re-sorted under it.
                                var wTimeSwitchNextPairNomination = HandleUndoRedoInternally_GetNextPartTimeStamp(v, isRedo);
                                if (ApplicationSettings.DebugUndoRedoControl)
                                {
                                    System.Diagnostics.Trace.WriteLine(
                                        string.Format(wDebugInformation + "Try={3,2} id={0,3} tOld={1,8} part={2} Success({8}), visualChanges = {4}, newSwitchPair={5} t={6,8}->{7,8}", i, wCurrentTimeOfThisPart - _BackupObjectsAndTimeValues[v], v.Name, iteration, wWasVisualChange, wAddedPairIsNew, wTimeSwitchNextPairNomination.Item1 - _BackupObjectsAndTimeValues[v], wTimeSwitchNextPairNomination.Item2 - _BackupObjectsAndTimeValues[v], wChanged[v])
                                        );
                                }


                                if (wItems[i].Key != wTimeSwitchNextPairNomination)
                                {
                                    // resort ...
                                    wItems[i] = new KeyValuePair<Tuple<ulong, ulong>, ViewerObject>(
                                        wTimeSwitchNextPairNomination,
                                        v
                                        );
                                    wItems.Sort((p1, p2) => HandleUndoRedoInternally_SortUndoRedo(p1.Key, p2.Key, isRedo));
                                    // The scan restarts at index 0 only while the part has a
                                    // further step: i becomes -1, and the loop's i++ then makes it
                                    // 0.
                                    if (wTimeSwitchNextPairNomination.Item2 != 0)
                                        i = -1; // and restart iteration (i++ immediately then will result in 0) at the first changed element
                                }

                                // remeber the most current Visual Change in this iteration
                                // choose the iteration/first/most current element of the required "two time switches" pair "switcher1"
                                if (wTimeSwitch_2b == 0 && wTimeSwitch_1b == 0)
                                {
                                    wTimeSwitch_1b = wCurrentTimeOfThisPart;
                                    wTimeSwitch_2b = wTimeAfter;
                                }

                                // Mesh steps that report no visual change do not set the strict
                                // window; steps on non-mesh parts always do.
                                if (!wWasVisualChange && v.IsMeshObject)
                                {
                                    // pass
                                }
                                else
                                {
                                    // remeber the most current Visual Change in all iterations ("all visible switches in said iteration")
                                    // choose the main element of the "real important parts are visible otherwise there is no visual change" pair "switcher0"
                                    if (wTimeSwitch_2a == 0 && wTimeSwitch_1a == 0)
                                    {
                                        wTimeSwitch_1a = wCurrentTimeOfThisPart;
                                        wTimeSwitch_2a = wTimeAfter;
                                    }
                                }

                            }
                        }
                    }
                }

            } while (visualChanges == true);

            // Debug summary of the changed parts; the returned dictionary carries the same
            // information to the caller.
            if (ApplicationSettings.DebugUndoRedoControl)
            {

                if (wChanged.Count > 0)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(wDebugInformation + " Finished changing {0} parts.", wChanged.Count));
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(wDebugInformation + " Finished doing nothing"));
                }
            }
            return wChanged;
        }
        /// <summary>
        /// Applies the baseline gate HandleUndoRedoInternally uses for undo: true when any part's
        /// next undo step is at or after its baseline.
        /// </summary>
        public Boolean AreFurtherUndoStepsAvailable {
            get {

                foreach (var (o, v) in _BackupObjectsAndTimeValues.Select(o => (o.Key, o.Value)))
                {
                    // was changed:
                    if (o.Backup_GetTimeOfNextUndoStep() >= v)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// True when any part's next redo time is at or after its baseline.
        /// </summary>
        public Boolean AreFurtherRedoStepsAvailable {
            get {

                foreach (var (o, v) in _BackupObjectsAndTimeValues.Select(o => (o.Key, o.Value)))
                {
                    // was changed:
                    if (o.Backup_GetTimeOfNextRedoStep() >= v)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// The viewer of the first registered part, or null when no parts are registered.
        /// </summary>
        public Viewer Scene {
            get {
                if (_BackupObjectsAndTimeValues.Count > 0)
                    return _BackupObjectsAndTimeValues.Keys.FirstOrDefault()?.Viewer;

                return null;
            }
        }
    }
}
