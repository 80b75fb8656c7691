/*
 * Declares the shared lookup tables and per-instance state for antagonist and neighbor distance
 * visualization. It classifies tooth-part types into sets: parts used for static images,
 * deformable parts, marker parts, parts always ignored, and reconstruction parts in display order.
 * It keeps a per-tooth cache of an inlay segmented out of the jaw scan, built and reused by
 * GetOrCreateSegmentedInlayCacheObject under a lock on the cache dictionary and handed out through
 * three accessors. It also decides whether the upper or lower non-deformable antagonist range
 * image must be regenerated, by comparing the opposing jaw's current transform with the one
 * recorded when the image was generated. Per-side static locks guard that image state.
 */
using DentalBaseDotNet;
using DentalData;
using DentalProcessors;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DentalHelperLib.NonUI;
using DentalBaseSDK.Services.InternalPackages;
using DentalBaseSDK.Math.Reconstruction;
using DentalBaseDotNet.Services.CallBackItemsToHelpers;



#pragma warning disable IDE0130
namespace DentalHelperLib
#pragma warning restore IDE0130
{
    public partial class IDistanceToAntagonists : IDisposable
    {

        /// <summary>
        /// Static delegate field shared by every instance, so any code holding the type can replace
        /// or clear all subscribers at once.
        /// </summary>
        public static DistanceToAntagonistsModeChangedEventHandler OnDistanceToAntagonistsModeChanged;
        /// <summary>
        /// Passes the active instance rather than this one, and reports Mode None whenever
        /// ActiveDistanceToAntagonists is null; otherwise it reports this instance's Mode. The call
        /// is skipped when no handler is attached.
        /// </summary>
        public void InvokeDistanceToAntagonistsModeChanged()
        {
            if (OnDistanceToAntagonistsModeChanged != null)
                OnDistanceToAntagonistsModeChanged(ActiveDistanceToAntagonists, ActiveDistanceToAntagonists == null? IDistanceToAntagonistVisualizationMode.None : this.Mode);
        }

        /// <summary>
        /// Instance event raised through InvokeTextureChanged with empty arguments and this
        /// instance as sender.
        /// </summary>
        public event EventHandler OnTextureChanged;
        public void InvokeTextureChanged()
        {
            OnTextureChanged?.Invoke(this, EventArgs.Empty);
        }


        public const int DistanceTextureId = 2;

        /// <summary>
        /// Part types listed as non-deformable for static images in the intersections-only and
        /// proximity case; it holds the processed upper and lower motion parts and the
        /// opposite-teeth parts.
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
        /// Scan-data part types (original full scan, buccal measure, and the original and
        /// tissue-change prep variants) listed as non-deformable for static images in the
        /// distance-to-scan-data case.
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

        /// <summary>
        /// HashSet of the five partial preparation and inlay-cap reconstruction types treated as
        /// deformable; it gives constant-time Contains checks.
        /// </summary>
        internal static readonly HashSet<ToothPartType> DeformableToothParts = new HashSet<ToothPartType>
            {
                ToothPartType.TPT_PARTIAL_Preparation,
                ToothPartType.TPT_PARTIAL_AlignedInlayCapReconstruction,
                ToothPartType.TPT_PARTIAL_DefaultInlayCapReconstruction,
                ToothPartType.TPT_PARTIAL_DefaultInlayCapReconstruction_NTH,
                ToothPartType.TPT_PARTIAL_InlayZeroCapReconstruction,
            };


        /// <summary>
        /// Marker and processed-motion part types gathered as possibly relevant marker parts.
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
        /// TPT_PARTIAL_Virtual_CoreBaseAbutment appears twice in this initializer; a HashSet
        /// silently keeps one copy, so the set is unaffected.
        /// </summary>
        internal static readonly HashSet<ToothPartType> AlwaysIgnoreParts = new HashSet<ToothPartType>
        {
            //Complex solid objects that are created on GPU (they actually won't be visible, of course)
            //If one shows there is a bug, where the scan and reconstruction become siginificantly shifted
            ToothPartType.TPT_PARTIAL_Minicad,
            ToothPartType.TPT_PARTIAL_Abutment,
            ToothPartType.TPT_PARTIAL_Virtual_CoreBaseAbutment,
            ToothPartType.TPT_PARTIAL_CoreAbutment,
            ToothPartType.TPT_PARTIAL_DeltaGuides,
            ToothPartType.TPT_PARTIAL_InlayAbutment,
            ToothPartType.TPT_PARTIAL_Inlay,
            ToothPartType.TPT_PARTIAL_InlayMinicad, //see event handler: the real inlay parts are updated as soon that they are visible. This avoids not updated inlays when changing restauration type
            ToothPartType.TPT_PARTIAL_MinicadSurface, //sometimes these parts are invisible, real sculpted are updated, so parts of sculpting might be missed


            ToothPartType.TPT_PARTIAL_Virtual_CoreBaseAbutment,
            ToothPartType.TPT_PARTIAL_Virtual_CoreAbutment,
            ToothPartType.TPT_PARTIAL_Virtual_OpenArbor,

            ToothPartType.TPT_STAGE_Guides_fixation,
            ToothPartType.TPT_STAGE_Guides_sink,
            ToothPartType.TPT_STAGE_Guides_Imprint,
            ToothPartType.TPT_STAGE_Guides_ProtectionCuttingSpace,
            ToothPartType.TPT_STAGE_Guides_CuttingSpaceImprint,
        };

        /// <summary>
        /// Same set as AlwaysIgnoreParts minus TPT_PARTIAL_Inlay and TPT_PARTIAL_InlayMinicad. UI
        /// event handlers that use it therefore still react to those two inlay types. The duplicate
        /// Virtual_CoreBaseAbutment entry again collapses to one.
        /// </summary>
        public static readonly HashSet<ToothPartType> AlwayIgnorePartsEvenForUIEventHandlers =
        new HashSet<ToothPartType>
        {
            //Complex solid objects that are created on GPU (they actually won't be visible, of course)
            //If one shows there is a bug, where the scan and reconstruction become siginificantly shifted
            ToothPartType.TPT_PARTIAL_Minicad,
            ToothPartType.TPT_PARTIAL_Abutment,
            ToothPartType.TPT_PARTIAL_Virtual_CoreBaseAbutment,
            ToothPartType.TPT_PARTIAL_CoreAbutment,
            ToothPartType.TPT_PARTIAL_DeltaGuides,
            ToothPartType.TPT_PARTIAL_InlayAbutment,
            ToothPartType.TPT_PARTIAL_MinicadSurface, //sometimes these parts are invisible, real sculpted are updated, so parts of sculpting might be missed
            ToothPartType.TPT_PARTIAL_Virtual_CoreBaseAbutment,
            ToothPartType.TPT_PARTIAL_Virtual_CoreAbutment,
            ToothPartType.TPT_PARTIAL_Virtual_OpenArbor,

            ToothPartType.TPT_STAGE_Guides_fixation,
            ToothPartType.TPT_STAGE_Guides_sink,
            ToothPartType.TPT_STAGE_Guides_Imprint,
            ToothPartType.TPT_STAGE_Guides_ProtectionCuttingSpace,
            ToothPartType.TPT_STAGE_Guides_CuttingSpaceImprint,
        };


        /// <summary>
        /// Order matters here: reconstruction types come first, then prep and original scans, and
        /// the two gap-imprint parts come last.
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


        //In this order!
        internal static readonly ToothPartTypeCollection _additionalParts;

        /// <summary>
        /// Lazily built map from part type to its order. The first read of
        /// PartsForVisualizationOfVisibleReconstructionsWithTheirOrder runs the Lazy factory, and
        /// later reads return the same dictionary.
        /// </summary>
        private static Lazy<Dictionary<ToothPartType, int>> _PartsForVisualizationOfVisibleReconstructionsWithTheirOrder;
        internal static readonly ToothPartTypeCollection ToothPartPrioritiesCollection;
        internal static readonly Dictionary<ToothPartType, int> ToothPartPrioritiesCollectionDictionary;
        public static Dictionary<ToothPartType, int> PartsForVisualizationOfVisibleReconstructionsWithTheirOrder
        {
            get
            {
                return _PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.Value;
            }
        }


        /// <summary>
        /// Per tooth part, the viewer objects that must also be respected when that part's mesh
        /// changes.
        /// </summary>
        private Dictionary<ToothPart, List<ViewerObject>> _additionalPartsToRespectOnMeshChanging;
        /// <summary>
        /// Public backing field; writing it directly bypasses the property setter and so does not
        /// schedule an update.
        /// </summary>
        public bool? _ModeReducedPartsVisualizeOnShrinkedParts = null;
        internal static readonly ToothPartTypeCollection DeformableToothPartsReducedFirst;
        /// <summary>
        /// Tri-state switch: null is a separate state from false.
        /// </summary>
        public bool? ModeReducedPartsVisualizeOnShrinkedParts
        {
            get
            {
                return this._ModeReducedPartsVisualizeOnShrinkedParts;
            }
            set
            {
                // Only a real change, including to or from null, triggers UpdateEverythingSoon
                // with all textures reset. Assigning the current value again does nothing.
                if (_ModeReducedPartsVisualizeOnShrinkedParts != value)
                {
                    _ModeReducedPartsVisualizeOnShrinkedParts = value;
                    UpdateEverythingSoon(resetAllTextures: true);
                }
            }
        }


        #region SegmentedInlayCaches

        /// <summary>
        /// Returns the scan section segmented as the inlay for tooth t. It returns null when the
        /// cache entry cannot be built or when segmentation failed or has never been decided, since
        /// a null flag counts as failure here.
        /// </summary>
        private ViewerObject GetOrCreateSegmentedInlayViewerObjectCache(Tooth t, ToothPart scan, ToothPart inlay)
        {

            var entry = this.GetOrCreateSegmentedInlayCacheObject(t, scan, inlay);
            if (entry == null || (entry.SegmentationTriedButFailed ?? true))
                return null;
            return entry.ExtractedInlayFromScan;
        }
        /// <summary>
        /// Same cache lookup as the inlay accessor, but returns the FeatureLabelBackup taken after
        /// a successful segmentation of the jaw scan.
        /// </summary>
        private FeatureLabelBackup GetOrCreateSegmentedInlaySegmentationFeatureLabelBackup(Tooth t, ToothPart scan, ToothPart inlay)
        {
            var entry = this.GetOrCreateSegmentedInlayCacheObject(t, scan, inlay);
            if (entry == null || (entry.SegmentationTriedButFailed ?? true))
                return null;
            return entry.SegmentationOfJawScan;
        }
        /// <summary>
        /// Returns the healthy neighbor section around the inlay. It stays null even on success
        /// when that optional sub-mesh was not created or CreateSubMesh returned nothing.
        /// </summary>
        private ViewerObject GetOrCreateSegmentedInlaySegmentationHealthyNeighborToothSectionAroundLocalInlay(Tooth t, ToothPart scan, ToothPart inlay)
        {

            var entry = this.GetOrCreateSegmentedInlayCacheObject(t, scan, inlay);
            if (entry == null || (entry.SegmentationTriedButFailed ?? true))
                return null;
            return entry.HealthyNeighborToothSectionAroundLocalInlay;
        }

        /// <summary>
        /// One cached segmentation result per tooth number, together with the inputs it was built
        /// from (relative matrix, change numbers, scan reference) so later calls can tell whether
        /// it is still valid.
        /// </summary>
        private class SegmentedInlayCacheEntry : IDisposable
        {
            /// <summary>
            /// Scan matrix relative to the tooth's current jaw transformation at build time, or
            /// Identity when the two were almost equal.
            /// </summary>
            public Matrix4 JawScanMatrixRelativeToCurrentJawTransformation;
            public ViewerObjectChangeNumbers JawScanChangeNumbers;
            /// <summary>
            /// WeakReference, so the cache alone does not keep the scan alive. If the scan is
            /// collected, Target no longer matches and the entry is rebuilt.
            /// </summary>
            public WeakReference ScanRef;
            public ViewerObject ExtractedInlayFromScan;
            public ViewerObject HealthyNeighborToothSectionAroundLocalInlay;
            public FeatureLabelBackup SegmentationOfJawScan;
            /// <summary>
            /// null means not yet decided, true means the last attempt failed (or threw), false
            /// means the cached objects are valid.
            /// </summary>
            public bool? SegmentationTriedButFailed; //1: failed



            /// <summary>
            /// Disposes and nulls the three mesh and label objects but keeps the flag, matrix,
            /// change numbers and ScanRef. A failed entry therefore still records which scan state
            /// failed, and the failure check in GetOrCreateSegmentedInlayCacheObject can return
            /// null for it without retrying.
            /// </summary>
            public void ClearObjectsOnly()
            {
                this.ExtractedInlayFromScan?.Dispose();
                this.ExtractedInlayFromScan = null;

                this.HealthyNeighborToothSectionAroundLocalInlay?.Dispose();
                this.HealthyNeighborToothSectionAroundLocalInlay = null;

                this.SegmentationOfJawScan?.Dispose();
                this.SegmentationOfJawScan = null;
            }

            /// <summary>
            /// Full cleanup: releases the objects and also drops the scan reference, so the entry
            /// can never match a scan again.
            /// </summary>
            public void Dispose()
            {
                this.ClearObjectsOnly();
                this.ScanRef = null;
            }
        }


        /// <summary>
        /// Keyed by tooth number, so each tooth holds at most one entry. A new scan object for the
        /// same tooth replaces that tooth's result rather than adding a second one.
        /// </summary>
        private Dictionary<int, SegmentedInlayCacheEntry> m_SegmentedInlayCaches = new();
        private List<Tooth> m_SegmentedInlayToothCandidates;


        //Return true if cache is valid
        //Consider empty cache or a failure valid, too
        private SegmentedInlayCacheEntry GetOrCreateSegmentedInlayCacheObject(Tooth t, ToothPart scan, ToothPart inlay)
        {
            // Builds or reuses the segmentation cache entry for tooth t. Returns null for a null
            // or disposed scan or inlay, for a remembered failure, or for a new failure. Despite
            // its name, newRequired ends up true only when the cached result can be reused; every
            // path that leaves it false re-segments below.
            if (scan == null || scan.IsDisposedViewerObject)
                return null;
            if (inlay == null || inlay.IsDisposedViewerObject)
                return null;
            // All reads and writes of the cache happen under this lock, so concurrent calls for
            // the same tooth run segmentation one at a time.
            lock (m_SegmentedInlayCaches)
            {

                bool newRequired = false;
                SegmentedInlayCacheEntry entry = null;

                // The scan is compared relative to the jaw rather than by its raw MatrixToWorld.
                // Moving the whole jaw leaves scan * jaw^-1 unchanged and keeps the cache, while
                // moving the scan against its jaw forces a rebuild.
                var currentMatrix = scan.MatrixToWorld;
                var jawMatrix = t.CurrentJawTransformation;
                if (currentMatrix.isAlmostEqual_SinglePrecision(jawMatrix))
                    currentMatrix = Matrix4.Identity;
                else
                {
                    //scan * jawMatrix^-1
                    currentMatrix = currentMatrix * jawMatrix.Inverse();
                }

                // Change numbers are compared below with NoChangeDetectedIgnoreMatrix, so pure
                // moves are judged only through the relative matrix.
                var scanChangeNumbers = scan.ViewerObjectChangeNumbers;

                // No entry yet: a fresh one is stored and newRequired stays false, so segmentation
                // runs. A stored null entry is replaced the same way.
                if (!m_SegmentedInlayCaches.TryGetValue(t.ToothNumber, out entry) || entry == null)
                {
                    if (entry == null) entry = new SegmentedInlayCacheEntry();
                    m_SegmentedInlayCaches[t.ToothNumber] = entry;
                }
                else if(!entry.SegmentationTriedButFailed.HasValue)
                {
                    //result is actually not existing
                    newRequired = false;
                }
                else if (entry.ScanRef == null || entry.ScanRef.Target != scan)
                {
                    //Should remove re-calc
                    newRequired = false;
                }
                else if (entry.JawScanChangeNumbers.NoChangeDetectedIgnoreMatrix(scanChangeNumbers))
                {
                    // Reuse requires the same scan object, unchanged change numbers and an
                    // almost-equal relative matrix (single-precision tolerance). Any other outcome
                    // leaves newRequired false.
                    if (currentMatrix.isAlmostEqual_SinglePrecision(entry.JawScanMatrixRelativeToCurrentJawTransformation))
                    {
                        newRequired = true;
                        // A failure recorded for exactly this scan state is returned as null
                        // without retrying. This stops a scan that failed (or threw) from being
                        // segmented again on every call until it changes.
                        if (entry.SegmentationTriedButFailed ?? false)
                        {
                            return null; //failed
                        }
                        // The inputs match but the extracted mesh is gone or disposed, so the
                        // entry is rebuilt.
                        if (entry.ExtractedInlayFromScan == null || entry.ExtractedInlayFromScan.IsDisposedViewerObject)
                        {
                            newRequired = false;
                        }
                    }
                    else
                    {
                        newRequired = false;
                    }
                }
                else
                {
                    newRequired = false;
                }
                // Rebuild path. The timing token is disposed at the end of the block, including on
                // early return.
                if (!newRequired)
                {
                    using var bm = new BenchmarkToken("DistanceToAntagonistCreateSegmentedInlay(Tooth=" + t.ToothNumber.ToString() + ")");

                    //Mark as failure on exceptions
                    entry.SegmentationTriedButFailed = true;

                    // The inputs are recorded before segmenting. If the segmentation throws, the
                    // entry still matches this scan state with the flag true, and the next call
                    // takes the failure return above.
                    entry.JawScanMatrixRelativeToCurrentJawTransformation = currentMatrix;
                    entry.JawScanChangeNumbers = scanChangeNumbers;
                    entry.ScanRef = new WeakReference(scan);
                    // Segmentation runs inside the scope of a FeatureLabelBackup of the scan. The
                    // backup is disposed when the block is left, including by return or exception.
                    using (new FeatureLabelBackup(scan, true))
                    {
                        const ushort FEATURE_RESTAURATION_RELATED = 64;

                        //Using the precise MatrixToWorld: otherwise segmentation would go wrong after movement of restauration and even worse: antagonists
                        var seg_ret = DentalBaseDotNet.ToothSegmentationDotNet.InlayToothSegmentation(
                                                scan,
                                                inlay,
                                                t.ToothNumber, true, t.AxisOcclusalForSegmentation);
                        ViewerObject XtractedInlayFromScan = null;
                        // Any return value other than RETVAL_OK leaves XtractedInlayFromScan null
                        // and ends in the failure branch below.
                        if (seg_ret == RetVal.RETVAL_OK)
                        {


                            if (Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCacheAsSubMesh)
                            {
                                //Not supported by INLAY_MCUT. Every other method uses WPF Functions that invoke graphic driver methods and throw exceptions when somehow called in background thread.

                                XtractedInlayFromScan = MeshFactoryDotNet.CreateSubMesh(scan, (FeatureLabel)0,
                                    (FeatureLabel)FEATURE_RESTAURATION_RELATED, 2, false, 0, 0);
                            }
                            else
                            {
                                XtractedInlayFromScan = scan.ExtractMeshPart((FeatureLabel)0, (FeatureLabel)FEATURE_RESTAURATION_RELATED);
                            }

                            //Healthy neighbor tooth section: If inlay is ok, then distance values to it are set to 0.5 (the neutral color)
                            //and thus translated to -0.1, the minimal value displayed in color table but not the actual value
                            //
                            //Use that extracted FeatureLabel=Restauration nonfeature untouched binary part for only having the actual healthy neighbor tooth sections
                            if (Config.ApplicationSettings.DistanceToAntagonist_InlayUseSegmentationToIgnoreScandataUseCacheAsSubMesh &&
                                XtractedInlayFromScan != null && XtractedInlayFromScan.TriangleCount > 0)
                            {
                                // Labels are swapped compared with the inlay extraction. It is
                                // kept out of the viewer and out of serialization, so it exists
                                // only for distance computation.
                                var healthyNeighborTooth = MeshFactoryDotNet.CreateSubMesh(scan,
                                    (FeatureLabel)FEATURE_RESTAURATION_RELATED,
                                    (FeatureLabel)0, //Ignored parts must be untouched (null)
                                    3, false, 0, 0);
                                // A previous healthy section is disposed only when a new one was
                                // actually produced; otherwise the old one stays in the entry.
                                if (healthyNeighborTooth != null)
                                {
                                    healthyNeighborTooth.IsAddedToViewer = false;
                                    healthyNeighborTooth.SerializationDisabled = true;
                                    healthyNeighborTooth.NameShort = "DistanceToAntagonistRemovedInlayFromScanForToothNumber_" + t.ToothNumber.ToString();

                                    entry.HealthyNeighborToothSectionAroundLocalInlay?.Dispose();
                                    entry.HealthyNeighborToothSectionAroundLocalInlay = healthyNeighborTooth;

                                }
                            }

                            // An empty extraction counts as failure: the mesh is disposed and
                            // nulled, which routes to the failure branch and clears all cached
                            // objects.
                            if (XtractedInlayFromScan != null && XtractedInlayFromScan.TriangleCount == 0)
                            {
                                XtractedInlayFromScan.Dispose();
                                XtractedInlayFromScan = null;
                            }
                            else
                            {
                                //Only destroy cache segmentation AFTER success
                                entry.SegmentationOfJawScan?.Dispose();
                                // The label backup with the restoration-related label is replaced
                                // only on a non-empty extraction, so a failed attempt never leaves
                                // a half-updated backup in place.
                                entry.SegmentationOfJawScan = new FeatureLabelBackup(scan, true, FEATURE_RESTAURATION_RELATED);
                            }
                        }

                        // Failure: the objects are cleared but the inputs are kept, so identical
                        // later calls return null quickly.
                        if (XtractedInlayFromScan == null)
                        {
                            //This failed
                            entry.SegmentationTriedButFailed = true;
                            entry.ClearObjectsOnly();
                            return null;
                        }
                        else
                        {
                            // Success. The old inlay mesh is disposed only if it is a different
                            // object from the new one, which prevents disposing the mesh that is
                            // about to be stored.
                            entry.SegmentationTriedButFailed = false;


                            if (!ReferenceEquals(entry.ExtractedInlayFromScan, XtractedInlayFromScan))
                                entry.ExtractedInlayFromScan?.Dispose();
                            entry.ExtractedInlayFromScan = XtractedInlayFromScan;
                            XtractedInlayFromScan.NameShort = "DistanceToAntagonistExtractedInlayFromScanForToothNumber_" + t.ToothNumber.ToString();
                            // Copies mesh data settings from the scan onto the extracted part; the
                            // second argument is passed as true.
                            XtractedInlayFromScan.SetMeshData_FromMesh(scan, true);

                            // **DEBUG**: display next to inlay
                            if (Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCacheDebugShowSegmentation)
                            {
                                // Debug display: the inlay is shown with a false color derived
                                // from the tooth number. The healthy section is added to the
                                // viewer but left invisible.
                                XtractedInlayFromScan.IsAddedToViewer = true;
                                XtractedInlayFromScan.Visible = true;
                                XtractedInlayFromScan.VisibilityGroupName = "DistanceToAntagonistExtractedInlayFromScanForToothNumber\\" + t.ToothNumber.ToString() + "$";
                                XtractedInlayFromScan.SetColorDiffuseAndSpecular(DentalBaseNatives.FalseColorHSL(t.ToothNumber, 10, 50));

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
                }
                else
                {
                    // Reuse path: the cached meshes only follow the scan's current MatrixToWorld,
                    // which costs no new segmentation when the jaw and scan moved together.
                    if (entry.ExtractedInlayFromScan != null) entry.ExtractedInlayFromScan.MatrixToWorld = scan.MatrixToWorld;
                    if (entry.HealthyNeighborToothSectionAroundLocalInlay != null) entry.HealthyNeighborToothSectionAroundLocalInlay.MatrixToWorld = scan.MatrixToWorld;

                    return entry;
                }
            }
        }


        /// <summary>
        /// Disposes every entry and empties the cache under the same lock used for building, so no
        /// build can run halfway through the cleanup.
        /// </summary>
        private void DestroySegmentedInlayCaches()
        {
            lock (m_SegmentedInlayCaches)
            {
                foreach (SegmentedInlayCacheEntry entry in this.m_SegmentedInlayCaches.Values)
                {
                    entry.Dispose();
                }
                this.m_SegmentedInlayCaches.Clear();
            }
        }

        #endregion SegmentedInlayCaches

        #region InlayGetStaticAntagonistImagesFor



        /// <summary>
        /// Per-tooth deformable antagonist images, plus the tooth numbers whose images are
        /// currently being produced.
        /// </summary>
        private Dictionary<int, DeformableAntagonistImage> m_DeformableAntagonistImagesForToothNumbers;
        private HashSet<int> m_GetAntagonistImagesForToothNumberInProgress;

        /// <summary>
        /// One non-deformable range image per jaw side, and the box each was allocated with.
        /// </summary>
        RangeImageObject m_NonDeformableAntagonistImageUpper = null;
        RangeImageObject m_NonDeformableAntagonistImageLower = null;
        ABox3 m_NonDeformableAntagonistImageUpperBoxOnAlloc = ABox3.Identity;
        ABox3 m_NonDeformableAntagonistImageLowerBoxOnAlloc = ABox3.Identity;
        /// <summary>
        /// Per-side dirty and moved flags; null means not yet set, and the checks below treat null
        /// dirty as not dirty.
        /// </summary>
        bool? m_NonDeformableAntagonistImageUpperDirty = null;
        bool? m_NonDeformableAntagonistImageLowerDirty = null;
        bool? m_NonDeformableAntagonistImageUpperMoved = null;
        bool? m_NonDeformableAntagonistImageLowerMoved = null;
        /// <summary>
        /// MatrixToWorld of each side's image at generation. It must be set whenever that side's
        /// image exists, because the transform checks read it with .Value, which throws on null.
        /// </summary>
        Matrix4? m_NonDeformableAntagonistImageUpperJawGenerationMatrix = null;
        Matrix4? m_NonDeformableAntagonistImageLowerJawGenerationMatrix = null;
        Dictionary<int, Matrix4> m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixUpperJaw;
        Dictionary<int, Matrix4> m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixLowerJaw;
        /// <summary>
        /// Opposing jaw transformation at generation time; null is read as Identity by the
        /// transform checks.
        /// </summary>
        private Matrix4? m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration = null;
        private Matrix4? m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration = null;
        /// <summary>
        /// Change numbers keyed by an int id, recorded for the parts used in non-deformable image
        /// generation.
        /// </summary>
        private Dictionary<int, ViewerObjectChangeNumbers> m_NonDeformableAntagonistImageViewerObjectChangeNumbers;

        /// <summary>
        /// Both values are read from settings once, when the instance is constructed; later
        /// settings changes do not reach an existing instance.
        /// </summary>
        double NonDeformableRangeImageResolution = Config.ApplicationSettings.RangeImageResolution;
        double NonDeformableRangeImageForceRecreateSize = Config.ApplicationSettings.DistanceToAntagonistNonDeformableRangeImageForceRecreateSize;



        /// <summary>
        /// Static locks, one per jaw side, shared by all instances.
        /// </summary>
        static object _GetStaticAntagonistImagesForJawLowerLock = new object();
        static object _GetStaticAntagonistImagesForJawUpperLock = new object();
        /// <summary>
        /// Returns true when the side's image must be rebuilt: it is missing or dirty while
        /// antagonist scan data exists, the opposing jaw rotated too far since generation, or
        /// (optionally) the image's MatrixToWorld no longer matches the recomputed one. Otherwise
        /// it returns false.
        /// </summary>
        private bool GetStaticAntagonistImagesForJawUpdateRequired(Jaw jaw, bool isUpper, bool alsoCheckJawMovementTransformationMatrixChangedCase = false)
        {
            var img = isUpper ? this.m_NonDeformableAntagonistImageUpper : this.m_NonDeformableAntagonistImageLower;
            var dirty = isUpper ? this.m_NonDeformableAntagonistImageUpperDirty : this.m_NonDeformableAntagonistImageLowerDirty;


            // A missing or dirty image alone is not enough: the lock is taken and a rebuild is
            // requested only when at least one antagonist scan part exists. With no scan data the
            // method falls through to the other checks.
            if (img == null || (dirty ?? false))
            {
                lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
                {
                    // Re-read under the lock so the checks below see the image as another thread
                    // may have just set it.
                    img = isUpper ? this.m_NonDeformableAntagonistImageUpper : this.m_NonDeformableAntagonistImageLower;
                    // In distance-to-scan-data range-image mode the scans come from the same side;
                    // otherwise they come from the opposite side.
                    List<ToothPart> availableScansForUpper = this.GetAllPossibleAntagonistScanDataParts(
                        jaw, IsInDistanceToScanDataModeAndUsingRangeImage ? isUpper : !isUpper);
                    if (availableScansForUpper != null && availableScansForUpper.Count > 0)
                    {
                        return true;
                    }
                }
            }

            // A null result (fast update disabled, no image, or no measurable movement) counts as
            // no update here.
            if (img != null)
            {

                var rVal = GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform(jaw, isUpper);
                if (rVal != null && (bool)rVal)
                {
                    return true;
                }
            }
            // Opt-in check: the recomputed matrix is compared with the image's current
            // MatrixToWorld at single-precision tolerance.
            if (alsoCheckJawMovementTransformationMatrixChangedCase && img != null)
            {
                var mat = this.CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld(jaw, isUpper);
                if (mat != null && ((Matrix4)mat).isAlmostEqual_SinglePrecision(img.MatrixToWorld) == false)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Tri-state result: null when there is nothing to judge (no jaw, fast antagonist update or
        /// preserve-initial-images disabled, no image, or no effective movement), true when the
        /// image is dirty or the opposing jaw rotated beyond the configured angle, and false for a
        /// smaller rotation.
        /// </summary>
        private bool? GetStaticAntagonistImagesForJawUpdateRequiredDueToTransform(Jaw jaw, bool isUpper)
        {
            if (jaw == null) return null;
            if (!(Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement &&
                Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages))
                return null;
            lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
            {
                var img = isUpper ? this.m_NonDeformableAntagonistImageUpper : this.m_NonDeformableAntagonistImageLower;
                var dirty = isUpper ? this.m_NonDeformableAntagonistImageUpperDirty : this.m_NonDeformableAntagonistImageLowerDirty;
                if (img == null)
                {
                    return null;
                }
                if (dirty ?? false)
                {
                    return true;
                }

                // Monitor locks are re-entrant, so taking the same side lock again on this thread
                // does not block.
                lock (isUpper ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
                {
                    var generationMatrix = isUpper ? this.m_NonDeformableAntagonistImageUpperJawGenerationMatrix.Value :
                                                     this.m_NonDeformableAntagonistImageLowerJawGenerationMatrix.Value;
                    var generationTransform = isUpper ? (this.m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration ?? Matrix4.Identity) :
                                                        (this.m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration ?? Matrix4.Identity);
                    var opposingJawTransform = Matrix4.Identity;
                    // The upper image follows the lower jaw transform and the lower image follows
                    // the upper one. An inactive transform counts as Identity.
                    if (isUpper)
                    {
                        if (jaw.CurrentJawTransformationLowerJawActive)
                            opposingJawTransform = jaw.CurrentJawTransformationLowerJaw;
                    }
                    else
                    {
                        if (jaw.CurrentJawTransformationUpperJawActive)
                            opposingJawTransform = jaw.CurrentJawTransformationUpperJaw;
                    }

                    // diff is the change since generation, generation^-1 * current. It stays
                    // Identity when the two are almost equal.
                    Matrix4 diff = Matrix4.Identity;
                    if (generationTransform.isAlmostEqual_SinglePrecision(opposingJawTransform) == false)
                        diff = generationTransform.Inverse() * opposingJawTransform;


                    // A NaN, infinite, zero or identity diff falls through to null, meaning no
                    // judgment, instead of true or false.
                    if (diff.isNaN_Or_Infinity == false  &&
                        diff.isZero == false &&
                        diff.isAlmostEqual_SinglePrecision(Matrix4.Identity) == false)
                    {
                        // The Z axis is mapped through diff and its angle to the original Z is
                        // converted to degrees. Example: a diff that tilts Z by 12 degrees returns
                        // true if the configured maximum is 10, and a 4-degree tilt returns false.
                        var mult = diff.MultDirMatrix(Vec3.AxisZ);
                        var angle = mult.CalculateInnerAngle(Vec3.AxisZ) * 180.0 / Math.PI;
                        if (angle > Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Computes where the existing image should sit now: the generation matrix times the
        /// opposing jaw's change since generation. Example: if the opposing transform is unchanged,
        /// diff is Identity and the result is the generation matrix itself. It requires the side's
        /// generation matrix to be set.
        /// </summary>
        private Matrix4? CalculateStaticAntagonistImagesForJawExistingImageNewMatrixToWorld(Jaw jaw, bool isUpper)
        {
            var generationMatrix = isUpper ? this.m_NonDeformableAntagonistImageUpperJawGenerationMatrix.Value :
                                             this.m_NonDeformableAntagonistImageLowerJawGenerationMatrix.Value;
            var generationTransform = isUpper ? (this.m_NonDeformableAntagonistImageUpperJawTransformationOnGeneration ?? Matrix4.Identity) :
                                                (this.m_NonDeformableAntagonistImageLowerJawTransformationOnGeneration ?? Matrix4.Identity);
            var opposingJawTransform = Matrix4.Identity;
            if (isUpper)
            {
                if (jaw.CurrentJawTransformationLowerJawActive)
                    opposingJawTransform = jaw.CurrentJawTransformationLowerJaw;
            }
            else
            {
                if (jaw.CurrentJawTransformationUpperJawActive)
                    opposingJawTransform = jaw.CurrentJawTransformationUpperJaw;
            }

            // Same diff as in the transform check above, so both methods agree on how much the
            // opposing jaw moved.
            Matrix4 diff = Matrix4.Identity;
            if (generationTransform.isAlmostEqual_SinglePrecision(opposingJawTransform) == false)
                diff = generationTransform.Inverse() * opposingJawTransform;
            //result should be:
            return generationMatrix * diff;
        }
        #endregion InlayGetStaticAntagonistImagesFor

        #region Init


        private Tuple<double, double> _freeModeRange;

        /// <summary>
        /// Per articulator movement type, whether it is enabled; a missing key is simply absent
        /// from the dictionary.
        /// </summary>
        public Dictionary<ArticulatorMovementType, bool> ArticulatorMovementTypesEnabled = new Dictionary<ArticulatorMovementType, bool>();
        DentalData.Scene m_Scene = null;

        /// <summary>
        /// Three-argument FromArgb, so this color is fully opaque.
        /// </summary>
        private System.Drawing.Color TooFarAboveColor = System.Drawing.Color.FromArgb(100, 100, 252);

        private bool _HasVisualizations;

        private bool? _InvokeOnEnabledDistabledStatusChangedLastHasParts;
        private bool? _InvokeOnEnabledDistabledStatusChangedLastIgnore;
        private bool? _InvokeOnEnabledDistabledStatusChangedLastTemporarilyDisabled;

        private bool? _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeeth;
        private bool? _InvokeOnColorHealthyFlagsStatusChangedLastColorHealthyTeethWasAutomaticallyDoneNull;

        private bool? m_ColorHealthyTeethWasAutomaticallyDone;
        private bool m_ignorePartVisibilityDuringUpdate;
        private bool? m_ColorHealthyTeeth;

        List<KeyValuePair<int, ToothPartType>> m_ConsideredToothPartListChangedLastViewerObjectIds;
        private int m_ToDo;
        private int m_ToDoDone;

        private bool? _GPUAccelerationEnabled;

        Dictionary<ToothPart, ToothPartToDoInfo> m_ToothPartsToDo;
        private Dictionary<Tooth, ToothList> m_DeformableAntagonistImageToothListInformation = null;
        private bool? m_DeformableAntagonistImageToothListInformationDirty = null;
        #endregion Init

        #region Changing state
        public List<int> _RestrictToThisToothNumbers;

        public bool VisualizeAnglesToAxisWithFalseColorsInTextureAccordingToRightAngle = false;
        public Dictionary<IDistanceToAntagonistVisualizationMode, bool> UseSignedDistanceInMode = new Dictionary<IDistanceToAntagonistVisualizationMode, bool>();

        private bool? m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone;

        private DispatcherTimer _jawUpdateTimer;
        private DispatcherTimer _updateTimerOnVisibilityChanged;
        private int _jawUpdateToDo;
        private int _jawUpdateDone;

        private HashSet<Tooth> _part_OnVisibilityChangedPendingTeeth = null;


        TextureModeBackup _textureModeBackup = null;

        private bool? _updateTextureOfCurrentPartsPending;


        /// <summary>
        /// volatile, so a request set from one thread is seen by the next update run on another.
        /// </summary>
        volatile bool clearRangeImagesOnNextUpdate = false;


        bool? resetAllTexturesOnNextUpdate = false;


        private DispatcherTimer _antaTimer;
        private int _antaTimerDone = 0;
        private int _antaTimerToDo = 0;
        private bool _antaTimerLowerMovedOrDirty = false;
        private bool _antaTimerUpperMovedOrDirty = false;

        private bool m_IgnoreEvents;
        private static InterlockedInteger g_IgnoreEventsGlobalCounter = new InterlockedInteger(0);

        /// <summary>
        /// Specifies whether event handlers should ignore property change events.
        /// </summary>
        public bool IgnoreUpdatesOnPropertyChange;
        #endregion Changing state
        #region Utilities


        /// <summary>
        /// Static weak reference to the active instance: it does not keep that instance alive, and
        /// its Target becomes null after collection.
        /// </summary>
        private static WeakReference? m_ActiveDistanceToAntagonistsRef = null;
        #endregion Utilities
        #region Configuration

        /// <summary>
        /// Color-table bounds are copied from settings when the instance is created.
        /// </summary>
        private double m_MinValue = Config.ApplicationSettings.DistColorTblMinValue;
        private double m_MaxValue = Config.ApplicationSettings.DistColorTblMaxValue;
        private Vec3 _userNormal = Vec3.AxisZ;

        private bool m_Inverted = false;
        private IDistanceToAntagonistVisualizationMode m_VisualizationMode = IDistanceToAntagonistVisualizationMode.None; //Default (Not Set) -> Do not use - set explicitly
        private static IDistanceToAntagonistVisualizationMode? g_LastVisualizationModeWithActualColoredParts;
        private bool m_Loaded;

        #endregion Configuration
        #region Usage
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



        

        private int? _UpdateByTimerMilliseconds = null;
        private bool? _UpdateLabelsAfterNextTimeUpdate;

        bool _IsUpdateDistanceUnderMouse = false;
        public bool _debug_write_arti_images;

        int _updateFalseColorsOfDesignedLayers_count_per_run = 0;
        #endregion Configuration

        #region Usage
        private Jaw m_Jaw;
        private bool? last_updateFalseColorsSceneFreeformMoveAllSimultanouslyMode;



        #endregion Usage
        #region Timer
        DispatcherTimer _Timer;
        private bool m_VisualizeDistanceToNeighbors;
        private bool m_VisualizeDistanceToAntagonists;
        #endregion Timer
        #region Optimizations


        double lastUpdateFalseColorMilliSeconds = 0;
        DateTime _CheckIfUpdateShouldBePostponedDueToFPSSituation_LastCalledDuringSceneDrawAfterFreeformEvent; //internal counter mechanism


        DateTime last_updateFalseColors_of_at_least_pending;


        InterlockedInteger _updateFalseColorsReentrantCrashProtection = new InterlockedInteger(0);
        private long _updateFalseColorsActuallyWorkDoneCount;
        #endregion Optimizations
    }
}
