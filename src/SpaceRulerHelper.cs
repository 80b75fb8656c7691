/*
 * Works out, for a point picked on a tooth part, which parts and points a space ruler or
 * distance-to-antagonist measurement ends on. The caller's Mode chooses which table maps the start
 * part's type to target part types. DetermineThicknessInput then either runs a per-type search for
 * special calculation parts or falls back to FindNearestPointOnToothParts. The per-type searches
 * use nearest points with feature-label filters, ray casts through shells or labels, and
 * merged-source lookups. FindNearestPointOnToothParts keeps the nearest candidate per tooth.
 * Results come back as a list with the best match first. A part being freeformed is measured on a
 * proxy copy of its mesh, which the caller keeps across calls through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using System.Windows.Media.Media3D;


namespace DentalHelperLib
{
    /// <summary>
    /// It seems appropriate to name this class SpaceRulerHelper, however it turns out that it contains
    /// common functionality needed by both the space ruler and the "distance to antagonist",
    /// i.e. it also provides helpers for the related ViewerControlerModes that are using space ruler tools.
    /// This is why it is placed in DentalHelperLib instead of the Prosthetics project.
    /// </summary>
    public partial class SpaceRulerHelper
    {
        /// <summary>
        /// Passed to DetermineThicknessInput. DISTANCETOANTAGONIST selects the antagonist target
        /// table and a merged-source lookup for merged start parts. In several per-type cases it
        /// also takes the nearest-part search, where SPACERULER measures on the start part itself.
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// corresponds to SpaceRulerTool / ControlMode Target.SuProstheticDentalFeaturesAnalysis
            /// </summary>
            SPACERULER,
            /// <summary>
            /// corresponds to DistanceToAntagonistTool / ControlMode Target.SuProstheticDentalFeaturesProcessing
            /// </summary>
            DISTANCETOANTAGONIST
        }

        /// <summary>
        /// used when thickness needs to be calculated
        /// </summary>
        static readonly ToothPartTypeCollection _ThicknessIsVirtualToothReductionPartTypes = ToothPartTypeCollection.VirtualPreparations.Join(ToothPartTypeCollection.ReducedToothParts);

        /// <summary>
        /// Returns false when the bottom type collection contains the registered antagonist
        /// cut-away or the complete tooth model, and true for any other collection.
        /// </summary>
        public static bool SearchInMergedPartSourceOnly(ToothPartTypeCollection tpBottomType)
        {
            if (tpBottomType.Contains(ToothPartType.CutAwayAntagonistRegistered))
                return false;

            if (tpBottomType.Contains(ToothPartType.ToothCompleteModel))
                return false;

            return true;
        }

        /// <summary>
        /// a collection of all ToothPartTypes that should participate in the ruler
        /// calculations depending on partType
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        public static ToothPartTypeCollection GetAccordingTestPartTypeCollectionForDistanseToAntagonist(ToothPart tp)
        {
            // A null part yields an empty collection rather than null.
            if (tp == null)
                return new ToothPartTypeCollection();

            ToothPartType partType = tp.PartType;

            // The space ruler table gives either Bottoms or a single target type; the three brim
            // models below are then removed from whichever it is.
            ToothPartTypeCollection firstChoiceResult = GetAccordingTestPartTypeCollection(tp);

            // Exclude MasterbaseBrimModel_CorrectedForAdaptation, NaturalDentitionBrimModel, and 
            // NaturalDentitionBrimModel_AdaptedPreparations from the results for dist to antogonist
            if(firstChoiceResult != null)
            {
                firstChoiceResult = firstChoiceResult.Minus(ToothPartType.MasterbaseBrimModel_CorrectedForAdaptation);
                firstChoiceResult = firstChoiceResult.Minus(ToothPartType.NaturalDentitionBrimModel);
                firstChoiceResult = firstChoiceResult.Minus(ToothPartType.NaturalDentitionBrimModel_AdaptedPreparations);
            }

            // Merged start parts return straight from this switch and ignore the trimmed
            // first-choice result, so the brim-model removal only reaches non-merged parts.
            // Example: a merged part with no special case gets the full Bottoms, brim models
            // included, while a non-merged part gets Bottoms minus the three brim types.
            if (ToothPartTypeCollection.MergedParts.Contains(partType))
            {
                // The listed framework, crown, cut-away and crop cases return the same Bottoms as
                // the default. Only the opposing pontic crown, the two attachment holdings and the
                // registered opposing cut-away map to one target type, which converts implicitly
                // to a collection.
                switch (partType)
                {
                    case ToothPartType.TransparentFrameworkPonticWithGingivaFullAnatomyModel2:
                    case ToothPartType.TransparentFrameworkPonticWithGingivaFullAnatomyModel3:
                    case ToothPartType.TransparentFrameworkCrownModel:
                    case ToothPartType.Partial_TransparentFrameworkCrownModel:
                    case ToothPartType.SolidFrameworkCrownModel:
                    case ToothPartType.CutAwayPreparationMargin:
                    case ToothPartType.CutAwayPreparationCuspsAndFossae:
                    case ToothPartType.ToothFullAnatomyModel_MergedWithCutAway:
                    case ToothPartType.CutAwayEnameloid:
                    case ToothPartType.VirtualPreparationFrameworkCropModel:
                    case ToothPartType.VirtualPreparationFrameworkCropModel_MergedWithCutAway:
                        return ToothPartTypeCollection.Bottoms;

                    case ToothPartType.SolidPonticOpposingCrownModel:
                        return ToothPartType.OpposingToothFullAnatomyModelMergedWithCutAway;

                    case ToothPartType.CutAwayAttachmentHolding:
                        return ToothPartType.ToothCompleteModel;

                    case ToothPartType.CutAwayMasterAttachmentHolding:
                        return ToothPartType.ToothCompleteModel;

                    case ToothPartType.OpposingCutAwayAntagonistRegistered:
                        return ToothPartType.CutAwayAntagonistRegistered;

                    default:
                        return ToothPartTypeCollection.Bottoms;
                }
            }

            // Only non-merged start parts get here, so for them the result is Bottoms without the
            // three brim models.
            return firstChoiceResult;
        }

        /// <summary>
        /// The target part types a measurement that starts on tp is taken to: merged parts map to
        /// their own targets as for distance to antagonist (the opposing pontic crown to the
        /// opposing merged full anatomy, the attachment holdings to the complete tooth, the
        /// registered opposing cut-away to the registered cut-away); every other part to the
        /// bottoms (ToothPartTypeCollection.Bottoms). A null part gives an empty collection.
        /// </summary>
        private static ToothPartTypeCollection GetAccordingTestPartTypeCollection(ToothPart tp)
        {
            if (tp == null)
                return new ToothPartTypeCollection();

            // A merged part whose type has no case below falls out of the switch and gets Bottoms,
            // the same as a non-merged part.
            if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
            {
                switch (tp.PartType)
                {
                    case ToothPartType.SolidPonticOpposingCrownModel:
                        return ToothPartType.OpposingToothFullAnatomyModelMergedWithCutAway;
                    case ToothPartType.CutAwayAttachmentHolding:
                    case ToothPartType.CutAwayMasterAttachmentHolding:
                        return ToothPartType.ToothCompleteModel;
                    case ToothPartType.OpposingCutAwayAntagonistRegistered:
                        return ToothPartType.CutAwayAntagonistRegistered;
                }
            }
            return ToothPartTypeCollection.Bottoms;
        }

        /// <summary>
        /// Fallback targets for when the generic search in DetermineThicknessInput finds nothing:
        /// root models and resected roots measure to the gingiva cut-away. Any other type gets
        /// null, which FindNearestPointOnToothParts turns into a null result.
        /// </summary>
        private static ToothPartTypeCollection GetAccordingTestPartTypeCollectionSpecialCase(ToothPart tp)
        {
            if (tp == null)
                return new ToothPartTypeCollection();

            if (tp.PartType == ToothPartType.ToothRootModel)
            {
                return new ToothPartTypeCollection(ToothPartType.CutAwayGingiva);
            }
            else if (tp.PartType == ToothPartType.CutAwayRootResected)
            {
                return new ToothPartTypeCollection(ToothPartType.CutAwayGingiva);
            }
            return null;
        }

        /// <summary>
        /// true if both start and end part are ToothFullAnatomyModel
        /// true if one of them is ToothFullAnatomyModel and the other is a virtual preparation part (CutAwayPreparation or VirtualPreparationMargin)
        /// false otherwise
        /// </summary>
        /// <param name="startPart"></param>
        /// <param name="endPart"></param>
        /// <returns></returns>
        public static bool? ThicknessIsVirtualToothReduction(ToothPart startPart, ToothPart endPart)
        {
            // Either part missing gives null, not false, so a caller gets no answer rather than
            // "not a reduction".
            if (startPart == null ||endPart == null)
                return null;

            ToothPartType startPartType = startPart.PartType;
            ToothPartType endPartType = endPart.PartType;
            // Each end is tested against the joined set of virtual preparations and reduced tooth
            // parts, which the static field builds once.
            bool isStartVirtualPreparation = _ThicknessIsVirtualToothReductionPartTypes.Contains(startPartType);
            bool isEndVirtualPreparation = _ThicknessIsVirtualToothReductionPartTypes.Contains(endPartType);

            // Both ends in the set give true and neither gives false. When exactly one end is in
            // the set, the result is true only if the other end is a virtual preparation or a
            // virtual preparation base segmentation part. Example: start in the set and end a base
            // segmentation part gives true; any other end type gives false.
            if (isStartVirtualPreparation && isEndVirtualPreparation)
                return true;
            else if (isStartVirtualPreparation || isEndVirtualPreparation)
            {
                // This second set is built again on every call that reaches this branch.
                ToothPartTypeCollection virtualBasePartTypes = ToothPartTypeCollection.VirtualPreparations.Join(ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts);
                if (!isStartVirtualPreparation && virtualBasePartTypes.Contains(startPartType))
                    return true;
                else if (!isEndVirtualPreparation && virtualBasePartTypes.Contains(endPartType))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// determines if the SR supports the incoming part type for 3d calculations
        /// also class for calculation is categorized
        /// if it's one of the participating collections, than the according control type
        /// will be called. if not standard type is used
        /// </summary>
        /// <param name="startInfo"></param>
        public static List<ObjectPartInfo> DetermineThicknessInput(ObjectPartInfo startInfo, ref ToothPart thicknessMeasurementProxy, Mode r = Mode.SPACERULER)
        {
            // Null, not an empty list, when there is no start info or the picked object is not a
            // tooth part. Several per-type cases below also return null, for a start on a cut-away
            // side or when a setting turns the case off.
            if (startInfo == null)
                return null;

            ToothPart tp = startInfo.ViewerObject as ToothPart;
            if (tp == null)
                return null;

            // The target types decide which parts of the part's teeth are searched, both in the
            // generic search and in the per-tooth loops below.
            ToothPartTypeCollection tptCol;
            if (r == Mode.DISTANCETOANTAGONIST)
            {
                tptCol = GetAccordingTestPartTypeCollectionForDistanseToAntagonist(tp);
            }
            else
            {
                tptCol = GetAccordingTestPartTypeCollection(tp);  // space ruler thickness computation also uses merged parts
            }

            // result holds one best point from a per-type search. alternativeResults holds the
            // per-tooth list from FindNearestPointOnToothParts. alternativeResults2 is the list
            // finally returned, and it also gathers merged-source parts.
            ObjectPartInfo result = null;
            List<ObjectPartInfo> alternativeResults = null;

            List<ObjectPartInfo> alternativeResults2 = new List<ObjectPartInfo>();

            // this should never happen here
            if (thicknessMeasurementProxy != null && thicknessMeasurementProxy.Tag != tp)
            {
                // A proxy built for another part is disposed and cleared, so the ref variable only
                // carries a copy of the current start part's mesh back to the caller.
                thicknessMeasurementProxy.Dispose();
                thicknessMeasurementProxy = null;
            }

            // An empty target collection skips every search, and the method returns an empty list.
            if (tp != null && tptCol != null && tptCol.Count > 0)
            {
                // Starts from the shared special set. With the bite splint setting on, enameloid
                // cut-aways and virtual translucent labels leave the set and take the generic
                // search instead.
                ToothPartTypeCollection specialCalculationParts = ToothPartTypeCollection.SpaceRulerThicknessSpecialCalculationParts;

                // VirtualAntagonistCutAway sensible for Bitesplint top in Merged Antagonist mode
                if (DentalData.Config.ApplicationSettings.SpaceRulerShowThicknessForBiteSplintTop)
                    specialCalculationParts = specialCalculationParts.
                        Minus(ToothPartType.CutAwayEnameloid).
                        Minus(ToothPartType.ToothLabelVirtualTranslucentLabel);

                // Types in the special set get their own search in the switch; every other type
                // takes the generic per-tooth search in the else branch at the end.
                if (specialCalculationParts.Contains(tp.PartType))
                {
                    // minDist is the best distance found so far and starts unbounded;
                    // minDistOpposite is the small value handed to the ray casts below.
                    double minDist = Double.MaxValue;
                    double minDistOpposite = 0.0001;

                    // Guards the per-tooth loops so a part reachable through several teeth is
                    // searched only once.
                    List<ToothPart> searchedTPs = new List<ToothPart>();
                    Vec3 startGlobal = startInfo.LocationGlobal;

                    // In distance mode a merged start part is answered by its merged source parts
                    // of the target types. Each source is held by a weak reference and is added as
                    // a whole part with no point, and only if it is still alive.
                    if(r == Mode.DISTANCETOANTAGONIST && ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                    {
                        foreach( KeyValuePair<ToothPartType, WeakReference> pair in tp.MergedPartSourceToothPartsGetByType(tptCol, true))
                        {
                            if(pair.Value.Target != null)
                            {
                                alternativeResults2.Add(new ObjectPartInfo(pair.Value.Target as ToothPart));                            
                            }
                        }

                        // Any live source ends the method here; with none, the per-type switch
                        // below runs as usual.
                        if (alternativeResults2.Count > 0)
                            return alternativeResults2;
                    }

                    switch (tp.PartType)
                    {
                        //
                        // framework and crown models, which might be freeformed at the moment
                        //
                        case ToothPartType.TransparentFrameworkPonticWithGingivaFullAnatomyModel2:
                        case ToothPartType.TransparentFrameworkPonticWithGingivaFullAnatomyModel3:
                        case ToothPartType.TransparentFrameworkCrownModel:
                        case ToothPartType.Partial_TransparentFrameworkCrownModel:
                        case ToothPartType.SolidFrameworkCrownModel:
                            {
                                // A start on a cut-away, cut-away opposite, cut-away margin or
                                // connector surface leaves result null, so the method returns an
                                // empty list.
                                SurfaceType surfaceType = startInfo.Vertex.SurfaceType;
                                if (surfaceType == SurfaceType.CutAway || surfaceType == SurfaceType.CutAwayOpposite || surfaceType == SurfaceType.CutAwayMargin || surfaceType == SurfaceType.Connector)
                                    break;

                                ToothPart searchPart = tp;
                                // A proxy is made only while none is held. A later call for the
                                // same part therefore reuses the mesh copied when the proxy was
                                // created, rather than copying the edited mesh again.
                                if (tp.DeformableModeActive)
                                {
                                    // a part that is being freeformed is measured on a copy of its current mesh
                                    if (thicknessMeasurementProxy == null && tp.FreeformingAllowed && tp.Viewer.FreeformObjectsCurrentlyActive != null && tp.Viewer.FreeformObjectsCurrentlyActive.Contains(tp))
                                    {
                                        try
                                        {
                                            // The proxy is kept out of the viewer and out of
                                            // serialization. It is tagged with its source part so
                                            // the check above can tell whose copy it is, and it
                                            // gets the same world matrix before the mesh is
                                            // copied.
                                            thicknessMeasurementProxy = new ToothPart(tp.PartType, tp.Scene);
                                            thicknessMeasurementProxy.IsAddedToViewer = false;
                                            thicknessMeasurementProxy.Tag = tp;
                                            thicknessMeasurementProxy.MatrixToWorld = tp.MatrixToWorld;
                                            thicknessMeasurementProxy.SetMeshFrom(tp, true, true);
                                            thicknessMeasurementProxy.SerializationDisabled = true;
                                            thicknessMeasurementProxy.InitMeshAcceleratorsForPointSearch();
                                        }
                                        catch (Exception)
                                        {
                                            // If building the proxy throws, the half-built proxy
                                            // is disposed and the search falls back to the part
                                            // itself.
                                            if (thicknessMeasurementProxy != null)
                                            {
                                                thicknessMeasurementProxy.Dispose();
                                                thicknessMeasurementProxy = null;
                                            }
                                        }
                                    }

                                    // A disposed proxy is ignored and the live part is searched
                                    // instead.
                                    if (thicknessMeasurementProxy != null && !thicknessMeasurementProxy.IsDisposedViewerObject)
                                        searchPart = thicknessMeasurementProxy;
                                }

                                // Framework cut-away labels are always in the filter set. General
                                // cut-away labels are added for pontic base surfaces, or when any
                                // tooth of the part has a full anatomy model.
                                FeatureLabel cutAwayLabels = FeatureLabel.FrameworkCutAwayComplete;
                                if (surfaceType == SurfaceType.PonticBase || surfaceType == SurfaceType.PonticBaseGingiva || tp.Teeth.Any(t => t[ToothPartType.ToothFullAnatomyModel] != null))
                                    cutAwayLabels |= FeatureLabel.CutAwayComplete;

                                // opposite is true when the start vertex carries any of those
                                // labels. The label set then goes into the first filter argument
                                // of findNearestPoint, and otherwise into the second.
                                bool opposite = (startInfo.Vertex.FeatureLabel & cutAwayLabels) != FeatureLabel.None;
                                searchPart.InitMeshAcceleratorsIfNotPerformanceCritical(false);
                                result = searchPart.findNearestPoint(startInfo.LocationGlobal, minDist, opposite ? cutAwayLabels : FeatureLabel.None, opposite ? FeatureLabel.None : cutAwayLabels);
                                break;
                            }

                        // Bitesplint Top
                        case ToothPartType.CutAwayEnameloid:
                            {
                                // Distance mode collects the merged source parts of the target
                                // types as whole parts. Space ruler mode searches the nearest
                                // point on the part itself, with the full cut-away label in the
                                // filter slot chosen by the start vertex.
                                if (r == Mode.DISTANCETOANTAGONIST)
                                {
                                    foreach (KeyValuePair<ToothPartType, WeakReference> pair in tp.MergedPartSourceToothPartsGetByType(tptCol, true))
                                    {
                                        if (pair.Value.Target != null)
                                        {
                                            alternativeResults2.Add(new ObjectPartInfo(pair.Value.Target as ToothPart));
                                        }
                                    }
                                }
                                else
                                {
                                    bool opposite = (startInfo.Vertex.FeatureLabel & FeatureLabel.CutAwayComplete) != FeatureLabel.None;
                                    // Try simple approach first, there can be strange hole in teeth for some cases in dev db, so do not use UseContainer = true
                                    tp.InitMeshAcceleratorsIfNotPerformanceCritical(false);
                                    result = tp.findNearestPoint(startInfo.LocationGlobal, minDist, opposite ? FeatureLabel.CutAwayComplete : FeatureLabel.None, opposite ? FeatureLabel.None : FeatureLabel.CutAwayComplete);
                                    break;
                                }
                                break;
                            }

                        

                        // this are actually two separate cases:
                        // 1. opposing teeth that have been seg done - only a part of its usually pieces is attached to the registered part
                        // that we look at (if the antagonist is not reduced, it has a cut away too)
                        // 2. simple bite check on opposing teeth that don't have a cut away: no part attached (distance tool)
                        case ToothPartType.OpposingCutAwayAntagonistRegistered:
                            // In space ruler mode this case finds nothing, and the method returns
                            // an empty list.
                            if (r == Mode.DISTANCETOANTAGONIST)
                                alternativeResults = FindNearestPointOnToothParts(tp, startInfo.LocationGlobal, ToothPartType.CutAwayAntagonistRegistered, false);
                            break;

                        //
                        // parts that have a Cut Away plane at the start
                        //
                        case ToothPartType.ToothFullAnatomyModel:
                        case ToothPartType.ToothSuperFullAnatomyModel:
                            {
                                // A start on the cut-away side returns null at once. The ternaries
                                // in the call below therefore always take their non-opposite
                                // branch, putting CutAwayComplete in the second filter argument.
                                bool opposite = (startInfo.Vertex.FeatureLabel & FeatureLabel.CutAwayComplete) != FeatureLabel.None;
                                if (opposite)
                                    return null;

                                tp.InitMeshAcceleratorsIfNotPerformanceCritical(false);
                                result = tp.findNearestPoint(startInfo.LocationGlobal, minDist, opposite ? FeatureLabel.CutAwayComplete : FeatureLabel.None, opposite ? FeatureLabel.None : FeatureLabel.CutAwayComplete);

                                // The own-part hit becomes the bound that other parts must beat.
                                // Example: own hit 1.2 away and a target part 0.8 away, so result
                                // becomes the 0.8 hit; a part 1.5 away would be ignored.
                                if (result != null)
                                    minDist = Math.Min(minDist, result.LocationGlobal.distanceTo(startInfo.LocationGlobal));

                                // search the according parts of the teeth
                                foreach (Tooth tooth in tp.Teeth)
                                {
                                    foreach (var toothPart in tooth.GetPartsOfTypes(tptCol))
                                    {
                                        if (toothPart != null && toothPart != tp && !searchedTPs.Contains(toothPart))
                                        {
                                            toothPart.InitMeshAcceleratorsIfNotPerformanceCritical();
                                            searchedTPs.Add(toothPart);

                                            ObjectPartInfo toothResult = toothPart.findNearestPoint(startInfo.LocationGlobal, minDist);
                                            if (toothResult != null)
                                            {
                                                double dist = toothResult.LocationGlobal.distanceTo(startInfo.LocationGlobal);
                                                if (dist < minDist)
                                                {
                                                    minDist = dist;
                                                    result = toothResult;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }

                        case ToothPartType.ToothOpposingFullAnatomyTransparentModel:
                            {
                                // With this application setting off, the method returns null for
                                // this part type.
                                if (!DentalData.Config.ApplicationSettings.SpaceRulerAllowThicknessForAdaptedProstheticBase)
                                    return null;

                                bool opposite = (startInfo.Vertex.FeatureLabel & FeatureLabel.CutAwayOppositeComplete) != FeatureLabel.None;
                                if(opposite)
                                    return null;

                                tp.InitMeshAcceleratorsIfNotPerformanceCritical(false);
                                result = tp.findNearestPoint(startInfo.LocationGlobal, minDist, opposite ? FeatureLabel.CutAwayOppositeComplete : FeatureLabel.None, opposite ? FeatureLabel.None : FeatureLabel.CutAwayOppositeComplete);

                                // search opposing teeth
                                if (result != null)
                                {
                                    minDist = Math.Min(minDist, result.LocationGlobal.distanceTo(startInfo.LocationGlobal));

                                    // Other parts are searched from the own-part hit rather than
                                    // from the start, but each must still beat the start-to-hit
                                    // distance. Example: start to own hit 2.0 and a target part
                                    // 1.5 from that hit, so result moves to the target part's
                                    // point.
                                    ObjectPartInfo oppResult = result;
                                    foreach (Tooth tooth in tp.Teeth)
                                    {
                                        foreach (var toothPart in tooth.GetPartsOfTypes(tptCol))
                                        {
                                            if (toothPart != null && toothPart != tp && !searchedTPs.Contains(toothPart))
                                            {
                                                toothPart.InitMeshAcceleratorsIfNotPerformanceCritical();
                                                searchedTPs.Add(toothPart);

                                                ObjectPartInfo toothResult = toothPart.findNearestPoint(oppResult.LocationGlobal, minDist);
                                                if (toothResult != null)
                                                {
                                                    double dist = toothResult.LocationGlobal.distanceTo(oppResult.LocationGlobal);
                                                    if (dist < minDist)
                                                    {
                                                        minDist = dist;
                                                        result = toothResult;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        //
                        // TeethArchParallelPlatformCurve - used to calc angle to x axis for platform simulation, not a distance
                        //
                        case ToothPartType.TeethArchParallelPlatformCurve:
                            {
                                tp.InitMeshAcceleratorsIfNotPerformanceCritical(false);
                                // A start on the X-min/X-max outline searches only those outline
                                // labels; any other start passes them as the second filter
                                // argument.
                                if (startInfo.Vertex.FeatureLabelExists(FeatureLabel.AuxiliaryOutlineXMinAndXMax))
                                {
                                    result = tp.findNearestPoint(startInfo.LocationGlobal, minDist, FeatureLabel.AuxiliaryOutlineXMinAndXMax);
                                }
                                else
                                {
                                    result = tp.findNearestPoint(startInfo.LocationGlobal, minDist, FeatureLabel.None, FeatureLabel.AuxiliaryOutlineXMinAndXMax);
                                }
                                break;
                            }
                            
                        case ToothPartType.ToothLabelVirtualTranslucentLabel:
                            // Every target part on the label's teeth is tried, and the closest
                            // accepted point over all of them wins. A part whose normal at its
                            // nearest point does not face against the ray adds nothing.
                            foreach (Tooth t in tp.Teeth)
                            {
                                foreach (var part in t.GetPartsOfTypes(tptCol))
                                {
                                    if (part != null && part != tp && !searchedTPs.Contains(part))
                                    {
                                        part.InitMeshAcceleratorsIfNotPerformanceCritical();

                                        ObjectPartInfo res2 = null;

                                        //
                                        // If a physical part is found that the end point must not lie in,
                                        // we both accept and allow the virtual label to fully lie inside the physical part or to
                                        // reach beyond it.
                                        //
                                        // If such a physical part is not found, we cut off the end at the start of the virtual
                                        // label (i.e. we do not allow it to reach beyond the part it lies on), hence the following
                                        // special code
                                        //
                                        ObjectPartInfo startResult = part.findNearestPoint(startInfo.LocationGlobal, minDist);
                                        if (startResult != null)
                                        {
                                            // The ray runs from the start toward the nearest point
                                            // on the physical part, and the label's own mesh is
                                            // then cast along it.
                                            Vec3 rayDirection = startResult.LocationGlobal - startInfo.LocationGlobal;
                                            Vec3 rayDirectionNormalized = rayDirection.GetNormalized();
                                            // Test: only allow contact if ray hits physical part from outside, i.e. if physical part's normal is against ray direction
                                            if (startResult.Vertex.Normal.Dot(rayDirectionNormalized) < 0.0)
                                            {
                                                ObjectPartInfo innerResult = tp.findRayIntersection(new Ray(startInfo.LocationGlobal, rayDirectionNormalized), minDistOpposite);
                                                if (innerResult != null && innerResult.DistanceToRayOriginIfApplicable > startResult.DistanceToRayOriginIfApplicable)
                                                {
                                                    // If we intersect the label's mesh within the physical part, then measure using that point
                                                    res2 = innerResult;
                                                }
                                                else
                                                {
                                                    // If the label's mesh does not reach inside the physical part, do run our usual search 
                                                    // (to find points that lie on both the mesh and the physical part)
                                                    res2 = startResult;
                                                }
                                            }
                                        }

                                        if (res2 != null)
                                        {
                                            double dist = res2.LocationGlobal.distanceTo(startInfo.LocationGlobal);
                                            if (dist < minDist)
                                            {
                                                minDist = dist;
                                                result = res2;
                                            }
                                        }

                                        // Marked as searched even when it gave no point, so it is
                                        // not tried again through another tooth.
                                        searchedTPs.Add(part);
                                    }
                                }
                            }

                            break;

                        case ToothPartType.ToothFullAnatomyModel_MergedWithCutAway:
                            // Distance mode, and starts on any surface other than shell or merged
                            // cut-away surfaces, use the generic per-tooth search. Only those
                            // surfaces in space ruler mode are measured on the part itself.
                            if (r == Mode.DISTANCETOANTAGONIST)
                            {
                                alternativeResults = FindNearestPointOnToothParts(tp, startInfo.LocationGlobal, tptCol, false);
                            }
                            else if (startInfo.Vertex.SurfaceType == SurfaceType.ShellOuterSurface || startInfo.Vertex.SurfaceType == SurfaceType.ShellInnerSurface)
                            {
                                // measure through the shell, against the surface normal
                                tp.InitMeshAcceleratorsIfNotPerformanceCritical(true, false);
                                result = tp.findRayIntersection(new Ray(startInfo.LocationGlobal, -startInfo.NormalGlobal), minDistOpposite, Double.MaxValue, FeatureLabel.None, FeatureLabel.None);
                            }
                            else if (startInfo.Vertex.SurfaceType == SurfaceType.CutAwayMergedTop || startInfo.Vertex.SurfaceType == SurfaceType.CutAwayMergedBottom)
                            {
                                tp.InitMeshAcceleratorsIfNotPerformanceCritical(false);
                                // Restricted to the merged cut-away labels of the same part.
                                result = tp.findNearestPoint(startInfo.LocationGlobal, Double.MaxValue, FeatureLabel.MergedCutAwayComplete);
                            }
                            else
                            {
                                alternativeResults = FindNearestPointOnToothParts(tp, startInfo.LocationGlobal, tptCol, false);
                            }
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    // Generic path: the nearest point per tooth on the target types. When that
                    // finds nothing, root and resected-root parts retry against the gingiva
                    // cut-away; other types get null from the fallback table and so no result.
                    alternativeResults = FindNearestPointOnToothParts(tp, startInfo.LocationGlobal, tptCol, false);
                    if (alternativeResults == null || alternativeResults.Count == 0)
                    {
                        alternativeResults = FindNearestPointOnToothParts(tp, startInfo.LocationGlobal, GetAccordingTestPartTypeCollectionSpecialCase(tp), false);
                    }
                }
            }

            // The single per-type result, if any, goes first, followed by the per-tooth results in
            // their sorted order. When nothing was found the list is empty, not null.
            if (result != null)
                alternativeResults2.Add(result);

            if (alternativeResults != null && alternativeResults.Count > 0)
                alternativeResults2.AddRange(alternativeResults);

            return alternativeResults2;
        }

        /// <summary>
        /// Returns at most one entry per tooth of tp. The entry is either the nearest point found
        /// on that tooth's target parts, or, when none was found, the tooth's highest-priority
        /// target part as a whole with no point. tp itself is never searched, and hidden parts are
        /// skipped only when otherPartMustBeVisible is true.
        /// </summary>
        private static List<ObjectPartInfo> FindNearestPointOnToothParts(ToothPart tp, Vec3 start, ToothPartTypeCollection tptCol, bool otherPartMustBeVisible)
        {
            // A null target collection gives null; this is how a null from the fallback table
            // reaches DetermineThicknessInput as no result.
            if (tptCol == null)
                return null;

            // Shared by all teeth, so a part that belongs to several teeth is searched only under
            // the first tooth that lists it.
            List<ToothPart> searchedTPs = new List<ToothPart>();

            Dictionary<ObjectPartInfo, double> results = new Dictionary<ObjectPartInfo, double>();

            // minDist is not reset per tooth, so a tooth gets a point entry only if its nearest
            // hit beats every earlier tooth's; otherwise it gets its highest-priority part.
            // Example: tooth A hits at 1.0 and tooth B's nearest is 1.4, so B gets a whole-part
            // entry.
            double minDist = Double.MaxValue;
            foreach (Tooth t in tp.Teeth)
            {
                ObjectPartInfo bestResult = null;

                foreach (var part in t.GetPartsOfTypes(tptCol))
                {
                    if (part != null)
                    {
                        if (part != tp)
                        {
                            if ((!otherPartMustBeVisible || part.Visible) && !(searchedTPs.Contains(part)))
                            {
                                part.InitMeshAcceleratorsIfNotPerformanceCritical(false);

                                ObjectPartInfo res2 = part.findNearestPoint(start, minDist);
                                if (res2 != null)
                                {
                                    double dist = res2.LocationGlobal.distanceTo(start);
                                    if (dist < minDist)
                                    {
                                        minDist = dist;
                                        bestResult = res2;
                                    }
                                }
                                searchedTPs.Add(part);
                            }
                        }
                    }
                }
                if (bestResult != null)
                {
                    // sorted to the beginning of the output list by its distance
                    double dist = bestResult.LocationGlobal.distanceTo(start);
                    results[bestResult] = dist;
                }
                else
                {
                    //try to find the highest-part and draw line to this highest-part
                    ToothPart highestPart = t.PartPrioritiesGetHighestPart(t.GetPartsOfTypes(tptCol));
                    if (highestPart != null)
                    {
                        // sorted to the end of the output list
                        results[new ObjectPartInfo(highestPart)] = Double.MaxValue;
                    }
                }
            }

            // Ascending distance; the dictionary values serve only this sort, and every whole-part
            // entry, at Double.MaxValue, sorts after all point entries.
            return results.OrderBy(x => x.Value).Select(x => x.Key).ToList();
        }
    }
}
