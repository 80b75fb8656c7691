/*
 * Static helpers classify teeth for ortho planning and pick which tooth part (segmented
 * preparation, virtual-adapted preparation, anatomic, antagonist) the planning works on. They read
 * each part's ortho movement from the mesh-data matrix "OrthoToothModelFromScanDataMatrix"
 * combined with its MatrixToWorld. The movable mode of each tooth comes from its construction
 * parameters; some raw values are rewritten in place, and the result is logged or shown to the
 * user. The instance methods save a list of IntermediateStep objects into tooth-part mesh data,
 * using marker keys suffixed with the step index, and rebuild the list from those keys. Storing
 * first clears old step data using the old count, then writes the new count and each step's
 * values; restoring takes the largest count across parts and merges the per-part values into one
 * step per index.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalGUIHelper;
using DentalServices;
using Solveren.Rpc.Exoortho.V1;

namespace DentalHelperLib.Ortho
{
    public class DataManager
        {
            /// <summary>
            /// Mesh-data key prefix that holds a step's Dali version; the stored value carries
            /// DaliVersionMarker in front of the version text, and ReadStepData only accepts values
            /// with that prefix.
            /// </summary>
            private const string StepFiposEngineMarker = "Ortho_FiposEngineDescription";
            private const string DaliVersionMarker = "daliVersion=";
            private const string StepMinStageCountMarker = "Ortho_MinStageCount";
            private const string FileOriginMarker = "Ortho_FileOrigin";
            /// <summary>
            /// Interdental distance keys extend this prefix with the step index and two FDI
            /// numbers, e.g. step 3 between teeth 11 and 21 gives
            /// Ortho_InterdentalDistance_3_11_21; ReadInterdentalDistances relies on this splitting
            /// into exactly five '_' parts.
            /// </summary>
            private const string StepInterdentalDistancesMarker = "Ortho_InterdentalDistance";
            /// <summary>
            /// Attribute names inside an interdental distance value, which is written as
            /// distance=&lt;value&gt;;distanceType=&lt;integer of the type&gt;.
            /// </summary>
            private const string DistanceMarker = "distance";
            private const string DistanceTypeMarker = "distanceType";
            private const string FiposRequestIdMarker = "Ortho_FiposRequestId";
            private const string PatientIdMarker = "Ortho_PatientId";

            /// <summary>
            /// Per-step keys are formed as prefix, underscore, step index, e.g. step 2's matrix is
            /// stored under Ortho_IntermediateStepMatrix_2; the count key itself has no index.
            /// </summary>
            private string StepCountMarker = "Ortho_IntermediateStepCount";
            private string StepMatrixMarker = "Ortho_IntermediateStepMatrix";
            private string StepNameMarker = "Ortho_IntermediateStepName";
            private string StepUserDefinedNameMarker = "Ortho_IntermediateStepUserDefinedName";
            private string StepCreatedTimestampMarker = "Ortho_IntermediateStepCreatedTimestamp";
            private string StepLastModifiedTimestampMarker = "Ortho_IntermediateStepLastModifiedTimestamp";
            /// <summary>
            /// Timestamps are stored in UTC in this invariant-culture format to whole seconds, so
            /// sub-second parts are lost on a round trip; the read-back check in WriteStepData
            /// compares only this formatted text.
            /// </summary>
            private string StepTimeMarkerFormat = "yyyyMMddHHmmss";
            private string StepGuidMarker = "Ortho_IntermediateStepGuid";
            private string StepReadOnlyMarker = "Ortho_IntermediateIsReadOnly";

            #region Public methods

            // used in several places; get the preparation-equivalent part for the tooth
            public static ToothPart GetSegmentedToothPart(Tooth t)
            {
                // Falls back to the approximal-fixed-base variant when the plain segmented part is
                // missing; null if the tooth has neither.
                return t[ToothPartType.PreparationSegmented]
                       ?? t[ToothPartType.PreparationSegmentedApproximalFixedBase];
            }
            // get the tooth's planned preparation
            public static ToothPart GetPlannedToothPart(Tooth t)
            {
                return t[ToothPartType.PreparationVirtualAdapted];
            }
            public static ToothPart GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(Tooth t)
            {
                // Prefers the planned virtual-adapted part and uses the segmented lookup only when
                // it is absent.
                return GetPlannedToothPart(t) ?? GetSegmentedToothPart(t);
            }
            // Defines the right geometry for the planning of orthodontics on top of restorative teeth,
            // even though the reconstructionType might not explicitly say that these are allowed to be
            // used; Must be used for checking where the planning is done on top of, but may not be used
            // for storage of information relating to setting up the restorative and orthodontic parts of
            // the plan
            public static ToothPart GetOrthoReducedToothTargetRestorativePart(Tooth t, ToothPart relatedPreparationOrBasePartToDetermineRightToothModel, bool? avoidAlreadyAdaptedPartsToMargin)
            {
                // A null tooth yields null before any classification.
                if (t == null) return null;
                var isOrthoRestorativeTooth = IsOrthoRestorativeTooth(t);
                // A false classification ends here with null; an undefined (null) classification
                // is treated like true and the lookup continues.
                if (!isOrthoRestorativeTooth.GetValueOrDefault(true)) return null;
                var pureAnatomicPart = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
                // With avoidAlreadyAdaptedPartsToMargin set and the found anatomic part being an
                // adapted type, a non-adapted anatomic part is preferred; if none exists the
                // adapted one is kept. A null flag counts as false.
                if (pureAnatomicPart != null && avoidAlreadyAdaptedPartsToMargin.GetValueOrDefault(false)
                && ToothPartTypeCollection.Adapted.Contains(pureAnatomicPart.PartType))
                {
                    var otherAnatomicPart = t.GetPartByType(ToothPartTypeCollection.AnatomicParts.Minus(ToothPartTypeCollection.Adapted));
                    pureAnatomicPart = otherAnatomicPart ?? pureAnatomicPart;
                }
                var result = pureAnatomicPart;
                var incomingOrthoImportPart = t.GetPartByType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels);
                ToothPart preptablePartInOcclusalMode = null;
                // The related part is used directly when it is one of the three preparation types;
                // any other part is mapped to its ortho part, which can still be null.
                if (relatedPreparationOrBasePartToDetermineRightToothModel != null)
                {
                    if (relatedPreparationOrBasePartToDetermineRightToothModel.PartType == ToothPartType.PreparationVirtualAdapted
                     || relatedPreparationOrBasePartToDetermineRightToothModel.PartType == ToothPartType.PreparationSegmented
                     || relatedPreparationOrBasePartToDetermineRightToothModel.PartType == ToothPartType.PreparationSegmentedApproximalFixedBase)
                        preptablePartInOcclusalMode = relatedPreparationOrBasePartToDetermineRightToothModel;
                    else
                        preptablePartInOcclusalMode = GetOrthoPartOfVirtualPreparationPart(relatedPreparationOrBasePartToDetermineRightToothModel);
                }
                // Unless both an incoming ortho import model and a resolved preparation part
                // exist, the anatomic part is the result; e.g. a tooth with an import model but no
                // related part still returns its anatomic part.
                if (incomingOrthoImportPart != null
                 && preptablePartInOcclusalMode != null)
                {
                    if (preptablePartInOcclusalMode.PartType == ToothPartType.PreparationSegmented
                     || preptablePartInOcclusalMode.PartType == ToothPartType.PreparationSegmentedApproximalFixedBase)
                        result = pureAnatomicPart; // we are switching to preparation segmented mode ignore an incoming ortho import model; 
                    else
                        result = incomingOrthoImportPart; // we preserve or switch to virtualPreparation mode
                }
                return result;
            }
            public static double GetOrthoReducedToothTargetRestorativePartRequiredDistance(Tooth t, ToothPart relatedPreparationOrBasePartToDetermineRightToothModel)
            {
                // NaN means there is no target restorative part; the adapted-part flag is passed
                // as null, which counts as false.
                if (t == null || GetOrthoReducedToothTargetRestorativePart(t, relatedPreparationOrBasePartToDetermineRightToothModel, null) == null) return double.NaN;
                var distance = t.GetConstructionParam(ConstructionParam.AdaptedPartMinimumRequiredDistanceOnReductionFaceAtRestorativePlacementInOrtho, false);
                // The ortho-specific distance parameter takes precedence; when it is NaN the
                // general reduction-face distance is read instead, which can itself be NaN.
                if (double.IsNaN(distance)) distance = t.GetConstructionParam(ConstructionParam.AdaptedPartMinimumRequiredDistanceOnReductionFace, false);
                return distance;
            }
            // Fetches the ortho part of the VP and heals, if possible, the missing relation in case
            // the parts has been loaded with a new process
            public static ToothPart GetOrthoPartOfVirtualPreparationPart(ToothPart vp)
            {
                if (vp == null) return null;
                // Preparation parts are their own ortho part and are returned unchanged, so the
                // parent lookup below only runs for other part types.
                if (vp.PartType == ToothPartType.PreparationVirtualAdapted
                 || vp.PartType == ToothPartType.PreparationSegmented
                 || vp.PartType == ToothPartType.PreparationSegmentedApproximalFixedBase)
                    return vp;
                var tooth = vp.Tooth;
                var ortho = vp.ChildObjectParent as ToothPart;
                if (ortho != null)
                {
                    // A parent that is disposed, has no tooth, is not added to the viewer or has
                    // no triangles is treated as absent, so the lookup by tooth below runs
                    // instead.
                    if (ortho.IsDisposedViewerObject || ortho.Tooth == null || !ortho.IsAddedToViewer || ortho.TriangleCount == 0)
                        ortho = null;
                }

                // A parent that belongs to another tooth is reported without throwing, then the
                // child relation is removed so later calls no longer find this link.
                if (ortho != null && tooth != null && ortho.Tooth != tooth)
                {
                    ErrorReporting.HandleException(new Exception("GetOrthoPartOfVirtualPreparationPart recieved part where Tooth mismatches regarding ChildObjectParent"), true,
                        $"Object={vp.Name}, ChildObjectParent={ortho.Name}");
                    ortho.ChildObjectRemove(vp);
                    ortho = null;
                }
                // Lookup by tooth: the virtual-adapted part is only considered for part types in
                // OrthoPartsForAnOrthoRestorativePlan, then the segmented part, then its
                // approximal-fixed-base variant. With no tooth the result stays null.
                if (ortho == null && tooth != null)
                {
                    if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(vp.PartType))
                        ortho = tooth[ToothPartType.PreparationVirtualAdapted];
                    ortho ??= tooth[ToothPartType.PreparationSegmented];
                    ortho ??= tooth[ToothPartType.PreparationSegmentedApproximalFixedBase];
                }
                return ortho;
            }
            /// <summary>
            /// Defines whether it is an ortho tooth under the current parameters; If undefined it means it is not necessary to enforce a decision, because it is not a valid tooth for ortho;NULL
            /// If false it means you must (force to) rest construction.
            /// </summary>
            /// <param name="t"></param>
            /// <returns></returns>
            public static bool? IsOrthoRestorativeTooth(Tooth t)
            {
                if (t == null) return null;
                // The checks run in this order, so inlay, onlay and Explicit_Crown_HR return true
                // even where a later rule, such as the implant check, would reject the tooth.
                if (t.ReconstructionType == ReconstructionType.Inlay
                 || t.ReconstructionType == ReconstructionType.Onlay
                 || t.ReconstructionType == ReconstructionType.Explicit_Crown_HR) // onlays and inlays allowed for ortho placement, but will be handled differently
                    return true;
                if (ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType)
                 || t.ReconstructionType == ReconstructionType.Pontic_Empty) // is handled per definition
                    return false;
                if (ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType))
                    return false;
                if (t.ReconstructionType == ReconstructionType.Missing)
                    return false;
                // An implant of any type other than None or KeepExisting rules the tooth out;
                // reaching the end returns null, which GetOrthoReducedToothTargetRestorativePart
                // treats as allowed.
                if (t.ImplantType != ImplantType.None && t.ImplantType != ImplantType.KeepExisting)
                    return false;
                return null; // all else is undefined, because it cannot be an ortho tooth even in the best of all worlds (tooth does not exist, or has an incompatible reconsType)
            }
            // This function safely adapts the VirtualAdapted and Segmented part matrix to the 'Ortho movement' matrix (rigid)
            public static bool? MakeMatrixToWorldEqualToTheOrthoMovement(ToothPart tp)
            {
                if (tp == null) return null;
                // A missing matrix reads as Zero, which fails the validity check and leads to the
                // false branch.
                var mat = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix").GetValueOrDefault(Matrix4.Zero);
                if (!mat.isZero && !mat.isNaN_Or_Infinity)
                {
                    // An identity matrix means the part already sits at its ortho position, so
                    // only the axes are refreshed.
                    if (!mat.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                    {
                        // the ortho part has been modified by an ortho move and needs to be adjusted
                        // but this only makes sense for VirtualAdaptedToothModel, because it is the only Ortho part currently operational
                        if (tp.PartType == ToothPartType.PreparationVirtualAdapted && tp.Tooth != null) tp.UpdateMesialAndOcclusalAxisFromMetaData(tp.Tooth);
                        // The stored movement is composed with the current MatrixToWorld and
                        // applied; the re-read and assert check that the stored matrix is identity
                        // afterwards, so a repeated call only refreshes the axes.
                        tp.ApplyTransformationToMeshRelative(mat * tp.MatrixToWorld);
                        mat = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix").GetValueOrDefault(Matrix4.Zero);
                        Trace.Assert(mat.isAlmostEqual_SinglePrecision(Matrix4.Identity));
                    }

                    if (tp.PartType == ToothPartType.PreparationVirtualAdapted && tp.Tooth != null) tp.UpdateMesialAndOcclusalAxisFromMetaData(tp.Tooth);
                    return true;
                }
                // Reached when the stored matrix is missing, zero, NaN or infinite; the assert
                // holds only for parts whose WasCreatedByEngineBuild is below 8291, and false is
                // returned either way.
                Trace.Assert(tp.WasCreatedByEngineBuild < 8291, $"OrthoToothModelFromScanDataMatrix not defined for {tp.PartType} but it was created by new version");
                return false;
            }
            // Gets the ortho movement (compared to the scan data) of the ortho tooth; Usually demands that MakeMatrixToWorldEqualToTheOrthoMovement was done ones before for the jaw
            public static Matrix4? GetMovementMatrixRelativeToTheJawScan(ToothPart tpOrthoTooth, ToothPart jawScan = null)
            {
                if (tpOrthoTooth == null) return null;

                var tooth = tpOrthoTooth.Tooth;

                // When no jaw scan is passed, the Scan part of the same tooth is used.
                jawScan ??= tooth[ToothPartType.Scan];

                var ortho = tpOrthoTooth;
                var matComplete = ortho.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix");
                var movementMatrix = matComplete.GetValueOrDefault(Matrix4.Zero);
                if (!movementMatrix.isZero && !movementMatrix.isNaN_Or_Infinity)
                {
                    // The stored movement is multiplied by the part's current MatrixToWorld, so
                    // any transform applied to the part since the matrix was stored is included.
                    movementMatrix *= ortho.MatrixToWorld;
                    if (jawScan != null)
                    {
                        // A jaw scan at identity adds nothing; otherwise its MatrixFromWorld is
                        // appended so the movement is relative to the scan, and the assert reports
                        // that this path was taken.
                        if (!jawScan.MatrixToWorld.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                        {
                            Trace.Assert(false, "GetMovementMatrixRelativeToTheJawScan is not tested with a non-trivial JawScan Matrix");
                            movementMatrix *= jawScan.MatrixFromWorld;
                        }
                    }

                    // Near-identity results are returned as exact Identity, so callers can compare
                    // against Identity directly.
                    if (!movementMatrix.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                        return movementMatrix;
                    return Matrix4.Identity;
                }
                // Without a usable stored matrix null is returned, after the same build check as
                // in MakeMatrixToWorldEqualToTheOrthoMovement.
                Trace.Assert(ortho.WasCreatedByEngineBuild < 8291, $"OrthoToothModelFromScanDataMatrix not defined for {ortho.PartType} but it was created by new version");

                return null;
            }
            public static bool? HasOrthoToothBeenMoved(Tooth t)
            {
                if (t == null) return null;

                // Uses the same preparation lookup order as elsewhere: virtual adapted, segmented,
                // approximal fixed base; a tooth with none of these yields null.
                var tp = t[ToothPartType.PreparationVirtualAdapted];
                tp ??= t[ToothPartType.PreparationSegmented];
                tp ??= t[ToothPartType.PreparationSegmentedApproximalFixedBase];
                return HasOrthoToothBeenMoved(tp);
            }
            public static bool? HasOrthoToothBeenMoved(ToothPart tp)
            {
                // Missing or empty parts cannot be decided and give null.
                if (tp == null || tp.TriangleCount == 0) return null;

                var matComplete = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix");
                // Unlike GetMovementMatrixRelativeToTheJawScan, a missing stored matrix counts as
                // identity here, so a part without one at identity world transform reads as not
                // moved.
                var mat = matComplete.GetValueOrDefault(Matrix4.Identity);
                mat = tp.MatrixToWorld * mat;
                // Any product that is not identity counts as moved, e.g. an identity world
                // transform with a stored pure translation returns true.
                if (!mat.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                    return true;

                return false;
            }
            public static bool? HasOrthoToothBeenMoved(IEnumerable<ToothPart> teeth)
            {
                if (teeth == null) return null;
                // Undecidable parts are dropped and Distinct leaves at most true and false, so one
                // moved part makes the whole set true; null is returned only when no part could be
                // decided.
                var booleanResults = teeth.Select(t => HasOrthoToothBeenMoved(t)).Where(x => x != null).Distinct().ToList();
                if (booleanResults.Count == 0) return null; // no part exists to decide the actual situation
                if (booleanResults.Any(x => x.GetValueOrDefault(false)))
                    // contains a true-value
                    return true;
                return false;
            }
            public static bool? HasOrthoToothBeenMoved(IEnumerable<ToothPart> teeth, bool? filterLowerOrUpperTeeth)
            {
                if (teeth == null) return null;
                // A null filter keeps every part; true keeps upper parts, and false keeps parts
                // whose IsUpper is false or null.
                return HasOrthoToothBeenMoved(filterLowerOrUpperTeeth == null
                    ? teeth
                    : teeth.Where(t => t.IsUpper.GetValueOrDefault(false) == filterLowerOrUpperTeeth));
            }
            public static bool? HasOrthoToothBeenMoved(IEnumerable<Tooth> teeth)
            {
                if (teeth == null) return null;
                // Same aggregation as the part overload, with each tooth first resolved to its
                // preparation part.
                var booleanResults = teeth.Select(t => HasOrthoToothBeenMoved(t)).Where(x => x != null).Distinct().ToList();
                if (booleanResults.Count == 0) return null; // no part exists to decide the actual situation
                if (booleanResults.Any(x => x.GetValueOrDefault(false)))
                    // contains a true-value
                    return true;
                return false;
            }
            public static bool? HasOrthoToothBeenMoved(IEnumerable<Tooth> teeth, bool? filterLowerOrUpperTeeth)
            {
                if (teeth == null) return null;
                // Same filter as the part overload: teeth whose IsUpper is null are grouped with
                // the lower teeth.
                return HasOrthoToothBeenMoved(filterLowerOrUpperTeeth == null ? teeth : teeth.Where(t => t.IsUpper.GetValueOrDefault(false) == filterLowerOrUpperTeeth));
            }

            public static OrthoMoveableToothMode GetCurrentOrthoMoveableToothModeFromToothParameters(Tooth t)
            {
                var mode = OrthoMoveableToothMode.NotSet;
                var recordedModeNumeric = (int)mode;
                // The integer value of NotSet is the default when the parameter is absent.
                var recordedModeNumericRaw = t.GetConstructionParamAsInteger(ConstructionParam.OrthoMoveableToothAsInteger, recordedModeNumeric);
                // Raw values that are members of OrthoMoveableToothMode are cast directly; the
                // four listed negative values map to AllFrameUnclear, and any other unknown value
                // falls back to NotSet.
                var recordedMode = Enum.IsDefined(typeof(OrthoMoveableToothMode), recordedModeNumericRaw) ? (OrthoMoveableToothMode)recordedModeNumericRaw : recordedModeNumericRaw switch
                {
                    -27 or -26 or -17 or -16 => OrthoMoveableToothMode.AllFrameUnclear,
                    _ => mode,
                };
                // For those four raw values the mapped AllFrameUnclear is written back to the
                // tooth, so the next read finds a defined value; the finally block restores the
                // backup setting even if the write throws.
                if (recordedModeNumericRaw is -27 or -26 or -17 or -16)
                {
                    var backupBackup = ApplicationSettings.DebugConstructionParamBackups;
                    ApplicationSettings.DebugConstructionParamBackups = false; // ortho move automatic reparation being written in backup, but we don't want that, because it is handled deep within the processor code
                    try
                    {
                        t.SetConstructionParamAsEnum(ConstructionParam.OrthoMoveableToothAsInteger, recordedMode);
                    }
                    finally
                    {
                        ApplicationSettings.DebugConstructionParamBackups = backupBackup;
                    }
                }
                var theotherToothPositionInQuadrant = t.PositionInQuadrant;
                // This engine check runs after the write-back and before the default is applied,
                // so it overrides any recorded mode; e.g. FiPos_Premium at position 6 or
                // FiPos_Standard at position 7 returns NotApplicableButProtected.
                if (ApplicationSettings.OrthoMoveableToothModeConsiderToothAlignmentEngineProductType)
                {
                    var fipos = GetSelectedFiposEngineFromToothParameters(t);
                    if (fipos == ToothAlignmentEngine.FiPos_Premium && theotherToothPositionInQuadrant >= 6)
                        return OrthoMoveableToothMode.NotApplicableButProtected;
                    if (fipos == ToothAlignmentEngine.FiPos_Standard && theotherToothPositionInQuadrant >= 7)
                        return OrthoMoveableToothMode.NotApplicableButProtected;
                }
                // An unset mode takes the configured default, cast straight to the enum; the
                // assert only reports a default of 0, which is still returned.
                if (recordedMode == OrthoMoveableToothMode.NotSet)
                {
                    if (ApplicationSettings.OrthoMoveableToothModeDefault == 0)
                    {
                        Trace.Assert(false, "ApplicationSettings.OrthoMoveableToothModeDefault must never be 0");
                    }
                    recordedMode = (OrthoMoveableToothMode)ApplicationSettings.OrthoMoveableToothModeDefault; // all movable per default 
                }
                return recordedMode;
            }
            public static bool HasMovableToothMode(Tooth tooth)
            {
                // Movable means an enum value above zero and non-movable means below zero; a mode
                // whose integer is zero satisfies neither.
                return (int)GetCurrentOrthoMoveableToothModeFromToothParameters(tooth) > 0;
            }
            public static bool HasNonMovableToothMode(Tooth tooth)
            {
                return (int)GetCurrentOrthoMoveableToothModeFromToothParameters(tooth) < 0;
            }
            public static void LogGetCurrentOrthoMoveableToothModeFromToothParameters(List<Tooth> teeth, bool showNotification)
            {
                var movableTeeth = new List<Tooth>();
                var unmovableTeeth = new List<Tooth>();
                var unmovableMovedTeeth = new List<Tooth>();
                // Null or empty input returns before any session event or notification.
                if (teeth == null || teeth.Count == 0) return;
                foreach (var t in teeth)
                {
                    // Here a mode whose integer is zero counts as movable, unlike
                    // HasMovableToothMode; only negative-mode teeth are checked for an existing
                    // movement.
                    if ((int)GetCurrentOrthoMoveableToothModeFromToothParameters(t) >= 0)
                        movableTeeth.Add(t);
                    else
                    {
                        unmovableTeeth.Add(t);
                        if (HasOrthoToothBeenMoved(t).GetValueOrDefault(false))
                            unmovableMovedTeeth.Add(t);
                    }
                }
                // The session log gets file-name style tooth numbers for all four groups, while
                // display-style numbers are used only for the notification.
                var all = ToothList.ToothNumbersForFileNames(teeth);
                var movableNumbers = ToothList.ToothNumbersForFileNames(movableTeeth);
                var unmovableNumbers = ToothList.ToothNumbersForFileNames(unmovableTeeth);
                var unmovableMovedNumbers = ToothList.ToothNumbersForFileNames(unmovableMovedTeeth);
                ErrorReporting.AddSessionEvent($"OrthoMoveableToothModeFromToothParameters(TeethMovable=\"{movableNumbers}\", TeethUnmovable=\"{unmovableNumbers}\", TeethUnmovableButMoved=\"{unmovableMovedNumbers}\", TeethAll=\"{all}\")");
                if (showNotification)
                {
                    var movableDisplay = ToothList.ToothNumbersForDisplay(movableTeeth);
                    var unmovableDisplay = ToothList.ToothNumbersForDisplay(unmovableTeeth);
                    var unmovableMovedDisplay = ToothList.ToothNumbersForDisplay(unmovableMovedTeeth);
                    // Each tooth lands in movableTeeth or unmovableTeeth, so at least one message is shown.
                    // Warning is used when an unmovable tooth has already been moved.
                    if (movableTeeth.Count > 0 && unmovableTeeth.Count > 0)
                    {
                        // The mismatch variant takes a third argument listing the teeth that are
                        // unmovable yet already moved.
                        if (unmovableMovedTeeth.Count == 0)
                            SolverenNotification.Show(ConfigBase.Translation.StringFormat("OrthoToothMovableAndUnmovableInformation", movableDisplay, unmovableDisplay),
                                "OrthoToothMovableAndUnmovableInformation.Title", MessageBoxImage.Information);
                        else
                            SolverenNotification.Show(ConfigBase.Translation.StringFormat("OrthoToothMovableAndUnmovableInformationWithMismatch", movableDisplay, unmovableDisplay, unmovableMovedDisplay),
                                "OrthoToothMovableAndUnmovableInformation.Title", MessageBoxImage.Warning);
                    }
                    else if (movableTeeth.Count > 0)
                        SolverenNotification.Show(ConfigBase.Translation.StringFormat("OrthoToothMovableAndUnmovableInformationAllMovable", movableDisplay),
                            "OrthoToothMovableAndUnmovableInformation.Title", MessageBoxImage.Information);
                    else if (unmovableTeeth.Count > 0)
                    {
                        // In the all-unmovable case the mismatch message receives only the
                        // unmovable teeth, not the moved subset.
                        if (unmovableMovedTeeth.Count == 0)
                            SolverenNotification.Show(ConfigBase.Translation.StringFormat("OrthoToothMovableAndUnmovableInformationAllUnmovable", unmovableDisplay),
                                "OrthoToothMovableAndUnmovableInformation.Title", MessageBoxImage.Information);
                        else
                            SolverenNotification.Show(ConfigBase.Translation.StringFormat("OrthoToothMovableAndUnmovableInformationAllUnmovableWithMismatch", unmovableDisplay),
                                "OrthoToothMovableAndUnmovableInformation.Title", MessageBoxImage.Warning);
                    }
                }
            }
            public static ToothAlignmentEngine GetSelectedFiposEngineFromToothParameters(Tooth tooth)
            {
                // A missing FiposEngine parameter gives ToothAlignmentEngine.NotSet, which matches
                // neither engine in the mode check.
                return tooth.GetConstructionParamAsEnum<ToothAlignmentEngine>(ConstructionParam.FiposEngine, ToothAlignmentEngine.NotSet);
            }

            // Stores the incoming steps of the assembly, usually data from the server, in the mesh data structure of a tooth part
            public void StoreStepsInMeshData(IList<IntermediateStep> steps)
            {
                // Every distinct part of any step is collected, so a part absent from some steps
                // still gets the full step count and simply has no keys for those indices.
                var toothParts = steps.SelectMany(s => s.ToothParts).Distinct().ToList();

                // Clearing must come before WriteStepCount: ClearStepData removes keys up to the
                // old stored count and then deletes the count key, so running it afterwards would
                // erase the new count.
                foreach (var tp in toothParts) ClearStepData(tp);

                var countInCurrentLoad = steps.Count;
                foreach (var tp in toothParts) WriteStepCount(tp, countInCurrentLoad);
                // The step index j is the suffix of every key, so list order becomes storage
                // order; e.g. the third step is written under index 2.
                for (var j = 0; j < countInCurrentLoad; j++)
                {
                    var s = steps[j];
                    // Constraints belong to the step, so only the first part of each step receives
                    // them and the others get null; RestoreStepsFromMeshData ignores empty
                    // constraint lists when merging.
                    var constraintsWritten = false;
                    foreach (var tp in s.ToothParts)
                    {
                        // s[tp] supplies this part's matrix within the step; all other arguments
                        // repeat the step-level values on each part.
                        WriteStepData(
                            tp,
                            j,
                            s[tp],
                            s.Name,
                            s.UserDefinedName,
                            s.Guid,
                            s.CreationTime,
                            s.LastModifiedTime,
                            s.IsReadOnly,
                            s.DaliVersion,
                            s.MinStageCount,
                            s.FileOrigin,
                            s.InterdentalDistances,
                            constraintsWritten ? null : s.Constraints,
                            s.FiPosRequestId,
                            s.PatientId);
                        constraintsWritten = true;
                    }
                }
            }

            // Restores the steps from the mesh data of the tooth parts
            public IList<IntermediateStep> RestoreStepsFromMeshData(IEnumerable<ToothPart> toothParts)
            {
                var numberOfSteps = 0;
                // The step count is the maximum over all parts, e.g. stored counts 3, 5 and 0
                // restore five steps; parts with fewer steps get identity for the missing indices.
                foreach (var tp in toothParts) numberOfSteps = Math.Max(numberOfSteps, GetStepCount(tp));

                var result = new List<IntermediateStep>();

                for (var i = 0; i < numberOfSteps; i++)
                {
                    var step = new IntermediateStep { Guid = null, Name = null, CreationTime = null, LastModifiedTime = null };
                    result.Add(step);

                    foreach (var tp in toothParts)
                    {
                        // A part with no stored matrix for this index is placed at identity and
                        // its other keys for the index are ignored, even when they exist.
                        if (!ReadStepData(tp, i, out var mat, out var name, out var userDefinedName, out var stepGuid, out var stepTimeCreated, out var stepTimeLastModified, out var isReadOnly, out var daliVersion, out var minStageCount, out var fileOrigin, out var interdentalDistances, out var constraints, out var fiposRequestId, out var patientId) || !mat.HasValue)
                            mat = Matrix4.Identity;
                        else
                        {
                            // Values are merged across parts: a later non-empty value overwrites
                            // an earlier one, and the asserts only report disagreements between
                            // parts.
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                Trace.Assert(step.Name == null || step.Name == name || name == null);
                                step.Name = name;
                            }

                            if (!string.IsNullOrWhiteSpace(userDefinedName))
                            {
                                step.UserDefinedName = userDefinedName;
                            }

                            if (stepTimeCreated != null)
                            {
                                Trace.Assert(step.CreationTime == null || stepTimeCreated == null || step.CreationTime == stepTimeCreated);
                                step.CreationTime = stepTimeCreated;
                            }

                            if (stepTimeLastModified != null)
                            {
                                Trace.Assert(step.LastModifiedTime == null || stepTimeLastModified == null || step.LastModifiedTime == stepTimeLastModified);
                                step.LastModifiedTime = stepTimeLastModified;
                            }

                            if (!string.IsNullOrWhiteSpace(stepGuid))
                            {
                                Trace.Assert(step.Guid == null || step.Guid == stepGuid || stepGuid == null);
                                step.Guid = stepGuid;
                            }

                            // With this setting on, steps named with the Fipos generator keyword
                            // are forced read-only regardless of the stored value.
                            if (ApplicationSettings.SolverenOrthoFiposProcessorResultsAreReadOnly && name == IntermediateStep.OrthoFiposGeneratorStepNameKeyword)
                                isReadOnly = true;
                            if (isReadOnly != null)
                            {
                                // Read-only sticks once any part reports true, while false only
                                // fills a value that is still unset.
                                if (step.IsReadOnly == null || isReadOnly == true)
                                    step.IsReadOnly = isReadOnly;
                            }

                            // Dali version, min stage count and file origin are taken from the
                            // last part that has them.
                            if (daliVersion.IsNotNullNorEmpty()) step.DaliVersion = daliVersion;

                            if (minStageCount != null)
                                step.MinStageCount = minStageCount.Value;

                            if (fileOrigin.IsNotNullNorEmpty()) step.FileOrigin = fileOrigin;

                            // ReadInterdentalDistances returns a list in every case, so each part
                            // read here replaces the step's distances with its own, possibly
                            // empty, list.
                            if (interdentalDistances != null)
                                step.InterdentalDistances = interdentalDistances;

                            // we want to restore these at tooth level. if tooth part level storage is empty, we merely reset the constraints
                            if (constraints is { Count: > 0 })
                                step.Constraints = constraints;

                            // Missing request and patient ids become empty strings, and each part
                            // read overwrites them, so the last part decides.
                            step.FiPosRequestId = fiposRequestId ?? string.Empty;
                            step.PatientId = patientId ?? string.Empty;
                        }

                        // Every part gets a position in every restored step, identity when nothing
                        // usable was stored.
                        step.AddOrUpdateObjectPosition(tp, mat.Value);
                    }
                    // The unmoved JawScan is reconstructed when it is missing during editing.
                    // Therefore no step for the scan is restored from meshdata.
                    // The initial step is already set-up anyway when the steps are restored from the server.

                    if (i == 0 && string.IsNullOrWhiteSpace(step.Name)) step.Name = IntermediateStep.InitialStepNameKeyword;

                    // Step 0 is always the initial setup, and any later step named with
                    // InitialStepNameKeyword is marked as initial setup too.
                    if (step.Name == IntermediateStep.InitialStepNameKeyword || i == 0) step.IsInitialSetup = true;
                }

                return result;
            }

            // Should provide useful estimates for the axes of a tooth in one of the three rotation modes [O|M|B], even if these are not defined otherwise
            public static bool GetEstimatedAxesOfOrthoSegmentedTooth(ToothPart tp, out Vec3 axisO, out Vec3 axisM, out Vec3 axisB)
            {
                // All axes start as zero; callers get zero axes back on false and wherever an
                // estimate could not be made.
                axisM = Vec3.Zero;
                axisO = Vec3.Zero;
                axisB = Vec3.Zero;
                if (tp == null)
                {
                    return false;
                }

                var tooth = tp.Tooth;
                axisO = tp.GetMeshData_Direction("OrthoSegmentedToothOcclusalAxis", true).GetValueOrDefault(Vec3.Zero); // use the way this is marked for other uses

                // Without a usable occlusal axis the estimate is retried on the ortho part of tp;
                // the tp != ortho check stops the recursion when tp is itself that part, and false
                // is returned.
                if (axisO.isNaN_Or_Infinity || axisO.isZeroVector)
                {
                    var ortho = GetOrthoPartOfVirtualPreparationPart(tp);
                    return ortho != null && tp != ortho && GetEstimatedAxesOfOrthoSegmentedTooth(ortho, out axisO, out axisM, out axisB);
                }
                // Without a tooth, true is returned with only axisO set.
                if (tooth != null)
                {
                    // no matter which tp is in use, for now we need to determine mesial axis based
                    // on the surrounding: here is what to do: compute, based on the new occlusal axis: Mesial, Buccal

                    Tooth neighborMesial = tooth.GetNextInMesialDir(ReconstructionTypeCollection.None);
                    Tooth neighborDistal = tooth.GetNextInDistalDir(ReconstructionTypeCollection.None);

                    var isFlipped = false; // since we change the direction in the 'next' function, we need to flip as needed where used
                    // first locate a neighbor 
                    ToothPart neighbor = null;
                    // Neighbor search order: same part type on the mesial neighbor, then on the
                    // distal neighbor, then the highest-level single-tooth part of the mesial and
                    // then the distal neighbor.
                    if (neighborMesial != null)
                    {
                        neighbor = neighborMesial[tp.PartType];
                    }
                    if (neighbor == null && neighborDistal != null)
                    {
                        neighbor = neighborDistal[tp.PartType];
                        if (neighbor != null)
                            isFlipped = true;
                    }
                    if (neighbor == null && neighborMesial != null)
                    {
                        neighbor = neighborMesial.PartOfHighestLevelSingleTooth(true);
                    }
                    if (neighbor == null && neighborDistal != null)
                    {
                        neighbor = neighborDistal.PartOfHighestLevelSingleTooth(true);
                        if (neighbor != null)
                            isFlipped = true;
                    }

                    if (neighbor != null)
                    {
                        // The mesial axis points from this part to the neighbor and is negated for
                        // a distal neighbor, e.g. tp at (0,0,0) and a distal neighbor at (-8,0,0)
                        // give (8,0,0).
                        axisM = neighbor.Location - tp.Location;
                        if (isFlipped)
                            axisM = -axisM;
                    }

                    // When no neighbor gives a direction, the tooth's AxisMesial is used, then the
                    // estimate from scan data.
                    if (axisM.isNaN_Or_Infinity || axisM.isZeroVector)
                    {
                        axisM = tooth.AxisMesial;
                    }

                    if (axisM.isNaN_Or_Infinity || axisM.isZeroVector)
                    {
                        axisM = tooth.EstimatedAxisMesialFromScanData.GetValueOrDefault(Vec3.Zero);
                    }

                    // axisM and axisB are set only when a usable mesial direction exists: axisM is
                    // projected with a plane built from axisO and normalized, and axisB is derived
                    // from both; otherwise they stay zero and true is still returned.
                    if (!axisM.isNaN_Or_Infinity && !axisM.isZeroVector)
                    {
                        axisM = new CPlane(axisO, 0).projectVector(axisM).GetNormalized();
                        axisB = tooth.CalculateAxisBuccal(axisM, axisO); // assumes we have both M and O
                    }
                }

                return true;
            }
            // Should provide the transformation from the scan-data position to the current orthomovement
            public static Matrix4 GetTransformation(Tooth tooth)
            {
                var retVal = Matrix4.Identity;


                // A null tooth, or a tooth missing its segmented or virtual-adapted part, yields
                // identity.
                if (tooth == null) return retVal;


                var tpOrig = tooth[ToothPartType.PreparationSegmented];
                tpOrig ??= tooth[ToothPartType.PreparationSegmentedApproximalFixedBase];


                // No complicated estimate, since a tooth in ORTHO will always have a Preparation-type of part in this situation

                var tpOrtho = tooth[ToothPartType.PreparationVirtualAdapted];
                if (tpOrtho != null && tpOrig != null)
                {
                    // Missing stored movements count as identity; the result is the inverse of the
                    // segmented part's movement times the ortho part's movement, so with the
                    // segmented part at identity it is just the ortho movement.
                    var preM = GetMovementMatrixRelativeToTheJawScan(tpOrig).GetValueOrDefault(Matrix4.Identity);
                    var orthM = GetMovementMatrixRelativeToTheJawScan(tpOrtho).GetValueOrDefault(Matrix4.Identity);

                    // here we assume, that things are consistent; would errors be introduced across steps, this would have to be amended to stepManager.MasterScanAssemblyStep.CurrentObjectMatrix and stepManager.CurrentScanAssemblyStep.CurrentObjectMatrix
                    retVal = preM.Inverse() * orthM;
                }

                return retVal;
            }

            // should compute which part of the related neighbor tooth should be used for the
            // adaptation of the planned tooth to the occlusion or to an approximal neighbor
            public static ToothPart GetPreferredToothPartNeighborPartForAdaptationToOcclusionOrApproximalNeighbor(Tooth thisTooth, ToothPart tpToModify, Tooth Neighbor)
            {
                if (tpToModify == null) return null;
                // thisTooth defaults to the part's tooth; a part of a different tooth, or a
                // neighbor equal to this tooth, throws ArgumentException.
                thisTooth ??= tpToModify.Tooth;

                if (tpToModify.Tooth != null && thisTooth != tpToModify.Tooth) throw new ArgumentException("Exactly one tooth should be present");

                if (Neighbor == thisTooth && Neighbor != null) throw new ArgumentException("Neighbor==Tooth");

                // The neighbor's part of the same type wins; only when it is missing do the
                // type-specific fallback chains below run, and an unlisted type then throws.
                var toReturn = Neighbor[tpToModify.PartType];
                if (toReturn == null)
                {
                    switch (tpToModify.PartType)
                    {
                        case ToothPartType.PreparationSegmented:
                        case ToothPartType.PreparationSegmentedApproximalFixedBase:
                            {
                                // if Neighbor has a fix for this we will return that, otherwise the meshPart

                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationSegmented];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationSegmentedApproximalFixedBase];
                            }
                            break;
                        case ToothPartType.PreparationVirtualAdapted:
                            {
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationVirtualAdapted];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationSegmented];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationSegmentedApproximalFixedBase];
                            }
                            break;
                        case ToothPartType.AntagonistVirtuallyShifted:
                        case ToothPartType.Antagonist:
                            // if the neighbors defines something for this keep it otherwise return the first match we find in a descending order
                            {
                                // For antagonist types the search first switches to this tooth's
                                // adaptation antagonist part, if present, and recurses with that
                                // type; e.g. an Antagonist request continues in the
                                // AntagonistVirtuallyShiftedForAdaptation case, which has no
                                // further redirect, so the recursion ends there.
                                var otherMatchingPartOnTooth = thisTooth.ReconstructionType == ReconstructionType.Implant_Scanbody_OLD
                                    ? thisTooth[ToothPartType.AntagonistVirtuallyShiftedForImplantPositionVerification_NOTEFFECTIVELY_USED]
                                    : thisTooth[ToothPartType.AntagonistVirtuallyShiftedForAdaptation];
                                otherMatchingPartOnTooth ??= thisTooth[ToothPartType.AntagonistVirtuallyShiftedForAdaptation];
                                if (otherMatchingPartOnTooth != null)
                                {
                                    return GetPreferredToothPartNeighborPartForAdaptationToOcclusionOrApproximalNeighbor(thisTooth, otherMatchingPartOnTooth, Neighbor);
                                }

                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.Antagonist];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShifted];
                            }
                            break;
                        case ToothPartType.AntagonistSegmentedIndividualized:
                        case ToothPartType.AntagonistOrig:
                            // if the neighbors defines something for this keep it otherwise return the first match we find in a descending order
                            {
                                // The same redirect applies to the original-antagonist family,
                                // whose chains end with PreparationVirtualAdapted as the last
                                // type-specific fallback.
                                var otherMatchingPartOnTooth = thisTooth.ReconstructionType == ReconstructionType.Implant_Scanbody_OLD
                                    ? thisTooth[ToothPartType.AntagonistOrigSegmentedForImplantPositionVerification_NOTEFFECTIVELY_USED]
                                    : thisTooth[ToothPartType.AntagonistOrigSegmentedForAdaptation];
                                otherMatchingPartOnTooth ??= thisTooth[ToothPartType.AntagonistOrigSegmentedForAdaptation];
                                if (otherMatchingPartOnTooth != null)
                                {
                                    return GetPreferredToothPartNeighborPartForAdaptationToOcclusionOrApproximalNeighbor(thisTooth, otherMatchingPartOnTooth, Neighbor);
                                }

                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistOrig];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistSegmentedIndividualized];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.Antagonist];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShifted];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationVirtualAdapted];
                            }
                            break;
                        case ToothPartType.AntagonistVirtuallyShiftedForAdaptation:
                            {
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShiftedForImplantPositionVerification_NOTEFFECTIVELY_USED];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.Antagonist];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShifted];
                            }
                            break;
                        case ToothPartType.AntagonistVirtuallyShiftedForImplantPositionVerification_NOTEFFECTIVELY_USED:
                            {
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShiftedForAdaptation];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.Antagonist];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShifted];
                            }
                            break;
                        case ToothPartType.AntagonistOrigSegmentedForAdaptation:
                            {
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistOrigSegmentedForImplantPositionVerification_NOTEFFECTIVELY_USED];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShiftedForAdaptation];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShiftedForImplantPositionVerification_NOTEFFECTIVELY_USED];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistOrig];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistSegmentedIndividualized];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.Antagonist];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShifted];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationVirtualAdapted];
                            }
                            break;
                        case ToothPartType.AntagonistOrigSegmentedForImplantPositionVerification_NOTEFFECTIVELY_USED:
                            {
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistOrigSegmentedForAdaptation];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShiftedForImplantPositionVerification_NOTEFFECTIVELY_USED];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShiftedForAdaptation];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistOrig];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistSegmentedIndividualized];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.Antagonist];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.AntagonistVirtuallyShifted];
                                if (toReturn == null)
                                    toReturn = Neighbor[ToothPartType.PreparationVirtualAdapted];
                            }
                            break;
                        default:
                            throw new Exception("VirtualPreparationAdaptedToothModelParts Undefined " + tpToModify.PartType);
                    }
                }

                // Segmented and then approximal-fixed-base parts are the final fallbacks for every
                // type, so null is returned only when the neighbor has none of the candidates.
                if (toReturn == null)
                {
                    // This will never be preferred; it is just to make it robust, and it (should) make no difference in some cases
                    toReturn = Neighbor[ToothPartType.PreparationSegmented];
                }

                if (toReturn == null)
                {
                    // This will in most cases be regarded as least preferred example
                    toReturn = Neighbor[ToothPartType.PreparationSegmentedApproximalFixedBase];
                }

                return toReturn;
            }

            // Updates all axes of the teeth from the meta-data (the VirtualPreparationAdapted model typically holds estimated Ortho preparation axes)
            public static void UpdateOrthoPlannedToothAxesFromMetaData(List<Tooth> forTheseTeeth)
            {
                // Null or empty input does nothing; teeth without a virtual-adapted part are
                // skipped.
                if (forTheseTeeth == null || forTheseTeeth.Count == 0) return;

                foreach (var t in forTheseTeeth)
                {
                    var tpOrtho = t[ToothPartType.PreparationVirtualAdapted];
                    tpOrtho?.UpdateMesialAndOcclusalAxisFromMetaData(t);
                }
            }

            #endregion



            #region Private methods

            // The next two methods read and writes the number of steps stored for the oral session from/to meshdata
            public int GetStepCount(ToothPart tp)
            {
                // A part with no stored count reports zero steps.
                return tp.GetMeshData_Int(StepCountMarker) ?? 0;
            }
            public void WriteStepCount(ToothPart tp, int count)
            {
                tp.SetMeshData_Int(StepCountMarker, count);
            }

            // The next method clears all steps stored on the tooth part
            private void ClearStepData(ToothPart tp)
            {
                // Uses the count stored now, so it must run before a new count is written; keys at
                // indices at or beyond that count are left as they are.
                var stepCount = GetStepCount(tp);
                for (var i = 0; i < stepCount; i++)
                {
                    tp.SetMeshData_Matrix4(string.Format("{0}_{1}", StepMatrixMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepNameMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepUserDefinedNameMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepCreatedTimestampMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepLastModifiedTimestampMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepGuidMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepReadOnlyMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", FiposRequestIdMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", FileOriginMarker, i), null);
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepFiposEngineMarker, i), null);
                    tp.SetMeshData_Int(string.Format("{0}_{1}", StepMinStageCountMarker, i), null);
                    // Interdental distances have one key per tooth pair, so they are found by
                    // searching the part's keys rather than by a fixed name.
                    var interdentalDistanceKeys = tp.GetMeshDataKeys().Where(key => key.Contains($"{StepInterdentalDistancesMarker}_{i}")).ToList();

                    foreach (var key in interdentalDistanceKeys)
                        tp.SetMeshData_String(key, null);

                    ConstraintStorageUtils.RemoveConstraintsFromMeshData(tp, i);
                }

                // The count key is removed only after the loop that depends on it.
                tp.SetMeshData_Int(StepCountMarker, null);
            }
            // The next method writes step a stepID to the meshData of the current toothPart
            public void WriteStepData(ToothPart tp, int stepId, Matrix4 m, string name, string userDefinedName, string stepGuid, DateTime? stepTimeCreatedUtc, DateTime? stepTimeLastModifiedUtc, bool? IsReadOnly, string daliVersion, int? minStageCount, string fileOrigin, IReadOnlyList<InterdentalDistance> interdentalDistances, IReadOnlyList<ConstraintInfo> constraints, string fiposRequestId, string patientId)
            {
                // All per-step keys share the suffix _stepId; null is written through for name,
                // GUID, ids and read-only, while file origin and Dali version are written only
                // when non-empty and otherwise keep any existing value.
                tp.SetMeshData_Matrix4(string.Format("{0}_{1}", StepMatrixMarker, stepId), m);
                tp.SetMeshData_String(string.Format("{0}_{1}", StepNameMarker, stepId), name);
                tp.SetMeshData_String(string.Format("{0}_{1}", StepUserDefinedNameMarker, stepId), userDefinedName);
                // Timestamps are converted to UTC before formatting, so local times are stored as
                // UTC to whole seconds.
                tp.SetMeshData_String(string.Format("{0}_{1}", StepCreatedTimestampMarker, stepId), stepTimeCreatedUtc == null ? null : stepTimeCreatedUtc.Value.ToUniversalTime().ToString(StepTimeMarkerFormat, CultureInfo.InvariantCulture));
                tp.SetMeshData_String(string.Format("{0}_{1}", StepLastModifiedTimestampMarker, stepId), stepTimeLastModifiedUtc == null ? null : stepTimeLastModifiedUtc.Value.ToUniversalTime().ToString(StepTimeMarkerFormat, CultureInfo.InvariantCulture));
                tp.SetMeshData_String(string.Format("{0}_{1}", StepGuidMarker, stepId), stepGuid);
                // Read-only is stored as the text true or false, and null when unknown, which
                // ReadStepData parses back.
                tp.SetMeshData_String(string.Format("{0}_{1}", StepReadOnlyMarker, stepId), IsReadOnly == null ? null : IsReadOnly.Value ? "true" : "false");
                tp.SetMeshData_String(string.Format("{0}_{1}", FiposRequestIdMarker, stepId), fiposRequestId);
                tp.SetMeshData_String(string.Format("{0}_{1}", PatientIdMarker, stepId), patientId);
                if (fileOrigin.IsNotNullNorEmpty())
                {
                    tp.SetMeshData_String($"{FileOriginMarker}_{stepId}", fileOrigin);
                }
                if (daliVersion.IsNotNullNorEmpty())
                    tp.SetMeshData_String(string.Format("{0}_{1}", StepFiposEngineMarker, stepId), DaliVersionMarker + daliVersion);
                tp.SetMeshData_Int($"{StepMinStageCountMarker}_{stepId}", minStageCount);

                // Each pair gets its own key, e.g. step 2 with teeth 11 and 21 at 0.25 becomes
                // Ortho_InterdentalDistance_2_11_21 holding distance=0.25;distanceType= followed
                // by the type's integer.
                if (interdentalDistances != null && interdentalDistances.Count > 0)
                {
                    foreach (var interdentalDistance in interdentalDistances)
                    {
                        tp.SetMeshData_String(
                            $"{StepInterdentalDistancesMarker}_{stepId}_{interdentalDistance.ToothFdi1}_{interdentalDistance.ToothFdi2}",
                            $"{DistanceMarker}={interdentalDistance.Distance.ToString(CultureInfo.InvariantCulture)};" +
                            $"{DistanceTypeMarker}={((int)interdentalDistance.DistanceType).ToString(CultureInfo.InvariantCulture)}");
                    }
                }

                ConstraintStorageUtils.StoreConstraints(tp, constraints, stepId);

                // A read-back check runs only when CustomerID is 0 and the part has triangles; it
                // reports mismatches through asserts and changes nothing.
                if (ApplicationSettingsProviderCAD.CustomerID == 0 && tp.TriangleCount > 0)
                {
                    var stillInMemory = ReadStepData(tp, stepId, out var testMatrix, out var testName, out var testUserDefinedName, out var testGuid, out var testStepTimeCreated, out var testStepTimeLastModified, out var readOnly, out var testDaliVersion, out var testMinStageCount, out var testFileOrigin, out var testInterdentalDistances,
                            out var testConstraints, out var testFiposRequestId, out var testPatientId);

                    Trace.Assert(stillInMemory);
                    Trace.Assert(testMatrix.HasValue && testMatrix.Value.isAlmostEqual_SinglePrecision(m));
                    Trace.Assert(testName == name);
                    Trace.Assert(testUserDefinedName == userDefinedName);
                    Trace.Assert(testGuid == stepGuid);
                    // Timestamps are compared through the format string, so only agreement to the
                    // second is required.
                    Trace.Assert(!stepTimeCreatedUtc.HasValue || (testStepTimeCreated.HasValue && testStepTimeCreated.Value.ToString(StepTimeMarkerFormat) == stepTimeCreatedUtc.Value.ToString(StepTimeMarkerFormat)));
                    Trace.Assert(!stepTimeLastModifiedUtc.HasValue || (testStepTimeLastModified.HasValue && testStepTimeLastModified.Value.ToString(StepTimeMarkerFormat) == stepTimeLastModifiedUtc.Value.ToString(StepTimeMarkerFormat)));
                    Trace.Assert(readOnly == IsReadOnly);
                    Trace.Assert(daliVersion == testDaliVersion || daliVersion.IsNullOrEmpty() && testDaliVersion.IsNullOrEmpty());
                    Trace.Assert(minStageCount == testMinStageCount);
                    Trace.Assert(fileOrigin == testFileOrigin || fileOrigin.IsNullOrEmpty() && testFileOrigin.IsNullOrEmpty());
                    Trace.Assert(fiposRequestId == testFiposRequestId);
                    Trace.Assert(patientId == testPatientId);

                    // Distances are matched per tooth pair with a 0.001 tolerance on the value; if
                    // either side is empty, both must be empty.
                    if (interdentalDistances != null && interdentalDistances.Count > 0 && testInterdentalDistances != null && testInterdentalDistances.Count > 0)
                    {
                        Trace.Assert(interdentalDistances.Count == testInterdentalDistances.Count);
                        foreach (var interdentalDistance in interdentalDistances)
                        {
                            Trace.Assert(testInterdentalDistances
                                    .Any(testDistance => testDistance.ToothFdi1 == interdentalDistance.ToothFdi1
                                                         && testDistance.ToothFdi2 == interdentalDistance.ToothFdi2
                                                         && Math.Abs(testDistance.Distance - interdentalDistance.Distance) < 0.001
                                                         && testDistance.DistanceType == interdentalDistance.DistanceType)
                                , "testInterdentalDistances\n" +
                                  "                            .Any(testDistance => testDistance.ToothFdi1 == interdentalDistance.ToothFdi1\n" +
                                  "                                                 && testDistance.ToothFdi2 == interdentalDistance.ToothFdi2\n" +
                                  "                                                 && Math.Abs(testDistance.Distance - interdentalDistance.Distance) < 0.001\n" +
                                  "                                                 && testDistance.DistanceType == interdentalDistance.DistanceType)"
                            );
                        }
                    }
                    else
                    {
                        Trace.Assert(
                            (testInterdentalDistances == null || testInterdentalDistances.Count == 0) &&
                                (interdentalDistances == null || interdentalDistances.Count == 0),
                            "(testInterdentalDistances is null || testInterdentalDistances.Count == 0)\n"
                                + "                                                    && (interdentalDistances is null || interdentalDistances.Count == 0)");
                    }
                    ConstraintStorageUtils.AssertThatConstraintsAreEqual(constraints, testConstraints);
                }
            }
            // The next method the step from the meshData of the current toothPart to the temporary structures; returns false if no step was read, true if a valid step was read
            private bool ReadStepData(ToothPart tp, int stepId, out Matrix4? matrix, out string name, out string userDefinedName, out string stepGuid, out DateTime? stepTimeCreatedUTC, out DateTime? stepTimeLastModifiedUTC, out bool? isReadOnly, out string daliVersion, out int? minStageCount, out string fileOrigin, out List<InterdentalDistance> interdentalDistances, out List<ConstraintInfo> constraints, out string fiposRequestId, out string patientId)
            {
                // Timestamps default to null and stay null when missing or not parseable.
                stepTimeCreatedUTC = null;
                stepTimeLastModifiedUTC = null;

                matrix = tp.GetMeshData_Matrix4(string.Format("{0}_{1}", StepMatrixMarker, stepId));
                name = tp.GetMeshData_String(string.Format("{0}_{1}", StepNameMarker, stepId));
                userDefinedName = tp.GetMeshData_String($"{StepUserDefinedNameMarker}_{stepId}");

                var tempDaliVersion = tp.GetMeshData_String(string.Format("{0}_{1}", StepFiposEngineMarker, stepId));
                // Only values starting with DaliVersionMarker yield a version, e.g.
                // daliVersion=abc gives abc; anything else gives null.
                if (tempDaliVersion?.StartsWith(DaliVersionMarker) == true)
                    daliVersion = tempDaliVersion.Substring(DaliVersionMarker.Length);
                else
                    daliVersion = null;
                minStageCount = tp.GetMeshData_Int($"{StepMinStageCountMarker}_{stepId}");
                interdentalDistances = ReadInterdentalDistances(tp, stepId);
                constraints = ConstraintStorageUtils.ReadConstraints(tp, stepId);

                fileOrigin = tp.GetMeshData_String($"{FileOriginMarker}_{stepId}");

                {
                    var timeStampCreated = tp.GetMeshData_String(string.Format("{0}_{1}", StepCreatedTimestampMarker, stepId));
                    // AssumeUniversal reads the text as UTC but returns local time, so
                    // ToUniversalTime turns it back into UTC.
                    if (!string.IsNullOrWhiteSpace(timeStampCreated) && DateTime.TryParseExact(timeStampCreated, StepTimeMarkerFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timeStampCreatedValue))
                        stepTimeCreatedUTC = timeStampCreatedValue.ToUniversalTime();
                }

                {
                    var timeStampLastModified = tp.GetMeshData_String(string.Format("{0}_{1}", StepLastModifiedTimestampMarker, stepId));
                    if (!string.IsNullOrWhiteSpace(timeStampLastModified) && DateTime.TryParseExact(timeStampLastModified, StepTimeMarkerFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timeStampLastModifiedValue))
                        stepTimeLastModifiedUTC = timeStampLastModifiedValue.ToUniversalTime();
                }

                stepGuid = tp.GetMeshData_String(string.Format("{0}_{1}", StepGuidMarker, stepId));
                fiposRequestId = tp.GetMeshData_String($"{FiposRequestIdMarker}_{stepId}");
                patientId = tp.GetMeshData_String(string.Format("{0}_{1}", PatientIdMarker, stepId));

                {
                    var readOnly = tp.GetMeshData_String(string.Format("{0}_{1}", StepReadOnlyMarker, stepId));
                    // Read-only text is trimmed and compared case-insensitively; anything other
                    // than true or false becomes null.
                    if (!string.IsNullOrWhiteSpace(readOnly))
                    {
                        readOnly = readOnly.ToLowerInvariant().Trim();
                        switch (readOnly)
                        {
                            case "true":
                                isReadOnly = true;
                                break;
                            case "false":
                                isReadOnly = false;
                                break;
                            default:
                                isReadOnly = null;
                                break;
                        }
                    }
                    else
                    {
                        isReadOnly = null;
                    }
                }

                // Success depends only on the matrix: all other outputs are filled either way, but
                // RestoreStepsFromMeshData ignores them when this returns false.
                if (matrix != null)
                    return true;

                return false;
            }
            // Reads the interdental distances stored for a step
            private static List<InterdentalDistance> ReadInterdentalDistances(ToothPart toothPart, int stepId)
            {
                var result = new List<InterdentalDistance>();

                // Keys are matched on the prefix, the step index and a trailing underscore, so
                // step 1 does not pick up keys of step 12.
                foreach (var key in toothPart.GetMeshDataKeys().Where(key => key.StartsWith($"{StepInterdentalDistancesMarker}_{stepId.ToString(CultureInfo.InvariantCulture)}_")))
                {
                    // Splitting on '_' yields Ortho, InterdentalDistance, the step index and the
                    // two FDI numbers; any other shape, unparsable numbers or a null value skip
                    // the key.
                    var parts = key.Split('_');
                    var value = toothPart.GetMeshData_String(key);
                    if (parts.Length == 5 && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var fdi1) && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var fdi2) && value != null)
                    {
                        InterdentalDistanceType distanceType = InterdentalDistanceType.NotSet;
                        float distance;
                        // A value that is a bare number takes its type from thresholds: below
                        // -0.055 DistanceTooSmall, above 0.005 TryingToAdjustDistance, otherwise
                        // DistanceOutsideOfExpectedRange; e.g. 0.1 gives TryingToAdjustDistance
                        // and -0.02 DistanceOutsideOfExpectedRange.
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out distance))
                        {
                            distanceType = distance switch
                            {
                                < -0.055f => InterdentalDistanceType.DistanceTooSmall,
                                > 0.005f => InterdentalDistanceType.TryingToAdjustDistance,
                                _ => InterdentalDistanceType.DistanceOutsideOfExpectedRange,
                            };
                        }
                        else
                        {
                            // Otherwise distance and type are parsed from the attribute form
                            // written by WriteStepData, and failing to read either one skips the
                            // entry.
                            if (!MeshDataStorageUtils.TryReadNextAttributeFloat(value, DistanceMarker, DistanceTypeMarker, 0, out var nextPosition, out distance)) continue;
                            if (!MeshDataStorageUtils.TryReadLastAttributeEnum(value, DistanceTypeMarker, nextPosition, ref distanceType)) continue;
                        }

                        var interdentalDistance = new InterdentalDistance(fdi1, fdi2, distance, distanceType);
                        result.Add(interdentalDistance);
                    }
                }

                return result;
            }
            // Collects the intersections of the box edges with the plane into a new box
            private static OBox3 BoundingBoxOfCutWithPlane(OBox3 box, CPlane p)
            {
                var s = new List<Vec3>();
                foreach (var l in box.Edges)
                {
                    var test = Vec3.Zero;
                    // Each edge that meets the plane adds its intersection point, and the new box
                    // is built from these points alone.
                    if (l.Intersect(p, ref test, false)) s.Add(test);
                }

                return new OBox3(s);
            }

            #endregion
        }
}
