/*
 * Decides, for one tooth part and the current visualization mode, which viewer objects get a
 * distance false color and which objects the distances are measured to. GetObjectsForVisualization
 * fills two out lists: the first holds the colored parts, the second the reference parts. Helpers
 * find the nearest situ scan of a tooth, remove the distance-shader texture from a part, and fold
 * per-collider distance results into a part's intrusion data, reading antagonist colliders first
 * and neighbor colliders after them. The UpdateByTimerMilliseconds setter runs
 * updateByTimer_CheckChanged, which creates, retimes or stops _Timer. Each tick calls
 * updateFalseColors while m_ToDo differs from m_ToDoDone, and the flag setters request a full
 * update through UpdateEverythingSoon(true).
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib.Ortho;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.Windows.Threading;


namespace DentalHelperLib
{
    /// <summary>
    /// Helper class to visualize the Distances between Parts with a False color Shader
    /// </summary>

    public partial class IDistanceToAntagonists : IDisposable
    {
        /// <summary>
        /// Gets the pairs of ToothParts that should be largely distance colorized. Attention: The resulting distance colorizing might be influenced by other parameters. (see getFinalParameters
        /// )
        /// </summary>
        /// <param name="in_part"></param>
        /// <param name="visualizeOnThisObjects"></param>
        /// <param name="distanceToThisObjects"></param>
        private void GetObjectsForVisualization(ToothPart in_part, out List<ViewerObject> visualizeOnThisObjects, out List<ViewerObject> distanceToThisObjects)
        {
            // Both lists start empty, so every early return gives the caller two valid, empty
            // lists rather than null.
            distanceToThisObjects = new List<ViewerObject>();
            visualizeOnThisObjects = new List<ViewerObject>();

            if (in_part == null)
            {
                return;
            }

            // A null restriction set allows every tooth number; otherwise parts of teeth outside
            // the set get no visualization at all.
            if (this._RestrictToThisToothNumbers != null)
            {
                if (!this._RestrictToThisToothNumbers.Contains(in_part.Tooth.ToothNumber))
                {
                    return;
                }
            }

          
            // Treatment plan options are only used when the focus-mode setting is on, and a
            // missing setting counts as on. With tpopts null, the virtual preparation search in
            // the veneer/stump branch can never match, so that branch falls back to the anatomic
            // reduced part.
            TreatmentPlanOptions tpopts = DentalData.Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode.GetValueOrDefault(true) ? m_Jaw.TreatmentPlanOptions : null;
       

            // DistanceToTarget measures the part against whatever the thickness ruler logic
            // reports as its counterpart.
            if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToTarget)
            {
                if (!PartsForVisualizationOfVisibleReconstructionsInThatOrder.Contains(in_part.PartType))
                {
                    return;
                }
                ToothPart objnearestpoint = null;
                double mindistance = double.MaxValue;
                // Mesh accelerators are prepared before findNearestPoint searches this part's
                // mesh.
                in_part.InitMeshAcceleratorsIfNotPerformanceCritical(false, true);
                
                // The mesh point nearest to the part's own center, searched with no distance limit
                // (double.MaxValue), seeds the thickness input. When no point is found, the
                // ObjectPartInfo is built from the part alone.
                ObjectPartInfo nearestpoint = in_part.findNearestPoint(in_part.GetCenter(), mindistance);
                var infs =
                    SpaceRulerHelper.DetermineThicknessInput(
                        nearestpoint == null
                            ? new ObjectPartInfo(in_part)
                            : new ObjectPartInfo(in_part, nearestpoint.Vertex), ref objnearestpoint,
                        SpaceRulerHelper.Mode.DISTANCETOANTAGONIST);

                // When DetermineThicknessInput returns null, both lists stay empty. Otherwise each
                // distinct non-null object becomes a distance target; an object that is not a
                // ToothPart turns into null through the as-cast, and the final RemoveAll drops it.
                if (infs != null)
                {
                    foreach (ObjectPartInfo inf in infs)
                    {
                        if (inf.obj != null && !distanceToThisObjects.Contains(inf.obj as ToothPart))
                        {
                            distanceToThisObjects.Add(inf.obj as ToothPart);
                        }
                    }
                    // The part is colored whenever the ruler returned a list, even an empty one.
                    visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                }
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToVeneerStumpOrReduced || Mode == IDistanceToAntagonistVisualizationMode.DistanceToVeneerStumpOrReducedInteractive)
            {
                if (!PartsForVisualizationOfVisibleReconstructionsInThatOrder.Contains(in_part.PartType))
                {
                    return;
                }
                // For crowns, veneers and pontics the target is searched in this order: an allowed
                // virtual preparation reduced part whose ortho part is this part; the
                // ANATOMICREDUCED part; for reconstructions that are neither pontics nor
                // adjustable veneers, DataManager's restorative target part; and for a PONTIC
                // part, REDUCED and then REDUCEDPART2.
                Tooth t = in_part.Tooth;
                ToothPart targetpart = null;
                if (in_part.PartType == ToothPartType.CROWN || in_part.PartType == ToothPartType.VENEER || in_part.PartType == ToothPartType.PONTIC)
                {
                    foreach (ToothPart p in t.GetPartsOfTypes(ToothPartTypeCollection.VirtualPreparationReducedParts))
                    {
                        // Unset include options count as true. An option set to false excludes
                        // virtual preparation parts whose type contains a veneer or a crown
                        // respectively, and the break keeps the first part that passes.
                        if (DataManager.GetOrthoPartOfVirtualPreparationPart(p) == in_part
                            && tpopts != null
                            && (tpopts.InteractiveSessionIncludeVeneer.GetValueOrDefault(true) || !ToothPartTypeCollection.AnyPartTypesThatContain_Veneer.Contains(p.PartType))
                            && (tpopts.InteractiveSessionIncludeCrown.GetValueOrDefault(true) || !ToothPartTypeCollection.AnyPartTypesThatContain_Crown.Contains(p.PartType))
                            )
                        {
                            targetpart = p;
                            break;
                        }
                    }
                    if (targetpart == null) {
                        targetpart = t[ToothPartType.ANATOMICREDUCED];
                    }
                 
                    if (targetpart == null && !ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.ADJUSTABLE_VENEER)
                    {
                        targetpart = DataManager.GetOrthoReducedToothTargetRestorativePart(t, in_part, null);
                       
                        if (targetpart == null && in_part.PartType == ToothPartType.PONTIC)
                        {
                            targetpart = t[ToothPartType.REDUCED];
                            if (targetpart == null)
                            {
                                targetpart = t[ToothPartType.REDUCEDPART2];
                            }
                        }
                    }
                }
                else if (ToothPartTypeCollection.VirtualPreparationReducedParts.Contains(in_part.PartType))
                {
                    targetpart = DataManager.GetOrthoPartOfVirtualPreparationPart(in_part);
                    if (targetpart != null)
                    {
                        ToothPart orthoreduceda = DataManager.GetOrthoPartOfVirtualPreparationPart(in_part);
                        if (orthoreduceda != null)
                        {
                            targetpart = orthoreduceda;
                        }
                    }
                }
                else if (ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values.Contains(in_part.PartType))
                {
                    // get the matching reduced or anatomic. Prefer reduced, ifg both are present
                    ToothPartType sourcept = ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Keys.First(x => ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart[x] == in_part.PartType);
                    ToothPartType restype = ToothPartTypeCollection.MapVirtualPreparationToReducedToothPart[sourcept];

                    targetpart = t[restype];
                    if (targetpart == null)
                    {
                        targetpart = t[sourcept];
                    }
                }

                // Without a target both lists stay empty. Otherwise accelerators are prepared on
                // both meshes, and the pair becomes a single source and a single target.
                if (targetpart != null)
                {
                    in_part.InitMeshAcceleratorsIfNotPerformanceCritical(false, true);
                    targetpart.InitMeshAcceleratorsIfNotPerformanceCritical(false, true);

                    distanceToThisObjects = new List<ViewerObject>() { targetpart };
                    visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                }
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.ReducedPartDistanceToMusclesOrMergedParts)
            {
                // Only anatomic, merged or reduced parts take part in this mode.
                if (!ToothPartTypeCollection.AnatomicParts.Contains(in_part.PartType) && !ToothPartTypeCollection.MergedParts.Contains(in_part.PartType) && !ToothPartTypeCollection.ReducedParts.Contains(in_part.PartType))
                {
                    return;
                }

                // A part can belong to several teeth, so one reference is collected per tooth and
                // duplicates across teeth are skipped.
                foreach (Tooth t in in_part.Teeth)
                {
                    ViewerObject ref1 = null, ref2 = null;
                    // ModeReducedPartsVisualizeOnShrinkedParts is tri-state: false allows only the
                    // anatomic side to be colored, true only the reduced side, and null both. A
                    // merged part built from anatomic sources is measured to the highest-priority
                    // reduced part, and one built from reduced sources to the highest-priority
                    // anatomic part; the anatomic check is tried first.
                    if (ToothPartTypeCollection.MergedParts.Contains(in_part.PartType))
                    {
                        if (in_part.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.AnatomicParts, true).Count > 0
                            && (ModeReducedPartsVisualizeOnShrinkedParts == false || ModeReducedPartsVisualizeOnShrinkedParts == null))
                        {
                            // anatomic
                            ref1 = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(ToothPartTypeCollection.ReducedParts));

                            ref2 = in_part;
                        }
                        else if (in_part.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.ReducedParts, true).Count > 0
                                 && (ModeReducedPartsVisualizeOnShrinkedParts != false || ModeReducedPartsVisualizeOnShrinkedParts == null))
                        {
                            ref1 = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(ToothPartTypeCollection.AnatomicParts));
                            ref2 = in_part;
                        }
                    }
                    else
                    {
                        // An anatomic part is measured to the highest-priority merged part if that
                        // merge contains reduced sources, otherwise to the highest-priority
                        // reduced part. Example: a tooth with anatomic A, reduced R and merged M
                        // built from R colors A by its distance to M.
                        if (ToothPartTypeCollection.AnatomicParts.Contains(in_part.PartType) && (ModeReducedPartsVisualizeOnShrinkedParts == false || ModeReducedPartsVisualizeOnShrinkedParts == null))
                        {
                            // anatomic
                            ToothPart merged = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(ToothPartTypeCollection.MergedParts));
                            if (merged != null && merged.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.ReducedParts, true).Count > 0)
                            {
                                ref1 = merged;
                            }
                            else
                            {
                                ref1 = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(ToothPartTypeCollection.ReducedParts));
                            }

                            ref2 = in_part;
                        }
                        else if (ToothPartTypeCollection.ReducedParts.Contains(in_part.PartType) && (ModeReducedPartsVisualizeOnShrinkedParts == true || ModeReducedPartsVisualizeOnShrinkedParts == null))
                        {
                            ToothPart mergedpart = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(ToothPartTypeCollection.MergedParts));
                            if (mergedpart != null && mergedpart.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.AnatomicParts, true).Count > 0)
                            {
                                ref1 = mergedpart;
                            }
                            else
                            {
                                ref1 = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(ToothPartTypeCollection.AnatomicParts));
                            }

                            ref2 = in_part;
                        }
                    }
                    // ref1 is null when no part of the wanted type exists. The part can still be
                    // added to the colored list while having no reference in the distance list.
                    if (ref1 != null && !distanceToThisObjects.Contains(ref1)) distanceToThisObjects.Add(ref1);
                    if (ref2 != null && !visualizeOnThisObjects.Contains(ref2)) visualizeOnThisObjects.Add(ref2);
                }

                
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.AbutmentDistanceToPrep)
            {
                // Abutment mode works in both directions: a From part is measured to the
                // highest-priority To part of its own tooth, and a To part to the highest-priority
                // From part. A type found in both sets is treated as From.
                if (!DistanceToAbutmentVisualizeFrom.Contains(in_part.PartType) && !DistanceToAbutmentVisualizeTo.Contains(in_part.PartType)) return;

                if (DistanceToAbutmentVisualizeFrom.Contains(in_part.PartType))
                {
                    visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                    ToothPart obj = in_part.Tooth.PartPrioritiesGetHighestPart(in_part.Tooth.GetPartsOfTypes(DistanceToAbutmentVisualizeTo));

                    if (obj != null && !distanceToThisObjects.Contains(obj)) distanceToThisObjects.Add(obj);
                }
                else if (DistanceToAbutmentVisualizeTo.Contains(in_part.PartType))
                {
                    visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                    ToothPart obj = in_part.Tooth.PartPrioritiesGetHighestPart(in_part.Tooth.GetPartsOfTypes(DistanceToAbutmentVisualizeFrom));

                    if (obj != null && !distanceToThisObjects.Contains(obj)) distanceToThisObjects.Add(obj);
                }
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAnatomicOrAnatomicDistanceToBarOrMergedBar)
            {
                // Bar mode colors bar-side parts against the anatomic side and anatomic-side parts
                // against the bar side. Any other part type returns with empty lists.
                if (!BarDistanceToAnatomicVisualizeFrom.Contains(in_part.PartType) && !BarDistanceToAnatomicVisualizeTo.Contains(in_part.PartType)) return;

                if (BarDistanceToAnatomicVisualizeFrom.Contains(in_part.PartType))
                {
                    visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                    // Every bar part of the tooth, merged ones included, becomes a target;
                    // Distinct removes repeated entries.
                    distanceToThisObjects.AddRange(in_part.Tooth.GetPartsOfTypes(ToothPartTypeCollection.BarPartsWithMerged));
                    distanceToThisObjects = distanceToThisObjects.Distinct().ToList();

                    // Otherwise we have a problem, as we will see the result of a merged bar on its original untrimmed bar. which will be quite ugly.
                    List<ViewerObject> mergedBars = distanceToThisObjects.Where(vo => (vo as ToothPart).PartType == ToothPartType.BARMERGE2 || (vo as ToothPart).PartType == ToothPartType.BARMERGE3).ToList();
                    // When the setting asks for the original bar and the tooth's BAR part was
                    // processed by the shrink bar segment processor, all merged bars are dropped.
                    // The list is also cleared, so the next step keeps the plain bars. The bar is
                    // the part itself when the part is a BAR.
                    if (DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizeBarToAnatomicMergedPonticsInBarUseOriginalBarInstead && mergedBars.Count > 0)
                    {
                        ToothPart bar = in_part.PartType == ToothPartType.BAR ? in_part : in_part.Tooth[ToothPartType.BAR];
                        if (bar != null && bar.GetProcessorsUsed("DentalProcessors.ShrinkBarSegmentToothProcessor"))
                        {
                            // remove ALL merged bars, as they will be no longer used
                            distanceToThisObjects.RemoveAll(vo => mergedBars.Contains(vo));
                            mergedBars.Clear();
                        }
                    }

                    // When merged bars remain, every non-merged bar part is removed. Only merged
                    // bars and any non-bar targets stay.
                    if (mergedBars.Count > 0)
                    {
                        // remove ALL other bar which are no merged bars by now! Otherwise we will see partial colorization from the wron t bar! ALl bars are getting triuimmed to the best fit point
                        distanceToThisObjects.RemoveAll(vo => !mergedBars.Contains(vo) && ToothPartTypeCollection.BarPartsWithMerged.Contains((vo as ToothPart).PartType));
                    }
                }
                else if (BarDistanceToAnatomicVisualizeTo.Contains(in_part.PartType))
                {
                    // In the reverse direction the part is measured to every anatomic and reduced
                    // part of all teeth on its side of the jaw. IsUpper being null or false
                    // selects the lower teeth.
                    visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                    // Only texture slot 0 of an UPPERJAW part is touched; all other part types
                    // keep their texture unchanged.
                    if (in_part.PartType == ToothPartType.UPPERJAW)
                    {
                        // make 3D texture if texture is 2d
                        ITexture t = in_part.GetTexture(0);
                        if (t != null && t.Dimension == 2)
                        {
                            in_part.SetTexture(0, false, t);
                        }
                    }
                    // Join merges the anatomic and reduced type collections into one filter for
                    // the loop below.
                    ToothPartTypeCollection tptc = ToothPartTypeCollection.AnatomicParts.Join( ToothPartTypeCollection.ReducedParts);
                    foreach (Tooth t in (in_part.IsUpper == true) ? in_part.Jaw.UpperTeeth : in_part.Jaw.LowerTeeth)
                    {
                        foreach (ToothPart tp in t.GetPartsOfTypes(tptc))
                        {
                            if (!distanceToThisObjects.Contains(tp))
                            {
                                distanceToThisObjects.Add(tp);
                            }
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.PreOpDistanceToScanDataOpDistanceToPreOp)
            {
                // Pre-op/scan-data mode colors only parts whose type is in
                // DistanceToScanDataVisualizeTo. The targets are all parts of the From types on
                // the same side of the jaw, each added once.
                if (!DistanceToScanDataVisualizeTo.Contains(in_part.PartType))
                    return;

                visualizeOnThisObjects = new List<ViewerObject>() { in_part };

                if (in_part.PartType == ToothPartType.UPPERJAW)
                {
                    // make 3D texture if texture is 2d
                    ITexture t = in_part.GetTexture(0);
                    if (t != null && t.Dimension == 2)
                    {
                        in_part.SetTexture(0, false, t);
                    }
                }

                ToothPartTypeCollection parttypeoptions = DistanceToScanDataVisualizeFrom;


                foreach (Tooth t in (in_part.IsUpper == true) ? in_part.Jaw.UpperTeeth : in_part.Jaw.LowerTeeth)
                {
                    foreach (ToothPart tp in t.GetPartsOfTypes(parttypeoptions))
                    {
                        if (!distanceToThisObjects.Contains(tp))
                        {
                            distanceToThisObjects.Add(tp);
                        }
                    }
                }
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.VisualizeAxisAndAngle)
            {
                // In axis and angle mode the part is both the colored object and its own
                // reference.
                if (!AnglesToAxisVisualizeFrom.Contains(in_part.PartType))
                    return;

                visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                distanceToThisObjects = new List<ViewerObject>() { in_part };
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.VisualizeAllepositionAndVictim)
            {
                // Situ mode colors the part and measures it to the situ scan found for each of its
                // teeth, adding each scan once.
                if (!SituPreOpTo.Contains(in_part.PartType))
                {
                    return;
                }

                visualizeOnThisObjects = new List<ViewerObject>() { in_part };
                foreach (Tooth t in in_part.Teeth)
                {
                    ToothPart situToothPart = FindPossibleSituScanForTooth(t);
                    if (situToothPart != null && !distanceToThisObjects.Contains(situToothPart))
                    {
                        distanceToThisObjects.Add(FindPossibleSituScanForTooth(t));
                    }
                }
            }
            // Nulls added by any branch are stripped here, so the distance list never hands a null
            // target to the caller.
            distanceToThisObjects.RemoveAll(v => v == null);
        }

        /// <summary>
        /// The search runs in this order: the tooth's own ALLOSITION part; null for multidie teeth
        /// or a tooth without a jaw; then the jaw's ALLOSITION parts on the tooth's side, where a
        /// null IsUpper counts as lower. A single candidate is returned directly; among several,
        /// the one whose Location lies closest to the tooth center wins.
        /// </summary>
        public ToothPart FindPossibleSituScanForTooth(Tooth t)
        {
            if (t == null)
            {
                return null;
            }
            ToothPart arg = t[ToothPartType.ALLOSITION];
            if (arg != null)
            {
                return arg;
            }

            if (t.IsMultidie)
            {
                return null;
            }
            Jaw t_jaw = t.Jaw;
            if (t_jaw == null)
            {
                return null;
            }

            System.Collections.Generic.List<ToothPart> pllt = t_jaw.AllPartsOfType(ToothPartType.ALLOSITION, t.IsUpper.GetValueOrDefault(false));
            if (pllt == null || pllt.Count == 0)
            {
                return null;
            }

            if (pllt.Count == 1)
            {
                return pllt[0];
            }

            // get matching
            ToothPart res = pllt[0];
            Vec3 center = t.Center.GetValueOrDefault(Vec3.Zero);
            double dist = double.MaxValue;
            foreach (ToothPart cur in pllt)
            {
                Vec3 loc = cur.Location;
                double curdist = loc.distanceTo(center);
                if (double.IsNaN(curdist)) continue;
                if (curdist < dist)
                {
                    res = cur;
                    dist = curdist;
                }
            }

            return res;
        }

        /// <summary>
        /// Removes texture shading from a dead object
        /// </summary>
        /// <param name="part"></param>
        private void DestroyFalseColorDisplayForPart(ViewerObject part,bool preserveExistingTexture)
        {
            if (part == null)
            {
                return;
            }
            part.SetTexture((int)IViewerObjectTextureSemantic.DISTANCESHADER, false, preserveExistingTexture ? part.GetTexture((int)IViewerObjectTextureSemantic.DISTANCESHADER) : null);
            part.SetDistanceShaderVisualizationEnabledFlag((int)IViewerObjectTextureSemantic.DISTANCESHADER, false, true);

            if (_textureModeBackup != null)
            {
                _textureModeBackup.RestoreAndRemove(part);
            }
        }

        /// <summary>
        /// Each per-collider entry pairs a distance (Key) with its vertex (Value). The first
        /// nAddedAntagonistImage entries are antagonists: the largest Key across them and the
        /// smallest Key each replace the part's values when those are NaN or less extreme. Example:
        /// antagonist maxima 0.3 and 0.5 with MaxIntrusion NaN give 0.5 and its vertex.
        /// </summary>
        private static void CollectCParamCollisonInfo(ToothPartToDoInfo info, RangeImageObject.ColorModelByDistancesParams cparams, int nAddedAntagonistImage, List<RangeImageObject> ris)
        {
            int i = 0;
            // Get Intrusion information from antagonists
            if (nAddedAntagonistImage > 0 && cparams.out_max_distance_per_collider.Count > i)
            {
                i = 0;
                for (; i < nAddedAntagonistImage; i++)
                {
                    double max = cparams.out_max_distance_per_collider[i].Key;
                    if (double.IsNaN(info.MaxIntrusion) || info.MaxIntrusion < max)
                    {
                        info.MaxIntrusionVertex = cparams.out_max_distance_per_collider[i].Value;
                        info.MaxIntrusion = max;
                    }
                    double min = cparams.out_min_distance_per_collider[i].Key;
                    if (double.IsNaN(info.MinIntrusion) || info.MinIntrusion > min)
                    {
                        info.MinIntrusion = min;
                        info.MinIntrusionVertex = cparams.out_min_distance_per_collider[i].Value;
                    }
                }
            }

            // collect neighbor info
            for (int j = 0; j < info.NeighborInfos.Length; j++)
            {
                if (info.NeighborInfos[j] != null && info.NeighborInfos[j].Image != null
                    && ris.Contains(info.NeighborInfos[j].Image)
                    && cparams.out_max_distance_per_collider.Count > i)
                {
                    info.NeighborInfos[j].MaxIntrusion = cparams.out_max_distance_per_collider[i].Key;
                    info.NeighborInfos[j].MinIntrusion = cparams.out_min_distance_per_collider[i].Key;
                    info.NeighborInfos[j].MaxIntrusionVertex = cparams.out_max_distance_per_collider[i].Value;
                    info.NeighborInfos[j].MinIntrusionVertex = cparams.out_min_distance_per_collider[i].Value;
                    i++;
                }
            }
        }

        /// <summary>
        /// maximum used value and thickness values
        /// </summary>
        /// <returns>the highest found maximum distance value or 0 if jaw was invalid.</returns>
        public double MaxMinThickness
        {
            // Returns the largest DIMENSIONOFFSET_WITH_MAX_THICKNESS parameter over the teeth of
            // the pending parts, or of FindPartsToColor when nothing is pending. The start value
            // of 0 means negative parameters never win, and the snapshot of keys is taken under
            // the lock on m_ToothPartsToDo.
            get
            {
                if (m_Jaw == null || m_ToothPartsToDo == null)
                {
                    return 0;
                }
                double maxthickness = 0;
                lock (m_ToothPartsToDo)
                {
                    List<ToothPart> parts = m_ToothPartsToDo.Count > 0 ? m_ToothPartsToDo.Keys.ToList() : FindPartsToColor();
                    foreach (ToothPart part in parts)
                    {
                        if (part.Tooth.GetConstructionParam(ConstructionParam.DIMENSIONOFFSET_WITH_MAX_THICKNESS, false) > maxthickness)
                        {
                            maxthickness = part.Tooth.GetConstructionParam(ConstructionParam.DIMENSIONOFFSET_WITH_MAX_THICKNESS, false);
                        }
                    }
                }
                return maxthickness;
            }
        }
        

        /// <summary>
        /// Defines whether or not the preparation or components should be visibly distance colored to neighbors of the same jaw
        /// </summary>
        public bool VisualizeDistanceToNeighbors { get => m_VisualizeDistanceToNeighbors; set
            {
                if (m_VisualizeDistanceToNeighbors != value)
                {
                    m_VisualizeDistanceToNeighbors = value;
                    UpdateEverythingSoon(true);
                }
            } }
        /// <summary>
        /// Defines whether or not the preparation should be visibly distance colored to ANTAGONISTS
        /// </summary>
        public bool VisualizeDistanceToAntagonists { get => m_VisualizeDistanceToAntagonists; set
            {
                if (m_VisualizeDistanceToAntagonists != value)
                {
                    DestroyAllAntagonistImages();
                    m_VisualizeDistanceToAntagonists = value;
                    UpdateEverythingSoon(true);
                }
            } }
        

        /// <summary>
        /// Update Deviation informatiomn every X milliseconds. If null, then it is deifned by DentalData.Config.ApplicationSettings.DistanceToAntagonistUpdateTimer.
        /// </summary>
        public int UpdateByTimerMilliseconds
        {
            // An explicitly set value wins. Otherwise the GPU-specific timer setting is used while
            // GPU acceleration is active, falling back to the general timer setting when it is
            // unset. Without GPU, the general timer setting is used directly.
            get
            {
                if (_UpdateByTimerMilliseconds != null)
                {
                    return (int)_UpdateByTimerMilliseconds;
                }
                return GPUAccelerationEnabledAndUsedInCurrentMode ? DentalData.Config.ApplicationSettings.DistanceToAntagonist_GPURendering_DistanceToAntagonistUpdateTimer.GetValueOrDefault(DentalData.Config.ApplicationSettings.DistanceToAntagonistUpdateTimer) : DentalData.Config.ApplicationSettings.DistanceToAntagonistUpdateTimer;
            }
            // Once set, the field is non-null and the configured defaults are no longer consulted.
            // The timer is re-evaluated even if the value did not change.
            set
            {
                _UpdateByTimerMilliseconds = value;
                updateByTimer_CheckChanged(null, null);
            }
        }

 
        /// <summary>
        /// A positive interval creates the timer once, with Input priority and the tick handler, or
        /// retimes and restarts an existing one. Zero or a negative value stops it. With GPU
        /// acceleration in use the tick interval is 1 ms regardless of sp_data; example: sp_data
        /// 200 gives 200 ms without GPU and 1 ms with it.
        /// </summary>
        private void updateByTimer_CheckChanged(object sender, RoutedEventArgs e)
        {
            // if mode changed to dynamic, we can speedup computation a little by using  GPU  distance  calculations
            int sp_data = UpdateByTimerMilliseconds;

            if (sp_data > 0)
            {
                if (_Timer == null)
                {
                    _Timer = new DispatcherTimer(DispatcherPriority.Input);
                    _Timer.Tick += _Timer_Tick;

                    _Timer.Interval = new TimeSpan(0, 0, 0, 0, GPUAccelerationEnabledAndUsedInCurrentMode ? 1 : sp_data);

                    _Timer.Start();
                }
                else
                {
                    if (_Timer.Interval.TotalMilliseconds != sp_data)
                    {
                        _Timer.Interval = new TimeSpan(0, 0, 0, 0,   GPUAccelerationEnabledAndUsedInCurrentMode ?  1 : sp_data);
                    }
                    if (!_Timer.IsEnabled) _Timer.Start();
                }
            }
            else
            {
                // With no running timer there is nothing to stop. After stopping, one last
                // updateFalseColors(false, false, false) call runs.
                if (_Timer == null || !_Timer.IsEnabled)
                {
                    return;
                }
                _Timer.Stop();

                // HACK; ensure texture shader proberbly been updated.
                updateFalseColors(false, false, false);

            }
        }

        /// <summary>
        /// The update timer's tick: when more steps are requested (m_ToDo) than done (m_ToDoDone),
        /// the pending parts are recoloured; updateFalseColors then stores the requested count as
        /// done. Nothing happens while events are ignored or before a scene is known (the timer
        /// starts in the constructor, the scene comes with the first parts to colour).
        /// </summary>
        private void _Timer_Tick(object sender, EventArgs e)
        {
            if (IgnoreEvents || Scene == null)
            {
                return;
            }
            // Equal counters mean every requested update has already been applied, so the tick
            // does no work.
            if (m_ToDo == m_ToDoDone)
            {
                return;
            }
            updateFalseColors(true, true, false);
        }
    }
}
