/*
 * Builds, caches and hands out the range images used to measure distances to the antagonist. There
 * is one non-deformable image per jaw side, rendered from all antagonist scan-data parts, and
 * there are deformable images shared by groups of teeth. GetAntagonistImagesForToothNumber is the
 * entry point: it resolves the tooth group and claims the group's tooth numbers in a shared
 * in-progress set, so two callers never work on the same teeth at once. It then finds, replaces or
 * creates the group's DeformableAntagonistImage and asks GetStaticAntagonistImagesForJaw for the
 * side's non-deformable image. Changes are reported through MarkAsChangedJaw or MarkAsChanged.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Parallel = System.Threading.Tasks.Parallel;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace DentalHelperLib {
    public partial class IDistanceToAntagonists : IDisposable {
        /// <summary>
        /// Returns the non-deformable antagonist range image for one side, selected by isUpper,
        /// which picks every per-side field and lock used here. The image is rebuilt under the
        /// side's lock when it is missing, dirty or needs a transform update. Otherwise, in
        /// fast-preserving mode, it is only moved. needTriggerUpdateInOppositeJaw is only ever set
        /// to true here, never reset, so callers start it at false and react after the call. The
        /// result may be null when jaw is null or nothing could be rendered.
        /// </summary>
        private RangeImageObject GetStaticAntagonistImagesForJaw(Jaw jaw, bool isUpper, ref bool needTriggerUpdateInOppositeJaw, bool onlyGetCacheContentWithoutAnyUpdate = false) {
            if (jaw == null)
                return null;

            // The cached image is read without a lock; the rebuild branch re-reads it after
            // locking.
            RangeImageObject rio = isUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower;

            // Cache-only callers get the stored image as it is, with no locking, no flag changes
            // and no rendering; a disposed image counts as absent.
            if (onlyGetCacheContentWithoutAnyUpdate) {
                if (rio == null || rio.IsDisposedViewerObject)
                    return null;
                else
                    return rio;
            }

            bool? nonDeformableAntagonistImageDirty = isUpper ? m_NonDeformableAntagonistImageUpperDirty : m_NonDeformableAntagonistImageLowerDirty;
            bool debug = ApplicationSettings.DistanceToAntagonistDebugMode;

            // Both settings must be on for the move-only branch at the end to run.
            bool fasterPreservingUpdateOnMovement = ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement && ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages;
            var nAMatricesOldRelToCurrentMatrix = isUpper ? m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixUpperJaw : m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixLowerJaw;

            // Only a dirty flag of exactly true forces a rebuild; null counts as clean. Once
            // inside the lock the image is rebuilt without checking the flags again.
            if (rio == null || nonDeformableAntagonistImageDirty == true || GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform(jaw, isUpper) == true)
                lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock) {
                    // Re-read under the lock, since another thread may have replaced or disposed
                    // the image while this one waited.
                    rio = isUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower;
                    if (rio != null) {
                        // A disposed image cannot be reused; dropping it forces a fresh allocation
                        // below and tells the caller the opposite jaw needs an update.
                        if (rio.IsDisposedViewerObject) {
                            rio.Dispose();
                            rio = null;
                            needTriggerUpdateInOppositeJaw = true;
                        }
                        // Flags are reset here and again after rendering, so an image that ends up
                        // not re-rendered (no parts, empty box or no scene) is still marked clean.
                        if (isUpper) {
                            m_NonDeformableAntagonistImageUpper = rio;
                            m_NonDeformableAntagonistImageUpperDirty = false;
                            m_NonDeformableAntagonistImageUpperMoved = false;
                        }
                        else {
                            m_NonDeformableAntagonistImageLower = rio;
                            m_NonDeformableAntagonistImageLowerDirty = false;
                            m_NonDeformableAntagonistImageLowerMoved = false;
                        }
                    }
                    // In scan-data range-image mode the parts come from the same side; otherwise
                    // they come from the opposite side.
                    List<ToothPart> allPartsOfAntagonist = GetAllPossibleAntagonistScanDataParts(jaw, IsInDistanceToScanDataModeAndUsingRangeImage ? isUpper : !isUpper);
                    if (allPartsOfAntagonist != null) {
                        Vec3 averageOcclusalAxis = Vec3.Zero;
                        bool planeButNoOcclusalAxis = false;
                        // Sums the occlusal axes of reconstructed teeth on this side. A tooth
                        // whose only faces are PMFace or LMFace parts, without Occlusal, LabialF
                        // or LingualF, is left out, and so is any NaN or infinite axis.
                        foreach (Tooth t in from t2 in (isUpper ? jaw.UpperTeeth : jaw.LowerTeeth) where ReconstructionTypeCollection.TeethWithReconstructions.Contains(t2.ReconstructionType) select t2) {
                            Vec3 ax = t.AxisOcclusal;
                            if (!ax.isNaN_Or_Infinity)
                                if ((t[ToothPartType.PMFace] == null && t[ToothPartType.LMFace] == null) || t[ToothPartType.Occlusal] != null || t[ToothPartType.LabialF] != null || t[ToothPartType.LingualF] != null)
                                    averageOcclusalAxis += ax;
                        }
                        // If nothing was added, normalizing the zero vector gives a NaN or zero
                        // result, which sends the code into the fallbacks below.
                        averageOcclusalAxis.Normalize();
                        if (averageOcclusalAxis.isNaN_Or_Infinity || averageOcclusalAxis.isZeroVector) {
                            foreach (Tooth t in isUpper ? jaw.UpperTeeth : jaw.LowerTeeth) {
                                // A pontic on this side is skipped, but it forces the opposite-jaw
                                // fallback below even if a later tooth gives a valid axis.
                                if (t.ReconstructionType == ReconstructionType.Pontic) {
                                    planeButNoOcclusalAxis = true;
                                    continue;
                                }
                                Vec3 ax = t.AxisOcclusal;
                                // Teeth with PMFace or LMFace but none of Occlusal, LabialF or
                                // LingualF use AxisOcclusalForSegmentation instead; the first
                                // valid axis wins.
                                if (t[ToothPartType.PMFace] != null || t[ToothPartType.LMFace] != null) {
                                    if (t[ToothPartType.Occlusal] == null && t[ToothPartType.LabialF] == null && t[ToothPartType.LingualF] == null)
                                        ax = t.AxisOcclusalForSegmentation;
                                }
                                if (!ax.isNaN_Or_Infinity && !ax.isZeroVector) {
                                    averageOcclusalAxis = ax;
                                    break;
                                }
                            }
                            // The first valid axis from the other side's teeth is negated because
                            // it faces the other way. If none is valid, the value from this side's
                            // loop is kept.
                            if (planeButNoOcclusalAxis || averageOcclusalAxis.isNaN_Or_Infinity || averageOcclusalAxis.isZeroVector) {
                                foreach (Tooth t in !isUpper ? jaw.UpperTeeth : jaw.LowerTeeth) {
                                    Vec3 ax = t.AxisOcclusal;
                                    if (t[ToothPartType.PMFace] != null || t[ToothPartType.LMFace] != null) {
                                        if (t[ToothPartType.Occlusal] == null && t[ToothPartType.LabialF] == null && t[ToothPartType.LingualF] == null)
                                            ax = t.AxisOcclusalForSegmentation;
                                    }
                                    if (!ax.isNaN_Or_Infinity && !ax.isZeroVector) {
                                        averageOcclusalAxis = -ax;
                                        break;
                                    }
                                }
                            }
                        }
                        if (averageOcclusalAxis.isNaN_Or_Infinity || averageOcclusalAxis.isZeroVector) {
                            bool isOnlyDefaultScanDataOrientationAxis = false;
                            // Last data-based fallback is the jaw's default scan orientation axis,
                            // negated for the upper side; AxisZ is the final default.
                            averageOcclusalAxis = jaw.GetDefaultScanDataOrientationAxis(out isOnlyDefaultScanDataOrientationAxis);
                            if (isUpper)
                                averageOcclusalAxis = -averageOcclusalAxis;
                        }
                        if (averageOcclusalAxis.isNaN_Or_Infinity || averageOcclusalAxis.isZeroVector)
                            averageOcclusalAxis = Vec3.AxisZ;

                        ABox3 boundingBoxOfAntagonist = ABox3.EmptyBox;
                        Scene scene = null;
                        // The map is rebuilt from scratch and holds the matrix, relative to the
                        // current antagonist jaw transformation, of every part rendered this time.
                        nAMatricesOldRelToCurrentMatrix.Clear();
                        // The antagonist's current jaw transformation is that of the other jaw:
                        // the lower jaw's for the upper side, and the reverse.
                        Matrix4 currentJawTransformationOfAntagonist = isUpper ? jaw.CurrentJawTransformationLowerJaw : jaw.CurrentJawTransformationUpperJaw;
                        Matrix4 inverseCurrentJawTransformationOfAntagonist = currentJawTransformationOfAntagonist.isIdentity ? Matrix4.Identity : currentJawTransformationOfAntagonist.Inverse();
                        foreach (ToothPart tp in allPartsOfAntagonist)
                            if (tp != null && !tp.IsDisposedViewerObject && tp.TriangleCount > 0) {
                                scene = tp.Scene;
                                boundingBoxOfAntagonist.ExtendBy(tp.BoundingBox);
                                Matrix4 tpMatrix = tp.MatrixToWorld;
                                // A part already at the jaw transformation is stored as identity,
                                // which avoids float noise from multiplying by the inverse. Any
                                // other part is stored relative to the jaw by multiplying with the
                                // inverse.
                                if (tpMatrix.isAlmostEqual_SinglePrecision(currentJawTransformationOfAntagonist))
                                    tpMatrix = Matrix4.Identity;
                                else
                                    tpMatrix *= inverseCurrentJawTransformationOfAntagonist;
                                // Keyed by ViewerObjectID; the scene used for the image is that of
                                // the last valid part.
                                nAMatricesOldRelToCurrentMatrix[tp.ViewerObjectID] = tpMatrix;
                            }

                        if (!boundingBoxOfAntagonist.IsEmpty && scene != null) {
                            // Pixel counts are extent plus margin, divided by resolution, plus
                            // one, truncated to int on construction. For example, an extent of 40,
                            // a margin of 10 and a resolution of 0.1 give 50 / 0.1 + 1 = 501
                            // pixels.
                            double rangeImageSizeX = (boundingBoxOfAntagonist.Extends.x + NonDeformableRangeImageForceRecreateSize) / NonDeformableRangeImageResolution + 1;
                            double rangeImageSizeY = (boundingBoxOfAntagonist.Extends.y + NonDeformableRangeImageForceRecreateSize) / NonDeformableRangeImageResolution + 1;
                            if (rio != null) {
                                ABox3 boundingBoxOnAlloc = isUpper ? m_NonDeformableAntagonistImageUpperBoxOnAlloc : m_NonDeformableAntagonistImageLowerBoxOnAlloc;
                                // An existing image is reused unless it is disposed or any extent
                                // of the new box exceeds the box at allocation plus the margin.
                                // With an allocated x extent of 40 and a margin of 10, an x extent
                                // of 49 reuses the image and 51 reallocates it.
                                if (rio.IsDisposedViewerObject || boundingBoxOfAntagonist.Extends.x > (boundingBoxOnAlloc.Extends.x + NonDeformableRangeImageForceRecreateSize) || boundingBoxOfAntagonist.Extends.y > (boundingBoxOnAlloc.Extends.y + NonDeformableRangeImageForceRecreateSize) || boundingBoxOfAntagonist.Extends.z > (boundingBoxOnAlloc.Extends.z + NonDeformableRangeImageForceRecreateSize)) {
                                    rio.Dispose();
                                    rio = null;
                                }
                            }
                            if (rio == null) {
                                // The physical size includes the margin, so later growth up to
                                // that margin fits without reallocating.
                                rio = new RangeImageObject(scene, boundingBoxOfAntagonist.Extends.x + NonDeformableRangeImageForceRecreateSize, boundingBoxOfAntagonist.Extends.y + NonDeformableRangeImageForceRecreateSize, (int)rangeImageSizeX, (int)rangeImageSizeY);
                                rio.SerializationDisabled = true;
                                // The allocation box is the reference for the reuse test above on
                                // later rebuilds.
                                if (isUpper)
                                    m_NonDeformableAntagonistImageUpperBoxOnAlloc = boundingBoxOfAntagonist;
                                else
                                    m_NonDeformableAntagonistImageLowerBoxOnAlloc = boundingBoxOfAntagonist;
                                needTriggerUpdateInOppositeJaw = true;

                                // GPU mode is configured only for newly allocated images; reused
                                // ones keep their earlier setting.
                                ConfigureRangeImageGPUMode(rio, GPUAccelerationEnabled);
                            }
                            else {
                                // A reused image is reset to identity and cleared, so the flips
                                // below start from a known matrix and no old depths remain.
                                rio.MatrixToWorld = Matrix4.Identity;
                                rio.Clear();
                                needTriggerUpdateInOppositeJaw = true;
                            }
                            // Only the sign of the axis's z matters. Normally the image's z is
                            // flipped to agree in sign with the occlusal axis. In scan-data
                            // range-image mode it is flipped to disagree.
                            if (IsInDistanceToScanDataModeAndUsingRangeImage) {
                                if (averageOcclusalAxis.z > 0) {
                                    rio.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ);
                                }
                            }
                            else if (averageOcclusalAxis.z < 0) {
                                rio.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ);
                            }
                            // The image is centred on the antagonist's bounding box after its
                            // orientation is set.
                            rio.Location = boundingBoxOfAntagonist.Center;

                            Matrix4 currentJawTranformationToUseAtGenerationTime = Matrix4.Identity;
                            if (isUpper) {
                                // The generation matrix and the antagonist jaw transformation are
                                // recorded for later transform checks. The transformation is
                                // stored only when that jaw's transformation is active; otherwise
                                // null is stored.
                                m_NonDeformableAntagonistImageUpperJawGenerationMatrix = rio.MatrixToWorld;
                                if (jaw.CurrentJawTransformationLowerJawActive)
                                    m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration = currentJawTranformationToUseAtGenerationTime = jaw.CurrentJawTransformationLowerJaw;
                                else
                                    m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration = null;
                                m_NonDeformableAntagonistImageUpper = rio;
                                m_NonDeformableAntagonistImageUpperDirty = false;
                                m_NonDeformableAntagonistImageUpperMoved = false;
                            }
                            else {
                                m_NonDeformableAntagonistImageLowerJawGenerationMatrix = rio.MatrixToWorld;
                                if (jaw.CurrentJawTransformationUpperJawActive)
                                    m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration = currentJawTranformationToUseAtGenerationTime = jaw.CurrentJawTransformationUpperJaw;
                                else
                                    m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration = null;
                                m_NonDeformableAntagonistImageLower = rio;
                                m_NonDeformableAntagonistImageLowerDirty = false;
                                m_NonDeformableAntagonistImageLowerMoved = false;
                            }

                            // Change numbers are collected during rendering and written to the
                            // shared cache in one locked pass afterwards.
                            List<KeyValuePair<int, ViewerObjectChangeNumbers>> viewerObjectChangeNumbersToCache = new List<KeyValuePair<int, ViewerObjectChangeNumbers>>();

                            // Without GPU acceleration each part is rendered separately, with the
                            // configured thread count when it is above one.
                            if (!GPUAccelerationEnabled) {
                                foreach (ToothPart tp in allPartsOfAntagonist) {
                                    if (tp != null && !tp.IsDisposedViewerObject && tp.TriangleCount > 0) {
                                        if (debug)
                                            Console.WriteLine("GetAntagonistImageForToothNumber rendering " + tp.Name);
                                        // The change numbers are read before the part is rendered
                                        // and are cached under its ViewerObjectID.
                                        ViewerObjectChangeNumbers vocno = tp.ViewerObjectChangeNumbers;
                                        if (ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel <= 1 || GPUAccelerationEnabled)
                                            rio.RenderModel(tp);
                                        else {
                                            rio.RenderModel(tp, null, FeatureLabel.None, FeatureLabel.None, ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                                            rio.SaveToDebugFilePGM(@"c:\temp\ri.pgm", false);
                                        }
                                        viewerObjectChangeNumbersToCache.Add(new KeyValuePair<int, ViewerObjectChangeNumbers>(tp.ViewerObjectID, vocno));
                                    }
                                }
                            } else {
                                // With GPU acceleration all valid parts are gathered and rendered
                                // in one RenderModels call with one thread.
                                List<ViewerObject> viewerObjectsToRender = new List<ViewerObject>();
                                foreach (ToothPart tp in allPartsOfAntagonist) {
                                    if (tp != null && !tp.IsDisposedViewerObject && tp.TriangleCount > 0) {
                                        if (debug)
                                            Console.WriteLine("GetAntagonistImageForToothNumber rendering " + tp.Name);
                                        ViewerObjectChangeNumbers vocno = tp.ViewerObjectChangeNumbers;
                                        viewerObjectsToRender.Add(tp);
                                        viewerObjectChangeNumbersToCache.Add(new KeyValuePair<int, ViewerObjectChangeNumbers>(tp.ViewerObjectID, vocno));
                                    }
                                }
                                if (viewerObjectsToRender.Count > 0) {
                                    rio.RenderModels(viewerObjectsToRender, null, FeatureLabel.None, FeatureLabel.None, GPUAccelerationEnabled ? 1 : ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                                }
                            }

                            // Marks the image as updated now that rendering is complete.
                            rio.UpdateLastTransformationChangedTimeAndNumber();

                            if (allPartsOfAntagonist.Count > 0) {
                                // Entries are added or overwritten per part ID; entries for parts
                                // no longer present are not removed.
                                lock (m_NonDeformableAntagonistImageViewerObjectChangeNumbers)
                                    foreach (KeyValuePair<int, ViewerObjectChangeNumbers> vocno in viewerObjectChangeNumbersToCache)
                                        m_NonDeformableAntagonistImageViewerObjectChangeNumbers[vocno.Key] = vocno.Value;
                            }
                        }
                    }
                    else
                        nAMatricesOldRelToCurrentMatrix.Clear(); // because <nothing> case
                }
            else if (rio != null && fasterPreservingUpdateOnMovement) {
                // The fast path keeps the rendered content and only repositions the image when its
                // computed matrix differs beyond single-precision tolerance. Moving it counts as a
                // change for the opposite jaw.
                lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock) {
                    Matrix4? ri_newMatrixToWorld = CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld(jaw, isUpper);
                    if (ri_newMatrixToWorld != null && !rio.MatrixToWorld.isAlmostEqual_SinglePrecision((Matrix4)ri_newMatrixToWorld)) {
                        rio.MatrixToWorld = (Matrix4)ri_newMatrixToWorld;
                        needTriggerUpdateInOppositeJaw = true;
                    }
                }
            }
            // May be null, or an image that was only moved or left as it was.
            return rio;
        }

        
        /// <summary>
        /// Returns the range images for a group of teeth on one side: the side's static image plus,
        /// where available, the group's deformable image. Mouse-over, direct-query and cache-only
        /// calls take a lock-light path; all other calls claim the tooth numbers first. Errors are
        /// reported and yield null.
        /// </summary>
        private List<RangeImageObject> GetAntagonistImagesForToothNumber(ToothList in_forTheseTeeth, bool createIfItDoesNotExist, bool forMouseOverOrDirectQueryCase = false, bool onlyGetCacheContentWithoutAnyUpdate = false, bool toothNumbersMaxListsAreAlreadyFixed = false) {
            if (in_forTheseTeeth == null || in_forTheseTeeth.Count == 0)
                return null;

            // The side is taken from the first tooth only; a tooth with no side makes the whole
            // request fail.
            bool? _forTheseTeethUpperNull = in_forTheseTeeth[0].IsUpper;
            if (_forTheseTeethUpperNull == null)
                return null;
            bool forTheseTeethUpper = (bool)_forTheseTeethUpperNull;

            // The jaw is read once into a local so the whole call uses the same instance.
            Jaw jaw = m_Jaw;
            if (jaw == null)
                return null;

            // Without deformable images there are no stored tooth groups to expand to.
            if (!toothNumbersMaxListsAreAlreadyFixed && !ModeUsesDeformableAntagonistImage)
                toothNumbersMaxListsAreAlreadyFixed = true;

            // A copy, so replacing or using the list below never touches the caller's list.
            ToothList forTheseTeeth = new ToothList(in_forTheseTeeth);

            if (!toothNumbersMaxListsAreAlreadyFixed && (createIfItDoesNotExist || forMouseOverOrDirectQueryCase) && !onlyGetCacheContentWithoutAnyUpdate) {
                Tooth firstInForTheseTeeth = in_forTheseTeeth[0];
                ToothList existingTl = null;
                // The stored group for the first tooth replaces the requested teeth, so a request
                // for part of a group is served with the whole group. If no group is stored, the
                // request proceeds with the teeth as given.
                if (!m_DeformableAntagonistImageToothListInformation.TryGetValue(firstInForTheseTeeth, out existingTl) || existingTl == null || existingTl.Count == 0) {
                    if (Viewer.CustomerID == 0) {
                        Trace.Assert(false, "DeformableAntagonistImageToothListInformation should contain t");
                    }
                } else {
                    if (Viewer.CustomerID == 0) {
                        Trace.Assert(in_forTheseTeeth.All(tTest => existingTl.Contains(tTest)), "DeformableAntagonistImageToothListInformation should contain all teeth");
                    }
                    forTheseTeeth = existingTl;
                }
            }
            
            // Query and cache-only requests do not claim tooth numbers. They look up existing
            // deformable images and, unless cache-only, rebuild them by recursing through the full
            // path.
            if (forMouseOverOrDirectQueryCase || onlyGetCacheContentWithoutAnyUpdate)
            {
                try {

                    List<RangeImageObject> returnList = new List<RangeImageObject>();
                    List<ToothList> uniqueToothLists = new List<ToothList>();
                    // Group lists are made unique with SequenceEqual, so the same teeth in a
                    // different order count as a different group.
                    lock (m_DeformableAntagonistImagesForToothNumbers) {

                        foreach (Tooth t in forTheseTeeth) {
                            DeformableAntagonistImage dai = null;
                            if (m_DeformableAntagonistImagesForToothNumbers.TryGetValue(t.ToothNumber, out dai)) {
                                if (dai != null) {
                                    var dti = dai.Teeth;
                                    if (!uniqueToothLists.Any(x => x.SequenceEqual(dti)))
                                        uniqueToothLists.Add(dti);
                                    // Cache-only mode returns the range images of non-disposed
                                    // deformable images directly, without updating anything.
                                    if (onlyGetCacheContentWithoutAnyUpdate && !dai.IsDisposed) {
                                        var rISingle = dai.RangeImage;
                                        if (rISingle != null && !returnList.Contains(rISingle))
                                            returnList.Add(rISingle);
                                    }
                                }
                            }
                        }
                    }
                    if (!onlyGetCacheContentWithoutAnyUpdate) {
                        foreach (var newForTheseRemaindingTeeth in uniqueToothLists) {
                            // The recursive call uses the default flags, so it takes the claiming
                            // path, re-expands the group and also adds the static image; Contains
                            // avoids duplicates.
                            var imgsT = GetAntagonistImagesForToothNumber(newForTheseRemaindingTeeth, createIfItDoesNotExist);
                            if (imgsT != null)
                                if (imgsT.Count > 0) {
                                    foreach (var img in imgsT)
                                        if (!returnList.Contains(img))
                                            returnList.Add(img);
                                }
                        }
                    }
                    bool needTriggerUpdateInOppositeJaw = false;

                    // Taking the side lock here and again inside GetStaticAntagonistImagesForJaw
                    // is allowed, because C# locks are re-entrant on the same thread.
                    lock (forTheseTeethUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock) {
                        var staticImage = GetStaticAntagonistImagesForJaw(jaw, forTheseTeethUpper, ref needTriggerUpdateInOppositeJaw, onlyGetCacheContentWithoutAnyUpdate);
                        if (staticImage != null)
                            if (!returnList.Contains(staticImage))
                                returnList.Add(staticImage);
                    }
                    // Cache-only calls never mark anything as changed.
                    if (!onlyGetCacheContentWithoutAnyUpdate) {
                        if (needTriggerUpdateInOppositeJaw)
                            MarkAsChangedJaw(forTheseTeethUpper, true);
                    }
                    return returnList;
                }
                catch (Exception e) {
                    ErrorReporting.HandleException(new Exception("IDistanceToAntagonists.GetAntagonistImageForToothNumber.ForMouseOverOrDirectQueryCase", e), true);
                }
                return null;
            }

            // Tracks whether this call added tooth numbers to the in-progress set, so finally
            // removes only what this call claimed.
            bool claimedToothNumbers = false;
            try {

                DateTime startWaitingForLock = DateTime.Now;
                int countSleepsInLockWaiting = 0;
                // Spins until none of the requested tooth numbers is claimed by another call, then
                // claims all of them at once inside the same lock. The continue leaves the lock on
                // each retry, so the owning call can release its numbers.
                while (true) {
                    lock (m_GetAntagonistImagesForToothNumberInProgress) {
                        if (m_GetAntagonistImagesForToothNumberInProgress.Any(i => forTheseTeeth.Any(t => t.ToothNumber == i))) {
                            Thread.Sleep(0);
                            countSleepsInLockWaiting++;
                            // Elapsed time is checked only every 1000 spins. After more than 10
                            // seconds of waiting the call is reported and returns null without
                            // claiming anything.
                            if (countSleepsInLockWaiting % 1000 == 0) {
                                if ((DateTime.Now - startWaitingForLock).TotalSeconds > 10) {
                                    ErrorReporting.HandleException(new Exception("GetAntagonistImagesForToothNumber deadlock"), true);
                                    return null;
                                }
                            }
                            continue;
                        }
                        foreach (var t in forTheseTeeth)
                            m_GetAntagonistImagesForToothNumberInProgress.Add(t.ToothNumber);
                        claimedToothNumbers = true;
                        break;
                    }
                }

                bool debug = ApplicationSettings.DistanceToAntagonistDebugMode;

                DeformableAntagonistImage deformableAntagonistImage = null;
                // Looks for an existing deformable image registered under any requested tooth
                // number. If the loop ends without a break, the variable holds whatever the last
                // lookup left in it.
                lock (m_DeformableAntagonistImagesForToothNumbers) {
                    foreach (var t in forTheseTeeth)
                        if (m_DeformableAntagonistImagesForToothNumbers.TryGetValue(t.ToothNumber, out deformableAntagonistImage))
                            if (deformableAntagonistImage != null) {
                                // Without creation any registered image is accepted; with
                                // creation, only a non-disposed image for exactly this tooth list
                                // is kept.
                                if (!createIfItDoesNotExist || deformableAntagonistImage.Teeth.SequenceEqual(forTheseTeeth) && !deformableAntagonistImage.IsDisposed)
                                    break;
                                // An image that also covers teeth outside the request is kept if
                                // it is not disposed. If it is disposed, the search goes on.
                                if (!deformableAntagonistImage.Teeth.All(t => forTheseTeeth.Contains(t))) {
                                    if (!deformableAntagonistImage.IsDisposed)
                                        break;
                                }
                                else {
                                    // An image whose teeth are all in the request but whose list
                                    // differs, or which is disposed, is unregistered for each of
                                    // its teeth and disposed so a new one can be built.
                                    foreach (var dt in deformableAntagonistImage.Teeth)
                                        m_DeformableAntagonistImagesForToothNumbers[dt.ToothNumber] = null;
                                    deformableAntagonistImage.Dispose();
                                    deformableAntagonistImage = null;
                                }
                            }
                }
                // No deformable image is created in scan-data range-image mode, or when the teeth
                // have no parts it needs.
                if (deformableAntagonistImage == null && createIfItDoesNotExist && !IsInDistanceToScanDataModeAndUsingRangeImage) {
                    List<ToothPart> necessaryToothParts = DeformableAntagonistImage.GetNecessaryToothParts(forTheseTeeth);
                    if (necessaryToothParts != null && necessaryToothParts.Count > 0) {
                        // Registered under every tooth number of the group, so a lookup by any of
                        // its teeth finds the same instance.
                        deformableAntagonistImage = new DeformableAntagonistImage(this, forTheseTeeth);
                        lock (m_DeformableAntagonistImagesForToothNumbers) {
                            foreach (var t in forTheseTeeth)
                                m_DeformableAntagonistImagesForToothNumbers[t.ToothNumber] = deformableAntagonistImage;
                        }
                    }
                }

                List<RangeImageObject> imgs = new List<RangeImageObject>();

                {
                    // nondeformable antagonist needed for fast image viewers is calculated
                    bool needTriggerUpdateInOppositeJaw = false;
                    // The static image is fetched even when a deformable image exists; any
                    // opposite-jaw trigger is applied after the side lock is released.
                    lock (forTheseTeethUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock) {
                        var staticImage = GetStaticAntagonistImagesForJaw(jaw, forTheseTeethUpper, ref needTriggerUpdateInOppositeJaw);
                        if (staticImage != null)
                            imgs.Add(staticImage);
                    }
                    if (needTriggerUpdateInOppositeJaw)
                        MarkAsChangedJaw(forTheseTeethUpper, true);
                }

                // Without creation, no deformable update runs; the stored static field and any
                // found deformable image are added as they are.
                if (!createIfItDoesNotExist) {
                    RangeImageObject r = forTheseTeethUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower;
                    if (r != null)
                        imgs.Add(r);
                    if (deformableAntagonistImage != null)
                        imgs.Add(deformableAntagonistImage);
                } else {
                    // UpdateIfNecessary returns null on failure, true when the image changed and
                    // false when it did not.
                    bool? antagonistChanged = deformableAntagonistImage == null ? null : deformableAntagonistImage.UpdateIfNecessary();
                    RangeImageObject rangeImage = deformableAntagonistImage;
                    // On failure the deformable image is unregistered and disposed, and only the
                    // static image is returned.
                    if (antagonistChanged == null || rangeImage == null) {
                        // failure, should not happen
                        if (deformableAntagonistImage != null) {
                            lock (m_DeformableAntagonistImagesForToothNumbers) {
                                foreach (var t in deformableAntagonistImage.Teeth)
                                    m_DeformableAntagonistImagesForToothNumbers[t.ToothNumber] = null;
                            }
                            deformableAntagonistImage.Dispose();
                        }
                        return imgs;
                    }
                    if (deformableAntagonistImage != null)
                        imgs.Add(deformableAntagonistImage);
                    // Only an actual change marks the group's teeth as changed.
                    if (antagonistChanged != null && antagonistChanged == true) {
                        MarkAsChanged(forTheseTeeth, true);
                    }
                }

                return imgs;
            } catch (Exception e) {
                ErrorReporting.HandleException(new Exception("IDistanceToAntagonists.GetAntagonistImageForToothNumber", e), true);
            } finally {
                // Runs on normal return, early return and exception, so claimed tooth numbers are
                // always released and later calls for these teeth do not spin until the timeout.
                if (claimedToothNumbers)
                lock (m_GetAntagonistImagesForToothNumberInProgress) {
                    foreach (var t in forTheseTeeth)
                        m_GetAntagonistImagesForToothNumberInProgress.Remove(t.ToothNumber);
                }
            }
            return null;
        }
    }
}
