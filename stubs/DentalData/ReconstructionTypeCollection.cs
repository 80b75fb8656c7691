// Stand-in for the host program's DentalData.ReconstructionTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ReconstructionTypeCollection : System.Collections.Generic.List<ReconstructionType>
    {
        // The host's reconstruction-type groups: empty until a caller fills them.
        public static ReconstructionTypeCollection Inlays { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection Pontics { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection TeethWithReconstructions { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection None { get; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection All { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection BiteSplints { get; set; } = new ReconstructionTypeCollection();
    }
}
