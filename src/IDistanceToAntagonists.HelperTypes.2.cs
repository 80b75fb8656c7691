/*
 * Picks the tooth parts of one jaw that should feed a deformable antagonist image, and defines the
 * state records used around that image. GetNecessaryToothParts grows a box around the given teeth
 * and keeps the deformable parts of the same jaw that overlap it, filtered by application settings
 * and treatment-plan options. SegmentedInlayCacheEntry and ToothPartToDoInfo own disposable viewer
 * and range-image objects that their Clear and Dispose methods release. TextureModeBackup records
 * one texture slot's mode per viewer object so it can be put back later. The two lock classes call
 * static handlers when created and when disposed, at most once each.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet; using DentalData;

namespace DentalHelperLib
{
   public partial class IDistanceToAntagonists : IDisposable
   {
      public partial class DeformableAntagonistImage : IDisposable
      {
         /// <summary>
         /// Please the following toothparts, connant teeth for one jaw for deformable antagonist image (dai).
         /// Its useful to call it with all teeth of a jaw.
         /// </summary>
         /// <param name="forTheseTeeth"></param>
         public static List<DentalData.ToothPart> GetNecessaryToothParts(DentalData.ToothList forTheseTeeth)
         {
            // Null or empty input gives null, not an empty list, so callers must check for both
            // results.
            if (forTheseTeeth == null || forTheseTeeth.Count == 0)
               return null;

            // With no estimable box there is nothing to intersect against, so the method also
            // returns null here.
            var box2Debug = EstimateLargestToothBox(forTheseTeeth);
            if (!box2Debug.HasValue)
               return null;

            var box = box2Debug.Value;
            // Two points are added at Center plus half of Extends, shifted 40 along Z either way.
            // For a box with center z 0 and Extends z 10, these points sit at z 45 and z -35, so
            // parts well above or below the teeth still intersect.
            box.ExtendBy(box.Center + box.Extends * 0.5 + DentalBaseDotNet.Vec3.AxisZ * 40);
            box.ExtendBy(box.Center + box.Extends * 0.5 - DentalBaseDotNet.Vec3.AxisZ * 40);

            var ret = new List<DentalData.ToothPart>();
            // Records every part already looked at, kept or not. A part shared by several teeth is
            // then handled only for the first tooth that reaches it.
            var sended = new HashSet<DentalData.ToothPart>();
            // Jaw and upper/lower side come only from the first tooth, so all given teeth are
            // expected to belong to that jaw.
            var isLower = forTheseTeeth[0].IsLower;
            var targetJaw = forTheseTeeth[0].Jaw;
            var treatmentPlanOptions = targetJaw.TreatmentPlanOptions;
            foreach (var tn in targetJaw.TeethOfSameJaw(isLower))
            {
               // Only teeth with a reconstruction type from the collection, or with an initial
               // model part, contribute parts.
               if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(tn.ReconstructionType) || tn[DentalData.ToothPartType.InitialModel] != null)
               {
                  // Merged bridge or waxup parts plus default parts are tried first; the fallbacks
                  // below run only when this finds none.
                  var pti = tn.GetAllPartsByType(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.Default));
                  // With this setting on, anatomic waxups come first, then any deformable part
                  // type.
                  if (DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts)
                  {
                     if (pti.Count == 0) pti = tn.GetAllPartsByType(ToothPartTypeCollection.WaxupsAnatomicFirst);
                     if (pti.Count == 0) pti = tn.GetAllPartsByType(IDistanceToAntagonists.DeformableToothParts);
                  }
                  else
                  {
                     // Otherwise reduced variants are preferred and the list keeps the order of
                     // the type list. That order matters for the early break further down.
                     if (pti.Count == 0) pti = tn.GetAllPartsByTypeOrderedByTypeList(ToothPartTypeCollection.WaxupsReducedFirst);
                     if (pti.Count == 0) pti = tn.GetAllPartsByTypeOrderedByTypeList(DeformableToothPartsReducedFirst);   // no the anatomic first variants, since we might have a bridge part inside or the waxup inclusive scan parts
                  }

                  // Comparing with true treats missing options the same as a switched-off flag.
                  if (treatmentPlanOptions?.InteractiveSessionIncludeOrthoPlans == true)
                  {
                     // An ortho variant is appended only when the list lacks one, so it is never
                     // listed twice for a tooth.
                     if (!pti.Any(x => x.PartType == DentalData.ToothPartType.OrthoVariant))
                     {
                        var ov = tn.GetPartByType(DentalData.ToothPartType.OrthoVariant);
                        if (ov != null)
                           pti.Add(ov);
                     }
                  }


                  foreach (var p in pti)
                  {
                     // HashSet.Add returns false for a part seen before, which skips it.
                     if (sended.Add(p))  // we might add some tooth source objects multiple time since they can be shared across multiple teeth
                     {
                        // Parts whose type is not in the deformable set are dropped here, yet stay
                        // recorded as seen.
                        if (DeformableToothParts.Contains(p.PartType)) // not scan parts, they are default deformable
                        {
                           var b2 = p.BoundingBox;
                           // The part survives only if its bounding box overlaps the enlarged box
                           // from above.
                           b2 = b2.GetIntersection(box);
                           if (!b2.IsEmpty)
                           {
                              // The && binds tighter than ||: reduced waxup parts are rejected
                              // only while the ignore-prosthetic-base setting is on; every other
                              // part type passes.
                              if (p.PartType != DentalData.ToothPartType.ReducedWaxups && p.PartType != DentalData.ToothPartType.ReducedWaxupsWithFilledOrthodonticHole || !DentalData.Config.ApplicationSettings.DistanceToAntagonistProstheticToothIgnoreProstheticBaseInDeformableAntagonistImage)
                              {
                                 // Comparing with true keeps the part when the check returns false
                                 // or null.
                                 if (IsPartExcludeDueToTreatmentPlanOptions(treatmentPlanOptions, p) != true)
                                 {
                                    ret.Add(p);

                                    if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts)
                                    {
                                       // A visible reduced part stands in for the whole tooth when
                                       // none of its anatomic parts is visible. The break then
                                       // skips that tooth's remaining parts.
                                       if (p.Visible && ToothPartTypeCollection.ReducedParts.Contains(p.PartType)) // reduced parts is a subset of deformable parts
                                       {
                                          var isAnyAnatomicToothPartVisible = tn.GetAllPartsByType(ToothPartTypeCollection.AnatomicParts).Any(a => a.Visible);
                                          if (!isAnyAnatomicToothPartVisible)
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
            }
            // Can be an empty list when no part passed the filters, unlike the null results above.
            return ret;
         }

         /// <summary>
         /// Description about the underlying tooth objects.
         /// Can be used for displaying the object
         /// </summary>
         public string DebugToothNumbers => _DebugToothNumbers;
      }

      /// <summary>
      /// Stored segmentation information about waxup and neighbor tooth
      /// </summary>
      class SegmentedInlayCacheEntry
      {
         /// <summary>
         /// The result of segmentation, not part of the cache, since it is usually modified in-place. it is a copy made of the result of the segmentation, when it was added.
         /// </summary>
         public ViewerObject ExtractedInlayFromScan;

         /// <summary>
         /// The result of segmentation, not part of the cache, since it is usually modified in-place. it is a copy made of the result of the segmentation, when it was added.
         /// </summary>
         public ViewerObject HealthyNeighborToothSectionAroundLocalInlay;

         /// <summary>
         /// The complete jaw scan, ChangeNumber when this cache entry was created.
         /// </summary>
         public ViewerObjectChangeNumbers JawScanChangeNumbers;

         /// <summary>
         /// The complete jaw scan, Matrix of the scan object when it was applied.
         /// </summary>
         public Matrix4 JawScanMatrixRelativeToCurrentJawTransformation;

         /// <summary>
         /// Indication if segmentation was tried but failed
         /// </summary>
         public bool? SegmentationTriedButFailed;

         /// <summary>
         /// Reference to the segmentation
         /// </summary>
         public FeatureLabelBackup SegmentationOfJawScan;

         /// <summary>
         /// The complete jaw scan, the weak scan was when this cache entry was created.
         /// </summary>
         public WeakReference ScanRef;

         /// <summary>
         /// Disposes the three owned objects and nulls them, so repeated calls do not dispose
         /// twice. Change numbers, matrix and scan reference stay as they were.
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
         /// Besides the objects, invalidates the change numbers and resets the failure flag to null
         /// (not yet tried), so the entry counts as stale.
         /// </summary>
         public void Clear()
         {
            ClearObjectsOnly();
            JawScanChangeNumbers = ViewerObjectChangeNumbers.Invalid;
            SegmentationTriedButFailed = null;
         }

         /// <summary>
         /// Same as Clear; the class itself does not declare IDisposable.
         /// </summary>
         public void Dispose()
         {
            Clear();
         }
      }

      /// <summary>
      /// Per-part working state: change numbers, intrusion extremes, pending flags and two neighbor
      /// slots with their range images.
      /// </summary>
      public class ToothPartToDoInfo : IDisposable
      {
         public ViewerObjectChangeNumbers ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;

         /// <summary>
         /// Two slots, both null until filled; Dispose disposes and empties them but keeps the
         /// array.
         /// </summary>
         public NeighborInfo[] NeighborInfos = new NeighborInfo[2];

         public class NeighborInfo : IDisposable
         {
            /// <summary>
            /// Held weakly, so this record does not keep the neighbor part alive.
            /// </summary>
            WeakReferenceT<ToothPart> PartRef;
            public ToothPart ToothPart
            {
               // Null when no part was ever set or the reference reports no target.
               get => PartRef?.Target;
               set
               {
                  // Assigning the same part is a no-op and keeps the existing images.
                  if (ToothPart == value)
                     return;

                  if (Image != null)
                  {
                     // Assigning null disposes the image, while a new part only clears it for
                     // reuse.
                     if (value == null)
                     {
                        Image.Dispose();
                        Image = null;
                     }
                     else
                        Image.Clear();
                  }
                  if (AdditionalImage != null)
                  {
                     if (value == null)
                     {
                        AdditionalImage.Dispose();
                        AdditionalImage = null;
                     }
                     else
                        AdditionalImage.Clear();
                  }
                  // Invalidated so the new neighbor's data is seen as out of date.
                  ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;
                  PartRef = value == null ? null : new WeakReferenceT<ToothPart>(value);
               }
            }

            public ViewerObjectChangeNumbers ViewerObjectChangeNumbers = ViewerObjectChangeNumbers.Invalid;

            public RangeImageObject Image;

            public Matrix4? ImageRelativePartMatrixDuringGeneration;

            public Matrix4 ImagePartMatrixDuringGeneration;
            public Matrix4 ImageMatrixDuringGeneration;

            public RangeImageObject AdditionalImage;

            /// <summary>
            /// NaN marks that no location has been recorded yet.
            /// </summary>
            public Vec3 MyLastToothLocationDuringRangeImage = Vec3.NaN;

            /// <summary>
            /// Single.NaN widens to double NaN, so this matches the double.NaN used at the outer
            /// level.
            /// </summary>
            public double MinIntrusion = Single.NaN;

            public Vertex MinIntrusionVertex = Vertex.NullPtr;

            public double MaxIntrusion = Single.NaN;

            public Vertex MaxIntrusionVertex = Vertex.NullPtr;

            /// <summary>
            /// Releases only the two images; the weak part reference is left in place.
            /// </summary>
            public void Dispose()
            {
               if (Image != null)
               {
                  Image.Dispose();
                  Image = null;
               }
               if (AdditionalImage != null)
               {
                  AdditionalImage.Dispose();
                  AdditionalImage = null;
               }

            }
         }

         /// <summary>
         /// An array of currently used RangeImageObjects. RangeImageObject are relatively heavy objects in terms of memory.
         /// </summary>
         public IReadOnlyList<KeyValuePair<RangeImageObject, int>> LastUsedRangeImagesWithChangeNumber;

         /// <summary>
         /// The Minimal Intrusion 
         /// </summary>
         public double MinIntrusion = double.NaN;
         public Vertex MinIntrusionVertex = Vertex.NullPtr;

         public double MaxIntrusion = double.NaN;
         public Vertex MaxIntrusionVertex = Vertex.NullPtr;


         public bool UpdateColorsPendingFlag;
         public bool? SpecialModeUpdateColorsPendingFlagOfOtherParts;
         public Action DoCollectCParamCollisonInfoPendingAction;

         /// <summary>
         /// Drops the pending action first, then disposes each filled neighbor slot and sets it to
         /// null.
         /// </summary>
         public void Dispose()
         {
            DoCollectCParamCollisonInfoPendingAction = null;
            for (int i = 0; i < NeighborInfos.Length; i++)
            {
               if (NeighborInfos[i] != null)
               {
                  NeighborInfos[i].Dispose();
                  NeighborInfos[i] = null;
               }
            }
         }
      }

      /// <summary>
      /// Helper class to save and restore the texture mode of a ViewerObject
      /// </summary>
      class TextureModeBackup
      {
         /// <summary>
         /// Keyed by viewer object and guarded by locking the dictionary itself, so the three
         /// methods can be called from different threads.
         /// </summary>
         Dictionary<ViewerObject, BackupTocken> tockens = new Dictionary<ViewerObject, BackupTocken>();
         /// <summary>
         /// The first backup for an object wins. Later calls keep the original snapshot, so
         /// restoring brings back the state before the first change.
         /// </summary>
         public void AddIfNeeded(ViewerObject vobj)
         {
            lock (tockens)
            {
               if (tockens.ContainsKey(vobj)) 
                  return;

               tockens[vobj] = new BackupTocken(vobj);
            }
         }

         /// <summary>
         /// Does nothing when no backup exists for the object.
         /// </summary>
         public void RestoreAndRemove(ViewerObject vobj)
         {
            BackupTocken t = null;
            lock (tockens)
            {
               if (tockens.TryGetValue(vobj, out t))
               {
                  t.RestoreAndClear();
                  tockens.Remove(vobj);
               }
            }
         }

         /// <summary>
         /// Returns how many backups were restored, then empties the dictionary.
         /// </summary>
         public int RestoreAndRemoveAll()
         {
            var ret = 0;
            lock (tockens)
            {
               ret = tockens.Count;
               foreach (var tocken in tockens.Values)
               {
                  tocken.RestoreAndClear();
               }
               tockens.Clear();
            }
            return ret;
         }

         class BackupTocken
         {
            /// <summary>
            /// All backups read and write texture slot 2 only.
            /// </summary>
            const int RangeImageDistanceColorTexture = 2;

            ViewerObject viewerObject;
            TextureMaterialMode materialMode;
            bool materialOverrride;

            /// <summary>
            /// Mode and override flag are read when the token is built, i.e. when AddIfNeeded first
            /// sees the object.
            /// </summary>
            public BackupTocken(ViewerObject vobj)
            {
               viewerObject = vobj;
               materialMode = viewerObject.GetTextureMaterialMode(RangeImageDistanceColorTexture);
               materialOverrride = viewerObject.GetMaterialOverrideForTextures(RangeImageDistanceColorTexture);
            }

            /// <summary>
            /// Skips restoring on a disposed viewer object and afterwards drops the reference to
            /// it.
            /// </summary>
            public void RestoreAndClear()
            {
               if (viewerObject.IsDisposedViewerObject)
                  return;

               viewerObject.SetTextureMaterialMode(RangeImageDistanceColorTexture, materialMode);
               viewerObject.SetMaterialOverrideForTextures(RangeImageDistanceColorTexture, materialOverrride);
               viewerObject = null;
            }
         }
      }

      public delegate void OnDistanceToAntagonistsUpdatedDistanceUnderMouseEventHandler(object sender, ObjectPartInfo lastMouseInformation, double? distanceThatWasCalculated, ToothPartToDoInfo pInfo, List<ViewerObject> calculatedSpecialDistanceToThisObjects);
   }

   public class DistanceToAntagonistVisualizationLock : IDisposable
   {
      bool _acquired;

      /// <summary>
      /// Creating the lock immediately calls the static handler; the flag remembers that it still
      /// needs releasing.
      /// </summary>
      public DistanceToAntagonistVisualizationLock(bool clearCurrentVisualizations)
      {
         _acquired = true;
         IDistanceToAntagonists.HandleDistanceToAntagonistVisualizationLockConstructor(clearCurrentVisualizations);
      }

      public void Dispose()
      {
         // The flag is cleared before the handler runs, so a second Dispose does not call the
         // release handler again.
         var wasAcquired = _acquired;
         _acquired = false;
         if (wasAcquired)
            IDistanceToAntagonists.HandleDistanceToAntagonistVisualizationLockDestructor();
      }
   }

   public class JawMovementAndDistanceToAntagonistVisualizationLock : IDisposable
   {
      public DentalData.JawMovementLock _JawMovementLock;
      public DistanceToAntagonistVisualizationLock _DistanceToAntagonistVisualizationLock;

      /// <summary>
      /// The visualization lock is taken before the jaw movement lock; Dispose releases them in
      /// reverse order.
      /// </summary>
      public JawMovementAndDistanceToAntagonistVisualizationLock(bool clearCurrentVisualizations = true)
      {
         _DistanceToAntagonistVisualizationLock = new DistanceToAntagonistVisualizationLock(clearCurrentVisualizations);
         _JawMovementLock = new DentalData.JawMovementLock();
      }

      public void Dispose()
      {
         // Each lock is nulled after disposal, so calling Dispose again does nothing.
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
