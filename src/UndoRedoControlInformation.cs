/*
 * Tracks the set of viewer objects that one undo/redo context covers and drives their per-object
 * backup stacks. For each part it keeps a marker time, which is the backup time reached when the
 * part was added, and the backup ID the part had before it was first registered. AddPart stores a
 * fresh backup and records both values; the change and availability queries compare live backup
 * times against the markers. UndoAction and RedoAction first store any part that has no saved
 * state (backup ID below zero), oldest change first. They then call HandleUndoRedoInternally,
 * which moves each part one step at a time and groups parts whose step times lie close together
 * into a single user-visible action.
 */
using DentalBaseDotNet;
using DentalConfig.Ioc;
using static DentalData.Config;
using DentalProcessors.Models.Interface.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Documents;

namespace DentalHelperLib;

public class UndoRedoControlInformation : IUndoRedoControlInformation, IDisposable, IUndoRedoControlInformationDotNet
{
	/// <summary>
	/// Chooses how UndoAction treats parts whose current state has no backup. Default stores these
	/// states, just as StoreExistingNoNSavedStatesToAllowRedo does, so a later redo can return to
	/// them.
	/// </summary>
	public enum UndoActionStoreExistingNonSavedStateMode
	{
		/// <summary>
		/// With this mode the unsaved state is not stored first, and the undo order check uses
		/// BackupCount as the starting ID.
		/// </summary>
		DiscardExistingNoNSavedStatesWhichWillNotAllowRedo = -1,
		// default
		Default,
		StoreExistingNoNSavedStatesToAllowRedo,
		/// <summary>
		/// Parts without a saved state are skipped entirely by both the pre-store step and the
		/// internal undo pass.
		/// </summary>
		IgnoreTheseParts
	}

	/// <summary>
	/// Makes Dispose run its work only once, whether it is called directly or from the finalizer.
	/// </summary>
	bool wasDisposed = false;
	~UndoRedoControlInformation()
	{
		Dispose();
	}

	public void Dispose()
	{
		if (wasDisposed) return;
		wasDisposed = true;
		// The keys are copied first because RemovePart removes entries from the dictionary being
		// enumerated. Parts are not unregistered from ToothPartBackup here.
		List<ViewerObject> vList = new();
		foreach (var v in _BackupObjectsAndTimeValues.Keys)
			vList.Add(v);
		foreach (var v in vList)
			RemovePart(v);
		_BackupObjectsAndTimeValues.Clear();
	}


	/// <summary>
	/// Returns a new list on each call, so callers can modify it without touching the tracked set.
	/// </summary>
	public List<ViewerObject> Parts => new(_BackupObjectsAndTimeValues.Keys);
	/// <summary>
	/// Exposes the live dictionary of part to marker time, not a copy.
	/// </summary>
	public Dictionary<ViewerObject, ulong> BackupObjectsAndTimeValues => _BackupObjectsAndTimeValues;
	// public access needed to enforce this behaviour for example for meshedit toothPart preparation in viewtooth

	private AdditionalVertexDataFlags? _AdditionalVertexDataFlagsToStore;
	/// <summary>
	/// When true, the first successful step of an undo or redo counts as a confirmed step, so the
	/// tighter 300 threshold applies to every later step in the same action.
	/// </summary>
	private bool _NeverDoMoreThanOneUndoRedoBasedOnChangedEstimation;

	public AdditionalVertexDataFlags? AdditionalVertexDataFlagsToStore
	{
		get => _AdditionalVertexDataFlagsToStore;
		set => _AdditionalVertexDataFlagsToStore = value;
	}

	public IUndoRedoFilterService UndoRedoFilterService { get; set; }
		= DependencyLocator.GetDependency<IUndoRedoFilterService>();


	/// <summary>
	/// Marker time per tracked part, which is the backup time of the current step right after
	/// AddPart stored it. Undo never targets a step older than this marker.
	/// </summary>
	private Dictionary<ViewerObject, ulong> _BackupObjectsAndTimeValues = new();
	/// <summary>
	/// Backup ID each part had before it first entered this context, or a negative value if it had
	/// no saved state then. Parts keep this entry even after RemovePart.
	/// </summary>
	private Dictionary<ViewerObject, int> m_IDsBeforeUndoRedoControlInformation = new();
	public UndoRedoControlInformation()
	{

	}

	public UndoRedoControlInformation(AdditionalVertexDataFlags AdditionalVertexDataFlags)
	{
		_AdditionalVertexDataFlagsToStore = AdditionalVertexDataFlags;
	}

	/// <summary>
	/// Trims backup history back to what existed before this context was used. Parts with a
	/// negative recorded ID lose all their backups, and the rest lose every step after the recorded
	/// ID. Disposed parts are skipped.
	/// </summary>
	public void RemoveBackupsAfterUndoRedoControlInformationUsage()
	{
		lock (this)
		{
			foreach (ViewerObject vo in m_IDsBeforeUndoRedoControlInformation.Keys)
			{
				if (vo!=null && !vo.IsDisposedViewerObject)
				{
					int backupID=m_IDsBeforeUndoRedoControlInformation[vo];
					if (backupID < 0)
					{
						vo.Backup_RemoveAll();
					}
					else
					{
						vo.Backup_RemoveAllAfterID(backupID);
					}
				}
			}
		}
	}

	/// <summary>
	/// Records only the prior backup ID and stores no backup or marker. PartChangedSinceBackup can
	/// then answer for the part by comparing IDs. Parts already recorded keep their first ID.
	/// </summary>
	public void RegisterPartWithoutBackup(ViewerObject part)
	{
		lock(this)
		{
			if (part != null && !m_IDsBeforeUndoRedoControlInformation.ContainsKey(part))
			{
				m_IDsBeforeUndoRedoControlInformation.Add(part, part.Backup_FindBackupID());
			}
		}
	}
	/// <summary>
	/// Gives the larger of the newest current-step time over all parts and the newest marker. For
	/// example, step times 1200 and 900 with markers 1000 and 1100 give 1200. An empty set gives 0.
	/// </summary>
	public ulong CurrentBackupTime()
	{
		if (_BackupObjectsAndTimeValues.Count == 0)
			return 0;
		return Math.Max(_BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetTimeOfCurrentStep()),
		_BackupObjectsAndTimeValues.Values.Max()
		);
	}

	/// <summary>
	/// Builds one time per backup index, up to the largest backup count of any part. Index 0 takes
	/// the earliest first-step time, where parts with no steps contribute 0. Each later index takes
	/// the latest time at that index among the parts that have it. For counts 3 and 2 the result
	/// has three entries.
	/// </summary>
	public List<ulong> BackupTimes()
	{
		var ret = new List<ulong>();
		if (_BackupObjectsAndTimeValues.Count == 0)
			return ret;

		int max = Math.Max(_BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetCount()), -1);
		if (max < 0)
			return ret;
		// Because parts with no backup steps yield 0 here, any such part makes the first entry 0.
		var minTime = _BackupObjectsAndTimeValues.Min(kvp => kvp.Key.Backup_GetCount() > 0 ?
														kvp.Key.Backup_GetTimeOfStep(0) : 0ul);
		ret.Add(minTime);

		for (int i = 1; i < max; i++)
		{
			var t = _BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetCount() > i ?
													kvp.Key.Backup_GetTimeOfStep(i) : 0ul);
			ret.Add(t);
		}
		return ret;
	}

	/// <summary>
	/// Reports true as soon as any tracked part has a non-zero next-redo time. The marker is not
	/// checked here, whereas AreFurtherRedoStepsAvailable does check it.
	/// </summary>
	public bool IsNextRedoStepPossible()
	{
		if (_BackupObjectsAndTimeValues.Count == 0)
			return false;

		var t = Math.Max(_BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetTimeOfNextRedoStep()),
						(ulong)0);
		return t != 0;
	}

	/// <summary>
	/// Reports true as soon as any tracked part has a non-zero next-undo time, ignoring the marker.
	/// </summary>
	public bool IsNextUndoStepPossible()
	{
		if (_BackupObjectsAndTimeValues.Count == 0)
			return false;

		var t = Math.Max(_BackupObjectsAndTimeValues.Max(kvp => kvp.Key.Backup_GetTimeOfNextUndoStep()),
						(ulong)0);
		return t != 0;
	}


	/// <summary>
	/// A part whose current state is not yet saved (ID below zero) always counts as changed.
	/// Otherwise the result compares CurrentBackupTime, which also includes the markers, with the
	/// given time.
	/// </summary>
	public bool AnyChangesSince(ulong backupTime)
	{
		if (_BackupObjectsAndTimeValues.Keys.Any(p => p.Backup_FindBackupID() < 0))
			return true;
		return CurrentBackupTime() > backupTime;
	}


	public RetVal AddPart(ViewerObject part, bool overWriteBackup)
	{
		return AddPart(part, overWriteBackup, false);
	}
	/// <summary>
	/// Returns INVALID_ARGUMENTS for null, UNDO_REDO_FILTER_EXCLUDED when the filter service
	/// rejects the part, and otherwise the result of Backup_StoreData. For a part that is already
	/// tracked and has no overwrite flag, it returns PREVIOUSLY_ADDED_TO_UNDO_REDO_CONTROL_INFO and
	/// leaves the part unchanged.
	/// </summary>
	public RetVal AddPart(ViewerObject part, bool overWriteBackup, bool overWriteBackupAlsoOverwritesVeryFirstBackupID)
	{
		lock (this)
		{
			if (part == null)
			{
				return RetVal.INVALID_ARGUMENTS;
			}

			if (UndoRedoFilterService.ShouldBeExcludedInUndoRedo(part))
			{
				return RetVal.UNDO_REDO_FILTER_EXCLUDED;
			}

			//basically part is not null!!
			if (_BackupObjectsAndTimeValues.ContainsKey(part))
			{
				RetVal retVal = RetVal.PREVIOUSLY_ADDED_TO_UNDO_REDO_CONTROL_INFO;
				if (overWriteBackup)
				{
					// The assertion only fires when Viewer.CustomerID is 0, so a part with backup
					// temporarily disabled gets through without any check in other configurations.
					Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0 || !part.Backup_TemporarilyDisabled,
						"Backup_TemporarilyDisabledLock must not be present when AddPart is called for overwrite (which also happens when a BackupUpcomingChangesSynchronizer is present): "+part.Name);
					retVal=part.Backup_StoreData(true);
					if(AdditionalVertexDataFlagsToStore.HasValue)
					{
						if(AdditionalVertexDataFlagsToStore.Value!= AdditionalVertexDataFlags.NONE)
							part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
					}
					// Overwriting moves the marker forward to the newly stored step, so undo will
					// not go back past this point.
					_BackupObjectsAndTimeValues[part] = part.Backup_GetTimeOfCurrentStep();
					// Only with this flag does the baseline used by
					// RemoveBackupsAfterUndoRedoControlInformationUsage and PartChangedSinceBackup
					// move forward as well.
					if(overWriteBackupAlsoOverwritesVeryFirstBackupID)
						m_IDsBeforeUndoRedoControlInformation[part]= part.Backup_FindBackupID();
				}
				return retVal;
			}
			else
			{
				Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0 || !part.Backup_TemporarilyDisabled,
						"Backup_TemporarilyDisabledLock must not be present when AddPart is called initially (which also happens when a BackupUpcomingChangesSynchronizer is present): "+part.Name);
				// The prior ID must be read before storing, because storing changes it. It is the
				// point that trimming later returns to.
				m_IDsBeforeUndoRedoControlInformation[part] = part.Backup_FindBackupID();
				var retVal=part.Backup_StoreData(true);
				if(AdditionalVertexDataFlagsToStore.HasValue)
				{
					if(AdditionalVertexDataFlagsToStore.Value!= AdditionalVertexDataFlags.NONE)
						part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
				}
				// The marker has to be taken after Backup_StoreData so that it equals the time of
				// the step just stored.
				_BackupObjectsAndTimeValues.Add(part, part.Backup_GetTimeOfCurrentStep());//time after storing data!
				Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0 || part.Backup_GetTimeOfCurrentStep()!=0,
					"Backup initial storage: "+part.Name);
				// Only newly added parts are registered here. RemovePart unregisters them only
				// when asked to.
				ToothPartBackup.RegisterPartInBackup(part);
				return retVal;
			}
		}
	}

	public void RemovePart(ViewerObject part)
	{
		RemovePart(part, false);
	}

	/// <summary>
	/// Removes the marker only. The recorded prior ID stays, so trimming and PartChangedSinceBackup
	/// still see the part. Null and untracked parts are ignored.
	/// </summary>
	public void RemovePart(ViewerObject part, bool alsoRemoveFromToothPartBackup)
	{
		lock (this)
		{
			if (part == null)
			{
				return;
			}

			if (_BackupObjectsAndTimeValues.ContainsKey(part))
			{
				_BackupObjectsAndTimeValues.Remove(part);

				if(alsoRemoveFromToothPartBackup)
				{
#pragma warning disable CS0618 // Type or member is obsolete
					ToothPartBackup.UnregisterPartInBackup(part);
#pragma warning restore CS0618 // Type or member is obsolete
				}
			}
		}
	}

	public bool HasPart(ViewerObject tp)
	{
		lock (this)
		{
			return (tp != null && _BackupObjectsAndTimeValues != null && _BackupObjectsAndTimeValues.ContainsKey(tp));
		}
	}

	/// <summary>
	/// Iterates over a snapshot array because RemovePart changes the dictionary.
	/// </summary>
	public void RemoveParts(bool alsoRemoveFromToothPartBackup)
	{
		lock (this)
		{
			if (_BackupObjectsAndTimeValues == null)
			{
				return;
			}

			foreach (ViewerObject tp in _BackupObjectsAndTimeValues.Keys.ToArray())
			{
				RemovePart(tp, alsoRemoveFromToothPartBackup);
			}
		}
	}

	/// <summary>
	/// Returns null when the answer is unknown: the part is null, is tracked by neither dictionary,
	/// or has a zero marker. Any part whose current state is unsaved counts as changed.
	/// </summary>
	public bool? PartChangedSinceBackup(ViewerObject part)
	{
		lock (this)
		{
			if (part == null)
			{
				return null;
			}

			if(!_BackupObjectsAndTimeValues.ContainsKey(part))
			{/*this case happens if subparts were added to toothparentpart after
			  * undo control information certainly!*/
				if (m_IDsBeforeUndoRedoControlInformation != null
					&& m_IDsBeforeUndoRedoControlInformation.ContainsKey(part))
				{
					// For a part known only by its prior ID, any difference from that ID counts as
					// a change. For example, a recorded ID of 2 with a current ID of 3 gives true.
					var newID = part.Backup_FindBackupID();
					if (newID < 0)
						return true;
					if (m_IDsBeforeUndoRedoControlInformation[part] == newID)
						return false;
					return true;
				}
				return null;
			}

			if(part.Backup_FindBackupID()<0)
				return true;

			var t0 = _BackupObjectsAndTimeValues[part];
			if (t0 == 0)
			{
				return null;
			}

			// Compares the time of the current step with the marker. An undo or redo that moves
			// the part off the stored step makes the two unequal.
			var t1 = part.Backup_GetTimeOfCurrentStep();
			if (t0 != t1)
			{
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Passing false selects Default, which also stores unsaved states first.
	/// </summary>
	public bool UndoAction(bool storeExistingNoNSavedStatesToAllowRedo)
	{
		return UndoAction(storeExistingNoNSavedStatesToAllowRedo
				? UndoActionStoreExistingNonSavedStateMode.StoreExistingNoNSavedStatesToAllowRedo
				: UndoActionStoreExistingNonSavedStateMode.Default);
	}
	public bool UndoAction()
	{
		return UndoAction(UndoActionStoreExistingNonSavedStateMode.Default);
	}


	public bool UndoAction(UndoActionStoreExistingNonSavedStateMode mode)
	{
		// This is true for both Default and StoreExistingNoNSavedStatesToAllowRedo, so only
		// Discard and IgnoreTheseParts skip the pre-store step.
		bool storeExistingNoNSavedStatesToAllowRedo = mode == UndoActionStoreExistingNonSavedStateMode.StoreExistingNoNSavedStatesToAllowRedo || mode== UndoActionStoreExistingNonSavedStateMode.Default;
		using (new BenchmarkToken("UndoRedoControl.UndoAction"))
		{
			lock (this)
			{
				// Set only when the undo changes at least one part. It is used in the finally
				// block to force a redraw after the End event.
				Viewer viewer = null;
				try
				{
					//_BackupObjectsAndTimeValues.Remove is not allowed in UndoAction while enumerating BackupObjectsAndTimeValues, so everything has to happen in HandleUndoRedoInternally

					if (OnUndoRedoActionStart != null)
					{
						OnUndoRedoActionStart(this, true);
					}

					// the act needs a stbale order , whcih is not given by dictionary
					if (storeExistingNoNSavedStatesToAllowRedo)
					{
						List<KeyValuePair<ulong, ViewerObject>> tobedone = new List<KeyValuePair<ulong, ViewerObject>>();

						foreach (ViewerObject p in this._BackupObjectsAndTimeValues.Keys)
						{
							if (p != null && !p.IsDisposedViewerObject)
							{
								if (p.Backup_FindBackupID() < 0 && mode != UndoActionStoreExistingNonSavedStateMode.IgnoreTheseParts)
								{
									tobedone.Add(new KeyValuePair<ulong, ViewerObject>(p.LastChangedTimeInMs, p));
								}
							}
						}
						// Sorting by LastChangedTimeInMs stores the unsaved parts oldest edit
						// first, so the new backup steps follow the order in which the edits
						// happened.
						tobedone.Sort((p1, p2) => p1.Key.CompareTo(p2.Key));
						foreach (var p in tobedone)
						{
							var part=p.Value;
							part.Backup_StoreData(true);
							if(AdditionalVertexDataFlagsToStore.HasValue)
							{
								if(AdditionalVertexDataFlagsToStore.Value!= AdditionalVertexDataFlags.NONE)
									part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
							}
							Trace.Assert(Viewer.CustomerID!=0 || part.Backup_FindBackupID() >= 0,
								"Backup storage failed for part: " + part.Name);
							// A pause of at least one millisecond between stores, so successive
							// stores happen at different moments.
							Thread.Sleep(1);
						}
					}

					if (ApplicationSettings.DebugUndoRedoControl)
					{
						System.Diagnostics.Trace.WriteLine("------------ DebugUndoRedoControl  Undo -------------");
					}
					// A non-empty result is the only success signal. The dictionary maps each
					// moved part to the number of steps it took.
					Dictionary<ViewerObject, int> partsAffected = HandleUndoRedoInternally(false, mode);
					if (partsAffected != null && partsAffected.Count > 0)
					{
						if (viewer == null)
							viewer = partsAffected.FirstOrDefault().Key.Viewer;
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
					if (OnUndoRedoActionEnd != null)
					{
						OnUndoRedoActionEnd(this, true);
					}
					if (viewer != null)
						viewer.EnforceDrawNow();
				}
			}
		}
	}

	/// <summary>
	/// Restores every part directly to its oldest backup step whose time is at or after its marker,
	/// without raising events, storing unsaved states or redrawing. Only the default arguments are
	/// supported; any other combination throws NotImplementedException.
	/// </summary>
	public void UndoAction_AllSteps(
		UndoActionStoreExistingNonSavedStateMode undoActionStoreExistingNonSavedStateMode = UndoActionStoreExistingNonSavedStateMode.Default,
		bool doNotRaiseEventHandlers = true)
	{
		lock (this)
		{
			if (undoActionStoreExistingNonSavedStateMode != UndoActionStoreExistingNonSavedStateMode.Default)
				throw new NotImplementedException("UndoAction_AllSteps with undoActionStoreExistingNonSavedStateMode != Default is not implemented");
			if (!doNotRaiseEventHandlers)
				throw new NotImplementedException("UndoAction_AllSteps with doNotRaiseEventHandlers=false is not implemented");

			// Jump each backupped object's backup to its oldest step that is still >= the stored
			// backup-time marker.
			foreach (var kvp in _BackupObjectsAndTimeValues)
			{
				ViewerObject part = kvp.Key;
				ulong markerTime = kvp.Value;
				if (part == null || part.IsDisposedViewerObject)
					continue;
				if (markerTime == 0)
					continue;
				int count = part.Backup_GetCount();
				if (count <= 0)
					continue;

				int oldest = -1;
				// Scanning from the newest step down leaves the smallest qualifying index. For
				// example, step times 100, 500, 900 and 1300 with marker 800 give index 2.
				for (int i = count - 1; i >= 0; i--)
				{
					if (part.Backup_GetTimeOfStep(i) >= markerTime)
					{
						oldest = i;
					}
				}

				// When no step reaches the marker, the part is left as it is.
				if (oldest >= 0)
				{
					part.Backup_RestoreData(oldest);
				}
			}
		}
	}

	/// <summary>
	/// Works like UndoAction, but it always stores unsaved parts first and always runs the internal
	/// pass in Default mode. The viewer for the redraw is taken from the first live part while
	/// scanning.
	/// </summary>
	public bool RedoAction()
	{
		using (new BenchmarkToken("UndoRedoControl.RedoAction"))
		{
			lock (this)
			{
				Viewer viewer = null;
				try
				{
					//_BackupObjectsAndTimeValues.Remove is not allowed in UndoAction while enumerating BackupObjectsAndTimeValues, so everything has to happen in HandleUndoRedoInternally

					if (OnUndoRedoActionStart != null)
					{
						OnUndoRedoActionStart(this, false);
					}

					// Unsaved parts are stored oldest change first, as in UndoAction, so the redo
					// pass starts from saved states only.
					List<KeyValuePair<ulong, ViewerObject>> tobedone=new List<KeyValuePair<ulong, ViewerObject>>();
					foreach (ViewerObject p in _BackupObjectsAndTimeValues.Keys)
					{
						if (p != null && !p.IsDisposedViewerObject)
						{
							if (viewer==null)
								viewer=p.Viewer;
							if (p.Backup_FindBackupID() < 0)
							{
								tobedone.Add(new KeyValuePair<ulong, ViewerObject>(p.LastChangedTimeInMs, p));
							}
						}
					}
					tobedone.Sort((p1,p2)=>p1.Key.CompareTo(p2.Key));
					foreach (var p in tobedone)
					{
						var part=p.Value;
							part.Backup_StoreData(true);
							if(AdditionalVertexDataFlagsToStore.HasValue)
							{
								if(AdditionalVertexDataFlagsToStore.Value!= AdditionalVertexDataFlags.NONE)
									part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(AdditionalVertexDataFlagsToStore.Value);
							}
							Trace.Assert(Viewer.CustomerID!=0 || part.Backup_FindBackupID() >= 0,
									"Backup storage failed for part: " + part.Name);
							Thread.Sleep(1);
					}

					if (ApplicationSettings.DebugUndoRedoControl)
					{
						System.Diagnostics.Trace.WriteLine("------------ DebugUndoRedoControl  Redo -------------");
					}
					// The mode argument has no effect for redo, because the internal pass skips
					// unsaved parts whenever isRedo is true.
					Dictionary<ViewerObject, int> partsAffected = HandleUndoRedoInternally(true, UndoActionStoreExistingNonSavedStateMode.Default);
					if (partsAffected != null && partsAffected.Count > 0)
					{
						if (viewer == null)
							viewer = partsAffected.FirstOrDefault().Key.Viewer;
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
					if (viewer != null)
						viewer.EnforceDrawNow();
				}
			}
		}
	}

	// actually prepares first parameter for Sort()
	// "a" is negative for instance if backup is not stored yet
	// Compareinformation should contain interesting information for both: time of last change to data and when most recent time was stored, if not stored, put here -1
	// same for undo/redo!

	// returned Tuple<ulong,ulong> = (time of data change for undo compatibility, time where data is stored in backup)
	static Tuple<ulong, ulong> HandleUndoRedoInternally_GetNextPartTimeStamp(ViewerObject part, bool isRedo)
	{
		// Builds the sort key for one part: Item1 is the time of the step it is on now, and Item2
		// is the time of the step an undo or redo would reach, or 0 if there is none. For undo, a
		// part whose current step time is 0 uses LastChangedTimeInMs instead.
		var foundNowTime = part.Backup_GetTimeOfCurrentStep();

		if (isRedo)
		{
			return new Tuple<ulong, ulong>(foundNowTime, part.Backup_GetTimeOfNextRedoStep());
		}
		else
		{
			return new Tuple<ulong, ulong>(foundNowTime > 0 ? foundNowTime : part.LastChangedTimeInMs, part.Backup_GetTimeOfNextUndoStep());
		}
	}

	/// <summary>
	/// The largest gap between a candidate step and the first executed step that still lets the
	/// candidate join the same action, used until a confirmed step exists.
	/// </summary>
	const ulong gTimeStampDiffThreshold = 3000;
	/// <summary>
	/// The tighter gap used once a confirmed step (minmaxSecond) has been recorded.
	/// </summary>
	const ulong gTimeStampDiffThresholdIfAtLeastOneUndoSabePointAvailable = 300;

	// point of the sorting is, that If p1.Key inherits undo the primary stored time of p1.Key to undo p1.Value, that this is only allowed, if all p2.Key > p1.Key!
	// or at least alle p2.Key > (p1.Key-gTimeStampDiffThresholdIfAtLeastOneUndoSabePointAvailable)
	// in case gTimeStampDiffThreshold is exceeded to either direction, not undo steps
	static int HandleUndoRedoInternally_SortUndoRedo(Tuple<ulong, ulong> a, Tuple<ulong, ulong> b, bool isRedo)
	{
		// Item1 is the current step time and Item2 is the target time, as returned by
		// HandleUndoRedoInternally_GetNextPartTimeStamp.
		var p11a=a.Item1;
		var p11b=b.Item1;
		var p12a=a.Item2;
		var p12b=b.Item2;
		// A positive result places a after b. With 1 for undo and -1 for redo, the same
		// comparisons give descending order for undo and ascending order for redo.
		int signInt = isRedo ? -1 : 1;



		// redo is different case because you find out reverse info during undo and without backup
		// saves you do redo places at index 0, means that undo of them would "join" an redo of all newer actions
		// redo with p12==0 > normal change with p12>0 > normal undo with p12=0
		if (isRedo)
		{
            // For redo, entries with no redo target (0) sort last. Among the rest, the earliest
            // target comes first, and ties are broken by the earlier current step.
            if (p12a == 0)
			{
				if (p12b != 0)
				{
					return 1;
				}
			}
			else //p12a>0
			{
				if (p12b == 0)
				{
					return -1;
				}
			}
			// from this point on p12 mustbe > 0!

			if (p12a == p12b)
			{
				if (p11a == p11b) //should always be true, since they are the parts!
				{
					return 0;
				}
				if (p11a < p11b)
				{
					return signInt;
				}
				return -signInt;
			}
			if (p12a < p12b)
			{
				return signInt;
			}

			return -signInt;	
		}

		// from this point on only undo cases

		if(p11a==p11b)
		{
			// For undo, the newest current step comes first, with ties broken by the newer target.
			// For example, (700,650) sorts before (500,400).
			if(p12a==p12b)
				return 0;
			if(p12a<p12b)
				return signInt;
			return -signInt;
		}

		if(p11a<p11b)
			return signInt;
		
		return -signInt;
	}

	public bool NeverDoMoreThanOneUndoRedoBasedOnChangedEstimation
	{
		get => _NeverDoMoreThanOneUndoRedoBasedOnChangedEstimation;
		set => _NeverDoMoreThanOneUndoRedoBasedOnChangedEstimation = value;
	}

	/// <summary>
	/// Runs passes until one changes nothing. Each pass collects a key per live part, sorts the
	/// list, and walks it, stepping each part that is allowed. After a successful step the list is
	/// re-sorted and the walk restarts from the top. Parts never go behind their marker. After the
	/// first executed step, further steps are accepted only if their times lie within a threshold
	/// of the reference step or match a step time already taken. The result maps each moved part to
	/// its step count.
	/// </summary>
	private Dictionary<ViewerObject, int> HandleUndoRedoInternally(bool isRedo, UndoActionStoreExistingNonSavedStateMode undoNonSavedStateMode)
	{

		int outerIterationCount = 0;
		Dictionary<ViewerObject, int> retVal = new Dictionary<ViewerObject, int>();
		// Holds (step left, step reached) pairs of every step executed during this call. The list
		// is shared by all outer passes because it is declared outside the loop.
		List<Tuple<ulong, ulong>> m_PairsAlreadyDoneInSameOuterIteration = new();

		string dbgPrefix = null;
		if (ApplicationSettings.DebugUndoRedoControl)
		{
			dbgPrefix = string.Format("DebugUndoRedoControl {0} tvNow = {1,12} ", isRedo ? "Redo" : "Undo", DentalBaseDotNet.DentalBaseNatives.GetCurrentTimeValue());
			System.Diagnostics.Trace.WriteLine(string.Format(dbgPrefix + " Starting ... ", 0));
		}

		// additional information to cut off dubious secondary steps
		bool anyActionExecuted = false;
		// Time left and time reached by the first step executed. These act as the reference until
		// a confirmed step exists.
		ulong minmaxFirstTime = 0;
		ulong minmaxFirstPart = 0;
		//via secondtime also controls min max because material steps are not part of undo!
		ulong minmaxSecondTime = 0;
		// Reference times from the first confirmed step, set when a step reports success, the part
		// is not a mesh, or the single-step flag is on. Once set, the 300 threshold applies and no
		// fallback check remains.
		ulong minmaxSecondPart = 0;


		// first we need to check all undo/redo targets for all parts of model
		// which of them will first hit a change in reverse time...
		bool cont_IfPartsHAveBeenModified;
		do
		{
			outerIterationCount++;
			var tobedone = new List<KeyValuePair<Tuple<ulong, ulong>, ViewerObject>>();
			//backup the parts
			foreach (ViewerObject vo in this._BackupObjectsAndTimeValues.Keys)
			{
				if (vo != null && !vo.IsDisposedViewerObject)
				{
					// Parts with no saved state are skipped for redo and for IgnoreTheseParts. For
					// Discard and Default they are keyed by their last change time and next undo
					// target, and are stored by neither.
					if (vo.Backup_FindBackupID() < 0)
					{
						if (isRedo || undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.IgnoreTheseParts)
							continue;
						if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.DiscardExistingNoNSavedStatesWhichWillNotAllowRedo || undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.Default)
						{
							tobedone.Add(new KeyValuePair<Tuple<ulong, ulong>, ViewerObject>(new Tuple<ulong, ulong>(vo.LastChangedTimeInMs, vo.Backup_GetTimeOfNextUndoStep()), vo));
							continue;
						}
						// Only StoreExistingNoNSavedStatesToAllowRedo reaches this branch. It
						// stores the state now and drops the part from this pass if storing still
						// gave no ID.
						if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.StoreExistingNoNSavedStatesToAllowRedo || undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.Default)
						{
							vo.Backup_StoreData(true);
							if (vo.Backup_FindBackupID() < 0)//this condition may still happen if the viewerObject was not added to the undo since it was forbidden, in this case the object has beren just removed from undo
							{
								Trace.Assert(DentalBaseDotNet.Viewer.CustomerID != 0 
									|| vo.Backup_FindBackupID() >= 0,
									"DentalBaseDotNet.Viewer.CustomerID != 0 || part.Backup_FindBackupID() >= 0");
								continue;
							}
						}
					}

					tobedone.Add(new KeyValuePair<Tuple<ulong, ulong>, ViewerObject>(HandleUndoRedoInternally_GetNextPartTimeStamp(vo, isRedo), vo));
				}
			}
			// After sorting, the entry whose step is most likely to be undone or redone first sits
			// at index 0.
			tobedone.Sort(((p1, p2) => HandleUndoRedoInternally_SortUndoRedo(p1.Key, p2.Key, isRedo)));
			// DEBUG
			if (ApplicationSettings.DebugUndoRedoControl)
			{
				for (int i = 0; i < tobedone.Count; i++)
				{
					ViewerObject p = tobedone[i].Value;
					System.Diagnostics.Trace.WriteLine(string.Format(dbgPrefix + "Try={4,2} id={0,3} t={1,8}->{2,8} part={3}", i,
						tobedone[i].Key.Item1 - this._BackupObjectsAndTimeValues[p],
						tobedone[i].Key.Item2 - this._BackupObjectsAndTimeValues[p], p.Name, outerIterationCount));
				}
			}

			cont_IfPartsHAveBeenModified = false;
			for (int i = 0; i < tobedone.Count; i++)
			{
				ViewerObject vo = tobedone[i].Value;
				if (vo == null || vo.IsDisposedViewerObject)
				{
					continue;
				}
				var tUndoRedoStep = tobedone[i].Key.Item1;
				var tUndoRedoTarget = tobedone[i].Key.Item2;
				// A target of 0 means the part is already at the start of its history (undo) or at
				// its end (redo).
				if (tUndoRedoTarget == 0)
				{
					if (isRedo)
					{
						Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0 || vo.Backup_FindBackupID() == vo.Backup_GetCount() - 1, 
							"DentalBaseDotNet.Viewer.CustomerID!=0 || part.Backup_FindBackupID() == part.Backup_GetCount() - 1");
					}
					else
					{
						Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0 || vo.Backup_FindBackupID() == 0, "DentalBaseDotNet.Viewer.CustomerID!=0 || part.Backup_FindBackupID() == 0");
					}
					continue;
				}

				// at least one part of the current pair might not be backupped yet, or AddPart was accidentialy called for a part with previous backup
				// substitute the time when it was saved with its real current time
				// now solved in HandleUndoRedoInternally_GetNextPartTimeStamp

				if ((isRedo ?tUndoRedoStep : tUndoRedoTarget) < this._BackupObjectsAndTimeValues[vo])
				{
					// Undo is refused when the target is older than the part's marker, and redo is
					// refused when the part's current step is older than the marker. For example,
					// a marker of 1000 with an undo target of 950 is skipped.
					continue;
				}

				if (anyActionExecuted)
				{
					{
						bool done = false;
						// A candidate that matches an earlier executed step bypasses the time
						// threshold, so parts changed in the same step move together. Undo matches
						// on the step time being left. Redo matches the candidate's target against
						// a time already reached.
						if (m_PairsAlreadyDoneInSameOuterIteration.Count > 0)
						{
							foreach (var earlierProcessedPair in m_PairsAlreadyDoneInSameOuterIteration)
							{
								var tUndoRedoStepOld = earlierProcessedPair.Item1;
								var tUndoRedoTargetOld = earlierProcessedPair.Item2;

								if (isRedo)
								{
									if (tUndoRedoTargetOld != tUndoRedoTarget)
									{
										continue;
									}
									done = true;
									break;
								}
								else
								{
									if (tUndoRedoStepOld==tUndoRedoStep)
									{
										done = true;
										break;
									}
								}
							}
						}

						if (!done)
						{

							ulong maxdiff = gTimeStampDiffThreshold;
							ulong mixfirsttime = minmaxFirstTime;
							ulong mixfirstpart = minmaxFirstPart;
							bool aUndoFirPartWasAlreadyDone = false;
							if (minmaxSecondTime > 0)
							{
								aUndoFirPartWasAlreadyDone = true;
								maxdiff = gTimeStampDiffThresholdIfAtLeastOneUndoSabePointAvailable;
								mixfirsttime = minmaxSecondTime;
								mixfirstpart = minmaxSecondPart;
							}
							if (isRedo)
							{
								// Redo skips a far target unless no confirmed step exists yet and
								// the current step is still within range of the first step. For
								// example, with reference part time 9000 and threshold 3000, a
								// target of 12500 is over the limit.
								if (tUndoRedoTarget > mixfirstpart + maxdiff)
								{
									if (aUndoFirPartWasAlreadyDone)
										continue;
									if (tUndoRedoStep > mixfirsttime + maxdiff)
										continue;
								}
							}
							else
							{
								// Undo skips a step that is too old. For example, if the first
								// step left 10000 and reached 9000, a candidate leaving 6500 for
								// 5000 is skipped (9500 < 10000 and 8000 < 9000), while 6500 for
								// 6000 still runs.
								if (tUndoRedoStep + maxdiff < mixfirsttime)
									if (aUndoFirPartWasAlreadyDone || tUndoRedoTarget + maxdiff < mixfirstpart)
										continue;
							}
						}
					}
				}

				int backupID = vo.Backup_FindBackupID();

				//this is semantically different to undo! Undo just means undo until step where a was before
				if (!isRedo && backupID < 0)
				{
					if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.IgnoreTheseParts)
						continue;
					if (undoNonSavedStateMode == UndoActionStoreExistingNonSavedStateMode.DiscardExistingNoNSavedStatesWhichWillNotAllowRedo)
					{
						// Using BackupCount as the starting ID lets the later check (starting ID
						// greater than new ID) pass for any valid new ID.
						backupID = vo.BackupCount;
					}
				}

				bool successfulBackupStep = false;
				using (new BenchmarkToken("UndoRedoControl.Backup_HandleUndoRedoInternally_Step"))
				{
					// The out value reports whether the step counts as confirmed. It later decides
					// whether minmaxSecond is set.
					if ((isRedo ? vo.Backup_Redo(out successfulBackupStep) : vo.Backup_Undo(out successfulBackupStep))
					== RetVal.NO_ERROR)
					{
						if (!retVal.ContainsKey(vo))
						{
							retVal[vo] = 1;
						}
						else
						{
							retVal[vo]++;
						}
						int newID = vo.Backup_FindBackupID();
						// The new ID must move forward for redo and backward for undo. Otherwise
						// the part is asserted on and skipped, even though it has already been
						// counted in the result.
						if (isRedo)
						{
							if ((newID >= 0) && newID > backupID)
							{
								// we are fine, proceed!
							}
							else
							{
								Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0, "Backup redo order inconsistency for part: " + vo.Name);
								continue;
							}
						}
						else
						{
							if ((newID >= 0) && backupID > newID)
							{
								// we are fine, proceed!
							}
							else
							{
								Trace.Assert(DentalBaseDotNet.Viewer.CustomerID!=0, "Backup undo order inconsistency for part: " + vo.Name);
								continue;
							}
						}
						cont_IfPartsHAveBeenModified = true;
						anyActionExecuted = true;

						// The time of the step just reached. Together with the step time left, it
						// forms the pair that later candidates are matched against.
						var nonDoingTimeKey = vo.Backup_GetTimeOfCurrentStep();

						var alreadyDonePair = new Tuple<ulong, ulong>(tUndoRedoStep, nonDoingTimeKey);
						var visibleChangesDoneToo = false;
						if (!m_PairsAlreadyDoneInSameOuterIteration.Contains(alreadyDonePair))
						{
							m_PairsAlreadyDoneInSameOuterIteration.Add(alreadyDonePair);
						}

						// The key is recomputed from the part's new position, so the part can take
						// another step in the same walk if the threshold allows.
						var newPairReverse = HandleUndoRedoInternally_GetNextPartTimeStamp(vo, isRedo);
						if (ApplicationSettings.DebugUndoRedoControl)
						{
							System.Diagnostics.Trace.WriteLine(
								string.Format(dbgPrefix + "Try={3,2} id={0,3} tOld={1,8} part={2} Success({8}), visualChanges = {4}, newSwitchPair={5} t={6,8}->{7,8}", i, tUndoRedoStep- this._BackupObjectsAndTimeValues[vo],
								vo.Name, outerIterationCount, successfulBackupStep, visibleChangesDoneToo,
								newPairReverse.Item1 - this._BackupObjectsAndTimeValues[vo], newPairReverse.Item2 - this._BackupObjectsAndTimeValues[vo], retVal[vo]));

						}
						// GetNextPartTimeStamp always returns a new tuple, so the entry is always
						// replaced and the list re-sorted. Setting i to -1 restarts the walk at
						// index 0 whenever the part has a further target.
						if (!object.ReferenceEquals(tobedone[i].Key,newPairReverse))
						{
							tobedone[i] = new KeyValuePair<Tuple<ulong, ulong>, ViewerObject>(newPairReverse, vo);
							tobedone.Sort(((p1, p2) => HandleUndoRedoInternally_SortUndoRedo(p1.Key, p2.Key, isRedo)));
							if (newPairReverse.Item2!=0)
								i = -1;
						}

						// Only the first executed step sets this reference.
						if(minmaxFirstTime==0 && minmaxFirstPart == 0)
						{
							minmaxFirstTime=tUndoRedoStep;
							minmaxFirstPart = nonDoingTimeKey;
						}


						// Only the first step that qualifies sets the confirmed reference, which
						// switches later checks to the 300 threshold.
						if (successfulBackupStep || !vo.IsMeshObject || this._NeverDoMoreThanOneUndoRedoBasedOnChangedEstimation)
						{
							if (minmaxSecondTime == 0 && minmaxSecondPart == 0)
							{
								minmaxSecondTime = tUndoRedoStep;
								minmaxSecondPart = nonDoingTimeKey;
							}
						}
					}
				}
			}
		}
		while (cont_IfPartsHAveBeenModified);
		if(ApplicationSettings.DebugUndoRedoControl)
		{
			if(retVal.Count>0)
			{
				System.Diagnostics.Trace.WriteLine(string.Format(dbgPrefix + " Finished changing {0} parts.", retVal.Count));
			}
			else
			{
				System.Diagnostics.Trace.WriteLine(string.Format(dbgPrefix + " Finished doing nothing", 0));
			}
		}

		return retVal;
	}

	/// <summary>
	/// True when any part's next undo target is at or after its marker. For example, a marker of
	/// 1000 with a next undo of 1000 counts. This check takes no lock.
	/// </summary>
	public bool AreFurtherUndoStepsAvailable
	{
		get
		{
			{
				foreach ((var o, var t) in this._BackupObjectsAndTimeValues.Select(o => (o.Key, o.Value)))
				{
					if (o.Backup_GetTimeOfNextUndoStep() >= t)
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// True when any part's next redo time is at or after its marker.
	/// </summary>
	public bool AreFurtherRedoStepsAvailable
	{
		get
		{
			{
				foreach ((var o, var t) in this._BackupObjectsAndTimeValues.Select(o => (o.Key, o.Value)))
				{
					if (o.Backup_GetTimeOfNextRedoStep() >= t)
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Returns the viewer of whichever part the dictionary enumerates first, or null when no parts
	/// are tracked.
	/// </summary>
	public Viewer Scene
	{
		get
		{
			if (_BackupObjectsAndTimeValues.Count > 0)
			{
				return this._BackupObjectsAndTimeValues.Keys.FirstOrDefault().Viewer;
			}

			return null;
		}
	}

	/// <summary>
	/// Raised when an undo or redo moved no part. The flag is true for undo and false for redo, as
	/// in all these events.
	/// </summary>
	public event UndoRedoActionEventHandler OnUndoRedoActionFailedEvent;

	public event UndoRedoActionEventHandler OnUndoRedoActionSuccessEvent;

	// raised only by successful undo/redo actions, not for example when SaveBackup was called
	public static event UndoRedoActionEventHandler OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime;

	/// <summary>
	/// Raised before any pre-store or stepping, while the lock is held.
	/// </summary>
	public event UndoRedoActionEventHandler OnUndoRedoActionStart;

	/// <summary>
	/// Raised in the finally block, so it follows every Start, even when an exception occurs. It
	/// fires before the forced redraw.
	/// </summary>
	public event UndoRedoActionEventHandler OnUndoRedoActionEnd;
}
