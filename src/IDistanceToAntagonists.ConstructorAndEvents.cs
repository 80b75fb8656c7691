/*
 * Links a distance-to-antagonist colouring to one jaw and its scene, and turns jaw, part, scene,
 * undo/redo, render and jaw-movement events into "changed" marks and timed rebuilds that later
 * recolour tooth parts. The constructor subscribes to these events, clamps the threading settings
 * and schedules a first full update. Teeth of the parts being coloured are grouped into connected,
 * jaw-sorted tooth lists, and every deformable antagonist image is dropped whenever that grouping
 * changes. Visibility changes collect pending teeth that a 250 ms timer flushes in one batch, and
 * part changes are merged by a 500 ms timer that compares a to-do counter with a done counter. The
 * dictionary of parts to colour is both shared state and the lock that guards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;

using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using System.Runtime.CompilerServices;
using static DentalData.IDistanceToAntagonistVisualizationMode;



namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        #region members

        #region private members
        /// <summary>
        /// Only four modes have an entry here; looking up any other mode finds no key.
        /// </summary>
        public Dictionary<DentalData.IDistanceToAntagonistVisualizationMode, bool> UseSignedDistanceInMode = new Dictionary<IDistanceToAntagonistVisualizationMode, bool>() {
            {IDistanceToAntagonistVisualizationMode.ThicknessOfTwoObjects_4224, true },
            {IDistanceToAntagonistVisualizationMode.RangeMinMax_Light, false },
            {IDistanceToAntagonistVisualizationMode.ThicknessOfResinLayer_Articulator, true },
            {IDistanceToAntagonistVisualizationMode.ShapeDifferences, true },
        };
        public bool? _ModeReducedPartsVisualizeOnShrinkedParts = DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizeReductionAllowedAlsoVisualizeOnReducedParts;


        /// <summary>
        /// Maps a coloured part to further viewer objects whose mesh changes must also mark that
        /// part as changed; both mesh handlers read it under its own lock.
        /// </summary>
        Dictionary<ToothPart, List<ViewerObject>> _additionalPartsToRespectOnMeshChanging = new Dictionary<ToothPart, List<ViewerObject>>();

        /// <summary>
        /// Keyed by tooth number; the freeform handler looks entries up with a tooth's
        /// ToothNumberInAntagonistJaw, and an entry may hold null.
        /// </summary>
        Dictionary<int, DeformableAntagonistImage> m_DeformableAntagonistImagesForToothNumbers = new Dictionary<int, DeformableAntagonistImage>();
        HashSet<int> m_GetAntagonistImagesForToothNumberInProgress = new HashSet<int>();

        Dictionary<int, Matrix4> m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixUpperJaw = new Dictionary<int, Matrix4>();
        Dictionary<int, Matrix4> m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixLowerJaw = new Dictionary<int, Matrix4>();
        Dictionary<int, ViewerObjectChangeNumbers> m_NonDeformableAntagonistImageViewerObjectChangeNumbers = new Dictionary<int, ViewerObjectChangeNumbers>();
        double NonDeformableRangeImageResolution = 0.025;
        double NonDeformableRangeImageForceRecreateSize = 5;

        Dictionary<int, SegmentedInlayCacheEntry> m_SegmentedInlayCaches = new Dictionary<int, SegmentedInlayCacheEntry>();
        List<Tooth> m_SegmentedInlayToothCandidates = new List<Tooth>();

        /// <summary>
        /// The free-mode range starts at the lower slider's minimum and the upper slider's maximum
        /// from the application settings.
        /// </summary>
        Tuple<double, double> _freeModeRange = Tuple.Create(
                    DentalData.Config.ApplicationSettings.DistanceToAntagonistFreeLowerInitialSliderState.MinSlider,
                    DentalData.Config.ApplicationSettings.DistanceToAntagonistFreeUpperInitialSliderState.MaxSlider);
        public Dictionary<ArticulatorMovementType, bool> ArticulatorMovementTypesEnabled = new Dictionary<ArticulatorMovementType, bool>();

        int m_ToDoDone = -1;

        /// <summary>
        /// Parts currently coloured, each with its to-do info; the dictionary is also the lock
        /// object for every read of its keys in this class.
        /// </summary>
        Dictionary<DentalData.ToothPart, ToothPartToDoInfo> m_ToothPartsToDo = new Dictionary<ToothPart, ToothPartToDoInfo>();
        /// <summary>
        /// Tooth to tooth-group map built by
        /// UpdateDeformableAntagonistImageToothListInformationIfRequired; every tooth of a group
        /// maps to the same list instance.
        /// </summary>
        Dictionary<Tooth, ToothList> m_DeformableAntagonistImageToothListInformation = new Dictionary<Tooth, ToothList>();


        Color TooFarAboveColor = Color.FromArgb(255, 255, 0, 255);

        /// <summary>
        /// Teeth queued by m_Jaw_OnToothChanged for the visibility timer; the set is its own lock
        /// and is drained by _updateTimerOnVisibilityChanged_Tick.
        /// </summary>
        HashSet<Tooth> _part_OnVisibilityChangedPendingTeeth = new HashSet<Tooth>();
        TextureModeBackup _textureModeBackup = new TextureModeBackup();

        double m_MinValue = -10;
        double m_MaxValue = 10;
        Vec3 _userNormal = new Vec3(0, 0, 1);
        IDistanceToAntagonistVisualizationMode m_VisualizationMode = IDistanceToAntagonistVisualizationMode.Standard;

        public bool _debug_write_arti_images = true;
        bool m_VisualizeDistanceToNeighbors = true;
        bool m_VisualizeDistanceToAntagonists = true;

        /// <summary>
        /// NaN means no false-colour update has been timed yet, and while it is NaN
        /// CheckIfUpdateShouldBePostponedDueToFPSSituation never postpones.
        /// </summary>
        double lastUpdateFalseColorMilliSeconds = double.NaN;
        /// <summary>
        /// Time of the last call that CheckIfUpdateShouldBePostponedDueToFPSSituation let through;
        /// calls it postpones leave it unchanged.
        /// </summary>
        DateTime _CheckIfUpdateShouldBePostponedDueToFPSSituation_LastCalledDuringSceneDrawAfterFreeformEvent = DateTime.MinValue;
        DateTime last_updateFalseColors_of_at_least_pending = DateTime.MinValue;
        InterlockedInteger _updateFalseColorsReentrantCrashProtection = (InterlockedInteger)0;
        #endregion

        #region constructor
        /// <summary>
        /// The order matters: jaw events and part visibility handlers are hooked before the first
        /// update is scheduled, and the visibility timer is created last; m_Jaw_OnToothChanged
        /// checks that timer for null, so an event arriving earlier only marks changes and queues
        /// nothing.
        /// </summary>
        public IDistanceToAntagonists(Jaw jaw, bool IgnoreEvents)
        {
            NonDeformableToothPartTypesInStaticImages = _NonDeformableToothPartTypesInStaticImages_For_IntersectionsOnlyAndProximity;
            m_Jaw = jaw;
            Scene = null;
            this.IgnoreEvents = IgnoreEvents;

            ErrorReporting.AddSessionEvent("IDistanceToAntagonistsCreated");

            m_Jaw.OnArticulatorResultChanged += new ArticulatorChangedEventHandler(m_Jaw_OnArticulatorResultChanged);
            m_Jaw.OnToothPartChanged += new ToothPartChangedEventHandler(m_Jaw_OnToothChanged);
            // The treatment-plan handler is attached when the setting is true or unset, and is
            // left off only when it is explicitly false.
            if (DentalData.Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode.GetValueOrDefault(true))
            {
                m_Jaw.OnTreatmentPlanOptionsChanged += new TreatmentPlanOptionsChangedEventHandler(M_Jaw_OnTreatmentPlanOptionsChanged);
            }

            // Besides hooking the handlers, this records that the jaw-wide attach happened, which
            // m_Jaw_OnToothChanged checks before it re-hooks a part that becomes visible.
            AttachOrDetachVisibilityChangedEventForAllPartsInJaw(true);

            ActiveDistanceToAntagonists = this;

            UpdateEverythingSoon(true);
            // Runs the change-check timer handler once directly, with null sender and arguments,
            // instead of waiting for its first tick.
            updateByTimer_CheckChanged(null, null);
            InitTimerOnVisibilityChanged();

            // These are static events, so each handler is removed before it is added; this keeps a
            // single subscription of this instance's handler even if the same pairing is made
            // again.
            UndoRedoControlInformation.OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime -= new UndoRedoActionEventHandler(UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime);
            UndoRedoControlInformation.OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime += new UndoRedoActionEventHandler(UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime);

            RenderEffectProvider.OnRenderEffectProviderTemporaryDisabled -= new RenderEffectProviderTemporaryDisabledEventHandler(RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled);
            RenderEffectProvider.OnRenderEffectProviderTemporaryDisabled += new RenderEffectProviderTemporaryDisabledEventHandler(RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled);

            IJawMovementControl.JawMovementControlLaunchedOrFinishedEvent -= new IJawMovementControl.JawMovementControlLaunchedOrFinishedEventHandler(IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent);
            IJawMovementControl.JawMovementControlLaunchedOrFinishedEvent += new IJawMovementControl.JawMovementControlLaunchedOrFinishedEventHandler(IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent);

            IJawMovementControl.ApplyJawMovementStepEvent -= new IJawMovementControl.ApplyJawMovementStepEventHandler(IJawMovementControl_ApplyJawMovementStepEvent);
            IJawMovementControl.ApplyJawMovementStepEvent += new IJawMovementControl.ApplyJawMovementStepEventHandler(IJawMovementControl_ApplyJawMovementStepEvent);

            // Caps the render thread count in the global settings: NoMultiThreading forces 1;
            // otherwise a CPU limit below the setting wins, e.g. a setting of 8 with a limit of 4
            // becomes 4. Settings of 1 or less are left as they are.
            if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel > 1)
            {
                if (DentalData.Config.ApplicationSettings.NoMultiThreading)
                {
                    DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel = 1;
                }
                else if (DentalData.Config.ApplicationSettings.MultiThreadingLimitCPUCount.HasValue && DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel > DentalData.Config.ApplicationSettings.MultiThreadingLimitCPUCount.Value)
                {
                    DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel = DentalData.Config.ApplicationSettings.MultiThreadingLimitCPUCount.Value;
                }
            }

            // The per-deformable thread count never exceeds the overall one, e.g. 4 per deformable
            // with an overall count of 1 after NoMultiThreading becomes 1.
            DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModelPerDeformable = Math.Min(DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModelPerDeformable, DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);

            if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMultithreadedUpdate)
            {
                // An unset CPU limit counts as 2, so the multithreaded update is turned off only
                // by NoMultiThreading or by an explicit limit of 0 or 1.
                if (DentalData.Config.ApplicationSettings.NoMultiThreading || DentalData.Config.ApplicationSettings.MultiThreadingLimitCPUCount.GetValueOrDefault(2) < 2)
                {
                    DentalData.Config.ApplicationSettings.DistanceToAntagonistMultithreadedUpdate = false;
                }
            }

            InvokeDistanceToAntagonistsModeChanged();
        }
        #endregion

        #region deformable antagonist image tooth lists
        private bool? UpdateDeformableAntagonistImageToothListInformationIfRequired(bool forceUpdate = false)
        {
            // Returns null when there is nothing to group, events are ignored, the mode has no
            // deformable images, or no rebuild is due; true when the grouping changed and all
            // deformable images were destroyed; false when it came out equal. This first check
            // runs without the lock and is repeated under it.
            if ((m_ToothPartsToDo == null) || (m_ToothPartsToDo.Count == 0) || IgnoreEvents)
            {
                return null;
            }

            // The non-short-circuit OR means the groups are rebuilt only when they are flagged
            // dirty or the caller forces it.
            if (!(m_DeformableAntagonistImageToothListInformationDirty.GetValueOrDefault(false) | forceUpdate))
            {
                return null;
            }

            Dictionary<Tooth, ToothList> newDict = new Dictionary<Tooth, ToothList>();
            List<ToothList> toothLists = new List<ToothList>();

            lock (m_ToothPartsToDo)
            {
                if ((m_ToothPartsToDo == null) || (m_ToothPartsToDo.Count == 0))
                {
                    return null;
                }

                // In a mode without deformable images the map is emptied and the dirty flag stays
                // set, so the groups are rebuilt as soon as a deformable mode is active again.
                if (!ModeUsesDeformableAntagonistImage)
                {
                    if (m_DeformableAntagonistImageToothListInformation.Count > 0)
                    {
                        m_DeformableAntagonistImageToothListInformation = newDict;
                    }
                    m_DeformableAntagonistImageToothListInformationDirty = true;
                    return null;
                }

                // Each part starts one list made of its own teeth; parts without teeth add
                // nothing.
                foreach (ToothPart part in m_ToothPartsToDo.Keys)
                {
                    ToothList partTeeth = new ToothList(part.Teeth);
                    if (partTeeth.Count != 0)
                    {
                        toothLists.Add(partTeeth);
                    }
                }

                // When everything is moved at once, one list of all upper teeth and one of all
                // lower teeth are added, so the merge below joins every part list of a jaw into
                // one group.
                if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMoveRotateAllHandling && (SceneFreeformMoveAllSimultanouslyMode == true))
                {
                    ToothList upperTeeth = new ToothList();
                    ToothList lowerTeeth = new ToothList();

                    foreach (ToothList toothList in toothLists)
                    {
                        foreach (Tooth tooth in toothList)
                        {
                            if ((tooth.IsUpper == true) && !upperTeeth.Contains(tooth))
                            {
                                upperTeeth.Add(tooth);
                            }
                            else if ((tooth.IsLower == true) && !lowerTeeth.Contains(tooth))
                            {
                                lowerTeeth.Add(tooth);
                            }
                        }
                    }

                    if (upperTeeth.Count > 0)
                    {
                        toothLists.Add(upperTeeth);
                    }

                    if (lowerTeeth.Count > 0)
                    {
                        toothLists.Add(lowerTeeth);
                    }
                }
            }

            if (toothLists.Count == 0)
            {
                return null;
            }

            if (toothLists.Count == 1)
            {
                // A single list needs no merge; it is only sorted along the jaw and every tooth
                // maps to it.
                ToothList single = toothLists[0];
                single.SortTeethAlongJaw();
                foreach (Tooth tooth in single)
                {
                    newDict[tooth] = single;
                }
            }
            else
            {
                // merge all lists that share teeth until nothing changes any more
                bool merged;
                // Each pass maps every tooth to the first list it is seen in. When a list reaches
                // a tooth already mapped to another list, all its teeth are added to that list and
                // remapped, its own earlier mappings included, and the list is removed; i-- makes
                // the next list keep the same index. Example: A={11,12}, B={12,13}; pass one maps
                // 11 and 12 to A, B meets 12, A becomes {11,12,13} and B is dropped; pass two adds
                // nothing and the loop ends.
                do
                {
                    merged = false;
                    for (int i = 0; i < toothLists.Count; i++)
                    {
                        ToothList toothList = toothLists[i];
                        foreach (Tooth tooth in toothList)
                        {
                            ToothList existing = null;
                            if (newDict.TryGetValue(tooth, out existing))
                            {
                                if (ReferenceEquals(existing, toothList))
                                {
                                    continue;
                                }

                                foreach (Tooth other in toothList)
                                {
                                    if (!existing.Contains(other))
                                    {
                                        existing.Add(other);
                                        merged = true;
                                    }
                                    newDict[other] = existing;
                                }

                                toothLists.RemoveAt(i);
                                i--;
                                break;
                            }

                            newDict[tooth] = toothList;
                        }
                    }
                }
                while (merged);

                // Collects each surviving group once, checking that every tooth is inside the
                // group it maps to.
                List<ToothList> distinctLists = new List<ToothList>();
                foreach (Tooth tooth in newDict.Keys)
                {
                    ToothList toothList = newDict[tooth];
                    Trace.Assert(toothList.Contains(tooth));
                    if (!distinctLists.Contains(toothList))
                    {
                        distinctLists.Add(toothList);
                    }
                }

                // After sorting along the jaw, the assert checks that the same tooth never appears
                // twice in a row in a group.
                foreach (ToothList toothList in distinctLists)
                {
                    toothList.SortTeethAlongJaw();
                    for (int i = 0; i < toothList.Count - 1; i++)
                    {
                        Trace.Assert(!ReferenceEquals(toothList[i], toothList[i + 1]));
                    }
                }
            }

            // Further consistency asserts run only when Viewer.CustomerID is 0: every tooth's
            // group maps all its members back to itself, no two groups share a tooth, and every
            // part's teeth lie inside a single group.
            if (DentalBaseDotNet.Viewer.CustomerID == 0)
            {
                List<ToothList> checkedLists = new List<ToothList>();
                foreach (Tooth tooth in newDict.Keys)
                {
                    ToothList toothList = newDict[tooth];
                    Trace.Assert(toothList.Contains(tooth));
                    if (!checkedLists.Contains(toothList))
                    {
                        checkedLists.Add(toothList);
                    }

                    foreach (Tooth other in toothList)
                    {
                        Trace.Assert(ReferenceEquals(newDict[other], toothList));
                    }
                }

                foreach (ToothList forTheseTeeth in checkedLists)
                {
                    Trace.Assert(!checkedLists.Any(other => !ReferenceEquals(other, forTheseTeeth) && other.TeethSharedWith(forTheseTeeth).Count > 0));
                }

                lock (m_ToothPartsToDo)
                {
                    foreach (ToothPart part in m_ToothPartsToDo.Keys)
                    {
                        Trace.Assert(part.Teeth.All(t => newDict.ContainsKey(t) && part.Teeth.All(t2 => newDict[t].Contains(t2))));
                    }
                }
            }

            // Counts as unchanged only when the old map has the same size and every tooth maps to
            // an old list that AreEqual reports equal to its new list; a null old map always
            // counts as changed.
            bool changed = true;
            if ((m_DeformableAntagonistImageToothListInformation != null) && (m_DeformableAntagonistImageToothListInformation.Count == newDict.Count))
            {
                bool equal = true;
                foreach (Tooth tooth in newDict.Keys)
                {
                    ToothList newList = newDict[tooth];
                    ToothList oldList;
                    if (!m_DeformableAntagonistImageToothListInformation.TryGetValue(tooth, out oldList) || (oldList == null))
                    {
                        equal = false;
                        break;
                    }

                    if (!oldList.AreEqual(newList))
                    {
                        equal = false;
                        break;
                    }
                }

                changed = !equal;
            }

            if (changed)
            {
                // Images built for the old groups no longer fit, so all deformable images are
                // destroyed before the new map is stored.
                DestroyAllDeformableAntagonistImages();
            }

            m_DeformableAntagonistImageToothListInformation = newDict;
            m_DeformableAntagonistImageToothListInformationDirty = false;
            return changed;
        }
        #endregion

        #region scene
        /// <summary>
        /// On a change of scene the handlers are removed from the old scene and added to the new
        /// one, each removed first so it is never attached twice. The cached GPU flag is reset to
        /// null and is forced to false only when the new scene cannot render range images on the
        /// GPU.
        /// </summary>
        public Scene Scene
        {
            get { return m_Scene; }
            set
            {
                if (m_Scene != value)
                {
                    if (m_Scene != null)
                    {
                        m_Scene.OnMouseDownObject -= new OnMouseDownObjectEvent(m_Scene_OnMouseDownObject);
                        m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(m_Scene_OnMouseMoveOverObject);
                        m_Scene.MouseLeave -= new EventHandler(m_Scene_MouseLeave);
                        m_Scene.OnViewerDrawingAfterFreeform -= new OnViewerDrawingAfterFreformEvent(m_Scene_OnViewerDrawingAfterFreeform);
                        m_Scene = null;
                    }

                    _GPUAccelerationEnabled = null;

                    this.m_Scene = value;

                    if (m_Scene != null)
                    {
                        m_Scene.OnMouseDownObject -= new OnMouseDownObjectEvent(m_Scene_OnMouseDownObject);
                        m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(m_Scene_OnMouseMoveOverObject);

                        m_Scene.OnMouseDownObject += new OnMouseDownObjectEvent(m_Scene_OnMouseDownObject);
                        m_Scene.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(m_Scene_OnMouseMoveOverObject);

                        m_Scene.MouseLeave -= new EventHandler(m_Scene_MouseLeave);
                        m_Scene.MouseLeave += new EventHandler(m_Scene_MouseLeave);

                        m_Scene.OnViewerDrawingAfterFreeform -= new OnViewerDrawingAfterFreformEvent(m_Scene_OnViewerDrawingAfterFreeform);
                        m_Scene.OnViewerDrawingAfterFreeform += new OnViewerDrawingAfterFreformEvent(m_Scene_OnViewerDrawingAfterFreeform);

                        if (!m_Scene.RangeImageGPURendererSupported)
                        {
                            _GPUAccelerationEnabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only after a successful or no-update freeform draw in this instance's own scene,
        /// while _Timer runs and GPU rendering is enforced during an ongoing freeform. Moved parts
        /// and the antagonist groups of their teeth are marked changed; then the to-do counter is
        /// raised and the tick handler runs directly instead of waiting for the timer.
        /// </summary>
        private void m_Scene_OnViewerDrawingAfterFreeform(Viewer viewer, RetVal rvFreeform)
        {
            switch (rvFreeform)
            {
                case RetVal.eRetSuccess:
                case RetVal.eRetNoUpdateApplied:
                    break;
                default:
                    return;
            }

            if ((viewer == null)|| (m_Scene != viewer))
            {
                return;
            }

            if ((_Timer == null) || (!_Timer.IsEnabled))
            {
                return;
            }

            bool useGPUAcceleration = GPUAccelerationEnabledAndUsedInCurrentMode;


            if (useGPUAcceleration && DentalData.Config.ApplicationSettings.DistanceToAntagonist_GPURenderingAllowedEnforceDuringFreeform && viewer.IsFreeformingGoingOnRightNow())
            {
                bool lower = false;
                bool upper = false;

                foreach (ViewerObject viewerObject in viewer.FreeformObjectsCurrentlyActive)
                {
                    ToothPart part = viewerObject as ToothPart;
                    if (part != null)
                    {
                        MarkAsChanged(part, false);

                        if (part.IsLower == true)
                        {
                            lower = true;
                        }

                        if (part.IsUpper == true)
                        {
                            upper = true;
                        }

                        if (m_DeformableAntagonistImagesForToothNumbers != null)
                        {
                            DeformableAntagonistImage lastTeethdAntagonist = null;

                            foreach (Tooth tooth in part.Teeth)
                            {
                                DeformableAntagonistImage teethdAntagonist = null;
                                if (m_DeformableAntagonistImagesForToothNumbers.TryGetValue(tooth.ToothNumberInAntagonistJaw, out teethdAntagonist))
                                {
                                    if (teethdAntagonist == null)
                                    {
                                        continue;
                                    }

                                    // Neighbouring teeth of a part often share one antagonist
                                    // image; comparing with the last image avoids marking the same
                                    // group again for consecutive teeth.
                                    if (lastTeethdAntagonist != teethdAntagonist)
                                    {
                                        MarkAsChanged(teethdAntagonist.Teeth, true);
                                        lastTeethdAntagonist = teethdAntagonist;
                                    }
                                }

                            }

                        }
                    }
                }

                // For movement freeforms that use group ids or move everything, whole jaws are
                // marked: null when both jaws moved, false for only lower parts, true for only
                // upper parts.
                if (viewer.FreeformSettings.IsMovementType && (viewer.FreeformSettings.UseFreeformMovementGroupIds|| viewer.FreeformSettings.MoveRotateScaleAll))
                {
                    if (lower && upper)
                    {
                        MarkAsChangedJaw(null, true);
                    }
                    else if (lower)
                    {
                        MarkAsChangedJaw(false, true);
                    }
                    else if (upper)
                    {
                        MarkAsChangedJaw(true, true);
                    }
                }

                m_ToDo++;
                _Timer_Tick(_Timer, null);
            }
        }
        #endregion






        #region events


        /// <summary>
        /// Marks the part if it is being coloured, and also every coloured part that lists it among
        /// its additional objects. The two locks are taken one after the other, never nested.
        /// </summary>
        private void part_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            ToothPart part = objThatChanged as ToothPart;
            if ((part == null) || (m_ToothPartsToDo == null))
            {
                return;
            }

            lock (m_ToothPartsToDo)
            {
                if (m_ToothPartsToDo.Keys.Contains(part))
                {
                    MarkAsChanged(part, false);
                }
            }

            lock (_additionalPartsToRespectOnMeshChanging)
            {
                foreach (ToothPart key in _additionalPartsToRespectOnMeshChanging.Keys)
                {
                    if (_additionalPartsToRespectOnMeshChanging[key].Contains(part))
                    {
                        MarkAsChanged(key, false);
                    }
                }
            }
        }

        /// <summary>
        /// Leaves parts already in the to-do set alone; for others, marks the part when it is
        /// itself a key of the additional map and marks every key whose list contains it.
        /// </summary>
        private void _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            ToothPart part = objThatChanged as ToothPart;
            if ((part == null) || (m_ToothPartsToDo == null))
            {
                return;
            }

            lock (m_ToothPartsToDo)
            {
                if (m_ToothPartsToDo.Keys.Contains(part))
                {
                    return;
                }
            }

            lock (_additionalPartsToRespectOnMeshChanging)
            {
                if (_additionalPartsToRespectOnMeshChanging.ContainsKey(part))
                {
                    MarkAsChanged(part, false);
                }

                foreach (ToothPart key in _additionalPartsToRespectOnMeshChanging.Keys)
                {
                    if (_additionalPartsToRespectOnMeshChanging[key].Contains(part))
                    {
                        MarkAsChanged(key, false);
                    }
                }
            }
        }

        /// <summary>
        /// The starting step is skipped, and so are calls off the jaw's dispatcher thread. With GPU
        /// rendering enforced during jaw movement, the whole jaw and the deformable images are
        /// marked, and unless the frame-rate check postpones it the false colours are recomputed
        /// and the scene is drawn at once.
        /// </summary>
        private void IJawMovementControl_ApplyJawMovementStepEvent(IJawMovementControl ctrl, bool isStarting, int targetPosition)
        {
            if (IgnoreEvents)
            {
                return;
            }

            Scene scene = Scene;
            if ((scene == null) || (m_Jaw == null) || !m_Jaw.Dispatcher.CheckAccess())
            {
                return;
            }

            if (!isStarting && GPUAccelerationEnabledAndUsedInCurrentMode && DentalData.Config.ApplicationSettings.DistanceToAntagonist_GPURenderingAllowedEnforceDuringJawMovementInstantAlways)
            {
                MarkAsChangedJaw(null, false);
                MarkDeformableAntagonistImagesForUpdate();

                if (CheckIfUpdateShouldBePostponedDueToFPSSituation(true) == true)
                {
                    return;
                }

                updateFalseColors(true, true, true);
                scene.EnforceDrawNow();
            }
        }

        private void IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent(IJawMovementControl ctrl, bool isLaunchedOrFinished)
        {
        }

        /// <summary>
        /// Whether an update is to wait so that colouring does not eat the frame rate: true while
        /// the last update took longer than the time since the last update this check let through.
        /// Before any update has been timed nothing is postponed.
        /// </summary>
        private bool? CheckIfUpdateShouldBePostponedDueToFPSSituation(bool isCalledFromGpuAccelerationTimer)
        {
            // Example: the last update took 40 ms and a call at time t was let through; a call at
            // t+25 ms is postponed, and one at t+45 ms passes and becomes the new reference time.
            DateTime now = DateTime.Now;
            if (!double.IsNaN(lastUpdateFalseColorMilliSeconds) && (now - _CheckIfUpdateShouldBePostponedDueToFPSSituation_LastCalledDuringSceneDrawAfterFreeformEvent).TotalMilliseconds < lastUpdateFalseColorMilliSeconds)
            {
                return true;
            }
            _CheckIfUpdateShouldBePostponedDueToFPSSituation_LastCalledDuringSceneDrawAfterFreeformEvent = now;
            return false;
        }

        /// <summary>
        /// The handler is always removed first, so attaching twice never doubles it; it is re-added
        /// only when attaching and only to parts whose type is not in AlwaysIgnoreParts. The flag
        /// stored at the end tells m_Jaw_OnToothChanged whether visible parts should be re-hooked.
        /// </summary>
        private void AttachOrDetachVisibilityChangedEventForAllPartsInJaw(bool attachElesDetach)
        {
            if (m_Jaw == null)
            {
                return;
            }

            foreach (Tooth tooth in m_Jaw.Teeth)
            {
                foreach (ToothPart part in tooth.Parts)
                {
                    if (part == null)
                    {
                        continue;
                    }

                    part.OnVisibilityChanged -= new OnVisibilityChangedEvent(part_OnVisibilityChanged);
                    if (attachElesDetach && !AlwaysIgnoreParts.Contains(part.PartType))
                    {
                        part.OnVisibilityChanged += new OnVisibilityChangedEvent(part_OnVisibilityChanged);
                    }
                }
            }

            m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone = attachElesDetach;
        }

        private void M_Jaw_OnTreatmentPlanOptionsChanged(object sender, Jaw jawIfKnow, TreatmentPlanOptions treatmentPlanOptions, EventArgs args)
        {
            // Only events for this instance's own jaw schedule an update; events without a known
            // jaw are ignored.
            if ((m_Jaw == null) || (jawIfKnow != m_Jaw))
            {
                return;
            }

            UpdateEverythingSoon(true);
        }

        #endregion
        #endregion

        /// <summary>
        /// Two paths: a change of parts in the viewer leads to the debounced jaw rebuild, while
        /// visibility changes or parts outside the viewer mark teeth and parts changed and queue
        /// teeth for the visibility timer.
        /// </summary>
        private void m_Jaw_OnToothChanged(object sender, ChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            if (e.Reasons == ToothChangedReason.NotSet)
            {
                return;
            }
            // The first branch requires every bit of PartsInViewer; when it matches, the
            // visibility reasons in the same event are not looked at.
            if ((e.Reasons & ToothChangedReason.PartsInViewer) == ToothChangedReason.PartsInViewer) // part changed!
            {
                OnJawPartsChanged();
            }
            else if ((e.Reasons & (ToothChangedReason.PartsNotInViewer | ToothChangedReason.PartVisible | ToothChangedReason.PartNotVisible)) != ToothChangedReason.NotSet)
            {
                // tooth changed! 
                m_DeformableAntagonistImageToothListInformationDirty = true;
                ToothPart part = e.Part;
                if (part == null)
                {
                    // An event with no part only marks its listed teeth changed; nothing is queued
                    // for the visibility timer.
                    if (e.EventRaisedForTheseTeeth != null && e.EventRaisedForTheseTeeth.Count > 0)
                    {
                        MarkAsChanged(e.EventRaisedForTheseTeeth, false);
                    }
                    return;
                }

                if (AlwaysIgnoreParts.Contains(part.PartType))
                {
                    return;
                }
                var leTeeth = part.Teeth;

                var leTeethAlsoInvolved = leTeeth;
                if (e.EventRaisedForTheseTeeth != null && e.EventRaisedForTheseTeeth.Count > 0)
                {
                    // Teeth named by the event but not belonging to the part are marked changed
                    // here and queued together with the part's own teeth below.
                    var additionalTeeth = e.EventRaisedForTheseTeeth.Where(t => !leTeeth.Contains(t)).ToList();
                    if (additionalTeeth.Count > 0)
                    {
                        leTeethAlsoInvolved.AddRange(additionalTeeth);
                        MarkAsChanged(additionalTeeth, false);
                    }
                }

                // A hidden part is marked changed and loses its visibility handler.
                if ((e.Reasons & ToothChangedReason.PartNotVisible) != ToothChangedReason.NotSet)
                {
                    MarkAsChanged(part, false);
                }
                if ((e.Reasons & ToothChangedReason.PartNotVisible) == ToothChangedReason.PartNotVisible)
                {
                    part.OnVisibilityChanged -= part_OnVisibilityChanged;
                }
                // A part that becomes visible has its handler removed and re-added only if the
                // jaw-wide attach is in force, so it never holds two subscriptions.
                if ((e.Reasons & ToothChangedReason.PartVisible) == ToothChangedReason.PartVisible &&
                    !AlwaysIgnoreParts.Contains(part.PartType))
                {
                    part.OnVisibilityChanged -= part_OnVisibilityChanged;
                    if (m_AttachOrDetachVisibilityChangedEventForAllPartsInJawDone == true)
                    {
                        part.OnVisibilityChanged += part_OnVisibilityChanged;
                    }
                }

                // Teeth are queued only when the mode needs a refresh for this part's visibility;
                // the timer then handles the whole batch in one tick.
                if (_updateTimerOnVisibilityChanged != null && IsVisualizationUpdateNecessaryOnVisibilityChanged(part))
                {
                    if (leTeethAlsoInvolved.Count > 0)
                    {
                        lock (_part_OnVisibilityChangedPendingTeeth)
                        {
                            foreach (var tooth in leTeethAlsoInvolved)
                            {
                                _part_OnVisibilityChangedPendingTeeth.Add(tooth);
                            }
                        }
                    }
                    _updateTimerOnVisibilityChanged.Start();
                }

            }

        }


        /// <summary>
        /// The 250 ms timer is created stopped; m_Jaw_OnToothChanged starts it and its tick stops
        /// it again.
        /// </summary>
        private void InitTimerOnVisibilityChanged()
        {
            _updateTimerOnVisibilityChanged = new DispatcherTimer();
            _updateTimerOnVisibilityChanged.Interval = new TimeSpan(0, 0, 0, 0, 250);
            _updateTimerOnVisibilityChanged.Tick += _updateTimerOnVisibilityChanged_Tick;
        }

        /// <summary>
        /// Checks Part visibilities immediatly and updates Visualizations, if required. 
        /// </summary>
        public void ForceImmediatelyUpdateOnVisibilityChanged()
        {
            // Because the sender is null, the call made by the tick does not force a false-colour
            // update, unlike a real timer tick.
            _updateTimerOnVisibilityChanged_Tick(null, null);
        }

        /// <summary>
        /// Stopping the timer first makes each batch run once. The pending teeth are copied and
        /// cleared under the lock, so teeth queued during the update wait for the next batch; with
        /// nothing pending nothing is done.
        /// </summary>
        private void _updateTimerOnVisibilityChanged_Tick(object sender, EventArgs e)
        {
            if (IgnoreEvents == true)
            {
                return;
            }
            if (m_ToothPartsToDo == null)
            {
                return;
            }

            if (_updateTimerOnVisibilityChanged != null)
            {
                _updateTimerOnVisibilityChanged.Stop();
            }

            HashSet<Tooth> part_OnVisibilityChangedPendingTeeth = null;

            lock (_part_OnVisibilityChangedPendingTeeth)
            {
                if (_part_OnVisibilityChangedPendingTeeth == null || _part_OnVisibilityChangedPendingTeeth.Count == 0)
                {
                    return;
                }

                part_OnVisibilityChangedPendingTeeth = new HashSet<Tooth>(_part_OnVisibilityChangedPendingTeeth);
                _part_OnVisibilityChangedPendingTeeth.Clear();
            }

            CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(sender != null, part_OnVisibilityChangedPendingTeeth);
        }


        /// <summary>
        /// Returns false only when FindPartsToColor yields null. Otherwise coloured parts that are
        /// no longer wanted are removed; each wanted part gets its texture updated if it qualifies,
        /// or else loses its false-colour display and is marked changed.
        /// </summary>
        public bool CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(bool forceUpdateFalseColors, HashSet<Tooth> restrictUpdateTextureCallsToTheseTeeth = null)
        {
            var partsToColor = FindPartsToColor();
            if (partsToColor == null)
            {
                return false;
            }

            List<ToothPart> oldParts;
            lock (m_ToothPartsToDo)
            {
                // The keys are copied under the lock so the dictionary itself is not enumerated
                // while removeObject runs.
                oldParts = new List<ToothPart>(m_ToothPartsToDo.Keys);
            }
            foreach (var oldP in oldParts)
            {
                if (partsToColor != null && !partsToColor.Contains(oldP))
                {
                    removeObject(oldP);
                }
            }

            var mode = Mode;

            foreach (var newP in partsToColor)
            {

                // && binds tighter than ||, so the last clause means the RMSE scan-data mode
                // together with a part type listed in DistanceToScanDataVisualizeTo.
                if (
                        PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.ContainsKey(newP.PartType) ||

                        _additionalParts.Contains(newP.PartType)
                        ||
                        (IsSpecialMode && !IsInDistanceToScanDataModeAndUsingRangeImage) ||
                        mode == DistanceToAntagonistVisualizationMode_TeethMesh_DistanceToScanData_ColoredByRMSE &&
                        DistanceToScanDataVisualizeTo.Contains(newP.PartType)
                    )
                {
                    // The tooth restriction only skips texture updates; parts that do not qualify
                    // are still destroyed and marked whatever teeth they have.
                    if (restrictUpdateTextureCallsToTheseTeeth != null)
                    {
                        if (!newP.Teeth.Any(t => restrictUpdateTextureCallsToTheseTeeth.Contains(t)))
                        {
                            continue;
                        }
                    }
                    updateTexture(newP);
                }
                else
                {
                    DestroyFalseColorDisplayForPart(newP, false);
                    MarkAsChanged(newP, false);
                }

            }
            _updateTextureOfCurrentPartsPending = false;
            if (forceUpdateFalseColors)
            {
                updateFalseColors(true, true, false);
            }
            return true;
        }

        /// <summary>
        /// Debounces bursts: the Render-priority timer is created on first use, the to-do counter
        /// is raised, and Stop followed by Start restarts the 500 ms wait, so a run of events leads
        /// to one tick 500 ms after the last of them.
        /// </summary>
        private void OnJawPartsChanged()
        {
            if (m_Jaw == null)
            {
                return;
            }
            if (_jawUpdateTimer == null)
            {
                _jawUpdateTimer = new DispatcherTimer(DispatcherPriority.Render);
                _jawUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _jawUpdateTimer.Tick += _jawUpdateTimer_Tick;
            }
            _jawUpdateToDo++;
            _jawUpdateTimer.Stop();
            _jawUpdateTimer.Start();
        }

        /// <summary>
        /// Example: three quick events raise the to-do counter to 3; the tick captures 3, rebuilds
        /// and stores 3 as done; the next tick finds them equal and stops the timer. An event
        /// during the rebuild makes the counters differ, so the following tick rebuilds again.
        /// </summary>
        private void _jawUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (m_Jaw == null)
            {
                return;
            }
            int check = _jawUpdateToDo;
            if (check == _jawUpdateDone)
            {
                _jawUpdateTimer.Stop();
                return;
            }
            // A full rebuild invalidates the tooth groups and the automatic healthy-teeth
            // colouring, destroys all antagonist images, and discards pending visibility teeth,
            // because the rebuild below covers every part.
            m_DeformableAntagonistImageToothListInformationDirty = true;

            m_ColorHealthyTeethWasAutomaticallyDone = null;

            try
            {
                DestroyAllAntagonistImages();
                if (_updateTimerOnVisibilityChanged != null)
                {
                    _updateTimerOnVisibilityChanged.Stop();
                    if (_part_OnVisibilityChangedPendingTeeth != null)
                    {
                        lock (_part_OnVisibilityChangedPendingTeeth)
                        {
                            _part_OnVisibilityChangedPendingTeeth.Clear();
                        }
                    }
                }

                CheckFindPartsToColorsAndRemoveLostObjectsAndAddNewObjects(false);
            }
            finally
            {
                // Done in finally, so the counter is updated and a full update is scheduled even
                // if the rebuild throws.
                _jawUpdateDone = check;
                UpdateEverythingSoon(false);
            }
        }
    }







}
