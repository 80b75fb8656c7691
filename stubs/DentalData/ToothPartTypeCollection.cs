// Stand-in for the host program's DentalData.ToothPartTypeCollection; it declares what DentalHelperLib uses of it.
// The host's named sets of part types; each call hands out a new (empty) collection for the caller to fill.
namespace DentalData
{
    public class ToothPartTypeCollection : System.Collections.Generic.List<ToothPartType>
    {
        public static ToothPartTypeCollection AnatomicParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ConstructedParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantplanningPartsToIgnoreInTruSmileRenderEffectUpdate => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImportedMarginsOfAllTypes => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ModelBuilderResults => new ToothPartTypeCollection();
        public static ToothPartTypeCollection OrthoParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsPossiblyWithTogglableScanTextures => new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsThatAreUsedForColorSelectionTool => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ReducedParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection SegmentedToothPartTypesIncludingOrthoPlannedTooth => new ToothPartTypeCollection();
        public static ToothPartTypeCollection TruSmileAllPlasterModeParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection TruSmileSmileDesignParts => new ToothPartTypeCollection();
        public static ToothPartTypeCollection TruSmileSmileDesignPartsWithMouthShading => new ToothPartTypeCollection();
        public static ToothPartTypeCollection WaxupsAnatomicFirstIncludingMerged => new ToothPartTypeCollection();
        public static ToothPartTypeCollection ModelBuilderInputParts => new ToothPartTypeCollection();
    }
}
