/*
 * Builds and caches range images of antagonist geometry for distance queries, in two kinds: one
 * static (non-deformable) image per jaw, rendered from scan-data tooth parts, and deformable
 * images stored per tooth number that each cover a group of teeth.
 * GetAntagonistImagesForToothNumber is the entry point. It settles the tooth group, then either
 * reads what is cached (direct-query or cache-only calls) or claims the tooth numbers in an
 * in-progress set and finds, creates or updates a deformable image. In both paths it also fetches
 * the jaw's static image from GetStaticAntagonistImagesForJaw under a per-jaw lock. When an image
 * is rebuilt, cleared or moved, the caller marks the jaw or teeth as changed through
 * MarkAsChangedJaw or MarkAsChanged. Both methods share the per-jaw image fields, their dirty and
 * moved flags, generation matrices and a dictionary of rendered change numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// RangeImages ReadWrite Access routines
    /// </summary>
    public partial class IDistanceToAntagonists : IDisposable
    {
        /// <summary>
        /// Returns the static image for one jaw, or null for a null jaw. In cache-only mode it
        /// returns the cached image unless that image is disposed, and it changes nothing. If the
        /// image exists, is not dirty and no transform forces an update, the cached image is
        /// returned, and fast update may only move it. Otherwise the image is rebuilt under the
        /// per-jaw lock. needTriggerUpdateInOppositeJaw is only ever set to true here, when the
        /// image is allocated, cleared, dropped as disposed or moved, so callers must start it at
        /// false.
        /// </summary>
        private RangeImageObject GetStaticAntagonistImagesForJaw(Jaw jaw, bool isUpper, ref bool needTriggerUpdateInOppositeJaw, bool onlyGetCacheContentWithoutAnyUpdate = false)
        {
            if (jaw == null)
                return null;

            // First read happens outside the lock, and the rebuild path reads the field again
            // under the lock, because another thread may have replaced it in the meantime.
            RangeImageObject nonDeformableAntagonistImage = (isUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower);

            if (onlyGetCacheContentWithoutAnyUpdate)
            {
                // A disposed cached image is reported as null but is not released or reset here;
                // that cleanup only happens on the rebuild path.
                if (nonDeformableAntagonistImage == null || nonDeformableAntagonistImage.IsDisposedViewerObject)
                    return null;
                return nonDeformableAntagonistImage;
            }

            var dirtyFlag = (isUpper ? m_NonDeformableAntagonistImageUpperDirty : m_NonDeformableAntagonistImageLowerDirty);
            bool debug = DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode;
            // Fast update needs both settings switched on; if either is off, an unchanged image is
            // returned exactly as cached.
            bool allowFastUpdate = DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement && DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages;
            // This is the per-jaw dictionary object itself, not a copy, so clearing and refilling
            // it below changes what every other reader of the field sees; entries are keyed by
            // ViewerObjectID.
            var matrixTransformations = (isUpper ? m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixUpperJaw : m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixLowerJaw);

            // The fast path needs an existing image, no dirty flag and no transform-driven update;
            // any one failing sends the call to the full rebuild below.
            if (nonDeformableAntagonistImage != null && dirtyFlag != true && (GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform(jaw, isUpper)) != true)
            {
                if (allowFastUpdate && nonDeformableAntagonistImage != null) // fast update is selected and RangeImage exists and does not need update
                {
                    object fastUpdateLockObject = isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock;
                    lock (fastUpdateLockObject)
                    {
                        // A null matrix means no new placement could be computed, and the existing
                        // image is returned unmoved.
                        Matrix4? matrix = CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld(jaw, isUpper);
                        if (matrix != null)
                        {
                            // The comparison tolerates single-precision noise, so only a real
                            // change moves the image and asks the opposite jaw to update.
                            if (!nonDeformableAntagonistImage.MatrixToWorld.isAlmostEqual_SinglePrecision(matrix.Value))
                            {
                                nonDeformableAntagonistImage.MatrixToWorld = matrix.Value;
                                needTriggerUpdateInOppositeJaw = true;
                            }
                        }
                    }
                }
                return nonDeformableAntagonistImage;
            }

            object lockObject = isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock;
            lock (lockObject)
            {
                // Read again under the lock so that the decisions below use the state left by any
                // thread that held the lock before.
                nonDeformableAntagonistImage = (isUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower);

                if (nonDeformableAntagonistImage != null)
                {
                    // A disposed image is released and dropped so that a fresh one gets allocated
                    // further down, and that counts as a change for the opposite jaw.
                    if (nonDeformableAntagonistImage.IsDisposedViewerObject)
                    {
                        nonDeformableAntagonistImage.Dispose();
                        nonDeformableAntagonistImage = null;
                        needTriggerUpdateInOppositeJaw = true;
                    }
                    // Only runs when an image was cached; it stores back the (possibly nulled)
                    // image and clears the dirty and moved flags before the rebuild starts.
                    if (isUpper)
                    {
                        m_NonDeformableAntagonistImageUpper = nonDeformableAntagonistImage;
                        m_NonDeformableAntagonistImageUpperDirty = false;
                        m_NonDeformableAntagonistImageUpperMoved = false;
                    }
                    else
                    {
                        m_NonDeformableAntagonistImageLower = nonDeformableAntagonistImage;
                        m_NonDeformableAntagonistImageLowerDirty = false;
                        m_NonDeformableAntagonistImageLowerMoved = false;
                    }
                }

                // In scan-data mode the parts are taken from the same jaw; in every other mode
                // they come from the opposite jaw.
                List<ToothPart> relevantScanDataParts = IDistanceToAntagonists.GetAllPossibleAntagonistScanDataParts(jaw, IsInDistanceToScanDataModeAndUsingRangeImage ? isUpper : !isUpper);
                if (relevantScanDataParts != null)
                {
                    // Finds the viewing axis by summing the occlusal axes of the reconstructed
                    // teeth that either have no tooth body of either kind or carry an implant
                    // part. For example, axes (0,0,1) and (0,0.6,0.8) add up to (0,0.6,1.8), which
                    // normalises to about (0,0.32,0.95).
                    Vec3 rangeImageAxis = Vec3.Zero;
                    bool rangeImageAxisFallBackToLowerJaw = false;
                    foreach (Tooth relevantTooth in (isUpper ? jaw.UpperTeeth : jaw.LowerTeeth).Where(t2 => ReconstructionTypeCollection.TeethWithReconstructions.Contains(t2.ReconstructionType)))
                    {
                        Vec3 potentialAxis = relevantTooth.AxisOcclusal;
                        if (!potentialAxis.isNaN_Or_Infinity)
                        {
                            if ((relevantTooth[ToothPartType.ToothBody] == null &&
                                relevantTooth[ToothPartType.ToothBodyForSegmentationUpper] == null) ||
                                (relevantTooth[ToothPartType.Implant] != null ||
                                relevantTooth[ToothPartType.ImplantBase] != null ||
                                relevantTooth[ToothPartType.ImplantScanBody] != null))
                                rangeImageAxis += potentialAxis;
                        }
                    }
                    // If no tooth qualified, or the axes cancel out, the sum is zero and
                    // normalising gives a zero or NaN vector, which triggers the fallbacks below.
                    rangeImageAxis.Normalize();

                    // fallback to known jaw relevant teeth, because all were reconstructed, but somehow at least one was Nan oder Zero
                    if (rangeImageAxis.isNaN_Or_Infinity || rangeImageAxis.isZeroVector)
                    // check own jaw
                    {
                        // Own-jaw fallback: the first tooth with a usable axis wins. A tooth that
                        // has a body but no implant part uses its segmentation axis instead. A
                        // missing tooth met before that first usable axis sets the flag, and the
                        // opposite-jaw fallback then replaces the result even though an axis was
                        // found.
                        rangeImageAxisFallBackToLowerJaw = false;
                        foreach (Tooth relevantTooth in (isUpper ? jaw.UpperTeeth : jaw.LowerTeeth))
                        {
                            if (relevantTooth.ReconstructionType == ReconstructionType.MissingTooth)
                            {
                                rangeImageAxisFallBackToLowerJaw = true;
                            }
                            else
                            {
                                Vec3 potentialAxis = relevantTooth.AxisOcclusal;
                                if (relevantTooth[ToothPartType.ToothBody] != null || relevantTooth[ToothPartType.ToothBodyForSegmentationUpper] != null)
                                {
                                    if (relevantTooth[ToothPartType.Implant] == null
                                        && relevantTooth[ToothPartType.ImplantBase] == null
                                        && relevantTooth[ToothPartType.ImplantScanBody] == null)
                                        // no offset was calculated so far
                                        // use bounding info calculated by segmentation
                                        potentialAxis = relevantTooth.AxisOcclusalForSegmentation;
                                }
                                if (!potentialAxis.isNaN_Or_Infinity && !potentialAxis.isZeroVector)
                                {
                                    rangeImageAxis = potentialAxis;
                                    break;
                                }
                            }
                        }

                        if (rangeImageAxisFallBackToLowerJaw || rangeImageAxis.isNaN_Or_Infinity || rangeImageAxis.isZeroVector)
                        // fallback to lower jaw
                        {
                            // Opposite-jaw fallback: the same axis choice as above, but the first
                            // usable axis is negated because those teeth face the other way.
                            foreach (Tooth relevantTooth in !isUpper ? jaw.UpperTeeth : jaw.LowerTeeth)  // not isUpper
                            {
                                Vec3 potentialAxis = relevantTooth.AxisOcclusal;
                                if (relevantTooth[ToothPartType.ToothBody] != null || relevantTooth[ToothPartType.ToothBodyForSegmentationUpper] != null)
                                {
                                    if (relevantTooth[ToothPartType.Implant] == null
                                        && relevantTooth[ToothPartType.ImplantBase] == null
                                        && relevantTooth[ToothPartType.ImplantScanBody] == null)
                                        // no offset was calculated so far
                                        // use bounding info calculated by segmentation
                                        potentialAxis = relevantTooth.AxisOcclusalForSegmentation;
                                }

                                if (!potentialAxis.isNaN_Or_Infinity && !potentialAxis.isZeroVector)
                                {
                                    rangeImageAxis = -potentialAxis;
                                    break;
                                }
                            }
                        }

                    }

                    if (rangeImageAxis.isNaN_Or_Infinity || rangeImageAxis.isZeroVector)
                    // fallback to last known orientation in scanData, since this is the only value we know
                    {
                        // The stored lower-jaw scan orientation is negated for the upper jaw,
                        // matching the sign convention of the opposite-jaw fallback.
                        rangeImageAxis = jaw.GetDefaultScanDataOrientationAxisForLowerJaw();
                        if (isUpper)
                            rangeImageAxis = -rangeImageAxis;
                    }
                    // Last resort, so that the code below always has a non-zero axis.
                    if (rangeImageAxis.isNaN_Or_Infinity || rangeImageAxis.isZeroVector)
                        rangeImageAxis = Vec3.AxisZ;

                    ABox3 projectionBox = ABox3.EmptyBox;
                    Scene scene = null;

                    // Generation matrices are rebuilt from scratch for the parts rendered in this
                    // pass, so parts that have dropped out leave no stale entries behind.
                    matrixTransformations.Clear();
                    // For the upper image the lower-jaw transformation is used, and the reverse
                    // for the lower image. Its inverse is taken once here, and identity skips the
                    // inversion.
                    Matrix4 currentJawTransformation = isUpper ? jaw.CurrentJawTransformationLowerJaw : jaw.CurrentJawTransformationUpperJaw;
                    Matrix4 antagonistTransformationEffect = currentJawTransformation.isIdentity ? Matrix4.Identity : currentJawTransformation.Inverse();  // store that so later changes of currentJawTransformation are not influencing the update-necessary-detection-code

                    foreach (ToothPart toothPart in relevantScanDataParts)
                    {
                        // Null, disposed and empty parts add nothing to the box, to the scene or
                        // to the generation matrices.
                        if (toothPart != null && !toothPart.IsDisposedViewerObject && toothPart.TriangleCount > 0)
                        {
                            scene = toothPart.Scene;
                            // The projection box is the union of all usable part bounds, and the
                            // scene is taken from the last usable part.
                            projectionBox.ExtendBy(toothPart.BoundingBox);

                            Matrix4 transformation = toothPart.MatrixToWorld;
                            // A part that already carries exactly the current jaw transformation
                            // is stored as identity. Any other part keeps its own matrix
                            // multiplied by the inverse taken above.
                            if (transformation.isAlmostEqual_SinglePrecision(currentJawTransformation))  // m_CurrentJawTransformationLowerJaw is already applied to the viewer object that will be rendered
                                transformation = Matrix4.Identity;                                       // so roll that one back for generation matrix calculation
                            else
                                transformation *= antagonistTransformationEffect;       // add what the current jaw transformation currently has to render all ScanData ToothParts translated but did not just jet put back onto the viewer object

                            matrixTransformations[toothPart.ViewerObjectID] = transformation;
                        }
                    }

                    if (!projectionBox.IsEmpty && scene != null)
                    {
                        // Pixel size is (extent plus margin) divided by resolution, plus one, and
                        // is cut to int at allocation. For example, an x extent of 40 with a
                        // margin of 10 and a resolution of 0.1 gives myWidth 501.
                        double myWidth = (projectionBox.Extends.x + NonDeformableRangeImageForceRecreateSize) / NonDeformableRangeImageResolution + 1;
                        double myHeight = (projectionBox.Extends.y + NonDeformableRangeImageForceRecreateSize) / NonDeformableRangeImageResolution + 1;

                        if (nonDeformableAntagonistImage != null)
                        {
                            ABox3 oldBox = isUpper ? m_NonDeformableAntagonistImageUpperBoxOnAlloc : m_NonDeformableAntagonistImageLowerBoxOnAlloc;
                            // A cached image is reused unless it is disposed or the box has grown
                            // past the box used at allocation plus the margin along any axis. A
                            // shrinking box never forces a new allocation.
                            if (nonDeformableAntagonistImage.IsDisposedViewerObject || projectionBox.Extends.x > oldBox.Extends.x + NonDeformableRangeImageForceRecreateSize || projectionBox.Extends.y > oldBox.Extends.y + NonDeformableRangeImageForceRecreateSize || projectionBox.Extends.z > oldBox.Extends.z + NonDeformableRangeImageForceRecreateSize)
                            {
                                nonDeformableAntagonistImage.Dispose();
                                nonDeformableAntagonistImage = null;
                            }
                        }

                        if (nonDeformableAntagonistImage == null)
                        {
                            // The new image covers the extents plus the margin. The box recorded
                            // here is what the growth check above compares against on the next
                            // rebuild.
                            nonDeformableAntagonistImage = new RangeImageObject(scene, projectionBox.Extends.x + NonDeformableRangeImageForceRecreateSize, projectionBox.Extends.y + NonDeformableRangeImageForceRecreateSize, (int)myWidth, (int)myHeight);
                            nonDeformableAntagonistImage.SerializationDisabled = true;

                            if (isUpper)
                                m_NonDeformableAntagonistImageUpperBoxOnAlloc = projectionBox;
                            else
                                m_NonDeformableAntagonistImageLowerBoxOnAlloc = projectionBox;
                            needTriggerUpdateInOppositeJaw = true;

                            ConfigureRangeImageGPUMode(nonDeformableAntagonistImage, this.GPUAccelerationEnabled);
                        }
                        else
                        {
                            // A reused image is reset to identity and cleared first. Without the
                            // reset, the z-flip multiplied onto MatrixToWorld below would pile up
                            // over repeated rebuilds.
                            nonDeformableAntagonistImage.MatrixToWorld = Matrix4.Identity;
                            nonDeformableAntagonistImage.Clear();
                            needTriggerUpdateInOppositeJaw = true;
                        }

                        // Only the sign of the axis's z component is used here. In scan-data mode
                        // the image is flipped when z is positive, otherwise when z is negative.
                        if (IsInDistanceToScanDataModeAndUsingRangeImage)
                        {
                            if (rangeImageAxis.z > 0)
                                nonDeformableAntagonistImage.MatrixToWorld = nonDeformableAntagonistImage.MatrixToWorld * Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ); // inverse z-axis
                        }
                        else
                        {
                            if (rangeImageAxis.z < 0)
                                // this is for opposite jaw. Because they are upside down, we need to rotate it a bit!
                                nonDeformableAntagonistImage.MatrixToWorld = nonDeformableAntagonistImage.MatrixToWorld * Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ); // inverse z-axis
                        }
                        // Location is set after any flip, centring the image on the projection
                        // box.
                        nonDeformableAntagonistImage.Location = projectionBox.Center;
                        Matrix4 upperToLowerMatrix = Matrix4.Identity;
                        if (isUpper)
                        {
                            // The image matrix is saved as the generation matrix. The jaw
                            // transformation active at generation time is stored too, or null when
                            // that transformation is inactive.
                            m_NonDeformableAntagonistImageUpperJawGenerationMatrix = nonDeformableAntagonistImage.MatrixToWorld;
                            if (jaw.CurrentJawTransformationLowerJawActive)
                                m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration = upperToLowerMatrix = jaw.CurrentJawTransformationLowerJaw;
                            else
                                m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration = null;

                            m_NonDeformableAntagonistImageUpper = nonDeformableAntagonistImage;
                            m_NonDeformableAntagonistImageUpperDirty = false;
                            m_NonDeformableAntagonistImageUpperMoved = false;
                        }
                        else
                        {
                            m_NonDeformableAntagonistImageLowerJawGenerationMatrix = nonDeformableAntagonistImage.MatrixToWorld;
                            if (jaw.CurrentJawTransformationUpperJawActive)
                                m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration = upperToLowerMatrix = jaw.CurrentJawTransformationUpperJaw;
                            else
                                m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration = null;

                            m_NonDeformableAntagonistImageLower = nonDeformableAntagonistImage;
                            m_NonDeformableAntagonistImageLowerDirty = false;
                            m_NonDeformableAntagonistImageLowerMoved = false;
                        }

                        // Each part's change numbers are read before it is rendered and written to
                        // the shared dictionary only after all rendering is finished.
                        List<KeyValuePair<int, ViewerObjectChangeNumbers>> forDictAdding = new List<KeyValuePair<int, ViewerObjectChangeNumbers>>();

                        // CPU path: parts are rendered one at a time, using the single-threaded
                        // overload when the configured thread maximum is 1 or less and the
                        // threaded overload otherwise.
                        if (GPUAccelerationEnabled == false)
                            foreach (ToothPart toothPart in relevantScanDataParts)
                            {
                                if (toothPart != null && !toothPart.IsDisposedViewerObject && toothPart.TriangleCount > 0)
                                {
                                    if (debug)
                                        Console.WriteLine("GetAntagonistImageForToothNumber rendering " + toothPart.Name);

                                    ViewerObjectChangeNumbers renderedPartChangeNumbers = toothPart.ViewerObjectChangeNumbers;
                                    if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel <= 1 || GPUAccelerationEnabled)     // old serial single threaded version
                                        nonDeformableAntagonistImage.RenderModel(toothPart);
                                    else     //  GPUAccelerationEnabled || multi thread case using method overload of render model that supports multi threading (because cost of new Task() and synchronisation are high and for such a small amount of data it is not wise to use this method there  
                                    {
                                        nonDeformableAntagonistImage.RenderModel(toothPart, planes: null, 0, 0, DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                                        nonDeformableAntagonistImage.SaveToDebugFilePGM(@"c:\temp\ri.pgm", false);
                                    }
                                    forDictAdding.Add(new KeyValuePair<int, ViewerObjectChangeNumbers>(toothPart.ViewerObjectID, renderedPartChangeNumbers));
                                }
                            }
                        else // GPUAccelerationEnabled
                        {
                            // GPU path: usable parts are collected and rendered in one
                            // RenderModels call, which is skipped when no part qualifies.
                            List<ViewerObject> partListForBulkRender = new List<ViewerObject>();
                            foreach (ToothPart toothPart in relevantScanDataParts)
                            {
                                if (toothPart != null && !toothPart.IsDisposedViewerObject && toothPart.TriangleCount > 0)
                                {
                                    if (debug)
                                        Console.WriteLine("GetAntagonistImageForToothNumber rendering " + toothPart.Name);

                                    ViewerObjectChangeNumbers renderedPartChangeNumbers = toothPart.ViewerObjectChangeNumbers;

                                    partListForBulkRender.Add(toothPart);

                                    forDictAdding.Add(new KeyValuePair<int, ViewerObjectChangeNumbers>(toothPart.ViewerObjectID, renderedPartChangeNumbers));
                                }
                            }
                            if (partListForBulkRender.Count > 0)
                                nonDeformableAntagonistImage.RenderModels(partListForBulkRender, planes: null, 0, 0, GPUAccelerationEnabled ? 1 : DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                        }

                        // Stamps the image's transformation change time and number once all parts
                        // have been rendered.
                        nonDeformableAntagonistImage.UpdateLastTransformationChangedTimeAndNumber();
                        // Entries are overwritten per ViewerObjectID under the dictionary's own
                        // lock, and entries for parts not rendered this time are left in place.
                        if (relevantScanDataParts.Count > 0)
                            lock (m_NonDeformableAntagonistImageViewerObjectChangeNumbers)
                            {
                                foreach (KeyValuePair<int, ViewerObjectChangeNumbers> kv in forDictAdding)
                                {
                                    m_NonDeformableAntagonistImageViewerObjectChangeNumbers[kv.Key] = kv.Value;
                                }
                            }
                    }
                }
                else
                    matrixTransformations.Clear();

                // Can return null when there were no relevant parts or no usable geometry, or the
                // previous image when the box was empty.
                return nonDeformableAntagonistImage;
            }
        }

        /// <summary>
        /// Returns every range image relevant to the given teeth: the jaw's static image plus
        /// deformable images. It returns null for an empty list, an unknown jaw side, a missing
        /// jaw, a claim timeout or a caught exception. Direct-query and cache-only calls read the
        /// cache; all other calls claim the tooth numbers and may create or update a deformable
        /// image.
        /// </summary>
        private List<RangeImageObject> GetAntagonistImagesForToothNumber(ToothList in_forTheseTeeth, bool createIfItDoesNotExist, bool forMouseOverOrDirectQueryCase = false, bool onlyGetCacheContentWithoutAnyUpdate = false, bool toothNumbersMaxListsAreAlreadyFixed = false)
        {
            if (in_forTheseTeeth == null || in_forTheseTeeth.Count == 0)
                return null;

            // The first tooth decides the jaw for the whole list, and if its side is unknown
            // nothing is returned.
            bool? in_jawIsUpperNULLMeansUnknown = in_forTheseTeeth[0].IsUpper;
            if (in_jawIsUpperNULLMeansUnknown == null)
                return null;

            bool jawIsUpper = (bool)in_jawIsUpperNULLMeansUnknown;
            Jaw jaw = m_Jaw;
            if (jaw == null)
                return null;

            // In modes without deformable images, the tooth list is used as given and never
            // expanded to a stored group.
            if (toothNumbersMaxListsAreAlreadyFixed == false)
            {
                if (!ModeUsesDeformableAntagonistImage)
                    toothNumbersMaxListsAreAlreadyFixed = true;
            }

            // The copy keeps changes away from the caller's list, but it may be replaced below by
            // the stored group list itself.
            ToothList forTheseTeeth = new ToothList(in_forTheseTeeth);  // use a copy here!
            if (toothNumbersMaxListsAreAlreadyFixed == false)
            {
                if ((createIfItDoesNotExist || forMouseOverOrDirectQueryCase) && onlyGetCacheContentWithoutAnyUpdate == false)
                {
                    Tooth tempMouseOverTooth = in_forTheseTeeth[0];
                    ToothList toothNumbersForMouseOverTooth = null;
                    // The list is expanded to the stored maximal group of the first tooth. If that
                    // group is missing or empty, an assertion fires when Viewer.CustomerID is 0
                    // and the copy is kept. Otherwise the stored group replaces it, and another
                    // assertion checks that it contains every input tooth.
                    bool mouseOverToothFoundInMaxList = m_DeformableAntagonistImageToothListInformation.TryGetValue(tempMouseOverTooth, out toothNumbersForMouseOverTooth);
                    if (mouseOverToothFoundInMaxList == false || toothNumbersForMouseOverTooth == null || toothNumbersForMouseOverTooth.Count == 0)
                    {
                        if (Viewer.CustomerID == 0)
                            System.Diagnostics.Trace.Assert(false, "DeformableAntagonistImageToothListInformation should contain t");
                    }
                    else
                    {
                        if (Viewer.CustomerID == 0)
                            System.Diagnostics.Trace.Assert(in_forTheseTeeth.All(tTest => toothNumbersForMouseOverTooth.Contains(tTest)), "DeformableAntagonistImageToothListInformation should contain all teeth");
                        forTheseTeeth = toothNumbersForMouseOverTooth;
                    }
                }
            }

            // Read path: finds the distinct tooth groups of deformable images cached for these
            // teeth. Cache-only calls take their undisposed images directly. Other calls look each
            // group up again through the claiming path and then add the static image.
            if (forMouseOverOrDirectQueryCase || onlyGetCacheContentWithoutAnyUpdate)
            {
                try
                {
                    List<RangeImageObject> result = new List<RangeImageObject>();
                    List<ToothList> allRelevantToothListItems = new List<ToothList>();
                    lock (m_DeformableAntagonistImagesForToothNumbers)
                    {
                        foreach (Tooth tooth in forTheseTeeth)
                        {
                            DeformableAntagonistImage image = null;
                            if (m_DeformableAntagonistImagesForToothNumbers.TryGetValue(tooth.ToothNumber, out image) && image != null)
                            {
                                var curToothList = image.Teeth;
                                // Groups are compared with SequenceEqual, so the same teeth in a
                                // different order count as separate groups.
                                if (allRelevantToothListItems.Any(x => x.SequenceEqual(curToothList)) == false)
                                    allRelevantToothListItems.Add(curToothList);

                                if (onlyGetCacheContentWithoutAnyUpdate)
                                {
                                    if (image.IsDisposed == false)
                                    {
                                        var rangeImage = image.RangeImage;
                                        if (rangeImage != null && !result.Contains(rangeImage))
                                            result.Add(rangeImage);
                                    }
                                }
                            }
                        }
                    }
                    if (onlyGetCacheContentWithoutAnyUpdate == false)
                        foreach (var list in allRelevantToothListItems)
                        {
                            // The recursive call passes neither the direct-query nor the
                            // cache-only flag, so it takes the claiming branch and may create or
                            // update images for that group.
                            var subResult = GetAntagonistImagesForToothNumber(list, createIfItDoesNotExist);
                            if (subResult != null && subResult.Count > 0)
                                foreach (var tempRangeImg in subResult)
                                {
                                    if (result.Contains(tempRangeImg) == false)
                                        result.Add(tempRangeImg);
                                }
                        }

                    bool needTriggerUpdateInOppositeJaw = false;
                    object staticAntagonistsLock = jawIsUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock;
                    // The same per-jaw lock is taken again inside GetStaticAntagonistImagesForJaw;
                    // C# monitors are re-entrant, so the nested lock by this thread does not
                    // block.
                    lock (staticAntagonistsLock)
                    {
                        RangeImageObject staticImage = GetStaticAntagonistImagesForJaw(jaw, jawIsUpper, ref needTriggerUpdateInOppositeJaw, onlyGetCacheContentWithoutAnyUpdate);
                        if (staticImage != null && !result.Contains(staticImage))
                            result.Add(staticImage);
                    }
                    if (onlyGetCacheContentWithoutAnyUpdate == false)
                    {
                        // Cache-only reads never mark anything as changed, even if the static
                        // lookup set the flag.
                        if (needTriggerUpdateInOppositeJaw)
                            this.MarkAsChangedJaw(jawIsUpper, true);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    // Failures are reported to the user and the method falls through to return
                    // null.
                    ErrorReporting.HandleException(new Exception("IDistanceToAntagonists.GetAntagonistImageForToothNumber.ForMouseOverOrDirectQueryCase", e), true);
                }
                return null;
            }
            else
            {
                // Waits until none of these tooth numbers is claimed by another call, then claims
                // them all in one step under the set's lock. Sleep(0) yields between tries. Every
                // 1000 tries the elapsed time is checked, and after more than 10 seconds the wait
                // is reported and null is returned without claiming, so the finally block removes
                // nothing.
                bool inProgressClaimed = false;
                try
                {
                    DateTime start = DateTime.Now;
                    int iCount = 0;
                    while (true)
                    {
                        lock (m_GetAntagonistImagesForToothNumberInProgress)
                        {
                            // ensure the deferral of a second instance of this call until the first finishes
                            if (m_GetAntagonistImagesForToothNumberInProgress.Any(i => forTheseTeeth.Any(t => t.ToothNumber == i)))
                            {
                                System.Threading.Thread.Sleep(0);
                                iCount++;
                                if (iCount % 1000 == 0)
                                {
                                    TimeSpan ts = DateTime.Now - start;
                                    if (ts.TotalSeconds > 10.0)
                                    {
                                        ExceptionObject exception = ErrorReporting.HandleException(new Exception("GetAntagonistImagesForToothNumber deadlock"), alertUser: true);
                                        return null;
                                    }
                                }
                                continue;
                            }
                            foreach (var tooth in forTheseTeeth)
                            {
                                m_GetAntagonistImagesForToothNumberInProgress.Add(tooth.ToothNumber);
                            }
                            inProgressClaimed = true;
                            break;
                        }
                    }

                    bool debug = DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode;

                    DeformableAntagonistImage deformableAntagonistImage = null;

                    // Scans the teeth for a stored deformable image. Without creation the first
                    // one found is kept. With creation, an undisposed image with the identical
                    // tooth sequence is kept, and so is an undisposed image that reaches beyond
                    // this group. An image whose teeth all lie inside this group but differ, or
                    // that is disposed, is removed from each of its tooth slots and disposed, and
                    // the scan goes on. For example, for group 11,12,13 a stored image for 11,12
                    // is dropped.
                    lock (m_DeformableAntagonistImagesForToothNumbers)
                    {
                        foreach (Tooth t in forTheseTeeth)
                        {
                            if (m_DeformableAntagonistImagesForToothNumbers.TryGetValue(t.ToothNumber, out deformableAntagonistImage) && deformableAntagonistImage != null)
                            {
                                if (createIfItDoesNotExist == false || (deformableAntagonistImage.Teeth.SequenceEqual(forTheseTeeth) && !deformableAntagonistImage.IsDisposed))
                                    break;
                                if (!deformableAntagonistImage.Teeth.All(t2 => forTheseTeeth.Contains(t2)))
                                {
                                    if (deformableAntagonistImage.IsDisposed == false)
                                        break;
                                }
                                else
                                {
                                    foreach (Tooth oldToothInStoredDeformableAntagonistImage in deformableAntagonistImage.Teeth)
                                    {
                                        m_DeformableAntagonistImagesForToothNumbers[oldToothInStoredDeformableAntagonistImage.ToothNumber] = null;
                                    }
                                    deformableAntagonistImage.Dispose();

                                    deformableAntagonistImage = null;
                                }
                            }
                        }
                    }

                    // A new image is created only when creation is requested, the mode is not
                    // scan-data mode and the group has the tooth parts it needs. It is registered
                    // under every tooth number of the group.
                    if (deformableAntagonistImage == null && createIfItDoesNotExist && !IsInDistanceToScanDataModeAndUsingRangeImage) // Separate 3D Analysis mode  uses different approaches
                    {
                        List<ToothPart> necessaryToothParts = IDistanceToAntagonists.DeformableAntagonistImage.GetNecessaryToothParts(forTheseTeeth);
                        if (necessaryToothParts != null && necessaryToothParts.Count > 0)
                        {
                            deformableAntagonistImage = new DeformableAntagonistImage(this, forTheseTeeth);
                            lock (m_DeformableAntagonistImagesForToothNumbers)
                            {
                                foreach (Tooth t in forTheseTeeth)
                                    m_DeformableAntagonistImagesForToothNumbers[t.ToothNumber] = deformableAntagonistImage;
                            }
                        }
                    }
                    List<RangeImageObject> result = new List<RangeImageObject>();

                    bool jawGenerationRequired = false;
                    object staticAntagonistsLock = jawIsUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock;
                    lock (staticAntagonistsLock)
                    {
                        // The static image is fetched under its jaw lock, and a rebuild or move
                        // there marks the jaw as changed.
                        RangeImageObject staticImage = GetStaticAntagonistImagesForJaw(jaw, jawIsUpper, ref jawGenerationRequired);
                        if (staticImage != null)
                            result.Add(staticImage);
                    }
                    if (jawGenerationRequired)
                        this.MarkAsChangedJaw(jawIsUpper, true);

                    if (createIfItDoesNotExist == false)
                    {
                        // Without creation, the cached non-deformable image and any found
                        // deformable image are added to the result without being updated.
                        RangeImageObject nonDeformableAntagonistImage = jawIsUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower;
                        if (nonDeformableAntagonistImage != null)
                            result.Add(nonDeformableAntagonistImage);

                        if (deformableAntagonistImage != null)
                            result.Add(deformableAntagonistImage);
                        return result;
                    }
                    else
                    {
                        // A null result from UpdateIfNecessary means no update was possible. The
                        // image is then removed from all its tooth slots, disposed, and only the
                        // static image is returned. A true result means it was rebuilt, and the
                        // teeth are marked as changed.
                        bool? deformableAntagonistImageRebuilt = deformableAntagonistImage?.UpdateIfNecessary();
                        RangeImageObject rangeImage = deformableAntagonistImage;
                        if (deformableAntagonistImageRebuilt == null || rangeImage == null) // possible that UpdateIfNecessary could not find a corresponding image
                        {
                            if (deformableAntagonistImage != null)
                            {
                                lock (m_DeformableAntagonistImagesForToothNumbers)
                                {
                                    foreach (Tooth t in deformableAntagonistImage.Teeth)
                                        m_DeformableAntagonistImagesForToothNumbers[t.ToothNumber] = null;
                                }
                                deformableAntagonistImage.Dispose();
                            }
                            return result;
                        }
                        else
                        {
                            if (deformableAntagonistImage != null)
                                result.Add(deformableAntagonistImage);

                            if ((bool)deformableAntagonistImageRebuilt == true)
                            {
                                this.MarkAsChanged(forTheseTeeth, true);
                            }
                        }

                        return result;
                    }
                }
                catch (Exception e)
                {
                    ErrorReporting.HandleException(new Exception("IDistanceToAntagonists.GetAntagonistImageForToothNumber", e), true);
                }
                finally
                {
                    // Runs on every exit; once this call has claimed its tooth numbers, it
                    // removes them from the in-progress set.
                    if (inProgressClaimed)
                    lock (m_GetAntagonistImagesForToothNumberInProgress)
                    {
                        foreach (var tooth in forTheseTeeth)
                        {
                            m_GetAntagonistImagesForToothNumberInProgress.Remove(tooth.ToothNumber);
                        }

                    }
                }
            }
            // Reached only when the claiming branch caught and reported an exception.
            return null;
        }
    }
}
