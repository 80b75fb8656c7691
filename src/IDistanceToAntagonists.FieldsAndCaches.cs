/*
 * Holds the part-type tables and per-instance state for the distance-to-antagonist coloring, a
 * per-tooth cache of inlay meshes segmented out of a jaw scan, and the checks that decide whether
 * the cached non-deformable antagonist range images must be rebuilt. The three inlay accessors all
 * go through GetOrCreateSegmentedInlayCacheObject, which reuses a tooth's entry while the same
 * scan object is unchanged and keeps the same placement relative to the jaw; otherwise it reruns
 * segmentation under the cache lock. The range-image checks read the upper or lower image fields
 * under a static lock for that side. GetStaticAntagonistImagesForJawUpdateRequired combines a
 * missing-or-dirty test, the tilt test in
 * GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform and, optionally, a comparison with
 * the placement from CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalServices;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one lock per jaw side; the range-image checks choose
        /// this one or the upper lock from their isUpper argument.
        /// </summary>
        private static object _GetStaticAntagonistImagesForJawLowerLock = new object();
        private static object _GetStaticAntagonistImagesForJawUpperLock = new object();



        /// <summary>
        /// A HashSet copy of the self-intersecting part types, so the Contains filter in the next
        /// collection is a hash lookup.
        /// </summary>
        internal static readonly HashSet<ToothPartType> DeformableToothParts = new HashSet<ToothPartType>(ToothPart.SelfIntersectingToothParts);
        // The deformable part types, the reduced ones first (the order GetAllPartsByTypeOrderedByTypeList keeps).
        internal static readonly ToothPartTypeCollection DeformableToothPartsReducedFirst = new ToothPartTypeCollection(ToothPartTypeCollection.ReducedParts.Where(DeformableToothParts.Contains), DeformableToothParts);
        /// <summary>
        /// Processed motion parts plus the partial marker variants, gathered as one public
        /// collection.
        /// </summary>
        public static readonly ToothPartTypeCollection MarkerPartsThatArePossiblyRelevant = new ToothPartTypeCollection {
                ToothPartType.TPT_MOTION_ProcessedLower,
                ToothPartType.TPT_MOTION_ProcessedUpper,
                ToothPartType.TPT_PARTIAL_Marker,
                ToothPartType.TPT_PARTIAL_Marker_PickupLength,
                ToothPartType.TPT_PARTIAL_Marker_Stump,
                ToothPartType.TPT_PARTIAL_Marker_StumpZero,
                ToothPartType.TPT_PARTIAL_MarkerBottomEndNominal,
                ToothPartType.TPT_PARTIAL_MarkerBottomEndError,
            };
        /// <summary>
        /// Built from ToothPart.FullJawCapPartTypes; as a HashSet it holds each type once.
        /// </summary>
        internal static readonly HashSet<ToothPartType> AlwaysIgnoreParts = new HashSet<ToothPartType>(ToothPart.FullJawCapPartTypes);
        /// <summary>
        /// The upper and lower marker, marker-visual and marker-text types. The set holds each of
        /// these six types once.
        /// </summary>
        public static readonly HashSet<ToothPartType> AlwayIgnorePartsEvenForUIEventHandlers = new HashSet<ToothPartType>(new ToothPartType[] { ToothPartType.UpperMarker, ToothPartType.UpperMarkerVisual, ToothPartType.UpperMarkerVisualText, ToothPartType.LowerMarker, ToothPartType.LowerMarkerVisual, ToothPartType.LowerMarkerVisualText });
        /// <summary>
        /// The order is significant: a type's position becomes its priority in
        /// PartsForVisualizationOfVisibleReconstructionsWithTheirOrder, so Preparation gets 0,
        /// PrepScan 5 and GapImprintUp_Inverted 11. Moving an entry changes which part wins.
        /// </summary>
        internal static readonly ToothPartTypeCollection PartsForVisualizationOfVisibleReconstructionsInThatOrder = new ToothPartTypeCollection
        {
            ToothPartType.TPT_PARTIAL_Preparation,
            ToothPartType.TPT_PARTIAL_AlignedInlayCapReconstruction,
            ToothPartType.TPT_PARTIAL_DefaultInlayCapReconstruction,
            ToothPartType.TPT_PARTIAL_DefaultInlayCapReconstruction_NTH,
            ToothPartType.TPT_PARTIAL_InlayZeroCapReconstruction,
            ToothPartType.TPT_PARTIAL_PrepScan,
            ToothPartType.TPT_SCAN_ORIGINAL_Prep,
            ToothPartType.TPT_PARTIAL_Original_NotPreparedYet,
            ToothPartType.TPT_SCAN_DirectBuccalMeasure,
            ToothPartType.TPT_SCAN_ORIGINAL_Full,

            ToothPartType.TPT_PARTIAL_GapImprintDown, //gap from prep to antagornist is positive: lines
            ToothPartType.TPT_PARTIAL_GapImprintUp_Inverted, //gap from prep to antagornist is negative: colored parts in gap

        };
        // FindPartsToColor adds these for the healthy teeth ("Always include Bottom").
        internal static readonly ToothPartTypeCollection _additionalParts = new ToothPartTypeCollection { ToothPartType.Bottom };


        // A part type's priority is its position in PartsForVisualizationOfVisibleReconstructionsInThatOrder.
        private static Lazy<Dictionary<ToothPartType, int>> _PartsForVisualizationOfVisibleReconstructionsWithTheirOrder = new Lazy<Dictionary<ToothPartType, int>>(
            () => PartsForVisualizationOfVisibleReconstructionsInThatOrder.Select((type, position) => new { type, position }).GroupBy(x => x.type).ToDictionary(g => g.Key, g => g.First().position));

        /// <summary>
        /// Cached range image for the upper side. Null means no image exists, which
        /// GetStaticAntagonistImagesForJawUpdateRequired treats as needing an update as soon as
        /// antagonist parts exist.
        /// </summary>
        private RangeImageObject m_NonDeformableAntagonistImageUpper;
        private RangeImageObject m_NonDeformableAntagonistImageLower;
        /// <summary>
        /// Boxes stored per side together with the range images.
        /// </summary>
        private ABox3 m_NonDeformableAntagonistImageUpperBoxOnAlloc;
        private ABox3 m_NonDeformableAntagonistImageLowerBoxOnAlloc;
        /// <summary>
        /// Dirty flags per side; null counts as not dirty because every read here uses
        /// GetValueOrDefault(false).
        /// </summary>
        private bool? m_NonDeformableAntagonistImageUpperDirty;
        private bool? m_NonDeformableAntagonistImageLowerDirty;
        private bool? m_NonDeformableAntagonistImageUpperMoved;
        private bool? m_NonDeformableAntagonistImageLowerMoved;
        /// <summary>
        /// Placement the image was generated with. It is read with .Value, so it must be set
        /// whenever the matching image is non-null, or an InvalidOperationException follows.
        /// </summary>
        private Matrix4? m_NonDeformableAntagonistImageUpperJawGenerationMatrix;
        private Matrix4? m_NonDeformableAntagonistImageLowerJawGenerationMatrix;
        /// <summary>
        /// Antagonist jaw-movement transform at generation time; a null value is read as identity.
        /// </summary>
        private Matrix4? m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration;
        private Matrix4? m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration;


        /// <summary>
        /// A static public delegate field, shared by every instance and null while nothing is
        /// attached; InvokeDistanceToAntagonistsModeChanged checks for null before calling it.
        /// </summary>
        public static DistanceToAntagonistsModeChangedEventHandler OnDistanceToAntagonistsModeChanged;
        public const int DistanceTextureId = 2;



        public bool VisualizeAnglesToAxisWithFalseColorsInTextureAccordingToRightAngle = false;
        public List<int> _RestrictToThisToothNumbers = null;
        private bool _HasVisualizations = false;

        /// <summary>
        /// Nullable flags hold three states; null is distinct from false in every != comparison.
        /// </summary>
        private bool? _InvokeOnEnabledDistabledStatusChangedLastHasParts = null;
        private bool? _InvokeOnEnabledDistabledStatusChangedLastIgnore = null;
        private bool? _InvokeOnEnabledDistabledStatusChangedLastTemporarilyDisabled = null;

        private bool? _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeeth = null;
        private bool? _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeethWasAutomaticallyDoneNull = null;

        private bool? m_ColorHealthyTeethWasAutomaticallyDone = null;

        private bool m_ignorePartVisibilityDuringUpdate = false;
        private bool? m_ColorHealthyTeeth = null;
        private List<KeyValuePair<int, ToothPartType>> m_ConsideredToothPartListChangedLastViewerObjectIds = null;
        private int m_ToDo = 0;
        private bool? _GPUAccelerationEnabled = null;
        private bool? m_DeformableAntagonistImageToothListInformationDirty = null;
        private Scene m_Scene;
        private bool? m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone = null;


        private System.Windows.Threading.DispatcherTimer _jawUpdateTimer;
        private System.Windows.Threading.DispatcherTimer _updateTimerOnVisibilityChanged;
        private int _jawUpdateToDo = 0;
        private int _jawUpdateDone = 0;
        private bool? _updateTextureOfCurrentPartsPending = null;
        /// <summary>
        /// volatile, so a write from one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool clearRangeImagesOnNextUpdate = false;
        private bool? resetAllTexturesOnNextUpdate = null;

        private System.Windows.Threading.DispatcherTimer _antaTimer;
        private int _antaTimerDone;
        private int _antaTimerToDo;
        private bool _antaTimerLowerMovedOrDirty;
        private bool _antaTimerUpperMovedOrDirty;

        private bool m_IgnoreEvents;

        /// <summary>
        /// Static, so this counter is shared by all instances, unlike the per-instance
        /// m_IgnoreEvents above.
        /// </summary>
        private static InterlockedInteger g_IgnoreEventsGlobalCounter = new InterlockedInteger();
        public bool IgnoreUpdatesOnPropertyChange;
        /// <summary>
        /// A WeakReference, so this static field does not keep an instance from being garbage
        /// collected.
        /// </summary>
        private static WeakReference m_ActiveDistanceToAntagonistsRef = null;
        private bool m_Inverted;


        private int _updateFalseColorsOfDesignedLayers_count_per_run;
        private Jaw m_Jaw;
        private DispatcherTimer _Timer;
        private int? _UpdateByTimerMilliseconds;
        private bool? last_updateFalseColorsSceneFreeformMoveAllSimultanouslyMode;
        private long _updateFalseColorsActuallyWorkDoneCount;

        /// <summary>
        /// Static and nullable; one value is shared across all instances.
        /// </summary>
        private static IDistanceToAntagonistVisualizationMode? g_LastVisualizationModeWithActualColoredParts;

        /// <summary>
        /// Reports ActiveDistanceToAntagonists together with this instance's Mode. When there is no
        /// active instance it passes the default mode value instead.
        /// </summary>
        public void InvokeDistanceToAntagonistsModeChanged()
        {
            if (OnDistanceToAntagonistsModeChanged != null)
            {
                OnDistanceToAntagonistsModeChanged(ActiveDistanceToAntagonists, ActiveDistanceToAntagonists == null ? default : Mode);
            }
        }

        #region ActiveDistanceToAntagonists
        private bool m_Loaded;

        /// <summary>
        /// Raised by InvokeTextureChanged.
        /// </summary>
        public event EventHandler OnTextureChanged;

        /// <summary>
        /// The null-conditional call makes this a no-op when nothing has subscribed.
        /// </summary>
        public void InvokeTextureChanged()
        {
            OnTextureChanged?.Invoke(this, EventArgs.Empty);
        }


        #endregion ActiveDistanceToAntagonists

        #region ActiveDistanceToAntagonists
        /// <summary>
        /// Maps each type to its position in
        /// PartsForVisualizationOfVisibleReconstructionsInThatOrder, so a lower number means higher
        /// priority, e.g. TPT_PARTIAL_Preparation maps to 0 and TPT_SCAN_ORIGINAL_Full to 9.
        /// GroupBy with First keeps the earliest position if a type is listed twice. Lazy builds
        /// the dictionary once, on first access, in its default thread-safe mode.
        /// </summary>
        public static Dictionary<ToothPartType, int> PartsForVisualizationOfVisibleReconstructionsWithTheirOrder
        {
            get
            {
                return _PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.Value;
            }
        }
        #endregion ActiveDistanceToAntagonists




        #region ActiveDistanceToAntagonists
        /// <summary>
        /// The setter only acts on a real change. Because the value is nullable, a change from null
        /// to false also counts and triggers UpdateEverythingSoon(true); setting the same value
        /// again does nothing.
        /// </summary>
        public bool? ModeReducedPartsVisualizeOnShrinkedParts
        {
            get { return _ModeReducedPartsVisualizeOnShrinkedParts; }
            set
            {
                var oldValue = _ModeReducedPartsVisualizeOnShrinkedParts;
                var newValue = value;
                if (oldValue != newValue)
                {
                    _ModeReducedPartsVisualizeOnShrinkedParts = value;
                    UpdateEverythingSoon(true);
                }
            }
        }
        #endregion ActiveDistanceToAntagonists

        #region ActiveDistanceToAntagonists

        /// <summary>
        /// Preparation-with-margin, opposite-teeth and motion part types grouped for the
        /// intersection and proximity variants.
        /// </summary>
        public static readonly ToothPartTypeCollection _NonDeformableToothPartTypesInStaticImages_For_IntersectionsOnlyAndProximity = new ToothPartTypeCollection {
            ToothPartType.TPT_PREP_PreparationWithMargin,
            ToothPartType.TPT_CONST_OppositeTeethClosing_ForFullArchInOcclusion,
            ToothPartType.TPT_PREP_OppositeTeethScanned,
            ToothPartType.TPT_PREP_OppositeToothAttached_Aligned,
            ToothPartType.TPT_MOTION_ProcessedUpper,
            ToothPartType.TPT_MOTION_ProcessedLower,
            ToothPartType.TPT_MOTION_EndArticulationMaxFixedClosing,
        };
        /// <summary>
        /// The original-scan and tissue-change prep variants, along with the full scan and direct
        /// buccal measure, grouped for the scan-data variant.
        /// </summary>
        public static readonly ToothPartTypeCollection _NonDeformableToothPartTypesInStaticImages_For_DistanceToScanData = new ToothPartTypeCollection {
                ToothPartType.TPT_SCAN_ORIGINAL_Full,
                ToothPartType.TPT_SCAN_DirectBuccalMeasure,

                ToothPartType.TPT_SCAN_ORIGINAL_Prep,
                ToothPartType.TPT_SCAN_ORIGINAL_PrepBuccal,
                ToothPartType.TPT_SCAN_ORIGINAL_PrepLingual,
                ToothPartType.TPT_SCAN_ORIGINAL_PrepOther,

                ToothPartType.TPT_SCAN_TissueChanges_Prep,
                ToothPartType.TPT_SCAN_TissueChanges_PrepBuccal,
                ToothPartType.TPT_SCAN_TissueChanges_PrepLingual,
                ToothPartType.TPT_SCAN_TissueChanges_PrepOther,
            };
        #endregion ActiveDistanceToAntagonists

        #region ActiveDistanceToAntagonists
        private bool? _UpdateLabelsAfterNextTimeUpdate = null;
        private bool _IsUpdateDistanceUnderMouse;
        #endregion ActiveDistanceToAntagonists

        #region ActiveDistanceToAntagonists
        #region SegmentedInlayCacheEntry
        /// <summary>
        /// Returns null when there is no entry or segmentation did not succeed.
        /// GetValueOrDefault(true) treats a never-tried entry the same as a failed one.
        /// </summary>
        private ViewerObject GetOrCreateSegmentedInlayViewerObjectCache(Tooth t, ToothPart scan, ToothPart inlay)
        {
            var entry = GetOrCreateSegmentedInlayCacheObject(t, scan, inlay);

            if (entry == null || entry.SegmentationTriedButFailed.GetValueOrDefault(true))
            {
                return null;
            }
            return entry.ExtractedInlayFromScan;
        }
        /// <summary>
        /// Same guard as above, but returns the label snapshot taken after segmentation.
        /// </summary>
        private FeatureLabelBackup GetOrCreateSegmentedInlaySegmentationFeatureLabelBackup(Tooth t, ToothPart scan, ToothPart inlay)
        {
            var entry = GetOrCreateSegmentedInlayCacheObject(t, scan, inlay);

            if (entry == null || entry.SegmentationTriedButFailed.GetValueOrDefault(true))
            {
                return null;
            }
            return entry.SegmentationOfJawScan;
        }
        /// <summary>
        /// Same guard, but returns the complementary sub-mesh, which exists only when its setting
        /// was on during the last successful run.
        /// </summary>
        private ViewerObject GetOrCreateSegmentedInlaySegmentationHealthyNeighborToothSectionAroundLocalInlay(Tooth t, ToothPart scan, ToothPart inlay)
        {
            var entry = GetOrCreateSegmentedInlayCacheObject(t, scan, inlay);

            if (entry == null || entry.SegmentationTriedButFailed.GetValueOrDefault(true))
            {
                return null;
            }
            return entry.HealthyNeighborToothSectionAroundLocalInlay;
        }
        /// <summary>
        /// Reuse requires all four of these to hold: an attempt was made, it was the same scan
        /// object, the scan's change numbers (matrix ignored) are unchanged, and the scan's matrix
        /// relative to the tooth's jaw transform is unchanged. Otherwise segmentation runs again. A
        /// missing or disposed scan or inlay returns null without touching the cache.
        /// </summary>
        private SegmentedInlayCacheEntry GetOrCreateSegmentedInlayCacheObject(Tooth t, ToothPart scan, ToothPart inlay)
        {
            if (scan == null || scan.IsDisposedViewerObject)
            {
                return null;
            }
            if (inlay == null || inlay.IsDisposedViewerObject)
            {
                return null;
            }

            // Every read and write of the cache dictionary, including DestroySegmentedInlayCaches,
            // is serialized on this lock.
            lock (m_SegmentedInlayCaches)
            {
                bool calculate = false;

                SegmentedInlayCacheEntry entry = null;

                // The stored key is the scan placement relative to the jaw transform, so moving
                // jaw and scan together keeps the cache valid. If both are the same translation,
                // the result is Identity; if only the scan is shifted, the shift remains.
                var scanMatrixToWorld = scan.MatrixToWorld;
                var tMatrixCurrentJaw = t.CurrentJawTransformation;
                if (scanMatrixToWorld.isAlmostEqual_SinglePrecision(tMatrixCurrentJaw))
                {
                    scanMatrixToWorld = Matrix4.Identity;
                }
                else
                {
                    scanMatrixToWorld = scanMatrixToWorld * tMatrixCurrentJaw.Inverse();
                }
                // Captured before the checks so the same numbers are both compared and stored.
                var scanChangeNumbers = scan.ViewerObjectChangeNumbers;

                // TryGetValue leaves entry null when the key is missing, so a fresh entry is
                // always stored then. calculate stays false, which forces segmentation.
                if (!m_SegmentedInlayCaches.TryGetValue(t.ToothNumber, out entry) || entry == null)
                {
                    if (entry == null)
                    {
                        entry = new SegmentedInlayCacheEntry();
                    }
                    m_SegmentedInlayCaches[t.ToothNumber] = entry;

                }
                else
                {
                    // No value means no attempt has ever been made for this entry.
                    if (!entry.SegmentationTriedButFailed.HasValue)
                    {
                        calculate = false;
                    }
                    else if (entry.ScanRef == null || entry.ScanRef.Target != scan)
                    {
                        // A different scan object, or a weak reference whose target has been
                        // collected, forces a recompute.
                        calculate = false;
                    }
                    else if (entry.JawScanChangeNumbers.NoChangeDetectedIgnoreMatrix(scanChangeNumbers))
                    {
                        // Matrix equality is checked only after the change numbers match, because
                        // NoChangeDetectedIgnoreMatrix ignores the matrix.
                        var matrix = scanMatrixToWorld;
                        if (matrix.isAlmostEqual_SinglePrecision(entry.JawScanMatrixRelativeToCurrentJawTransformation))
                        {
                            calculate = true;
                            // A cached failure is returned as null without retrying; it is retried
                            // only once the scan changes or moves relative to the jaw.
                            if (entry.SegmentationTriedButFailed.GetValueOrDefault(false))
                            {
                                return null;
                            }
                            // A disposed extracted mesh cannot be reused, so segmentation runs
                            // again.
                            if (entry.ExtractedInlayFromScan == null || entry.ExtractedInlayFromScan.IsDisposedViewerObject)
                            {
                                calculate = false;
                            }
                        }
                        else
                        {
                            calculate = false;
                        }
                    }
                    else
                    {
                        calculate = false;
                    }
                }

                if (!calculate)
                {
                    using (BenchmarkToken bm = new BenchmarkToken("DistanceToAntagonistCreateSegmentedInlay(Tooth=" + t.ToothNumber.ToString() + ")"))
                    {
                        // The entry is marked failed and keyed to the current inputs before any
                        // work. If an exception escapes, the entry stays failed for these inputs,
                        // and later calls return null at the reuse check without retrying.
                        entry.SegmentationTriedButFailed = true;
                        entry.JawScanMatrixRelativeToCurrentJawTransformation = scanMatrixToWorld;
                        entry.JawScanChangeNumbers = scanChangeNumbers;
                        entry.ScanRef = new WeakReference(scan);

                        // Segmentation rewrites the scan's labels inside this block; the snapshot
                        // at the SegmentationOfJawScan assignment is taken while those labels are
                        // still present.
                        using (new FeatureLabelBackup(scan, true))
                        {
                            // this changes the labels of scan
                            bool tryInlayCollisionSegmentation = false;
                            // Only RetVal.OK continues; tryInlayCollisionSegmentation simply
                            // mirrors that result.
                            RetVal ret = ToothSegmentationDotNet.InlayToothSegmentation(scan, inlay, t.ToothNumber, true, t.AxisOcclusalForSegmentation);
                            if (ret == RetVal.OK)
                            {
                                tryInlayCollisionSegmentation = true;
                            }
                            ViewerObject intersectedScanPart = null;
                            if (ret == RetVal.OK && tryInlayCollisionSegmentation)
                            {
                                // A setting chooses between CreateSubMesh and ExtractMeshPart;
                                // both pass NOSEGMENT then LABEL_DIRTY.
                                if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCacheAsSubMesh)
                                {
                                    intersectedScanPart = MeshFactoryDotNet.CreateSubMesh(scan, FeatureLabel.NOSEGMENT, FeatureLabel.LABEL_DIRTY, 2, false);
                                }
                                else
                                {
                                    intersectedScanPart = scan.ExtractMeshPart(FeatureLabel.NOSEGMENT, FeatureLabel.LABEL_DIRTY);
                                }

                                // The complementary sub-mesh passes the same two labels swapped.
                                // It is built only when extraction produced triangles, is kept out
                                // of the viewer and serialization, and disposes any earlier one it
                                // replaces.
                                if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayUseSegmentationToIgnoreScandataUseCacheAsSubMesh)
                                {
                                    if (intersectedScanPart != null && intersectedScanPart.TriangleCount > 0)
                                    {
                                        var subScanIds = MeshFactoryDotNet.CreateSubMesh(scan, FeatureLabel.LABEL_DIRTY, FeatureLabel.NOSEGMENT, 3, false);
                                        if (subScanIds != null)
                                        {
                                            subScanIds.IsAddedToViewer = false;
                                            subScanIds.SerializationDisabled = true;
                                            subScanIds.NameShort = "DistanceToAntagonistRemovedInlayFromScanForToothNumber_" + t.ToothNumber.ToString();
                                            if (entry.HealthyNeighborToothSectionAroundLocalInlay != null)
                                            {
                                                entry.HealthyNeighborToothSectionAroundLocalInlay.Dispose();
                                            }
                                            entry.HealthyNeighborToothSectionAroundLocalInlay = subScanIds;
                                        }
                                    }
                                }

                                // An empty extraction is disposed and nulled, which leads to the
                                // failure branch below. The else branch also runs when extraction
                                // returned null, so a snapshot may still be stored on that path.
                                if (intersectedScanPart != null && intersectedScanPart.TriangleCount == 0)
                                {
                                    // nothing to do here (no triangles)
                                    intersectedScanPart.Dispose();
                                    intersectedScanPart = null;
                                }
                                else
                                {
                                    // The previous snapshot is disposed before it is replaced, so
                                    // only one is held per tooth.
                                    if (entry.SegmentationOfJawScan != null)
                                    {
                                        entry.SegmentationOfJawScan.Dispose();
                                    }
                                    entry.SegmentationOfJawScan = new FeatureLabelBackup(scan, true, 64);
                                }
                            }


                            // Failure clears the entry's objects but keeps its keys, so the same
                            // inputs return null quickly next time.
                            if (intersectedScanPart == null)
                            {
                                entry.SegmentationTriedButFailed = true;
                                entry.ClearObjectsOnly();
                                return null;
                            }
                            else
                            {
                                entry.SegmentationTriedButFailed = false;
                                // The old extracted mesh is disposed before the new one is stored,
                                // so the entry owns exactly one.
                                if (entry.ExtractedInlayFromScan != null)
                                {
                                    entry.ExtractedInlayFromScan.Dispose();
                                }
                                entry.ExtractedInlayFromScan = intersectedScanPart;
                                intersectedScanPart.NameShort = "DistanceToAntagonistExtractedInlayFromScanForToothNumber_" + t.ToothNumber.ToString();
                                intersectedScanPart.SetMeshData_FromMesh(scan, true);

                                // Debug setting: shows the extracted part colored per tooth number
                                // and adds the neighbor section to the viewer hidden.
                                if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCacheDebugShowSegmentation)
                                {
                                    intersectedScanPart.IsAddedToViewer = true;
                                    intersectedScanPart.Visible = true;
                                    intersectedScanPart.VisibilityGroupName = "DistanceToAntagonistExtractedInlayFromScanForToothNumber\\" + t.ToothNumber.ToString() + "$";
                                    intersectedScanPart.SetColorDiffuseAndSpecular(DentalBaseNatives.FalseColorHSL(t.ToothNumber, 10, 50));
                                    if (entry.HealthyNeighborToothSectionAroundLocalInlay != null)
                                    {
                                        entry.HealthyNeighborToothSectionAroundLocalInlay.IsAddedToViewer = true;
                                        entry.HealthyNeighborToothSectionAroundLocalInlay.Visible = false;
                                        entry.HealthyNeighborToothSectionAroundLocalInlay.VisibilityGroupName = "DistanceToAntagonistRemovedInlayFromScanForToothNumber\\" + t.ToothNumber.ToString() + "$";
                                        entry.HealthyNeighborToothSectionAroundLocalInlay.SetColorDiffuseAndSpecular(DentalBaseNatives.FalseColorHSL(t.ToothNumber, 10, 50));
                                    }
                                }
                                return entry;
                            }
                        }
                    } // using BenchmarkToken bm
                }
                else
                {
                    //update matrixToWorld
                    if (entry.ExtractedInlayFromScan != null)
                    {
                        // Reuse only guarantees the relative placement is the same. When jaw and
                        // scan have moved together, the cached meshes still need the scan's new
                        // world matrix.
                        entry.ExtractedInlayFromScan.MatrixToWorld = scan.MatrixToWorld;
                    }
                    if (entry.HealthyNeighborToothSectionAroundLocalInlay != null)
                    {
                        entry.HealthyNeighborToothSectionAroundLocalInlay.MatrixToWorld = scan.MatrixToWorld;
                    }
                    return entry;
                }
            } // lock 

        }
        /// <summary>
        /// Disposes every entry, then empties the dictionary, under the same lock the cache lookup
        /// uses.
        /// </summary>
        private void DestroySegmentedInlayCaches()
        {
            lock (m_SegmentedInlayCaches)
            {
                foreach (var entry in m_SegmentedInlayCaches.Values)
                {
                    entry.Dispose();
                }
                m_SegmentedInlayCaches.Clear();
            }
        }
        #endregion SegmentedInlayCacheEntry
        #endregion ActiveDistanceToAntagonists

        #region ActiveDistanceToAntagonists
        private bool GetStaticAntagonistImagesForJawUpdateRequired(Jaw jaw, bool isUpper, bool alsoCheckJawMovementTransformationMatrixChangedCase = false)
        {
            bool DebugIsEnabled = DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode;

            RangeImageObject rangeImage;
            bool? dirty;
            if (isUpper)
            {
                rangeImage = m_NonDeformableAntagonistImageUpper;
                dirty = m_NonDeformableAntagonistImageUpperDirty;
            }
            else
            {
                rangeImage = m_NonDeformableAntagonistImageLower;
                dirty = m_NonDeformableAntagonistImageLowerDirty;
            }
            // A missing or dirty image means an update is needed, but only if antagonist parts
            // exist; the image field is re-read under the side lock. If no parts are found, the
            // checks below still run.
            if (rangeImage == null || dirty.GetValueOrDefault(false))
            {
                lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
                {
                    if (isUpper)
                    {
                        rangeImage = m_NonDeformableAntagonistImageUpper;
                    }
                    else
                    {
                        rangeImage = m_NonDeformableAntagonistImageLower;
                    }

                    // In distance-to-scan-data mode with a range image, parts from the same side
                    // are collected; otherwise the opposite side's parts are.
                    var antagonists = GetAllPossibleAntagonistScanDataParts(jaw, // the jaw
                         IsInDistanceToScanDataModeAndUsingRangeImage ? isUpper : !isUpper // the isUpper flag, if not set the opposite is taken to obtain the antagonists
                         );
                    if (antagonists != null && antagonists.Count > 0)
                    {
                        return true;
                    }
                }
            }
            if (rangeImage != null)
            {
                // Only an explicit true counts here; null (no verdict) and false both fall
                // through.
                if (GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform(jaw, isUpper) == true)
                {
                    return true;
                }
            }
            // Optional last check: the image's current world matrix is compared with the placement
            // recomputed from the antagonist's movement since generation.
            if (alsoCheckJawMovementTransformationMatrixChangedCase && rangeImage != null)
            {
                var newMatrixToWorld = CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld(jaw, isUpper);
                if (newMatrixToWorld.HasValue)
                {
                    if (rangeImage.MatrixToWorld.isAlmostEqual_SinglePrecision(newMatrixToWorld.Value) == false)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Returns null when jaw is null, either fast-update setting is off, there is no image, or
        /// the movement since generation is identity, NaN or infinite, or all zero. It returns true
        /// when the image is dirty or tilted too far, and false when the tilt is within the limit.
        /// </summary>
        private bool? GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform(Jaw jaw, bool isUpper)
        {
            if (jaw == null)
            {
                return null;
            }
            if (DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement &&
                     DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages)
            {
                lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
                {
                    var rangeImage = isUpper ? m_NonDeformableAntagonistImageUpper : m_NonDeformableAntagonistImageLower;
                    bool? dirty;
                    dirty = isUpper ? m_NonDeformableAntagonistImageUpperDirty : m_NonDeformableAntagonistImageLowerDirty;
                    if (rangeImage == null)
                    {
                        return null;
                    }
                    if (dirty.GetValueOrDefault(false))
                    {
                        return true;
                    }

                    // The same lock object is already held; Monitor locks are re-entrant, so this
                    // does not block.
                    lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
                    {

                        Matrix4 jawMovementMatrixOnImageGen = Matrix4.Identity, jawMovementMatrixCurrentAnta = Matrix4.Identity;
                        if (isUpper == true)
                        {
                            var imageMatrixOnGeneration = m_NonDeformableAntagonistImageUpperJawGenerationMatrix.Value;
                            jawMovementMatrixOnImageGen = m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration.GetValueOrDefault(Matrix4.Identity);
                            // For the upper image the antagonist movement is the lower jaw's
                            // transform, used only while it is active; otherwise Identity stands
                            // in.
                            if (jaw.CurrentJawTransformationLowerJawActive == true)
                            {
                                jawMovementMatrixCurrentAnta = jaw.CurrentJawTransformationLowerJaw;
                            }
                        }
                        else
                        {
                            var imageMatrixOnGeneration = m_NonDeformableAntagonistImageLowerJawGenerationMatrix.Value;
                            jawMovementMatrixOnImageGen = m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration.GetValueOrDefault(Matrix4.Identity);
                            if (jaw.CurrentJawTransformationUpperJawActive == true)
                            {
                                jawMovementMatrixCurrentAnta = jaw.CurrentJawTransformationUpperJaw;
                            }
                        }

                        var thisTransformationMinusRangeImageRefTransformation = Matrix4.Identity;
                        // The movement since generation is inverse(at generation) multiplied by
                        // current; matrices that are almost equal are treated as no movement.
                        if (jawMovementMatrixOnImageGen.isAlmostEqual_SinglePrecision(jawMovementMatrixCurrentAnta) == false)
                        {
                            thisTransformationMinusRangeImageRefTransformation = jawMovementMatrixOnImageGen.Inverse() * jawMovementMatrixCurrentAnta;
                        }

                        // Degenerate results (NaN or infinite, all zero) and no movement give no
                        // verdict, so the method falls through to null.
                        if (thisTransformationMinusRangeImageRefTransformation.isNaN_Or_Infinity == false && thisTransformationMinusRangeImageRefTransformation.isZero == false &&
                            thisTransformationMinusRangeImageRefTransformation.isAlmostEqual_SinglePrecision(Matrix4.Identity) == false)
                        {
                            // The tilt of the Z axis in degrees. For example, a 30° rotation about
                            // X tilts Z by 30°, which exceeds a 20° limit and returns true; a
                            // rotation purely about Z leaves Z unchanged, giving 0°, so the image
                            // is kept.
                            var zAngleDegrees = thisTransformationMinusRangeImageRefTransformation.MultDirMatrix(Vec3.AxisZ).CalculateInnerAngle(Vec3.AxisZ) * (180d / System.Math.PI);
                            if (zAngleDegrees > DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Both generation matrices are read with .Value, so this must only be called while an
        /// image, and therefore its generation matrix, exists; the caller checks rangeImage first.
        /// Jaw is not null-checked here.
        /// </summary>
        private Matrix4? CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld(Jaw jaw, bool isUpper)
        {
            Matrix4 jawMovementMatrixOnImageGen = Matrix4.Identity, jawMovementMatrixCurrentAnta = Matrix4.Identity;
            Matrix4 imageMatrixOnGeneration;

            if (isUpper == true)
            {
                imageMatrixOnGeneration = m_NonDeformableAntagonistImageUpperJawGenerationMatrix.Value;
                jawMovementMatrixOnImageGen = m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration.GetValueOrDefault(Matrix4.Identity);
                if (jaw.CurrentJawTransformationLowerJawActive == true)
                {
                    jawMovementMatrixCurrentAnta = jaw.CurrentJawTransformationLowerJaw;
                }
            }
            else
            {
                imageMatrixOnGeneration = m_NonDeformableAntagonistImageLowerJawGenerationMatrix.Value;
                jawMovementMatrixOnImageGen = m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration.GetValueOrDefault(Matrix4.Identity);
                if (jaw.CurrentJawTransformationUpperJawActive == true)
                {
                    jawMovementMatrixCurrentAnta = jaw.CurrentJawTransformationUpperJaw;
                }
            }

            var thisTransformationMinusRangeImageRefTransformation = Matrix4.Identity;
            if (jawMovementMatrixOnImageGen.isAlmostEqual_SinglePrecision(jawMovementMatrixCurrentAnta) == false)
            {
                thisTransformationMinusRangeImageRefTransformation = jawMovementMatrixOnImageGen.Inverse() * jawMovementMatrixCurrentAnta;
            }
            // If the antagonist has not moved since generation, the movement is Identity and the
            // result equals the generation matrix.
            return imageMatrixOnGeneration * thisTransformationMinusRangeImageRefTransformation;

        }

        #endregion ActiveDistanceToAntagonists

        /// <summary>
        /// An instance field, unlike the static collections above, so each object gets its own
        /// copy.
        /// </summary>
        DentalData.ToothPartTypeCollection _BarDistanceToAnatomicVisualizeFrom = new ToothPartTypeCollection()
        {
            ToothPartType.TPT_SCAN_DirectBuccalMeasureAligned, //exists always, is a result of BarDistanceVisualization
            ToothPartType.TPT_PARTIAL_InlayCapReconstruction,
            ToothPartType.TPT_MOTION_ProcessedUpper,
            ToothPartType.TPT_MOTION_ProcessedLower,
            ToothPartType.TPT_MOTION_EndArticulationMaxFixedClosing,
            ToothPartType.TPT_EXPORT_OpposingModelDuplicated,
            ToothPartType.TPT_PREP_OppositeTeethScanned, //This part is a result of similarity checks. Hence such an entry is backuped on te remaining parts of the scanner
            ToothPartType.TPT_PREP_ExportMinimalPreparationTooth_MedRes,
        };
    }

}
