/*
 * Schedules and runs the distance-to-antagonist refresh for a jaw on that jaw's dispatcher thread,
 * and keeps per-tooth-group range-image caches of the opposing geometry. UpdateEverythingSoon
 * takes one of two paths. A complete reset rebinds the scene, hides some tooth models, rebuilds
 * the segmented inlay caches and then drives both timer tick handlers once while drawing is
 * suppressed. A light reset only requeues the pending tooth parts. DeformableAntagonistImage
 * renders a tooth group's parts into a RangeImageObject and records each part's change numbers,
 * and optionally its matrices, so UpdateIfNecessary can later re-render, move the cached image
 * after a jaw movement, or do nothing. Mesh-change events from the rendered parts call
 * MarkAsChanged on the owner, and Dispose detaches those handlers before it releases the image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        #region UpdateEverything and dependeds

        /// <summary>
        /// Can be called from any thread, because a call from another thread re-posts itself to the
        /// jaw's dispatcher at Render priority. With completeReset false it only marks the queued
        /// tooth parts as changed. With true it rebuilds scene-related state and runs the first
        /// processing steps at once.
        /// </summary>
        public void UpdateEverythingSoon(bool completeReset)
        {
            // After a hard shutdown has started nothing is scheduled, and this instance is not
            // made the active one.
            if (ConfigBase.HasHardShutdownStarted)
            {
                return;
            }
            // This is set before the IgnoreEvents check, so the instance becomes the active one
            // even when its events are ignored.
            ActiveDistanceToAntagonists = this;
            if (IgnoreEvents) return;
            // The light path needs a known Scene, so a light call is upgraded to a complete reset,
            // which is where Scene gets assigned.
            if (!completeReset && Scene == null)
            {
                completeReset = true;
            }
            // With no jaw or dispatcher there is nowhere to run. The two flags make the next
            // update that does run clear the range images and reset the textures.
            if (m_Jaw == null || m_Jaw.Dispatcher == null)
            {
                clearRangeImagesOnNextUpdate = true;
                resetAllTexturesOnNextUpdate = true;
                return;
            }
            // The re-posted call keeps the possibly upgraded completeReset value, so a light call
            // made before Scene existed still runs as a complete reset.
            if (!m_Jaw.Dispatcher.CheckAccess())
            {
                m_Jaw.Dispatcher.BeginInvoke(new Action<bool>(UpdateEverythingSoon), DispatcherPriority.Render, completeReset);
                return;
            }
            if (completeReset)
            {
                // The holder is disposed when this block exits, including on each early return
                // inside it.
                using (var holder = new HourGlassHolder())
                {
                    ClearAdditionalPartsToRespectOnMeshChanging();
                    m_DeformableAntagonistImageToothListInformationDirty = true;
                    if (m_Jaw != null)
                    {
                        // Scene is taken from the first part of the jaw, and the loop ends after
                        // one pass. If the jaw has no parts, Scene keeps its previous value.
                        foreach (ToothPart tmp_Part in m_Jaw.AllParts)
                        {
                            Scene = tmp_Part.Scene;
                            break;
                        }
                        // When the setting is on, special mode is off and the visualization is
                        // enabled, each visible waxup part hides the virtual tooth model parts of
                        // its teeth. Nothing on this path makes them visible again.
                        if (
                    ApplicationSettings.DistanceToAntagonistShouldHideToothModelsWhenWaxupsExistInSameReconstruction
                    && !IsSpecialMode
                    && m_VisualizeDistanceToAntagonists
                    )
                        {
                            foreach (ToothPart tmp_Part in m_Jaw.AllPartsOfTypes(ToothPartTypeCollection.WaxupsAnatomicFirst))
                            {
                                if (tmp_Part.Visible)
                                {
                                    foreach (Tooth tmp_Tooth in tmp_Part.Teeth)
                                    {
                                        foreach (ToothPart tmp_PreparationPart
                                            in tmp_Tooth.GetAllPartsByType(ToothPartTypeCollection.WaxupVirtualToothModelsThatCanBeUsedToCreateWaxupReducedFirst)
                                            )
                                        {
                                            tmp_PreparationPart.Visible = false;
                                        }
                                    }
                                }
                            }
                        }
                        // Stores the result of the static check below. It stays null until the
                        // first complete reset with a jaw.
                        SolverenOrthoOrPreparationPlanningPartsExpected = SolverenOrthoOrPreparationPlanningPartsExpectedOrPossible(m_Jaw);
                    }

                    // No scene could be found, so the same deferral as for a missing dispatcher
                    // applies.
                    if (Scene == null)
                    {
                        clearRangeImagesOnNextUpdate = true;
                        resetAllTexturesOnNextUpdate = true;
                        return;
                    }

                    // If this thread already holds the scene's map lock from IDs to viewer
                    // objects, the whole reset is posted to a later dispatcher pass. The busy
                    // holder is still released on the way out.
                    if (Scene.LockMapIDToViewerObjectIsAcquiredByThisThread)
                    {
                        m_Jaw.Dispatcher.BeginInvoke(new Action<bool>(UpdateEverythingSoon), DispatcherPriority.Render, completeReset);
                        return;
                    }
                    // Inlay caches are rebuilt only when one of the two segmentation settings and
                    // the cache setting are on. All existing caches are destroyed first, so none
                    // survive a reset.
                    if (ApplicationSettings.DistanceToAntagonist_InlayUseSegmentationToIgnoreScandata || ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandata)
                    {
                        if (ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCache)
                        {
                            DestroySegmentedInlayCaches();
                            if (m_SegmentedInlayToothCandidates != null)
                            {
                                m_SegmentedInlayToothCandidates.Clear();
                            }
                            // Candidates are collected only while neighbor distances are
                            // visualized. Otherwise the list stays empty after the clear above.
                            if (VisualizeDistanceToNeighbors)
                            {
                                foreach (Tooth tmp_Tooth in m_Jaw.Teeth)
                                {
                                    if (ReconstructionTypeCollection.Inlays.Contains(tmp_Tooth.ReconstructionType))
                                    {
                                        m_SegmentedInlayToothCandidates.Add(tmp_Tooth);
                                    }
                                }
                                if (m_SegmentedInlayToothCandidates != null && m_SegmentedInlayToothCandidates.Count > 0)
                                {
                                    foreach (Tooth tmp_Tooth in m_SegmentedInlayToothCandidates)
                                    {
                                        if (ReconstructionTypeCollection.Inlays.Contains(tmp_Tooth.ReconstructionType))
                                        {
                                            // A cache object needs both the unsegmented scan part
                                            // and a top- or bottom-side inlay-neighbor scan part.
                                            // Teeth that lack either get no cache.
                                            ToothPart tmp_ScandataPart = tmp_Tooth.GetPartByType(ToothPartTypeCollection.Unsegmented);
                                            ToothPart tmp_SegmentedScandataPart = tmp_Tooth.GetPartByType(new ToothPartTypeCollection(ToothPartType.Scandata_InlayNeighbors_Topside, ToothPartType.Scandata_InlayNeighbors_Bottomside));
                                            if (tmp_ScandataPart == null || tmp_SegmentedScandataPart == null)
                                            {
                                                continue;
                                            }
                                            GetOrCreateSegmentedInlayCacheObject(tmp_Tooth, tmp_ScandataPart, tmp_SegmentedScandataPart);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Drawing is suppressed while the update machinery runs. With DoNotDraw,
                    // disposing the lock does not trigger a redraw unless the behaviour is
                    // switched below.
                    using (var tmp_HoldSceneDraw = Scene.GetSuppressDrawLock())
                    {
                        tmp_HoldSceneDraw.DisposeBehaviour = Viewer.SuppressDrawLock.OnDisposeBehaviour.DoNotDraw;
                        // Scene is set by now, so this nested call takes the light path: it marks
                        // every queued part as changed under the lock and sets m_ToDo one step
                        // past m_ToDoDone.
                        UpdateEverythingSoon(false);

                        clearRangeImagesOnNextUpdate = true;
                        // Each counter pair is reset so that the to-do value is 11 above done (0
                        // and 11). The tick handlers are then called directly, so their first pass
                        // runs now instead of waiting for a timer.
                        _jawUpdateDone = 0;
                        _jawUpdateToDo = _jawUpdateDone + 11;
                        _jawUpdateTimer_Tick(null, null);

                        m_ToDoDone = 0;
                        m_ToDo = m_ToDoDone + 11;
                        _Timer_Tick(null, null);

                        // If parts are still queued after the direct ticks, disposing the lock
                        // redraws the scene.
                        if (m_ToothPartsToDo != null && m_ToothPartsToDo.Keys.Count > 0)
                        {
                            tmp_HoldSceneDraw.DisposeBehaviour = Viewer.SuppressDrawLock.OnDisposeBehaviour.DrawAlways;
                        }

                        // These notifications fire while drawing is still suppressed. The return
                        // then disposes the draw lock and after it the busy holder.
                        InvokeTextureChanged();
                        InvokeOnEnabledDistabledStatusChangedIfRequired(false);
                        InvokeOnColorHealthyFlagsStatusChangedIfRequired(false);
                        InvokeOnConsideredToothPartListChanged(false);
                        return;
                    }
                }
            }
            else
            {
                // This is the light path, which only requeues work. The lock keeps the snapshot of
                // keys and the counter update together.
                lock (m_ToothPartsToDo)
                {
                    if (m_ToothPartsToDo != null)
                    {
                        // The keys are copied, so MarkAsChanged works on a snapshot and not on the
                        // live key collection.
                        var tmp_ChangedParts = new List<ToothPart>(m_ToothPartsToDo.Keys);
                        MarkAsChanged(tmp_ChangedParts, false);
                    }
                    clearRangeImagesOnNextUpdate = true;
                    // This sets pending work to exactly one step beyond what has been done.
                    m_ToDo = m_ToDoDone + 1;
                }
            }
        }

        #endregion

        /// <summary>
        /// Reacts to an articulator result. It turns on the debug image flag, queues a light
        /// update, and starts _Timer so its ticks process the queued parts.
        /// </summary>
        private void articulatorResultUpdateEvent(object sender, RoutedEventArgs e)
        {
            _debug_write_arti_images = true;
            UpdateEverythingSoon(false);
            _Timer.Start();
        }
    }

    public partial class IDistanceToAntagonists
    {
        /// <summary>
        /// Null means it has not been computed yet. A complete reset with a jaw assigns it.
        /// </summary>
        public bool? SolverenOrthoOrPreparationPlanningPartsExpected { get; set; } = null;

        /// <summary>
        /// Returns true when any of the four listed application modes is on, or when any part of
        /// the jaw has a type in the joined ortho-plan, virtual preparation and reduced virtual
        /// preparation collections. A null jaw gives false.
        /// </summary>
        public static bool SolverenOrthoOrPreparationPlanningPartsExpectedOrPossible(Jaw jaw)
        {
            if (jaw == null) return false;
            if (ApplicationSettings.OrthoMode || ApplicationSettings.OrthoModeAllowForRestorative
                || ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || ApplicationSettings.SolverenOrthoMode)
            {
                return true;
            }
            var tmp_ToothPartTypeList = ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan
                .Join(ToothPartTypeCollection.VirtualPreparations)
                .Join(ToothPartTypeCollection.VirtualPreparationReducedParts);

            if (jaw.AllParts.Any(part => tmp_ToothPartTypeList.Contains(part.PartType)))
            {
                return true;
            }
            return false;
        }
    

        public partial class DeformableAntagonistImage : IDisposable
        {
            /// <summary>
            /// This is set at the end of Dispose. It stops a second disposal and makes the
            /// mesh-change handler unsubscribe itself.
            /// </summary>
            private bool m_Disposed;
            /// <summary>
            /// Copied from the owner in the constructor, so later changes on the owner don't reach
            /// this instance. A null value reads as false.
            /// </summary>
            private bool? _GPUAccelerationEnabled;

            /// <summary>
            /// Pixel spacing of the range image in model units. At 0.025, one unit spans 40 pixels.
            /// </summary>
            private double DynamicRangeImageResolution = 0.025;
            /// <summary>
            /// Margin added to each box extent when the image is allocated. A box may also grow by
            /// up to this much before the image is reallocated.
            /// </summary>
            private double DynamicRangeImageForceRecreateSize = 5;
            /// <summary>
            /// Disposed and cleared after every re-render and on Dispose.
            /// </summary>
            private ViewerObject bo;

            /// <summary>
            /// Taken from the first tooth in the constructor. It is null for an empty tooth list.
            /// </summary>
            private bool? IsUpper;

            public bool IsDisposed => m_Disposed;

            /// <summary>
            /// The finalizer still runs later but returns at once, because m_Disposed is then true.
            /// </summary>
            public void Dispose()
            {
                Dispose(disposing: true);
            }
            /// <summary>
            /// Runs the same release steps as Dispose(true), because Dispose(bool) does not read
            /// its flag.
            /// </summary>
            ~DeformableAntagonistImage()
            {
                if (m_Disposed) return;
                Dispose(disposing: false);
            }
            /// <summary>
            /// Looks up each viewer object recorded at the last render through the range image's
            /// viewer and detaches the handler. It does nothing when no render is recorded or when
            /// ri or its viewer is gone. Removing with a new delegate instance works because C#
            /// delegate equality compares target and method.
            /// </summary>
            public void RemoveMeshChangedEventHandlers()
            {
                if (viewerObjectIDsDuringRangeImageRendering == null || ri == null) return;
                Viewer tmp_Viewer = ri.Viewer;
                if (tmp_Viewer == null) return;
                foreach (int tmp_ViewerObjectID in viewerObjectIDsDuringRangeImageRendering.Keys)
                {
                    ViewerObject tmp_Partner = tmp_Viewer.GetViewerObject(tmp_ViewerObjectID);
                    if (tmp_Partner != null)
                    {
                        tmp_Partner.OnMeshChanged -= new OnMeshChangedEvent(opposit_OnMeshChanged);
                    }
                }
            }

            /// <summary>
            /// Attached to every rendered part. After disposal it unsubscribes from the sender.
            /// Otherwise it marks this image's teeth as changed on the owner, so the next pass
            /// re-evaluates them. The change flags and sendLaterAgainPlease are not read.
            /// </summary>
            void opposit_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
            {
                if (m_Disposed)
                {
                    if (objThatChanged != null)
                    {
                        objThatChanged.OnMeshChanged -= new OnMeshChangedEvent(opposit_OnMeshChanged);
                    }
                    return;
                }
                if (Teeth != null && m_IDistanceToAntagonists != null && Teeth.Count > 0)
                {
                    m_IDistanceToAntagonists.MarkAsChanged(Teeth, true);
                }
            }

            /// <summary>
            /// Handlers are removed first because RemoveMeshChangedEventHandlers needs ri and the
            /// ID dictionary, and both are released right after. Emptying riBox leaves the cache
            /// state invalid.
            /// </summary>
            public virtual void Dispose(bool disposing)
            {
                if (m_Disposed) return;

                RemoveMeshChangedEventHandlers();
                if (ri != null)
                {
                    ri.Dispose();
                    ri = null;
                }
                if (_debugObject != null)
                {
                    _debugObject.Dispose();
                    _debugObject = null;
                }
                if (bo != null)
                {
                    bo.Dispose();
                    bo = null;
                }
                _teeth = null;
                viewerObjectIDsDuringRangeImageRendering = null;
                viewerObjectMatricesDuringRendering = null;
                riBox.MakeEmpty();
                m_Disposed = true;
            }

            /// <summary>
            /// In case of rendering a range image, while the openGl context is current to make the settings faster
            /// </summary>
            public bool GPUAccelerationEnabled => _GPUAccelerationEnabled.GetValueOrDefault(false);

            /// <param name="pDistanceToAntagonists">The Instance of the Object that creates the most internal components!</param>
            public DeformableAntagonistImage(IDistanceToAntagonists pDistanceToAntagonists, ToothList teeth)
            {
                // teeth must not be null, since its Count is read. The debug tooth numbers and
                // IsUpper come from the list only when it has at least one tooth.
                m_IDistanceToAntagonists = pDistanceToAntagonists;
                _GPUAccelerationEnabled = m_IDistanceToAntagonists.GPUAccelerationEnabled;
                _teeth = teeth;
                if (_teeth.Count > 0)
                {
                    _DebugToothNumbers = _teeth.ToothNumbersForFileNames(true);
                    IsUpper = _teeth[0].IsUpper;
                }
                else
                {
                    IsUpper = null;
                }
            }

            /// <summary>
            /// Returns ri, which is null before the first render, after a failed update and after
            /// disposal. A null instance also converts to null.
            /// </summary>
            public static implicit operator RangeImageObject(DeformableAntagonistImage ai)
            {
                if (ai != null)
                {
                    return ai.ri;
                }
                return null;
            }

            public RangeImageObject RangeImage => ri;

            public ToothList Teeth => _teeth;

            /// <summary>
            /// An empty riBox makes the next UpdateIfNecessary treat the cache as invalid and
            /// re-render unconditionally.
            /// </summary>
            public void MarkToForceUpdateIfNeccesary()
            {
                riBox = ABox3.EmptyBox;
            }

            private ToothList _teeth;
            private string _DebugToothNumbers;
            /// <summary>
            /// Maps each rendered part's viewer object ID to its change numbers at render time. A
            /// differing count, a missing ID or changed numbers trigger a re-render.
            /// </summary>
            private Dictionary<int, ViewerObjectChangeNumbers> viewerObjectIDsDuringRangeImageRendering;

            /// <summary>
            /// Only set in FastUpdateOnAntagonistMovement
            /// </summary>
            private Dictionary<int, KeyValuePair<Matrix4, Matrix4>> viewerObjectMatricesDuringRendering;

            private ViewerObject _debugObject;
            private RangeImageObject ri;
            /// <summary>
            /// The image matrix right after orientation and location were set at the last render.
            /// The fast path applies the articulator transform on top of it.
            /// </summary>
            private Matrix4 riBaseMatrix;
            /// <summary>
            /// The jaw transformation at the last render. It is refreshed only when the fast path
            /// was possible.
            /// </summary>
            private Matrix4 riJawTransformationMatrix;
            /// <summary>
            /// Union of the part boxes at the last render. Empty means there is no valid cache.
            /// </summary>
            private ABox3 riBox;
            /// <summary>
            /// The part box at the time ri was allocated. Later boxes are compared against it plus
            /// the margin to decide on reallocation.
            /// </summary>
            private ABox3 riBoxOnAlloc;
            public IDistanceToAntagonists m_IDistanceToAntagonists;

            /// <returns>True on an update - false if not neccessary</returns>
            public bool? UpdateIfNecessary()
            {
                // Null means nothing can be rendered, as opposed to false for a valid cache that
                // needed no update.
                if (Teeth == null || Teeth.Count == 0)
                {
                    return null;
                }
                // Parts come from the static overload, and the occlusal axis comes from the first
                // tooth. No parts or an unusable axis releases everything from the last render and
                // returns null.
                List<ToothPart> tmp_ToothParts = GetNecessaryToothParts();
                Vec3 tmp_Axis = Teeth[0].AxisOcclusal;
                if (tmp_ToothParts == null || tmp_ToothParts.Count == 0 || tmp_Axis.isNaN_Or_Infinity || tmp_Axis.isZeroVector)
                {
                    #region tmp_ToothParts == null or empty or occlusal - axis nonsense
                    RemoveMeshChangedEventHandlers();
                    viewerObjectIDsDuringRangeImageRendering = null;
                    viewerObjectMatricesDuringRendering = null;
                    if (ri != null)
                    {
                        ri.Dispose();
                        ri = null;
                    }
                    if (_debugObject != null)
                    {
                        _debugObject.Dispose();
                        _debugObject = null;
                    }
                    return null;
                    #endregion
                }
                ABox3? tmp_LargestBox = EstimateLargestToothBox(Teeth);
                ABox3 tmp_Box = tmp_LargestBox.Value;

                #region Determine if Update is neccessary
                bool tmp_UpdateNecessary = false;
                Scene tmp_Scene = null;
                // The fast path, which moves the cached image instead of re-rendering it, needs
                // all three settings.
                bool tmp_FastDeformableAntagonistUpdatePossible
                    = ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement
                    && ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages
                    && ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesAlsoForToothParts
                ;
                // The first part's jaw transformation is the reference that every other part and
                // the cached image are compared against.
                Matrix4 tmp_CurrentJawMatrix = tmp_ToothParts[0].CurrentJawTransformation;
                if (tmp_FastDeformableAntagonistUpdatePossible)
                {
                    if (tmp_CurrentJawMatrix.isNaN_Or_Infinity || tmp_CurrentJawMatrix.isZero)
                    {
                        tmp_FastDeformableAntagonistUpdatePossible = false;
                    }
                    else
                    {
                        // Every part's MatrixToWorld must match the jaw matrix within single
                        // precision, meaning the part moved only with the jaw. From the third part
                        // on, its own CurrentJawTransformation is also compared, and the first
                        // mismatch ends the loop.
                        for (int idx = 0; idx < tmp_ToothParts.Count; idx++)
                        {
                            var tmp_ToothPart = tmp_ToothParts[idx];
                            var tmp_Matrix2 = tmp_ToothPart.MatrixToWorld;
                            {
                                if (!tmp_Matrix2.isAlmostEqual_SinglePrecision(tmp_CurrentJawMatrix))
                                {
                                    tmp_FastDeformableAntagonistUpdatePossible = false;
                                }
                                if (idx > 1)
                                {
                                    tmp_Matrix2 = tmp_ToothParts[idx].CurrentJawTransformation;
                                    if (!tmp_Matrix2.isAlmostEqual_SinglePrecision(tmp_CurrentJawMatrix))
                                    {
                                        tmp_FastDeformableAntagonistUpdatePossible = false;
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
                // These cases have no usable cache: no render was recorded, the part count
                // changed, or riBox was emptied.
                if (
                   viewerObjectIDsDuringRangeImageRendering == null
                   || viewerObjectIDsDuringRangeImageRendering.Count != tmp_ToothParts.Count
                   || riBox.IsEmpty
                )
                {
                    tmp_UpdateNecessary = true; //is an errornous case - we cannot use the cached version
                }
                else
                {
                    if (!tmp_FastDeformableAntagonistUpdatePossible)
                    {
#region force to update after an movement of the opposit tooth
                        // Without the fast path, any difference in change numbers, transform
                        // changes included, forces a re-render. The scene is taken from the first
                        // changed part.
                        foreach (ToothPart tmp_Part in tmp_ToothParts)
                        {
                            if (!viewerObjectIDsDuringRangeImageRendering.ContainsKey(tmp_Part.ViewerObjectID)
                                || viewerObjectIDsDuringRangeImageRendering[tmp_Part.ViewerObjectID] != tmp_Part.ViewerObjectChangeNumbers
                                )
                            {
                                if (tmp_Scene == null)
                                {
                                    tmp_Scene = tmp_Part.Scene;
                                }
                                tmp_UpdateNecessary = true;
                                break;
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // With the fast path, a part missing from the record forces a re-render,
                        // and identical change numbers need nothing.
                        foreach (ToothPart tmp_Part in tmp_ToothParts)
                        {
                            ViewerObjectChangeNumbers tmp_OldViewerObjectChangeNumbers;
                            if (!viewerObjectIDsDuringRangeImageRendering.TryGetValue(tmp_Part.ViewerObjectID, out tmp_OldViewerObjectChangeNumbers))
                            {
                                tmp_UpdateNecessary = true;
                                break;
                            }
                            else
                            {
                                var tmp_NewViewerObjectChangeNumbers = tmp_Part.ViewerObjectChangeNumbers;

                                if (tmp_OldViewerObjectChangeNumbers.NoChangeDetected(tmp_NewViewerObjectChangeNumbers))
                                {
                                }
                                else
                                {
                                    #region "only" the viewerobject setting changed - check if the matrix of the object is what it was at all
                                    KeyValuePair<Matrix4, Matrix4> tmp_OldMatrices;
                                    // If only matrix-related numbers differ and old matrices
                                    // exist, the checks below run in order. A part that no longer
                                    // follows the jaw forces a re-render, and an unchanged matrix
                                    // is skipped. Otherwise the relative transform, new times old
                                    // inverse, is kept only if it tilts the Z axis by no more than
                                    // the maximum angle.
                                    if (
                                        viewerObjectMatricesDuringRendering != null
                                        && tmp_OldViewerObjectChangeNumbers.NoChangeDetectedIgnoreMatrix(tmp_NewViewerObjectChangeNumbers)
                                        && viewerObjectMatricesDuringRendering.TryGetValue(tmp_Part.ViewerObjectID, out tmp_OldMatrices)
                                        )
                                    {
                                        var tmp_MatrixToWorld = tmp_Part.MatrixToWorld;
                                        if (!tmp_MatrixToWorld.isAlmostEqual_SinglePrecision(tmp_CurrentJawMatrix))
                                        {
                                            tmp_UpdateNecessary = true;
                                            break;
                                        }
                                        var tmp_OldMatrix = tmp_OldMatrices.Key;
                                        if (tmp_OldMatrix.isAlmostEqual_SinglePrecision(tmp_Part.MatrixToWorld))
                                        {
                                            continue;
                                        }
                                        Matrix4 tmp_TransformationDifference = tmp_Part.MatrixToWorld * tmp_OldMatrix.Inverse();
                                        if (tmp_TransformationDifference.isNaN_Or_Infinity || tmp_TransformationDifference.isZero || tmp_TransformationDifference.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                                        {
                                            continue;
                                        }
                                        // The inner angle in radians is converted to degrees, so
                                        // 0.1 rad gives about 5.73°. A pure translation or a
                                        // rotation about Z leaves the Z axis in place, gives 0°,
                                        // and keeps the cache.
                                        if (!(tmp_TransformationDifference.MultDirMatrix(Vec3.AxisZ).CalculateInnerAngle(Vec3.AxisZ) * 180 / Math.PI >
                                            ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle))
                                        {
                                            continue;
                                        }
                                        tmp_UpdateNecessary = true;
                                        break;
                                    }
                                    else
                                    {
                                        // Other changes, such as mesh data, force a re-render.
                                        tmp_UpdateNecessary = true;
                                        break;
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                }
                // When the cache stays valid on the fast path, the image is moved instead of
                // re-rendered. The articulator transform is the old jaw matrix inverted times the
                // current one. If that tilts Z beyond the limit, a re-render is requested instead.
                if (ri != null && !tmp_UpdateNecessary && tmp_FastDeformableAntagonistUpdatePossible)
                {
                    Matrix4 tmp_FromArticulatedToAfterArticulationTransformation = riJawTransformationMatrix;
                    Matrix4 tmp_FromArticulatedToOriginalTransformation = tmp_CurrentJawMatrix;
                    Matrix4 tmp_FromRIBoxToOriginalRIBoxTransformation = riBaseMatrix;
                    Matrix4 tmp_ArticulatorTransformation = Matrix4.Identity;
                    if (!tmp_FromArticulatedToAfterArticulationTransformation.isAlmostEqual_SinglePrecision(tmp_FromArticulatedToOriginalTransformation))
                    {
                        tmp_ArticulatorTransformation = tmp_FromArticulatedToAfterArticulationTransformation.Inverse()
                            *
                            tmp_FromArticulatedToOriginalTransformation;
                        if (!(tmp_ArticulatorTransformation.isNaN_Or_Infinity
                            || tmp_ArticulatorTransformation.isZero
                            || tmp_ArticulatorTransformation.isAlmostEqual_SinglePrecision(Matrix4.Identity)
                            ))
                        {
                            if (tmp_ArticulatorTransformation.MultDirMatrix(Vec3.AxisZ).CalculateInnerAngle(Vec3.AxisZ) * 180 / Math.PI >
                                ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle)
                            {
                                tmp_UpdateNecessary = true;
                            }
                        }
                    }
                    // The matrix is applied even when the tilt check has just requested a
                    // re-render. That re-render resets the matrix to identity or allocates a new
                    // image before positioning.
                    if (tmp_FastDeformableAntagonistUpdatePossible)
                    {
                        var tmp_Matrix = tmp_FromRIBoxToOriginalRIBoxTransformation * tmp_ArticulatorTransformation;

                        var tmp_riMatrixToWorld = ri.MatrixToWorld;
                        // The image matrix is assigned only when it differs within single
                        // precision.
                        if (!tmp_riMatrixToWorld.isAlmostEqual_SinglePrecision(tmp_Matrix))
                        {
                            ri.MatrixToWorld = tmp_Matrix;
                        }
                    }
                }
                #endregion
                if (tmp_UpdateNecessary)
                {
                    bool tmp_DebugMode = ApplicationSettings.DistanceToAntagonistDebugMode;

                    using (var tmp_BenchmarkToken = new BenchmarkToken("IDistanceToAntagomist.UpdateIfNecessary for teeth " + _DebugToothNumbers))
                    {
                        if (tmp_Scene == null)
                        {
                            tmp_Scene = tmp_ToothParts[0].Scene;
                        }

                        // The render box is the union of the bounding boxes of all the parts.
                        ABox3 tmp_Box2 = ABox3.EmptyBox;
                        foreach (var tmp_ToothPart in tmp_ToothParts)
                        {
                            {
                                tmp_Box2.ExtendBy(tmp_ToothPart.BoundingBox);
                            }
                        }
                        // Pixel counts include the margin. For example, an x extent of 12 gives
                        // (12 + 5) / 0.025 + 1 = 681, which is truncated to int at allocation.
                        double tmp_XLength = (tmp_Box2.Extends.x + DynamicRangeImageForceRecreateSize) / DynamicRangeImageResolution + 1;
                        double tmp_YLength = (tmp_Box2.Extends.y + DynamicRangeImageForceRecreateSize) / DynamicRangeImageResolution + 1;

                        if (ri != null)
                        {
                            // The image is reallocated when it was disposed or when any extent
                            // exceeds its allocation extent plus the margin. With an allocated x
                            // extent of 12, reallocation starts once x goes above 17.
                            if (ri.IsDisposedViewerObject
                                || tmp_Box2.Extends.x > riBoxOnAlloc.Extends.x + DynamicRangeImageForceRecreateSize
                                || tmp_Box2.Extends.y > riBoxOnAlloc.Extends.y + DynamicRangeImageForceRecreateSize
                                || tmp_Box2.Extends.z > riBoxOnAlloc.Extends.z + DynamicRangeImageForceRecreateSize
                                )
                            {
                                ri.Dispose();
                                ri = null;
                            }
                        }
                        if (_debugObject != null)
                        {
                            _debugObject.Dispose();
                            _debugObject = null;
                        }
                        // A new image is sized extent plus margin in x and y, records its
                        // allocation box, has serialization turned off, and is configured for GPU
                        // mode once. A reused image is reset to identity and cleared.
                        if (ri == null)
                        {
                            ri = new RangeImageObject(tmp_Scene, tmp_Box2.Extends.x + DynamicRangeImageForceRecreateSize, tmp_Box2.Extends.y + DynamicRangeImageForceRecreateSize, (int)tmp_XLength, (int)tmp_YLength);
                            riBoxOnAlloc = tmp_Box2;
                            ri.SerializationDisabled = true;
                            IDistanceToAntagonists.ConfigureRangeImageGPUMode(ri, GPUAccelerationEnabled);
                        }
                        else
                        {
                            ri.MatrixToWorld = Matrix4.Identity;
                            ri.Clear();
                        }

                        // When the occlusal axis points toward negative z, the image matrix is
                        // composed with the rotation that takes Z to -Z.
                        if (tmp_Axis.z < 0)
                        {
                            ri.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ);
                        }
                        ri.Location = tmp_Box2.Center;

                        // Captured after orientation and location are set, and before any
                        // articulator transform, so the fast path can rebuild the matrix from it.
                        riBaseMatrix = ri.MatrixToWorld;
                        if (tmp_FastDeformableAntagonistUpdatePossible)
                        {
                            riJawTransformationMatrix = tmp_CurrentJawMatrix;
                        }
                        viewerObjectIDsDuringRangeImageRendering = new Dictionary<int, ViewerObjectChangeNumbers>();

                        // The matrix record exists only for fast-path renders. Otherwise the old
                        // dictionary is cleared but kept.
                        if (tmp_FastDeformableAntagonistUpdatePossible)
                        {
                            viewerObjectMatricesDuringRendering = new Dictionary<int, KeyValuePair<Matrix4, Matrix4>>();
                        }
                        else
                        {
                            if (viewerObjectMatricesDuringRendering != null)
                            {
                                viewerObjectMatricesDuringRendering.Clear();
                            }
                        }

                        // Parts are rendered one at a time when the CPU renderer allows at most
                        // one thread per deformable image, or when there is at most one part.
                        // Otherwise a single RenderModels call renders them all, with one thread
                        // on GPU.
                        if ((!GPUAccelerationEnabled && ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModelPerDeformable <= 1 )
                            || tmp_ToothParts.Count <= 1)
                        {
                            foreach (ToothPart tmp_Part in tmp_ToothParts)
                            {
                                // Change numbers are read before rendering, so if a part changes
                                // during rendering the recorded numbers are older than its state,
                                // which triggers another render.
                                ViewerObjectChangeNumbers tmp_ViewerObjectChangeNumber = tmp_Part.ViewerObjectChangeNumbers;
                                if (tmp_DebugMode)
                                {
                                    Console.WriteLine("UpdateIfNecessary rendering " + tmp_Part.Name + " for tooth " + _DebugToothNumbers);
                                }

                                // A thread count is passed only for CPU rendering with more than
                                // one thread allowed per model.
                                if (ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel <= 1 || GPUAccelerationEnabled)
                                {
                                    ri.RenderModel(tmp_Part);
                                }
                                else
                                {
                                    ri.RenderModel(tmp_Part, null, 0, 0, ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                                }
                                // The handler is added only if it is not already attached, so
                                // repeated renders don't stack subscriptions.
                                tmp_Part.OnMeshChangedAddEventHandlerIfNotExists(opposit_OnMeshChanged);
                                viewerObjectIDsDuringRangeImageRendering[tmp_Part.ViewerObjectID] = tmp_ViewerObjectChangeNumber;
                                if (tmp_FastDeformableAntagonistUpdatePossible)
                                {
                                    viewerObjectMatricesDuringRendering[tmp_Part.ViewerObjectID] =
                                        new KeyValuePair<Matrix4, Matrix4>(tmp_Part.MatrixToWorld, tmp_CurrentJawMatrix);
                                }
                            }
                        }
                        else
                        {
                            foreach (ToothPart tmp_Part in tmp_ToothParts)
                            {
                                ViewerObjectChangeNumbers tmp_ViewerObjectChangeNumber = tmp_Part.ViewerObjectChangeNumbers;
                                if (tmp_DebugMode)
                                {
                                    Console.WriteLine("UpdateIfNecessary rendering " + tmp_Part.Name + " for tooth " + _DebugToothNumbers);
                                }
                                // In this branch the bookkeeping for all parts is done before the
                                // single combined render call below.
                                tmp_Part.OnMeshChangedAddEventHandlerIfNotExists(opposit_OnMeshChanged);
                                viewerObjectIDsDuringRangeImageRendering[tmp_Part.ViewerObjectID] = tmp_ViewerObjectChangeNumber;
                                if (tmp_FastDeformableAntagonistUpdatePossible)
                                {
                                    viewerObjectMatricesDuringRendering[tmp_Part.ViewerObjectID] =
                                        new KeyValuePair<Matrix4, Matrix4>(tmp_Part.MatrixToWorld, tmp_CurrentJawMatrix);
                                }
                            }
                            ri.RenderModels(tmp_ToothParts.ToList<ViewerObject>(), null, 0, 0, GPUAccelerationEnabled ? 1 : ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                        }

                        // The debug mesh is built only when the setting is on and
                        // BuildInfo.BuildNumberDay is 0. Exceptions from triangulation are
                        // swallowed, so the update still completes. Its color comes from the first
                        // tooth's number.
                        if (ApplicationSettings.DistanceToAntagonist_DebugShowDeformableAntagonistCache && BuildInfo.BuildNumberDay == 0)
                        {
                            if (_debugObject != null)
                            {
                                _debugObject.Dispose();
                                _debugObject = null;
                            }
                            try
                            {
                                _debugObject = ri.Triangulate(false);
                                if (_debugObject != null)
                                {
                                    _debugObject.IsAddedToViewer = true;
                                    _debugObject.Visible = true;
                                    _debugObject.VisibilityGroupName = "DistanceToAntagonistDeformableCache\\" + DebugToothNumbers + "_" + _debugObject.ViewerObjectID.ToString() + "$";
                                    _debugObject.SetColorDiffuseAndSpecular(DentalBaseNatives.FalseColorHSL((double)_teeth[0].ToothNumber, 10, 50));
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Debug mode also writes the combined image as a PGM file named after the
                        // tooth numbers.
                        if (ApplicationSettings.DistanceToAntagonistDebugMode)
                        {
                            ri.SaveToDebugFilePGM(@"c:\temp\distance_to_antagonist_combined_" + DebugToothNumbers + ".pgm", true);
                        }

                        // Recording riBox marks the cache valid for the next call. The image's
                        // transformation time and number are then updated.
                        riBox = tmp_Box2;
                        if (ri != null)
                        {
                            ri.UpdateLastTransformationChangedTimeAndNumber();
                        }

                        if (bo != null)
                        {
                            bo.Dispose();
                            bo = null;
                        }
                    }
                    // True means a re-render happened. False means the cached image was kept,
                    // after being moved if needed.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            /// <summary>
            /// Delegates to the static overload with this instance's teeth.
            /// </summary>
            public List<ToothPart> GetNecessaryToothParts()
            {
                return GetNecessaryToothParts(Teeth);
            }

            /// <summary>
            /// Returns null for a null tooth, an unusable occlusal axis, or no usable parts. The
            /// first pass skips mill-test, scaling-area and bite-splint parts as well as both
            /// ignore lists. It counts a part only if it belongs to one tooth, or if it is a
            /// deformable type other than lamina or fissure.
            /// </summary>
            static ABox3? EstimateLargestToothBox(Tooth ForThisTooth)
            {
                if (ForThisTooth == null)
                {
                    return null;
                }
                Vec3 tmp_Axis = ForThisTooth.AxisOcclusal;
                if (tmp_Axis.isNaN_Or_Infinity || tmp_Axis.isZeroVector)
                {
                    return null;
                }
                ABox3 tmp_Box = ABox3.EmptyBox;
                foreach (ToothPart tmp_PartBlowUp in ForThisTooth.Parts)
                {
                    if (!(
                        tmp_PartBlowUp.PartType == ToothPartType.MeshForTemperoMillTestingPurposes
                        || tmp_PartBlowUp.PartType == ToothPartType.ScalingArea
                        || tmp_PartBlowUp.PartType == ToothPartType.BiteSplint)
                        )
                    {
                        if (AlwaysIgnoreParts.Contains(tmp_PartBlowUp.PartType))
                        {
                            continue;
                        }
                        if (NonDeformableToothPartTypesInStaticImages.Contains(tmp_PartBlowUp.PartType))
                        {
                            continue;
                        }

                        //a. no merged tooth part
                        //or
                        //b.a) A really deformable tooth part (and not the lamina or the fissure)

                        if (tmp_PartBlowUp.Teeth.Count == 1
                            || (
                                IDistanceToAntagonists.DeformableToothParts.Contains(tmp_PartBlowUp.PartType)
                                && tmp_PartBlowUp.PartType != ToothPartType.Lamina
                                && tmp_PartBlowUp.PartType != ToothPartType.Fissure_Bottom
                                && tmp_PartBlowUp.PartType != ToothPartType.Fissure_Top
                                && tmp_PartBlowUp.PartType != ToothPartType.Fissure_Bottom_VirtualMerge
                                )
                            )
                        {
                            tmp_Box.ExtendBy(tmp_PartBlowUp.BoundingBox);
                        }
                    }
                }
                // The fallback pass applies only the two ignore lists, so the three types skipped
                // above count here.
                if (tmp_Box.IsEmpty)
                {
                    //There can be cases e.g. the Schiene where its only the BiteSplint - left over!?
                    foreach (ToothPart tmp_PartBlowUp in ForThisTooth.Parts)
                    {
                        {
                            if (AlwaysIgnoreParts.Contains(tmp_PartBlowUp.PartType))
                            {
                                continue;
                            }
                            if (NonDeformableToothPartTypesInStaticImages.Contains(tmp_PartBlowUp.PartType))
                            {
                                continue;
                            }
                            tmp_Box.ExtendBy(tmp_PartBlowUp.BoundingBox);
                        }
                    }
                }
                if (tmp_Box.IsEmpty)
                {
                    return null;
                }
                // The combined box is enlarged by GetExtendedAxisLengthOffset with a value of 5
                // before it is returned.
                double tmp_DisplayPercentage = 5;

                return tmp_Box.GetExtendedAxisLengthOffset(tmp_DisplayPercentage);
            }
        }
    }
}
