/*
 * Keeps, for one group of teeth, a cached range image of the antagonist tooth parts and decides
 * when that image must be rendered again. UpdateIfNecessary compares the change numbers recorded
 * at render time with the parts' current ones. In exact-match mode it absorbs a rigid jaw movement
 * by moving the existing image instead of rendering again, unless the Z axis tilts more than a
 * configured angle. Mesh-change handlers hooked onto each rendered part report back to the owning
 * IDistanceToAntagonists through MarkAsChanged, and Dispose unhooks them and frees the image.
 * UpdateEverythingSoon on the outer class runs on the jaw's dispatcher and either rebuilds
 * everything or marks all queued parts as changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using System.Collections.Concurrent;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        #region DeformableAntagonistImage

        public partial class DeformableAntagonistImage : IDisposable
        {
            /// <summary>
            /// Stops Dispose from running twice, and makes opposit_OnMeshChanged unhook itself when
            /// an event arrives after disposal.
            /// </summary>
            private Boolean m_Disposed = false;
            public Boolean IsDisposed => m_Disposed;
            public void Dispose() => Dispose(true);
            /// <summary>
            /// The finalizer runs cleanup only when Dispose was never called. Dispose(Boolean) does
            /// not branch on the flag, so both paths release the same viewer objects.
            /// </summary>
            ~DeformableAntagonistImage() { if (m_Disposed) return; Dispose(false); }

            /// <summary>
            /// Copied from the owner once in the constructor, so a later change on the owner is not
            /// seen here. Null reads as false.
            /// </summary>
            private bool? _GPUAccelerationEnabled = null;
            public bool GPUAccelerationEnabled => _GPUAccelerationEnabled ?? false;

            /// <summary>
            /// Pixel size of the range image in scene units. For example, a box 10 wide plus the
            /// margin of 5 gives (15 / 0.025) + 1 = 601 pixels.
            /// </summary>
            private double DynamicRangeImageResolution = 0.025;
            /// <summary>
            /// Margin added to the box width and height when the image is allocated. It is also the
            /// tolerance used later: the image is reallocated only when the parts' box outgrows the
            /// allocation box by more than this on some axis.
            /// </summary>
            private double DynamicRangeImageForceRecreateSize = 5;

            public IDistanceToAntagonists m_IDistanceToAntagonists = null;
            private ViewerObject bo = null;
            /// <summary>
            /// Taken from the first tooth, and null when the list is empty.
            /// </summary>
            private bool? IsUpper = null;
            private ToothList _teeth = null;
            /// <summary>
            /// The constructor does not render. The first UpdateIfNecessary call always renders
            /// because the recorded ID map starts as null.
            /// </summary>
            public DeformableAntagonistImage(IDistanceToAntagonists pDistanceToAntagonists, ToothList teeth)
            {
                this.m_IDistanceToAntagonists = pDistanceToAntagonists;
                this._GPUAccelerationEnabled = this.m_IDistanceToAntagonists.GPUAccelerationEnabled;
                
                this._teeth = teeth;
                if (_teeth.Count > 0)
                {
                    // The tooth-number label is used only in benchmark names, console output and
                    // debug names. It stays null for an empty list.
                    _DebugToothNumbers = _teeth.ToothNumbersForFileNames(true);
                    IsUpper = _teeth[0].IsUpper;
                }
                else IsUpper = null;
            }

            /// <summary>
            /// Lets an instance be passed wherever a RangeImageObject is expected. The result is
            /// the current image, which is null before the first render and after teardown.
            /// </summary>
            public static implicit operator RangeImageObject(DeformableAntagonistImage ai)
            {
                if (ai != null) return ai.ri;
                return null;
            }

            public RangeImageObject RangeImage => this.ri;

            public ToothList Teeth => this._teeth;

            /// <summary>
            /// Emptying riBox makes the next UpdateIfNecessary render again whatever the change
            /// numbers say, because an empty riBox sets need_update.
            /// </summary>
            public void MarkToForceUpdateIfNeccesary()
            {
                riBox = ABox3.EmptyBox;
            }

            /// <summary>
            /// Maps each rendered part's ViewerObjectID to the change numbers read just before that
            /// part was rendered. The count and contents decide whether a new render is needed, and
            /// the keys are the objects whose handlers get removed.
            /// </summary>
            private Dictionary<int, ViewerObjectChangeNumbers> viewerObjectIDsDuringRangeImageRendering = null;
            /// <summary>
            /// Filled only in exact-match mode. For each part the key is its world matrix at render
            /// time and the value is the shared jaw transformation at render time.
            /// </summary>
            private Dictionary<int, KeyValuePair<Matrix4, Matrix4>> viewerObjectMatricesDuringRendering = null;

            /// <summary>
            /// Parts are found again through the image's viewer by their recorded IDs. So callers
            /// must run this before nulling the map or the image, otherwise nothing is unhooked.
            /// </summary>
            public void RemoveMeshChangedEventHandlers()
            {
                if (this.viewerObjectIDsDuringRangeImageRendering == null || this.ri == null) return;
                Viewer v = this.ri.Viewer;
                if (v == null) return;
                foreach (int id in this.viewerObjectIDsDuringRangeImageRendering.Keys)
                {
                    ViewerObject vo = v.GetViewerObject(id);
                    if (vo != null)
                    {
                        vo.OnMeshChanged -= opposit_OnMeshChanged;
                    }
                }
            }

            private string _DebugToothNumbers;
            /// <summary>
            /// Returns null when there is nothing to render (the cache is then torn down). Returns
            /// false when the cached image is still valid, possibly after being moved. Returns true
            /// after a new render.
            /// </summary>
            public System.Nullable<bool> UpdateIfNecessary()
            {
                if (this._teeth == null || this._teeth.Count == 0)
                {
                    return null;
                }
                List<ToothPart> parts = this.GetNecessaryToothParts();
                Vec3 occlusal = this._teeth[0].AxisOcclusal;
                // Without parts, or without a finite non-zero occlusal axis, there is no
                // projection direction. All cached state is released, with handlers removed first
                // because removal needs the map and the image.
                if (parts == null || parts.Count == 0 || occlusal.isNaN_Or_Infinity || occlusal.isZeroVector)
                {
                    RemoveMeshChangedEventHandlers();
                    viewerObjectIDsDuringRangeImageRendering = null;
                    viewerObjectMatricesDuringRendering = null;
                    if (this.ri != null)
                    {
                        ri.Dispose();
                        this.ri = null;
                    }
                    if (this._debugObject != null)
                    {
                        this._debugObject.Dispose();
                        this._debugObject = null;
                    }
                    return null;
                }

                ABox3 GetExtendedBiggestMyAxisLengthOffset = EstimateLargestToothBox(this.Teeth).GetValueOrDefault(ABox3.EmptyBox);

                bool need_update = false;
                Scene thisscene = null;
                // Exact-match mode needs all three settings. It allows the image to be reused when
                // the antagonist only moves rigidly.
                bool inExactMatchMode = DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement && DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages && DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesAlsoForToothParts;

                // The first part's jaw transformation is the reference for every comparison.
                // parts[0] exists because an empty list returned earlier.
                Matrix4 firsttpjt = parts[0].CurrentJawTransformation;
                if (inExactMatchMode)
                {
                    // A NaN, infinite or zero jaw transformation cannot serve as a reference, so
                    // the code falls back to plain change-number checks.
                    if (firsttpjt.isNaN_Or_Infinity || firsttpjt.isZero)
                    {
                        inExactMatchMode = false;
                    }
                    else
                    {
                        // The mode survives only if every part's world matrix equals the
                        // reference. From index 2 on, each part's own jaw transformation is also
                        // compared, and the first mismatch there ends the loop.
                        for (int i = 0; i < parts.Count; i++)
                        {
                            Matrix4 tpjt = parts[i].MatrixToWorld;
                            if (!tpjt.isAlmostEqual_SinglePrecision(firsttpjt))
                            {
                                inExactMatchMode = false;
                            }

                            if (i > 1)
                            {
                                tpjt = parts[i].CurrentJawTransformation;
                                if (!tpjt.isAlmostEqual_SinglePrecision(firsttpjt))
                                {
                                    inExactMatchMode = false;
                                    break;
                                }
                            }
                        }
                    }
                }

                // A missing map, a different part count, or an empty riBox (set by
                // MarkToForceUpdateIfNeccesary or Dispose) forces a render without looking at
                // individual parts.
                if (viewerObjectIDsDuringRangeImageRendering == null || viewerObjectIDsDuringRangeImageRendering.Count != parts.Count || riBox.IsEmpty)
                {
                    need_update = true;
                }
                else if (!inExactMatchMode)
                {
                    // Normal mode: a part missing from the map, or with change numbers that differ
                    // from the snapshot, triggers a render. That part's scene is remembered for
                    // the render.
                    foreach (ToothPart tp in parts)
                    {
                        if (!viewerObjectIDsDuringRangeImageRendering.ContainsKey(tp.ViewerObjectID) || viewerObjectIDsDuringRangeImageRendering[tp.ViewerObjectID] != tp.ViewerObjectChangeNumbers)
                        {
                            if (thisscene == null) thisscene = tp.Scene;
                            need_update = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Exact-match mode: a changed part is tolerated only if the change is in its
                    // matrix alone and the motion passes the checks below.
                    foreach (ToothPart tp in parts)
                    {
                        if (!viewerObjectIDsDuringRangeImageRendering.TryGetValue(tp.ViewerObjectID, out ViewerObjectChangeNumbers forThisToothPart))
                        {
                            need_update = true;
                            break;
                        }
                        ViewerObjectChangeNumbers thisToothPart = tp.ViewerObjectChangeNumbers;
                        if (!forThisToothPart.NoChangeDetected(thisToothPart))
                        {
                            // Tolerance needs recorded matrices and change numbers that match when
                            // the matrix is ignored. Any other change renders again.
                            if (viewerObjectMatricesDuringRendering != null && forThisToothPart.NoChangeDetectedIgnoreMatrix(thisToothPart) && viewerObjectMatricesDuringRendering.TryGetValue(tp.ViewerObjectID, out KeyValuePair<Matrix4, Matrix4> tpjt))
                            {
                                Matrix4 cjt = tp.MatrixToWorld;
                                // The part must still sit exactly at the shared jaw
                                // transformation. Otherwise it moved on its own and not with the
                                // jaw.
                                if (!cjt.isAlmostEqual_SinglePrecision(firsttpjt))
                                {
                                    need_update = true;
                                    break;
                                }
                                else if (!cjt.isAlmostEqual_SinglePrecision(tpjt.Key))
                                {
                                    // Relative motion since the render. The angle between the
                                    // moved Z axis and Z is compared in degrees. For example, a 3°
                                    // tilt about X gives 3°, while a pure translation or a spin
                                    // about Z gives 0 and is tolerated.
                                    Matrix4 combined = tp.MatrixToWorld * tpjt.Key.Inverse();
                                    if (!combined.isNaN_Or_Infinity && !combined.isZero && !combined.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                                    {
                                        double angleDeg = combined.MultDirMatrix(Vec3.AxisZ).CalculateInnerAngle(Vec3.AxisZ) * 180 / Math.PI;
                                        if (angleDeg > DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle)
                                        {
                                            need_update = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                need_update = true;
                                break;
                            }
                        }
                    }
                }

                // The cached image is kept, so it is made to follow the jaw by the motion since
                // the render.
                if (this.ri != null && !need_update && inExactMatchMode)
                {
                    Matrix4 oldjt = this.riJawTransformationMatrix;
                    Matrix4 newjt = firsttpjt;
                    Matrix4 combined = Matrix4.Identity;
                    if (!oldjt.isAlmostEqual_SinglePrecision(newjt))
                    {
                        // oldjt⁻¹ · newjt is the jaw motion since the render. If it tilts Z beyond
                        // the limit, need_update is set. The matrix below is still applied, but
                        // the render that follows resets it to identity.
                        combined = oldjt.Inverse() * newjt;
                        if (!combined.isNaN_Or_Infinity && !combined.isZero && !combined.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                        {
                            double angleDeg = combined.MultDirMatrix(Vec3.AxisZ).CalculateInnerAngle(Vec3.AxisZ) * 180 / Math.PI;
                            if (angleDeg > DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImagesMaxZAngle)
                            {
                                need_update = true;
                            }
                        }
                    }

                    // riBaseMatrix is the image placement at render time, so repeated calls
                    // rebuild the placement from that state instead of stacking motions.
                    Matrix4 tomatrix = riBaseMatrix * combined;
                    if (!this.ri.MatrixToWorld.isAlmostEqual_SinglePrecision(tomatrix))
                    {
                        this.ri.MatrixToWorld = tomatrix;
                    }
                }

                if (!need_update) return false;

                bool DebugMode = DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode;
                // Times the rebuild under a name that includes the tooth numbers.
                using (new BenchmarkToken("IDistanceToAntagomist.UpdateIfNecessary for teeth " + this._DebugToothNumbers))
                {
                    // thisscene is set only by the normal-mode mismatch branch. Otherwise the
                    // first part's scene is used.
                    if (thisscene == null) thisscene = parts[0].Scene;
                    Viewer v = thisscene;
                    // The union of all part boxes sets the image footprint and centre.
                    ABox3 totalbox = ABox3.EmptyBox;
                    foreach (ToothPart p in parts)
                    {
                        totalbox.ExtendBy(p.BoundingBox);
                    }
                    // Example: Extends.x = 12 gives (12 + 5) / 0.025 + 1 = 681 columns. The int
                    // cast truncates.
                    int image_w = (int)((totalbox.Extends.x + DynamicRangeImageForceRecreateSize) / DynamicRangeImageResolution + 1);
                    int image_h = (int)((totalbox.Extends.y + DynamicRangeImageForceRecreateSize) / DynamicRangeImageResolution + 1);

                    if (this.ri != null)
                    {
                        // The image is reallocated if it was disposed elsewhere, or if the box
                        // outgrew the allocation box by more than the margin on any axis. A
                        // shrinking box keeps the larger image.
                        if (this.ri.IsDisposedViewerObject || totalbox.Extends.x > (riBoxOnAlloc.Extends.x + DynamicRangeImageForceRecreateSize) || totalbox.Extends.y > (riBoxOnAlloc.Extends.y + DynamicRangeImageForceRecreateSize) || totalbox.Extends.z > (riBoxOnAlloc.Extends.z + DynamicRangeImageForceRecreateSize))
                        {
                            ri.Dispose();
                            this.ri = null;
                        }
                    }
                    // The debug mesh is always dropped before a rebuild. It is recreated further
                    // down only when its setting is on.
                    if (this._debugObject != null)
                    {
                        this._debugObject.Dispose();
                        this._debugObject = null;
                    }

                    if (this.ri == null)
                    {
                        // The physical size includes the margin, so moderate growth still fits.
                        // riBoxOnAlloc records the box that the growth test above compares
                        // against.
                        this.ri = new RangeImageObject(v, totalbox.Extends.x + DynamicRangeImageForceRecreateSize, totalbox.Extends.y + DynamicRangeImageForceRecreateSize, image_w, image_h);
                        this.riBoxOnAlloc = totalbox;

                        ri.SerializationDisabled = true;
                        IDistanceToAntagonists.ConfigureRangeImageGPUMode(ri, this.GPUAccelerationEnabled);
                    }
                    else
                    {
                        // A reused image goes back to identity and is cleared, so the flip and the
                        // location set below start from a known state.
                        this.ri.MatrixToWorld = Matrix4.Identity;
                        this.ri.Clear();
                    }

                    // When the occlusal axis has negative z, the image is rotated so its Z axis is
                    // reversed, which keeps the projection on the occlusal side.
                    if (occlusal.z < 0)
                    {
                        this.ri.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ);
                    }

                    this.ri.Location = totalbox.Center;
                    // Placement before any later jaw movement. The exact-match path composes the
                    // jaw motion onto this matrix.
                    riBaseMatrix = this.ri.MatrixToWorld;

                    if (inExactMatchMode) riJawTransformationMatrix = firsttpjt;

                    // A fresh map. Each part's change numbers are read before it is rendered, so a
                    // change made during rendering shows up as a mismatch next time.
                    this.viewerObjectIDsDuringRangeImageRendering = new Dictionary<int, ViewerObjectChangeNumbers>();
                    if (inExactMatchMode) viewerObjectMatricesDuringRendering = new Dictionary<int, KeyValuePair<Matrix4, Matrix4>>();
                    else if (viewerObjectMatricesDuringRendering != null) viewerObjectMatricesDuringRendering.Clear();
                    
                    // Parts are rendered one by one when there is at most one part, or on the CPU
                    // with at most one thread per deformable image. RenderModel may still use
                    // several threads per part.
                    if ((!GPUAccelerationEnabled && DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModelPerDeformable <= 1) || parts.Count <= 1)
                    {
                        foreach (ToothPart tp in parts)
                        {
                            ViewerObjectChangeNumbers cn = tp.ViewerObjectChangeNumbers;
                            if (DebugMode) Console.WriteLine("UpdateIfNecessary rendering " + tp.Name + " for tooth " + this._DebugToothNumbers);
                            if (DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel <= 1 || GPUAccelerationEnabled)
                            {
                                this.ri.RenderModel(tp);
                            }
                            else
                            {
                                this.ri.RenderModel(tp, null, FeatureLabel.None, FeatureLabel.None, DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                            }
                            // Each part gets the handler at most once. A mesh change then marks
                            // this group's teeth as changed on the owner.
                            tp.OnMeshChangedAddEventHandlerIfNotExists(opposit_OnMeshChanged);
                            this.viewerObjectIDsDuringRangeImageRendering[tp.ViewerObjectID] = cn;
                
                            if (inExactMatchMode) viewerObjectMatricesDuringRendering[tp.ViewerObjectID] = new KeyValuePair<Matrix4, Matrix4>(tp.MatrixToWorld, firsttpjt);
               
                        }
                    }
                    else
                    {
                        // Otherwise all parts are registered first and then rendered in one
                        // RenderModels call. With GPU acceleration the thread count is forced to
                        // 1.
                        foreach (ToothPart tp in parts)
                        {
                            ViewerObjectChangeNumbers cn = tp.ViewerObjectChangeNumbers;
                            if (DebugMode) Console.WriteLine("UpdateIfNecessary rendering " + tp.Name + " for tooth " + this._DebugToothNumbers);
                            tp.OnMeshChangedAddEventHandlerIfNotExists(opposit_OnMeshChanged);
                            this.viewerObjectIDsDuringRangeImageRendering[tp.ViewerObjectID] = cn;

                            if (inExactMatchMode) viewerObjectMatricesDuringRendering[tp.ViewerObjectID] = new KeyValuePair<Matrix4, Matrix4>(tp.MatrixToWorld, firsttpjt);
                        }
                        this.ri.RenderModels(parts.ToList<ViewerObject>(), null, FeatureLabel.None, FeatureLabel.None, GPUAccelerationEnabled ? 1 : DentalData.Config.ApplicationSettings.DistanceToAntagonistMaxThreadsForRenderModel);
                    }

                    // The debug cache mesh is shown only when its setting is on and
                    // BuildInfo.BuildNumberDay is 0.
                    if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_DebugShowDeformableAntagonistCache && BuildInfo.BuildNumberDay == 0)
                    {
                        if (this._debugObject != null)
                        {
                            this._debugObject.Dispose();
                            this._debugObject = null;
                        }
                        try
                        {
                            // Any exception from triangulation is swallowed, so the debug mesh is
                            // simply absent and the render result is unaffected.
                            this._debugObject = ri.Triangulate(false);
                            if (this._debugObject != null)
                            {
                                _debugObject.IsAddedToViewer = true;
                                _debugObject.Visible = true;
                                _debugObject.VisibilityGroupName = "DistanceToAntagonistDeformableCache\\" + DebugToothNumbers + "_" + _debugObject.ViewerObjectID.ToString() + "$";
                                // The colour is derived from the first tooth's number, so each
                                // group's debug mesh is tinted by its tooth.
                                _debugObject.SetColorDiffuseAndSpecular(DentalBaseNatives.FalseColorHSL(this._teeth[0].ToothNumber, 10, 50));
                            }
                        }
                        catch
                        {

                        }
                    }
                    if (DebugMode)
                    {
                        ri.SaveToDebugFilePGM("c:\\temp\\distance_to_antagonist_combined_" + DebugToothNumbers + ".pgm", true);
                    }
                    // riBox is set last. A non-empty riBox is one of the conditions for skipping
                    // renders later.
                    this.riBox = totalbox;
                    // Records the time and number of the transformation change so consumers of the
                    // image can tell that it changed.
                    if (this.ri != null) ri.UpdateLastTransformationChangedTimeAndNumber();
                    if (this.bo != null)
                    {
                        bo.Dispose(); bo = null;
                    }

                }
                return true;
            }

            /// <summary>
            /// Mesh-change handler. After disposal it unsubscribes from the sender and does nothing
            /// else. Otherwise it asks the owner to mark this group's teeth as changed with true.
            /// sendLaterAgainPlease is never set.
            /// </summary>
            void opposit_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
            {
                if (this.m_Disposed)
                {
                    if (objThatChanged != null) objThatChanged.OnMeshChanged -= opposit_OnMeshChanged;
                    return;
                }
                if (this._teeth != null && this.m_IDistanceToAntagonists != null && this._teeth.Count > 0)
                {
                    this.m_IDistanceToAntagonists.MarkAsChanged(this._teeth, true);
                }
            }

            ViewerObject _debugObject = null;
            RangeImageObject ri = null;
            Matrix4 riBaseMatrix;
            Matrix4 riJawTransformationMatrix;
            ABox3 riBox;
            ABox3 riBoxOnAlloc;

            /// <summary>
            /// Handlers are removed before ri is released because removal finds the parts through
            /// ri.Viewer. riBox is emptied and m_Disposed is set last.
            /// </summary>
            public virtual void Dispose(Boolean disposing)
            {
                if (m_Disposed) return;
                RemoveMeshChangedEventHandlers();
                if (ri != null) { ri.Dispose(); ri = null; }
                if (_debugObject != null) { _debugObject.Dispose(); _debugObject = null; }
                if (bo != null) { bo.Dispose(); bo = null; }
                _teeth = null;
                viewerObjectIDsDuringRangeImageRendering = null;
                viewerObjectMatricesDuringRendering = null;
                riBox.MakeEmpty();
                m_Disposed = true;
            }

            public List<ToothPart> GetNecessaryToothParts()
            {
                return GetNecessaryToothParts(Teeth);
            }

            /// <summary>
            /// Builds a crown box for one tooth from its parts. Root types, always-ignored types
            /// and non-deformable static types are skipped. Returns null when the tooth is null,
            /// has no usable occlusal axis, or yields no box.
            /// </summary>
            private static System.Nullable<ABox3> EstimateLargestToothBox(Tooth ForThisTooth)
            {
                if (ForThisTooth == null) return null;
                Vec3 occlusal = ForThisTooth.AxisOcclusal;

                if (occlusal.isNaN_Or_Infinity || occlusal.isZeroVector) return null;
                ABox3 box = ABox3.EmptyBox;

                foreach (ToothPart part in ForThisTooth.Parts)
                {
                    if (part.PartType == ToothPartType.Root || part.PartType == ToothPartType.Root_Unused1 || part.PartType == ToothPartType.Root_Unused2) continue;
                    if (AlwaysIgnoreParts.Contains(part.PartType)) continue;
                    if (NonDeformableToothPartTypesInStaticImages.Contains(part.PartType)) continue;
                    // && binds tighter than ||, so a part owned by exactly one tooth is always
                    // kept. A shared part is kept only if it is a deformable type outside the
                    // excluded types.
                    if (part.Teeth.Count == 1 || (DeformableToothParts.Contains(part.PartType)) && (part.PartType != ToothPartType.PreparationOpenBottom && part.PartType != ToothPartType.Implant && part.PartType != ToothPartType.Implant_Unused1 && part.PartType != ToothPartType.Root_Unused3)) 
                    {
                        box.ExtendBy(part.BoundingBox);
                    }
                }
                if (box.IsEmpty)
                {
                    // Fallback when no part qualified. Roots are allowed back in, and only the
                    // always-ignored and non-deformable static types are still skipped.
                    foreach (ToothPart part in ForThisTooth.Parts)
                    {
                        if (AlwaysIgnoreParts.Contains(part.PartType)) continue;
                        if (NonDeformableToothPartTypesInStaticImages.Contains(part.PartType)) continue;
                        box.ExtendBy(part.BoundingBox);
                    }
                }
                if (box.IsEmpty) return null;
                double displayPercentage = 5.0;
                // The box is widened by GetExtendedAxisLengthOffset with 5.0 before it is
                // returned.
                return box.GetExtendedAxisLengthOffset(displayPercentage);
            }

            /// <summary>
            /// Union of the per-tooth boxes. Teeth that yield null or empty boxes are skipped, and
            /// null is returned when none contribute.
            /// </summary>
            private static System.Nullable<ABox3> EstimateLargestToothBox(List<Tooth> forTheseTeeth)
            {
                if (forTheseTeeth == null || forTheseTeeth.Count == 0) return null;
                ABox3 largestBox = ABox3.EmptyBox;
                foreach (Tooth tooth in forTheseTeeth)
                {
                    ABox3? toothBox = EstimateLargestToothBox(tooth);
                    if (toothBox.HasValue)
                    {
                        if (!toothBox.Value.IsEmpty)
                        {
                            if (largestBox.IsEmpty) largestBox = toothBox.Value;
                            else largestBox.ExtendBy(toothBox.Value);
                        }
                    }
                }
                if (largestBox.IsEmpty)
                {
                    return null;
                }
                return largestBox;
            }



        }

        #endregion DeformableAntagonistImage


        #region Methods

        /// <summary>
        /// Either fully rebuilds distance-to-antagonist state (completeReset) or marks every queued
        /// part as changed for the timers to process. Work is always done on the jaw's dispatcher
        /// thread.
        /// </summary>
        public void UpdateEverythingSoon(bool completeReset)
        {
            // Does nothing once a hard shutdown has begun.
            if (ConfigBase.HasHardShutdownStarted) return;

            // Becomes the active instance even when events are ignored.
            ActiveDistanceToAntagonists = this;
            if (IgnoreEvents) return;

            // A partial update relies on an existing Scene, so without one it is upgraded to a
            // complete reset.
            if (!completeReset && Scene == null) completeReset = true;

            // With no jaw or no dispatcher, the flags are set so the next update clears the range
            // images and resets the textures.
            if (m_Jaw == null || m_Jaw.Dispatcher == null)
            {
                clearRangeImagesOnNextUpdate = true;
                resetAllTexturesOnNextUpdate = true;
                return;
            }

            // Calls from another thread are posted at Render priority with the same flag, and this
            // call returns at once.
            if (!m_Jaw.Dispatcher.CheckAccess())
            {
                m_Jaw.Dispatcher.BeginInvoke(new Action<bool>(UpdateEverythingSoon), System.Windows.Threading.DispatcherPriority.Render, new object[] { completeReset });
                return;
            }


            if (completeReset)
            {
                using (new HourGlassHolder())
                {
                    ClearAdditionalPartsToRespectOnMeshChanging();
                    m_DeformableAntagonistImageToothListInformationDirty = true;

                    if (m_Jaw != null)
                    {
                        // The scene is taken from the first part only.
                        foreach (ToothPart part in m_Jaw.AllParts)
                        {
                            Scene = part.Scene;
                            break;
                        }

                        // When the setting is on, visible waxups hide the waxed-out virtual tooth
                        // models of the same teeth. This is skipped in special mode or when
                        // visualization is off.
                        if (DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldHideToothModelsWhenWaxupsExistInSameReconstruction && !IsSpecialMode && m_VisualizeDistanceToAntagonists)
                        {
                            foreach (ToothPart waxupPart in m_Jaw.AllPartsOfTypes(ToothPartTypeCollection.WaxupsAnatomicFirst))
                            {
                                if (waxupPart.Visible)
                                {
                                    foreach (Tooth myTooth in waxupPart.Teeth)
                                    {
                                        foreach (ToothPart waxedOutPart in myTooth.GetAllPartsByType(ToothPartTypeCollection.WaxupVirtualToothModelsThatCanBeUsedToCreateWaxupReducedFirst))
                                        {
                                            waxedOutPart.Visible = false;
                                        }
                                    }
                                }
                            }
                        }

                    }

                    // The jaw may have no parts, so Scene can still be null. The same
                    // deferred-clear flags are then set.
                    if (Scene == null)
                    {
                        clearRangeImagesOnNextUpdate = true;
                        resetAllTexturesOnNextUpdate = true;
                        return;
                    }

                    // If this thread holds the scene's ID-map lock, the rebuild is posted again to
                    // the dispatcher instead of running under the lock.
                    if (Scene.LockMapIDToViewerObjectIsAcquiredByThisThread)
                    {
                        m_Jaw.Dispatcher.BeginInvoke(new Action<bool>(UpdateEverythingSoon), System.Windows.Threading.DispatcherPriority.Render, new object[] { completeReset });
                        return;
                    }

                    {
                        // Segmented inlay caches are rebuilt only when the cache setting is on.
                        // Candidates are the teeth whose reconstruction type is an inlay,
                        // collected only while neighbor distances are visualized.
                        if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayUseSegmentationToIgnoreScandata || DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandata)
                        {
                            if (DentalData.Config.ApplicationSettings.DistanceToAntagonist_InlayNeighborAlsoUseSegmentedScandataUseCache)
                            {
                                DestroySegmentedInlayCaches();
                                if (m_SegmentedInlayToothCandidates != null) m_SegmentedInlayToothCandidates.Clear();

                                if (VisualizeDistanceToNeighbors)
                                {
                                    foreach (Tooth thisT in m_Jaw.Teeth)
                                    {
                                        if (ReconstructionTypeCollection.Inlays.Contains(thisT.ReconstructionType))
                                        {
                                            m_SegmentedInlayToothCandidates.Add(thisT);
                                        }
                                    }

                                    if (m_SegmentedInlayToothCandidates != null && m_SegmentedInlayToothCandidates.Count > 0)
                                    {
                                        foreach (Tooth thisT in m_SegmentedInlayToothCandidates)
                                        {
                                            if (ReconstructionTypeCollection.Inlays.Contains(thisT.ReconstructionType))
                                            {
                                                ToothPart unsegmentedTp = thisT.GetPartByType(ToothPartTypeCollection.Unsegmented);
                                                ToothPart truebottompart = thisT.GetPartByType(new ToothPartTypeCollection(ToothPartType.Bottom, ToothPartType.Preparation));
                                                // A cache object needs both an unsegmented part and
                                                // a bottom or preparation part. Teeth missing either
                                                // are skipped.
                                                if (unsegmentedTp != null && truebottompart != null)
                                                {
                                                    GetOrCreateSegmentedInlayCacheObject(thisT, unsegmentedTp, truebottompart);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Drawing is suppressed during the rebuild. A redraw on dispose is
                        // enforced only if parts are still queued after the first timer ticks.
                        using (Viewer.SuppressDrawLock drawLock = Scene.GetSuppressDrawLock())
                        {
                            drawLock.EnforceDrawNowOnDispose = false;
                            // The nested partial call marks all queued parts as changed before the
                            // timers run.
                            UpdateEverythingSoon(false);

                            clearRangeImagesOnNextUpdate = true;
                            _jawUpdateDone = 0;
                            // Each counter pair is set 11 apart and its tick handler is called
                            // directly, so work starts at once instead of waiting for the timers.
                            _jawUpdateToDo = _jawUpdateDone + 11;
                            _jawUpdateTimer_Tick(null, null);

                            m_ToDoDone = 0;
                            m_ToDo = m_ToDoDone + 11;
                            _Timer_Tick(null, null);

                            if (m_ToothPartsToDo != null && m_ToothPartsToDo.Keys.Count > 0)
                            {
                                drawLock.EnforceDrawNowOnDispose = true;
                            }

                            // Listeners are notified only after the rebuild, still inside the draw
                            // lock.
                            InvokeTextureChanged();
                            InvokeOnEnabledDistabledStatusChangedIfRequired(false);
                            InvokeOnColorHealthyFlagsStatusChangedIfRequired(false);
                            InvokeOnConsideredToothPartListChanged(false);
                        }
                    }
                }
            }
            else
            {
                // Partial path: every queued part is re-marked as changed, and setting m_ToDo one
                // past m_ToDoDone asks the timer for one more step.
                lock (m_ToothPartsToDo)
                {
                    if (m_ToothPartsToDo != null)
                    {
                        List<ToothPart> l = new List<ToothPart>(m_ToothPartsToDo.Keys);
                        MarkAsChanged(l, false);
                    }
                    clearRangeImagesOnNextUpdate = true;
                    m_ToDo = m_ToDoDone + 1;
                }
            }
        }

        /// <summary>
        /// An articulator result sets the debug-write flag, queues a partial update and starts the
        /// timer that processes it.
        /// </summary>
        void articulatorResultUpdateEvent(object sender, RoutedEventArgs e)
        {
            this._debug_write_arti_images = true;
            this.UpdateEverythingSoon(false);
            _Timer.Start();

        }
        #endregion Methods
    }
}
