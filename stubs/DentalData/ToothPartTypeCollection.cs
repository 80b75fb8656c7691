// Stand-in for the host program's DentalData.ToothPartTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPartTypeCollection : System.Collections.Generic.List<ToothPartType>
    {
        public static ToothPartTypeCollection MergedParts { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection Marker { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection MergedBridgesOrWaxups { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ScanDataOfJaw { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ConnectingParts { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ToothPartsToHideOnMouseClickEvenWithMouseColliderNeverAndZeroTriangles { get; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ModelBuilderResults { get; } = new ToothPartTypeCollection();
    }
}
