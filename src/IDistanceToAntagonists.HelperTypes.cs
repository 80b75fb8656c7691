/*
 * Helper types for the distance-to-antagonists feature. GetNecessaryToothParts picks, from every
 * tooth of the jaw of the given teeth, the restoration or deformable parts that lie inside a box
 * around those teeth, using EstimateLargestToothBox for that box. SegmentedInlayCacheEntry and
 * ToothPartToDoInfo hold disposable per-part state such as extracted objects, range images, change
 * numbers and intrusion extremes. TextureModeBackup records an object's texture material settings
 * for DistanceTextureId so they can be restored later. The two lock classes wrap the static
 * constructor and destructor handlers of IDistanceToAntagonists, plus a JawMovementLock, in
 * IDisposable scopes.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace DentalHelperLib
{
	public partial class IDistanceToAntagonists : IDisposable
	{
		/// <summary>
		/// Signature for notifying that the distance under the mouse was recomputed; the distance
		/// is null when none was calculated.
		/// </summary>
		public delegate void OnDistanceToAntagonistsUpdatedDistanceUnderMouseEventHandler(object sender, ObjectPartInfo lastMouseInformation, double? distanceThatWasCalculated, IDistanceToAntagonists.ToothPartToDoInfo pInfo, List<ViewerObject> calculatedSpecialDistanceToThisObjects);

		public partial class DeformableAntagonistImage : IDisposable
		{
			/// <summary>
			/// Unions the boxes the per-tooth overload returns, skipping null and empty ones. The
			/// first usable box becomes the seed, so the union never starts from EmptyBox. Returns
			/// null for a null or empty list, or when no tooth yields a non-empty box.
			/// </summary>
			private static ABox3? EstimateLargestToothBox(List<Tooth> forTheseTeeth)
			{
				if (forTheseTeeth == null || forTheseTeeth.Count == 0)
				{
					return null;
				}

				ABox3 largestBox = ABox3.EmptyBox;
				foreach (var tooth in forTheseTeeth)
				{
					ABox3? toothBox = EstimateLargestToothBox(tooth);
					if (toothBox.HasValue && !toothBox.Value.IsEmpty)
					{
						if (largestBox.IsEmpty)
						{
							largestBox = toothBox.Value;
						}
						else
						{
							largestBox.ExtendBy(toothBox.Value);
						}
					}
				}
				if (largestBox.IsEmpty)
				{
					return null;
				}
				return largestBox;
			}

			/// <summary>
			/// Returns null for null or empty input or when no box can be estimated; otherwise
			/// returns a list, which may be empty. Only the first tooth's IsLower and Jaw are used,
			/// so every tooth in the list is treated as belonging to that jaw.
			/// </summary>
			public static List<ToothPart> GetNecessaryToothParts(ToothList forTheseTeeth)
			{
				if (forTheseTeeth is null || forTheseTeeth.Count == 0)
				{
					return null;
				}

				var largestToothBox = EstimateLargestToothBox(forTheseTeeth);
				if (largestToothBox is null)
				{
					return null;
				}
				var outerBox = largestToothBox.Value;     //note, this can lead to false antagoinst (for example, in LOCATE case taking wax up from lower left 6 as antagonist, while this is the tooth that is moved) large boxsize can also lead to performance issues

				// add adjacent z-directions so objects that are really directly touching have at least
				// one pixel free in between (this is used to improve the endo-layer-detection)
				outerBox.ExtendBy(outerBox.Center + (outerBox.Extends * 0.5) + Vec3.AxisZ * 40);
				outerBox.ExtendBy(outerBox.Center + (outerBox.Extends * 0.5) - Vec3.AxisZ * 40);


				var parts = new List<ToothPart>();
				var partsAlreadyAdded = new HashSet<ToothPart>();
				bool? firstToothLower = forTheseTeeth[0].IsLower;
				// Stays null when the first tooth has no IsLower value, and is passed unchanged to
				// TeethOfSameJaw.
				bool? lower = default;
				if (firstToothLower != null)
				{
					lower = firstToothLower.Value;
				}

				Jaw jaw = forTheseTeeth[0].Jaw;
				TreatmentPlanOptions options = jaw.TreatmentPlanOptions;
				foreach (var t2 in jaw.TeethOfSameJaw(lower))
				{
					// Only teeth with a reconstruction type or a broken temporary restoration
					// segmentation contribute parts.
					if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t2.ReconstructionType)
						|| t2[ToothPartType.TempRestSegmentationIndividualBroken] != null)
					{
						// Merged bridges or waxups and plain waxups are preferred; the fallbacks
						// below apply only while this list is still empty.
						List<ToothPart> parts2 = t2.GetAllPartsByType(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.Waxup));

						var artificialParts = System.Linq.Enumerable.ToList(from x in t2.GetAllPartsByType(ToothPartType.Artificial) where x.Visible select x);
						if (Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts)
						{
							if (parts2.Count == 0)
							{
								parts2 = t2.GetAllPartsByType(ToothPartTypeCollection.WaxupsAnatomicFirst);
							}
							if (parts2.Count == 0)
							{
								parts2 = t2.GetAllPartsByType(DeformableToothParts);
							}
						}
						else
						{
							if (parts2.Count == 0)
							{
								parts2 = t2.GetAllPartsByTypeOrderedByTypeList(ToothPartTypeCollection.WaxupsReducedFirst);
							}
							if (parts2.Count == 0)
							{
								parts2 = t2.GetAllPartsByTypeOrderedByTypeList(DeformableToothPartsReducedFirst);
							}
						}
						// When visible artificial parts exist but none of the chosen parts is
						// visible, the choice is replaced by the single most opaque artificial
						// part.
						if (System.Linq.Enumerable.Any(artificialParts) && !System.Linq.Enumerable.Any(parts2, (ViewerObject x) => x.Visible))
						{
							ToothPart tp = System.Linq.Enumerable.OrderByDescending(artificialParts, (ToothPart x) => x.Opacity).FirstOrDefault();
							parts2.Clear();
							parts2.Add(tp);
						}

						// The ortho plan part is added at most once per tooth, and only when the
						// treatment plan options enable ortho plans.
						if (options?.InteractiveSessionIncludeOrthoPlans == true)
						{
							if (!System.Linq.Enumerable.Any(parts2, (ToothPart x) => x.PartType == ToothPartType.OrthoPlan))
							{
								ToothPart p = t2.GetPartByType(ToothPartType.OrthoPlan);
								if (p != null)
								{
									parts2.Add(p);
								}
							}
						}

						foreach (var p in parts2)
						{
							// The set keeps a part returned for several teeth from being added
							// more than once.
							if (partsAlreadyAdded.Add(p))
							{
								// Only deformable or artificial part types are kept; anything else
								// chosen above is dropped here.
								if (DeformableToothParts.Contains(p.PartType) || p.PartType == ToothPartType.Artificial)
								{
									// make sure, they are inside the outerBox
									ABox3 pBox = p.BoundingBox;
									// A part whose bounding box does not touch the grown box is
									// skipped.
									pBox = pBox.GetIntersection(outerBox);
									if (!pBox.IsEmpty)
									{
										// ignore prosthethic base for deformable part if wanted
										// it is just fine to show the base when the tooth itself is meant
										if (p.PartType != ToothPartType.ProsthethicBase
											&& p.PartType != ToothPartType.ProstheticBase
											|| !Config.ApplicationSettings.DistanceToAntagonistProstheticToothIgnoreProstheticBaseInDeformableAntagonistImage)
										{
											// A part is excluded only on a true result; false or
											// null keeps it.
											var excludeDueToTreatmentPlanOptions = IsPartExcludeDueToTreatmentPlanOptions(options, p, false);
											if (excludeDueToTreatmentPlanOptions != true)
											{
												parts.Add(p);

												if (!Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts
													&& p.Visible
													&& ToothPartTypeCollection.ReducedParts.Contains(p.PartType))
												{
													// there should only be one displayed reduced part per tooth
													// and also at most one anatomic part per tooth
													// these two may be the same
													bool foundVisibleAnatomicPart = System.Linq.Enumerable.Any(t2.GetAllPartsByType(ToothPartTypeCollection.AnatomicParts), a => a.Visible);
													// Once a visible reduced part is added to a tooth
													// that has no visible anatomic part, its remaining
													// parts are skipped and the loop moves on to the
													// next tooth.
													if (!foundVisibleAnatomicPart)
														break;
												}
											}
										}
									}
								}
							}
						}
					}
				}
				return parts;
			}
			public string DebugToothNumbers => this._DebugToothNumbers;
		}

		/// <summary>
		/// Cached result of extracting an inlay from a jaw scan, with the scan's change numbers and
		/// matrix used to tell whether the entry is still current.
		/// </summary>
		private class SegmentedInlayCacheEntry
		{
			public ViewerObject ExtractedInlayFromScan;
			public ViewerObject HealthyNeighborToothSectionAroundLocalInlay;
			public ViewerObjectChangeNumbers JawScanChangeNumbers;
			public Matrix4 JawScanMatrixRelativeToCurrentJawTransformation;
			public bool? SegmentationTriedButFailed;
			public FeatureLabelBackup SegmentationOfJawScan;
			public WeakReference ScanRef;

			/// <summary>
			/// Disposes the owned objects and nulls their fields, so a second call does nothing;
			/// change numbers and the failure flag are left as they are.
			/// </summary>
			internal void ClearObjectsOnly()
			{
				if (SegmentationOfJawScan != null)
				{
					SegmentationOfJawScan.Dispose();
					SegmentationOfJawScan = null;
				}

				if (HealthyNeighborToothSectionAroundLocalInlay != null)
				{
					HealthyNeighborToothSectionAroundLocalInlay.Dispose();
					HealthyNeighborToothSectionAroundLocalInlay = null;
				}

				if (ExtractedInlayFromScan != null)
				{
					ExtractedInlayFromScan.Dispose();
					ExtractedInlayFromScan = null;
				}
			}
			/// <summary>
			/// Also resets the change numbers to Invalid and the failure flag to null, so the entry
			/// no longer matches any scan state. ScanRef and the matrix are not touched.
			/// </summary>
			public void Clear()
			{
				ClearObjectsOnly();
				JawScanChangeNumbers = ViewerObjectChangeNumbers.Invalid;
				SegmentationTriedButFailed = null;
			}

			public void Dispose()
			{
				Clear();
			}
		}

		/// <summary>
		/// Per-part working state: the part's own intrusion extremes plus one NeighborInfo per
		/// neighbor slot.
		/// </summary>
		public class ToothPartToDoInfo : IDisposable
		{
			public class NeighborInfo : IDisposable
			{
				/// <summary>
				/// Weak reference, so this info does not keep the part alive; ToothPart returns
				/// null once the part is collected.
				/// </summary>
				WeakReferenceT<ToothPart> PartRef;
				public ToothPart ToothPart
				{
					get
					{
						return (this.PartRef == null) ? null : this.PartRef.Target;
					}
					// Setting the same part does nothing. A new part clears the images for reuse,
					// while null disposes them. Either way the change numbers become Invalid to
					// force regeneration.
					set
					{
						if (this.ToothPart == value)
						{
							return;
						}
						if (this.Image != null)
						{
							if (value == null)
							{
								this.Image.Dispose();
								this.Image = null;
							}
							else
							{
								this.Image.Clear();
							}
						}
						if (this.AdditionalImage != null)
						{
							if (value == null)
							{
								this.AdditionalImage.Dispose();
								this.AdditionalImage = null;
							}
							else
							{
								this.AdditionalImage.Clear();
							}
						}
						this.ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
						this.PartRef = ((value == null) ? null : new WeakReferenceT<ToothPart>(value));
					}
				}
				public void Dispose()
				{
					if (this.Image != null)
					{
						this.Image.Dispose();
						this.Image = null;
					}
					if (this.AdditionalImage != null)
					{
						this.AdditionalImage.Dispose();
						this.AdditionalImage = null;
					}
				}
				public RangeImageObject Image;
				public Matrix4? ImageRelativePartMatrixDuringGeneration;
				public Matrix4 ImagePartMatrixDuringGeneration;
				public Matrix4 ImageMatrixDuringGeneration;
				/// <summary>
				/// Invalid, NaN and NullPtr defaults mark values that have not been computed yet.
				/// </summary>
				public ViewerObjectChangeNumbers ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
				public Vec3 MyLastToothLocationDuringRangeImage = Vec3.NaN;
				public double MinIntrusion = double.NaN;
				public Vertex MinIntrusionVertex = Vertex.NullPtr;
				public double MaxIntrusion = double.NaN;
				public Vertex MaxIntrusionVertex = Vertex.NullPtr;
				public RangeImageObject AdditionalImage;
			}

			public IReadOnlyList<KeyValuePair<RangeImageObject, int>> LastUsedRangeImagesWithChangeNumber;
			public bool UpdateColorsPendingFlag;
			public bool? SpecialModeUpdateColorsPendingFlagOfOtherParts;
			public Action DoCollectCParamCollisonInfoPendingAction;
			public ViewerObjectChangeNumbers ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
			/// <summary>
			/// Two neighbor slots; each entry may be null.
			/// </summary>
			public NeighborInfo[] NeighborInfos = new NeighborInfo[2];
			public double MinIntrusion = double.NaN;
			public Vertex MinIntrusionVertex = Vertex.NullPtr;
			public double MaxIntrusion = double.NaN;
			public Vertex MaxIntrusionVertex = Vertex.NullPtr;

			/// <summary>
			/// Drops the pending action and disposes and nulls every neighbor slot, so calling it
			/// again is harmless.
			/// </summary>
			public void Dispose()
			{
				this.DoCollectCParamCollisonInfoPendingAction = null;
				for (int i = 0; i < this.NeighborInfos.Length; i++)
				{
					if (this.NeighborInfos[i] != null)
					{
						this.NeighborInfos[i].Dispose();
						this.NeighborInfos[i] = null;
					}
				}
			}
		}


		/// <summary>
		/// Stores, per object, the texture material mode and material override for
		/// DistanceTextureId, guarded by a lock on the dictionary.
		/// </summary>
		private class TextureModeBackup
		{
			/// <summary>
			/// Only the first call per object takes a backup, so settings changed afterwards do not
			/// overwrite the original values.
			/// </summary>
			public void AddIfNeeded(ViewerObject vobj)
			{
				lock (this.tockens)
				{
					if (this.tockens.ContainsKey(vobj))
					{
						return;
					}
					this.tockens[vobj] = new BackupTocken(vobj);
				}
			}
			/// <summary>
			/// Does nothing for an object without a backup.
			/// </summary>
			public void RestoreAndRemove(ViewerObject vobj)
			{
				BackupTocken btoc = null;
				lock (this.tockens)
				{
					if (this.tockens.TryGetValue(vobj, out btoc))
					{
						btoc.RestoreAndClear();
						this.tockens.Remove(vobj);
					}
				}
			}

			/// <summary>
			/// Restores and forgets every backup, returning how many there were.
			/// </summary>
			public int RestoreAndRemoveAll()
			{
				var count = 0;
				lock (this.tockens)
				{
					count = this.tockens.Count;
					foreach (var token in this.tockens.Values)
					{
						token.RestoreAndClear();
					}
					this.tockens.Clear();
				}
				return count;
			}

			Dictionary<ViewerObject, BackupTocken> tockens = new Dictionary<ViewerObject, BackupTocken>();

			private class BackupTocken
			{
				ViewerObject viewerObject;
				TextureMaterialMode materialMode;
				bool materialOverrride;
				public BackupTocken(ViewerObject vobj)
				{
					this.viewerObject = vobj;
					this.materialMode = this.viewerObject.GetTextureMaterialMode(DistanceTextureId);
					this.materialOverrride = this.viewerObject.GetMaterialOverrideForTextures(DistanceTextureId);
				}
				public void RestoreAndClear()
				{
					// Objects already disposed are skipped; after restoring, the token drops its
					// object reference.
					if (this.viewerObject.IsDisposedViewerObject)
					{
						return;
					}
					this.viewerObject.SetTextureMaterialMode(DistanceTextureId, this.materialMode);
					this.viewerObject.SetMaterialOverrideForTextures(DistanceTextureId, this.materialOverrride);
					this.viewerObject = null;
				}
			}
		}
	}

	/// <summary>
	/// Scope object: construction calls the static constructor handler, and Dispose calls the
	/// destructor handler exactly once, even when Dispose is called repeatedly.
	/// </summary>
	public class DistanceToAntagonistVisualizationLock : IDisposable
	{
		bool _acquired;

		public DistanceToAntagonistVisualizationLock(bool clearCurrentVisualizations)
		{
			_acquired = true;
			IDistanceToAntagonists.HandleDistanceToAntagonistVisualizationLockConstructor(clearCurrentVisualizations);
		}

		public void Dispose()
		{
			var acquired = _acquired;
			_acquired = false;
			if (acquired)
			{
				IDistanceToAntagonists.HandleDistanceToAntagonistVisualizationLockDestructor();
			}
		}
	}

	/// <summary>
	/// Takes the visualization lock first and the jaw movement lock second. Dispose releases them
	/// in reverse order and nulls each field, so a repeated Dispose does nothing.
	/// </summary>
	public class JawMovementAndDistanceToAntagonistVisualizationLock : IDisposable
	{
		public JawMovementAndDistanceToAntagonistVisualizationLock(bool clearCurrentVisualizations = true)
		{
			_DistanceToAntagonistVisualizationLock = new DistanceToAntagonistVisualizationLock(clearCurrentVisualizations);
			_JawMovementLock = new DentalData.JawMovementLock();
		}

		public DentalData.JawMovementLock _JawMovementLock;
		public DistanceToAntagonistVisualizationLock _DistanceToAntagonistVisualizationLock;
		public void Dispose()
		{
			if (_JawMovementLock != null)
			{
				_JawMovementLock.Dispose();
				_JawMovementLock = null;
			}
			if (_DistanceToAntagonistVisualizationLock != null)
			{
				_DistanceToAntagonistVisualizationLock.Dispose();
				_DistanceToAntagonistVisualizationLock = null;
			}
		}
	}
}
