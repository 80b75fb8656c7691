/*
 * Recomputes the false-color distance display for the tooth parts registered in m_ToothPartsToDo.
 * First, under a lock on that dictionary, it decides which parts are pending. In special mode it
 * passes pending flags between source and destination objects, and it forces jaw-wide updates when
 * antagonist images moved or became dirty. Parts are then recolored through
 * updateFalseColorsForPart, either one after another or, when the multithreaded setting is on and
 * GPU acceleration is not used, after precomputing antagonist images in parallel and batching
 * per-part work through IProcessor. A suppress-draw lock holds back drawing for the whole run, and
 * a reentrancy counter shared with nested calls allows one nested call and skips deeper ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

using welnodor.Maintenance;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using Newtonsoft.Json;

namespace DentalHelperLib
{
	public partial class IDistanceToAntagonists : IDisposable
	{
/// <summary>
/// onlyVisible restricts coloring to visible parts, onlyPending restricts it to parts already
/// flagged or changed, and calledDuringSceneDrawAfterFreeformEvent stops the method from requesting
/// a redraw at the end.
/// </summary>
public void updateFalseColors(bool onlyVisible, bool onlyPending = false, bool calledDuringSceneDrawAfterFreeformEvent = false)
{
			// Returning here happens before the try block, so the finally block does not run and
			// the duration and notifications are not updated.
			if (IgnoreEvents)
				return;

			// The counter is above zero only while an outer call is inside the try block; at 1 one
			// nested call may proceed with a trace, at 2 or more this call returns before doing
			// any work.
			if (_updateFalseColorsReentrantCrashProtection > 0)
			{
				if (_updateFalseColorsReentrantCrashProtection > 1)
				{
					System.Diagnostics.Trace.WriteLine("IDistanceToAntagonistReentrancySkipUpdateFalseColorsWarning");
					return;
				}

				System.Diagnostics.Trace.WriteLine("IDistanceToAntagonistReentrancyAllowsSecondReentrantCallForUpdate");
			}

			// Running the timer's tick handler synchronously applies deferred visibility changes
			// first, so the visibility and flags read below are current.
			if (_part_OnVisibilityChangedPendingTeeth != null && _updateTimerOnVisibilityChanged != null && _updateTimerOnVisibilityChanged.IsEnabled)
			{
				_updateTimerOnVisibilityChanged_Tick(null, null);//force the pending visibility update now
			}

			// Clearing range images or resetting all textures invalidates every part, so a
			// pending-only request is widened to a full update of all parts, visible or not.
			if ((clearRangeImagesOnNextUpdate || (resetAllTexturesOnNextUpdate ?? false)) && onlyPending)
			{
				onlyPending = false;
				onlyVisible = false;
			}

			if (m_ignorePartVisibilityDuringUpdate)
			{
				onlyVisible = false;
			}

			// The lock is created so that disposing it does not draw; only the success path below
			// can switch it to draw on dispose.
			var suppressDrawLock = (m_Scene as Viewer).GetSuppressDrawLock(Viewer.SuppressDrawLock.OnDisposeBehaviour.DontInvokeDrawNow);
			var timeStampBeginUpdateFalseColors = DateTime.Now;

			try
			{
				// Incremented inside the try so the decrement in finally always balances it,
				// including on early returns and exceptions.
				_updateFalseColorsReentrantCrashProtection++;
				// The nullable request is consumed by setting it to null, so the reset is carried
				// out once and later calls do not repeat it.
				var resetAllTexturesNow = resetAllTexturesOnNextUpdate ?? false;
				if (resetAllTexturesNow)
				{
					resetAllTexturesOnNextUpdate = null;
				}

				// m_ToDo is captured before any work and stored into m_ToDoDone at the end, so
				// changes made to m_ToDo during this call are not marked done.
				var todo = m_ToDo;
				// Snapshot of every registered part with a non-null info, built under the lock so
				// the rest of the method works on a stable list outside it.
				var toothPartAndToDoInfoListNotNull = new List<KeyValuePair<ToothPart, ToothPartToDoInfo>>();
				bool pendingChanged = false;
				lock (m_ToothPartsToDo)
				{
					if (resetAllTexturesNow && (m_ToothPartsToDo.Count > 0))
					{
						Trace.WriteLine("IDistanceToAntagonist.ResetAllTexturesNow");
					}

					bool considerSourcePartsForVisualizationPending = false;
					if (IsSpecialMode)
					{
						// A flagged part becomes pending itself and passes the pending state on
						// once: a source flags all its destinations, a destination flags all its
						// sources. Counterparts without an entry in the dictionary are left alone.
						foreach (var toothPart in m_ToothPartsToDo.Keys.ToList())
						{
							var toothPartToDoInfo = m_ToothPartsToDo[toothPart];
							if (toothPartToDoInfo.SpecialModeUpdateColorsPendingFlagOfOtherParts ?? false)
							{
								toothPartToDoInfo.SpecialModeUpdateColorsPendingFlagOfOtherParts = false;
								toothPartToDoInfo.UpdateColorsPendingFlag = true;
								List<ViewerObject> destinationObjects = null;
								List<ViewerObject> sourceObjects = null;
								GetObjectsForVisualization(toothPart, out sourceObjects, out destinationObjects);
								if (destinationObjects != null && sourceObjects != null && destinationObjects.Count > 0 && sourceObjects.Count > 0)
								{
									if (sourceObjects.Contains(toothPart))
									{
										foreach (var destination in destinationObjects)
										{
											ToothPartToDoInfo vo = null;
											m_ToothPartsToDo.TryGetValue(destination as ToothPart, out vo);
											if (vo != null)
											{
												vo.UpdateColorsPendingFlag = true;
											}
										}
									}
									else if (destinationObjects.Contains(toothPart))
									{
										foreach (var source in sourceObjects)
										{
											ToothPartToDoInfo vo = null;
											m_ToothPartsToDo.TryGetValue(source as ToothPart, out vo);
											if (vo != null)
											{
												vo.UpdateColorsPendingFlag = true;
											}
										}
									}
								}
							}
						}
					}

					// Keys are copied with ToList because entries are assigned inside this loop.
					foreach (var toothPart in m_ToothPartsToDo.Keys.ToList())
					{
						var toothPartToDoInfo = m_ToothPartsToDo[toothPart];
						// On a texture reset, each part that is not disposed has its false-color
						// display destroyed before it is recolored.
						if (resetAllTexturesNow && !toothPart.IsDisposedViewerObject)
						{
							DestroyFalseColorDisplayForPart(toothPart, false);
						}
						// Null entries are replaced with a fresh info object so that all later
						// code can rely on non-null values.
						if (toothPartToDoInfo == null)
						{
							//legacy initialization fallback
							toothPartToDoInfo = new ToothPartToDoInfo();
							m_ToothPartsToDo[toothPart] = toothPartToDoInfo;
						}

						toothPartAndToDoInfoListNotNull.Add(new KeyValuePair<ToothPart, ToothPartToDoInfo>(toothPart, toothPartToDoInfo));// (invisible parts are not skipped here)

						// A full update marks every part pending; in pending-only mode flags are
						// left as they are and only recorded when one is already set.
						if (!onlyPending)
						{
							toothPartToDoInfo.UpdateColorsPendingFlag = true;
							pendingChanged = true;
						}
						else if (toothPartToDoInfo.UpdateColorsPendingFlag)
						{
							pendingChanged = true;
						}
					}

					// The simultaneous move mode is compared only when something is pending; a
					// change since the last recorded mode marks the deformable antagonist tooth
					// list information dirty.
					if (pendingChanged && DentalData.Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandling)
					{
						var curr_SceneFreeformMoveAllSimultanouslyMode = SceneFreeformMoveAllSimultanouslyMode;
						if (last_updateFalseColorsSceneFreeformMoveAllSimultanouslyMode != curr_SceneFreeformMoveAllSimultanouslyMode)
						{
							m_DeformableAntagonistImageToothListInformationDirty = true;
							last_updateFalseColorsSceneFreeformMoveAllSimultanouslyMode = curr_SceneFreeformMoveAllSimultanouslyMode;
						}
					}

					if (!IsSpecialMode)
					{
						if (m_DeformableAntagonistImageToothListInformationDirty == true || clearRangeImagesOnNextUpdate)
						{
							// A true result means the tooth list information changed, which makes
							// every part stale, so pending-only is dropped; null or false keeps
							// it.
							if (UpdateDeformableAntagonistImageToothListInformationIfRequired(true) ?? false)
							{
								//do not skip the update as m_DeformableAntagonistImageToothListInformation was changed
								onlyPending = false;
							}
						}
					}
				}

				// In pending-only mode, parts not yet flagged, not disposed and with teeth are
				// checked by the rules below. Each matching rule sets the flag and moves on to the
				// next part.
				if (onlyPending)
				{
					foreach (var doToPart in toothPartAndToDoInfoListNotNull)
					{
						var toothPart = doToPart.Key;
						var toothPartToDoInfo = doToPart.Value;
						if (!toothPartToDoInfo.UpdateColorsPendingFlag && !toothPart.IsDisposedViewerObject && toothPart.TeethExistUnsynchronizedCheck)
						{
							if (!IsSpecialMode || ModeUsesRangeImages)
							{
								if ((m_NonDeformableAntagonistImageLowerMoved ?? false) || (m_NonDeformableAntagonistImageLowerDirty ?? false))
								{
									// A moved or dirty lower-jaw antagonist image affects
									// upper-jaw parts. A part whose IsUpper is null is treated as
									// upper, so with the lower image moved and IsUpper null the
									// part is flagged.
									if (toothPart.IsUpper ?? true)
									{
										//all toothparts of upper jaw have to be updated
										toothPartToDoInfo.UpdateColorsPendingFlag = true;
										continue;
									}
								}

								if ((m_NonDeformableAntagonistImageUpperMoved ?? false) || (m_NonDeformableAntagonistImageUpperDirty ?? false))
								{
									// Mirror of the rule above: a changed upper-jaw image flags
									// lower-jaw parts, and a null IsLower counts as lower.
									if (toothPart.IsLower ?? true)
									{
										//all toothparts of lower jaw have to be updated
										toothPartToDoInfo.UpdateColorsPendingFlag = true;
										continue;
									}
								}

								if (onlyVisible && !toothPart.Visible)
								{
									//if tooth part is invisible every change has to be processed
									toothPartToDoInfo.UpdateColorsPendingFlag = true;
									// Hidden parts in a visible-only run are queued
									// unconditionally without checking their range images.
									continue;
								}
								else
								{
									bool toothPartNeedsUpdate = false;
									if (toothPartToDoInfo == null)
									{
										//should not really happen (the object should have been created in the first lock)
										toothPartNeedsUpdate = true;
									}
									else
									{
										// This maps each range image the part last used to the
										// transformation change number it had then. For example,
										// an image recorded at 5 that now reports 6, or an image
										// that was disposed, makes the part stale.
										var lastUsedRangeImagesWithChangeNumber = toothPartToDoInfo.LastUsedRangeImagesWithChangeNumber;
										if (lastUsedRangeImagesWithChangeNumber != null)
										{
											foreach (var rangeImageAndChangeNumber in lastUsedRangeImagesWithChangeNumber)
											{
												var rangeImage = rangeImageAndChangeNumber.Key;
												if (rangeImage == null || rangeImage.IsDisposedViewerObject)
												{
													toothPartNeedsUpdate = true;//range image is gone -> update
													break;
												}
												else if (rangeImage.LastTransformationChangedNumber != rangeImageAndChangeNumber.Value)
												{
													//range image changed -> update
													toothPartNeedsUpdate = true;
													break;
												}
											}
										}
									}

									if (toothPartNeedsUpdate)
									{
										toothPartToDoInfo.UpdateColorsPendingFlag = true;
										continue;
									}
								}
							}
							else if (onlyVisible && !toothPart.Visible)
							{
								toothPartToDoInfo.UpdateColorsPendingFlag = true;
							}
						}
					}
				}

				Scene scene = null;
				KeyValuePair<ToothPart, ToothPartToDoInfo> f = default(KeyValuePair<ToothPart, ToothPartToDoInfo>);
				// The scene is taken from the first part. With no registered parts the method
				// returns; the finally block still runs.
				if (toothPartAndToDoInfoListNotNull.Count > 0)
				{
					f = toothPartAndToDoInfoListNotNull[0];
					scene = f.Key.Scene;
				}
				else
					return;//do nothing in this case

				bool toothPartWasUpdated = false;
				bool deformableAntagonistImagesNeedRecalculationAfterRangeImageChange = false;

				// The texture refresh of current parts runs only on full updates, requested by the
				// pending flag or by range-image clearing in special mode without range images.
				if (!onlyVisible && !onlyPending)
				{
					if ((_updateTextureOfCurrentPartsPending ?? false) || (clearRangeImagesOnNextUpdate && IsSpecialMode && ! ModeUsesRangeImages))
					{
						updateTextureOfCurrentParts(true);
					}
				}


				// Clearing counts as an update so a redraw follows, and the recalculation flag
				// forces every part through coloring below, even in pending-only mode.
				if (clearRangeImagesOnNextUpdate)
				{
					MarkAsChangedAll(false);
					DestroyAllDeformableAntagonistImages();// unload all deformable range images...
					DestroyAllAntagonistImages();// unload all range images...
					toothPartWasUpdated = true;
					clearRangeImagesOnNextUpdate = false;
					deformableAntagonistImagesNeedRecalculationAfterRangeImageChange = true;
				}

				// Holds, per scan part, the feature labels saved by the prefetch; they are put
				// back after coloring.
				Dictionary<ToothPart, DentalBaseDotNet.FeatureLabelBackup> scanDataFeatureLabelBackupsToRestore = null;
				bool inlayNeighborSegmentationPrefetchDone = false;
				Action inlayNeighborSegmentationPrefetchAttempt = null;
				// The prefetch is built only when both cache settings are on, neighbor distances
				// are shown and segmented inlay candidates exist. It is invoked at most once, just
				// before the first part is actually recolored, so nothing runs when nothing is
				// pending.
				if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCache && DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCachePrefetchToIgnoreScanData && VisualizeDistanceToNeighbors && toothPartAndToDoInfoListNotNull.Count > 0 && m_SegmentedInlayToothCandidates != null && m_SegmentedInlayToothCandidates.Count > 0)
				{
					inlayNeighborSegmentationPrefetchAttempt = () =>
					{
						foreach (var inlayToothCandidate in m_SegmentedInlayToothCandidates)
						{
							var scanDataPart = inlayToothCandidate.GetPartByType(ToothPartTypeCollection.Unsegmented);
							var segmentPart = inlayToothCandidate.GetPartByType(new ToothPartTypeCollection(ToothPartType.SegmentationAdditional, ToothPartType.SegmentationSubtract));
							// Because && binds tighter than ||, a candidate qualifies when it has
							// both parts and some neighbor is null, or has no reconstructions and
							// contains the scan part.
							if (scanDataPart != null && segmentPart != null && inlayToothCandidate.LeftRightNeighbor.Any(tn => tn == null || tn.GetAllPartsByType(ToothPartTypeCollection.ReconstructionsIncludingMergedParts).Count == 0 && tn.IsPart(scanDataPart)))
							{
								if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayUseSegmentationToIgnoreScandataUseCacheAsSubMesh)
								{
									GetOrCreateSegmentedInlaySegmentationHealthyNeighborToothSectionAroundLocalInlay(inlayToothCandidate, scanDataPart, segmentPart);
								}
								else
								{
									var backup = GetOrCreateSegmentedInlaySegmentationFeatureLabelBackup(inlayToothCandidate, scanDataPart, segmentPart);
									if (backup != null)
									{
										if (scanDataFeatureLabelBackupsToRestore == null)
										{
											scanDataFeatureLabelBackupsToRestore = new Dictionary<ToothPart, DentalBaseDotNet.FeatureLabelBackup>();
										}

										// The first time a scan part is seen, its current
										// HiResAlphaWrap labels are saved in a new backup before
										// the cached labels are restored into the mesh. Later
										// candidates on the same scan part only activate the
										// cached labels, so the saved original is not overwritten.
										if (!scanDataFeatureLabelBackupsToRestore.ContainsKey(scanDataPart))
										{
											scanDataFeatureLabelBackupsToRestore[scanDataPart] = new DentalBaseDotNet.FeatureLabelBackup(scanDataPart, true, DentalBaseDotNet.FeatureLabelMeshCollection.FeatureLabelSegmentationTypes.HiResAlphaWrap);

											backup.Restore(DentalBaseDotNet.FeatureLabelMeshCollection.FeatureLabelSegmentationTypes.HiResAlphaWrap);
										}
										else
										{
											//should have already been backedup previously so we do not need to recopy them
											backup.ActivateFeatureLabelsFromBackupInCurrentMesh((DentalBaseDotNet.FeatureLabel)DentalBaseDotNet.FeatureLabelMeshCollection.FeatureLabelSegmentationTypes.HiResAlphaWrap);
										}
									}
								}
							}
						}
						inlayNeighborSegmentationPrefetchDone = true;
					};
				}


				// Sequential path, used when multithreaded updating is off or GPU acceleration is
				// used in the current mode.
				if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistMultithreadedUpdate || GPUAccelerationEnabledAndUsedInCurrentMode)
				{
					foreach (var doToPart in toothPartAndToDoInfoListNotNull)
					{
						var toothPart = doToPart.Key;
						var toothPartToDoInfo = doToPart.Value;
						if (toothPartToDoInfo != null)
						{
							// A part is recolored on a full update, when it is flagged pending,
							// when its ViewerObjectChangeNumbers differ from those recorded in its
							// info, or after range images were cleared.
							if (((!onlyPending || toothPartToDoInfo.UpdateColorsPendingFlag || toothPartToDoInfo.ViewerObjectChangeNumbers != toothPart.ViewerObjectChangeNumbers) || deformableAntagonistImagesNeedRecalculationAfterRangeImageChange))
							{
								toothPartToDoInfo.UpdateColorsPendingFlag = true;

								if (!inlayNeighborSegmentationPrefetchDone && inlayNeighborSegmentationPrefetchAttempt != null)
								{
									inlayNeighborSegmentationPrefetchAttempt.Invoke();
									inlayNeighborSegmentationPrefetchDone = true;
								}

								// The |= accumulates whether any part was recolored. No action
								// list is passed here, and the scene follows the last processed
								// part.
								toothPartWasUpdated |= updateFalseColorsForPart(toothPart, toothPartToDoInfo, onlyVisible, false, null);
								scene = toothPart.Scene;
							}
						}
					}
				}
				else
				{
					// Parallel path: parts that need recoloring are flagged, but only those with a
					// Tooth (and visible, if onlyVisible) join the work list; the others stay
					// flagged for a later call.
					var toothPartAndToDoInfoList_Modified_Pending_List = new List<KeyValuePair<ToothPart, ToothPartToDoInfo>>();
					foreach (var doToPart in toothPartAndToDoInfoListNotNull)
					{
						var toothPart = doToPart.Key;
						var toothPartToDoInfo = doToPart.Value;
						if (toothPartToDoInfo != null)
						{
							if (((!onlyPending || toothPartToDoInfo.UpdateColorsPendingFlag || toothPartToDoInfo.ViewerObjectChangeNumbers != toothPart.ViewerObjectChangeNumbers) || deformableAntagonistImagesNeedRecalculationAfterRangeImageChange))
							{
								toothPartToDoInfo.UpdateColorsPendingFlag = true;

								var toothForToothPart = toothPart.Tooth;
								if (toothForToothPart != null && (!onlyVisible || toothPart.Visible))
								{
									toothPartAndToDoInfoList_Modified_Pending_List.Add(new KeyValuePair<ToothPart, ToothPartToDoInfo>(toothPart, toothPartToDoInfo));
									scene = toothPart.Scene;
								}
							}
						}
					}
					if (toothPartAndToDoInfoList_Modified_Pending_List.Count > 0)
					{
						if (VisualizeDistanceToAntagonists || IsInDistanceToScanDataModeAndUsingRangeImage)
						{
							bool upperModified = toothPartAndToDoInfoList_Modified_Pending_List.Any((t) => t.Key.IsUpper ?? false);
							bool lowerModified = toothPartAndToDoInfoList_Modified_Pending_List.Any((t) => t.Key.IsLower ?? false);

							if (upperModified || lowerModified)
							{
								// The jaw of the first modified part is used for both static image
								// checks. A jaw is checked only if parts of the other side were
								// modified. When both need work, the two computations run through
								// RunOnObjects, one item per jaw.
								f = toothPartAndToDoInfoList_Modified_Pending_List[0];
								var jaw = f.Key.Jaw;
								bool lowerModified_upperDestination_staticAntagonistImagesRequireUpdate = lowerModified && GetStaticAntagonistImagesForJawUpdateRequired(jaw, false, true);
								bool upperModified_lowerDestination_staticAntagonistImagesRequireUpdate = upperModified && GetStaticAntagonistImagesForJawUpdateRequired(jaw, true, true);
								bool reconstructionsInUpperJawNeedColorUpdate = false;
								bool reconstructionsInLowerJawNeedColorUpdate = false;

								if (lowerModified_upperDestination_staticAntagonistImagesRequireUpdate && upperModified_lowerDestination_staticAntagonistImagesRequireUpdate)
								{
									IProcessor.RunOnObjects(new List<bool>() { true, false }, (o) =>
										{
											if ((bool)o)
											{
												GetStaticAntagonistImagesForJaw(jaw, true, ref reconstructionsInUpperJawNeedColorUpdate, false);
											}
											else
											{
												GetStaticAntagonistImagesForJaw(jaw, false, ref reconstructionsInLowerJawNeedColorUpdate, false);
											}
										});
								}
								else if (lowerModified_upperDestination_staticAntagonistImagesRequireUpdate)
								{
									GetStaticAntagonistImagesForJaw(jaw, false, ref reconstructionsInLowerJawNeedColorUpdate, false);
								}
								else if (upperModified_lowerDestination_staticAntagonistImagesRequireUpdate)
								{
									GetStaticAntagonistImagesForJaw(jaw, true, ref reconstructionsInUpperJawNeedColorUpdate, false);
								}

								// When the recomputation reports that reconstructions need
								// recoloring, parts not yet pending are flagged: in both jaws if
								// both flags are set, otherwise only in the matching jaw.
								if (reconstructionsInUpperJawNeedColorUpdate || reconstructionsInLowerJawNeedColorUpdate)
								{
									bool? reconstructionUpperOnly = null;
									if (reconstructionsInUpperJawNeedColorUpdate && reconstructionsInLowerJawNeedColorUpdate)
									{
										reconstructionUpperOnly = null;
									}
									else if (reconstructionsInUpperJawNeedColorUpdate)
									{
										reconstructionUpperOnly = true;
									}
									else if (reconstructionsInLowerJawNeedColorUpdate)
									{
										reconstructionUpperOnly = false;
									}

									//mark color for currently not modified tooth parts so that they also can benefit from the recalculation
									foreach (var kv in toothPartAndToDoInfoListNotNull)
									{
										var part = kv.Key;
										var partToDoInfo = kv.Value;
										if (partToDoInfo == null || partToDoInfo.UpdateColorsPendingFlag)
											continue;
										if (reconstructionUpperOnly != null)
										{
											// A part with unknown IsUpper counts as matching; with
											// reconstructionUpperOnly true and IsUpper null, null
											// ?? true equals true, so the part is flagged.
											if ((part.IsUpper ?? reconstructionUpperOnly.Value) != reconstructionUpperOnly.Value)
												continue;
										}
										partToDoInfo.UpdateColorsPendingFlag = true;

										// In pending-only mode the newly flagged parts are also
										// appended to the work list, once each.
										if (onlyPending)
										{
											if (!toothPartAndToDoInfoList_Modified_Pending_List.Any(k => k.Key == part))
											{
												toothPartAndToDoInfoList_Modified_Pending_List.Add(new KeyValuePair<ToothPart, ToothPartToDoInfo>(part, partToDoInfo));
											}
										}
									}
								}
							}

							if (toothPartAndToDoInfoList_Modified_Pending_List.Count > 0)
							{
								var deformableAntagonistToothLists = new List<ToothList>();
								if (ModeUsesDeformableAntagonistImage)
								{
									// Parts are visited from the most teeth to the fewest, and
									// each distinct tooth list from the information dictionary is
									// added once; the deformable images are then computed per list
									// through RunOnObjects.
									foreach (var doToPart in toothPartAndToDoInfoList_Modified_Pending_List.OrderByDescending((kv) => kv.Key.Teeth.Count))
									{
										var toothPart = doToPart.Key;
										var tooth = toothPart.Tooth;
										ToothList toothList = null;
										if (!m_DeformableAntagonistImageToothListInformation.TryGetValue(tooth, out toothList) || toothList == null || toothList.Count == 0)
										{
											// A missing or empty entry is only asserted when
											// Viewer.CustomerID is 0; otherwise the part
											// contributes no tooth list.
											if (Viewer.CustomerID == 0)
											{
												Trace.Assert(false, "DeformableAntagonistImageToothListInformation should contain t");
											}
										}
										else if (!deformableAntagonistToothLists.Contains(toothList))
										{
											deformableAntagonistToothLists.Add(toothList);
											if (Viewer.CustomerID == 0)
											{
												Trace.Assert(toothPart.Teeth.All(toothToTest => toothList.Contains(toothToTest)), "DeformableAntagonistImageToothListInformation should contain all teeth");
											}
										}
									}

									if (deformableAntagonistToothLists.Count > 0)
									{
										IProcessor.RunOnObjects(deformableAntagonistToothLists, (o) =>
										{
											var toothListToUpdate = o as ToothList;
											GetAntagonistImagesForToothNumber(toothListToUpdate, true, false, false, true);
										});
									}
								}
							}
						}

						{
							var pendingWithTeeth = new List<Action>();

							// Without GPU acceleration the work list is sorted by vertex count, so
							// the largest meshes come first.
							if (!GPUAccelerationEnabledAndUsedInCurrentMode)
							{
								//order by vertex count
								toothPartAndToDoInfoList_Modified_Pending_List = toothPartAndToDoInfoList_Modified_Pending_List.OrderByDescending((kv) => kv.Key.VertexCount).ToList();
							}

							foreach (var doToPart in toothPartAndToDoInfoList_Modified_Pending_List)
							{
								var toothPart = doToPart.Key;
								var toothPartToDoInfo = doToPart.Value;
								if (!inlayNeighborSegmentationPrefetchDone && inlayNeighborSegmentationPrefetchAttempt != null)
								{
									inlayNeighborSegmentationPrefetchAttempt.Invoke();
									inlayNeighborSegmentationPrefetchDone = true;
								}

								// With more than one part, pendingWithTeeth is handed to
								// updateFalseColorsForPart to collect actions, which RunActions
								// executes together afterwards; a single part gets null.
								toothPartWasUpdated |= updateFalseColorsForPart(toothPart, toothPartToDoInfo, onlyVisible, false, toothPartAndToDoInfoList_Modified_Pending_List.Count > 1 ? pendingWithTeeth : null);
							}

							if (pendingWithTeeth.Count > 0)
							{
								IProcessor.RunActions(pendingWithTeeth, -1);
							}
						}
					}
				}

				// Each scan part gets its saved labels back unless it was disposed, and every
				// backup is disposed in either case.
				if (scanDataFeatureLabelBackupsToRestore != null && scanDataFeatureLabelBackupsToRestore.Count > 0)
				{
					foreach (var part in scanDataFeatureLabelBackupsToRestore.Keys)
					{
						var backup = scanDataFeatureLabelBackupsToRestore[part];
						if (!part.IsDisposedViewerObject)
						{
							backup.Restore(DentalBaseDotNet.FeatureLabelMeshCollection.FeatureLabelSegmentationTypes.HiResAlphaWrap);
						}
						backup.Dispose();
					}
				}

				if (DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode && _debug_write_arti_images && ArticulatorMovementTypesEnabled != null)
				{
					_debug_write_arti_images = false;
				}

				// The lock is reset to not draw, so only the branch below can enable drawing on
				// dispose.
				if (suppressDrawLock != null)
				{
					suppressDrawLock.DisposeBehaviour = DentalBaseDotNet.Viewer.SuppressDrawLock.OnDisposeBehaviour.DontInvokeDrawNow;
				}

				// A session event and usage statistics are written only when parts were actually
				// colored in a mode other than the last recorded one; the switch statistic also
				// needs a known previous mode that is not Undefined.
				if (toothPartWasUpdated && toothPartAndToDoInfoListNotNull.Count > 0 && m_VisualizationMode != DentalData.IDistanceToAntagonistVisualizationMode.Undefined)
				{
					//track if the mode actually colored parts (that is why we are checking toothPartWasUpdated)
					if (m_VisualizationMode != g_LastVisualizationModeWithActualColoredParts)
					{
						DentalConfig.ErrorReporting.AddSessionEvent("IDistanceToAntagonist.LastVisualizationModeWithActualColoredPartsChanged(Old=" + g_LastVisualizationModeWithActualColoredParts + ", New=" + m_VisualizationMode + ")");
						ExoAppInfo.StatisticsLogUsage($"DistanceToAntagonistVisualizationMode_{m_VisualizationMode}");
						if(g_LastVisualizationModeWithActualColoredParts != null && g_LastVisualizationModeWithActualColoredParts.Value != IDistanceToAntagonistVisualizationMode.Undefined)
							ExoAppInfo.StatisticsLogUsage($"DistanceToAntagonistVisualizationModeSwitch_{g_LastVisualizationModeWithActualColoredParts.Value}_To_{m_VisualizationMode}");
						g_LastVisualizationModeWithActualColoredParts = m_VisualizationMode;
					}
				}

				if (toothPartWasUpdated)
				{
					_updateFalseColorsActuallyWorkDoneCount++;
				}

				// The per-run counter is reset so the next call starts from zero.
				_updateFalseColorsOfDesignedLayers_count_per_run = 0;

				m_ToDoDone = todo;

				// With the draw-now setting, drawing is moved to the lock's disposal in finally,
				// after the notifications, unless an outer suppress lock is present; without a
				// lock the scene draws at once. Otherwise a draw is only scheduled.
				if (toothPartWasUpdated && !calledDuringSceneDrawAfterFreeformEvent)
				{
					if (DentalData.Config.ApplicationSettings.DistanceToAntagonistUpdateEnforceDrawNow)
					{
						if (suppressDrawLock != null)
						{
							suppressDrawLock.DisposeBehaviour = DentalBaseDotNet.Viewer.SuppressDrawLock.OnDisposeBehaviour.InvokeDrawNowIfNotOuterSuppressDrawIsPresent;
						}
						else
						{
							scene.EnforceDrawNow();
						}
					}
					else
					{
						scene.EnforceDrawSoon();
					}
				}

				last_updateFalseColors_of_at_least_pending = DateTime.Now;
				// Labels under the mouse are refreshed by replaying the mouse-move handler for the
				// first object under the cursor. This happens only on the scene's own thread, and
				// the request is cleared only then.
				if (_IsUpdateDistanceUnderMouse && (_UpdateLabelsAfterNextTimeUpdate ?? false) && !scene.InvokeRequired)
				{
					var objectsUnderCursor = scene.ObjectsUnderCursor;
					if (objectsUnderCursor != null && objectsUnderCursor.Count > 0)
					{
						m_Scene_OnMouseMoveOverObject(new ViewerMouseEventArgs(objectsUnderCursor[0]));
					}
					_UpdateLabelsAfterNextTimeUpdate = false;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are traced and swallowed; the lock is set not to draw, so a failed
				// update never triggers a redraw, while finally still runs.
				System.Diagnostics.Trace.WriteLine("IDistanceToAntagonist.UpdateFalseColorsFailed: " + ex);
				if (suppressDrawLock != null)
				{
					suppressDrawLock.DisposeBehaviour = DentalBaseDotNet.Viewer.SuppressDrawLock.OnDisposeBehaviour.DontInvokeDrawNow;
				}
			}
			finally
			{
				// Measures the whole call, including early returns and exceptions.
				lastUpdateFalseColorMilliSeconds = (DateTime.Now - timeStampBeginUpdateFalseColors).TotalMilliseconds;
				// Status notifications are raised after every run that entered the try block,
				// including early returns and failures.
				InvokeOnEnabledDistabledStatusChangedIfRequired(false);
				InvokeOnColorHealthyFlagsStatusChangedIfRequired(false);
				InvokeOnConsideredToothPartListChanged(false);

				// The counter is decremented before the lock is disposed.
				_updateFalseColorsReentrantCrashProtection--;
				if (suppressDrawLock != null)
				{
					// Disposing the lock applies the DisposeBehaviour chosen above, which may
					// trigger the redraw.
					suppressDrawLock.Dispose();
					suppressDrawLock = null;
				}
			}
}
	}
}
