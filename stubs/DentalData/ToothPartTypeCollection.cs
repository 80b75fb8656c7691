// Stand-in for the host program's DentalData.ToothPartTypeCollection; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ToothPartTypeCollection : System.Collections.Generic.List<ToothPartType>
    {
        public ToothPartTypeCollection(params ToothPartType[] types) : base(types) { }
        public ToothPartTypeCollection Minus(ToothPartTypeCollection other) { var r = new ToothPartTypeCollection(); r.AddRange(this); r.RemoveAll(other.Contains); return r; }
        public ToothPartTypeCollection Minus(ToothPartType type) { var r = new ToothPartTypeCollection(); r.AddRange(this); r.RemoveAll(t => t == type); return r; }
        public static ToothPartTypeCollection AllowedInImplantPlanningsSecondaryViews { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection CriticalPartsInSurgicalGuideSelectBaseMeshProcessor { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ImplantPartsToLoadFromLibrary { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection InvasiveImplantPlanningParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection LoadAbutmentSupportForPlannedImplantsModifiedPartsBeforeAccept { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection SurgicalGuideRelatedLibraryParts { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothModelToothPartTypes { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothPartsToAssignToNewTeethThatWereAddedInImplantPlanningImport { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Unsegmented { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection MergedParts { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Marker { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection MergedBridgesOrWaxups { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ScanDataOfJaw { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ConnectingParts { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothPartsToHideOnMouseClickEvenWithMouseColliderNeverAndZeroTriangles { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ModelBuilderResults { get; } = new ToothPartTypeCollection();
    }
}
