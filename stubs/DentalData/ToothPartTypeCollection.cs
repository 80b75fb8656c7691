// Stand-in for the host program's DentalData.ToothPartTypeCollection; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
namespace DentalData
{
    public class ToothPartTypeCollection : System.Collections.Generic.List<ToothPartType>
    {
        public static ToothPartTypeCollection MergedParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Marker { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection MergedBridgesOrWaxups { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ScanDataOfJaw { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ConnectingParts { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothPartsToHideOnMouseClickEvenWithMouseColliderNeverAndZeroTriangles { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ModelBuilderResults { get; } = new ToothPartTypeCollection();
        public ToothPartTypeCollection()
        {
        }
        public ToothPartTypeCollection(params ToothPartType[] types) : base(types)
        {
        }
        public ToothPartTypeCollection(IEnumerable<ToothPartType> types) : base(types) { }
        public ToothPartTypeCollection Join(ToothPartType t) => new ToothPartTypeCollection(this.Concat(new[] { t }).Distinct());
        public ToothPartTypeCollection Join(IEnumerable<ToothPartType> t) => new ToothPartTypeCollection(this.Concat(t).Distinct());
        public ToothPartTypeCollection Minus(IEnumerable<ToothPartType> t) => new ToothPartTypeCollection(this.Except(t));
        public static ToothPartTypeCollection Adapted { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection AnatomicParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection BarPartsWithMerged { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Bottoms { get; set; } = new ToothPartTypeCollection();
        public static Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationBaseSegmentationPartsToPreparation { get; set; } = new Dictionary<ToothPartType, ToothPartType>();
        public static ToothPartTypeCollection OrthoParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection OrthoPartsForAnOrthoRestorativePlan { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection OrthoPlanRestorativeToothModels { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Preparations { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection PreparationsOrAbutmentSupports { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SplitDentureInputPartsForCurve { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothModelToothPartTypes { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection VirtualPreparationBaseSegmentationParts { get; set; } = new ToothPartTypeCollection();
        public ToothPartTypeCollection Intersection(System.Collections.Generic.IEnumerable<ToothPartType> other)
        {
            var r = new ToothPartTypeCollection(this);
            r.RemoveAll(t => !System.Linq.Enumerable.Contains(other, t));
            return r;
        }
        public void RemoveCollection(System.Collections.Generic.IEnumerable<ToothPartType> other)
        {
            RemoveAll(t => System.Linq.Enumerable.Contains(other, t));
        }
        // The host's part-type groups: empty until a caller fills them.
        public static System.Collections.Generic.Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationToCutAwayPart { get; set; } = new System.Collections.Generic.Dictionary<ToothPartType, ToothPartType>();
        public static System.Collections.Generic.Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationToReducedToothPart { get; set; } = new System.Collections.Generic.Dictionary<ToothPartType, ToothPartType>();
        public static ToothPartTypeCollection AdaptedToothOnVirtualPreparations { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection AnyPartTypesThatContain_Crown { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection AnyPartTypesThatContain_Veneer { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection OrthoReducedParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsWithSecondaryInsertionAxis { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Reconstructions { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ReconstructionsIncludingMergedParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ReducedParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ReducedToothParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection RestorativeToothModelsBeforeAdaptation { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SpaceRulerThicknessSpecialCalculationParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Unsegmented { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection VirtualPreparationReducedParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection VirtualPreparations { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection WaxupVirtualToothModelsThatCanBeUsedToCreateWaxupReducedFirst { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection WaxupsAnatomicFirst { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection WaxupsReducedFirst { get; set; } = new ToothPartTypeCollection();
        public static implicit operator ToothPartTypeCollection(ToothPartType type)
        {
            return new ToothPartTypeCollection(type);
        }
        // The host's part-type groups: empty until a caller fills them.
        public static ToothPartTypeCollection None { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection VirtualPreparationOrBasePartsForVeneers { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection VirtualPreparationOrBasePartsForCrowns { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection IgnoreInProcessorBackupPartTypes { get; set; } = new ToothPartTypeCollection();
        public ToothPartTypeCollection Minus(ToothPartTypeCollection other) { var r = new ToothPartTypeCollection(); r.AddRange(this); r.RemoveAll(other.Contains); return r; }
        public ToothPartTypeCollection Minus(ToothPartType type) { var r = new ToothPartTypeCollection(); r.AddRange(this); r.RemoveAll(t => t == type); return r; }
        public static ToothPartTypeCollection AllowedInImplantPlanningsSecondaryViews { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection CriticalPartsInSurgicalGuideSelectBaseMeshProcessor { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantPartsToLoadFromLibrary { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection InvasiveImplantPlanningParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection LoadAbutmentSupportForPlannedImplantsModifiedPartsBeforeAccept { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideRelatedLibraryParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothPartsToAssignToNewTeethThatWereAddedInImplantPlanningImport { get; set; } = new ToothPartTypeCollection();
        public ToothPartTypeCollection(params System.Collections.Generic.IEnumerable<ToothPartType>[] collections)
        {
            foreach (var c in collections)
                foreach (var t in c)
                    if (!Contains(t))
                        Add(t);
        }
        public static ToothPartTypeCollection ConstructedParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantplanningPartsToIgnoreInTruSmileRenderEffectUpdate => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImportedMarginsOfAllTypes => new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsPossiblyWithTogglableScanTextures => new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsThatAreUsedForColorSelectionTool => new ToothPartTypeCollection();
        public static ToothPartTypeCollection SegmentedToothPartTypesIncludingOrthoPlannedTooth => new ToothPartTypeCollection();
        public static ToothPartTypeCollection TruSmileAllPlasterModeParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection TruSmileSmileDesignParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection TruSmileSmileDesignPartsWithMouthShading => new ToothPartTypeCollection();
        public static ToothPartTypeCollection WaxupsAnatomicFirstIncludingMerged => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ModelBuilderInputParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantDecorators { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsCreatedFromLibraryModelWithoutReducedLibraryModelFirst { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ScanData { get; set; } = new ToothPartTypeCollection();
        // Type lists of the host's configuration: a caller fills them; empty by default.
        public static ToothPartTypeCollection AddRemoveToothPartTypesInOpenImplanPlanningViewsForImplantPlanning { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection AllowedInPanoramics { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection DrawWithOutliningOnlyInSecondaryViews { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection DrawableAs3dOrOutliningInSecondaryViews { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantPlanningAttachToPrimaryObjectsAndShareMeshInSecondaryViews { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection RegisterOntoTheseInRegisterDicomProcessor { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothPartTypesToCloneInSecondaryViews { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideMergedParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideOverviewImageAdditionalToothParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection FixationGuideOverviewImageAdditionalToothParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideReportOverviewTransparentImageParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection DrawnOnCrossSectionScreenshotInReport { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection DrawnOnXRayPanoramaScreenshotInReport { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection DrawnOnOverviewImageInReport { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantPlanningAbutments { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection UseSpecialOutliningColorInSecondaryViews { get; set; } = new ToothPartTypeCollection();
    }
}
