/*
 * Works out, for each tooth, which virtual gingiva design mode applies and whether the data that
 * design needs is present yet, and regroups lists of teeth so gingiva is designed over the right
 * spans. GetDesignMode weighs a stored construction parameter against application settings,
 * implant and reconstruction types and the tooth parts already present, and falls back to defaults
 * when the parameter is 0; the missing-bottoms check and the list helpers build on its result. The
 * connection method sorts bridges along the jaw, merges neighbouring bridges whose boundary teeth
 * ask for a join, then splits bridges wherever two adjacent teeth forbid a connection, changing
 * the passed list in place. The static flag only affects GetDesignMode for partial framework
 * teeth.
 */
using DentalBaseDotNet;
using static DentalData.Config;
using DentalData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DentalHelperLib
{
    /// <summary>
    /// function for planning virtual gingiva
    /// </summary>
    public class VirtualGingivaDesignHelper
    {
        /// <summary>
        /// if set to true and no preparation is present the partial framework is automatically used
        /// </summary>
        public static bool PartialFrameworkImportAutomaticallyAllowed = false;

        /// <summary>
        /// returns the enum value from the double param
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public static VirtualGingivaDesignMode? DesignModeFromParam(double param)
        {
            // NaN and 0 both mean no explicit choice and give null, which callers turn into a
            // default or NoDesign.
            if (double.IsNaN(param) || param == 0) return null;

            // The cast to int truncates, so a stored 2.9 maps to the enum member with value 2.
            return (VirtualGingivaDesignMode)((int)param);
        }

        /// <summary>
        /// returns true if the design wizard is either shown or can be shown
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static bool GetDesignModeIsInWizard(Tooth t)
        {
            // Relies on the enum order: every mode whose value is at or above
            // DesignModeGingivaBottom counts as a wizard mode.
            return GetDesignMode(t) >= VirtualGingivaDesignMode.DesignModeGingivaBottom;
        }

        /// <summary>
        /// get design mode of for a tooth
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static VirtualGingivaDesignMode GetDesignMode(Tooth t)
        {
            // The checks below run in order and the first one that returns wins, so settings that
            // switch the feature off are tested before the per-tooth parameter is read.
            if (t == null) return VirtualGingivaDesignMode.NoDesign;

            if (t.ReconstructionType == ReconstructionType.MockupToothGingiva && ApplicationSettings.MockupToothModuleDeactivated) return VirtualGingivaDesignMode.NoDesign;

            if (ApplicationSettings.VirtualGingivaDesignModeDisabled)
            {
                // The global disable setting has one exception: a mockup tooth gingiva in
                // chairside mode still gets a design when the bottom-only-for-mockup setting is
                // on.
                if (!(ApplicationSettings.VirtualWaxupBottomAllowOnlyForMockupToothInChairsideMode && ApplicationSettings.ChairsideMode && t.ReconstructionType == ReconstructionType.MockupToothGingiva))
                    return VirtualGingivaDesignMode.NoDesign;
            }

            if (ApplicationSettings.VirtualGingivaDesignModeDisabledForBars)
            {
                if (t.ReconstructionType == ReconstructionType.BarInConstruction || t.ReconstructionType == ReconstructionType.BarMountingBlock)
                {
                    return VirtualGingivaDesignMode.NoDesign;
                }
            }

            // A value of 0 here selects the default branch further down; any other value is used
            // as an explicit mode unless a substructure scan rule overrides it.
            double designParam = t.GetConstructionParam(ConstructionParam.VirtualGingivaDesignMode, false);
            
            //the following only happens in the wizard, so in this special case we fall back to the default design
            if (designParam == (int)VirtualGingivaDesignMode.DesignModeGingiva && t.ReconstructionType == ReconstructionType.PartialFrameworkJaw &&
                t.Jaw.OverdentureWorkflowTriggeredByUser == true)
            {
                // Resetting to 0 sends the tooth through the default branch, where partial
                // framework teeth get their mode from the import and overdenture rules instead of
                // the stored choice.
                designParam = 0;
            }

            // An explicit NoDesign choice ends the evaluation early, before any substructure scan
            // rule can force a design.
            if (DesignModeFromParam(designParam) == VirtualGingivaDesignMode.NoDesign) return VirtualGingivaDesignMode.NoDesign;


            //if implant type is substruct we use the settings depending on use case
            if (t.ImplantType == ImplantType.ImplantTypeSubstructureScan)
            {
                // Substructure scan teeth are handled first because their rules can override both
                // an explicit gingiva mode and the default branch.
                if (ApplicationSettings.ImplantTypeSubstructurScanIsDisabled) return VirtualGingivaDesignMode.NoDesign;

                if (designParam == 0 || designParam == (int)VirtualGingivaDesignMode.DesignModeGingiva)
                {
                    if (t[ToothPartType.Preparation] == null)
                    {
                        // Because && binds tighter than ||, this reads as (wizard setting on and
                        // bottom parameter 0) or bottom parameter at least
                        // DesignModeGingivaBottom; it is only reached when no preparation part
                        // exists.
                        if (ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaBottomInWizard && t.GetConstructionParam(ConstructionParam.VirtualGingivaBottomDesignMode, false) == 0 ||
                            (t.GetConstructionParam(ConstructionParam.VirtualGingivaBottomDesignMode, false) >= (int)VirtualGingivaDesignMode.DesignModeGingivaBottom))
                            return VirtualGingivaDesignMode.DesignModeGingivaBottom;
                    }
                    // A tooth that has no virtual gingiva yet is sent back into the wizard at the
                    // bottom step when the wizard setting is on.
                    if (ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaDesignInWizard && t[ToothPartType.VirtualGingiva] == null)
                    {
                        return VirtualGingivaDesignMode.DesignModeGingivaBottom;
                    }
                }

                // The comparison with DesignModeGingivaBottom also admits 0, so an unset parameter
                // can be forced to the waxup mode as well.
                if (ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaDesignInWizard && ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaDesignInWizardForceWhenNoConnectors &&
                    designParam <= (int)VirtualGingivaDesignMode.DesignModeGingivaBottom)
                {
                    // The waxup is forced only for a standalone tooth with no neighbour
                    // connections that already has construction geometry but no virtual gingiva,
                    // and that is not a crown or partial crown.
                    if (t[ToothPartType.VirtualGingiva] == null && !(t.ConnectToDistalNeighbor || t.ConnectToMesialNeighbor) && t[ToothPartType.ConstructionGeometry] != null
                        && t.ReconstructionType != ReconstructionType.ToothCrown && t.ReconstructionType != ReconstructionType.ToothPartialCrown)
                    {
                        return VirtualGingivaDesignMode.DesignModeGingivaWaxup;
                    }
                }
            }

            // Default branch, used when no mode was stored or it was reset above; each case
            // returns a mode or leaves designParam to be converted at the end.
            if (designParam == 0)
            {
                // Inlay-type reconstructions get no gingiva by default when the matching setting
                // is on, even though they would otherwise fall through to the global default.
                if (ReconstructionTypeCollection.Inlays.Contains(t.ReconstructionType) && ApplicationSettings.VirtualGingivaForbiddenForInlaysOnlaysVeneersByDefault)
                    return VirtualGingivaDesignMode.NoDesign;

                // Substructure scan teeth that fell through the rules above land here: crowns and
                // partial crown plus implant crowns get the plain gingiva mode, every other type
                // gets the bottom mode.
                if (t.ImplantType == ImplantType.ImplantTypeSubstructureScan)
                {
                    if (t.ReconstructionType != ReconstructionType.ToothCrown && t.ReconstructionType != ReconstructionType.ToothPartialCrownAndImplantCrown)
                        return VirtualGingivaDesignMode.DesignModeGingivaBottom;
                    else
                        return VirtualGingivaDesignMode.DesignModeGingiva;
                }

                // A pontic takes its mode from a waxup neighbour, searched distally first, then
                // mesially. The recursive call only runs for a neighbour that is not a
                // ToothPontic, so the neighbour never re-enters this branch and the recursion
                // stops one level down.
                if (t.ReconstructionType == ReconstructionType.ToothPontic && t.ImplantType != ImplantType.ImplantTypeSubstructureScan)
                {
                    Tooth t2 = t.GetNextInDistalDir(new ReconstructionTypeCollection(ReconstructionType.ToothPontic, ReconstructionType.ToothAnatomicPontic));
                    if (t2 != null)
                    {
                        if (ReconstructionTypeCollection.Waxups.Contains(t2.ReconstructionType) && t2.ReconstructionType != ReconstructionType.ToothPontic)
                            return GetDesignMode(t2);
                    }
                    // If neither direction yields a qualifying neighbour, designParam stays 0 and
                    // the final conversion returns NoDesign for the pontic.
                    t2 = t.GetNextInMesialDir(new ReconstructionTypeCollection(ReconstructionType.ToothPontic, ReconstructionType.ToothAnatomicPontic));
                    if (t2 != null)
                    {
                        if (ReconstructionTypeCollection.Waxups.Contains(t2.ReconstructionType) && t2.ReconstructionType != ReconstructionType.ToothPontic)
                            return GetDesignMode(t2);
                    }
                }
                else
                {
                    // A waxup tooth without virtual gingiva needs a bottom designed first; if it
                    // already has a bottom, it continues to the partial framework check and then
                    // to the global default.
                    if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType) && t[ToothPartType.VirtualGingiva] == null)
                    {
                        if (t[ToothPartType.VirtualGingivaBottom] == null)
                        {
                            return VirtualGingivaDesignMode.DesignModeGingivaBottom;
                        }
                    }
                    else
                    {
                        // Full teeth and inlays that are not waxups, or that already have virtual
                        // gingiva, still start at the bottom step.
                        if (t.ReconstructionType == ReconstructionType.ToothFull || t.ReconstructionType == ReconstructionType.ToothInlay)
                            return VirtualGingivaDesignMode.DesignModeGingivaBottom;

                        // Screw-retained pontic types other than ToothPontic also start at the
                        // bottom step.
                        if (t.ImplantTypeIsScrewRetained && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.ToothPontic)
                            return VirtualGingivaDesignMode.DesignModeGingivaBottom;
                    }

                    // Partial framework teeth always return here, either the bottom mode or the
                    // plain gingiva mode, so the global default never applies to them.
                    if (t.ReconstructionType == ReconstructionType.PartialFrameworkJaw)
                    {
                        // An imported framework, or one that could be imported automatically when
                        // both the setting and the static flag allow it, means the bottom must be
                        // designed first.
                        if (ApplicationSettings.PartialFrameworkImportedTriggersVirtualWaxup && (t[ToothPartType.PartialFrameworkImported] != null ||
                            (ApplicationSettings.PartialFrameworkImportAutomatically && PartialFrameworkImportAutomaticallyAllowed && AutoImporter.ToothPartCanBeImportedForTooth(t, ToothPartType.PartialFrameworkImported) == true)
                            ))
                            return VirtualGingivaDesignMode.DesignModeGingivaBottom;

                        if (t.Jaw.OverdentureWorkflowTriggeredByUser == true)
                        {
                            if (t[ToothPartType.PartialFrameworkImported] != null || ApplicationSettings.PartialFrameworkVirtualGingivaAlwaysAllowOverdenture)
                                return VirtualGingivaDesignMode.DesignModeGingivaBottom;
                        }
                        return VirtualGingivaDesignMode.DesignModeGingiva;
                    }

                    // The global default is converted by the same rules at the end, so a default
                    // of 0 or NaN gives NoDesign.
                    designParam = ApplicationSettings.VirtualGingivaDesignModeDefaultForAllReconstructions;
                }
            }

            // The null case covers both a zero or NaN default and a pontic with no usable
            // neighbour.
            VirtualGingivaDesignMode? d = (DesignModeFromParam(designParam));
            return d ?? VirtualGingivaDesignMode.NoDesign;
        }

        /// <summary>
        /// returns true if the tooth does not contain any required data to design the virtual gingiva
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static bool IsDesignNotPossibleRightNowDueToMissingBottoms(Tooth t)
        {
            // Despite the method name, a tooth with no design mode also reports true, so callers
            // treat it as not designable.
            if (GetDesignMode(t) == VirtualGingivaDesignMode.NoDesign) return true;

            // Teeth without a reconstruction need no bottoms and are never blocked.
            if (!ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
                return false;


            //check for cementable
            if (t.ImplantType == ImplantType.ImplantTypeCementedPrimary ||
                t.ImplantType == ImplantType.ImplantTypeCementedTertiary)
            {
                return true;
            }
            else
            {
                //check for bottoms, if not available further processing will fail
                if (t.ImplantTypeHasAbutment && t[ToothPartType.AbutmentLibrary] == null)
                {
                    return true;
                }
                if (t.ImplantType == ImplantType.ImplantTypeCares && t[ToothPartType.CarterParts] == null)
                {
                    return true;
                }
                // Both OPark implant types always block the design, whatever parts are present.
                if (t.ImplantType == ImplantType.ImplantTypeOPark)
                {
                    return true;
                }
                if (t.ImplantType == ImplantType.ImplantTypeOPark2)
                {
                    return true;
                }
                if (t.ImplantType == ImplantType.ImplantTypeStarInhibitor && t[ToothPartType.StarInhibitorSemiCenterSkewedGeoFull] == null && t[ToothPartType.AbutmentLibrary] == null && t[ToothPartType.ImplantPart] == null)
                {
                    return true;
                }
                // Over-implant teeth block only when they are not a pontic, partial framework or
                // bar type and none of the four listed parts is present.
                if (t.ImplantType == ImplantType.ImplantTypeOverImplant &&
                    !(ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) || t.ReconstructionType == ReconstructionType.PartialFrameworkJaw || t.ReconstructionType == ReconstructionType.ToothPontic || t.ReconstructionType == ReconstructionType.BarMountingBlock || t.ReconstructionType == ReconstructionType.BarSegment)
                    && t[ToothPartType.AbutmentLibrary] == null && t[ToothPartType.ConstructionGeometry] == null && t[ToothPartType.ImplantGeometry] == null && t[ToothPartType.CarterParts] == null)
                    return true;

                if (t.ImplantType == ImplantType.ImplantTypeSubstructureScan)
                {
                    if (t.ReconstructionType == ReconstructionType.ToothCrown || t.ReconstructionType == ReconstructionType.ToothPartialCrownAndImplantCrown || t.ReconstructionType == ReconstructionType.ToothPartialCrown)
                    {
                        // For partial crowns, and for crowns when the extra setting is on, an
                        // existing waxup bottom is needed as the base for the offset.
                        if (ApplicationSettings.OffsetSubstructureVirtualWaxupBottomAfterWaxupPreparation &&
                            (t.ReconstructionType == ReconstructionType.ToothPartialCrown || (t.ReconstructionType == ReconstructionType.ToothCrown && ApplicationSettings.OffsetSubstructureVirtualWaxupBottomAfterWaxupPreparationAlsoForOffsetCoping)))
                        {
                            // Taken together with the following check, this returns true whenever
                            // construction geometry is missing, whether or not an abutment exists.
                            if (t[ToothPartType.Abutment] != null && t[ToothPartType.ConstructionGeometry] == null)
                                //make sure that there is an up-to-date waxup bottom to use as base for offsetting the tooth bottom
                                return true;
                            else if (t[ToothPartType.Abutment] == null && t[ToothPartType.ConstructionGeometry] == null)
                                return true;
                        }
                    }
                    else if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
                    {
                        // Other reconstructions are only checked when the
                        // waxup-bottom-after-preparation setting is on; otherwise substructure
                        // scan teeth pass.
                        if (ApplicationSettings.VirtualWaxupVirtualWaxupBottomAfterWaxupPreparation)
                        {
                            //make sure that there is an up-to-date waxup bottom to use as base for offsetting the tooth bottom
                            //because afterwards the waxup can also be offset
                            if (t[ToothPartType.Abutment] != null && t[ToothPartType.ConstructionGeometry] == null)
                                return true;
                            else if (t.GetPartByType(ToothPartTypeCollection.Bottoms.Join(ToothPartTypeCollection.Preparations)) == null)
                                return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// returns true if the tooth does not contain any required data  to design the virtual gingiva
        /// </summary>
        /// <param name="teeth"></param>
        /// <returns></returns>
        public static bool IsDesignNotPossibleRightNowDueToMissingBottoms(IEnumerable<Tooth> teeth)
        {
            // Any stops at the first blocked tooth; an empty sequence gives false.
            return teeth.Any(t => IsDesignNotPossibleRightNowDueToMissingBottoms(t));
        }

        /// <summary>
        /// returns the list of design modes
        /// </summary>
        /// <param name="teeth"></param>
        /// <returns></returns>
        public static List<VirtualGingivaDesignMode> GetDesignModes(IEnumerable<Tooth> teeth)
        {
            // Each mode appears once in the result, so a single entry means every tooth shares the
            // same mode; an empty input gives an empty list.
            return new List<VirtualGingivaDesignMode>(teeth.Select(x => GetDesignMode(x)).Distinct());
        }

        /// <summary>
        /// Sets the connections between tooth toolists depending on settings of first and last tooth in tooth list.
        /// </summary>
        /// <param name="bridges"></param>
        public static void VirtualGingivaConnectToNextBridgeJoinOrCutToothListsDependingOn(List<ToothList> bridges)
        {
            //Sorts the bridges and the teeth of each bridge along the jaw
            ToothSorter.SortTeethAlongJaw(bridges);
            // Every bridge is sorted as well, so the first and last teeth of each are its two ends
            // along the jaw.
            for (int i = 0; i < bridges.Count; i++)
            {
                ToothSorter.SortTeethAlongJaw(bridges[i]);
            }

            //repeatedly connect neighbouring bridges from the end of a bridge to the beginning of the next bridge.
            //the modes of ConstrutionParam VirtualGingivaConnectToNextWaxupMode of the last tooth in the current bridge and the first tooth of the next bridge decide whether they are joined.
            for (int i = 0; i < bridges.Count - 1; i++)
            {
                // When bridges merge, the following bridge is removed and the index stepped back,
                // so the merged bridge is compared against the next one again and chains of joins
                // collapse into one bridge.
                ToothList bridgecurr = bridges[i];
                ToothList bridgenext = bridges[i + 1];

                // Checks if both bridges contain teeth.
                if (bridgecurr.Count > 0 && bridgenext.Count > 0)
                {
                    // Trailing anatomic pontics are skipped so the connection mode comes from the
                    // last real tooth; if every tooth is an anatomic pontic the loop stops at
                    // index 0 and uses the first tooth.
                    int index_end = bridgecurr.Count - 1;
                    Tooth tooth_end = bridgecurr[index_end];

                    while(tooth_end.ReconstructionType == ReconstructionType.ToothAnatomicPontic && index_end > 0)
                    {
                        index_end --;
                        tooth_end = bridgecurr[index_end];
                    }

                    // Leading anatomic pontics of the next bridge are skipped the same way,
                    // stopping at the last tooth.
                    int index_start = 0;
                    Tooth tooth_start = bridgenext[index_start];
                    while(tooth_start.ReconstructionType == ReconstructionType.ToothAnatomicPontic && index_start < bridgenext.Count - 1)
                    {
                        index_start ++;
                        tooth_start = bridgenext[index_start];
                    }

                    // Sorting cannot resolve a tooth that sits in two bridges, so this is treated
                    // as invalid input.
                    if (tooth_end == tooth_start)
                    {
                        throw new ArgumentException("Two bridges contain the same tooth");
                    }

                    // An unset parameter becomes NaN, and a NaN value counts as
                    // ConnectToParallelJoin in the two lines below.
                    double end_value = tooth_end.GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, false).GetValueOrDefault(double.NaN);
                    double start_value = tooth_start.GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, false).GetValueOrDefault(double.NaN);

                    VirtualGingivaConnectToNextBridgeMode mode_end = double.IsNaN(end_value) ? VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin : tooth_end.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin);
                    VirtualGingivaConnectToNextBridgeMode mode_start = double.IsNaN(start_value) ? VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin : tooth_start.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin);

                    // The rounded limit for the index (hack)
                    if (!double.IsNaN(end_value) && !double.IsNaN(start_value) && (int)Math.Round(end_value) >= (int)VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva && (int)Math.Round(end_value) == (int)Math.Round(start_value))
                    {
                        mode_end = VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva;
                        mode_start = VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva;
                    }


                    // Relies on the enum order: when both ends are at or below
                    // ConnectToParallelJoin, the two bridges are never merged.
                    if ((int)mode_end > (int)VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin || (int)mode_start > (int)VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin)
                    {
                        //dont merge other modes with these modes
                        if (mode_end != VirtualGingivaConnectToNextBridgeMode.DoNotConnect && mode_end != VirtualGingivaConnectToNextBridgeMode.DoNotConnectToNext &&
                            mode_start != VirtualGingivaConnectToNextBridgeMode.DoNotConnect && mode_start != VirtualGingivaConnectToNextBridgeMode.DoNotConnectToPrevious)
                        {
                            bool shouldJoin = false;
                            // Primary, secondary and screw joins merge on a request from one side
                            // alone.
                            if (mode_end == VirtualGingivaConnectToNextBridgeMode.ConnectToPrimaryJoin || mode_start == VirtualGingivaConnectToNextBridgeMode.ConnectToSecondaryJoin ||
                                mode_end == VirtualGingivaConnectToNextBridgeMode.ConnectToScrewJoin || mode_start == VirtualGingivaConnectToNextBridgeMode.ConnectToScrewJoin)
                            {
                                shouldJoin = true;
                            }

                            // Star joins merge only when both boundary teeth have the same
                            // reconstruction type.
                            if (mode_end == VirtualGingivaConnectToNextBridgeMode.ConnectToStarJoin || mode_end == VirtualGingivaConnectToNextBridgeMode.ConnectToStarScrewJoin ||
                                mode_start == VirtualGingivaConnectToNextBridgeMode.ConnectToStarSecondaryJoin || mode_start == VirtualGingivaConnectToNextBridgeMode.ConnectToStarScrewJoin)
                            {
                                if (tooth_end.ReconstructionType == tooth_start.ReconstructionType)
                                {
                                    shouldJoin = true;
                                }
                            }

                            if (mode_end == VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva && mode_start == VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva)
                            {
                                // Values of 999 or more join regardless of position; smaller ones
                                // only join when the two teeth are neighbours.
                                if (end_value >= 999 || tooth_end.IsNeighbor(tooth_start, true))
                                {
                                    shouldJoin = true;
                                }
                            }

                            if (shouldJoin)
                            {
                                // The teeth of the next bridge are appended in order, which keeps
                                // the merged list sorted because the bridges were sorted along the
                                // jaw.
                                bridgecurr.AddRange(bridgenext);
                                bridges.RemoveAt(i + 1);
                                i--;
                            }
                        }
                    }
                }
            }

            //cut the bridges between neighbouring teeth whose modes do not allow a connection
            for (int i = 0; i < bridges.Count; i++)
            {
                // Splitting runs after merging, so a merged bridge can be split again wherever two
                // teeth inside it forbid a connection.
                ToothList bridge = bridges[i];
                if (bridge == null || bridge.Count == 0)
                    continue;

                // Each adjacent pair is checked; a pair is skipped when either tooth is an
                // anatomic pontic, so such teeth never cause a split.
                for (int index = 0; index < bridge.Count - 1; index++)
                {
                    Tooth tooth_curr = bridge[index];
                    if (tooth_curr.ReconstructionType == ReconstructionType.ToothAnatomicPontic)
                        continue;

                    Tooth tooth_next = bridge[index + 1];
                    if (tooth_next.ReconstructionType == ReconstructionType.ToothAnatomicPontic)
                        continue;

                    if (tooth_curr == tooth_next)
                    {
                        throw new ArgumentException("One bridge contains the same tooth twice");
                    }

                    double curr_value = tooth_curr.GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, false).GetValueOrDefault(double.NaN);
                    double next_value = tooth_next.GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, false).GetValueOrDefault(double.NaN);

                    VirtualGingivaConnectToNextBridgeMode mode_curr = double.IsNaN(curr_value) ? VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin : tooth_curr.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin);
                    VirtualGingivaConnectToNextBridgeMode mode_next = double.IsNaN(next_value) ? VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin : tooth_next.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaConnectToNextWaxupMode, VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin);

                    // Unlike the merge step, any value that rounds to at least
                    // VirtualTreatmentPlanningGingiva becomes that mode without an equality check
                    // between the two teeth.
                    if (!double.IsNaN(curr_value) && (int)Math.Round(curr_value) >= (int)VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva)
                        mode_curr = VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva;
                    if (!double.IsNaN(next_value) && (int)Math.Round(next_value) >= (int)VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva)
                        mode_next = VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva;

                    bool shouldCut = false;
                    // A cut is requested by either side: DoNotConnect on either tooth,
                    // DoNotConnectToNext on the first or DoNotConnectToPrevious on the second.
                    if (mode_curr == VirtualGingivaConnectToNextBridgeMode.DoNotConnect || mode_curr == VirtualGingivaConnectToNextBridgeMode.DoNotConnectToNext)
                    {
                        shouldCut = true;
                    }
                    if (mode_next == VirtualGingivaConnectToNextBridgeMode.DoNotConnect || mode_next == VirtualGingivaConnectToNextBridgeMode.DoNotConnectToPrevious)
                    {
                        shouldCut = true;
                    }

                    // A star join between teeth of different reconstruction types splits the
                    // bridge.
                    if (mode_curr == VirtualGingivaConnectToNextBridgeMode.ConnectToStarJoin || mode_next == VirtualGingivaConnectToNextBridgeMode.ConnectToStarSecondaryJoin)
                    {
                        if (tooth_curr.ReconstructionType != tooth_next.ReconstructionType)
                        {
                            shouldCut = true;
                        }
                    }

                    if (mode_curr == VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva)
                    {
                        if (mode_next == VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva)
                        {
                            // The raw values are compared here, not the rounded ones: 7.0 and 7.0
                            // stay together, while 7.2 and 6.8 are cut even though both round to
                            // 7.
                            if (curr_value != next_value)
                            {
                                shouldCut = true;
                            }
                            else if (next_value < 999 && !tooth_curr.IsNeighbor(tooth_next, true))
                            {
                                shouldCut = true;
                            }
                        }
                        else if ((int)mode_next <= (int)VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin || mode_next == VirtualGingivaConnectToNextBridgeMode.ConnectToPrimaryJoin || mode_next == VirtualGingivaConnectToNextBridgeMode.ConnectToStarSecondaryJoin)
                        {
                            shouldCut = true;
                        }
                    }
                    else if (mode_next == VirtualGingivaConnectToNextBridgeMode.VirtualTreatmentPlanningGingiva)
                    {
                        // The reverse case: a planning-gingiva tooth is cut from a preceding tooth
                        // whose mode is at or below ConnectToParallelJoin, a secondary join or a
                        // star join.
                        if ((int)mode_curr <= (int)VirtualGingivaConnectToNextBridgeMode.ConnectToParallelJoin || mode_curr == VirtualGingivaConnectToNextBridgeMode.ConnectToSecondaryJoin || mode_curr == VirtualGingivaConnectToNextBridgeMode.ConnectToStarJoin)
                        {
                            shouldCut = true;
                        }
                    }

                    if (shouldCut)
                    {
                        // The first part keeps teeth 0 through index and the second the rest; for
                        // a bridge of five teeth cut at index 1, the parts hold two and three
                        // teeth.
                        ToothList bridge1 = new ToothList();
                        for (int j = 0; j <= index; j++)
                        {
                            bridge1.Add(bridge[j]);
                        }

                        ToothList bridge2 = new ToothList();
                        for (int k = index + 1; k < bridge.Count; k++)
                        {
                            bridge2.Add(bridge[k]);
                        }

                        // After replacing the bridge and inserting the rest, break leaves the
                        // inner loop; the outer loop then moves to the inserted part and checks it
                        // from its start, so several cuts in one bridge are made one after
                        // another.
                        bridges[i] = bridge1;
                        bridges.Insert(i + 1, bridge2);
                        break;
                    }
                }
            }
        }
    }
}
