/*
 * Records the backup state of a set of viewer objects when it is constructed. When disposed, it
 * either rolls them back to that state or stores new backup points for the objects that changed.
 * The constructor first synchronizes objects that have no usable backup ID and trims backups for
 * the rest. It then records each object's backup ID, optionally takes a
 * Backup_TemporarilyDisabledLock on each one, and optionally snapshots the viewer's objects.
 * DisposeAndCleanup releases the locks first, then works only on the GUI dispatcher thread: it
 * restores or synchronizes the watched objects and, on undo, removes objects added since
 * construction.
 */
namespace DentalHelperLib
{
    using DentalBaseDotNet;
    using DentalData;
    using DentalConfig;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public class BackupUpcomingChangesSynchronizer : IDisposable
    {
        /// <summary>
        /// Filled in the constructor only when preventDeeperSyncronization is true, with one lock
        /// per watched object that is not disposed; DisposeAndCleanup disposes them all before
        /// doing anything else.
        /// </summary>
        private List<ViewerObject.Backup_TemporarilyDisabledLock> _Backup_TemporarilyDisabledLocks;

        /// <summary>
        /// Undo happens at disposal only when this is set and reports CancellationPending; setting
        /// it in the constructor also makes each watched object get a Refresh call.
        /// </summary>
        private AsyncOperationWatchDog _undoOnDisposeIfThisWatchDogWasCanceled;

        /// <summary>
        /// When non-null, undo removes only newly added ToothPart objects whose PartType is listed;
        /// when null, new ToothParts are kept and other new objects without a VisibilityGroupName
        /// are removed.
        /// </summary>
        private List<ToothPartType> _deleteNewPartsOnUndo_restrictToTypes;

        public BackupUpcomingChangesSynchronizer(List<ToothPart> PartsToWatch) : this(PartsToWatch, true) { }

        /// <summary>
        /// A null list stays null, which leaves every field unset, so the instance does nothing on
        /// disposal.
        /// </summary>
        public BackupUpcomingChangesSynchronizer(List<ToothPart> PartsToWatch, bool preventDeeperSyncronization, AsyncOperationWatchDog undoOnDisposeIfThisWatchDogWasCanceled = null, bool alsoDeleteAddedPartsOnUndo = false, Jaw alsoDeleteAddedPartsOnUndo_alsoLookForPartsInThisJaw = null, List<ToothPartType> alsoDeleteAddedPartsOnUndo_restrictToTypes = null)
            : this(PartsToWatch is not null ? PartsToWatch.ToList<ViewerObject>() : null, preventDeeperSyncronization, undoOnDisposeIfThisWatchDogWasCanceled, alsoDeleteAddedPartsOnUndo, alsoDeleteAddedPartsOnUndo_alsoLookForPartsInThisJaw, alsoDeleteAddedPartsOnUndo_restrictToTypes)
        { }

        public BackupUpcomingChangesSynchronizer(List<ViewerObject> PartsToWatch) : this(PartsToWatch, true) { }
        public BackupUpcomingChangesSynchronizer(List<ViewerObject> PartsToWatch, bool preventDeeperSyncronization, AsyncOperationWatchDog undoOnDisposeIfThisWatchDogWasCanceled = null, bool alsoDeleteAddedPartsOnUndo = false, Jaw alsoDeleteAddedPartsOnUndo_alsoLookForPartsInThisJaw=null, List<ToothPartType> alsoDeleteAddedPartsOnUndo_restrictToTypes = null)
        {
            if (PartsToWatch is not null)
            {
                 List<ViewerObject> hidden = new();

                _PartsToWatch = new List<KeyValuePair<ViewerObject, int>>();

                this._undoOnDisposeIfThisWatchDogWasCanceled = undoOnDisposeIfThisWatchDogWasCanceled;

                foreach (var v in PartsToWatch)
                {
                    // Disposed, duplicate and backup-disabled entries are skipped here, but the
                    // recording loop below still adds every entry of the list, duplicates
                    // included.
                    if (!v.IsDisposedViewerObject && !_PartsToWatch.Any((p) => p.Key == v) && !v.Backup_TemporarilyDisabled)
                    {
                        int oldIDIfItIsVisibleAndValid = v.Backup_FindBackupID();

                        // A negative ID means there is no usable backup point yet, so these
                        // objects are collected and synchronized together in a single call.
                        if (oldIDIfItIsVisibleAndValid < 0)
                        {
                            hidden.Add(v);
                        }
                        else
                        {//if we do not want to sync this setting dont generate backup point for it, just remove it
                            v.Backup_RemoveAllAfterID(oldIDIfItIsVisibleAndValid);
                        }
                    }
                }

                if (hidden.Count >= 1)
                {//we have similar code somewhere else!
                    ViewerObject.Backup_StoreData_And_Synchronize(hidden);
                }

                foreach (var v in PartsToWatch)
                {
                    // The ID is read after the synchronization above, so objects that had none now
                    // get their fresh ID; undo restores this ID and disposal compares against it.
                    _PartsToWatch.Add(new(v, v.Backup_FindBackupID()));

                    if (_undoOnDisposeIfThisWatchDogWasCanceled is not null)
                    {
                        v.Refresh(true, false, false, false);
                    }
                }

                if (preventDeeperSyncronization)
                {
                    _Backup_TemporarilyDisabledLocks = new List<ViewerObject.Backup_TemporarilyDisabledLock>();

                    foreach (var p in _PartsToWatch)
                    {
                        var vobj = p.Key;

                        if (!vobj.IsDisposedViewerObject)
                        {
                            // These locks are released in DisposeAndCleanup before any restore or
                            // synchronization runs.
                            _Backup_TemporarilyDisabledLocks.Add(new(vobj));
                        }
                    }
                }

                if (alsoDeleteAddedPartsOnUndo)
                {
                    jaw = alsoDeleteAddedPartsOnUndo_alsoLookForPartsInThisJaw;
                    _deleteNewPartsOnUndo_restrictToTypes = alsoDeleteAddedPartsOnUndo_restrictToTypes;

                    // The viewer comes from the jaw if one is given, otherwise from the first
                    // watched object; with neither, _PartsOnCreation stays null and undo removes
                    // nothing.
                    if (jaw is not null)
                    {
                        _viewer = jaw.SceneOfFirstPart;
                    }
                    else if(PartsToWatch.Count > 0)
                    {
                        _viewer = PartsToWatch[0].Viewer;
                    }

                    if (_viewer is not null)
                    {
                        // Anything in the viewer at disposal that is not in this set, which also
                        // holds all jaw parts, is treated as added during the watched operation.
                        _PartsOnCreation = new HashSet<ViewerObject>(_viewer.ViewerObjects);
                        if(jaw is not null)
                        {
                            _PartsOnCreation.UnionWith(jaw.AllParts);
                        }
                    }
                }
            }
        }

        private List<KeyValuePair<ViewerObject, int>> _PartsToWatch;

        private HashSet<ViewerObject> _PartsOnCreation;

        private Jaw jaw;
        private Viewer _viewer;

        public void Dispose()
        {
            DisposeAndCleanup();
        }

        public void DisposeAndCleanup(bool doPlannedUsualCleanupOperationsAndSynchronization = true)
        {
            // A second call, or an instance built from a null list, finds all three null and
            // returns here.
            if (_PartsToWatch == null && _Backup_TemporarilyDisabledLocks == null && _PartsOnCreation == null)
            {
                return;
            }
            // The field is cleared before the locks are disposed, so a repeated call will not
            // dispose them again.
            var origLocks = _Backup_TemporarilyDisabledLocks;
            _Backup_TemporarilyDisabledLocks = null;

            // Passing false skips restore, synchronization and removal, but the locks are still
            // released and the state is still cleared.
            var undo = doPlannedUsualCleanupOperationsAndSynchronization && _undoOnDisposeIfThisWatchDogWasCanceled is not null && _undoOnDisposeIfThisWatchDogWasCanceled.CancellationPending;

            if (origLocks is not null)
            {
                foreach (var l in origLocks)
                {
                    l.Dispose();
                }
                origLocks = null;
            }

            var origWatching = _PartsToWatch;
            _PartsToWatch = null;

            if (origWatching is not null && doPlannedUsualCleanupOperationsAndSynchronization)
            {
                // Both early returns skip the clearing of _PartsOnCreation, jaw and _viewer at the
                // end, although _PartsToWatch is already null.
                if (Application.Current is null || Application.Current.Dispatcher is null)
                {
                    return;//do nothing if we are not in GUI-Thread anymore
                }

                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    // Disposal off the dispatcher thread is reported through ErrorReporting, and
                    // nothing is restored or synchronized.
                    ErrorReporting.HandleException(new Exception("BackupUpcomingChangesSynchronizer dispose was called in wrong thread"), true);
                    return;
                }

                var createdNewBackupIDs = new List<ViewerObject>();

                foreach (var p in origWatching)
                {
                    var vobj = p.Key;

                    if (undo)
                    {
                        // Returns the object to the backup ID captured at construction.
                        vobj.Backup_RestoreData(p.Value);
                    }

                    if (!vobj.IsDisposedViewerObject)
                    {
                        {
                            // An object is collected when its ID is now negative or larger than
                            // the captured one; for example, captured 4 and now 6 is collected,
                            // while captured 4 and still 4 is not.
                            int vobjNow = vobj.Backup_FindBackupID();
                            if (vobjNow < 0 || p.Value < vobjNow)//was hidden before
                            {
                                createdNewBackupIDs.Add(vobj);
                            }
                        }
                    }
                }

                // Added objects are only removed on undo, and only when the constructor took a
                // snapshot.
                if (undo && _PartsOnCreation is not null)
                {
                    HashSet<ViewerObject> indrawing = new();

                    if (_viewer is not null)
                    {
                        indrawing = new HashSet<ViewerObject>(_viewer.ViewerObjects.Where((vobj) => vobj is ToothPart || !string.IsNullOrWhiteSpace(vobj.VisibilityGroupName)));
                        if (jaw is not null)
                        {
                            indrawing.Concat(jaw.AllParts);
                        }
                    }

                    foreach (var vobj in _viewer.ViewerObjects)
                    {
                        if (!_PartsOnCreation.Contains(vobj))
                        {
                            // Kept are disposed objects, objects with a VisibilityGroupName,
                            // watched objects, and ToothParts when no type filter is set; with a
                            // filter, only ToothParts of a listed type get past the check below.
                            if (vobj.IsDisposedViewerObject || (vobj is ToothPart && _deleteNewPartsOnUndo_restrictToTypes == null) || !string.IsNullOrWhiteSpace(vobj.VisibilityGroupName) || (origWatching is not null && origWatching.Any((k) => k.Key == vobj)))
                            {
                                //do nothing in this case
                            }
                            else
                            {
                                //remove it from viewer
                                if (_deleteNewPartsOnUndo_restrictToTypes != null)
                                {
                                    if (vobj is not ToothPart part || !_deleteNewPartsOnUndo_restrictToTypes.Contains(part.PartType))
                                    {
                                        continue;
                                    }
                                }
                                _viewer.RemoveObject(vobj);
                            }
                        }
                    }
                }


                // This runs after any restore and removals, storing one backup point for all
                // changed objects together.
                if (createdNewBackupIDs.Count > 0)
                {
                    ViewerObject.Backup_StoreData_And_Synchronize(createdNewBackupIDs);
                }
            }
            // These are cleared only when no early return happened above.
            _PartsOnCreation = null;
            jaw = null;
            _viewer = null;
        }

        /// <summary>
        /// Must be set for undo operation if backup sync is rolled back!
        /// </summary>
        public AsyncOperationWatchDog UndoOnDisposeIfThisWatchDogWasCanceled { get => _undoOnDisposeIfThisWatchDogWasCanceled; set => _undoOnDisposeIfThisWatchDogWasCanceled = value; }
    }
}
