/*
 * Works out and applies the distance false colours for one tooth part. updateFalseColorsForPart is
 * the entry point, and it picks one of two paths. In the range-image path, UpdateNeighborInfos
 * fills the part's NeighborInfos, with FindNeighborPartToColor choosing each neighbour, and then
 * ColorPartByDistancesToRangeImages colours the part. In every other mode,
 * updateFalseColorsOfDesignedLayers colours the part against the objects from
 * GetObjectsForVisualization. The per-part ToothPartToDoInfo is the shared state: it carries the
 * neighbour images, the change numbers, the intrusion results and the pending collection action.
 * When a pendingActions list is given, the colouring is captured in a closure and runs later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DentalBaseDotNet;
using DentalServices;
using DentalConfigControl;
using DentalData;

using System.Diagnostics;
using DentalConfig;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        /// <summary>
        /// Recolours one part of the to-do list: a disposed part, or a hidden one when only
        /// visible parts are asked for, is left as it is (false). Otherwise the part's pending flag
        /// is cleared, its change numbers are recorded, and the colouring runs now or, when a list
        /// of pending actions is given, is added to it. The modes that use range images (antagonist,
        /// adjacent, scan data by range image) colour the part by its distances to the antagonist
        /// images and, when neighbours are shown, to its neighbours' images; the special modes
        /// colour the part against the objects GetObjectsForVisualization gives.
        /// </summary>
        private bool updateFalseColorsForPart(ToothPart part, ToothPartToDoInfo toDoInfo, bool onlyVisible, bool forceRedraw, List<Action> pendingActions)
        {
            if (part == null || toDoInfo == null || part.IsDisposedViewerObject)
                return false;
            if (onlyVisible && !part.Visible)
                return false;
            // Both are set before the colouring runs or is queued, so a queued colouring still
            // leaves the part marked with the change numbers it had at this moment.
            toDoInfo.UpdateColorsPendingFlag = false;
            toDoInfo.ViewerObjectChangeNumbers = part.ViewerObjectChangeNumbers;
            if (ModeUsesRangeImages)
            {
                // The same images as the distance under the mouse reads (the direct query).
                List<RangeImageObject> antagonistImages = null;
                // Without antagonist images the list stays null, and the part can still be
                // coloured against its neighbour images alone.
                if ((VisualizeDistanceToAntagonists || IsInDistanceToScanDataModeAndUsingRangeImage) && part.Teeth.Count > 0)
                    antagonistImages = GetAntagonistImagesForToothNumber(new ToothList(part.Teeth), true, true, false, false);
                // Must run before ColorPartByDistancesToRangeImages, which reads NeighborInfos;
                // special modes clear the neighbours even when VisualizeDistanceToNeighbors is
                // set.
                UpdateNeighborInfos(part, toDoInfo, VisualizeDistanceToNeighbors && !IsSpecialMode);
                return ColorPartByDistancesToRangeImages(part, toDoInfo, antagonistImages, MinValue, MaxValue, GPUAccelerationEnabledAndUsedInCurrentMode, pendingActions);
            }
            // With a queue, true only means the pass was queued; the result of
            // updateFalseColorsOfDesignedLayers is then dropped.
            if (pendingActions != null)
            {
                // The closure captures part, onlyVisible and forceRedraw, so the pass uses the
                // state at the time it runs, with no promise that the 1D texture already exists.
                pendingActions.Add(() => updateFalseColorsOfDesignedLayers(part, onlyVisible, forceRedraw, false));
                return true;
            }
            return updateFalseColorsOfDesignedLayers(part, onlyVisible, forceRedraw, false);
        }

        /// <summary>
        /// Colours a part through the engine by its distances to range images: the antagonist
        /// images first, then the images of its neighbours (NeighborInfos). The images used are
        /// recorded with their change numbers, so a later change of one of them makes the part
        /// pending again. The per-collider results are collected into the to-do info right after
        /// the colouring or, with GPU rendering (collectCollisionInfoLater), kept as its pending
        /// action for the distance under the mouse. With a list of pending actions the colouring
        /// is added to it instead of run now. False when there is no image to measure against.
        /// </summary>
        internal static bool ColorPartByDistancesToRangeImages(ToothPart part, ToothPartToDoInfo toDoInfo, List<RangeImageObject> antagonistImages, double minValue, double maxValue, bool collectCollisionInfoLater, List<Action> pendingActions)
        {
            // Distinct drops repeated antagonist images, so each one is measured once.
            var ris = new List<RangeImageObject>();
            if (antagonistImages != null)
                ris.AddRange(antagonistImages.Where(ri => ri != null && !ri.IsDisposedViewerObject).Distinct());
            // Marks where the antagonist images end in ris: for example, antagonists A, A, B give
            // ris {A, B} and a boundary of 2, and neighbour images follow at index 2 and up.
            // CollectCParamCollisonInfo gets this boundary to tell the two groups apart.
            int nAddedAntagonistImages = ris.Count;
            foreach (var neighborInfo in toDoInfo.NeighborInfos)
            {
                // A neighbour image that is already an antagonist image is not added again, so it
                // is counted only in the antagonist group.
                if (neighborInfo != null && neighborInfo.Image != null && !neighborInfo.Image.IsDisposedViewerObject && !ris.Contains(neighborInfo.Image))
                    ris.Add(neighborInfo.Image);
            }
            // ris is built at call time; a queued colorPart uses this list, not one built when it
            // runs.
            if (ris.Count == 0)
                return false;

            Action colorPart = () =>
            {
                // The change numbers are read before ColorModelByDistances, so the recorded
                // numbers match the transforms the colouring used.
                var usedImages = ris.Select(ri => new KeyValuePair<RangeImageObject, int>(ri, ri.LastTransformationChangedNumber)).ToList();
                // ColorModelByDistances fills cparams, and collect reads it later, so a queued
                // collect keeps it alive.
                var cparams = new RangeImageObject.ColorModelByDistancesParams();
                RangeImageObject.ColorModelByDistances(part, ViewerObject.TextureRegion.FIRST_USER, minValue, maxValue, ris, cparams);
                toDoInfo.LastUsedRangeImagesWithChangeNumber = usedImages;
                Action collect = () =>
                {
                    // Fresh values per colouring: CollectCParamCollisonInfo starts from NaN.
                    toDoInfo.MinIntrusion = toDoInfo.MaxIntrusion = double.NaN;
                    // The extreme vertices are reset together with the values, so no stale vertex
                    // survives a colouring that finds no intrusion.
                    toDoInfo.MinIntrusionVertex = toDoInfo.MaxIntrusionVertex = Vertex.NullPtr;
                    CollectCParamCollisonInfo(toDoInfo, cparams, nAddedAntagonistImages, ris);
                };
                // Each colouring replaces any earlier pending action, so only the latest cparams
                // are collected.
                if (collectCollisionInfoLater)
                    toDoInfo.DoCollectCParamCollisonInfoPendingAction = collect;
                else
                    collect();
            };
            if (pendingActions != null)
                pendingActions.Add(colorPart);
            else
                colorPart();
            // True also when the colouring was only queued.
            return true;
        }

        /// <summary>
        /// Keeps NeighborInfos[0] on the mesial and [1] on the distal neighbour of the part: the
        /// coloured part of the tooth next to the part's teeth, with a range image of it. The image
        /// is rendered again only when the neighbour changed or moved since; without a neighbour
        /// (or when neighbours are not shown) the entry lets go of its part and images.
        /// </summary>
        private void UpdateNeighborInfos(ToothPart part, ToothPartToDoInfo toDoInfo, bool showNeighbors)
        {
            // Index 0 looks for the mesial neighbour; every other index looks for the distal one.
            for (int i = 0; i < toDoInfo.NeighborInfos.Length; i++)
            {
                ToothPart neighborPart = showNeighbors ? FindNeighborPartToColor(part, i == 0) : null;
                var neighborInfo = toDoInfo.NeighborInfos[i];
                if (neighborPart == null)
                {
                    // Only the part reference is cleared; the slot stays in the array for reuse.
                    if (neighborInfo != null)
                        neighborInfo.ToothPart = null;
                    continue;
                }
                // Entries are created lazily, the first time a neighbour is found for that index.
                if (neighborInfo == null)
                    toDoInfo.NeighborInfos[i] = neighborInfo = new ToothPartToDoInfo.NeighborInfo();
                neighborInfo.ToothPart = neighborPart;
                // The existing image is reused while it is alive and the neighbour's change
                // numbers show no change since it was rendered.
                if (neighborInfo.Image != null && !neighborInfo.Image.IsDisposedViewerObject && neighborInfo.ViewerObjectChangeNumbers.NoChangeDetected(neighborPart.ViewerObjectChangeNumbers))
                    continue;

                ABox3 box = neighborPart.BoundingBox;
                // Nothing is rendered for an empty neighbour; any earlier image in the entry stays
                // as it is.
                if (box.IsEmpty || neighborPart.TriangleCount == 0)
                    continue;
                // The image looks along the line from the neighbour to the part, with the margin
                // and resolution of the static antagonist images.
                Vec3 direction = part.BoundingBox.IsEmpty ? Vec3.Zero : part.BoundingBox.Center - box.Center;
                direction.Normalize();
                // Normalizing a zero vector can give NaN or leave it zero; either way Z is used.
                if (direction.isNaN_Or_Infinity || direction.isZeroVector)
                    direction = Vec3.AxisZ;
                // Square side is the largest extent plus the margin. For example, extents (8,6,10)
                // with a margin of 2 give 12; at a resolution of 0.25 that is 12/0.25+1 = 49
                // pixels.
                double size = Math.Max(box.Extends.x, Math.Max(box.Extends.y, box.Extends.z)) + NonDeformableRangeImageForceRecreateSize;
                int pixels = (int)(size / NonDeformableRangeImageResolution + 1);
                // The previous image is disposed before the new one replaces it.
                if (neighborInfo.Image != null)
                    neighborInfo.Image.Dispose();
                var image = new RangeImageObject(neighborPart.Scene, size, size, pixels, pixels);
                // The temporary image is marked not to be serialized with the scene.
                image.SerializationDisabled = true;
                ConfigureRangeImageGPUMode(image, GPUAccelerationEnabled);
                // The rotation turns the Z axis onto the direction, so the image looks along it
                // from the neighbour's centre.
                image.MatrixToWorld = Matrix4.Rotation(Vec3.AxisZ, direction);
                image.Location = box.Center;
                // Taken before RenderModel, so the stored numbers describe the geometry that was
                // rendered.
                ViewerObjectChangeNumbers renderedChangeNumbers = neighborPart.ViewerObjectChangeNumbers;
                image.RenderModel(neighborPart);
                // Gives the new image a fresh LastTransformationChangedNumber, which
                // ColorPartByDistancesToRangeImages records as used.
                image.UpdateLastTransformationChangedTimeAndNumber();
                neighborInfo.Image = image;
                neighborInfo.ViewerObjectChangeNumbers = renderedChangeNumbers;
                // The matrices and the part's location at generation time are stored with the
                // image.
                neighborInfo.ImagePartMatrixDuringGeneration = neighborPart.MatrixToWorld;
                neighborInfo.ImageMatrixDuringGeneration = image.MatrixToWorld;
                neighborInfo.MyLastToothLocationDuringRangeImage = part.Location;
            }
        }

        /// <summary>
        /// The part of the to-do list on the tooth next to the part's teeth (mesial or distal,
        /// outside the part's own teeth), a visible one first; null when there is none.
        /// </summary>
        private ToothPart FindNeighborPartToColor(ToothPart part, bool mesial)
        {
            // m_ToothPartsToDo is shared with the rest of the class, so its keys are read only
            // while holding its lock.
            lock (m_ToothPartsToDo)
            {
                // The first tooth, in part.Teeth order, that has a usable neighbour part decides
                // the result.
                foreach (Tooth tooth in part.Teeth)
                {
                    Tooth neighbor = mesial ? tooth.MesialNeighbor : tooth.DistalNeighbor;
                    // In a part that spans adjacent teeth, a neighbour that belongs to the part
                    // itself is skipped.
                    if (neighbor == null || part.Teeth.Contains(neighbor))
                        continue;
                    // OrderByDescending on Visible puts visible parts first; among equals the
                    // ordering is stable, so key order decides.
                    ToothPart neighborPart = m_ToothPartsToDo.Keys.Where(p => p != part && !p.IsDisposedViewerObject && p.Teeth.Contains(neighbor)).OrderByDescending(p => p.Visible).FirstOrDefault();
                    if (neighborPart != null)
                        return neighborPart;
                }
            }
            return null;
        }

        /// <summary>
        /// generic function that handles all visualizations
        /// </summary>
        private bool updateFalseColorsOfDesignedLayers(ToothPart part, bool onlyVisible, bool forceRedraw, bool promiseThat1DTextureWasAlreadyCreated)
        {
            // Returns false, with nothing changed, when the part is null, when either object
            // list is null, or when a needed list is empty (angle-to-axis mode needs no reference
            // objects); true means the pass ran, even if no colours were drawn.
            if (part == null)
                return false;
            List<ViewerObject> toObjs = null;
            List<ViewerObject> vObjs = null;
            // toObjs are the objects that get the colour texture; vObjs are the objects distances
            // are measured to.
            GetObjectsForVisualization(part, out toObjs, out vObjs);
            if (toObjs == null || vObjs == null)
                return false;
            if (toObjs.Count == 0 || (vObjs.Count == 0 && this.Mode != IDistanceToAntagonistVisualizationMode.AngleToAxis))
                return false;
            // The signed-distance mode depends on both the mode and the part.
            int signedDistanceMode = GetSignedDistanceMode(Mode, part);

            // The flag is read once, and the stopwatch exists only when it is set.
            bool debugMode = DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode;
            Stopwatch sw = null;
            if (debugMode)
            {
                sw = new Stopwatch();
                sw.Start();
            }
            // Set as soon as the input checks pass, even if no branch below draws anything.
            _HasVisualizations = true;
            bool visualized = false;
            if (this.Mode == IDistanceToAntagonistVisualizationMode.AngleToAxis)
            {
                visualized = true;
                // Each coloured object goes to _textureModeBackup before its texture material mode
                // is changed below.
                toObjs.ForEach(v =>
                {
                    _textureModeBackup.AddIfNeeded(v);
                });
                // Angles are measured to UserNormal, so this is the one mode that needs no
                // reference objects.
                ViewerObject.VisualizeAnglesToAxisWithFalseColorsInTexture(
                    toObjs,
                    UserNormal,
                    DistanceTextureId,
                    MinValue,
                    MaxValue,
                    DentalData.Config.ApplicationSettings.SpaceRulerSurfaceAngleMaxEdges,
                    DentalData.Config.ApplicationSettings.SpaceRulerSurfaceAngleNormalRadius,
                    true,
                    VisualizeAnglesToAxisWithFalseColorsInTextureAccordingToRightAngle,
                    promiseThat1DTextureWasAlreadyCreated);
            }
            else if (vObjs.Count > 0)
            {
                toObjs.ForEach(v =>
                {
                    _textureModeBackup.AddIfNeeded(v);
                });

                // Bar parts with signed distance pass MaxValue as the range with offset 0; every
                // other case passes the span from MinValue. For example, MinValue -0.5 and
                // MaxValue 1.5 give a span of 2.0 starting at -0.5.
                if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceToJawToBarRestorationDeliveryDirection)
                {
                    if (BarDistanceToAnatomicVisualizeTo.Contains(part.PartType))
                    {
                        if (this.ModeUsesSignedDistance)
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue, 0, 0, false, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated, false);
                            visualized = true;
                        }
                        else
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                            visualized = true;
                        }
                    }
                    else
                    {
                        if (this.ModeUsesSignedDistance)
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                            visualized = true;
                        }
                        else
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                            visualized = true;
                        }
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceDistanceToAbutment)
                {
                    // Other part types leave visualized false, so their colour display is removed
                    // below.
                    if (DistanceToAbutmentVisualizeFrom.Contains(part.PartType) || DistanceToAbutmentVisualizeTo.Contains(
                            part.PartType))
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceSurfaceSurfaceToJaw)
                {
                    if (ModeUsesSignedDistance)
                    {
                        // The signed variant also passes MinValue and MaxValue as extra limits,
                        // and both variants pass Inverted.
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue, 0, 0, true, signedDistanceMode, MinValue, MinValue, MaxValue, promiseThat1DTextureWasAlreadyCreated, this.Inverted);
                        visualized = true;
                    }
                    else
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated, this.Inverted);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.ClearanceSegmentAutoLimited)
                {
                    if (ModeUsesSignedDistance)
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                        visualized = true;
                    }
                    else
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.StepDistanceToCliffEdge ||
                    this.Mode == IDistanceToAntagonistVisualizationMode.StepDistanceWidthOfCliff)
                {
                    // Stays 0 when the first reference object is an ortho-reduced part or a
                    // virtual preparation.
                    double cliffDistance = 0.0;
                    var tooth = part.Tooth;
                    if (part.PartType == ToothPartType.StepFullRest || part.PartType == ToothPartType.ToothAbutment || part.PartType == ToothPartType.ToothAbutmentPrep || ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values.Contains(part.PartType))
                    {
                        // Only the first reference object decides which variant is used.
                        ToothPart preparation = vObjs[0] as ToothPart;
                        if ((preparation != null) && (((ToothPartTypeCollection.OrthoReducedParts).Contains(preparation.PartType)) || (ToothPartTypeCollection.VirtualPreparations).Contains(preparation.PartType)))
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue, cliffDistance, MinValue, true, -102, 0, MinValue, MaxValue, promiseThat1DTextureWasAlreadyCreated, Inverted);
                        }
                        else
                        {
                            // Falls back to the crown cliff construction parameter only in
                            // width-of-cliff mode and not for StepFullRest. For example, NaN from
                            // the ortho data and a parameter of 0.8 give 0.8; a parameter that is
                            // also NaN gives 0.
                            cliffDistance = Ortho.DataManager.GetOrthoReducedToothTargetRestorativePartRequiredDistance(tooth, part);
                            if (double.IsNaN(cliffDistance) && this.Mode == IDistanceToAntagonistVisualizationMode.StepDistanceWidthOfCliff && part.PartType != ToothPartType.StepFullRest)
                            {
                                cliffDistance = tooth.GetConstructionParam(ConstructionParam.CrownCliffDistance);
                            }
                            // NaN and non-positive distances become 0.
                            if (double.IsNaN(cliffDistance) || cliffDistance <= 0)
                                cliffDistance = 0;
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue, cliffDistance, MinValue, true, -103, 0, MinValue, MaxValue, promiseThat1DTextureWasAlreadyCreated, Inverted);
                        }
                        visualized = true;
                    }
                    else if ((ToothPartTypeCollection.OrthoReducedParts).Contains(part.PartType) ||
                        (ToothPartTypeCollection.VirtualPreparations).Contains(part.PartType))
                    {
                        // Ortho-reduced and virtual-preparation parts pass negated MaxValue
                        // limits; any other part type in these two modes draws nothing and loses
                        // its display below.
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, false,
                            signedDistanceMode, -MaxValue, -MaxValue, MinValue, promiseThat1DTextureWasAlreadyCreated, Inverted);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceSurfaceThickness)
                {
                    // Inverted is passed only when the setting allows reversed thickness colours.
                    if (DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizeThicknessAllowReverseColors && this.Inverted)
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, -300, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated, Inverted);
                    }
                    else
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, -300, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                    }
                    visualized = true;
                }
                else
                {
                    // Every mode without its own branch uses the span from MinValue and the
                    // signed-distance mode.
                    ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, DistanceTextureId, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                    visualized = true;
                }
            }
            // sw is non-null exactly when debugMode is set, so the elapsed time is read only in
            // the debug block.
            if (sw != null)
            {
                sw.Stop();
            }
            if (debugMode)
            {
                // The per-run counter is raised atomically; it is not reset here.
                var numInRun = Interlocked.Increment(ref _updateFalseColorsOfDesignedLayers_count_per_run);
                string runInfo = "{RunNum="
                    + _updateFalseColorsActuallyWorkDoneCount
                    + ", NumInRun=" + numInRun
                    + ", jawUpdateToDo = " + _jawUpdateToDo
                    + ", ToDo=" + m_ToDo
                    + ", m_ToDoDone=" + m_ToDoDone
                    + "}";
                Trace.WriteLine("VisualizeSpecialDistance(Run=" + runInfo
                    + ", Mode = " + this.Mode
                    + ", AnythingVisualized=" + visualized
                    + ", On ={" + String.Join(";", toObjs.Select(p => p.Name)) + "}"
                    + ", ToThisObjects={" + String.Join(";", vObjs.Select(p => p.Name)) + "}"
                    + ", SignedDistanceMode=" + signedDistanceMode
                    + " ,EllapsedTime = " + sw.ElapsedMilliseconds + "ms)");
            }
            // After a drawn pass, each object switches to the distance texture mode, and
            // CustomUserArea is copied into CustomUserArea2.
            if (visualized)
            {
                foreach (var viewerObject in toObjs)
                {
                    viewerObject.SetTextureMaterialMode(DistanceTextureId, TextureMaterialMode.VisualizeDistanceToAntagonistsMode);
                    var diffTexture = viewerObject.GetTexture(DistanceTextureId);
                    if (diffTexture != null)
                        diffTexture.CustomUserArea2 = diffTexture.CustomUserArea;
                }
            }
            else
            {
                // When nothing was drawn, each target object's false-colour display is removed.
                foreach (var viewerObject in toObjs)
                {
                    DestroyFalseColorDisplayForPart(viewerObject, false);
                }
            }

            // The redraw is forced whether or not anything was drawn.
            if (forceRedraw)
                this.Scene.EnforceDrawNow();
            // True means the pass ran through, even when visualized is false.
            return true;
        }
    }
}
